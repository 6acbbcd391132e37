/*
 * Splash window whose only code loads its XAML layout.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Cyrera
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
