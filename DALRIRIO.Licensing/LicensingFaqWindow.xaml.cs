/*
 * Shows the licensing FAQ as a modal dialog owned by the calling window, centred on screen when
 * there is no owner, with a draggable header and a close button.
 */
using System.Windows;
using System.Windows.Input;

namespace DALRIRIO.Licensing;

public partial class LicensingFaqWindow : Window
{
    public LicensingFaqWindow()
    {
        InitializeComponent();
    }

    public static void Show(Window owner)
    {
        var win = new LicensingFaqWindow { Owner = owner };
        if (win.Owner is null)
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // DialogResult throws if the window was not shown modally, so Close covers that case.
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
