using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Veltavex.UI;

namespace Veltavex.Shared.Ui
{
    /// <summary>
    /// Window styling for the classic WPF tool windows (host theme colours, the embedded logo) and
    /// the StudioStatusBar docked under their content, which the window progress calls drive.
    /// </summary>
    public static class VeltavexTheme
    {
        /// <summary>Whether Revit runs its dark UI theme.</summary>
        public static bool IsHostDarkTheme()
            => Autodesk.Revit.UI.UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark;

        /// <summary>
        /// Applies the host theme colours, sets the title when given, and docks a status bar under
        /// the content. Dialogs pass showBackButton: false and get none of that navigation chrome.
        /// </summary>
        public static void ApplyWindowStyle(Window window, string? title = null, bool showBackButton = true)
        {
            if (window == null) return;
            bool dark = IsHostDarkTheme();
            window.Background = new SolidColorBrush(dark ? Color.FromRgb(0x1E, 0x23, 0x2B) : Color.FromRgb(0xF8, 0xFA, 0xFC));
            window.Foreground = new SolidColorBrush(dark ? Color.FromRgb(0xE2, 0xE8, 0xF0) : Color.FromRgb(0x1C, 0x1E, 0x21));
            window.FontFamily = new FontFamily("Segoe UI");
            if (!string.IsNullOrWhiteSpace(title)) window.Title = title;
            if (!showBackButton || GetStatusBar(window) != null) return;
            var bar = new StudioStatusBar(dark, Studio.ThemeShell.GetUiLanguage());
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(bar, Dock.Bottom);
            object content = window.Content;
            window.Content = null;
            dock.Children.Add(bar);
            if (content is UIElement element) dock.Children.Add(element);
            else if (content != null) dock.Children.Add(new ContentControl { Content = content });
            window.Content = dock;
        }

        /// <summary>The status bar ApplyWindowStyle docked in the window, or null.</summary>
        public static StudioStatusBar? GetStatusBar(Window window)
            => (window?.Content as DockPanel)?.Children.OfType<StudioStatusBar>().FirstOrDefault();

        public static void BeginWindowOperation(Window window, string phase, int progress = 5, bool cancellable = true)
            => GetStatusBar(window)?.BeginOperation(phase, progress, cancellable);

        /// <summary>With canCancel the UI is pumped, so the status bar's cancel button stays clickable.</summary>
        public static void UpdateWindowProgress(Window window, int current, int total, string? phase = null, bool canCancel = false)
            => GetStatusBar(window)?.UpdateProgress(current, total, phase, canCancel);

        public static void CompleteWindowProgress(Window window, string? message = null, int current = 0, int total = 0)
            => GetStatusBar(window)?.SetCompleted(message, current, total);

        public static void SetWindowProgressError(Window window, string? message = null)
            => GetStatusBar(window)?.SetError(message);

        public static void SetWindowProgressWarning(Window window, string? message = null)
            => GetStatusBar(window)?.SetWarning(message);

        public static void CancelWindowProgress(Window window, string? message = null)
            => GetStatusBar(window)?.SetCancelled(message);

        public static ImageSource? LoadEmbeddedLogo()
        {
            var bytes = LoadEmbeddedLogoBytes();
            if (bytes == null) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>The square logo (icon.png) embedded in the add-in, or null when none is.</summary>
        public static byte[]? LoadEmbeddedLogoBytes() => ReadResource("icon.png");

        /// <summary>The wordmark logo (Frame-1-1.png) embedded in the add-in, or null when none is.</summary>
        public static byte[]? LoadEmbeddedWordmarkLogoBytes() => ReadResource("Frame-1-1.png");

        static byte[]? ReadResource(string fileName)
        {
            var assembly = typeof(VeltavexTheme).Assembly;
            string? name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
