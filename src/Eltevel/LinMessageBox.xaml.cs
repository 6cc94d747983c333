/*
 * A window built from its XAML markup; the code only loads that markup.
 */
using System.Windows;

namespace Eltevel
{
    public partial class LinMessageBox : Window
    {
        public LinMessageBox()
        {
            InitializeComponent();
        }
    }
}
