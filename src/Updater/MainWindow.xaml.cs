/*
 * Shows a window with a wait message, runs the command-line update once the window has loaded, and
 * closes the window when the update finishes.
 */
using System;
using System.Windows;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = "Stahuji novou verzi, prosím, čekej.";
            Loaded += MainWindow_LoadedAsync;
        }

        private async void MainWindow_LoadedAsync(object sender, RoutedEventArgs e)
        {
            await SokobanUpdater.RunFromCommandLineAsync();
            // The post-update script keeps waiting until this process has exited and released
            // updater.exe.
            Close();
        }
    }
}
