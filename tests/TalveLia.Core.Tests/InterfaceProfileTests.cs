using System.Xml;
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public class InterfaceProfileTests
{
    [Fact]
    public void ExportThenImportRestoresViewHotkeysCommandsAndModules()
    {
        var profile = new InterfaceProfile
        {
            View = new ViewSettings { Theme = "light", SidebarWidth = 300.5, FleetVisible = true, SidebarView = "status", NewYearAuto = false, FontSize = 13 },
            Interface = new InterfaceSettings
            {
                VoiceDeliveryMode = InterfaceSettings.VoiceDeliveryImmediate,
                Hotkeys = [new HotkeyBinding { Action = "voice", Gesture = " shift + ctrl + v" }, new HotkeyBinding { Action = "search", Gesture = "Ctrl+Shift+R" }],
                QuickCommands = [new QuickCommand { Name = " Build ", Text = "dotnet build" }],
                Modules = [new InterfaceModule { Id = "fleet", Visible = false }],
            },
        };
        var back = InterfaceProfileXml.Import(InterfaceProfileXml.Export(profile));
        Assert.Equal(("light", 300.5, true, "status", false, 14), (back.View.Theme, back.View.SidebarWidth, back.View.FleetVisible, back.View.SidebarView, back.View.NewYearAuto, back.View.FontSize));
        var keys = back.Interface.Hotkeys.ToDictionary(h => h.Action, h => h.Gesture);
        Assert.Equal(("Ctrl+Shift+V", "Ctrl+Shift+R", "", "F5"), (keys["voice"], keys["search"], keys["reconnect"], keys["refresh"]));
        Assert.Equal("Build", back.Interface.QuickCommands.Single().Name);
        Assert.Equal(InterfaceModule.Ids.Length, back.Interface.Modules.Count);
        Assert.False(back.Interface.IsModuleVisible("fleet"));
        Assert.Equal(InterfaceSettings.VoiceDeliveryImmediate, back.Interface.VoiceDeliveryMode);
    }

    [Fact]
    public void ImportOfMissingSectionsKeepsDefaults()
    {
        var p = InterfaceProfileXml.Import("<interface version=\"1\"><!-- note --><view theme=\"red\"/></interface>");
        Assert.Equal(("red", 240.0), (p.View.Theme, p.View.SidebarWidth));
        Assert.Equal(HotkeyBinding.Actions.Length, p.Interface.Hotkeys.Count);
        Assert.Empty(p.Interface.QuickCommands);
    }

    [Theory]
    [InlineData("<interface version=\"2\"/>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><extra/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\" xmlns:x=\"u\"/>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view/><view/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\">text</interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view sidebarWidth=\"100\"/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view fleetWidth=\"NaN\"/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view compact=\"yes\"/></interface>", typeof(FormatException))]
    [InlineData("<interface version=\"1\"><voice deliveryMode=\"loud\"/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><commands><command name=\"a\"/></commands></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><hotkeys><hotkey action=\"voice\" gesture=\"F5\"/><hotkey action=\"refresh\" gesture=\"f5\"/></hotkeys></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><hotkeys><hotkey action=\"voice\" gesture=\"Ctrl+K\"/></hotkeys></interface>", typeof(ArgumentException))]
    [InlineData("<!DOCTYPE interface [<!ENTITY x \"y\">]><interface version=\"1\"/>", typeof(XmlException))]
    public void ImportRejectsForeignOrInvalidProfiles(string xml, Type error) =>
        Assert.Throws(error, () => InterfaceProfileXml.Import(xml));

    [Fact]
    public void ImportRejectsOversizeBeforeParsing() =>
        Assert.Throws<ArgumentException>(() => InterfaceProfileXml.Import("<interface version=\"1\">" + new string(' ', 256 * 1024) + "</interface>"));
}
