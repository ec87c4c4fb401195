/*
 * Code-behind for a WPF splash window whose layout is defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrinoNix
{
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            // Loads the XAML markup; without this call the window shows nothing.
            InitializeComponent();
        }
    }
}
