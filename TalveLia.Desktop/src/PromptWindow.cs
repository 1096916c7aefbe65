/*
 * Shows a small modal window with one text box and a save button. It returns the trimmed text when
 * the user confirms, or null when the window is closed any other way.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalveLia.Desktop;

/// <summary>Модальный диалог ввода текстового значения.</summary>
public static class PromptWindow
{
    public static string? Ask(Window owner, string title, string value)
    {
        var dialog = new Window { Owner = owner, Title = title, Width = 460, Height = 170, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialog.SetResourceReference(Control.BackgroundProperty, "BgBrush");
        dialog.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var box = new TextBox { Text = value, MaxLength = 80, Margin = new Thickness(0, 0, 0, 12) };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(box);
        var ok = new Button { Content = "Сохранить", IsDefault = true };
        ok.Click += (_, _) =>
        {
            // Whitespace-only text leaves the dialog open, so a confirmed result is never empty
            // after trimming.
            if (!string.IsNullOrWhiteSpace(box.Text)) dialog.DialogResult = true;
        };
        panel.Children.Add(ok);
        dialog.Content = panel;
        dialog.Loaded += (_, _) =>
        {
            // Focusing the box and selecting all of its text on load lets typing replace the
            // initial value at once.
            box.Focus();
            box.SelectAll();
        };
        return dialog.ShowDialog() == true ? box.Text.Trim() : null;
    }
}
