using System.IO;
using System.Runtime.InteropServices;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Windows.Native;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfWindow = System.Windows.Window;

namespace Diktiergeraet.Windows.UI
{
    /// <summary>
    /// Light and dark content colours: every control reads named brushes from
    /// <see cref="ThemePalettes"/>, so one swap retints all windows; the few places that keep
    /// an explicit <c>Foreground</c> reference the same names; the title bar tracks the same switch.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// Values "dark" or "light", any case, bypass the system setting; anything else falls back
        /// to the registry.
        /// </summary>
        public const string OverrideVariable = "DICTATION_THEME";

        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        private static WpfApplication? _application;

        public static bool IsDark { get; private set; }

        public static void Start(WpfApplication application)
        {
            Apply(application, PrefersDark());
            // Subscribes only once: calling Start again just swaps the application without a
            // second handler, and Stop undoes the single subscription.
            if (_application is null)
            {
                SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
            }
            _application = application;
        }

        public static void Stop()
        {
            if (_application is not null)
            {
                SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
                _application = null;
            }
        }

        public static void Apply(WpfApplication application, bool dark)
        {
            IsDark = dark;
            foreach (var (name, hex) in ThemePalettes.For(dark).Entries())
            {
                var (r, g, b) = ThemePalettes.Parse(hex);
                var brush = new WpfSolidColorBrush(WpfColor.FromRgb(r, g, b));
                // Frozen brushes cannot be modified and may be shared across threads; retinting
                // works by replacing the resource, which DynamicResource picks up.
                brush.Freeze();
                application.Resources[name] = brush;
            }
            // Check boxes and radio buttons take their label colour from the system theme, not
            // from the window; in dark mode it would be dark text on the dark surface.
            foreach (var type in new[] { typeof(System.Windows.Controls.CheckBox), typeof(System.Windows.Controls.RadioButton) })
            {
                var style = new System.Windows.Style(type);
                style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, new System.Windows.DynamicResourceExtension("WindowText")));
                application.Resources[type] = style;
            }
            foreach (WpfWindow window in application.Windows)
            {
                ApplyTitleBar(window);
            }
        }

        /// <summary>
        /// Tracks every window from the moment it has a handle: the title bar should not
        /// flip shade a second after the dialog opens under the old theme.
        /// </summary>
        public static void Attach(WpfWindow window)
        {
            // The palette's surface under the palette's text, so light text never stands on white.
            window.SetResourceReference(WpfWindow.BackgroundProperty, "WindowSurface");
            window.SetResourceReference(WpfWindow.ForegroundProperty, "WindowText");
            window.SourceInitialized += (_, _) => ApplyTitleBar(window);
        }

        private static bool PrefersDark()
        {
            var overridden = Environment.GetEnvironmentVariable(OverrideVariable);
            if (string.Equals(overridden, "dark", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(overridden, "light", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
                // A missing key or value goes to the palette helper as null; read errors in the
                // catch below fall back to light.
                return ThemePalettes.IsDarkFromRegistryValue(key?.GetValue("AppsUseLightTheme"));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }

        private static void OnPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            var application = _application;
            // The system event arrives on its own thread; the work is moved to the UI thread, and
            // the application is captured first so a concurrent Stop cannot null it between the
            // check and the call.
            application?.Dispatcher.BeginInvoke(() =>
            {
                var dark = PrefersDark();
                // Preference changes fire for many unrelated settings; brushes are only swapped
                // when the shade actually flips.
                if (dark != IsDark)
                {
                    Apply(application, dark);
                }
            });
        }

        private static void ApplyTitleBar(WpfWindow window)
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // Windows without a handle yet are skipped; Attach covers them once SourceInitialized
            // fires.
            if (handle == 0)
            {
                return;
            }
            var useDark = IsDark ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(
                handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, Marshal.SizeOf<int>());
        }
    }
}
