/*
 * Gathers installed programs from two sources: the uninstall keys under HKLM and HKCU, read in the
 * 64-bit view under both the native and WOW6432Node paths, and the Store packages printed by one
 * hidden PowerShell run. ScanAll merges both, classifies each entry through SafetyRules, pairs a
 * Store entry with a single matching desktop entry, and sorts by name. Registry entries marked
 * hidden are dropped and repeats of the same name and version are skipped unless hidden entries
 * are requested. When an entry has no usable install folder, one is guessed from the uninstaller
 * or icon path. The script prints nine tab-separated fields per package, which ScanStore splits
 * back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Janitor
{
    public static class AppScanner
    {
        // bulk enumeration in one hidden powershell: the display name comes from the start menu
        // registration, the logo comes from the package manifest, dates come from the install folder
        private const string StoreScript = @"
$ErrorActionPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
$names = @{}
foreach ($s in Get-StartApps) { $pf = ($s.AppID -split '!')[0]; if ($pf -and -not $names.ContainsKey($pf)) { $names[$pf] = $s.Name } }
$tab = [string][char]9
foreach ($p in Get-AppxPackage) {
  if ($p.IsFramework -or $p.NonRemovable -or $p.IsResourcePackage -or $p.SignatureKind -eq 'System') { continue }
  $dn = $names[$p.PackageFamilyName]
  $logo = ''
  try {
    $m = Get-AppxPackageManifest -Package $p.PackageFullName
    if (-not $dn) { $md = [string]$m.Package.Properties.DisplayName; if ($md -and $md -notlike 'ms-resource*') { $dn = $md } }
    $rel = [string]$m.Package.Properties.Logo
    if ($rel) {
      $full = Join-Path $p.InstallLocation $rel
      if (Test-Path -LiteralPath $full) { $logo = $full }
      else {
        $dir = Split-Path $full; $base = [IO.Path]::GetFileNameWithoutExtension($full); $ext = [IO.Path]::GetExtension($full)
        $f = Get-ChildItem -LiteralPath $dir -Filter ($base + '*' + $ext) | Sort-Object { if ($_.Name -match 'scale-100|targetsize-32') { 0 } else { 1 } } | Select-Object -First 1
        if ($f) { $logo = $f.FullName }
      }
    }
  } catch {}
  $date = ''
  try { $date = (Get-Item -LiteralPath $p.InstallLocation).CreationTime.ToString('yyyy-MM-dd') } catch {}
  $pub = ''
  if ($p.Publisher -match 'CN=([^,]+)') { $pub = $matches[1].Trim().Trim([char]34) }
  [Console]::WriteLine((@($p.Name, $p.PackageFullName, $p.PackageFamilyName, $pub, [string]$p.Version, $p.InstallLocation, $dn, $date, $logo) -join $tab))
}";

        /// <summary>
        /// Both paths are opened under the 64-bit view, so the 32-bit registrations are reached
        /// through the explicit WOW6432Node path.
        /// </summary>
        public static readonly string[] UninstallPaths = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // all installed apps: desktop and store
        public static List<InstalledApp> ScanAll()
        {
            var all = ScanDesktop(false);
            // A Store scan failure is swallowed so the desktop list is still returned.
            try { all.AddRange(ScanStore()); } catch { }
            foreach (InstalledApp a in all) a.Safety = SafetyRules.Classify(a);
            LinkPairs(all);
            // Entries with the same name stay next to each other, ordered by Kind.
            return all.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.Kind).ToList();
        }

        // pair a store app with a desktop app of the same product
        public static void LinkPairs(List<InstalledApp> list)
        {
            // An empty cleaned name or publisher leaves the key starting or ending with the
            // separator, which the loop below rejects.
            Func<InstalledApp, string> key = a => Names.Normalize(Names.CleanAppName(a.Name)) + "|" + Names.Normalize(Names.CleanPublisher(a.Publisher));
            // a pair only counts when there is exactly one candidate on each side
            var desk = list.Where(a => a.Kind == AppKind.Desktop).GroupBy(key).ToDictionary(g => g.Key, g => g.ToList());
            foreach (InstalledApp st in list.Where(a => a.Kind == AppKind.Store))
            {
                string k = key(st);
                // Skips Store apps whose name or publisher cleans down to nothing, so they are
                // never paired on one half of the key.
                if (k.StartsWith("|") || k.EndsWith("|")) continue;
                List<InstalledApp> d;
                if (desk.TryGetValue(k, out d) && d.Count == 1)
                {
                    InstalledApp dd = d[0];
                    // When several Store apps share a key, the first in list order claims the
                    // desktop app and later ones find LinkedApp already set.
                    if (dd.LinkedApp == null) { dd.LinkedApp = st; st.LinkedApp = dd; }
                }
            }
        }

        public static List<InstalledApp> ScanDesktop(bool includeHidden)
        {
            var result = new List<InstalledApp>();
            // Case-insensitive Name|Version keys: the first copy wins, HKLM before HKCU and the
            // native path before WOW6432Node.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    foreach (string path in UninstallPaths)
                    {
                        using (RegistryKey parent = baseKey.OpenSubKey(path))
                        {
                            if (parent == null) continue;
                            foreach (string name in parent.GetSubKeyNames())
                            {
                                // One unreadable or odd subkey only skips that entry, not the
                                // whole scan.
                                try
                                {
                                    using (RegistryKey k = parent.OpenSubKey(name))
                                    {
                                        if (k == null) continue;
                                        InstalledApp app = ReadEntry(k, hive, path + "\\" + name, name, includeHidden);
                                        if (app == null) continue;
                                        if (!includeHidden && !seen.Add(app.Name + "|" + app.Version)) continue;
                                        result.Add(app);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static InstalledApp ReadEntry(RegistryKey k, RegistryHive hive, string subKeyPath, string keyName, bool includeHidden)
        {
            string displayName = Str(k, "DisplayName");
            string uninst = Str(k, "UninstallString");
            string quiet = Str(k, "QuietUninstallString");
            // Hidden when any holds: no display name, SystemComponent 1, a ParentKeyName, a
            // ReleaseType mentioning update or hotfix, or no uninstall command of either kind.
            bool hidden = string.IsNullOrWhiteSpace(displayName) || Int(k, "SystemComponent") == 1
                || !string.IsNullOrEmpty(Str(k, "ParentKeyName")) || Regex.IsMatch(Str(k, "ReleaseType") ?? "", @"update|hotfix", RegexOptions.IgnoreCase)
                || (string.IsNullOrWhiteSpace(uninst) && string.IsNullOrWhiteSpace(quiet));
            if (hidden && !includeHidden) return null;

            var a = new InstalledApp
            {
                Name = string.IsNullOrWhiteSpace(displayName) ? keyName : displayName.Trim(),
                Publisher = Str(k, "Publisher") ?? "",
                Version = Str(k, "DisplayVersion") ?? "",
                InstallLocation = CleanPath(Str(k, "InstallLocation")),
                UninstallString = uninst,
                QuietUninstallString = quiet,
                DisplayIcon = Str(k, "DisplayIcon"),
                Hive = hive,
                RegistrySubKey = subKeyPath,
                Kind = AppKind.Desktop,
                IsHidden = hidden
            };

            a.IsMsi = Int(k, "WindowsInstaller") == 1 || (uninst != null && uninst.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0);
            if (a.IsMsi)
            {
                Guid g;
                // Key names that parse as a GUID are taken as the product code; otherwise the
                // first braced 36-character run in the uninstall string is used, if any.
                if (Guid.TryParse(keyName, out g)) a.ProductCode = keyName;
                else
                {
                    Match m = Regex.Match(uninst ?? "", @"\{[0-9A-Fa-f\-]{36}\}");
                    if (m.Success) a.ProductCode = m.Value;
                }
            }

            int sizeKb = Int(k, "EstimatedSize");
            // EstimatedSize is in KB; widening to long first keeps large values from overflowing,
            // e.g. 2,500,000 KB gives 2,560,000,000 bytes, past int's maximum.
            if (sizeKb > 0) a.SizeBytes = (long)sizeKb * 1024;

            string dateStr = Str(k, "InstallDate");
            DateTime dt;
            // Only the exact yyyyMMdd form, such as 20240115, is accepted; other formats leave
            // InstallDate unset.
            if (dateStr != null && DateTime.TryParseExact(dateStr.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                a.InstallDate = dt;

            // not every installer records the folder that was picked, or one that can be used, so work it out from what is left behind
            if (string.IsNullOrEmpty(a.InstallLocation) || !PathSafety.IsDeletableFolder(a.InstallLocation)) a.DerivedLocation = DeriveLocation(a);
            return a;
        }

        // the uninstaller sits in the install folder: strip its file off to get the folder all the app's files sit in
        private static string DeriveLocation(InstalledApp app)
        {
            // The uninstaller's path is tried first, then the icon file.
            var candidates = new[] { CommandLine.ExecutablePath(app.UninstallString), IconPathOnly(app.DisplayIcon) };
            var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") };
            foreach (string c in candidates)
            {
                if (string.IsNullOrEmpty(c)) continue;
                string dir;
                try { dir = Path.GetDirectoryName(c); } catch { continue; }
                if (string.IsNullOrEmpty(dir)) continue;
                foreach (string root in roots)
                {
                    // Only folders under Program Files, Program Files (x86) or
                    // LocalAppData\Programs qualify; any other location yields no guess.
                    if (!dir.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    string rel = dir.Substring(root.Length + 1);
                    string first = rel.Split('\\')[0];
                    string guess = Path.Combine(root, first);
                    string[] seg = rel.Split('\\');
                    // two levels deep when the first level is just the vendor: AnyDesk\AnyDesk, Microsoft\Skype for Desktop
                    if (seg.Length >= 2 && !Regex.IsMatch(seg[1], @"^(bin|uninst|uninstall|_uninst|x64|x86)$", RegexOptions.IgnoreCase))
                        guess = Path.Combine(root, seg[0], seg[1]);
                    // Only a folder that exists is returned; otherwise the next root, then the
                    // next candidate, is tried, ending in null.
                    if (Directory.Exists(guess)) return guess;
                }
            }
            return null;
        }

        // DisplayIcon is path,index: the file part is enough to work out the folder
        public static string IconPathOnly(string displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon)) return null;
            string v = displayIcon.Trim();
            int comma = v.LastIndexOf(',');
            int idx;
            // Example: "C:\App\app.exe",0 loses ,0 and then its quotes, giving C:\App\app.exe; a
            // comma not followed by a number, or at position 0, is left alone.
            if (comma > 0 && int.TryParse(v.Substring(comma + 1).Trim(), out idx)) v = v.Substring(0, comma);
            v = v.Trim().Trim('"');
            try { return Environment.ExpandEnvironmentVariables(v); } catch { return v; }
        }

        public static string CleanPath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            p = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"').Trim());
            // Paths of three characters or fewer, such as a drive root C:\, keep their trailing
            // slash.
            if (p.Length > 3) p = p.TrimEnd('\\', '/');
            return p.Length == 0 ? null : p;
        }

        private static string Str(RegistryKey k, string name)
        {
            object v = k.GetValue(name);
            if (v == null) return null;
            string s = v.ToString().Trim();
            // Missing and blank values both come back as null, so callers test a single case.
            return s.Length == 0 ? null : s;
        }

        private static int Int(RegistryKey k, string name)
        {
            object v = k.GetValue(name);
            // DWORD values arrive as int; other types are parsed from their text, and anything
            // missing or unparsable counts as 0.
            if (v is int) return (int)v;
            int n;
            if (v != null && int.TryParse(v.ToString(), out n)) return n;
            return 0;
        }

        public static List<InstalledApp> ScanStore()
        {
            var list = new List<InstalledApp>();
            ProcResult r = Shell.RunPowerShell(StoreScript, 120000);
            // Each non-empty output line is one package.
            foreach (string line in r.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split('\t');
                // Lines with fewer than nine fields are skipped rather than read with shifted
                // columns.
                if (p.Length < 9) continue;
                var a = new InstalledApp
                {
                    Kind = AppKind.Store,
                    PackageName = p[0],
                    PackageFullName = p[1],
                    PackageFamilyName = p[2],
                    Publisher = p[3],
                    Version = p[4],
                    InstallLocation = p[5],
                    Name = string.IsNullOrWhiteSpace(p[6]) ? PrettyPackageName(p[0]) : p[6].Trim(),
                    LogoPath = string.IsNullOrWhiteSpace(p[8]) ? null : p[8]
                };
                DateTime dt;
                // The script writes an empty date when the folder could not be read; that fails
                // the parse and leaves InstallDate unset.
                if (DateTime.TryParseExact(p[7], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                    a.InstallDate = dt;
                list.Add(a);
            }
            return list;
        }

        // Microsoft.ApplicationId.WindowsCalculator gets spaced out for display
        private static string PrettyPackageName(string pkg)
        {
            string s = pkg;
            int dot = s.LastIndexOf('.');
            // Example: Microsoft.WindowsCalculator keeps WindowsCalculator and becomes Windows
            // Calculator; a name with no dot, or ending in one, is spaced out whole.
            if (dot >= 0 && dot < s.Length - 1) s = s.Substring(dot + 1);
            s = Regex.Replace(s, "([a-z])([A-Z])", "$1 $2");
            return s;
        }
    }
}
