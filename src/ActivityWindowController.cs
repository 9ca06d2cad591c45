/*
 * Keeps one non-modal window bound to the shared Activity.Lines list, built on the first Show and
 * dropped when it closes, so a later Show builds a new one. The constructor stores the latest
 * status text and busy flag from Activity's events in fields; Refresh copies them into the window
 * whenever one exists, so a window opened mid-task starts with the current state. Create places
 * the window beside its owner, binds the list and checkboxes, and wires the buttons.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Janitor
{
    // the activity window: a separate, smaller, non-modal panel that shows the live transcript while
    // the main window stays usable. opens itself when work starts, closes when the app goes idle,
    // unless the user keeps it open on purpose
    public class ActivityWindowController
    {
        private readonly Window owner;
        private Window win;
        private string current = "Idle";
        private bool busy;

        public ActivityWindowController(Window owner)
        {
            this.owner = owner;
            // These handlers are not removed here, so the fields keep updating while no window
            // exists; Refresh then simply returns.
            Activity.CurrentChanged += delegate(string t) { current = t; Refresh(); };
            Activity.BusyChanged += delegate(bool b) { busy = b; Refresh(); };
        }

        public bool IsOpen { get { return win != null && win.IsVisible; } }

        /// <summary>
        /// A dialog is parented to the activity window only while it is visible and not minimized,
        /// so it never opens under a hidden or minimized owner; a null controller falls back too.
        /// </summary>
        public static Window DialogOwner(ActivityWindowController activity, Window fallback)
        {
            if (activity != null && activity.IsOpen && activity.win.WindowState != WindowState.Minimized) return activity.win;
            return fallback;
        }

        public void Show(bool activate)
        {
            if (win == null) Create();
            // With activate false the window appears without taking focus, and an already visible
            // window is left where it is in the z-order.
            if (!win.IsVisible) { win.ShowActivated = activate; win.Show(); }
            else if (activate) win.Activate();
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            Refresh();
        }

        private void Create()
        {
            win = Xaml.LoadWindow("Janitor.ActivityWindow.xaml", owner);
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            // to the right of the main window, else below it, else anywhere free
            var wa = SystemParameters.WorkArea;
            // Example: owner at Left 100 and width 900 gives 1008; a 420-wide window would end at
            // 1428, past a work area right of 1366, so left becomes max(workarea left, 100 + 900 -
            // 420 - 24) = 556, overlapping the owner's right edge.
            double left = owner.Left + owner.ActualWidth + 8;
            if (left + win.Width > wa.Right) left = Math.Max(wa.Left, owner.Left + owner.ActualWidth - win.Width - 24);
            win.Left = left;
            win.Top = Math.Max(wa.Top, owner.Top + 40);
            // The height never drops below 360, so on a short work area the window can still run
            // past the bottom.
            if (win.Top + win.Height > wa.Bottom) win.Height = Math.Max(360, wa.Bottom - win.Top - 8);

            ListBox list = (ListBox)win.FindName("Lines");
            CheckBox follow = (CheckBox)win.FindName("ChkFollow");
            CheckBox autoOpen = (CheckBox)win.FindName("ChkAuto");
            list.ItemsSource = Activity.Lines;
            autoOpen.IsChecked = Settings.ActivityAutoOpen;
            autoOpen.Checked += delegate { Settings.ActivityAutoOpen = true; };
            autoOpen.Unchecked += delegate { Settings.ActivityAutoOpen = false; };

            // Fires on every change, including Clear and the front trimming, but scrolls only
            // while Follow is checked and the list is not empty.
            NotifyCollectionChangedEventHandler onAdd = delegate
            {
                if (follow.IsChecked == true && Activity.Lines.Count > 0) list.ScrollIntoView(Activity.Lines[Activity.Lines.Count - 1]);
            };
            Activity.Lines.CollectionChanged += onAdd;
            // Unhooking stops the static collection from keeping the closed window alive, and
            // clearing win makes IsOpen false and the next Show build a new window.
            win.Closed += delegate { Activity.Lines.CollectionChanged -= onAdd; win = null; };
            win.Loaded += delegate { if (Activity.Lines.Count > 0) list.ScrollIntoView(Activity.Lines[Activity.Lines.Count - 1]); };

            ((Button)win.FindName("BtnCopy")).Click += delegate
            {
                // Copies the whole retained transcript, which can hold more lines than the list
                // shows; clipboard errors are swallowed so Copy never throws.
                try { Clipboard.SetText(Activity.AllText()); } catch { }
            };
            ((Button)win.FindName("BtnSave")).Click += delegate
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName = "SysRefiner activity " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".txt";
                dlg.Filter = "Text file|*.txt";
                if (dlg.ShowDialog(win) == true) File.WriteAllText(dlg.FileName, Activity.AllText(), System.Text.Encoding.UTF8);
            };
            ((Button)win.FindName("BtnClear")).Click += delegate { Activity.Clear(); };
            ((Button)win.FindName("BtnClose")).Click += delegate { win.Close(); };
        }

        /// <summary>
        /// Called from the event handlers and from Show; with no window there is nothing to update.
        /// </summary>
        private void Refresh()
        {
            if (win == null) return;
            ((TextBlock)win.FindName("CurrentText")).Text = current;
            ((ProgressBar)win.FindName("Busy")).Visibility = busy ? Visibility.Visible : Visibility.Hidden;
            ((TextBlock)win.FindName("StateText")).Text = busy ? "Working" : "Idle";
        }
    }
}
