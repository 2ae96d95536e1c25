/*
 * Application entry: sets CoreConfig.localDirectory to the program folder (with a trailing
 * backslash, as every file path built from it expects), reads the configuration and opens the
 * main window. App.xaml holds the shared button styles looked up by name in code.
 */
using System;
using System.Windows;

namespace MiriDor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string directory = AppDomain.CurrentDomain.BaseDirectory;
            if (!directory.EndsWith("\\"))
            {
                directory += "\\";
            }
            CoreConfig.localDirectory = directory;
            CoreConfig.Read();

            MainWindow window = new MainWindow();
            this.MainWindow = window;
            window.Show();
        }
    }
}
