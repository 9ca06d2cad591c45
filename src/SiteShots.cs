/*
 * Renders a fixed sequence of PNG screenshots of the application's windows into a folder. It
 * drives the real main window and mixes live data with fixed demo content. Run sets program-wide
 * flags, builds the WPF application and main window off to the side, and starts Go once the window
 * has loaded. Go switches themes and tabs, opens each secondary window in turn and saves it
 * through Shot, which retries Grab until LooksBlank sees enough colour variety. Mask rewrites
 * user-specific path parts, and the demo helpers fill the activity log and history view from one
 * scanned program's leftovers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Drawing;
using System.Drawing.Imaging;

namespace Janitor
{
    public static class SiteShots
    {
        /// <summary>
        /// Anchored at both ends and case-insensitive, so a listed name must match whole. Entries
        /// ending in .* also accept any suffix, such as a version number after the product name.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Allowed =
            new System.Text.RegularExpressions.Regex("^(Microsoft Edge|Microsoft OneDrive|Copilot|Calculator|Camera|Notepad|Snipping Tool|Paint|Photos|Media Player|Microsoft Clipchamp|Clock|Maps|Feedback Hub|Get Help|Microsoft News|Bing Search|Bing Wallpaper|Terminal|Phone Link|Dev Home|Google Chrome|VLC media player|IrfanView.*|CPUID CPU-Z.*|CrystalDiskMark.*|OBS Studio|kdenlive|Foxit PDF Reader|Geekbench 6|GoldWave.*|dupeGuru.*|OpenOffice.*|PuTTY.*|WinSCP.*|Oracle VirtualBox.*|Microsoft Visual C\\+\\+.*|Microsoft \\.NET Runtime.*|Microsoft Windows Desktop Runtime.*|Intel.*Graphics.*|AV1Video Extension|HEVCVideo Extension|HEIFImage Extension|Webp Image Extension|Raw Image Extension|PowerShell.*|Microsoft Store|Store Purchase App|Windows Package Manager Source.*|Application Compatibility Enhancements|Advanced IP Scanner.*|DaVinci Resolve|Python 3\\..*)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// A fixed list of winget updates shown in the Updates screenshot.
        /// </summary>
        static List<UpdateItem> DemoUpdates()
        {
            // Local factory that fills the four varying fields and fixes Source, so each row below
            // reads as name, id, installed version, available version.
            Func<string, string, string, string, UpdateItem> U = (n, id, v, a) => new UpdateItem
            {
                Name = n, Id = id, Version = v, Available = a, Source = "winget"
            };
            return new List<UpdateItem>
            {
                U("CPUID CPU-Z 2.13",               "CPUID.CPU-Z",            "2.13",          "3.02"),
                U("CrystalDiskMark 8.0.6",          "CrystalDewWorld.CrystalDiskMark","8.0.6","9.0.3"),
                U("Foxit PDF Reader",               "Foxit.FoxitReader.Inno", "2025.1.0.27937","2025.2.0.33046"),
                U("GoldWave v7.02",                 "GoldWave.GoldWave",      "7.02",          "7.09"),
                U("IrfanView 4.67 (64-bit)",        "IrfanSkiljan.IrfanView", "4.67",          "4.76"),
                U("kdenlive",                       "KDE.Kdenlive",           "25.04.2",       "26.08.3"),
                U("OBS Studio",                     "OBSProject.OBSStudio",   "32.2.2",        "33.0.0"),
                U("Oracle VirtualBox 7.1.4",        "Oracle.VirtualBox",      "7.1.4",         "7.2.22"),
                U("PowerShell 7.6.7.0-x64",         "Microsoft.PowerShell",   "7.6.7.0",       "7.7.0.0"),
                U("PuTTY release 0.83 (64-bit)",    "PuTTY.PuTTY",            "0.83.0.0",      "0.85.0.0"),
                U("Python 3.13.4 (64-bit)",         "Python.Python.3.13",     "3.13.4",        "3.13.17"),
                U("Telegram Desktop",               "Telegram.TelegramDesktop","5.10.4",        "7.4.4"),
            };
        }

        /// <summary>
        /// Walk the demo run and feed the real activity window the lines the
        /// real engine would have produced, as if it had removed these leftovers.
        /// </summary>
        static void NarrateDemoRun(InstalledApp vlc, List<Leftover> leftovers)
        {
            // With no matching program installed, the narration falls back to a default name and
            // an empty version, and the registry path line is skipped.
            string name = vlc != null ? vlc.Name : "VLC media player";
            string ver = vlc != null ? vlc.Version : "";
            Activity.Busy(true);
            Activity.Step("Uninstalling 1 program: " + name);
            Activity.Step("Creating a system restore point");
            Activity.Detail("> Checkpoint-Computer -RestorePointType APPLICATION_UNINSTALL");
            Activity.Ok("Restore point created");
            Activity.Step("Uninstalling " + name + " " + ver);
            if (vlc != null) Activity.Detail("Uninstall entry: " + vlc.RegistryPath);
            Activity.Info("Using the program's own uninstaller. Answer its questions if a window appears.");
            string exe, args;
            // The uninstall command is split into executable and arguments so that only the
            // executable path is masked and quoted. The arguments are echoed unchanged.
            CommandLine.Split(vlc != null ? vlc.UninstallString : "\"C:\\Program Files\\VideoLAN\\VLC\\uninstall.exe\"", out exe, out args);
            Activity.Detail("> " + Shell.Quote(Mask(exe)) + (args.Length > 0 ? " " + args : ""));
            Activity.Info("Started " + Path.GetFileName(exe) + " (process 8412). Waiting for it to finish…");
            Activity.Info("Waiting for helper Au_.exe (process 9020)");
            Activity.Ok(name + " is uninstalled (14 s)");
            Activity.Step("Looking for leftovers");
            // Counts by confidence. For example, 5 leftovers with 2 VeryHigh, 1 Good and 2
            // Questionable print "5 leftovers (2 safe, 1 likely, 2 unsure)".
            Activity.Info(name + ": " + leftovers.Count + " leftovers ("
                + leftovers.Count(l => l.Confidence == Confidence.VeryHigh) + " safe, "
                + leftovers.Count(l => l.Confidence == Confidence.Good) + " likely, "
                + leftovers.Count(l => l.Confidence == Confidence.Questionable) + " unsure)");
            // Uses the same Confidence >= Good cut as DemoRun, so the narration and the History
            // view agree on which items were removed. In the example above, 3 are removed and 2
            // are kept.
            var cleaned = leftovers.Where(l => l.Confidence >= Confidence.Good).ToList();
            Activity.Step("Removing " + cleaned.Count + " leftovers (keeping " + (leftovers.Count - cleaned.Count) + ")");
            int n = 0;
            foreach (var l in cleaned)
            {
                // n counts every cleaned item, not only registry ones. A file followed by a
                // registry key therefore produces the backup name 002_key.reg.
                n++;
                bool isReg = l.Type == LeftoverType.RegistryKey || l.Type == LeftoverType.RegistryValue;
                if (isReg) Activity.Detail("Backing up " + l.Path + " → " + n.ToString("000") + "_key.reg");
                Activity.Ok((isReg ? "Deleted " : "Recycled ") + l.TypeText.ToLowerInvariant() + ": " + l.DisplayPath);
            }
            Activity.Ok("Finished");
            Activity.Busy(false);
        }

        /// <summary>
        /// The History file view from the demo run: the restore point, the
        /// uninstalled program and every leftover (removed or kept).
        /// </summary>
        static HistoryRun DemoRun(InstalledApp vlc, List<Leftover> leftovers)
        {
            string name = vlc != null ? vlc.Name : "VLC media player";
            var entries = new List<HistoryEntry>
            {
                new HistoryEntry { Status = "Created", Type = "Restore point", Item = "SysRefiner: before uninstall" },
                new HistoryEntry { Status = "Uninstalled", Type = "Program", App = name,
                    Item = name + (vlc != null ? " " + vlc.Version : ""),
                    Detail = vlc != null ? Mask(vlc.InstallLocation ?? vlc.DerivedLocation ?? "") : "" }
            };
            foreach (var l in leftovers)
            {
                // Same Good-or-better rule as the narration. Kept items carry their confidence
                // text in Detail, and only files and folders are reported as going to the Recycle
                // Bin.
                bool removed = l.Confidence >= Confidence.Good;
                bool toBin = l.Type == LeftoverType.File || l.Type == LeftoverType.Folder;
                entries.Add(new HistoryEntry
                {
                    Status = removed ? "Removed" : "Kept",
                    Type = l.TypeText,
                    App = name,
                    Item = l.DisplayPath,
                    Detail = removed ? (toBin ? "Moved to the Recycle Bin" : "Backed up, then deleted") : "You chose to keep it (" + l.ConfidenceText + ")"
                });
            }
            // Folder is empty and When is the current time, so the run exists only in memory for
            // the History window.
            return new HistoryRun { Folder = "", When = DateTime.Now, Kind = "Uninstall", Entries = entries };
        }

        /// <summary>
        /// Replaces the user's profile folder and user name in a path with a stand-in.
        /// </summary>
        public static string Mask(string s)
        {
            // Null and empty input are returned as they came.
            if (string.IsNullOrEmpty(s)) return s;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // First replaces the exact profile path. This Replace is case-sensitive, so a
            // differently cased copy falls through to the regex below.
            s = s.Replace(home, "C:\\Users\\You");
            // Then replaces any \Users\<user name> segment, ignoring case. For example,
            // C:\Users\<name>\AppData\Local becomes C:\Users\You\AppData\Local. The lookahead
            // requires a backslash or the end after the name, so a longer folder name that merely
            // starts with it is left alone.
            return System.Text.RegularExpressions.Regex.Replace(s,
                "\\\\Users\\\\" + System.Text.RegularExpressions.Regex.Escape(Environment.UserName) + "(?=\\\\|$)",
                "\\Users\\You", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        public static int Run(string dir)
        {
            Program.SiteShotsMode = true;
            Program.SnapshotMode = true;
            // Only programs whose names match Allowed reach the screenshots. A null name is tested
            // as an empty string and so never matches.
            Program.ShotFilter = a => Allowed.IsMatch(a.Name ?? "");
            Directory.CreateDirectory(dir);

            // OnExplicitShutdown keeps the app alive while the secondary windows open and close.
            // Go ends it with app.Shutdown in its finally block, and Run returns the exit code
            // from app.Run.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            ThemeManager.Init(app);
            var main = new MainWindowController();
            var w = main.Window;
            Place(w, 1280, 800);
            bool started = false;
            // The started flag makes sure Go runs only once, even if Loaded is raised again.
            w.Loaded += (s, e) => { if (!started) { started = true; Go(app, main, w, dir); } };
            w.Show();
            return app.Run();
        }

        static void Place(Window w, double width, double height)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Moves the window far to the left of the desktop origin. ShowActivated false keeps
            // showing it from taking focus.
            w.Left = -6000; w.Top = 0;
            // A width or height of 0 keeps the size the window chose for itself, which is how
            // every window other than the main one is placed.
            if (width > 0) w.Width = width;
            if (height > 0) w.Height = height;
            w.ShowActivated = false;
        }

        async static void Go(Application app, MainWindowController main, Window w, string dir)
        {
            // The theme in effect at start is saved so the finally block can restore it after the
            // previews change it.
            ThemeMode userTheme = ThemeManager.Mode;
            try
            {
                // The first shot is taken ten seconds after the main window has loaded.
                await Task.Delay(10000);

                // — MAIN, both themes —
                ThemeManager.Preview(ThemeMode.Light);
                await Shot(w, Path.Combine(dir, "01-main-light.png"));
                ThemeManager.Preview(ThemeMode.Dark);
                await Shot(w, Path.Combine(dir, "02-main-dark.png"));

                // — MAIN, Care tab, dark —
                ((RadioButton)w.FindName("TabCare")).IsChecked = true;
                await Shot(w, Path.Combine(dir, "03-protected-and-caution-dark.png"));
                ((RadioButton)w.FindName("TabAll")).IsChecked = true;

                // — LEFTOVERS, with real content —
                var vlc = main.Apps.FirstOrDefault(a => a.Name.StartsWith("VLC", StringComparison.OrdinalIgnoreCase));
                // The leftover scan runs through Shell.RunSta and is awaited. If no program name
                // starts with the prefix searched for, an empty list is used and every later step
                // still runs.
                List<Leftover> leftovers = vlc != null
                    ? await Shell.RunSta(() => { var env = ScanEnvironment.Build(); return LeftoverScanner.Scan(vlc, env); })
                    : new List<Leftover>();
                // Paths are masked before any window shows them, so the leftovers, activity and
                // history shots all show the masked form.
                foreach (var l in leftovers) l.Path = Mask(l.Path);
                ThemeManager.Preview(ThemeMode.Light);
                var lo = new LeftoverWindowController(leftovers, null).Window;
                Place(lo, 0, 0); lo.Show();
                await Shot(lo, Path.Combine(dir, "04-leftovers-light.png"));
                lo.Close();

                // — UPDATES, dark —
                ThemeManager.Preview(ThemeMode.Dark);
                var up = new UpdatesWindowController(null, DemoUpdates(), null, null).Window;
                Place(up, 0, 0); up.Show();
                await Shot(up, Path.Combine(dir, "05-updates-dark.png"));
                up.Close();

                // — ACTIVITY on a fresh log, then the demo's line walk-through —
                Activity.Clear();
                // Clearing the log comes first, so the activity shot holds only the narrated
                // lines.
                await Task.Delay(300);
                NarrateDemoRun(vlc, leftovers);
                main.ActivityWindow.Show(false);
                Window actw = null;
                // The activity window is located by its title. If none matches, it is not moved
                // and the 06 shot is skipped.
                foreach (Window win in Application.Current.Windows) if (win.Title == "SysRefiner activity") actw = win;
                if (actw != null) { actw.Left = -6000; actw.Top = 0; actw.Height = 640; }
                await Task.Delay(1500);
                if (actw != null) await Shot(actw, Path.Combine(dir, "06-activity-dark.png"));

                // — HISTORY, light: the demo uninstall above as a History run —
                ThemeManager.Preview(ThemeMode.Light);
                var runs = new List<HistoryRun> { DemoRun(vlc, leftovers) };
                var hw = new HistoryWindowController(null, "demo", runs).Window;
                Place(hw, 0, 0); hw.Show();
                await Shot(hw, Path.Combine(dir, "07-history-light.png"));
                hw.Close();

                // — ABOUT, light —
                var about = AboutWindow.Create(null);
                Place(about, 0, 0); about.Show();
                await Shot(about, Path.Combine(dir, "08-about-light.png"));
                about.Close();
            }
            catch (Exception ex)
            {
                // Any exception ends the sequence where it happened; later shots are not taken,
                // and the text of the exception is written to error.txt in the output folder.
                File.WriteAllText(Path.Combine(dir, "error.txt"), ex.ToString());
            }
            finally
            {
                // Runs on success and failure alike, so the saved theme comes back and the
                // application always shuts down.
                ThemeManager.Preview(userTheme);
                app.Shutdown();
            }
        }

        static async Task Shot(Window w, string file)
        {
            // Makes up to ten attempts, each one waiting for the dispatcher to reach ContextIdle
            // and then another 600 ms. The first grab that does not look blank is saved; failing
            // that, the tenth grab is saved regardless, so a file is always written unless Grab
            // throws.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                w.UpdateLayout();
                await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                await Task.Delay(600);
                using (var bmp = Grab(w))
                {
                    if (!LooksBlank(bmp) || attempt == 9) { bmp.Save(file, ImageFormat.Png); return; }
                }
            }
        }

        static bool LooksBlank(Bitmap bmp)
        {
            // Counts distinct colours on a grid of every 7th pixel. The top 60 rows and a 10-pixel
            // margin on the other sides are skipped. As soon as more than 12 colours are seen, the
            // image counts as drawn.
            var seen = new HashSet<int>();
            int step = 7;
            for (int y = 60; y < bmp.Height - 10; y += step)
                for (int x = 10; x < bmp.Width - 10; x += step)
                {
                    seen.Add(bmp.GetPixel(x, y).ToArgb());
                    if (seen.Count > 12) return false;
                }
            // Reached when 12 or fewer colours were found. This includes images too small for the
            // grid to sample any pixel, such as one under 71 pixels tall.
            return true;
        }

        static void Capture(Window w, string file)
        {
            using (var bmp = Grab(w)) bmp.Save(file, ImageFormat.Png);
        }

        static Bitmap Grab(Window w)
        {
            w.UpdateLayout();
            IntPtr hwnd = new WindowInteropHelper(w).Handle;
            // GetWindowRect can include invisible resize borders. The DWM extended frame bounds
            // give the visible frame, and if that call returns a failure code the full rectangle
            // is used instead.
            RECT full; GetWindowRect(hwnd, out full);
            RECT vis;
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out vis, Marshal.SizeOf(typeof(RECT))) != 0) vis = full;

            int pw = full.Right - full.Left, ph = full.Bottom - full.Top;
            using (var raw = new Bitmap(pw, ph, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(raw))
                {
                    IntPtr dc = g.GetHdc();
                    // PW_RENDERFULLCONTENT asks the window to render its full content into the
                    // bitmap's device context, so the window is captured even though it sits away
                    // from the visible screen.
                    PrintWindow(hwnd, dc, PW_RENDERFULLCONTENT);
                    g.ReleaseHdc(dc);
                }
                // The crop is the visible frame expressed relative to the full rectangle. For
                // example, full.Left -6007 and vis.Left -6000 give an x offset of 7.
                var crop = new Rectangle(vis.Left - full.Left, vis.Top - full.Top, vis.Right - vis.Left, vis.Bottom - vis.Top);
                // Intersecting with the bitmap bounds keeps the crop inside the captured image,
                // and the 24-bit clone drops the alpha channel.
                crop.Intersect(new Rectangle(0, 0, pw, ph));
                return raw.Clone(crop, PixelFormat.Format24bppRgb);
            }
        }

        const uint PW_RENDERFULLCONTENT = 0x2;
        const int  DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT r, int size);
    }
}
