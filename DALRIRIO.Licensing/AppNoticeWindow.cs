/*
 * A small modal notice with a title, a message and an OK button, owned by the given window or by
 * the application's main window, and centred on screen when it has neither.
 */
using System.Windows;
using System.Windows.Controls;
using WpfApplication = System.Windows.Application;

namespace DALRIRIO.Licensing;

public sealed class AppNoticeWindow : Window
{
    private AppNoticeWindow(string title, string message)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 420 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(ok);
        Content = panel;
    }

    public static void Show(string title, string message, Window? owner)
    {
        var notice = new AppNoticeWindow(title, message);
        owner ??= WpfApplication.Current?.MainWindow;
        if (owner is { IsVisible: true })
            notice.Owner = owner;
        else
            notice.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        notice.ShowDialog();
    }
}
