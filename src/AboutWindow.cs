/*
 * Builds the modal About dialog from embedded XAML, fills its text blocks with version, build and
 * data-folder details, and wires each button to a small action. Create returns the window without
 * showing it, so a caller can host or inspect it. Show builds it and shows it modally over owner.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Janitor
{
    public static class AboutWindow
    {
        public static void Show(Window owner) => Create(owner).ShowDialog();

        /// <summary>Builds the About window without showing it.</summary>
        public static Window Create(Window owner)
        {
            var win = Xaml.LoadWindow("Janitor.AboutWindow.xaml", owner);

            ((Image)win.FindName("Logo")).Source = ThemeManager.AppIcon;
            // The date here is day, short month name and four-digit year, unlike the sortable
            // yyyy-MM-dd form that is copied to the clipboard below.
            string version = "Version " + AppInfo.Version + "  ·  built " + AppInfo.BuildDate.ToString("d MMM yyyy");
            ((TextBlock)win.FindName("VersionText")).Text = version;
            ((TextBlock)win.FindName("TaglineText")).Text = "Uninstall programs, clean leftovers, keep apps up to date.";
            ((TextBlock)win.FindName("CopyrightText")).Text = "© 2026 Galneno LLC";
            ((TextBlock)win.FindName("DataText")).Text =
                "Settings, your protect list and History (with registry backups) are kept in:\n" +
                (Program.SiteShotsMode ? "C:\\Users\\You\\AppData\\Local\\SysRefiner" : Settings.Folder) +
                "\nRemoved files go to the Recycle Bin.";

            const string website = "https://app-site.example";
            var site = (Button)win.FindName("BtnWebsite");
            // The link button is only shown and wired when website is non-empty.
            if (!string.IsNullOrEmpty(website))
            {
                site.Content = website.Replace("https://", "").TrimEnd('/');
                site.Visibility = Visibility.Visible;
                site.Click += (s, e) =>
                {
                    try { Process.Start(new ProcessStartInfo(website) { UseShellExecute = true }); }
                    catch { }
                };
            }

            ((Button)win.FindName("BtnData")).Click += (s, e) =>
            {
                // The folder is created first, so Explorer can open it even before anything has
                // been saved there.
                Directory.CreateDirectory(Settings.Folder);
                Process.Start("explorer.exe", Shell.Quote(Settings.Folder));
            };
            ((Button)win.FindName("BtnHistoryFolder")).Click += (s, e) =>
            {
                Directory.CreateDirectory(HistoryStore.Root);
                Process.Start("explorer.exe", Shell.Quote(HistoryStore.Root));
            };
            ((Button)win.FindName("BtnCopy")).Click += (s, e) =>
            {
                try
                {
                    // Clipboard.SetText can throw when another process holds the clipboard, and
                    // the failure is swallowed so the dialog stays usable.
                    Clipboard.SetText("SysRefiner " + AppInfo.Version +
                        " (built " + AppInfo.BuildDate.ToString("yyyy-MM-dd") + ")\nWindows " +
                        Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? " 64-bit" : "") +
                        "\n© 2026 Galneno LLC");
                }
                catch { }
            };
            ((Button)win.FindName("BtnClose")).Click += (s, e) => win.Close();

            return win;
        }
    }
}
