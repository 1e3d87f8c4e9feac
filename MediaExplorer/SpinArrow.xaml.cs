using System.Windows;
using System.Windows.Controls;

namespace MediaExplorer;

/// <summary>
/// A refresh arrow that rotates continuously - the icon for the "loading this right now"
/// spinners in the app. Self-contained: the rotation lives in its own layout.
/// </summary>
public partial class SpinArrow : UserControl
{
    public SpinArrow()
    {
        InitializeComponent();
    }
}
