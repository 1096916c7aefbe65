/*
 * Checks that an interface profile survives XML export and import, and that import normalizes what
 * it reads. Gestures are canonicalized, names trimmed, missing hotkeys and modules filled from
 * defaults, and a default that collides with a user binding is left empty. The theory cases pin
 * which malformed inputs fail and with which exception type: version, structure, range,
 * duplicate-gesture and DTD checks. A separate test requires oversized input to be refused by a
 * length check, because the padded document is otherwise well formed.
 */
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
            View = new ViewSettings { Theme = "light", SidebarWidth = 300.5, SidebarView = "status", NewYearAuto = false, FontSize = 13 },
            Interface = new InterfaceSettings
            {
                VoiceDeliveryMode = InterfaceSettings.VoiceDeliveryImmediate,
                Hotkeys = [new() { Action = "voice", Gesture = " shift + ctrl + v" }, new() { Action = "search", Gesture = "Ctrl+Shift+R" }],
                QuickCommands = [new() { Name = " Build ", Text = "dotnet build" }],
                Modules = [new() { Id = "fleet", Visible = false }],
            },
        };
        // The profile round-trips only through its string form, so anything the exporter drops or
        // the importer rewrites shows up in the asserts below.
        var back = InterfaceProfileXml.Import(InterfaceProfileXml.Export(profile));
        var v = back.View;
        // Font size 13 is exported but comes back as 14, so import adjusts this value rather than
        // keeping it verbatim.
        Assert.Equal(("light", 300.5, "status", false, 14), (v.Theme, v.SidebarWidth, v.SidebarView, v.NewYearAuto, v.FontSize));
        // Gesture text is normalized: spaces are removed, modifiers are ordered Ctrl then Shift,
        // and the key is upper-cased. The reconnect and refresh entries come from defaults, not
        // from the profile.
        var keys = back.Interface.Hotkeys.ToDictionary(h => h.Action, h => h.Gesture);
        // reconnect's default is taken by search, so it is left unbound instead of conflicting.
        Assert.Equal(("Ctrl+Shift+V", "Ctrl+Shift+R", "", "F5"), (keys["voice"], keys["search"], keys["reconnect"], keys["refresh"]));
        Assert.Equal("Build", back.Interface.QuickCommands.Single().Name);
        // Only fleet was listed, yet every known module id is present after import, and the listed
        // visibility is kept.
        Assert.Equal(InterfaceModule.Ids.Length, back.Interface.Modules.Count);
        Assert.False(back.Interface.IsModuleVisible("fleet"));
        Assert.Equal(InterfaceSettings.VoiceDeliveryImmediate, back.Interface.VoiceDeliveryMode);
    }

    /// <summary>
    /// Each row isolates one rule: an unsupported version, an unknown element, a repeated view, an
    /// out-of-range sidebar width, a NaN width, and a non-boolean word, which raises
    /// FormatException rather than ArgumentException. The rest cover a command without text,
    /// gestures that differ only in case, and an inline DTD rejected by the XML reader itself.
    /// </summary>
    [Theory]
    [InlineData("<interface version=\"2\"/>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><extra/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view/><view/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view sidebarWidth=\"100\"/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view fleetWidth=\"NaN\"/></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><view compact=\"yes\"/></interface>", typeof(FormatException))]
    [InlineData("<interface version=\"1\"><commands><command name=\"a\"/></commands></interface>", typeof(ArgumentException))]
    [InlineData("<interface version=\"1\"><hotkeys><hotkey action=\"voice\" gesture=\"F5\"/><hotkey action=\"refresh\" gesture=\"f5\"/></hotkeys></interface>", typeof(ArgumentException))]
    [InlineData("<!DOCTYPE interface [<!ENTITY x \"y\">]><interface version=\"1\"/>", typeof(XmlException))]
    public void ImportRejectsForeignOrInvalidProfiles(string xml, Type error) =>
        Assert.Throws(error, () => InterfaceProfileXml.Import(xml));

    /// <summary>
    /// Padding a valid root with 256 KiB of spaces leaves size as the only fault, so the
    /// ArgumentException must come from the length check.
    /// </summary>
    [Fact]
    public void ImportRejectsOversizeBeforeParsing() =>
        Assert.Throws<ArgumentException>(() => InterfaceProfileXml.Import("<interface version=\"1\">" + new string(' ', 256 * 1024) + "</interface>"));
}
