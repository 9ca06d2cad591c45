/*
 * Loads the shared styles into the application's resources and chooses light or dark from the
 * saved mode or the Windows setting. It then writes one brush per palette key into the
 * application's top-level resources and tints each window's title bar. Init must run first: it
 * merges the styles, applies the saved mode, and then keeps following system changes while the
 * mode is System. SetMode, Preview and a system change all end in Apply, which raises Changed
 * last. Settings stores plain key=value lines in a per-user ini file and re-reads that file on
 * every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Janitor {
    public static class ThemeManager {
        /// <summary>
        /// The HRESULT returned here is ignored by ApplyTitleBar, so a refused attribute goes
        /// unnoticed.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig=true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Index 0 of each pair is the light colour and index 1 the dark one. Apply picks the index
        /// from IsDark, so every entry needs exactly two strings that ColorConverter can parse.
        /// </summary>
        static readonly Dictionary<string,string[]> Palette = new Dictionary<string,string[]>{
            {"Bg",            new[]{"#F4F5F7","#0F1115"}},
            {"Surface",       new[]{"#FFFFFF","#171A21"}},
            {"SurfaceAlt",    new[]{"#F9FAFB","#1D2129"}},
            {"Segments",      new[]{"#EEF0F3","#0F1115"}},
            {"Line",          new[]{"#E4E7EC","#2A2F3A"}},
            {"Text",          new[]{"#101828","#F2F4F7"}},
            {"TextStrong",    new[]{"#344054","#D0D5DD"}},
            {"TextMuted",     new[]{"#667085","#98A2B3"}},
            {"TextSubtle",    new[]{"#98A2B3","#667085"}},
            {"Accent",        new[]{"#2563EB","#3B82F6"}},
            {"Link",          new[]{"#2563EB","#60A5FA"}},
            {"Danger",        new[]{"#DC2626","#EF4444"}},
            {"RowHover",      new[]{"#F9FAFB","#1D2129"}},
            {"RowSelected",   new[]{"#EFF4FF","#1E2A44"}},
            {"InputBg",       new[]{"#FFFFFF","#1D2129"}},
            {"InputBorder",   new[]{"#D0D5DD","#344054"}},
            {"IconTile",      new[]{"#EEF2F6","#2A2F3A"}},
            {"IconTileText",  new[]{"#475467","#D0D5DD"}},
            {"Badge",         new[]{"#DC2626","#EF4444"}},
            {"PillGoodBg",    new[]{"#ECFDF3","#0B3B26"}},
            {"PillGoodFg",    new[]{"#067647","#6CE9A6"}},
            {"PillInfoBg",    new[]{"#EFF8FF","#102A56"}},
            {"PillInfoFg",    new[]{"#175CD3","#84CAFF"}},
            {"PillWarnBg",    new[]{"#FFFAEB","#3B2A0B"}},
            {"PillWarnFg",    new[]{"#B54708","#FEC84B"}},
            {"PillBadBg",     new[]{"#FEF3F2","#4A1515"}},
            {"PillBadFg",     new[]{"#B42318","#FDA29B"}},
            {"PillNeutralBg", new[]{"#F2F4F7","#2A2F3A"}},
            {"PillNeutralFg", new[]{"#344054","#D0D5DD"}},
        };

        /// <summary>
        /// Mode is the user's choice and can be System. IsDark is what that choice resolved to the
        /// last time Apply ran.
        /// </summary>
        public static ThemeMode Mode { get; private set; }
        public static bool IsDark { get; private set; }
        /// <summary>
        /// Raised at the end of every Apply, after brushes and title bars are updated, so handlers
        /// see the new resources.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Entries that Apply writes straight into Resources are found before same-named keys in
        /// merged dictionaries. The palette brushes therefore override any colour of the same key
        /// in Styles.xaml.
        /// </summary>
        public static void Init(Application app) {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Janitor.Styles.xaml")) {
                app.Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Load(s));
            }
            Mode = Settings.Theme;
            Apply();
            // The check on Mode runs when the event fires, so switching to Light or Dark later
            // silences this handler without unsubscribing it. BeginInvoke moves Apply onto the UI
            // thread because this event can arrive on another thread.
            SystemEvents.UserPreferenceChanged += delegate(object sender, UserPreferenceChangedEventArgs e) {
                if (Mode == ThemeMode.System && e.Category == UserPreferenceCategory.General) {
                    app.Dispatcher.BeginInvoke((Action)Apply);
                }
            };
        }

        /// <summary>
        /// Unlike Preview, this persists the choice, so it survives the next Init.
        /// </summary>
        public static void SetMode(ThemeMode mode) {
            Mode = mode;
            Settings.Theme = mode;
            Apply();
        }

        /// <summary>
        /// Changes only the in-memory mode; the next Init reloads whatever Settings.Theme still
        /// holds.
        /// </summary>
        public static void Preview(ThemeMode mode) {
            Mode = mode;
            Apply();
        }

        static void Apply() {
            // Example: Mode System with AppsUseLightTheme set to 0 makes IsDark true, and every
            // key takes its second colour.
            IsDark = Mode == ThemeMode.Dark || (Mode == ThemeMode.System && SystemPrefersDark());
            ResourceDictionary res = Application.Current.Resources;
            int i = IsDark ? 1 : 0;
            foreach (var kv in Palette) {
                SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(kv.Value[i]));
                // A frozen brush is immutable and can be shared by every element that looks it up.
                brush.Freeze();
                res[kv.Key] = brush;
            }
            // Covers windows already open; windows created later get their title bar through
            // Register.
            foreach (Window w in Application.Current.Windows) {
                ApplyTitleBar(w);
            }
            // Copying the delegate first keeps a handler removed between the null check and the
            // call from causing a null invocation.
            Action handler = Changed;
            if (handler != null) handler();
        }

        /// <summary>
        /// A missing key, a missing value, a non-integer value or any exception all mean "not
        /// dark". Only an integer 0 returns true.
        /// </summary>
        public static bool SystemPrefersDark() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize")) {
                    object v = (k == null) ? null : k.GetValue("AppsUseLightTheme");
                    return v is int && (int)v == 0;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// SourceInitialized fires once the native handle exists; the direct call covers a window
        /// registered after that point, when the event has already passed.
        /// </summary>
        public static void Register(Window w) {
            w.Icon = AppIcon;
            w.SourceInitialized += delegate { ApplyTitleBar(w); };
            if (new WindowInteropHelper(w).Handle != IntPtr.Zero) ApplyTitleBar(w);
        }

        /// <summary>
        /// Without a handle there is nothing to tint yet, so it returns silently. The flag is
        /// passed as a 4-byte int: 1 for dark, 0 for light.
        /// </summary>
        static void ApplyTitleBar(Window w) {
            try {
                IntPtr h = new WindowInteropHelper(w).Handle;
                if (h == IntPtr.Zero) return;
                int dark = IsDark ? 1 : 0;
                DwmSetWindowAttribute(h, 20, ref dark, 4);
            } catch { }
        }

        /// <summary>
        /// Cached icon; it stays null after a failed load, so each later read retries the load.
        /// </summary>
        static ImageSource _icon;
        public static ImageSource AppIcon {
            get {
                if (_icon == null) {
                    try {
                        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Janitor.app.ico")) {
                            var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(s,
                                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                            // Keeps the widest frame of the .ico. If frames share the largest
                            // width, the first of them wins.
                            System.Windows.Media.Imaging.BitmapFrame best = decoder.Frames[0];
                            foreach (System.Windows.Media.Imaging.BitmapFrame f in decoder.Frames)
                                if (f.PixelWidth > best.PixelWidth) best = f;
                            best.Freeze();
                            _icon = best;
                        }
                    } catch { }
                }
                return _icon;
            }
        }
    }

    /// <summary>
    /// There is no cache: every Get reads the whole file, and every Set reads it, changes one key
    /// and rewrites it.
    /// </summary>
    public static class Settings {
        public static string Folder {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Janitor"); }
        }
        static string FilePath { get { return Path.Combine(Folder, "settings.ini"); } }

        public static ThemeMode Theme {
            get {
                ThemeMode m;
                // Parsing ignores case, so "dark" gives Dark; a missing or unparsable value falls
                // back to System.
                return Enum.TryParse(Get("theme"), true, out m) ? m : ThemeMode.System;
            }
            set { Set("theme", value.ToString()); }
        }
        public static bool ActivityAutoOpen {
            // Defaults to true: only the exact lowercase "false" turns it off, so a missing key or
            // "False" both read as true.
            get { return Get("activityAutoOpen") != "false"; }
            set { Set("activityAutoOpen", value ? "true" : "false"); }
        }

        /// <summary>
        /// Splits each line at its first '=', so values may themselves contain '='. Lines with no
        /// key are skipped, keys ignore case, a repeated key keeps its last value, and a read error
        /// yields an empty dictionary.
        /// </summary>
        static Dictionary<string,string> Read() {
            var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            try {
                if (File.Exists(FilePath)) {
                    foreach (string line in File.ReadAllLines(FilePath)) {
                        int i = line.IndexOf('=');
                        if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
                }
            } catch { }
            return d;
        }
        /// <summary>
        /// Returns null when the key is absent or the file can't be read.
        /// </summary>
        public static string Get(string key) { string v; return Read().TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Only parsed key=value pairs survive the rewrite. Any exception drops the write without a
        /// message.
        /// </summary>
        public static void Set(string key, string value) {
            try {
                var d = Read();
                d[key] = value;
                Directory.CreateDirectory(Folder);
                var lines = new List<string>();
                foreach (var kv in d) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(FilePath, lines);
            } catch { }
        }
    }
}
