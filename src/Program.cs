/*
 * Picks a mode from the command line, then either writes a text report, renders PNG screenshots,
 * or starts the normal WPF app. The report path scans installed apps, icons, the scan environment
 * and each app's leftovers, timing each stage, and writes it all to a UTF-8 file. Snapshot mode
 * builds the main window off screen and uses two one-shot dispatcher timers to capture it, the
 * activity log, About, Pro and Updates windows in light and dark themes. The normal path
 * relaunches itself elevated if needed, and in every window mode ThemeManager.Init runs before
 * MainWindowController builds its window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;

namespace Janitor
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // The report is handled before any elevation or window, so it runs with the current
            // rights; "--report out.txt chrome" lists only apps whose name contains "chrome",
            // ignoring case, and with no file name it writes janitor-report.txt.
            if (args.Length > 0 && args[0] == "--report")
            {
                return Report(args.Length > 1 ? args[1] : "janitor-report.txt", args.Length > 2 ? args[2] : null);
            }
            // Renders screenshots to PNG.
            if (args.Length > 1 && args[0] == "--site-shots")
            {
                // Both screenshot modes need a folder argument; a bare flag falls through to a
                // normal start.
                return SiteShots.Run(args[1]);
            }
            // Exercises every screen and saves PNGs for previewing themes
            // without a display to look at.
            // --snapshot <folder>
            if (args.Length > 1 && args[0] == "--snapshot")
            {
                return Snapshot(args[1]);
            }

            // Ask for admin up front: the app list shows HKLM and the removal
            // tools need it. --no-elevate is for testing. If UAC is declined
            // the app still runs, read-only, and says so.
            bool isAdmin = IsAdmin();
            // "--no-elevate" is matched anywhere in the arguments, not only first.
            if (!isAdmin && !args.Contains("--no-elevate"))
            {
                try
                {
                    // The "runas" verb only works through the shell, hence UseShellExecute; no
                    // Arguments are set, so the elevated copy starts with none of this process's
                    // arguments.
                    ProcessStartInfo psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    Process.Start(psi);
                    // This unelevated process ends here without opening a window; the elevated
                    // copy takes over.
                    return 0;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // User refused the prompt; continue unelevated.
                    MessageBox.Show(
                        "SysRefiner needs administrator rights to remove programs and clean system-wide leftovers.\n\nIt will open now in read-only mode: you can browse, but uninstalls may fail.",
                        "SysRefiner", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            Application app = new Application();
            // Closing the main window ends the app even while other windows, such as the activity
            // log, are still open.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            ThemeManager.Init(app);
            app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message, "SysRefiner",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after the message instead of
                // terminating it.
                e.Handled = true;
            };

            MainWindowController main = new MainWindowController();
            // Run blocks until shutdown, and its result becomes the process exit code.
            return app.Run(main.Window);
        }

        // --snapshot <dir>: drives every screen through its paths with the
        // dummy data and saves PNGs for both themes, so changes can be
        // reviewed from a screenshot even without a display.
        static int Snapshot(string dir)
        {
            // Set before the controller is built, so anything reading Program.SnapshotMode during
            // construction already sees true.
            SnapshotMode = true;
            Directory.CreateDirectory(dir);
            Application app = new Application();
            // Nothing closes this app but the explicit Shutdown calls in the timer callbacks
            // below.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ThemeManager.Init(app);
            MainWindowController main = new MainWindowController();
            Window w = main.Window;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // The window is rendered far off screen, not activated and not in the taskbar, so
            // capturing it shows nothing to the user.
            w.Left = -5000; w.Top = 0;
            w.ShowActivated = false;
            w.ShowInTaskbar = false;
            // Kept so the theme can be put back after the previews switch it.
            ThemeMode original = ThemeManager.Mode;

            System.Windows.Threading.DispatcherTimer t = new System.Windows.Threading.DispatcherTimer();
            t.Interval = TimeSpan.FromSeconds(25);   // path scans of the dummy set take a while
            t.Tick += delegate
            {
                // Stopping on the first tick makes this a one-shot delay.
                t.Stop();
                try
                {
                    ThemeManager.Preview(ThemeMode.Light);
                    SavePng(w, Path.Combine(dir, "light.png"));
                    ThemeManager.Preview(ThemeMode.Dark);
                    SavePng(w, Path.Combine(dir, "dark.png"));

                    // Also render the activity log, with a mix of everything it
                    // can show, and the About window. These open fresh to the
                    // side of the main window, so capture them separately.
                    Activity.Busy(true);
                    Activity.Step("Uninstalling Example App 1.0");
                    Activity.Info("Using the program's own uninstaller. Answer its questions if a window appears.");
                    Activity.Detail("> \"C:\\Program Files\\Example\\unins000.exe\"");
                    Activity.Info("Waiting for helper _iu14D2N.tmp.exe (process 1234)");
                    Activity.Ok("Example App is uninstalled (12 s)");
                    Activity.Warn("Closing example.exe (process 4321), which is running from that folder");
                    Activity.Error("Couldn't remove C:\\Example\\locked.dll: file in use");
                    Activity.Progress("Removing 3 of 7: C:\\Users\\Example\\AppData\\Roaming\\Example");
                    // The entries are logged first so the window opens already showing every kind
                    // of line.
                    main.ActivityWindow.Show(false);

                    Window aw = null;
                    // Show does not hand back the window, so it is found by title; if no title
                    // matches, aw stays null and the activity capture is skipped.
                    foreach (Window c in Application.Current.Windows)
                        if (c.Title == "SysRefiner activity") aw = c;
                    if (aw != null) { aw.Left = -5000; aw.Top = 0; }

                    System.Windows.Threading.DispatcherTimer t2 = new System.Windows.Threading.DispatcherTimer();
                    // A second short delay lets the freshly shown activity window lay out and
                    // paint before it is captured.
                    t2.Interval = TimeSpan.FromSeconds(2);
                    t2.Tick += delegate
                    {
                        t2.Stop();
                        try
                        {
                            if (aw != null) SavePng(aw, Path.Combine(dir, "activity-dark.png"));
                            Window ab = AboutWindow.Create(null);
                            ab.WindowStartupLocation = WindowStartupLocation.Manual;
                            ab.Left = -5000; ab.Top = 0;
                            ab.ShowActivated = false;
                            ab.Show();
                            SavePng(ab, Path.Combine(dir, "about-dark.png"));
                            // The theme is still Dark from the main window's dark capture, so
                            // about-dark comes first; this switch then serves about-light and
                            // pro-light, and the switch below serves pro-dark and updates-dark.
                            ThemeManager.Preview(ThemeMode.Light);
                            SavePng(ab, Path.Combine(dir, "about-light.png"));
                            ab.Close();

                            Window pw = ProWindowController.Create(null);
                            pw.WindowStartupLocation = WindowStartupLocation.Manual;
                            pw.Left = -5000; pw.Top = 0;
                            pw.ShowActivated = false;
                            pw.Show();
                            SavePng(pw, Path.Combine(dir, "pro-light.png"));
                            ThemeManager.Preview(ThemeMode.Dark);
                            SavePng(pw, Path.Combine(dir, "pro-dark.png"));
                            pw.Close();

                            Window uw = main.CreateUpdatesWindowForSnapshot();
                            uw.WindowStartupLocation = WindowStartupLocation.Manual;
                            uw.Left = -5000; uw.Top = 0;
                            uw.ShowActivated = false;
                            uw.Show();
                            SavePng(uw, Path.Combine(dir, "updates-dark.png"));
                            uw.Close();
                        }
                        finally
                        {
                            // Runs even if a capture throws, so the theme is restored and the app
                            // always shuts down.
                            ThemeManager.Preview(original);
                            app.Shutdown();
                        }
                    };
                    t2.Start();
                }
                catch
                {
                    // A failure in the first stage skips all later captures, but still restores
                    // the theme and shuts down.
                    ThemeManager.Preview(original);
                    app.Shutdown();
                }
            };
            t.Start();
            w.Show();
            // Run takes no window argument because the window is already shown.
            return app.Run();
        }

        static void SavePng(Window w, string file)
        {
            // UpdateLayout settles measure and arrange; invoking an empty delegate at Render
            // priority then lets pending work at that priority and above run before pixels are
            // read.
            w.UpdateLayout();
            // Give WPF time to lay out and paint.
            w.Dispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.Render);
            FrameworkElement root = (FrameworkElement)w.Content;
            // The size comes from the content, not the window, so borders and title bar are left
            // out; fractional sizes are truncated.
            int width = (int)root.ActualWidth, height = (int)root.ActualHeight;
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The window background goes down first so areas the content leaves transparent
                // come out in the theme colour rather than see-through.
                dc.DrawRectangle(w.Background, null, new Rect(0, 0, width, height));
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(root), null, new Rect(0, 0, width, height));
            }
            // At 96 DPI one device-independent unit is one pixel, so 900 by 600 content gives a
            // 900 by 600 PNG.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // File.Create replaces any existing file of that name.
            using (FileStream fs = File.Create(file)) enc.Save(fs);
        }

        public static bool SnapshotMode, SiteShotsMode;
        public static Func<InstalledApp, bool> ShotFilter;

        public static bool IsAdmin()
        {
            // With UAC, an admin account's filtered token reports false here until the process is
            // elevated.
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        static int Report(string file, string filter)
        {
            // Declared outside the try so that whatever was built before a failure still reaches
            // the file.
            StringBuilder sb = new StringBuilder();
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                List<InstalledApp> apps = AppScanner.ScanAll();
                sb.AppendLine("Admin: " + IsAdmin());
                sb.AppendLine("Apps: " + apps.Count + " (" + apps.Count(a => a.Kind == AppKind.Store) + " Store) in " + sw.ElapsedMilliseconds + " ms");
                // Icons: how many apps get one.
                int withicon = 0;
                foreach (InstalledApp a in apps) if (Shell.GetIcon(a) != null) withicon++;
                // The stopwatch is not restarted after the app scan, so this figure is cumulative:
                // a 400 ms scan followed by 300 ms of icon lookups prints 700 ms.
                sb.AppendLine("Icons: " + withicon + " in " + sw.ElapsedMilliseconds + " ms");
                sw.Restart();
                ScanEnvironment env = ScanEnvironment.Build();
                sb.AppendLine("Environment: " + env.Entries.Count + " entries, " + env.Shortcuts.Count + " shortcuts, " + env.Tasks.Count + " tasks, " + env.Services.Count + " services in " + sw.ElapsedMilliseconds + " ms");
                sb.AppendLine();
                sw.Restart();
                foreach (InstalledApp app in apps)
                {
                    if (filter != null && app.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    sb.AppendLine("== " + app.Name + " | " + app.Publisher + " | " + app.Version + " | " + app.KindText + " | " + app.SizeText + " | SAFETY=" + app.Safety.Level
                        + (app.Kind == AppKind.Store ? " | pkg=" + app.PackageName : "")
                        + (app.LinkedApp != null ? " | LINKED with " + app.LinkedApp.Name + " (" + app.LinkedApp.KindText + ")" : ""));
                    // Desktop programs show their registry key, Store apps their package full
                    // name.
                    sb.AppendLine("   loc=" + (app.InstallLocation ?? "") + "  derived=" + (app.DerivedLocation ?? "") + "  " + (app.Kind == AppKind.Desktop ? app.RegistryPath : app.PackageFullName));
                    // The environment is built once and reused for every app's leftover scan.
                    foreach (Leftover lo in LeftoverScanner.Scan(app, env))
                        sb.AppendLine("   [" + lo.ConfidenceText + "] " + lo.TypeText + ": " + lo.DisplayPath + "  (" + lo.Reason + ")");
                }
                // Total time of the per-app leftover scans above.
                sb.AppendLine();
                sb.AppendLine("Leftover scan of all apps: " + sw.ElapsedMilliseconds + " ms");
                File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                // On error the partial report is kept, followed by the full exception text, and
                // the exit code is 1.
                File.WriteAllText(file, sb + "\nERROR: " + ex, Encoding.UTF8);
                return 1;
            }
        }
    }
}
