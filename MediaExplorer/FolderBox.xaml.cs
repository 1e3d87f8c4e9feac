using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MediaExplorer;

/// <summary>
/// A text box with autocomplete for folder paths. As the person types, folders
/// whose names begin with what they have typed drop down under the box; picking
/// one fills it in.
/// </summary>
public partial class FolderBox : UserControl
{
    private bool _quiet;
    // A pick from the drop-down accepts on mouse down, which the focus loss that
    // follows would otherwise commit as a second, half-typed path.
    private bool _accepting;

    public FolderBox()
    {
        InitializeComponent();
    }

    public event EventHandler<string>? Committed;

    /// <summary>The box text as typed.</summary>
    public string PathText => PathBox.Text;

    /// <summary>
    /// Puts <paramref name="path"/> in the box without opening the drop-down or
    /// firing Committed, so the parent form can load its own values.
    /// </summary>
    public void SetPath(string? path)
    {
        _quiet = true;
        PathBox.Text = path ?? "";
        PathBox.CaretIndex = PathBox.Text.Length;
        _quiet = false;
        SuggestPopup.IsOpen = false;
    }

    private void PathBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_quiet || !PathBox.IsKeyboardFocusWithin) return;
        var matches = Suggest(PathBox.Text);
        SuggestList.ItemsSource = matches;
        SuggestPopup.Width = Math.Max(280, PathBox.ActualWidth);
        SuggestPopup.IsOpen = matches.Count > 0;
    }

    private void PathBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape only closes the drop-down and keeps the typed text.
        if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
            e.Handled = true;
            return;
        }
        if (!SuggestPopup.IsOpen)
        {
            if (e.Key == Key.Enter) { Accept(PathBox.Text); e.Handled = true; }
            return;
        }
        switch (e.Key)
        {
            case Key.Down:
                SuggestList.SelectedIndex = Math.Min(SuggestList.Items.Count - 1, SuggestList.SelectedIndex + 1);
                e.Handled = true;
                break;
            case Key.Up:
                SuggestList.SelectedIndex = Math.Max(0, SuggestList.SelectedIndex - 1);
                e.Handled = true;
                break;
            case Key.Enter:
                Accept(SuggestList.SelectedItem as string ?? PathBox.Text);
                e.Handled = true;
                break;
        }
    }

    private void PathBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Some controls only gain focus a moment after this one releases it, so
        // wait one dispatcher pass before deciding that focus left for good.
        Dispatcher.BeginInvoke(CommitIfLeft, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SuggestList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // PreviewMouseLeftButtonDown rather than Selected, because the ListBox
        // moves keyboard focus to the popup on mouse down, which would close the
        // drop-down before a Selected handler ever ran.
        if (e.OriginalSource is not DependencyObject dependency) return;
        var item = ItemsControl.ContainerFromElement(SuggestList, dependency) as ListBoxItem;
        if (item?.Content is not string path) return;
        _accepting = true;
        Accept(path);
        e.Handled = true;
    }

    private void CommitIfLeft()
    {
        if (_accepting || PathBox.IsKeyboardFocusWithin) return;
        SuggestPopup.IsOpen = false;
        Accept(PathBox.Text);
    }

    private void Accept(string path)
    {
        _quiet = true;
        PathBox.Text = path;
        PathBox.CaretIndex = PathBox.Text.Length;
        _quiet = false;
        SuggestPopup.IsOpen = false;
        _accepting = false;
        Committed?.Invoke(this, path.Trim().Trim('"'));
    }

    /// <summary>
    /// Folders whose names begin with the last path segment already typed. Read
    /// only; an unreadable folder gives nothing rather than an error.
    /// </summary>
    private static IReadOnlyList<string> Suggest(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        try
        {
            // The box always holds a path, with the last segment as the partial
            // name being typed.
            text = text.Trim().Trim('"');
            string directory, prefix;
            if (text.EndsWith('\\') || text.EndsWith('/'))
            {
                directory = text;
                prefix = "";
            }
            else
            {
                directory = Path.GetDirectoryName(text) ?? "";
                prefix = Path.GetFileName(text);
            }
            if (directory.Length == 2 && directory[1] == ':') directory += "\\";
            if (!Directory.Exists(directory)) return Array.Empty<string>();
            return Directory.EnumerateDirectories(directory)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name)
                               && (prefix.Length == 0 || name!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .Select(name => Path.Combine(directory, name!))
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }
}
