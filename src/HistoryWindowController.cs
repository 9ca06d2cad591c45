/*
 * Shows a modal list of recorded runs, with a grid of each run's entries. The runs come from the
 * caller or, if none are passed, from HistoryStore.Load. The selection handler is attached before
 * the initial selection is set, so choosing the first item fills the grid, the count line and the
 * folder button. When a folder is given, the heading switches to results wording and the matching
 * run is preselected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Janitor
{
    public class HistoryWindowController
    {
        readonly Window win;

        public Window Window => win;

        public HistoryWindowController(Window owner, string selectFolder)
            : this(owner, selectFolder, null) { }

        /// <summary>Opens with the run stored in selectFolder selected; if runs is given it is shown instead of the saved history.</summary>
        public HistoryWindowController(Window owner, string selectFolder, System.Collections.Generic.List<HistoryRun> runs)
        {
            win = Xaml.LoadWindow("Janitor.HistoryWindow.xaml", owner);

            var runsList = (ListBox)win.FindName("Runs");
            var entries = (DataGrid)win.FindName("Entries");
            var count = (TextBlock)win.FindName("CountText");
            var btnFolder = (Button)win.FindName("BtnFolder");

            // A caller-supplied list is shown as is, and nothing is loaded from disk.
            runs = runs ?? HistoryStore.Load();
            runsList.ItemsSource = runs;
            ((TextBlock)win.FindName("NoRuns")).Visibility =
                runs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (selectFolder != null)
            {
                ((TextBlock)win.FindName("Heading")).Text = "Finished: here's what SysRefiner did";
                win.Title = "SysRefiner: results";
            }

            runsList.SelectionChanged += (s, e) =>
            {
                var run = runsList.SelectedItem as HistoryRun;
                entries.ItemsSource = run == null ? null : run.Entries;
                btnFolder.IsEnabled = run != null;
                if (run == null) { count.Text = ""; return; }
                // Both "Failed" and "Not removed" count as failed.
                int failed = run.Entries.Count(x => x.Status == "Failed" || x.Status == "Not removed");
                int kept = run.Entries.Count(x => x.Status == "Kept");
                // With 2 kept and 1 failed this reads "<summary> · 2 kept · 1 failed"; zero counts
                // are left out.
                count.Text = run.Summary + (kept > 0 ? " · " + kept + " kept" : "") + (failed > 0 ? " · " + failed + " failed" : "");
            };

            // Folder paths match ignoring case. If none matches, or no folder is given, the first
            // run in the list is selected.
            var first = selectFolder != null
                ? runs.FirstOrDefault(r => string.Equals(r.Folder, selectFolder, StringComparison.OrdinalIgnoreCase)) ?? runs.FirstOrDefault()
                : runs.FirstOrDefault();
            runsList.SelectedItem = first;
            // With no runs the selection never changes, so the handler does not run and the button
            // must be disabled here.
            if (first == null) btnFolder.IsEnabled = false;

            btnFolder.Click += (s, e) =>
            {
                var run = runsList.SelectedItem as HistoryRun;
                // If the run's folder no longer exists, the click does nothing.
                if (run != null && System.IO.Directory.Exists(run.Folder))
                    System.Diagnostics.Process.Start("explorer.exe", Shell.Quote(run.Folder));
            };
            ((Button)win.FindName("BtnRecycle")).Click += (s, e) =>
                System.Diagnostics.Process.Start("explorer.exe", "shell:RecycleBinFolder");
            ((Button)win.FindName("BtnClose")).Click += (s, e) => win.Close();
        }

        public void Show() => win.ShowDialog();
    }
}
