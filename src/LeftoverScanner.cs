/*
 * Works out the names and folders that identify one installed program, then searches folders,
 * shortcuts, the Start menu, registry settings keys, startup values, App Paths, services and
 * scheduled tasks for items that match them. Each match becomes a Leftover with a confidence and a
 * reason. BuildContext fills a Ctx first. Every scan step reads that Ctx and appends to its shared
 * Found list, and two steps also remove their own earlier entries when they collapse them into a
 * parent. Finish then merges duplicates, folds items nested under an equally sure parent into that
 * parent, and sorts the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Janitor;

/// <summary>
/// Holds no static fields; all working state lives in the Ctx made for each Scan call, so separate
/// scans share nothing.
/// </summary>
public static class LeftoverScanner
{
    /// <summary>
    /// Looks at one program and reports everything around it that looks like
    /// it belongs to it. Nothing here deletes anything — it only reports.
    /// </summary>
    public static List<Leftover> Scan(InstalledApp app, ScanEnvironment env)
    {
        // Every later step reads the names and locations gathered here and appends to ctx.Found,
        // so this must run first.
        var ctx = BuildContext(app, env);

        // 1. The program's own folder, when it was told to us.
        if (ctx.Location != null)
            AddFolder(ctx, ctx.Location, Confidence.VeryHigh, "Install folder");

        // 2. A folder sitting next to where the uninstaller runs from.
        if (ctx.GuessedLocation != null)
            AddFolder(ctx, ctx.GuessedLocation, Confidence.Good,
                "Folder of its uninstaller");

        // 3. Packaged store apps keep their files in one well-known place.
        if (app.Kind == AppKind.Store && !string.IsNullOrEmpty(app.PackageFamilyName))
        {
            // Added through Add rather than AddFolder, so this path skips the deletable-folder and
            // shared-location checks.
            var pkg = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", app.PackageFamilyName);
            if (Directory.Exists(pkg))
                Add(ctx, LeftoverType.Folder, pkg, null, Confidence.VeryHigh, "App data folder");
        }

        // 4. Folders on the usual roots.
        foreach (var root in PathSafety.DataRoots())
            ScanFolderRoot(ctx, root,
                root.Equals(PathSafety.Documents, StringComparison.OrdinalIgnoreCase));

        // Final order comes from Finish, which sorts and merges. One exception: the publisher
        // collapse in ScanFolderRoot can remove folder entries added by steps 1 and 2 when their
        // paths are among its matches.
        ScanShortcuts(ctx, env);
        ScanRegistry(ctx);
        ScanRunEntries(ctx);
        ScanAppPaths(ctx);
        ScanServices(ctx, env);
        ScanTasks(ctx, env);

        // Only a desktop entry whose uninstall key still exists gets listed, using the
        // RegistryPath the entry already carries.
        if (app.Kind == AppKind.Desktop && Uninstaller.EntryExists(app))
            Add(ctx, LeftoverType.RegistryKey, app.RegistryPath, null,
                Confidence.VeryHigh, "Its uninstall entry");

        // Found may hold the same path several times from different steps; Finish resolves that.
        return Finish(ctx);
    }

    // ------------------------------------------------------------------
    // Working out what this program is known as
    // ------------------------------------------------------------------

    class Ctx
    {
        /// <summary>
        /// Assigned by BuildContext as soon as the Ctx is created.
        /// </summary>
        public InstalledApp App = null!;
        /// <summary>Folder the program is known to live in.</summary>
        public string? Location;
        /// <summary>Folder its uninstaller says it came from.</summary>
        public string? GuessedLocation;
        /// <summary>Names that mean this program.</summary>
        public HashSet<string> Names = new();
        /// <summary>Names of the publisher.</summary>
        public HashSet<string> Publishers = new();
        /// <summary>Names used by any other installed program.</summary>
        public HashSet<string> OtherNames = new();
        /// <summary>Folders used by other installed programs.</summary>
        public List<string> OtherLocations = new();
        /// <summary>Whether the publisher has other installed programs.</summary>
        public bool PublisherHasOtherApps;
        /// <summary>Anything found, before the list is finished.</summary>
        public List<Leftover> Found = new();
    }

    /// <summary>
    /// Names collects normalized forms of several things: the cleaned display name, that name
    /// without a leading publisher, a Store package name and its last segment, and the install
    /// folder's name. OtherNames and OtherLocations come from every other entry in env.Entries.
    /// They later lower confidence, or refuse a folder that another program shares. AddName never
    /// stores a name shorter than three characters or a protected one.
    /// </summary>
    static Ctx BuildContext(InstalledApp app, ScanEnvironment env)
    {
        var c = new Ctx { App = app };

        // CleanPublisher strips trailing company forms up to three times: "Contoso, Inc." loses ",
        // Inc." and becomes "Contoso".
        var cleanName = Names.CleanAppName(app.Name);
        var cleanPub = Names.CleanPublisher(app.Publisher);

        // With publisher "Contoso" and name "Contoso Tool", both "contosotool" and, next, "tool"
        // are offered; "tool" is protected, so AddName drops it.
        AddName(c.Names, cleanName);
        // "Microsoft Edge" → also "Edge"
        if (cleanPub.Length > 0 &&
            cleanName.StartsWith(cleanPub + " ", StringComparison.OrdinalIgnoreCase))
            AddName(c.Names, cleanName.Substring(cleanPub.Length + 1));

        if (app.Kind == AppKind.Store && !string.IsNullOrEmpty(app.PackageName))
        {
            AddName(c.Names, app.PackageName);   // "MicrosoftCorporationII.QuickAssist"
            var dot = app.PackageName.LastIndexOf('.');
            // dot > 0 skips names with no dot or a leading one;
            // "MicrosoftCorporationII.QuickAssist" adds "quickassist".
            if (dot > 0) AddName(c.Names, app.PackageName.Substring(dot + 1));
        }

        var pubNorm = Names.Normalize(cleanPub);
        // A protected publisher such as "microsoft" stays out of Publishers. IsPublisher is then
        // false for it, so no folder or key with that name is ever collapsed as a publisher
        // container.
        if (pubNorm.Length >= 3 && !Names.IsProtected(pubNorm))
            c.Publishers.Add(pubNorm);

        // Everything else that is installed
        foreach (var other in env.Entries)
        {
            // The program's own uninstall entry must not feed OtherNames or OtherLocations, or
            // every one of its names would drop to Questionable and its own folder would be
            // refused.
            if (IsSameApp(app, other)) continue;
            var otherPub = Names.Normalize(Names.CleanPublisher(other.Publisher));
            // Compared with pubNorm even when pubNorm is protected, so another Microsoft entry
            // still marks the publisher as having other apps.
            if (otherPub.Length > 0 && otherPub == pubNorm)
                c.PublisherHasOtherApps = true;

            var otherName = Names.Normalize(Names.CleanAppName(other.Name));
            // Unlike AddName, this adds protected names too; they can never match, because Match
            // rejects protected names before it consults OtherNames.
            if (otherName.Length >= 3) c.OtherNames.Add(otherName);

            // "Contoso Tool" → also "Tool"
            var op = Names.CleanPublisher(other.Publisher);
            var oc = Names.CleanAppName(other.Name);
            // This shortened form gets no length check, so it can be short or empty; the empty
            // string is removed after the loop.
            if (op.Length > 0 && oc.StartsWith(op + " ", StringComparison.OrdinalIgnoreCase))
                c.OtherNames.Add(Names.Normalize(oc.Substring(op.Length + 1)));

            if (!string.IsNullOrEmpty(other.InstallLocation) &&
                PathSafety.IsDeletableFolder(other.InstallLocation))
            {
                // GetFullPath can throw on a malformed path, and such an entry is skipped.
                // Trimming the trailing backslash keeps the prefix tests in UsedByOthers
                // consistent.
                try { c.OtherLocations.Add(Path.GetFullPath(other.InstallLocation).TrimEnd('\\')); }
                catch { /* skip */ }
            }
        }

        c.OtherNames.ExceptWith(new[] { "" });

        // Locations
        if (app.Kind == AppKind.Desktop)
        {
            // InstallLocation wins; DerivedLocation is tried only when InstallLocation is empty or
            // not deletable. If InstallLocation is deletable but overlaps another program's
            // folder, neither location is set.
            if (!string.IsNullOrEmpty(app.InstallLocation) &&
                PathSafety.IsDeletableFolder(app.InstallLocation))
            {
                var loc = Path.GetFullPath(app.InstallLocation).TrimEnd('\\');
                if (!UsedByOthers(c, loc)) c.Location = loc;
            }
            else if (!string.IsNullOrEmpty(app.DerivedLocation) &&
                     PathSafety.IsDeletableFolder(app.DerivedLocation))
            {
                var g = Path.GetFullPath(app.DerivedLocation).TrimEnd('\\');
                // In Scan, a derived location is listed at Good, against VeryHigh for a known
                // install folder.
                if (!UsedByOthers(c, g)) c.GuessedLocation = g;
            }

            // The folder's name is used as an extra name too; when it is just
            // a version or a generic name, its parent's name is used instead.
            var folder = c.Location ?? c.GuessedLocation;
            if (folder != null)
            {
                var leaf = Path.GetFileName(folder);
                // For "C:\Program Files\Contoso\12.0" the leaf "12.0" matches the version pattern,
                // so "Contoso" is used instead.
                if (Regex.IsMatch(leaf, @"^(application|app|bin|current|program|x64|x86|\d+([.\-]\d+)*)$",
                        RegexOptions.IgnoreCase))
                    leaf = Path.GetFileName(Path.GetDirectoryName(folder)!);
                // A protected leaf such as "Program Files", normalized to "programfiles", is
                // dropped by AddName.
                AddName(c.Names, leaf);
            }
        }

        return c;
    }

    /// <summary>
    /// Two entries are the same when they share hive and uninstall subkey. They also are when both
    /// have the same non-empty publisher and the same non-empty install location.
    /// </summary>
    static bool IsSameApp(InstalledApp a, InstalledApp b)
    {
        // A Store app never equals any entry, so every entry counts as "other".
        if (a.Kind != AppKind.Desktop) return false;
        if (b.Hive == a.Hive &&
            string.Equals(b.RegistrySubKey, a.RegistrySubKey, StringComparison.OrdinalIgnoreCase))
            return true;
        return !string.IsNullOrEmpty(a.Publisher) && !string.IsNullOrEmpty(a.InstallLocation)
               && string.Equals(b.Publisher, a.Publisher, StringComparison.OrdinalIgnoreCase)
               && string.Equals(b.InstallLocation, a.InstallLocation, StringComparison.OrdinalIgnoreCase);
    }

    static void AddName(HashSet<string> set, string s)
    {
        var n = Names.Normalize(s);
        if (n.Length >= 3 && !Names.IsProtected(n)) set.Add(n);
    }

    // ------------------------------------------------------------------
    // Matching a name against what we know about the program
    // ------------------------------------------------------------------

    static Confidence? Match(Ctx c, string name)
    {
        // Returns null, Questionable or Good, never VeryHigh; the VeryHigh ratings come only from
        // path evidence elsewhere.
        var n = Names.Normalize(name);
        if (n.Length < 3 || Names.IsProtected(n)) return null;

        // A name shared with another installed program stays a candidate but drops to
        // Questionable, which leaves it unticked.
        if (c.Names.Contains(n))
            return c.OtherNames.Contains(n) ? Confidence.Questionable : Confidence.Good;

        // "Beyond Compare" vs "Beyond Compare 4"
        if (n.Length >= 5)
            foreach (var our in c.Names)
            {
                if (our.Length < 5) continue;
                // Both sides need at least five letters. With the name "contosotool", a folder
                // "Contoso" (normalized "contoso") is a prefix and rates Questionable. OtherNames
                // is not consulted here.
                if (n.StartsWith(our) || our.StartsWith(n))
                    return Confidence.Questionable;
            }

        return null;
    }

    // A subkey that is missing or denies reading gives null.
    static RegistryKey? OpenOrNull(RegistryKey parent, string name)
    {
        try { return parent.OpenSubKey(name); }
        catch { return null; }
    }

    /// <summary>
    /// Publishers holds at most one value, this program's own normalized publisher.
    /// </summary>
    static bool IsPublisher(Ctx c, string name)
        => c.Publishers.Contains(Names.Normalize(name));

    /// <summary>
    /// Overlap in either direction counts. With p "C:\Apps\Contoso" and another program at
    /// "C:\Apps\Contoso\Tool", the folder is refused, and it would be the other way round too.
    /// Appending a backslash keeps "C:\Apps\Con" from matching "C:\Apps\Contoso".
    /// </summary>
    static bool UsedByOthers(Ctx c, string path)
    {
        var p = path.TrimEnd('\\');
        foreach (var other in c.OtherLocations)
        {
            if (other.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
            if (other.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.StartsWith(other + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    static bool UnderLocation(Ctx c, string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var folder = c.Location ?? c.GuessedLocation;
        if (folder == null) return false;
        // Expands variables and strips surrounding spaces and quotes, so a target like
        // "%ProgramFiles%\Contoso\tool.exe" still compares as a prefix of the folder.
        path = System.Environment.ExpandEnvironmentVariables(path).Trim().Trim('"');
        return path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)
            || path.Equals(folder, StringComparison.OrdinalIgnoreCase);
    }

    static bool TextMentionsLocation(Ctx c, string lowerText)
    {
        var folder = c.Location ?? c.GuessedLocation;
        // The text must already be lower case. The folder needs a following backslash, so only
        // something inside the folder counts, not the folder named alone.
        return folder != null && lowerText.Contains(folder.ToLowerInvariant() + "\\");
    }

    // ------------------------------------------------------------------
    // Building up the list
    // ------------------------------------------------------------------

    static void Add(Ctx c, LeftoverType type, string path, string? value,
                    Confidence conf, string reason)
    {
        // One Leftover per call; nothing is merged until Finish.
        c.Found.Add(new Leftover
        {
            AppName = c.App.Name,
            Type = type,
            Path = path,
            ValueName = value,
            Confidence = conf,
            Reason = reason,
            IsChecked = conf >= Confidence.Good,   // preticked only when it is clearly the program's
        });
    }

    /// <summary>
    /// Refuses missing, non-deletable or shared folders. The stored path is made full and trimmed
    /// so the nesting tests in Finish compare like with like.
    /// </summary>
    static void AddFolder(Ctx c, string path, Confidence conf, string reason)
    {
        if (!Directory.Exists(path)) return;
        if (!PathSafety.IsDeletableFolder(path)) return;
        if (UsedByOthers(c, path)) return;
        Add(c, LeftoverType.Folder, Path.GetFullPath(path).TrimEnd('\\'), null, conf, reason);
    }

    // ------------------------------------------------------------------
    // Folders
    // ------------------------------------------------------------------

    static void ScanFolderRoot(Ctx c, string root, bool capQuestionable)
    {
        // Only immediate subfolders of the root are examined, plus one level inside a publisher
        // folder.
        if (!Directory.Exists(root)) return;

        string[] subs;
        try { subs = Directory.GetDirectories(root); }
        catch { return; }

        foreach (var sub in subs)
        {
            var leaf = Path.GetFileName(sub);
            var match = Match(c, leaf);
            // With publisher "contoso" and the name "contosotool", the folder "Contoso" rates
            // Questionable by prefix and is the publisher's name. It is therefore not listed
            // directly but searched inside instead.
            bool isPub = IsPublisher(c, leaf);

            // The folder carries the program's name (or its publisher's)
            if (match != null && !(isPub && match != Confidence.Good))
            {
                // In Documents every hit is lowered to Questionable, which leaves it unticked.
                AddFolder(c, sub, capQuestionable ? Confidence.Questionable : match.Value,
                          "Folder named after the program");
                continue;
            }

            // The publisher's folder, looked at from the inside
            if (!isPub) continue;

            string[] inner;
            string[] innerFiles;
            // A folder that cannot be listed is skipped without ending the root's scan.
            try
            {
                inner = Directory.GetDirectories(sub);
                innerFiles = Directory.GetFiles(sub);
            }
            catch { continue; }

            var matched = new List<string>();
            bool allGood = true;
            foreach (var d in inner)
            {
                var m = Match(c, Path.GetFileName(d));
                // The overlap test here also keeps a refused folder out of matched, so the
                // publisher folder cannot be collapsed over it.
                if (m != null && !UsedByOthers(c, d))
                {
                    AddFolder(c, d, capQuestionable ? Confidence.Questionable : m.Value,
                              "Program folder inside the publisher's folder");
                    matched.Add(d);
                    if (m != Confidence.Good) allGood = false;
                }
            }

            // If every folder in there belongs to this program, and the
            // publisher has nothing else installed, the folder itself goes too.
            if (matched.Count > 0 && matched.Count == inner.Length
                && innerFiles.Length == 0)
            {
                // Collapsing also needs every inner match to be Good, and the publisher folder
                // itself must not overlap another program.
                if (allGood && !c.PublisherHasOtherApps && !UsedByOthers(c, sub))
                {
                    // The inner entries are replaced by the one publisher folder. Paths compare
                    // ignoring case, because matched holds paths as listed on disk while Found
                    // holds normalized ones.
                    c.Found.RemoveAll(l =>
                        l.Type == LeftoverType.Folder
                        && matched.Contains(l.Path, StringComparer.OrdinalIgnoreCase));
                    AddFolder(c, sub, capQuestionable ? Confidence.Questionable : Confidence.Good,
                              "Publisher folder that only holds this program");
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Shortcuts
    // ------------------------------------------------------------------

    static void ScanShortcuts(Ctx c, ScanEnvironment env)
    {
        // env.Shortcuts pairs each shortcut file with its target, which may be empty.
        foreach (var shortcut in env.Shortcuts)
        {
            var lnk = shortcut.Key;
            var target = shortcut.Value;
            // A target inside the install folder is enough on its own. Otherwise the shortcut's
            // name must match exactly at Good, and its target must no longer exist as a file or
            // folder.
            if (UnderLocation(c, target))
                Add(c, LeftoverType.File, lnk, null, Confidence.VeryHigh, "Shortcut to the program");
            else if ((string.IsNullOrEmpty(target) || !File.Exists(target)
                     && !Directory.Exists(target))
                     && Match(c, Path.GetFileNameWithoutExtension(lnk)) == Confidence.Good)
                Add(c, LeftoverType.File, lnk, null, Confidence.Good,
                    "Broken shortcut named after the program");
        }

        // Start menu folders are matched by name only and keep their match rating.
        foreach (var root in new[] { PathSafety.StartMenuUser, PathSafety.StartMenuCommon })
        {
            if (!Directory.Exists(root)) continue;
            string[] dirs;
            try { dirs = Directory.GetDirectories(root); }
            catch { continue; }
            foreach (var d in dirs)
            {
                var m = Match(c, Path.GetFileName(d));
                if (m != null) AddFolder(c, d, m.Value, "Start menu folder");
            }
        }
    }

    // ------------------------------------------------------------------
    // Registry
    // ------------------------------------------------------------------

    static void ScanRegistry(Ctx c)
    {
        // Both hives are read in both the native and the WOW6432Node tree; listed paths start with
        // "HKLM\" or "HKCU\".
        var roots = new[]
        {
            new KeyValuePair<RegistryHive, string>(RegistryHive.CurrentUser,  @"SOFTWARE"),
            new KeyValuePair<RegistryHive, string>(RegistryHive.LocalMachine, @"SOFTWARE"),
            new KeyValuePair<RegistryHive, string>(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node"),
            new KeyValuePair<RegistryHive, string>(RegistryHive.CurrentUser,  @"SOFTWARE\WOW6432Node"),
        };

        foreach (var root in roots)
        {
            var prefix = (root.Key == RegistryHive.LocalMachine ? @"HKLM\" : @"HKCU\") + root.Value + @"\";
            try
            {
                // The 64-bit view is opened explicitly, so WOW6432Node is reached by its literal
                // path rather than through redirection.
                using var hive = RegistryKey.OpenBaseKey(root.Key, RegistryView.Registry64);
                using var baseKey = hive.OpenSubKey(root.Value);
                if (baseKey == null) continue;

                foreach (var publisher in baseKey.GetSubKeyNames())
                {
                    var m = Match(c, publisher);
                    bool isPub = IsPublisher(c, publisher);

                    // The same rule as for folders: a publisher key matched only by prefix is
                    // searched inside rather than listed.
                    if (m != null && !(isPub && m != Confidence.Good))
                    {
                        Add(c, LeftoverType.RegistryKey, prefix + publisher, null, m.Value,
                            "Settings key named after the program");
                        continue;
                    }

                    // Unlike folders, every unmatched key is searched one level down, not just the
                    // publisher's key.
                    // A key that can't be opened is skipped, so it doesn't end the hive's scan.
                    using var pubKey = OpenOrNull(baseKey, publisher);
                    if (pubKey == null) continue;

                    var inner = pubKey.GetSubKeyNames();
                    var hit = new List<string>();
                    bool allGood = true;
                    foreach (var sub in inner)
                    {
                        var sm = Match(c, sub);
                        if (sm != null)
                        {
                            Add(c, LeftoverType.RegistryKey, prefix + publisher + @"\" + sub,
                                null, sm.Value,
                                "Settings key inside the publisher's key");
                            // hit records the exact strings used for the Found entries, so the
                            // RemoveAll below matches them even with its case-sensitive test.
                            hit.Add(prefix + publisher + @"\" + sub);
                            if (sm != Confidence.Good) allGood = false;
                        }
                    }

                    // A publisher's key is listed whole only when all its subkeys matched, it
                    // holds no values of its own, every match was Good and the publisher has
                    // nothing else installed.
                    if (hit.Count > 0 && hit.Count == inner.Length
                        && pubKey.ValueCount == 0)
                    {
                        // Only this program's own publisher key can be collapsed; an unrelated key
                        // whose subkeys all matched keeps its individual entries.
                        if (isPub && allGood && !c.PublisherHasOtherApps)
                        {
                            c.Found.RemoveAll(l => l.Type == LeftoverType.RegistryKey
                                && hit.Contains(l.Path));
                            Add(c, LeftoverType.RegistryKey, prefix + publisher, null,
                                Confidence.Good,
                                "Publisher key that only holds this program");
                        }
                    }
                }
            }
            catch { /* skip unreadable hive */ }
        }
    }

    static void ScanRunEntries(Ctx c)
    {
        var roots = new[]
        {
            new KeyValuePair<RegistryHive, string>(RegistryHive.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
            new KeyValuePair<RegistryHive, string>(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
            new KeyValuePair<RegistryHive, string>(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
        };

        foreach (var root in roots)
        {
            // No trailing backslash here: the key path goes in Path and the value's name in
            // ValueName.
            var prefix = (root.Key == RegistryHive.LocalMachine ? @"HKLM\" : @"HKCU\") + root.Value;
            try
            {
                using var hive = RegistryKey.OpenBaseKey(root.Key, RegistryView.Registry64);
                using var key = hive.OpenSubKey(root.Value);
                if (key == null) continue;

                foreach (var name in key.GetValueNames())
                {
                    // A non-string value becomes empty text, which can never mention the folder.
                    var data = key.GetValue(name) as string ?? "";
                    var lower = System.Environment.ExpandEnvironmentVariables(data).ToLowerInvariant();

                    // Data that points into the folder rates VeryHigh. Otherwise the value's name
                    // must match exactly and the executable it launches must be missing, so a
                    // working startup entry that merely shares the name is not listed.
                    if (TextMentionsLocation(c, lower))
                        Add(c, LeftoverType.RegistryValue, prefix, name, Confidence.VeryHigh,
                            "Starts the program with Windows");
                    else if (Match(c, name) == Confidence.Good)
                    {
                        var exe = CommandLine.ExecutablePath(data);
                        // An empty executable path never counts as missing.
                        if (!string.IsNullOrEmpty(exe) && !File.Exists(exe))
                            Add(c, LeftoverType.RegistryValue, prefix, name, Confidence.Good,
                                "Startup entry pointing to a missing file");
                    }
                }
            }
            catch { }
        }
    }

    static void ScanAppPaths(Ctx c)
    {
        // App Paths entries are found only by where they point, so without a folder there is
        // nothing to compare.
        if (c.Location == null && c.GuessedLocation == null) return;
        foreach (var rootHive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(rootHive, RegistryView.Registry64);
                using var appPaths = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
                if (appPaths == null) continue;

                foreach (var sub in appPaths.GetSubKeyNames())
                {
                    using var k = OpenOrNull(appPaths, sub);
                    // The empty name reads the key's default value, which holds the registered
                    // executable path. An unopenable key yields null, which UnderLocation rejects.
                    var path = k?.GetValue("") as string;
                    if (UnderLocation(c, path))
                        Add(c, LeftoverType.RegistryKey,
                            (rootHive == RegistryHive.LocalMachine ? @"HKLM\" : @"HKCU\")
                            + @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + sub,
                            null, Confidence.VeryHigh, "Registered program path");
                }
            }
            catch { }
        }
    }

    // ------------------------------------------------------------------
    // Services and tasks
    // ------------------------------------------------------------------

    static void ScanServices(Ctx c, ScanEnvironment env)
    {
        foreach (var service in env.Services)
        {
            // env.Services pairs a service name with text that is searched for the folder; the
            // service's name itself is never matched.
            if (TextMentionsLocation(c, service.Value))
                Add(c, LeftoverType.Service, service.Key, null, Confidence.VeryHigh,
                    "Windows service that runs from the program folder");
        }
    }

    static void ScanTasks(Ctx c, ScanEnvironment env)
    {
        foreach (var task in env.Tasks)
        {
            var taskPath = task.Key;
            var body = task.Value;
            // A task whose body mentions the folder rates VeryHigh. Otherwise its last path
            // segment must match exactly for Good.
            if (TextMentionsLocation(c, body))
                Add(c, LeftoverType.ScheduledTask, taskPath, null, Confidence.VeryHigh,
                    "Scheduled task that runs the program");
            else if (Match(c, Path.GetFileName(taskPath)) == Confidence.Good)
                Add(c, LeftoverType.ScheduledTask, taskPath, null, Confidence.Good,
                    "Scheduled task named after the program");
        }
    }

    // ------------------------------------------------------------------
    // Finishing touches
    // ------------------------------------------------------------------

    static List<Leftover> Finish(Ctx c)
    {
        // Merge duplicates, keeping the strongest reason
        var unique = new List<Leftover>();
        // Sorting by confidence first makes the first copy of each key the strongest. A folder
        // found as "Install folder" at VeryHigh and again by name at Good keeps the VeryHigh
        // entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in c.Found.OrderByDescending(x => x.Confidence))
            if (seen.Add(l.Key)) unique.Add(l);

        // If a folder or a registry key is already on the list, anything
        // inside it is simply part of it, unless it is surer than the folder or key.
        var filtered = new List<Leftover>();
        foreach (var l in unique)
        {
            // Folders absorb folders and files; registry keys absorb keys and values. A child
            // surer than its parent survives: a VeryHigh "C:\Apps\Contoso\Tool" under a Good
            // "C:\Apps\Contoso" stays listed. A child whose parent is itself absorbed is still
            // dropped, since the grandparent is at least as sure and also contains it.
            var parent = unique.FirstOrDefault(p =>
                p != l
                && (p.Type == LeftoverType.Folder && (l.Type == LeftoverType.Folder || l.Type == LeftoverType.File)
                    || p.Type == LeftoverType.RegistryKey &&
                       (l.Type == LeftoverType.RegistryKey || l.Type == LeftoverType.RegistryValue))
                && l.Path.StartsWith(p.Path + "\\", StringComparison.OrdinalIgnoreCase)
                && p.Confidence >= l.Confidence);
            if (parent == null) filtered.Add(l);
        }

        // The result is grouped by LeftoverType in its declared order, then by path ignoring case.
        return filtered
            .OrderBy(x => x.Type).ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
