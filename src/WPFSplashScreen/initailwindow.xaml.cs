using System.Windows;
using System.Windows.Controls;

namespace WPFSplashScreen
{
    /// <summary>
    /// Interaction logic for InitailWindow.xaml
    /// </summary>
    public partial class InitailWindow : Window
    {
        public InitailWindow()
        {
            // Must run first; it loads the XAML and assigns the progressBar field.
            InitializeComponent();
        }
    }
}
