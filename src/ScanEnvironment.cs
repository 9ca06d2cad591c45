/*
 * Takes a one-off snapshot for a scan: the installed-app list, every shortcut with its target, the
 * text of scheduled-task files outside the Microsoft folder, and each service's executable path.
 * Build collects all of it once, and later matching reads these lists instead of querying the
 * system again. Errors while reading are swallowed, so an unreadable shortcut root, task file or
 * service leaves a partial snapshot rather than failing the scan. SafeFiles does the directory
 * walks and skips folders it can't read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Janitor
{
    /// <summary>Shortcut targets, scheduled-task files and service binaries, gathered once per scan.</summary>
    public class ScanEnvironment
    {
        public List<InstalledApp> Entries;
        /// <summary>
        /// Each pair holds a shortcut file's path and the target that Shell.ShortcutTarget reports
        /// for it.
        /// </summary>
        public List<KeyValuePair<string, string>> Shortcuts = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Each pair holds the task's path relative to the Tasks folder, starting with a backslash,
        /// and the file's text in lower case.
        /// </summary>
        public List<KeyValuePair<string, string>> Tasks = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> Services = new List<KeyValuePair<string, string>>();

        public static ScanEnvironment Build()
        {
            var env = new ScanEnvironment { Entries = AppScanner.ScanDesktop(true) };

            foreach (var dir in PathSafety.ShortcutRoots())
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var lnk in SafeFiles(dir, "*.lnk", true))
                    env.Shortcuts.Add(new KeyValuePair<string, string>(lnk, Shell.ShortcutTarget(lnk)));
            }

            var tasks = Path.Combine(Environment.SystemDirectory, "Tasks");
            foreach (var f in SafeFiles(tasks, "*", true))
            {
                // For example, the file "Tasks\Microsoft\Foo" gives "\Microsoft\Foo", so the
                // prefix test skips it.
                var rel = f.Substring(tasks.Length);
                if (rel.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue; // skip Windows' own
                try { env.Tasks.Add(new KeyValuePair<string, string>(rel, File.ReadAllText(f).ToLowerInvariant())); }
                catch { }
            }

            try
            {
                // If the Services key can't be opened, the outer catch leaves the service list
                // empty.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var services = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    foreach (var name in services.GetSubKeyNames())
                    {
                        try
                        {
                            using (var sub = services.OpenSubKey(name))
                            {
                                var image = sub == null ? null : sub.GetValue("ImagePath") as string;
                                if (!string.IsNullOrEmpty(image))
                                    env.Services.Add(new KeyValuePair<string, string>(name, Environment.ExpandEnvironmentVariables(image).ToLowerInvariant()));
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return env;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack, yielding results lazily. A folder
        /// that can't be listed adds no files and no subfolders instead of ending the walk, and a
        /// missing start folder yields nothing. A folder's files come out before any of its
        /// subfolders are visited.
        /// </summary>
        public static IEnumerable<string> SafeFiles(string dir, string pattern, bool recursive)
        {
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                string cur = stack.Pop();
                string[] files = new string[0], dirs = new string[0];
                try { files = Directory.GetFiles(cur, pattern); } catch { }
                try { if (recursive) dirs = Directory.GetDirectories(cur); } catch { }
                foreach (var f in files) yield return f;
                foreach (var d in dirs) stack.Push(d);
            }
        }
    }
}
