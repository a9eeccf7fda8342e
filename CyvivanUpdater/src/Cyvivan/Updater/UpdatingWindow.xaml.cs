using ControlzEx.Theming;
using System;
using System.Windows;

namespace Cyvivan.Updater {
    public partial class UpdatingWindow : Window {
        public UpdatingWindow() {
            InitializeComponent();
            ApplyTheme();
        }

        /// <summary>
        /// The theme comes from a "--theme" argument, for example "--theme Light.Green", with
        /// "Dark.Blue" used when there is none.
        /// </summary>
        private void ApplyTheme() {
            try {
                // Look for a "--theme" argument or default to "Dark.Blue"
                string theme = "Dark.Blue";
                string[] args = Environment.GetCommandLineArgs();
                // Stopping one short of the end guarantees that args[i + 1] exists, so a trailing
                // "--theme" with no value is ignored.
                for (int i = 0; i < args.Length - 1; i++) {
                    if (args[i].Equals("--theme", StringComparison.OrdinalIgnoreCase)) {
                        theme = args[i + 1];
                        break;
                    }
                }

                // An unknown theme name throws into the catch, which retries with "Dark.Blue" and
                // ignores a second failure.
                ThemeManager.Current.ChangeTheme(this, theme);
            } catch {
                // Fallback if theme fails
                try { ThemeManager.Current.ChangeTheme(this, "Dark.Blue"); } catch { }
            }
        }
    }
}
