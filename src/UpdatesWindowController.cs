/*
 * Runs the update-check window: it lists apps that winget reports as having newer versions and
 * installs the ones the user ticks, one at a time. The constructor either fills the grid from a
 * cached result or runs a check when the window loads. Both paths end in Fill, which rebuilds the
 * item list. UpdateAsync upgrades each chosen item in turn and sets aside those needing a
 * reinstall for one yes/no prompt. It then writes history entries and the activity log to a new
 * run folder. The shared working flag tells Closing to warn while installs are still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Janitor
{
    /// <summary>
    /// "Check for updates" with nothing up front: open the window, see what winget says, then
    /// tick what to install. Updating more than one app at a time is Pro only. A check that
    /// failed is retried the next time the window is opened.
    /// </summary>
    public class UpdatesWindowController
    {
        private readonly Window win;
        private readonly DataGrid grid;
        private readonly TextBlock heading, statusText, emptyText;
        private readonly ProgressBar busy;
        private readonly Button btnCheck, btnUpdate;
        /// <summary>
        /// Replaced wholesale by Fill, so the button handlers read this field at click time and
        /// always act on the current list, not the one bound in the constructor.
        /// </summary>
        private ObservableCollection<UpdateItem> items = new ObservableCollection<UpdateItem>();
        /// <summary>
        /// Set only through SetWorking; the Closing handler reads it to decide whether to warn
        /// before the window closes.
        /// </summary>
        private bool working;

        /// <summary>True once at least one update was installed, so the hub can offer a rescan.</summary>
        public bool AnythingUpdated { get; private set; }

        /// <summary>The apps still waiting for an update.</summary>
        public List<UpdateItem> Remaining => items.Where(i => i.Status != "Updated").ToList();

        private readonly ActivityWindowController activity;

        /// <summary>
        /// A cached list is shown only when cachedError is null; a null list or any cached error
        /// triggers a fresh check once the window has loaded.
        /// </summary>
        public UpdatesWindowController(Window owner, List<UpdateItem> cached, string cachedError,
            ActivityWindowController activity)
        {
            this.activity = activity;
            win = Xaml.LoadWindow("Janitor.UpdatesWindow.xaml", owner);
            grid = (DataGrid)win.FindName("Grid");
            heading = (TextBlock)win.FindName("Heading");
            statusText = (TextBlock)win.FindName("StatusText");
            emptyText = (TextBlock)win.FindName("EmptyText");
            busy = (ProgressBar)win.FindName("Busy");
            btnCheck = (Button)win.FindName("BtnCheck");
            btnUpdate = (Button)win.FindName("BtnUpdate");

            grid.ItemsSource = items;

            ((Button)win.FindName("BtnAll")).Click += (s, e) =>
            {
                // Rows with status "Updated" stay unticked, since UpdateAsync would skip them
                // anyway.
                foreach (var i in items) if (i.Status != "Updated") i.IsChecked = true;
            };
            ((Button)win.FindName("BtnNone")).Click += (s, e) =>
            {
                foreach (var i in items) i.IsChecked = false;
            };
            ((Button)win.FindName("BtnStore")).Click += (s, e) =>
            {
                // Any failure to launch the Store link is swallowed, so the click does nothing.
                try { Process.Start(new ProcessStartInfo("ms-windows-store://downloadsandupdates") { UseShellExecute = true }); }
                catch { }
            };
            btnCheck.Click += async (s, e) => await CheckAsync();
            btnUpdate.Click += async (s, e) => await UpdateAsync();

            win.Closing += (s, e) =>
            {
                // Closing is cancelled only when work is in progress and the user answers anything
                // other than Yes; the running upgrade task is not stopped.
                if (working && MessageBox.Show(win,
                    "Updates are still installing. Close this window anyway? The current update keeps running.",
                    "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    e.Cancel = true;
            };

            if (cached != null && cachedError == null)
                Fill(cached, null);
            else
                // No cached answer, or the cached one is a failure: check now.
                win.Loaded += async (s, e) => await CheckAsync();
        }

        /// <summary>
        /// The returned task completes when the window closes, not when it is shown.
        /// </summary>
        public Task ShowAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            win.Closed += (s, e) => tcs.TrySetResult(true);
            win.Show();
            return tcs.Task;
        }

        public Window Window { get { return win; } }

        /// <summary>
        /// Both buttons are disabled together while busy, so a check and an update can't overlap; a
        /// null status clears the text.
        /// </summary>
        private void SetWorking(bool on, string status)
        {
            working = on;
            busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            btnCheck.IsEnabled = btnUpdate.IsEnabled = !on;
            statusText.Text = status ?? "";
        }

        private async Task CheckAsync()
        {
            heading.Text = "Checking for updates…";
            emptyText.Visibility = Visibility.Collapsed;
            SetWorking(true, "Asking winget which apps have newer versions…");
            string err = null;
            // winget is queried on a worker thread; err is read only after the await, once Check
            // has set it.
            var list = await Task.Run(() => UpdateManager.Check(out err));
            SetWorking(false, null);
            Fill(list, err);
        }

        private void Fill(List<UpdateItem> list, string error)
        {
            // Items are copied rather than reused, so statuses from a previous run don't carry
            // over. They start ticked only for Pro users, so free users tick one app by hand.
            items = new ObservableCollection<UpdateItem>(list.Select(i => new UpdateItem
            {
                Name = i.Name, Id = i.Id, Version = i.Version, Available = i.Available, Source = i.Source,
                VersionUnknown = i.VersionUnknown,
                IsChecked = Licensing.IsPro
            }));
            grid.ItemsSource = items;

            // An error takes precedence over the list count; for example 1 item gives "1 update
            // available" and 3 give "3 updates available".
            if (error != null) { heading.Text = "Couldn't check for updates"; emptyText.Text = error; emptyText.Visibility = Visibility.Visible; }
            else if (items.Count == 0) { heading.Text = "Everything is up to date"; emptyText.Text = "No updates found. Store apps are updated by the Microsoft Store: use the link above to check them."; emptyText.Visibility = Visibility.Visible; }
            else { heading.Text = items.Count + " update" + (items.Count == 1 ? "" : "s") + " available"; emptyText.Visibility = Visibility.Collapsed; }
            // Even with items, the error branch above leaves the update button enabled if the list
            // is non-empty.
            btnUpdate.IsEnabled = items.Count > 0;
        }

        private async Task UpdateAsync()
        {
            // Rows already updated are excluded, so pressing Update again only retries failures
            // and untouched items.
            var chosen = items.Where(i => i.IsChecked && i.Status != "Updated").ToList();
            if (chosen.Count == 0) { MessageBox.Show(win, "Tick one or more apps to update.", "SysRefiner", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Free users selecting more than one app see the Pro window; the licence is checked
            // again afterwards, so buying there lets the run continue.
            if (chosen.Count > 1 && !Licensing.IsPro) { ProWindowController.Show(win); if (!Licensing.IsPro) return; }
            if (MessageBox.Show(win, "Update " + chosen.Count + " app" + (chosen.Count == 1 ? "" : "s") +
                "?\n\nClose those apps first: installers may fail or restart them while they're open.",
                "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var hist = new List<HistoryEntry>();
            int done = 0, ok = 0;
            // Marks the activity log position so that only lines written during this run are saved
            // to the run folder at the end.
            int mark = Activity.Mark;
            if (activity != null && Settings.ActivityAutoOpen) activity.Show(false);
            Activity.Busy(true);
            Activity.Step("Updating " + chosen.Count + " app" + (chosen.Count == 1 ? "" : "s"));

            // An app whose new version changed installer type can't be upgraded in place.
            // Those are set aside rather than reported as a failure: the only way to update
            // them is to uninstall and install again, which the user is asked about below.
            var needsReinstall = new List<UpdateItem>();
            // Upgrades run strictly one after another, awaiting each before starting the next;
            // done feeds the "(3 of 5)" style status.
            foreach (var it in chosen)
            {
                done++;
                SetWorking(true, "Updating " + it.Name + " (" + done + " of " + chosen.Count + ")…");
                it.Status = "Updating…"; it.Tone = "Info"; it.Detail = "";
                string msg = null; bool reinstall = false;
                // Upgrade reports through out parameters whether it succeeded and whether the app
                // needs a full reinstall instead.
                bool success = await Task.Run(() => UpdateManager.Upgrade(it, out msg, out reinstall));
                it.Status = success ? "Updated" : (reinstall ? "Needs reinstall" : "Failed");
                it.Tone = success ? "Good" : (reinstall ? "Warn" : "Bad");
                it.Detail = msg;
                // Failed and reinstall-pending rows stay ticked so a later press of Update retries
                // them.
                it.IsChecked = !success;
                if (success) { ok++; AnythingUpdated = true; }
                // Reinstall candidates get no history entry here; they get one below, as Skipped,
                // Reinstalled or Failed.
                if (reinstall) needsReinstall.Add(it);
                else hist.Add(new HistoryEntry
                {
                    Status = success ? "Updated" : "Failed", Type = "Update", App = it.Name,
                    Item = it.Id + "  " + it.Version + " → " + it.Available, Detail = msg
                });
            }

            if (needsReinstall.Count > 0)
            {
                Activity.Progress("Waiting for you to decide about reinstalling…");
                string list = string.Join("\n", needsReinstall.Select(i => "  •  " + i.Name + "  (" + i.Version + " → " + i.Available + ")"));
                // The prompt is owned by the activity window when that one applies, otherwise by
                // this window.
                var ask = ActivityWindowController.DialogOwner(activity, win);
                bool go = MessageBox.Show(ask, (needsReinstall.Count == 1 ? "This app" : "These apps") +
                    " can't be updated in place, because the new version uses a different installer type:\n\n" + list +
                    "\n\nJanitor can uninstall the current version and then install the new one. Settings are" +
                    " usually kept, but that isn't guaranteed, and if the install step fails you'd need to" +
                    " install it again yourself.\n\nReinstall now?",
                    "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                foreach (var it in needsReinstall)
                {
                    // One answer covers all pending apps; declining records each as Skipped and
                    // leaves its row marked "Needs reinstall".
                    if (!go)
                    {
                        Activity.Info("Skipped reinstalling " + it.Name);
                        hist.Add(new HistoryEntry { Status = "Skipped", Type = "Update", App = it.Name,
                            Item = it.Id + "  " + it.Version + " → " + it.Available, Detail = "Needs a reinstall; you chose not to" });
                        continue;
                    }
                    SetWorking(true, "Reinstalling " + it.Name + "…");
                    it.Status = "Reinstalling…"; it.Tone = "Info";
                    string msg = null;
                    bool success = await Task.Run(() => UpdateManager.Reinstall(it, out msg));
                    it.Status = success ? "Updated" : "Failed";
                    it.Tone = success ? "Good" : "Bad";
                    it.Detail = msg;
                    it.IsChecked = !success;
                    if (success) { ok++; AnythingUpdated = true; }
                    hist.Add(new HistoryEntry { Status = success ? "Reinstalled" : "Failed", Type = "Update", App = it.Name,
                        Item = it.Id + "  " + it.Version + " → " + it.Available, Detail = msg });
                }
            }

            // ok counts both upgrades and successful reinstalls against the original selection,
            // for example "2 of 3 succeeded".
            Activity.Ok("Updates finished: " + ok + " of " + chosen.Count + " succeeded");
            Activity.Busy(false);
            // History is saved even when every item failed or was skipped.
            string run = HistoryStore.NewRunFolder("Update");
            HistoryStore.Save(run, hist);
            // A failure to write the activity log is ignored so the window still leaves its busy
            // state.
            try { Activity.SaveSince(mark, System.IO.Path.Combine(run, "activity.txt")); } catch { }
            // The failure hint appears only when ok is below the selection count, e.g. "2 of 3
            // updated. See Status for what failed."
            SetWorking(false, ok + " of " + chosen.Count + " updated" + (ok < chosen.Count ? ". See Status for what failed." : "."));
            // Counts every row not yet "Updated", including ones the user never selected.
            heading.Text = items.Count(i => i.Status != "Updated") + " update(s) left";
        }
    }
}
