/*
 * Shows a splash window, then creates and shows the main window behind it, and after a fixed
 * two-second wait closes the splash and activates the main window; any startup exception shows an
 * error dialog and shuts down.
 */
using BrinoNix.Services;
using System;
using System.Windows;

namespace BrinoNix
{
    public partial class App : Application
    {
        private SplashScreen? _splashScreen;
        private MainWindow? _mainWindow;

        /// <summary>
        /// Being async void, it returns to the dispatcher at each await, so the windows keep
        /// rendering during the delays.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Show splash screen
                _splashScreen = new SplashScreen();
                _splashScreen.Show();
                _splashScreen.Activate();
                
                await System.Threading.Tasks.Task.Delay(100); // Give splash time to render

                // Create main window
                _mainWindow = new MainWindow();

                // Show main window in background
                _mainWindow.Loaded += MainWindow_Loaded;
                _mainWindow.Show();

                // Wait for splash minimum duration (2 seconds)
                await System.Threading.Tasks.Task.Delay(2000);

                // Close splash and show main window
                _splashScreen?.Close();
                _splashScreen = null;
                // Activating brings the main window forward once the splash is gone.
                _mainWindow?.Activate();
            }
            catch (Exception ex)
            {
                // The stack trace is included so the failing step shows in the dialog.
                MessageBox.Show(
                    $"Error starting application: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}",
                    "Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// Attached before Show so it is in place when Loaded fires; its body is empty.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
