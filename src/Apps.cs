using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Janitor {
    // One app found in the Windows registry (HKLM/HKCU "Uninstall" keys).
    // The checkbox lives here so the list can show which apps are selected.
    public class InstalledApp : INotifyPropertyChanged {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string InstallLocation { get; set; }   // where the uninstaller claims it lived
        public string DerivedLocation { get; set; }   // derived from the uninstall command; strongest leftover evidence
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string DisplayIcon { get; set; }       // icon path, often points at the real exe
        public bool IsMsi { get; set; }
        public string ProductCode { get; set; }
        public bool IsHidden { get; set; }
        public RegistryHive Hive { get; set; }
        public string RegistrySubKey { get; set; }
        public AppKind Kind { get; set; }              // Desktop program or Store (UWP) app
        public string PackageFullName { get; set; }    // Store apps only
        public string PackageFamilyName { get; set; }  // Store apps only
        public string PackageName { get; set; }        // Store apps only
        public string LogoPath { get; set; }           // Store apps only
        public long SizeBytes { get; set; }
        public DateTime? InstallDate { get; set; }
        public ImageSource Icon { get; set; }           // filled in lazily by the UI

        bool _isChecked;
        public bool IsChecked {
            get { return _isChecked; }
            set {
                // The coercion runs before the comparison, so ticking an item that can't be ticked
                // leaves it unticked and raises no change.
                if (value && !CanTick) value = false;   // protected apps can't be picked
                if (_isChecked != value) { _isChecked = value; OnChanged("IsChecked"); }
            }
        }

        // --- What removing this does, and whether that's dangerous (see SafetyRules.cs)

        SafetyInfo _safety = SafetyInfo.Normal;
        public SafetyInfo Safety {
            get { return _safety; }
            // Null resets to Normal, so Safety is never null and the properties below read Level
            // without a null check.
            set { _safety = value ?? SafetyInfo.Normal; }
        }

        /// <summary>
        /// CanTick also reads the global SafetyRules.AllowProtected, which raises no change here,
        /// so RefreshSafety must be called when it flips.
        /// </summary>
        public bool IsProtected { get { return Safety.Level == SafetyLevel.Protected; } }
        public bool HasWarning { get { return Safety.Level != SafetyLevel.Normal; } }

        // Protected apps can't be ticked unless the user allowed it.
        public bool CanTick { get { return !IsProtected || SafetyRules.AllowProtected; } }

        // One word on the card.
        public string SafetyLabel {
            get {
                if (Safety.Level == SafetyLevel.Protected) return "🔒 Protected";
                if (Safety.Level == SafetyLevel.Caution) return "⚠ Caution";
                return "";
            }
        }

        // Grey for protected (neutral, it's off the table), amber for caution.
        public string SafetyTone {
            // Normal also maps to "Warn", but the badge is collapsed for Normal, so that tone is
            // never seen.
            get { return Safety.Level == SafetyLevel.Protected ? "Neutral" : "Warn"; }
        }

        public Visibility SafetyVisibility {
            get { return HasWarning ? Visibility.Visible : Visibility.Collapsed; }
        }

        // Whole story.
        public string SafetyTooltip {
            get {
                if (!HasWarning) return null;
                string head = Safety.Level == SafetyLevel.Protected
                    ? "Protected: SysRefiner won't remove this unless you allow it."
                    : "Caution: you can remove this, but read this first.";
                // A null Back drops the "To get it back" part.
                return head + "\n\nWhat happens: " + Safety.What + (Safety.Back != null ? "\n\nTo get it back: " + Safety.Back : "");
            }
        }

        // The other half of this app, if it has one: a desktop program whose
        // Start-menu launcher is a Store app, or the reverse. Remove one and
        // the other half is left dangling, which nobody expects.
        public InstalledApp LinkedApp { get; set; }
        public Visibility LinkVisibility { get { return LinkedApp == null ? Visibility.Collapsed : Visibility.Visible; } }

        public string LinkTooltip {
            get {
                if (LinkedApp == null) return null;
                return "Linked: this and \"" + LinkedApp.Name + "\" (" + LinkedApp.KindText + ") are two parts of the same app"
                    + (Kind == AppKind.Store
                        ? ". This Store entry is the launcher that opens the desktop program."
                        : ". The Store entry is the launcher that opens this program.")
                    + "\n\nKeep both, or remove both. Removing only one leaves a Start menu entry that opens nothing, or an app that can't start.";
            }
        }

        public void RefreshSafety() {
            // This writes the backing field because the setter only coerces ticking, not
            // unticking. It clears a tick that is no longer allowed, for example once protected
            // removals are turned off again.
            if (!CanTick && _isChecked) { _isChecked = false; OnChanged("IsChecked"); }
            // These are every property derived from Safety or CanTick, so bound cards redraw
            // fully. The Link properties are not included.
            foreach (string p in new[] { "Safety", "IsProtected", "HasWarning", "CanTick", "SafetyLabel", "SafetyTone", "SafetyVisibility", "SafetyTooltip" }) {
                OnChanged(p);
            }
        }

        /// <summary>
        /// A size of zero or less reads as unknown and shows blank.
        /// </summary>
        public string SizeText { get { return SizeBytes > 0 ? Format.Size(SizeBytes) : ""; } }
        public string DateText { get { return InstallDate != null ? InstallDate.Value.ToString("yyyy-MM-dd") : ""; } }
        public string KindText { get { return Kind == AppKind.Store ? "Store app" : IsMsi ? "Program (MSI)" : "Program"; } }
        public string Initial { get { return !string.IsNullOrEmpty(Name) ? Name.Substring(0, 1).ToUpperInvariant() : "?"; } }
        /// <summary>
        /// Any hive other than LocalMachine is labelled HKCU.
        /// </summary>
        public string RegistryPath { get { return (Hive == RegistryHive.LocalMachine ? "HKLM\\" : "HKCU\\") + RegistrySubKey; } }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    // A folder, file, or registry key an uninstall left behind.
    public class Leftover : INotifyPropertyChanged {
        public string AppName { get; set; }
        public LeftoverType Type { get; set; }
        public string Path { get; set; }        // file/folder/registry key
        public string ValueName { get; set; }   // only for RegistryValue
        public Confidence Confidence { get; set; }
        public string Reason { get; set; }

        bool _isChecked;
        public bool IsChecked {
            get { return _isChecked; }
            set { if (_isChecked != value) { _isChecked = value; OnChanged("IsChecked"); } }
        }

        /// <summary>
        /// Anything below Good, including Confidence values not named here, reads "Unsure".
        /// </summary>
        public string ConfidenceText { get { return Confidence == Confidence.VeryHigh ? "Safe" : Confidence == Confidence.Good ? "Likely" : "Unsure"; } }
        public string Tone { get { return Confidence == Confidence.VeryHigh ? "Good" : Confidence == Confidence.Good ? "Info" : "Warn"; } }
        public string TypeText {
            get {
                switch (Type) {
                    case LeftoverType.Folder: return "Folder";
                    case LeftoverType.File: return "File";
                    case LeftoverType.RegistryKey: return "Registry key";
                    case LeftoverType.RegistryValue: return "Registry value";
                    case LeftoverType.Service: return "Service";
                    // This covers scheduled tasks and any type not listed above.
                    default: return "Scheduled task";
                }
            }
        }
        public string DisplayPath { get { return Type == LeftoverType.RegistryValue ? (Path + "  →  " + ValueName) : Path; } }
        /// <summary>
        /// Identity of a leftover. A null ValueName adds nothing, so a folder gives "Folder|C:\X|".
        /// </summary>
        public string Key { get { return Type + "|" + Path + "|" + ValueName; } }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    public static class Format {
        public static string Size(long bytes) {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes; int i = 0;
            // This stops at TB, so larger sizes stay in TB: 2^52 bytes gives "4096 TB".
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            // Under 10 of a unit keeps one decimal, otherwise none. 1536 gives "1.5 KB", 15360
            // gives "15 KB", and 1023 gives "1023 B".
            return (i == 0 ? v.ToString("0") : v.ToString(v < 10 ? "0.0" : "0")) + " " + units[i];
        }
    }
}
