/*
 * Records each uninstall or update run as a tab-separated log in a timestamped folder under the
 * History folder, and reads all runs back for display. NewRunFolder creates the folder, Save
 * writes the run's entries into it, and Load later rebuilds a HistoryRun from each folder. Load
 * takes the run's time and kind from the folder name that NewRunFolder produced, so the two must
 * keep the same name layout. Summary then reduces a run's entries to a one-line count by status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Janitor
{
    /// <summary>One past uninstall or update run, stored as log.tsv inside its own folder.</summary>
    public class HistoryRun
    {
        public string Folder { get; set; }
        public DateTime When { get; set; }
        public string Kind { get; set; }
        public List<HistoryEntry> Entries { get; set; }
        /// <summary>
        /// No culture is passed, so day and month names follow the current culture.
        /// </summary>
        public string Title { get { return When.ToString("ddd d MMM yyyy, HH:mm"); } }
        /// <summary>
        /// Entries must be set before this is read. For example, an uninstall run with one
        /// "Uninstalled" entry and no "Removed" entries gives "1 program removed, 0 leftovers
        /// deleted".
        /// </summary>
        public string Summary
        {
            get
            {
                if (Kind == "Update")
                {
                    // Update runs count both "Updated" and "Reinstalled" as updated, and the
                    // failed part is added only when it is above zero, so 3 updated and 0 failed
                    // gives "3 updated".
                    int updated = Entries.Count(e => e.Status == "Updated" || e.Status == "Reinstalled");
                    int failed = Entries.Count(e => e.Status == "Failed");
                    return updated + " updated" + (failed > 0 ? ", " + failed + " failed" : "");
                }

                int gone = Entries.Count(e => e.Status == "Uninstalled" || e.Status == "Force removed");
                int left = Entries.Count(e => e.Status == "Removed");
                return gone + " program" + (gone == 1 ? "" : "s") + " removed, " + left + " leftover" + (left == 1 ? "" : "s") + " deleted";
            }
        }
    }

    public static class HistoryStore
    {
        public static string Root
        {
            get { return Path.Combine(Settings.Folder, "History"); }
        }

        public static string NewRunFolder(string kind)
        {
            // The first 19 characters are the timestamp that Load parses back, and a kind of
            // "Update" gives the "_Update" suffix that Load checks for.
            var folder = Path.Combine(Root, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + kind);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Save(string folder, IEnumerable<HistoryEntry> entries)
        {
            var sb = new StringBuilder();
            foreach (var e in entries)
            {
                // Fields are written in a fixed order (Status, Type, App, Item, Detail), and Load
                // reads them back by these same positions.
                sb.AppendLine(string.Join("\t", new[] { e.Status, e.Type, e.App, e.Item, e.Detail }.Select(Clean)));
            }
            // Any existing log.tsv in the folder is overwritten.
            File.WriteAllText(Path.Combine(folder, "log.tsv"), sb.ToString(), Encoding.UTF8);
        }

        private static string Clean(string s)
        {
            // Null becomes empty. Tabs and line breaks would split a field or a record when read
            // back, so each is replaced by a space.
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        public static List<HistoryRun> Load()
        {
            var result = new List<HistoryRun>();
            // With no History folder yet, there are no runs to show.
            if (!Directory.Exists(Root)) return result;

            foreach (var d in Directory.GetDirectories(Root))
            {
                var log = Path.Combine(d, "log.tsv");
                // Folders without a log are not treated as runs.
                if (!File.Exists(log)) continue;

                var name = Path.GetFileName(d);
                DateTime when;
                // Math.Min keeps Substring from throwing on names shorter than 19 characters. If
                // the name doesn't parse, the folder's creation time is used instead.
                if (!DateTime.TryParseExact(name.Substring(0, Math.Min(19, name.Length)), "yyyy-MM-dd_HH-mm-ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                    when = Directory.GetCreationTime(d);

                var entries = new List<HistoryEntry>();
                // If the log can't be read, the run is still listed, just with no entries.
                try
                {
                    foreach (var line in File.ReadAllLines(log))
                    {
                        var p = line.Split('\t');
                        // Lines with fewer than five fields are dropped, and any fields after the
                        // fifth are ignored.
                        if (p.Length >= 5)
                            entries.Add(new HistoryEntry { Status = p[0], Type = p[1], App = p[2], Item = p[3], Detail = p[4] });
                    }
                }
                catch { }

                // Any folder whose name doesn't end in "_Update" counts as an uninstall run.
                result.Add(new HistoryRun
                {
                    Folder = d,
                    When = when,
                    Entries = entries,
                    Kind = name.EndsWith("_Update") ? "Update" : "Uninstall"
                });
            }

            // Newest run first.
            return result.OrderByDescending(r => r.When).ToList();
        }
    }
}
