/*
 * Splash window whose code only loads its XAML layout; it has no logic of its own.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace MediaExplorer;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
