/*
 * Shows a modal WPF dialog in which the user reviews and edits a transcript. The constructor
 * builds the layout in code, with a hint at the top, buttons at the bottom and the editor filling
 * the rest. The dialog closes with a true result only for non-blank text, and Text returns the
 * trimmed edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalveLia.Desktop;

/// <summary>Editable transcript shown before a final local transcript is inserted into a selected session.</summary>
public sealed class MonitorVoiceDraftWindow : Window
{
    private readonly TextBox editor = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 180,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    public MonitorVoiceDraftWindow(string transcript)
    {
        Title = "Диктовка в активную сессию";
        Width = 560;
        Height = 330;
        MinWidth = 380;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if either brush key is missing from the window or application
        // resources.
        Background = (Brush)FindResource("BgBrush");
        Foreground = (Brush)FindResource("TextBrush");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        editor.Text = transcript;

        var root = new DockPanel { Margin = new Thickness(14) };
        var hint = new TextBlock
        {
            Text = "Проверьте текст. Enter в терминал отправляется вручную.",
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        var cancel = new Button { Content = "Отмена", IsCancel = true, MinWidth = 90 };
        var insert = new Button { Content = "Вставить без Enter", IsDefault = true, MinWidth = 140, Margin = new Thickness(8, 0, 0, 0) };
        insert.Click += (_, _) =>
        {
            // Blank or whitespace-only text leaves DialogResult unset, so the window stays open.
            if (!string.IsNullOrWhiteSpace(editor.Text))
                DialogResult = true;
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(insert);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        // The editor is added last so that DockPanel's default last-child fill gives it the
        // remaining space.
        root.Children.Add(editor);
        Content = root;

        // Focus is set on Loaded, once the editor is in the visual tree, and the caret goes to the
        // end so typing appends.
        Loaded += (_, _) =>
        {
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
        };
    }

    /// <summary>
    /// Leading and trailing whitespace is dropped, so "  hi\n" becomes "hi".
    /// </summary>
    public string Text => editor.Text.Trim();
}
