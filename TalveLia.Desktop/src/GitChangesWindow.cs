/*
 * Displays one GitSnapshot that the caller has already fetched, with no request of its own. The
 * header gives the summary, then either the availability hint or the root, index counts and
 * truncation notices. Changed files fill a list on the left, the diff fills the rest, and a button
 * closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLia.Core;

namespace TalveLia.Desktop;

/// <summary>Read-only view of one Git snapshot: branch and counts, changed files and the diff.</summary>
internal sealed class GitChangesWindow : Window
{
    public GitChangesWindow(GitSnapshot snapshot, string title)
    {
        Title = "Изменения Git · " + title;
        Width = 900; Height = 600; MinWidth = 420; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BgBrush"); SetResourceReference(ForegroundProperty, "TextBrush");
        // The summary label comes first in both cases. An unavailable snapshot adds only its hint,
        // so counts and files are not described as if present.
        var lines = new List<string> { snapshot.SummaryLabel };
        if (!snapshot.Available) lines.Add(snapshot.AvailabilityHint);
        else
        {
            lines.Add(snapshot.Root);
            // Staged, unstaged and untracked counts share one line, separated by middle dots.
            lines.Add($"В индексе: {snapshot.Counts.Staged} · не в индексе: {snapshot.Counts.Unstaged} · новых: {snapshot.Counts.Untracked}");
            // Both lists can be cut short by the server; saying so keeps a partial view from
            // reading as the whole change set.
            if (snapshot.FilesTruncated) lines.Add("Список файлов показан не полностью.");
            if (snapshot.DiffTruncated) lines.Add("Diff показан не полностью.");
        }
        var header = new TextBlock { Text = string.Join("\n", lines), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var files = new ListBox { Width = 260, Margin = new Thickness(0, 0, 8, 0), FontFamily = new FontFamily("Consolas") };
        // Each entry is the status followed by the path, for example "M src/app.cs". A null file
        // list leaves the list empty.
        foreach (var file in snapshot.Files ?? []) files.Items.Add(file.Status + " " + file.Path);
        // The diff is shown as given, without wrapping, so long lines scroll horizontally; a null
        // diff shows an empty box.
        var diff = new TextBox
        {
            Text = snapshot.Diff ?? "", IsReadOnly = true, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // IsCancel makes Escape close the window as well as a click.
        var close = new Button { Content = "Закрыть", IsCancel = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        var root = new DockPanel { Margin = new Thickness(12) };
        // Docked children are added before the diff because a DockPanel fills its remaining space
        // with the last child, so the diff gets whatever the header, button and file list leave.
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
        DockPanel.SetDock(files, Dock.Left); root.Children.Add(files);
        root.Children.Add(diff);
        Content = root;
    }
}
