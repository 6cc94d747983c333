using System;
using System.Windows;
using WPFSplashScreen;

namespace Eltevel
{
    public partial class App : Application
    {
        /// <summary>
        /// Shows the splash window while the main window is built, then closes it.
        /// </summary>
        private void AppStartup(Object sender, StartupEventArgs e)
        {
            InitailWindow splash = new InitailWindow();
            splash.Show();
            MainWindow main = new MainWindow();
            this.MainWindow = main;
            main.Show();
            splash.Close();
        }
    }
}
