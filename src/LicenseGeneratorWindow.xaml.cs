/*
 * A window that only loads its XAML layout and adds no code-behind behavior.
 */
using System.Windows;

namespace Cyrera
{
    public partial class LicenseGeneratorWindow : Window
    {
        public LicenseGeneratorWindow()
        {
            InitializeComponent();
        }
    }
}
