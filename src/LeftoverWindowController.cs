/*
 * Lets the user review leftovers grouped by program, tick them, and get the ticked ones back from
 * ShowDialog. The controller keeps the caller's list, not a copy, so ticking changes IsChecked on
 * the same Leftover objects. Every property change on any of them recounts the ticked total.
 * ShowDialog returns null unless Delete is confirmed with at least one item ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Janitor
{
    /// <summary>Shown after an uninstall: leftover files for the user to review and tick off.</summary>
    public class LeftoverWindowController
    {
        public LeftoverWindowController(List<Leftover> leftovers, Window owner)
        {
            items = leftovers;

            win = Xaml.LoadWindow("Janitor.LeftoverWindow.xaml", owner);
            var grid = (DataGrid)win.FindName("Grid");
            countText = (TextBlock)win.FindName("CountText");

            int apps = leftovers.Select(l => l.AppName).Distinct().Count();
            ((TextBlock)win.FindName("Heading")).Text =
                leftovers.Count + " leftover" + (leftovers.Count == 1 ? "" : "s") + " found" +
                (apps > 1 ? " from " + apps + " programs" : "");

            // Group by program so things stay readable when several apps are removed.
            var view = new ListCollectionView(items);
            view.GroupDescriptions.Add(new PropertyGroupDescription("AppName"));
            grid.ItemsSource = view;

            // Any property change, not only IsChecked, triggers a recount.
            foreach (var l in items) l.PropertyChanged += (s, e) => UpdateCount();

            ((Button)win.FindName("BtnSafe")).Click += (s, e) =>
            {
                // Ticks items rated Good or above and unticks the rest, relying on the order of
                // the Confidence enum.
                foreach (var l in items) l.IsChecked = l.Confidence >= Confidence.Good;
            };
            ((Button)win.FindName("BtnAll")).Click += (s, e) =>
            {
                foreach (var l in items) l.IsChecked = true;
            };
            ((Button)win.FindName("BtnNone")).Click += (s, e) =>
            {
                foreach (var l in items) l.IsChecked = false;
            };

            ((Button)win.FindName("BtnSkip")).Click += (s, e) => { result = null; win.Close(); };

            ((Button)win.FindName("BtnDelete")).Click += (s, e) =>
            {
                var chosen = items.Where(l => l.IsChecked).ToList();
                // Closing with nothing ticked leaves result null, the same as Skip.
                if (chosen.Count == 0) { win.Close(); return; }
                int unsure = chosen.Count(l => l.Confidence == Confidence.Questionable);
                // Answering No leaves the window open with the ticks unchanged.
                if (unsure > 0 && MessageBox.Show(win,
                    unsure + " of the ticked items are rated Unsure. Delete them too?",
                    "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                result = chosen;
                win.Close();
            };

            UpdateCount();
        }

        readonly Window win;
        readonly List<Leftover> items;
        readonly TextBlock countText;
        /// <summary>
        /// Stays null when the window is closed by Skip, by the title bar or by an empty Delete.
        /// </summary>
        List<Leftover> result;

        void UpdateCount() =>
            countText.Text = items.Count(l => l.IsChecked) + " of " + items.Count + " ticked";

        public Window Window => win;

        public List<Leftover> ShowDialog()
        {
            // Blocks until the window closes.
            win.ShowDialog();
            return result;
        }
    }
}
