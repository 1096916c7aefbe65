/*
 * Lets the user edit the interface part of the client settings in a dialog: quick commands,
 * modules, hotkeys and voice delivery mode, with XML import and export. The constructor builds
 * Profile from the settings, and Bind points the grids and the combo box at it. Commands and
 * modules sit in observable lists, so adding and reordering show at once. Collect commits grid
 * edits and builds a new validated profile. Apply stores that profile in Profile and closes the
 * dialog, and Export writes it to a file. Import swaps Profile, so Bind must run again afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalveLia.Core;
using Microsoft.Win32;

namespace TalveLia.Desktop;

public partial class InterfaceSettingsWindow : Window
{
    public InterfaceProfile Profile { get; private set; }
    private System.Collections.ObjectModel.ObservableCollection<QuickCommand> commands = new();
    private System.Collections.ObjectModel.ObservableCollection<InterfaceModule> modules = new();

    public InterfaceSettingsWindow(ClientSettings settings)
    {
        InitializeComponent();
        // The window edits a profile parsed back from exported XML, not the settings object
        // itself.
        Profile = InterfaceProfileXml.Import(InterfaceProfileXml.Export(new InterfaceProfile { View = settings.View, Interface = settings.Interface }));
        Bind();
    }

    private void Bind()
    {
        commands = new(Profile.Interface.QuickCommands);
        // Collect saves only this list, so a module with Id "go" never reaches the profile it
        // builds.
        modules = new(Profile.Interface.Modules.Where(module => module.Id != "go"));
        CommandsGrid.ItemsSource = commands;
        ModulesGrid.ItemsSource = modules;
        HotkeysGrid.ItemsSource = Profile.Interface.Hotkeys;
        VoiceDeliveryModeComboBox.SelectedValue = Profile.Interface.VoiceDeliveryMode;
    }

    private InterfaceProfile Collect()
    {
        // Committing the cell and then the row pushes pending edits into the bound items before
        // they are read.
        foreach (var grid in new[] { CommandsGrid, HotkeysGrid, ModulesGrid })
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        // With no selection in the combo box, the voice delivery mode falls back to "preview".
        return new InterfaceProfile
        {
            View = Profile.View.Normalized(),
            Interface = new InterfaceSettings { Hotkeys = Profile.Interface.Hotkeys, QuickCommands = commands.ToList(), Modules = modules.ToList(), VoiceDeliveryMode = VoiceDeliveryModeComboBox.SelectedValue?.ToString() ?? "preview" }.Validated()
        };
    }

    private void ApplyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Profile = Collect();
            DialogResult = true;
        }
        catch (Exception exc)
        {
            // Any exception from Collect, including one from Validated, is shown here and the
            // dialog stays open.
            ErrorText.Text = exc.Message;
        }
    }

    private void ImportClick(object sender, RoutedEventArgs e)
    {
        var file = new OpenFileDialog { Filter = "Профиль интерфейса (*.xml)|*.xml", CheckFileExists = true };
        if (file.ShowDialog(this) != true)
            return;
        try
        {
            // The size is checked before reading, so files over 262144 bytes are never loaded.
            if (new FileInfo(file.FileName).Length > 256 * 1024)
                throw new ArgumentException("XML-профиль превышает 256 КБ.");
            Profile = InterfaceProfileXml.Import(File.ReadAllText(file.FileName));
            Bind();
            // Import only rebinds the window, and nothing is kept until Apply.
            ErrorText.Text = "Профиль загружен. Нажмите «Применить», чтобы сохранить.";
        }
        catch (Exception exc) { ErrorText.Text = exc.Message; }
    }

    private void ExportClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Collect runs before the save dialog, so invalid input is reported without asking for
            // a file.
            var xml = InterfaceProfileXml.Export(Collect());
            var file = new SaveFileDialog { Filter = "Профиль интерфейса (*.xml)|*.xml", FileName = "talvelia-interface.xml" };
            if (file.ShowDialog(this) == true)
            {
                File.WriteAllText(file.FileName, xml);
                ErrorText.Text = "XML-профиль сохранён.";
            }
        }
        catch (Exception exc) { ErrorText.Text = exc.Message; }
    }

    private void AddCommandClick(object sender, RoutedEventArgs e)
    {
        // A 33rd command is silently refused.
        if (commands.Count >= 32) return;
        var command = new QuickCommand { Name = "Команда", Text = "Текст команды" };
        commands.Add(command);
        CommandsGrid.SelectedItem = command;
    }

    private void RemoveCommandClick(object sender, RoutedEventArgs e)
    {
        if (CommandsGrid.SelectedItem is QuickCommand selected) commands.Remove(selected);
    }

    private void MoveCommand(int delta)
    {
        int i = CommandsGrid.SelectedIndex;
        // For example, i = 0 with delta -1 gives -1, so the top row stays put.
        if (i < 0 || i + delta < 0 || i + delta >= commands.Count) return;
        commands.Move(i, i + delta);
        // Reselecting the moved row lets repeated clicks keep moving the same item.
        CommandsGrid.SelectedIndex = i + delta;
    }

    private void MoveModule(int delta)
    {
        int i = ModulesGrid.SelectedIndex;
        if (i < 0 || i + delta < 0 || i + delta >= modules.Count) return;
        modules.Move(i, i + delta);
        ModulesGrid.SelectedIndex = i + delta;
    }

    private void CommandUpClick(object sender, RoutedEventArgs e) => MoveCommand(-1);
    private void CommandDownClick(object sender, RoutedEventArgs e) => MoveCommand(1);
    private void ModuleUpClick(object sender, RoutedEventArgs e) => MoveModule(-1);
    private void ModuleDownClick(object sender, RoutedEventArgs e) => MoveModule(1);
}
