/*
 * Shows modal WPF dialogs: a code-built single-choice list picker, and message boxes for
 * information, warnings, errors and questions. Overloads taking an owner window pass everything
 * straight through and let exceptions escape, while the title-defaulting overloads turn blank
 * titles into "Veltavex", null messages into empty text, and swallow exceptions.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Veltavex.Shared.Ui
{
    public static class Alerts
    {
        /// <summary>
        /// Returns at most one item: the chosen string, or an empty list when the window is closed
        /// without confirming.
        /// </summary>
        public static List<string> SelectFromList(IEnumerable<string> options, string title = "Select", string buttonName = "Select")
        {
            var list = new ListBox { ItemsSource = options, Margin = new Thickness(12), MinHeight = 120 };
            var ok = new Button { Content = buttonName, Margin = new Thickness(12), IsDefault = true };
            var panel = new DockPanel();
            // The dock is set before adding, so the button sits at the bottom and the list, added
            // last, fills the remaining space.
            DockPanel.SetDock(ok, Dock.Bottom);
            panel.Children.Add(ok);
            panel.Children.Add(list);

            var win = new Window { Title = title, Width = 420, Height = 300, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // Clicking with no selection leaves the window open; setting DialogResult closes it.
            ok.Click += (_, __) => { if (list.SelectedItem != null) win.DialogResult = true; };
            // For example, picking "b" and clicking gives ["b"]; closing the window makes
            // ShowDialog return false, giving [].
            return win.ShowDialog() == true && list.SelectedItem is string s ? new List<string> { s } : new List<string>();
        }

        public static void Info(string message, string title, Window owner)
        {
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void Warn(string message, string title, Window owner)
        {
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void Error(string message, string title, Window owner)
        {
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void Show(string message, string title = "Veltavex", bool warnIcon = true)
        {
            try {
                var img = warnIcon ? MessageBoxImage.Warning : MessageBoxImage.Information;
                MessageBox.Show(message ?? string.Empty, string.IsNullOrWhiteSpace(title) ? "Veltavex" : title, MessageBoxButton.OK, img);
            } catch { }
        }

        public static bool Confirm(string message, string title = "Veltavex", bool yesNo = true)
        {
            try {
                var btn = yesNo ? MessageBoxButton.YesNo : MessageBoxButton.OKCancel;
                var result = MessageBox.Show(message ?? string.Empty, string.IsNullOrWhiteSpace(title) ? "Veltavex" : title, btn, MessageBoxImage.Question);
                // Yes or OK counts as consent; No, Cancel or closing the box gives false.
                return result == MessageBoxResult.Yes || result == MessageBoxResult.OK;
            } catch { return false; }
        }

        /// <summary>
        /// Blank titles fall back to "Veltavex"; failures are swallowed.
        /// </summary>
        public static void Info(string message, string title = "Veltavex") { Show(message, title, false); }
        public static void Warn(string message, string title = "Veltavex") { Show(message, title, true); }
        /// <summary>
        /// This is written out directly because Show only offers the warning or information icon.
        /// </summary>
        public static void Error(string message, string title = "Veltavex")
        {
            try { MessageBox.Show(message ?? string.Empty, string.IsNullOrWhiteSpace(title) ? "Veltavex" : title, MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
        }
    }
}
