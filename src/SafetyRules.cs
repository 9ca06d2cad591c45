/*
 * Classifies an installed app as Protected, Caution or normal, and keeps the user's own protect
 * list. Classify asks the protect list first, and it beats every rule. Then it tries the rules in
 * order and the first match decides, so a narrower rule must come before a broader one that would
 * also match. An app that matches nothing gets SafetyInfo.Normal. The protect list lives in
 * protected.txt under Settings.Folder and is read from disk on every lookup, so there is no cache
 * to go stale. SetUserProtected rewrites that file and then classifies the app again in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Janitor
{
    /// <summary>
    /// Says what removing an app would cost: Protected for what Windows and other programs rely
    /// on, Caution for what can go but takes something with it. The user can protect any app.
    /// </summary>
    public static class SafetyRules
    {
        /// <summary>Set by the "Allow removing protected items" box, for this run only.</summary>
        public static bool AllowProtected;

        /// <summary>
        /// One pattern with its level and the two texts copied into SafetyInfo: What says what
        /// removal costs, and Back says how to get it back.
        /// </summary>
        class Rule
        {
            public SafetyLevel Level;
            public Regex Match;
            public string What, Back;
            public Rule(SafetyLevel level, string pattern, string what, string back)
            {
                Level = level; What = what; Back = back;
                // The match is case-insensitive and unanchored unless the pattern itself uses ^ or
                // $, so "WebView2" matches anywhere in a name.
                Match = new Regex(pattern, RegexOptions.IgnoreCase);
            }
        }

        // Matched on the name, and for Store apps also on the package name.
        static readonly Rule[] Rules =
        {
            new Rule(SafetyLevel.Protected, @"^Microsoft Visual C\+\+",
                "A shared runtime that many programs and games need to start. Programs that seem unrelated can stop working.",
                "Download the Visual C++ Redistributable from Microsoft, or reinstall the program that asks for it."),
            new Rule(SafetyLevel.Protected, @"^Microsoft (\.NET|ASP\.NET Core|Windows Desktop Runtime)|^Microsoft\.NET\.",
                "A .NET runtime. Programs built on .NET won't start without it.",
                "Download the runtime again from Microsoft's .NET site, or reinstall the program that asks for it."),
            new Rule(SafetyLevel.Protected, @"WebView2",
                "Shows web pages inside other apps, such as Teams, Outlook and the widgets. They stop working without it.",
                "Install the Evergreen WebView2 Runtime from Microsoft."),
            // Before the sound rule, which would take "Realtek Ethernet Controller Driver".
            new Rule(SafetyLevel.Protected, @"^(Intel|Realtek|Qualcomm|MediaTek|Broadcom|Marvell|Killer)\b.*(Wi-?Fi|Wireless|WLAN|Bluetooth|Ethernet|GbE|Network|Atheros)|(Wi-?Fi|Wireless|WLAN|Ethernet|Bluetooth|Network) (Driver|Adapter)",
                "The driver for your Wi-Fi, Ethernet or Bluetooth hardware. This PC can lose its internet connection, and with it Windows Update, or its Bluetooth devices.",
                "Download the driver from your PC's or the chip maker's website, on another device if this one is offline, or let Windows Update find it once you're connected."),
            new Rule(SafetyLevel.Protected, @"Chipset|^Intel.*(Management Engine|Serial IO|Rapid Storage|Dynamic (Platform|Tuning))|^AMD.*(SMBus|GPIO|PSP|I2C)",
                "The chipset driver, which lets Windows use the parts on the main board, such as USB, storage and power. Devices, sleep or speed may stop working properly.",
                "Download the chipset driver from your PC's or the chip maker's website, or let Windows Update find it."),
            new Rule(SafetyLevel.Protected, @"^NVIDIA (Graphics|HD Audio)|^AMD Software|Intel.*Graphics|^Realtek.*(Audio|Driver)|(Graphics|Display|Audio|Sound) Driver",
                "The driver for your graphics or sound hardware. The screen, games or sound may stop working properly.",
                "Download the driver from your PC's or the chip maker's website, or let Windows Update find it."),
            new Rule(SafetyLevel.Protected, @"^(Microsoft Store|Microsoft\.WindowsStore)$",
                "The Microsoft Store. You can no longer install or update Store apps.",
                "It can only be put back with PowerShell or a Windows repair."),
            new Rule(SafetyLevel.Protected, @"^(Store Purchase App|Microsoft\.StorePurchaseApp)$",
                "Handles buying and licences in the Microsoft Store. Paid apps and purchases can stop working.",
                "It can only be put back with PowerShell or a Windows repair."),
            new Rule(SafetyLevel.Protected, @"^(App Installer|Microsoft\.DesktopAppInstaller)$",
                "Installs app packages and provides winget, which SysRefiner uses to update your apps.",
                "Install App Installer from the Microsoft Store."),
            new Rule(SafetyLevel.Protected, @"^(Windows Package Manager Source|Microsoft\.Winget\.Source)",
                "The list of apps that winget knows. Updates can't be checked without it.",
                "winget fetches it again the next time it runs; reinstall App Installer if it doesn't."),
            new Rule(SafetyLevel.Protected, @"^(Application Compatibility Enhancements|Microsoft\.ApplicationCompatibilityEnhancements)",
                "Windows' fixes that let older apps and some media formats run.",
                "Windows Update or the Microsoft Store installs it again."),
            new Rule(SafetyLevel.Caution, @"(Video|Image|Media) Extensions?$|^Microsoft\.(HEVC|AV1|HEIF|Webp|Raw|VP9|WebMedia)\w*Extension",
                "Photos, Media Player and other apps can no longer open this image or video format.",
                "Install it again from the Microsoft Store (some are paid)."),
            new Rule(SafetyLevel.Caution, @"^PowerShell\b|^Microsoft\.PowerShell",
                "PowerShell 7. Scripts and tools that run pwsh stop working; Windows PowerShell stays.",
                "Install it again with winget install Microsoft.PowerShell, or from the Microsoft Store."),
            new Rule(SafetyLevel.Caution, @"^Python\b|^PythonSoftwareFoundation\.",
                "Python. Scripts and programs that run on it stop working, and the packages you added with pip go with it.",
                "Install it again from python.org or the Microsoft Store, then reinstall your packages."),
            new Rule(SafetyLevel.Caution, @"OneDrive",
                "OneDrive stops syncing. Your files stay online, and the ones on this PC stay in your OneDrive folder.",
                "Download OneDrive from Microsoft, or run winget install Microsoft.OneDrive."),
            new Rule(SafetyLevel.Caution, @"^(Phone Link|Microsoft\.YourPhone)$",
                "Phone Link. Your phone's messages, calls and photos no longer show on this PC.",
                "Install Phone Link again from the Microsoft Store."),
        };

        public static SafetyInfo Classify(InstalledApp app)
        {
            // A user-protected app reports Protected with ByUser set and no Back text, even when a
            // rule would only say Caution or nothing.
            if (IsUserProtected(app))
                return new SafetyInfo
                {
                    Level = SafetyLevel.Protected, ByUser = true,
                    What = "You protected this app. Remove your protection from the right-click menu to uninstall it."
                };
            foreach (Rule r in Rules)
            {
                // Desktop apps are matched on the name alone. A Store app with some other display
                // name but package "Microsoft.YourPhone" still hits the Phone Link rule through
                // its package name. A null name is treated as empty, and no rule matches an empty
                // string.
                if (r.Match.IsMatch(app.Name ?? "")
                    || app.Kind == AppKind.Store && r.Match.IsMatch(app.PackageName ?? ""))
                    return new SafetyInfo { Level = r.Level, What = r.What, Back = r.Back };
            }
            // Reached only when neither the protect list nor any rule applies.
            return SafetyInfo.Normal;
        }

        // ---- the user's protect list, one app a line ---------------------------------------

        static string FilePath { get { return Path.Combine(Settings.Folder, "protected.txt"); } }

        // A program by its cleaned name, so an update keeps it protected; a Store app by its family.
        static string Key(InstalledApp app)
        {
            // An empty key, such as from a Store app with no family name, means the user can never
            // protect that app. Both IsUserProtected and SetUserProtected bail out on it.
            return app.Kind == AppKind.Store ? app.PackageFamilyName ?? "" : Names.Normalize(Names.CleanAppName(app.Name));
        }

        static HashSet<string> Read()
        {
            // Case-insensitive, so a line that differs from the app's key only in case still
            // matches.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A missing or unreadable file gives an empty set, so every app reads as unprotected
            // instead of raising an error.
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                        if (line.Trim().Length > 0) set.Add(line.Trim());
            }
            catch { }
            return set;
        }

        public static bool IsUserProtected(InstalledApp app)
        {
            string key = Key(app);
            // An empty key returns false without touching the file.
            return key.Length > 0 && Read().Contains(key);
        }

        /// <summary>Failures are swallowed, as in Settings. The app is re-classified at once.</summary>
        public static void SetUserProtected(InstalledApp app, bool on)
        {
            string key = Key(app);
            if (key.Length == 0) return;
            try
            {
                // Read, change, write back: the whole file is rewritten each time, and the set
                // drops duplicates and keys that differ only in case.
                var set = Read();
                if (on) set.Add(key); else set.Remove(key);
                // Creates the settings folder on first use so the write can succeed.
                Directory.CreateDirectory(Settings.Folder);
                // Written sorted, so the same set always produces the same file.
                File.WriteAllLines(FilePath, set.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
            }
            catch { }
            // Classify reads the file again, so if the write failed, the app gets the level the
            // file on disk gives it, not the one requested.
            app.Safety = Classify(app);
            // Runs only after Safety holds the new result.
            app.RefreshSafety();
        }
    }
}
