/*
 * Main window of an uninstaller: it loads the window from XAML, lists installed desktop programs
 * and Store apps in a filtered grid, and runs uninstall batches. LoadAppsAsync fills the shared
 * apps collection, FilterApp decides which rows the tabs, search box and hide-protected box show,
 * and UpdateCounts and UpdateSelected keep the tab labels and the ticked summary in step. RunBatch
 * goes through a fixed order: Pro check, linked-pair prompt, protected-item filter, confirmation,
 * optional restore point, uninstalls, leftover scan and cleanup, then a saved history. The isBusy
 * flag, set only through SetBusy, blocks new batches and context-menu actions while a scan or
 * batch runs, and asks before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Janitor
{
    /// <summary>
    /// Code-behind for MainWindow.xaml
    /// </summary>
    public class MainWindowController
    {
        // Named controls from the XAML.
        private readonly Window win;
        /// <summary>
        /// The grid shows the filtered view below, not the apps collection itself.
        /// </summary>
        private readonly DataGrid grid;
        private readonly TextBox search;
        private readonly TextBlock searchHint, selectedText, statusText, emptyText, updatesCount;
        private readonly Border updatesBadge;
        private readonly RadioButton tabAll, tabDesktop, tabStore, tabLarge, tabRecent, tabCare;
        private readonly CheckBox chkRestore, chkQuiet, chkHideProtected, chkAllowProtected;
        private readonly ProgressBar busy;
        private readonly Button btnUninstall, btnForce, btnRefresh, btnUpdates, btnHistory;

        // Looks up a named control in the loaded window.
        private T Find<T>(string name) where T : class
        {
            // FindName returns null for an unknown name, and a null cast gives null; a control of
            // another type throws InvalidCastException here.
            return (T)win.FindName(name);
        }

        /// <summary>
        /// The one list of scanned apps. It is cleared and refilled on every load, and every count,
        /// filter and batch reads from it.
        /// </summary>
        private readonly ObservableCollection<InstalledApp> apps = new ObservableCollection<InstalledApp>();
        /// <summary>
        /// Default collection view over apps. FilterApp is applied to it, and Refresh re-runs that
        /// filter on every item.
        /// </summary>
        private readonly ICollectionView view;
        /// <summary>
        /// Written only by SetBusy. It blocks RunBatch, disables the context-menu actions, hides
        /// the empty-list text and makes closing ask first.
        /// </summary>
        private bool isBusy;
        private readonly ActivityWindowController activity;

        /// <summary>Exposed so the snapshot tool can drive this window.</summary>
        public ActivityWindowController ActivityWindow => activity;
        public Window Window => win;
        public IEnumerable<InstalledApp> Apps => apps;

        // Results of the last automatic update check, reused when the Updates window opens.
        private List<UpdateItem> lastUpdates;
        /// <summary>
        /// Error text from the last background check. It is passed to the Updates window and
        /// cleared once that window closes.
        /// </summary>
        private string lastUpdateError;

        public MainWindowController()
        {
            win = Xaml.LoadWindow("Janitor.MainWindow.xaml");

            // Wire up controls by name once; they exist for the life of the window.
            grid = Find<DataGrid>("AppGrid");
            search = Find<TextBox>("SearchBox");
            searchHint = Find<TextBlock>("SearchHint");
            selectedText = Find<TextBlock>("SelectedText");
            statusText = Find<TextBlock>("StatusText");
            emptyText = Find<TextBlock>("EmptyText");
            updatesCount = Find<TextBlock>("UpdatesCount");
            updatesBadge = Find<Border>("UpdatesBadge");
            tabAll = Find<RadioButton>("TabAll");
            tabDesktop = Find<RadioButton>("TabDesktop");
            tabStore = Find<RadioButton>("TabStore");
            tabLarge = Find<RadioButton>("TabLarge");
            tabRecent = Find<RadioButton>("TabRecent");
            tabCare = Find<RadioButton>("TabCare");
            chkRestore = Find<CheckBox>("ChkRestore");
            chkQuiet = Find<CheckBox>("ChkQuiet");
            chkHideProtected = Find<CheckBox>("ChkHideProtected");
            chkAllowProtected = Find<CheckBox>("ChkAllowProtected");
            // The saved value is applied before the handlers are attached, so loading it neither
            // writes the setting back nor calls RefreshView before view is assigned further down.
            chkHideProtected.IsChecked = Settings.Get("hideProtected") == "true";
            chkHideProtected.Checked += (s, e) => { Settings.Set("hideProtected", "true"); RefreshView(); };
            chkHideProtected.Unchecked += (s, e) => { Settings.Set("hideProtected", "false"); RefreshView(); };

            // As with hide-protected, the state is set before its handlers exist, so start-up
            // never shows the warning prompt.
            chkAllowProtected.IsChecked = SafetyRules.AllowProtected;
            chkAllowProtected.Checked += (s, e) =>
            {
                // Returns without prompting if protected removal is already allowed, so the dialog
                // only appears on a real change.
                if (SafetyRules.AllowProtected) return;
                var sure = MessageBox.Show(win,
                    "Protected items are parts of Windows, drivers and shared runtimes that other programs rely on. " +
                    "Removing them can stop apps, games, sound, Wi-Fi or Windows Update from working, and some are hard to get back.\n\n" +
                    "Allow ticking protected items anyway? Each one still shows a warning before anything is removed.",
                    "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                // Declining unticks the box. That fires the Unchecked handler, which returns at
                // once because AllowProtected is still false.
                if (sure != MessageBoxResult.Yes) { chkAllowProtected.IsChecked = false; return; }
                SafetyRules.AllowProtected = true;
                Activity.Warn("Removing protected items is now allowed");
                // Each app recomputes its safety state, so CanTick and the warnings follow the new
                // rule straight away.
                foreach (var app in apps) app.RefreshSafety();
            };
            chkAllowProtected.Unchecked += (s, e) =>
            {
                if (!SafetyRules.AllowProtected) return;
                SafetyRules.AllowProtected = false;
                Activity.Info("Protected items are locked again");
                foreach (var app in apps) app.RefreshSafety();
                // The ticked summary counts warnings, so it is redrawn after the safety state
                // changes.
                UpdateSelected();
            };
            busy = Find<ProgressBar>("Busy");
            btnUninstall = Find<Button>("BtnUninstall");
            btnForce = Find<Button>("BtnForce");
            btnRefresh = Find<Button>("BtnRefresh");
            btnUpdates = Find<Button>("BtnUpdates");
            btnHistory = Find<Button>("BtnHistory");

            // Logo and theme choices.
            Find<Image>("Logo").Source = ThemeManager.AppIcon;
            var themes = new Dictionary<ThemeMode, RadioButton>
            {
                { ThemeMode.System, Find<RadioButton>("ThemeSystem") },
                { ThemeMode.Light, Find<RadioButton>("ThemeLight") },
                { ThemeMode.Dark, Find<RadioButton>("ThemeDark") }
            };
            // The button for the current mode is checked before any Checked handler is attached,
            // so start-up doesn't call SetMode.
            themes[ThemeManager.Mode].IsChecked = true;
            foreach (var kv in themes)
            {
                var mode = kv.Key;
                // Each handler captures its own mode through the local copy made for that loop
                // pass.
                kv.Value.Checked += (s, e) => ThemeManager.SetMode(mode);
            }

            view = CollectionViewSource.GetDefaultView(apps);
            view.Filter = FilterApp;
            grid.ItemsSource = view;

            // Search.
            search.TextChanged += (s, e) =>
            {
                // The hint shows only while the box is fully empty. A box holding only spaces
                // hides the hint, but FilterApp trims it and still matches everything.
                searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                RefreshView();
            };

            // Tab switching.
            foreach (var rb in new[] { tabAll, tabDesktop, tabStore, tabLarge, tabRecent, tabCare })
                rb.Checked += (s, e) => RefreshView();

            btnRefresh.Click += async (s, e) => await LoadAppsAsync();
            // Both buttons act on the ticked rows, or on the selected row when nothing is ticked;
            // see RunBatch.
            btnUninstall.Click += (s, e) => RunBatch(false);
            btnForce.Click += (s, e) => RunBatch(true);

            // Progress and logs.
            activity = new ActivityWindowController(win);
            Find<Button>("BtnActivity").Click += (s, e) => activity.Show(true);
            Find<Button>("BtnAbout").Click += (s, e) => AboutWindow.Show(win);
            Find<StackPanel>("Brand").MouseLeftButtonUp += (s, e) => AboutWindow.Show(win);
            Find<Button>("BtnPro").Click += (s, e) => ProWindowController.Show(win);
            Find<Button>("BtnMonitorPro").Click += (s, e) => ProWindowController.Show(win);
            UpdateProButton();
            Licensing.Changed += UpdateProButton;
            btnHistory.Click += (s, e) => new HistoryWindowController(win, null).Show();
            btnUpdates.Click += async (s, e) =>
            {
                // The window gets the results of the last background check, which may still be
                // null if that check hasn't finished or failed.
                var w = new UpdatesWindowController(win, lastUpdates, lastUpdateError, activity);
                // Marking the main window busy disables its action buttons while the Updates
                // window is open.
                SetBusy(true, "Updates window is open.");
                await w.ShowAsync();
                SetBusy(false, "");
                // Reload the list only when something was updated.
                if (w.AnythingUpdated) await LoadAppsAsync();
                // Whatever the Updates window didn't install becomes the new list of pending
                // updates, and the badge is redrawn from it.
                lastUpdates = w.Remaining;
                lastUpdateError = null;
                ShowUpdateBadge();
            };

            // Double-click or Delete uninstalls a row; Space ticks it.
            grid.MouseDoubleClick += (s, e) =>
            {
                // Walks up from the clicked element to its row. A double-click on a header or
                // empty space finds no row and does nothing.
                var row = ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) as DataGridRow;
                if (row != null) RunBatch(false, new List<InstalledApp> { (InstalledApp)row.Item });
            };
            grid.PreviewKeyDown += (s, e) =>
            {
                var app = grid.SelectedItem as InstalledApp;
                if (app == null) return;
                // Marking the key handled stops the grid's own Space and Delete handling. Both
                // keys act on the selected row only, not on the ticked rows.
                if (e.Key == Key.Space) { app.IsChecked = !app.IsChecked; e.Handled = true; }
                else if (e.Key == Key.Delete) { RunBatch(false, new List<InstalledApp> { app }); e.Handled = true; }
            };
            grid.ContextMenu = BuildMenu();

            // Load as soon as the window shows.
            win.Loaded += async (s, e) =>
            {
                // The update check starts only after the first scan has finished, and it is
                // skipped in snapshot mode.
                await LoadAppsAsync();
                // Quietly check for updates once the list is on screen.
                if (!Program.SnapshotMode) await CheckUpdatesInBackground();
            };
            win.Closing += (s, e) =>
            {
                // Closing asks only while busy. Declining cancels the close, and in every other
                // case the window closes without a prompt.
                if (isBusy && MessageBox.Show(win,
                    "SysRefiner is still working. Close it anyway?", "SysRefiner",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    e.Cancel = true;
            };
        }

        /// <summary>The Updates window, for the snapshot tool.</summary>
        public Window CreateUpdatesWindowForSnapshot()
        {
            // There is no owner window and no activity controller here, and an empty list stands
            // in when no check has run yet.
            var w = new UpdatesWindowController(null, lastUpdates ?? new List<UpdateItem>(), lastUpdateError, null);
            return w.Window;
        }

        private async Task CheckUpdatesInBackground()
        {
            try
            {
                string err = null;
                // The check runs on a worker thread. The out error is handed back through the
                // captured local err and read once the await completes.
                var found = await Task.Run(() => UpdateManager.Check(out err));
                lastUpdates = found;
                lastUpdateError = err;
                // Any exception skips these assignments, so the results of an earlier check stay
                // in place.
                ShowUpdateBadge();
            }
            catch { /* offline is a normal state */ }
        }

        private void ShowUpdateBadge()
        {
            // A null list counts as zero, which hides the badge; the count text is still set to
            // "0".
            int n = lastUpdates == null ? 0 : lastUpdates.Count;
            updatesBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            updatesCount.Text = n.ToString();
        }

        /// <summary>The toolbar button reflects whether Pro is already unlocked.</summary>
        private void UpdateProButton()
        {
            // Both buttons are looked up by name on every call; the method also runs whenever
            // Licensing.Changed fires.
            Find<Button>("BtnPro").Content = Licensing.IsPro ? "✦ Pro ✓" : "✦ Get Pro";
            Find<Button>("BtnMonitorPro").Visibility = Licensing.IsPro ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---- filtering and selection --------------------------------------------------------

        private bool FilterApp(object o)
        {
            // Tests are applied in order, and any one of them can reject the row. The All tab has
            // no test of its own, so with it selected only the hide-protected and search tests
            // apply.
            var a = (InstalledApp)o;

            if (tabDesktop.IsChecked == true && a.Kind != AppKind.Desktop) return false;
            if (tabStore.IsChecked == true && a.Kind != AppKind.Store) return false;
            // The threshold is 500 × 1024 × 1024 = 524,288,000 bytes. An app of exactly that size
            // passes, matching the count in UpdateCounts.
            if (tabLarge.IsChecked == true && a.SizeBytes < 500L * 1024 * 1024) return false;
            // Apps with no install date never appear on the recent tab. The cutoff is midnight
            // today minus 30 days, so on the 31st of a month anything installed from the 1st
            // passes.
            if (tabRecent.IsChecked == true && (!a.InstallDate.HasValue || a.InstallDate.Value < DateTime.Today.AddDays(-30))) return false;
            if (tabCare.IsChecked == true && !a.HasWarning) return false;
            // Hide-protected is ignored on the Protected & caution tab, so that tab still lists
            // protected items.
            if (chkHideProtected.IsChecked == true && a.IsProtected && tabCare.IsChecked != true) return false;

            var q = search.Text.Trim();
            if (q.Length == 0) return true;
            // Case-insensitive substring match on name or publisher, with a null field treated as
            // empty. For example, "soft" matches a publisher ending in "Software".
            return (a.Name ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (a.Publisher ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void RefreshView()
        {
            view.Refresh();
            // The empty-list text stays hidden while busy, so it doesn't flash while a scan clears
            // and refills the list.
            emptyText.Visibility = !isBusy && view.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Counts are taken over all apps, not the filtered view. The thresholds repeat the ones in
        /// FilterApp and must be changed together with them.
        /// </summary>
        private void UpdateCounts()
        {
            tabAll.Content = "All (" + apps.Count + ")";
            tabDesktop.Content = "Programs (" + apps.Count(a => a.Kind == AppKind.Desktop) + ")";
            tabStore.Content = "Store apps (" + apps.Count(a => a.Kind == AppKind.Store) + ")";
            tabLarge.Content = "Large, 500 MB+ (" + apps.Count(a => a.SizeBytes >= 500L * 1024 * 1024) + ")";
            tabRecent.Content = "Last 30 days (" + apps.Count(a => a.InstallDate.HasValue && a.InstallDate.Value >= DateTime.Today.AddDays(-30)) + ")";
            tabCare.Content = "Protected & caution (" + apps.Count(a => a.HasWarning) + ")";
            chkHideProtected.Content = "Hide protected (" + apps.Count(a => a.IsProtected) + ")";
            UpdateSelected();
        }

        private void UpdateSelected()
        {
            // For example, three ticked apps with one warning give "3 ticked · <size> · ⚠ 1 with
            // warnings". The size part is left out when the sizes add up to zero.
            var picked = apps.Where(a => a.IsChecked).ToList();
            if (picked.Count == 0)
            {
                selectedText.Text = "Nothing ticked";
                return;
            }
            long bytes = picked.Sum(a => a.SizeBytes);
            int warned = picked.Count(a => a.HasWarning);
            selectedText.Text = picked.Count + " ticked"
                + (bytes > 0 ? " · " + Format.Size(bytes) : "")
                + (warned > 0 ? " · ⚠ " + warned + " with warnings" : "");
        }

        // ---- UI state -----------------------------------------------------------------------

        private async Task LoadAppsAsync()
        {
            SetBusy(true, "Looking for installed programs…");
            Activity.Step("Scanning installed programs and Store apps");
            try
            {
                // The scan, the optional snapshot filter and the icon lookup all run together
                // inside Shell.RunSta, off the UI thread.
                var found = await Shell.RunSta(() =>
                {
                    var list = AppScanner.ScanAll();
                    if (Program.ShotFilter != null) list = list.Where(Program.ShotFilter).ToList();
                    foreach (var a in list) a.Icon = Shell.GetIcon(a);
                    return list;
                });
                Activity.Ok("Found " + found.Count(a => a.Kind == AppKind.Desktop) + " programs and "
                    + found.Count(a => a.Kind == AppKind.Store) + " Store apps");
                Activity.Progress("Idle");
                // The list is cleared only after a successful scan, so a failed scan leaves the
                // previous rows in place.
                apps.Clear();
                foreach (var a in found)
                {
                    // Keep the header count in step with ticks made after loading.
                    a.PropertyChanged += (s, e) => { if (e.PropertyName == "IsChecked") UpdateSelected(); };
                    apps.Add(a);
                }
                UpdateCounts();
                SetBusy(false, apps.Count + " programs and apps found. Tick the ones to remove, or double-click one.");
            }
            catch (Exception ex)
            {
                SetBusy(false, "Scan failed: " + ex.Message);
            }
            // Runs on both the success and the failure path, after SetBusy(false), so the
            // empty-list text can appear when nothing matches.
            RefreshView();
        }

        private void SetBusy(bool on, string status)
        {
            isBusy = on;
            busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // The four action buttons are enabled only when not busy. History, Activity and the
            // other buttons stay usable.
            btnUninstall.IsEnabled = btnForce.IsEnabled = btnRefresh.IsEnabled = btnUpdates.IsEnabled = !on;
            // A null status leaves the current status text as it is; RunBatch relies on this.
            if (status != null) statusText.Text = status;
        }

        // ---- right-click menu ---------------------------------------------------------------

        private ContextMenu BuildMenu()
        {
            // Every menu action works on the grid's selected row, not on the ticked rows.
            var cm = new ContextMenu();

            var mUninstall = new MenuItem { Header = "Uninstall" };
            var mForce = new MenuItem { Header = "Force remove" };
            var mFolder = new MenuItem { Header = "Open install folder" };
            var mReg = new MenuItem { Header = "Copy registry path" };
            var mName = new MenuItem { Header = "Copy name" };
            var mSearch = new MenuItem { Header = "Search the web for this program" };
            var mProtect = new MenuItem();
            var mWhy = new MenuItem { Header = "Why is this marked?" };

            mProtect.Click += (s, e) =>
            {
                var a = grid.SelectedItem as InstalledApp;
                if (a == null) return;
                // Toggles the user's own protection for this app. The counts and the filter are
                // then redone because protection changes what is hidden and counted.
                bool toProtect = !SafetyRules.IsUserProtected(a);
                SafetyRules.SetUserProtected(a, toProtect);
                Activity.Info((toProtect ? "You protected " : "You removed your protection from ") + a.Name);
                UpdateCounts();
                RefreshView();
            };
            mWhy.Click += (s, e) =>
            {
                var a = grid.SelectedItem as InstalledApp;
                // Shows the app's safety tooltip text. The dialog icon is Information for
                // protected items and Warning for the rest.
                if (a != null && a.HasWarning)
                    MessageBox.Show(win, a.Name + "\n\n" + a.SafetyTooltip,
                        "SysRefiner", MessageBoxButton.OK,
                        a.IsProtected ? MessageBoxImage.Information : MessageBoxImage.Warning);
            };
            mUninstall.Click += (s, e) => { var a = grid.SelectedItem as InstalledApp; if (a != null) RunBatch(false, new List<InstalledApp> { a }); };
            mForce.Click += (s, e) => { var a = grid.SelectedItem as InstalledApp; if (a != null) RunBatch(true, new List<InstalledApp> { a }); };
            mFolder.Click += (s, e) =>
            {
                var a = grid.SelectedItem as InstalledApp;
                // The recorded install location is preferred, and the derived one is used only
                // when none was recorded; the folder must also exist on disk.
                string path = a == null ? null : (a.InstallLocation ?? a.DerivedLocation);
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    Process.Start("explorer.exe", Shell.Quote(path));
                else
                    MessageBox.Show(win, "This program didn't record an install folder.", "SysRefiner");
            };
            // Only desktop programs have a registry path to copy; the item is also disabled for
            // other kinds.
            mReg.Click += (s, e) => { var a = grid.SelectedItem as InstalledApp; if (a != null && a.Kind == AppKind.Desktop) Clipboard.SetText(a.RegistryPath); };
            mName.Click += (s, e) => { var a = grid.SelectedItem as InstalledApp; if (a != null) Clipboard.SetText(a.Name); };
            mSearch.Click += (s, e) =>
            {
                var a = grid.SelectedItem as InstalledApp;
                if (a != null)
                    Process.Start(new ProcessStartInfo(
                        "https://www.bing.com/search?q=" + Uri.EscapeDataString(a.Name + " " + a.Publisher)) { UseShellExecute = true });
            };

            // Enable states are worked out again each time the menu opens, from the selected row
            // and the busy flag.
            cm.Opened += (s, e) =>
            {
                var a = grid.SelectedItem as InstalledApp;
                bool has = a != null && !isBusy;
                mUninstall.IsEnabled = mForce.IsEnabled = mName.IsEnabled = mSearch.IsEnabled = has;
                mFolder.IsEnabled = has && !string.IsNullOrEmpty(a.InstallLocation ?? a.DerivedLocation);
                mReg.IsEnabled = has && a.Kind == AppKind.Desktop;
                // This line sets Uninstall and Force remove again, so in the end they are enabled
                // only when the row exists, the window isn't busy and the app can be ticked.
                mUninstall.IsEnabled = mForce.IsEnabled = has && a.CanTick;
                bool userOwn = a != null && SafetyRules.IsUserProtected(a);
                bool builtIn = a != null && a.IsProtected && !userOwn;
                mProtect.Header = userOwn ? "Remove my protection" : "Protect this app (never remove it)";
                // Built-in protection can't be turned off from here. The item is disabled and its
                // tooltip still shows, because showing on disabled is switched on below.
                mProtect.IsEnabled = a != null && !builtIn;
                mProtect.ToolTip = builtIn ? "Already protected by Janitor" : null;
                ToolTipService.SetShowOnDisabled(mProtect, true);
                // The explanation item is shown only for rows that carry a warning.
                mWhy.Visibility = a != null && a.HasWarning ? Visibility.Visible : Visibility.Collapsed;
            };

            cm.Items.Add(mUninstall);
            cm.Items.Add(mForce);
            cm.Items.Add(new Separator());
            cm.Items.Add(mProtect);
            cm.Items.Add(mWhy);
            cm.Items.Add(new Separator());
            cm.Items.Add(mFolder);
            cm.Items.Add(mReg);
            cm.Items.Add(mName);
            cm.Items.Add(mSearch);
            return cm;
        }

        // ---- uninstall flow -----------------------------------------------------------------

        private async void RunBatch(bool force, List<InstalledApp> targets = null)
        {
            // Ignored while a scan or another batch is running.
            if (isBusy) return;
            if (targets == null)
            {
                targets = apps.Where(a => a.IsChecked).ToList();
                // When nothing is ticked, the selected row is used, so the toolbar buttons also
                // work on a single highlighted row.
                if (targets.Count == 0 && grid.SelectedItem is InstalledApp) targets.Add((InstalledApp)grid.SelectedItem);
            }
            if (targets.Count == 0)
            {
                MessageBox.Show(win, "Tick one or more programs first.", "SysRefiner", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Count what the run is worth before asking for any money.
            int nUnits = targets.Count - targets.Count(t =>
                t.LinkedApp != null && targets.Contains(t.LinkedApp)) / 2;
            // A linked pair where both parts are targets counts as one unit. For example, with A
            // and B linked to each other plus C, two targets have their link in the list, 2 / 2 =
            // 1, so nUnits = 3 − 1 = 2. A force run or more than one unit needs Pro, and the batch
            // stops unless Pro is unlocked in the window that opens.
            if ((force || nUnits > 1) && !Licensing.IsPro)
            {
                ProWindowController.Show(win);
                if (!Licensing.IsPro) return;
            }

            // Removing an app's uninstall entry but not its Start menu part (or the reverse)
            // leaves the other half broken. Offer the pair before anything is removed.
            var halfPairs = targets.Where(t => t.LinkedApp != null && !targets.Contains(t.LinkedApp)).ToList();
            // Half-pairs are targets whose linked part was not chosen. The message lists at most
            // six of them.
            if (halfPairs.Count > 0)
            {
                var msg = new StringBuilder();
                msg.Append(halfPairs.Count == 1
                    ? "This app has two parts" : "These apps have two parts each");
                msg.Append(", and you ticked only one:\n\n");
                foreach (var hp in halfPairs.Take(6))
                    msg.Append("  ↔  " + hp.Name + " (" + hp.KindText + ")  goes with  "
                        + hp.LinkedApp.Name + " (" + hp.LinkedApp.KindText + ")\n");
                msg.Append("\nRemoving only one leaves the other broken: a Start menu entry that opens nothing, or an app that can't start.\n\n");
                msg.Append("Yes: remove both parts (recommended)\nNo: remove only what you ticked\nCancel: don't remove anything");

                var pair = MessageBox.Show(win, msg.ToString(), "SysRefiner: linked app",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
                // Cancel, or closing the dialog, ends the batch before anything runs. Yes adds and
                // ticks each missing partner, and No keeps only what was ticked.
                if (pair == MessageBoxResult.Cancel || pair == MessageBoxResult.None) return;
                if (pair == MessageBoxResult.Yes)
                    foreach (var hp in halfPairs)
                    {
                        if (!targets.Contains(hp.LinkedApp)) targets.Add(hp.LinkedApp);
                        hp.LinkedApp.IsChecked = true;
                    }
            }
            // OrderBy is a stable sort, so apps of the same kind keep their ticked order.
            targets = targets.OrderBy(a => a.Kind).ToList();   // classic desktop apps first

            // Protected items that can't be ticked are skipped, and the user is told which.
            var blocked = targets.Where(t => !t.CanTick).ToList();
            // At most five blocked items are listed by name, and the rest are counted. When every
            // target is blocked, the message says nothing was removed and the batch stops.
            if (blocked.Count > 0)
            {
                var why = new StringBuilder();
                foreach (var t in blocked.Take(5))
                    why.Append("🔒  " + t.Name + "\n     " + t.Safety.What + "\n\n");
                if (blocked.Count > 5) why.Append("…and " + (blocked.Count - 5) + " more\n\n");
                why.Append(blocked.Count == targets.Count ? "Nothing was removed." : "SysRefiner will skip " + (blocked.Count == 1 ? "it" : "them") + " and continue with the rest.");
                why.Append("\n\nTo remove protected items anyway, tick \"Allow removing protected items\" at the bottom of the window.");
                MessageBox.Show(win, why.ToString(), "SysRefiner: protected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                targets = targets.Where(t => t.CanTick).ToList();
                if (targets.Count == 0) return;
            }

            // Risky targets change the confirmation. The dialog becomes a warning, the default
            // button becomes No, and each risky item's effect and way back are listed, up to six.
            var risky = targets.Where(t => t.HasWarning).ToList();
            var confirm = new StringBuilder();
            if (force) confirm.Append("Force remove skips the program's own uninstaller and deletes its files and registry entries directly. Use it only when the normal uninstall is broken or missing.\n\n");
            confirm.Append((force ? "Force remove " : "Uninstall ") + (targets.Count == 1 ? "this program?\n\n" : "these " + targets.Count + " programs?\n\n"));
            // At most fifteen names are listed. The kind is shown only for apps that have a linked
            // part.
            foreach (var t in targets.Take(15))
                confirm.Append("  •  " + t.Name + (t.LinkedApp != null ? "  (" + t.KindText + ")" : "") + (t.HasWarning ? "   ⚠" : "") + "\n");
            if (targets.Count > 15) confirm.Append("  …and " + (targets.Count - 15) + " more\n");

            if (risky.Count > 0)
            {
                confirm.Append("\nPlease read before you continue:\n");
                foreach (var t in risky.Take(6))
                {
                    confirm.Append("\n" + (t.IsProtected ? "🔒  " : "⚠  ") + t.Name + "\n");
                    confirm.Append("     What happens: " + t.Safety.What + "\n");
                    if (t.Safety.Back != null) confirm.Append("     To get it back: " + t.Safety.Back + "\n");
                }
                if (risky.Count > 6) confirm.Append("\n…and " + (risky.Count - 6) + " more with warnings (hover the ⚠ in the list to read them).\n");
            }
            if (MessageBox.Show(win, confirm.ToString(),
                "SysRefiner", MessageBoxButton.YesNo,
                force || risky.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question,
                risky.Count > 0 ? MessageBoxResult.No : MessageBoxResult.Yes) != MessageBoxResult.Yes) return;
            // The activity log records each warning the user accepted.
            foreach (var t in risky) Activity.Warn("You confirmed removing " + t.Name + " despite the warning: " + t.Safety.What);

            // Null keeps the current status text while the buttons are disabled.
            SetBusy(true, null);
            var history = new List<HistoryEntry>();
            // The run folder is made up front so leftover backups have somewhere to go. It is
            // deleted again if the run is cancelled or records nothing.
            string runDir = HistoryStore.NewRunFolder("Uninstall");
            bool cancelled = false;

            // The activity written from here on is saved into the run's history folder.
            int since = Activity.Mark;
            if (Settings.ActivityAutoOpen) activity.Show(false);
            Activity.Busy(true);
            Activity.Step((force ? "Force removing " : "Uninstalling ") + targets.Count + " program"
                + (targets.Count == 1 ? "" : "s") + ": " + string.Join(", ", targets.Take(5).Select(a => a.Name))
                + (targets.Count > 5 ? "…" : ""));

            try
            {
                // 1. Restore point, if asked. Failure is reported, not fatal.
                if (chkRestore.IsChecked == true)
                {
                    statusText.Text = "Creating a restore point (this can take a minute)…";
                    var res = await Task.Run(() => Uninstaller.CreateRestorePoint());
                    // A result that starts with ERR: or WARN: is a failure. The text after the
                    // first colon is shown, so "WARN: limit reached" shows "limit reached".
                    if (res.StartsWith("ERR:") || res.StartsWith("WARN:"))
                    {
                        string why = res.Substring(res.IndexOf(':') + 1).Trim();
                        var msgOwner = ActivityWindowController.DialogOwner(activity, win);
                        if (MessageBox.Show(msgOwner,
                            "Windows didn't create a restore point:\n\n" + why + "\n\n"
                            + "(Windows allows only one every 24 hours, and System Restore must be turned on.)\n\nContinue without one?",
                            "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        { cancelled = true; return; }
                        history.Add(new HistoryEntry { Status = "Skipped", Type = "Restore point", Item = "System restore point", Detail = why });
                    }
                    else history.Add(new HistoryEntry { Status = "Created", Type = "Restore point", Item = "SysRefiner: before uninstall" });
                }

                // 2. Uninstall each one.
                bool quiet = chkQuiet.IsChecked == true;
                var toClean = new List<InstalledApp>();
                var forced = new List<InstalledApp>();
                int n = 0;
                foreach (var target in targets)
                {
                    n++;
                    // Force mode affects desktop programs only. It skips their uninstaller, and
                    // they go straight to leftover cleanup. Store apps still go through the normal
                    // uninstall.
                    if (force && target.Kind == AppKind.Desktop)
                    {
                        Activity.Info("Force remove: skipping " + target.Name + "'s uninstaller and going straight to cleanup");
                        toClean.Add(target);
                        forced.Add(target);
                    }
                    else
                    {
                        statusText.Text = "Uninstalling " + target.Name + " (" + n + " of " + targets.Count + ")… finish any steps in its uninstaller window.";
                        // Each uninstall runs on a worker thread, and the apps are done one after
                        // another in sorted order.
                        var res = await Task.Run(() => Uninstaller.Uninstall(target, quiet));
                        history.Add(new HistoryEntry
                        {
                            Status = res.Removed ? "Uninstalled" : "Not removed",
                            Type = target.Kind == AppKind.Store ? "Store app" : "Program",
                            App = target.Name,
                            Item = target.Name + (string.IsNullOrEmpty(target.Version) ? "" : " " + target.Version),
                            Detail = res.Removed ? (target.InstallLocation ?? "") : res.Message
                        });
                        // Only apps that were actually removed, plus force targets, are scanned
                        // for leftovers.
                        if (res.Removed) toClean.Add(target);
                    }
                }

                // 3. Find leftovers, ask which to remove, then remove the chosen ones.
                if (!cancelled && toClean.Count > 0)
                {
                    statusText.Text = "Looking for leftovers…";
                    Activity.Step("Looking for leftovers");
                    var left = await Shell.RunSta(() =>
                    {
                        // The environment snapshot of shortcuts, services and scheduled tasks is
                        // built once and shared by the scan of every app.
                        var env = ScanEnvironment.Build();
                        Activity.Detail("Checked " + env.Shortcuts.Count + " shortcuts, " + env.Services.Count + " services, "
                            + env.Tasks.Count + " scheduled tasks");
                        var all = new List<Leftover>();
                        foreach (var c in toClean)
                        {
                            Activity.Progress("Scanning folders and registry for " + c.Name + "…");
                            var found = LeftoverScanner.Scan(c, env);
                            Activity.Info(c.Name + ": " + found.Count + " leftover" + (found.Count == 1 ? "" : "s")
                                + (found.Count == 0 ? "" : " (" + found.Count(l => l.Confidence == Confidence.VeryHigh) + " safe, "
                                    + found.Count(l => l.Confidence == Confidence.Good) + " likely, "
                                    + found.Count(l => l.Confidence == Confidence.Questionable) + " unsure)"));
                            all.AddRange(found);
                        }
                        return all;
                    });
                    // Without Pro the user is offered the Pro window. If Pro gets unlocked there,
                    // the next block cleans up in this same run; otherwise every leftover is
                    // logged as kept.
                    if (left.Count > 0 && !Licensing.IsPro)
                    {
                        var proOwner = ActivityWindowController.DialogOwner(activity, win);
                        if (MessageBox.Show(proOwner,
                            "Found " + left.Count + " leftover" + (left.Count == 1 ? "" : "s") + ".\n\n"
                            + "Cleaning them up is part of Pro ($10 lifetime). See Pro now?",
                            "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                            ProWindowController.Show(proOwner);
                        if (!Licensing.IsPro)
                        {
                            Activity.Info("Kept all " + left.Count + " leftovers (cleanup is part of Pro)");
                            foreach (var l in left) history.Add(new HistoryEntry { Status = "Kept", Type = l.TypeText, App = l.AppName, Item = l.DisplayPath, Detail = "Cleanup is part of Pro (" + l.ConfidenceText + ")" });
                        }
                    }
                    if (left.Count > 0 && Licensing.IsPro)
                    {
                        Activity.Progress("Waiting for you to choose which leftovers to delete…");
                        // Closing the chooser without a result counts as an empty choice, so every
                        // leftover is kept.
                        var chosen = new LeftoverWindowController(left, ActivityWindowController.DialogOwner(activity, win)).ShowDialog() ?? new List<Leftover>();
                        if (chosen.Count == 0) Activity.Info("You kept all " + left.Count + " leftovers");
                        if (chosen.Count > 0)
                        {
                            Activity.Step("Removing " + chosen.Count + " leftover" + (chosen.Count == 1 ? "" : "s")
                                + " (keeping " + (left.Count - chosen.Count) + ")");
                            Activity.Detail("Backups go to " + runDir);

                            var rep = await Task.Run(() => LeftoverRemover.Remove(chosen, runDir, (progress) =>
                            {
                                // The progress callback runs off the UI thread, so the status text
                                // is updated through the dispatcher.
                                win.Dispatcher.BeginInvoke((Action)(() => { statusText.Text = progress; }));
                            }));
                            history.AddRange(rep.Entries);
                        }
                        // Each leftover that wasn't chosen is recorded as kept, with its
                        // confidence.
                        foreach (var k in left.Where(x => !chosen.Contains(x)))
                            history.Add(new HistoryEntry { Status = "Kept", Type = k.TypeText, App = k.AppName, Item = k.DisplayPath, Detail = "You chose to keep it (" + k.ConfidenceText + ")" });
                    }

                    // Force targets get their result only now, after cleanup: the program counts
                    // as removed when its uninstall entry no longer exists. These entries go to
                    // the top of the history.
                    foreach (var f in forced)
                    {
                        bool gone = !Uninstaller.EntryExists(f);
                        history.Insert(0, new HistoryEntry { Status = gone ? "Force removed" : "Not removed", Type = "Program",
                            App = f.Name,
                            Item = f.Name + (string.IsNullOrEmpty(f.Version) ? "" : " " + f.Version),
                            Detail = gone ? "Removed without its uninstaller" : "Its uninstall entry was kept" });
                    }
                }
            }
            catch (Exception ex)
            {
                history.Add(new HistoryEntry { Status = "Failed", Type = "Error", Item = ex.Message });
                Activity.Error("Stopped by an error: " + ex.Message);
            }
            finally
            {
                // Runs after success, an error or a cancel, and always clears the busy state.
                SetBusy(false, "Done."); if (cancelled) Activity.Warn("Cancelled before anything was uninstalled"); else Activity.Ok("Finished"); Activity.Busy(false);
                // A cancelled run or a run with no history leaves no folder behind, and errors
                // while deleting it are ignored.
                if (cancelled || history.Count == 0) { try { Directory.Delete(runDir, true); } catch { } }
                else
                {
                    HistoryStore.Save(runDir, history);
                    // Failing to write the activity text doesn't stop the history from being
                    // shown.
                    try { Activity.SaveSince(since, Path.Combine(runDir, "activity.txt")); } catch { }
                }
            }

            // 4. Show what happened, with the backups to put it all back.
            new HistoryWindowController(win, runDir).Show();
            // Rescans so that removed programs leave the list and the counts are correct.
            await LoadAppsAsync();
        }
    }
}
