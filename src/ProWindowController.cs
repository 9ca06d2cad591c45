/*
 * Builds the Pro upgrade window, whose content is redrawn by a single refresh action from the
 * current Licensing state. Refresh swaps between the buy panel and the owned panel, marks each
 * feature with a check or a lock, and sets the edition label and pill. It runs once before the
 * window is returned, again after a successful activation, and after every removal attempt
 * whatever its outcome. Activation and removal await Licensing calls with their button disabled,
 * so a second click cannot start an overlapping call.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Janitor
{
    /// <summary>Pro upgrade window: what Pro unlocks and the one-time $10 lifetime purchase.
    /// Also the place to enter an existing license key on this PC.</summary>
    public static class ProWindowController
    {
        public static void Show(Window owner) => Create(owner).ShowDialog();

        /// <summary>Builds the Pro window without showing it.</summary>
        public static Window Create(Window owner)
        {
            var w = Xaml.LoadWindow("Janitor.ProWindow.xaml", owner);
            // Stop a tall window from running off-screen on a small display.
            w.MaxHeight = SystemParameters.WorkArea.Height;
            ((Image)w.FindName("Logo")).Source = ThemeManager.AppIcon;

            Action refresh = () =>
            {
                // Brushes are read from the application resources on each refresh, so they reflect
                // the resources current at that moment.
                var res = Application.Current.Resources;
                var muted = (System.Windows.Media.Brush)res["TextMuted"];
                var good = (System.Windows.Media.Brush)res["PillGoodFg"];
                bool pro = Licensing.IsPro;

                var list = (ItemsControl)w.FindName("FeatureList");
                // Each feature becomes an anonymous item carrying name, blurb, a mark and a brush
                // for the list's item template. The single pro flag decides every mark at once.
                list.ItemsSource = Licensing.Features.Select(f =>
                    new { f.Name, f.Blurb, Mark = pro ? "✓" : "🔒",
                          Brush = pro ? good : muted }).ToList();

                ((TextBlock)w.FindName("EditionText")).Text = Licensing.EditionLabel;
                ((Border)w.FindName("EditionPill")).Tag = pro ? "Good" : "Info";
                ((TextBlock)w.FindName("RolloutNote")).Text = pro
                    ? "Thanks for supporting SysRefiner. Batch uninstall, leftover cleanup and update-all are on; the rest arrive in updates."
                    : "Batch uninstall, leftover cleanup and update-all are in this version. The rest are rolling out in updates.";

                ((StackPanel)w.FindName("BuyPanel")).Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
                ((StackPanel)w.FindName("OwnedPanel")).Visibility = pro ? Visibility.Visible : Visibility.Collapsed;

                if (!pro)
                {
                    var price = "$10";
                    ((TextBlock)w.FindName("BuyHeading")).Text = "Unlock everything for " + price + " lifetime";
                    var buy = (Button)w.FindName("BtnBuy");
                    buy.Content = "Get Pro — " + price + " lifetime";
                    // Buy is enabled again every time the non-Pro state is drawn.
                    buy.IsEnabled = true;
                    ((TextBlock)w.FindName("BuySub")).Text =
                        "A one-time " + price + " payment unlocks every Pro feature on up to " +
                        3 + " of your PCs, for good. No subscription.";
                }
                else
                {
                    ((TextBlock)w.FindName("OwnedHeading")).Text = "You're on Pro — thank you!";
                    ((TextBlock)w.FindName("OwnedSub")).Text =
                        "Pro is unlocked on this PC. License key " + Licensing.MaskedKey + ".";
                }
            };

            ((Button)w.FindName("BtnBuy")).Click += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo("https://buy.stripe.com/YOUR_PAYMENT_LINK_ID") { UseShellExecute = true }); }
                catch { }
            };

            ((Button)w.FindName("BtnActivate")).Click += async (s, e) =>
            {
                var status = (TextBlock)w.FindName("ActivateStatus");
                var btn = (Button)s;
                btn.IsEnabled = false;
                // The key is read from KeyBox as typed and passed to ActivateAsync unchanged.
                var r = await Licensing.ActivateAsync(((TextBox)w.FindName("KeyBox")).Text);
                btn.IsEnabled = true;
                status.Text = r.Message;
                // The status colour comes from the PillGoodFg or PillBadFg resource depending on
                // r.Ok, and the message is shown either way.
                status.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[r.Ok ? "PillGoodFg" : "PillBadFg"];
                status.Visibility = Visibility.Visible;
                // A failed activation leaves the panels as they were.
                if (r.Ok) refresh();
            };

            ((Button)w.FindName("BtnRemove")).Click += async (s, e) =>
            {
                // Nothing happens unless the user answers Yes.
                if (MessageBox.Show(w, "Remove the license from this PC? You can activate it again later with your key.",
                        "SysRefiner", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                var btn = (Button)s;
                btn.IsEnabled = false;
                var r = await Licensing.DeactivateAsync();
                btn.IsEnabled = true;
                if (!r.Ok) MessageBox.Show(w, r.Message, "SysRefiner", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Refresh runs even after a failed removal, so the panels follow whatever
                // Licensing.IsPro now reports.
                refresh();
            };

            ((Button)w.FindName("BtnClose")).Click += (s, e) => w.Close();

            refresh();
            return w;
        }
    }
}
