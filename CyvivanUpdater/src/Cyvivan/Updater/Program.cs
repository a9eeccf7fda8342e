/*
 * Entry point that creates the WPF App, loads its XAML resources and runs it, showing any
 * exception that escapes as a crash message box.
 */
using System;
using System.Windows;

namespace Cyvivan.Updater {
    public static class Program {
        /// <summary>
        /// WPF requires the UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            try {
                // Initialize and run the WPF application
                var app = new App();
                app.InitializeComponent(); // Manually load XAML resources
                app.Run();
            }
            catch (Exception ex) {
                MessageBox.Show($"FATAL UPDATER ERROR:\n\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Cyvivan Updater Crash", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
