/*
 * Exercises the theme package reader and store against zip archives built on the fly in a
 * per-instance temporary folder. Pack writes two image entries, any extra entries and an optional
 * theme.xml, and each test then reads, installs or expects rejection of that archive. Failures are
 * matched by the Key on TelmedexThemeException rather than by message text, so each case pins one
 * error category.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public sealed class ThemePackageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it recursively along with any installed themes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("talvelia-theme-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Builds only a header-sized byte array, not a full image; the test expectations show this is
    /// enough for the reader to accept it and to check its dimensions.
    /// </summary>
    static byte[] Png(uint width, uint height)
    {
        byte[] b = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 0, 0, 0, 0, 0];
        // Width goes big-endian at offset 16 and height at offset 20, after the fixed 16-byte
        // prefix.
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(16), width);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(20), height);
        return b;
    }
    // One 2x2 frame: screen header, image descriptor, LZW size, one data sub-block, terminator, trailer.
    static byte[] Gif(bool trailer = true) =>
        [.. "GIF89a"u8, 2, 0, 2, 0, 0, 0, 0, 0x2C, 0, 0, 0, 0, 2, 0, 2, 0, 0, 2, 1, 0x44, 0, .. (trailer ? new byte[] { 0x3B } : [])];

    /// <summary>
    /// The root tag is left open so cases can append "/&gt;", extra attributes or child elements;
    /// on its own it is the malformed-XML case.
    /// </summary>
    const string Head = "<aplotheme version=\"1\" id=\"ocean\" name=\"x\" base=\"dark\"";
    const string Valid = """
        <aplotheme version="1" id="ocean" name="Океан" base="dark">
          <colors accent="#a1b2c3"/><terminal background="#000000"/>
          <decorations>
            <header image="header.png" repeat="none"/><sidebar image="side.gif"/>
            <terminalBackground image="header.png" opacity="0.9" fit="contain"/>
          </decorations>
        </aplotheme>
        """;

    /// <summary>
    /// A null xml leaves out theme.xml entirely, which is the missing_theme_xml case; a fresh GUID
    /// name keeps several packs in one test from colliding.
    /// </summary>
    string Pack(string? xml = Valid, params (string Name, byte[] Data)[] extra)
    {
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".aplotheme");
        // The archive is disposed, and so written out, when the method returns, before the caller
        // opens the path.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        (string Name, byte[] Data)[] files = [("header.png", Png(64, 16)), ("side.gif", Gif()), .. extra];
        if (xml is not null) files = [.. files, ("theme.xml", Encoding.UTF8.GetBytes(xml))];
        foreach (var (name, data) in files)
            using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return path;
    }

    [Fact]
    public void ReadFileParsesOverridesDefaultsAndDecorations()
    {
        var d = TelmedexThemePackageReader.ReadFile(Pack()).Definition;
        Assert.Equal(("ocean", "Океан", "dark"), (d.Id, d.Name, d.Base));
        // The lowercase accent comes back uppercase, and bg, absent from the XML, is filled in
        // from the dark base.
        Assert.Equal(("#A1B2C3", "#0F141C", "#000000"), (d.Colors["accent"], d.Colors["bg"], d.Terminal["background"]));
        Assert.Equal(new TelmedexThemeImage("header.png", "none"), d.Decorations.Header);
        Assert.Equal("side.gif", d.Decorations.Sidebar!.Image);
        Assert.Equal(new TelmedexThemeImage("header.png", "x", 0.35, "contain"), d.Decorations.TerminalBackground);
    }

    [Fact]
    public void StoreInstallsReplacesListsLoadsAndDeletes()
    {
        // The store root does not exist yet, so List must return empty rather than fail.
        var store = new TelmedexThemeStore(Path.Combine(dir, "themes"));
        Assert.Empty(store.List());
        store.Install(Pack());
        // Installing a second package with the same id replaces the first, so List still holds a
        // single theme carrying the new name.
        store.Install(Pack(Valid.Replace("Океан", "Море")));
        Assert.Equal("Море", store.List().Single().Name);
        Assert.Equal("Море", store.TryLoad("ocean")!.Definition.Name);
        // A folder whose name differs from its theme id is not listed.
        var stray = Directory.CreateDirectory(Path.Combine(store.Root, "stray")).FullName;
        // After Delete the stray copy is the only theme content left, so the empty List and null
        // TryLoad show that it is ignored.
        foreach (var f in Directory.GetFiles(Path.Combine(store.Root, "ocean"))) File.Copy(f, Path.Combine(stray, Path.GetFileName(f)));
        store.Delete("ocean");
        Assert.Empty(store.List());
        Assert.Null(store.TryLoad("ocean"));
        // Installing under the id snowfall is refused with reserved_id, the same key as id dark in
        // the reader theory.
        Assert.Equal("reserved_id", Assert.Throws<TelmedexThemeException>(() => store.Install(Pack(Valid.Replace("ocean", "snowfall")))).Key);
    }

    /// <summary>
    /// The optional third argument adds entries: "many" adds six PNGs, making nine entries with the
    /// two defaults and theme.xml. HEADER.png differs from header.png only in case, and a reference
    /// to Header.png is not resolved. A 4096-wide image is too large while 1x1 passes.
    /// </summary>
    [Theory]
    [InlineData("reserved_id", "<aplotheme version=\"1\" id=\"dark\" name=\"x\" base=\"dark\"/>")]
    [InlineData("unsupported_version", "<aplotheme version=\"1.0\" id=\"ocean\" name=\"x\" base=\"dark\"/>")]
    [InlineData("xml_dtd", "<!DOCTYPE aplotheme>" + Head + "/>")]
    [InlineData("bad_xml", Head)]
    [InlineData("unknown_attribute", Head + " extra=\"1\"/>")]
    [InlineData("bad_value", "<aplotheme version=\"1\" id=\"ocean\" name=\"x\" base=\"blue\"/>")]
    [InlineData("bad_color", Head + "><colors accent=\"#abc\"/></aplotheme>")]
    [InlineData("bad_value", Head + "><decorations><header image=\"header.png\" repeat=\"y\"/></decorations></aplotheme>")]
    [InlineData("unsafe_path", Head + "><decorations><sidebar image=\"../a.png\"/></decorations></aplotheme>")]
    [InlineData("missing_image", Head + "><decorations><sidebar image=\"Header.png\"/></decorations></aplotheme>")]
    [InlineData("missing_theme_xml", null)]
    [InlineData("unsafe_path", Head + "/>", "sub/a.png")]
    [InlineData("unsafe_path", Head + "/>", "HEADER.png")]
    [InlineData("bad_image_format", Head + "/>", "junk.png")]
    [InlineData("bad_image_format", Head + "/>", "open.gif")]
    [InlineData("image_too_large", Head + "/>", "big.png")]
    [InlineData("too_many_entries", Head + "/>", "many")]
    public void ReaderRejectsUnsafeOrInvalidPackages(string key, string? xml, string? extra = null)
    {
        (string, byte[])[] files = extra switch
        {
            null => [],
            "many" => [.. Enumerable.Range(0, 6).Select(i => ($"p{i}.png", Png(1, 1)))],
            "junk.png" => [(extra, [1, 2, 3])],
            "open.gif" => [(extra, Gif(trailer: false))],
            "big.png" => [(extra, Png(4096, 1))],
            _ => [(extra, Png(1, 1))],
        };
        var path = Pack(xml, files);
        Assert.Equal(key, Assert.Throws<TelmedexThemeException>(() => TelmedexThemePackageReader.ReadFile(path)).Key);
    }

    [Fact]
    public void ReaderRejectsNonArchive()
    {
        // A plain text file with the theme extension must fail with not_archive before any XML is
        // read.
        var path = Path.Combine(dir, "x.aplotheme");
        File.WriteAllText(path, "not a zip");
        Assert.Equal("not_archive", Assert.Throws<TelmedexThemeException>(() => TelmedexThemePackageReader.ReadFile(path)).Key);
    }
}
