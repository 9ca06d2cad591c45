using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Janitor
{
// Applications → Updates, done through winget. It already knows where every installed program
// comes from and how to update it.
//
// A few things about its output that shape this code:
//  * Each table row is read from the right. The last tokens are the source (when the header has
//    that column), the available version, the installed version and the id. Whatever is left
//    over is the name.
//  * Long names are cut off with an ellipsis. Versions aren't.
//  * Some installers record no version. winget then shows the installed version as "Unknown"
//    (or "< x" / "> x") and may offer an update that is already installed.
public static class UpdateManager
{
    /// <summary>
    /// Returns the parsed updates with error left null, or an empty or partial list with error set.
    /// A missing winget.exe never throws out of here.
    /// </summary>
    public static List<UpdateItem> Check(out string error)
    {
        error = null;
        Activity.Step("Checking for updates");
        Activity.Detail("> winget upgrade --include-unknown");
        ProcResult r;
        try
        {
            r = Shell.Run("winget.exe",
                "upgrade --include-unknown --accept-source-agreements --disable-interactivity", 180000, System.Text.Encoding.UTF8);
        }
        catch (Exception e)
        {
            error = "Windows Package Manager (winget) was not found. Install \"App Installer\" from the Microsoft Store to enable updates.\n\n" + e.Message;
            Activity.Error("winget not found: " + e.Message);
            return new List<UpdateItem>();
        }
        var items = DropPhantomUpdates(Parse(r.Output));
        // A nonzero exit that came with a "No installed package" or "No available upgrade" message
        // counts as nothing to update. Only a nonzero exit with no rows and no such message is
        // reported as a failure.
        if (items.Count == 0 && r.ExitCode != 0 && !Regex.IsMatch(r.Output, @"No (installed package|available upgrade)", RegexOptions.IgnoreCase))
        {
            error = "winget failed (code " + r.ExitCode + "): " + LastLine(r.Output + "\n" + r.Error);
            Activity.Error(error);
        }
        else
        {
            Activity.Ok(items.Count == 0 ? "Everything is up to date" : items.Count + " update" + (items.Count == 1 ? "" : "s") + " available");
        }
        return items;
    }

    public static List<UpdateItem> Parse(string output)
    {
        var items = new List<UpdateItem>();
        string[] raw = output.Replace("\r\n", "\n").Split('\n');
        // Progress output redraws a line after a carriage return, so only the text after the
        // last one is kept.
        var lines = raw.Select(l => { int e = l.LastIndexOf('\r'); return e < 0 ? l : l.Substring(e + 1); }).ToList();
        // The table's dashed rule sits under the header. If there is no rule, or it is the very
        // first line, there is no header to read, so the result is empty.
        int sep = lines.FindIndex(l => Regex.IsMatch(l.Trim(), @"^-{10,}$"));
        if (sep < 1) return items;

        string header = lines[sep - 1];
        // A header with five or more words has a Source column, so rows need one more token from
        // the right.
        bool hasSource = Regex.Matches(header.Trim(), @"\S+").Count >= 5;
        for (int i = sep + 1; i < lines.Count; i++)
        {
            string line = lines[i].TrimEnd();
            // A blank line or the "N upgrades available" footer ends the table.
            if (line.Trim().Length == 0 || Regex.IsMatch(line, @"^\d+ (upgrades?|packages?) ", RegexOptions.IgnoreCase)) break;

            var tokens = Regex.Split(line.Trim(), @"\s+").ToList();
            // Going right to left, a lone "<" or ">" is joined with the token after it. That way
            // "< 1.2" stays one version token and the right-to-left reading still lines up.
            for (int t = tokens.Count - 2; t >= 0; t--)
            {
                if (tokens[t] == "<" || tokens[t] == ">") { tokens[t] += " " + tokens[t + 1]; tokens.RemoveAt(t + 1); }
            }
            int need = hasSource ? 5 : 4;
            // Rows with too few tokens to fill every column are skipped.
            if (tokens.Count < need) continue;

            var item = new UpdateItem();
            // For example, "Visual Studio Code Microsoft.VisualStudioCode 1.80 1.81 winget" gives
            // source winget, available 1.81, installed 1.80, that id, and the name "Visual Studio
            // Code". With exactly the minimum tokens the name is empty.
            int k = tokens.Count - 1;
            item.Source = hasSource ? tokens[k--] : "";
            item.Available = tokens[k--];
            item.Version = tokens[k--];
            item.Id = tokens[k--];
            item.Name = string.Join(" ", tokens.Take(k + 1));
            // Rows whose id is shorter than two characters are dropped.
            if (item.Id.Length >= 2) items.Add(item);
        }
        return items;
    }

    // Every winget command's output is streamed to the activity log. Progress lines go to the
    // progress display, prefixed with the app's name.
    static ProcResult RunWinget(UpdateItem item, string args)
    {
        Activity.Detail("> winget " + args);
        // Each command may run for up to 45 minutes (2,700,000 ms).
        return Shell.RunStreaming("winget.exe", args, 45 * 60 * 1000,
            System.Text.Encoding.UTF8, line =>
            {
                string t = line.Trim();
                // Empty and single-character lines, such as a lone spinner frame, go nowhere.
                if (t.Length <= 1) return;
                if (IsProgress(t)) Activity.Progress(item.Name + ": " + t);
                else Activity.Detail(t);
            });
    }

    /// <summary>
    /// needsReinstall is true only for the "install technology is different" failure. The caller
    /// can then use Reinstall.
    /// </summary>
    public static bool Upgrade(UpdateItem item, out string message, out bool needsReinstall)
    {
        needsReinstall = false;
        string argUpgrade = "upgrade --id " + Shell.Quote(item.Id) + " --exact --silent"
            + " --accept-package-agreements --accept-source-agreements --disable-interactivity";
        // This matches the --include-unknown that Check used to list these packages, also when
        // the version shown is the one found on disk.
        bool unknown = item.VersionUnknown || IsUnknownVersion(item.Version);
        if (unknown) argUpgrade += " --include-unknown";
        if (!string.IsNullOrEmpty(item.Source)) argUpgrade += " --source " + Shell.Quote(item.Source);

        Activity.Step("Updating " + item.Name + "  " + item.Version + " → " + item.Available);
        ProcResult r = RunWinget(item, argUpgrade);
        if (r.ExitCode == 0)
        {
            message = "Updated to " + item.Available;
            Activity.Ok(item.Name + " updated to " + item.Available);
            // winget's own comparison can't tell for these, so remember what was installed and
            // later checks reconcile against it.
            if (unknown) Settings.Set("installed." + item.Id, item.Available);
            return true;
        }
        message = LastLine(r.Output + "\n" + r.Error);
        // For example, exit code 1 becomes "winget exit code 0x00000001".
        if (message.Length == 0) message = "winget exit code 0x" + r.ExitCode.ToString("X8");
        if (Regex.IsMatch(r.Output + r.Error, "install technology is different", RegexOptions.IgnoreCase))
        {
            needsReinstall = true;
            message = "Installed a different way than the new version, so it has to be reinstalled";
            Activity.Warn(item.Name + " can't be updated in place: the new version uses a different installer type. It needs a reinstall.");
            return false;
        }
        Activity.Error(item.Name + " failed: " + message);
        return false;
    }

    /// <summary>
    /// For callers that don't need to know whether a reinstall would help.
    /// </summary>
    public static bool Upgrade(UpdateItem item, out string message)
    {
        bool nr;
        return Upgrade(item, out message, out nr);
    }

    /// <summary>
    /// Uninstall, then install, both from the same source when one is known. If step 1 fails
    /// nothing has changed. If step 2 fails the program is gone, and the message gives the command
    /// to install it by hand.
    /// </summary>
    public static bool Reinstall(UpdateItem item, out string message)
    {
        string src = string.IsNullOrEmpty(item.Source) ? "" : " --source " + Shell.Quote(item.Source);
        Activity.Step("Reinstalling " + item.Name + " (" + item.Version + " → " + item.Available + ")");
        // Uninstalling first is the risky half and only helps if the install half then works, so
        // tell the log what's about to happen in order rather than as a surprise at the end.
        Activity.Info("Step 1 of 2: removing the installed version " + item.Version);
        ProcResult u = RunWinget(item, "uninstall --id " + Shell.Quote(item.Id) + " --exact --silent"
                     + " --disable-interactivity --accept-source-agreements" + src);
        if (u.ExitCode != 0)
        {
            message = "Couldn't remove the old version, nothing changed: " + Fallback(LastLine(u.Output + "\n" + u.Error), u.ExitCode);
            Activity.Error(item.Name + ": " + message);
            return false;
        }
        Activity.Ok("Removed " + item.Name + " " + item.Version);
        Activity.Info("Step 2 of 2: installing " + item.Available);
        ProcResult i = RunWinget(item, "install --id " + Shell.Quote(item.Id) + " --exact --silent"
                     + " --accept-package-agreements --accept-source-agreements --disable-interactivity" + src);
        if (i.ExitCode != 0)
        {
            message = "The old version was removed but the new one failed to install. " +
                      "Install it with: winget install --id " + item.Id + "  (" + Fallback(LastLine(i.Output + "\n" + i.Error), i.ExitCode) + ")";
            Activity.Error(item.Name + ": " + message);
            return false;
        }
        message = "Reinstalled at " + item.Available;
        Activity.Ok(item.Name + " reinstalled at " + item.Available);
        return true;
    }

    /// <summary>
    /// Matches progress-bar block characters, a bare percentage such as "45 %", or spinner frames.
    /// </summary>
    static bool IsProgress(string t)
    {
        return t.IndexOf('█') >= 0 || t.IndexOf('▒') >= 0
            || Regex.IsMatch(t, @"^[\d.]+\s*%$")
            || Regex.IsMatch(t, @"^[\-\\|/]+$"); // the spinner
    }

    // Offers for apps whose installed version winget can't read are checked two more ways. The
    // first is the version this program last installed. The second is the version of the
    // program files on disk. If either already reaches the offered version, the offer is
    // dropped. Everything else passes through unchanged.
    public static List<UpdateItem> DropPhantomUpdates(List<UpdateItem> items)
    {
        // When no row has an unknown version, the same list instance is returned.
        if (!items.Any(i => IsUnknownVersion(i.Version))) return items;
        var kept = new List<UpdateItem>();
        List<InstalledApp> installed = null;
        foreach (var item in items)
        {
            if (!IsUnknownVersion(item.Version)) { kept.Add(item); continue; }
            // winget's own comparison can't see these (the installer records no version); what the
            // last Upgrade wrote down and what's on disk are.
            string recorded = Settings.Get("installed." + item.Id);
            if (recorded != null && CompareVersions(recorded, item.Available) >= 0)
            {
                Activity.Detail("Hiding " + item.Name + ": SysRefiner already installed " + recorded + " (its installer doesn't record a version)");
                continue;
            }
            // The desktop scan runs at most once, and only when a recorded version doesn't already
            // hide the offer.
            if (installed == null) installed = AppScanner.ScanDesktop(false);
            string onDisk = ExeVersion(item, installed);
            if (onDisk != null && CompareVersions(onDisk, item.Available) >= 0)
            {
                Activity.Detail("Hiding " + item.Name + ": its program file is already version " + onDisk + " (winget can't see the version)");
                continue;
            }
            // Show the version actually found on disk instead of "Unknown". winget still can't
            // see it, which Upgrade needs to know.
            if (onDisk != null) { item.Version = onDisk; item.VersionUnknown = true; }
            kept.Add(item);
        }
        return kept;
    }

    // The highest version among the program files in the app's install folder, or null.
    static string ExeVersion(UpdateItem item, List<InstalledApp> installed)
    {
        // winget cuts long names off with an ellipsis, so trim that before matching.
        string needle = item.Name.TrimEnd('…', '.', ' ');
        // An exact name match wins. A prefix match is the fallback, and it needs at least four
        // characters so a short name can't match many apps.
        var app = installed.FirstOrDefault(a => a.Name.Equals(needle, StringComparison.OrdinalIgnoreCase))
               ?? installed.FirstOrDefault(a => needle.Length >= 4 && a.Name.StartsWith(needle, StringComparison.OrdinalIgnoreCase));
        if (app == null) return null;
        string dir = app.InstallLocation ?? app.DerivedLocation;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
        string best = null;
        try
        {
            foreach (var file in Directory.GetFiles(dir, "*.exe"))
            {
                // Uninstaller executables named unins* are skipped.
                if (Path.GetFileName(file).StartsWith("unins", StringComparison.OrdinalIgnoreCase)) continue;
                var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                string v = (vi.ProductVersion ?? vi.FileVersion ?? "").Replace(',', '.').Replace(" ", "");
                // At least two numeric parts are needed, and any trailing text is cut off, so
                // "5.1.2-beta" becomes "5.1.2".
                if (!Regex.IsMatch(v, @"^\d+(\.\d+)+")) continue;
                v = Regex.Match(v, @"^\d+(\.\d+)+").Value;
                if (best == null || CompareVersions(v, best) > 0) best = v;
            }
        }
        catch { }
        return best;
    }

    // Numeric comparison, part by part. Missing parts count as zero.
    public static int CompareVersions(string a, string b)
    {
        // Only digit runs count. "1.10" is above "1.9", "2.0" equals "2", and "Unknown" equals
        // "0".
        var na = Regex.Matches(a ?? "", @"\d+").Cast<Match>().Select(m => long.Parse(m.Value)).ToList();
        var nb = Regex.Matches(b ?? "", @"\d+").Cast<Match>().Select(m => long.Parse(m.Value)).ToList();
        for (int i = 0; i < Math.Max(na.Count, nb.Count); i++)
        {
            long x = i < na.Count ? na[i] : 0, y = i < nb.Count ? nb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    // "Unknown", "<13.8.1.0" or ">…": winget couldn't give a number for the installed copy.
    static bool IsUnknownVersion(string v)
    {
        // Null and empty count as unknown too.
        return string.IsNullOrEmpty(v) || v.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || v.StartsWith("<") || v.StartsWith(">");
    }

    static string Fallback(string msg, int code) { return msg.Length > 0 ? msg : ("winget exit code 0x" + code.ToString("X8")); }

    // The last output line that isn't just a table row or a progress indicator.
    static string LastLine(string text)
    {
        // Drops lines of three characters or fewer, and lines made only of dashes, slashes, block
        // characters, digits, dots, percent signs and size letters, such as "12.5 MB / 40.0 MB".
        // Returns "" when nothing is left.
        var lines = text.Replace("\r", "\n").Split('\n').Select(l => l.Trim()).Where(l =>
            l.Length > 3 && !Regex.IsMatch(l, @"^[\-\\|/█▒\s\d.%KMGB]+$")).ToList();
        return lines.Count > 0 ? lines[lines.Count - 1] : "";
    }
}
}
