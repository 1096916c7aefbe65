/*
 * Reads theme packages from a zip archive or a flat folder, then validates them, and installs them
 * into per-id folders. Both reading paths first gather a name-to-bytes map under shared
 * entry-count and size caps. ParseFiles then loads theme.xml against a strict element and
 * attribute schema, overlays its colours on the base defaults and checks the header of every
 * image. Every rejection raised by the reader is a TelmedexThemeException carrying a short key.
 * The store swaps installed folders through temporary and backup directories, and keeps a list
 * cache and a per-id package cache under one lock, which Install and Delete invalidate.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TalveLia.Core;

/// <summary>Safe package reader. It parses and validates theme packages from an archive file or an unpacked directory.</summary>
public static class TelmedexThemePackageReader
{
    /// <summary>
    /// Ids the reader refuses even when they match ThemeId; Install, List, TryLoad and Delete also
    /// refuse "snowfall" on their own.
    /// </summary>
    private static readonly HashSet<string> ReservedIds = new(StringComparer.Ordinal) { "system", "dark", "light", "contrast", "red", "fir", "tangerine" };
    /// <summary>
    /// The raw archive cap (10 MiB) applies only to seekable sources; the uncompressed cap (20 MiB)
    /// is summed over all entries, or all folder files, combined.
    /// </summary>
    public const long MaxArchiveBytes = 10_485_760;
    public const long MaxUncompressedBytes = 20_971_520;
    /// <summary>
    /// Since theme.xml is required, this leaves room for at most seven image files.
    /// </summary>
    public const int MaxEntries = 8;
    public const int MaxImageBytes = 4_194_304;
    public const int MaxImageSide = 2048;
    public const int MaxGifFrames = 300;
    /// <summary>
    /// Budget for logical width × height × frame count across one GIF.
    /// </summary>
    public const long MaxGifPixels = 64_000_000;
    private static readonly string[] ColourNames = ["bg", "panel", "panel2", "line", "hover", "text", "text2", "text3", "accent", "accentInk", "term", "codex", "claude", "kimi", "input", "ok", "wait", "danger"];
    private static readonly string[] TerminalNames = ["background", "foreground", "cursor", "cursorAccent", "selectionBackground", "black", "red", "green", "yellow", "blue", "magenta", "cyan", "white", "brightBlack", "brightRed", "brightGreen", "brightYellow", "brightBlue", "brightMagenta", "brightCyan", "brightWhite", "scrollbarSliderBackground", "scrollbarSliderHoverBackground", "scrollbarSliderActiveBackground"];
    /// <summary>
    /// Allowed non-XML entry names: a letter or digit, then up to 63 of letters, digits, dot,
    /// underscore or dash, ending in lowercase .png or .gif. Slashes, backslashes and colons can
    /// never match, so nested paths are excluded.
    /// </summary>
    private static readonly Regex ImageName = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\.(png|gif)\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex ThemeId = new("^[a-z0-9-]{1,40}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// The pattern matches anywhere in the text, so such a declaration is rejected even inside a
    /// comment or CDATA section.
    /// </summary>
    private static readonly Regex XmlDeclaration = new("<!\\s*(DOCTYPE|ENTITY|NOTATION|ELEMENT|ATTLIST)\\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private const int MaxXmlCharacters = 262_144;

    /// <summary>
    /// Opens the file and hands the stream to ReadArchive, which closes it when it disposes the
    /// archive.
    /// </summary>
    public static TelmedexThemePackage ReadFile(string path)
    {
        try
        {
            using var source = File.OpenRead(path);
            return ReadArchive(source);
        }
        catch (TelmedexThemeException)
        {
            throw;
        }
        catch (InvalidDataException exception)
        {
            // Corrupt entry data found while decompressing also ends up here as not_archive; other
            // I/O errors, such as a missing file, propagate unchanged.
            throw Error("not_archive", exception);
        }
    }

    /// <summary>Reads an unpacked package directory. <c>.DS_Store</c> entries are skipped.</summary>
    public static TelmedexThemePackage ReadDirectory(string directory)
    {
        // A missing folder reports the same key as a folder without theme.xml.
        if (!Directory.Exists(directory)) throw Error("missing_theme_xml");
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Only top-level files are read, so a subfolder is neither counted nor loaded.
        var entries = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
            .Where(path => !string.Equals(Path.GetFileName(path), ".DS_Store", StringComparison.Ordinal)).ToArray();
        if (entries.Length > MaxEntries) throw Error("too_many_entries");
        // The case-insensitive set rejects names such as "A.png" and "a.png" together on
        // case-sensitive file systems.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var path in entries)
        {
            var name = Path.GetFileName(path);
            if (!seen.Add(name) || IsUnsafePath(name)) throw Error("unsafe_path");
            // The running total is shared across files, so the 20 MiB cap applies to the folder as
            // a whole.
            files[name] = ReadBounded(path, ref total);
        }
        return ParseFiles(files);
    }

    /// <summary>
    /// Names are validated from the central directory before any entry is decompressed, and sizes
    /// are counted on the bytes actually read rather than on the sizes the archive declares.
    /// </summary>
    private static TelmedexThemePackage ReadArchive(Stream source)
    {
        ZipArchive archive;
        try { archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: false); }
        catch (InvalidDataException exception) { throw Error("not_archive", exception); }
        using (archive)
        {
            var entries = archive.Entries.ToArray();
            if (entries.Length > MaxEntries) throw Error("too_many_entries");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A full path with a folder part fails ImageName, so any nested entry is rejected as
            // unsafe_path.
            foreach (var entry in entries) if (!seen.Add(entry.FullName) || IsUnsafePath(entry.FullName)) throw Error("unsafe_path");
            // Checked only when the stream can seek; the uncompressed total below is enforced
            // either way.
            if (source.CanSeek && source.Length > MaxArchiveBytes) throw Error("archive_too_large");
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            long total = 0;
            foreach (var entry in entries)
            {
                using var stream = entry.Open();
                using var output = new MemoryStream();
                var buffer = new byte[81920];
                int count;
                // Throws as soon as the running total crosses the cap. For example, with eight 3
                // MiB entries the seventh entry pushes the total past 20 MiB partway through.
                while ((count = stream.Read(buffer)) > 0)
                {
                    total += count;
                    if (total > MaxUncompressedBytes) throw Error("archive_too_large");
                    output.Write(buffer, 0, count);
                }
                files[entry.FullName] = output.ToArray();
            }
            return ParseFiles(files);
        }
    }

    /// <summary>
    /// Same bounded copy as the archive loop; the caller passes one total through every file.
    /// </summary>
    private static byte[] ReadBounded(string path, ref long total)
    {
        using var stream = File.OpenRead(path);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        while ((count = stream.Read(buffer)) > 0)
        {
            total += count;
            if (total > MaxUncompressedBytes) throw Error("archive_too_large");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Checks run in a fixed order, which decides the key reported: bytes and encoding, then size,
    /// declarations, XML syntax, version, id, schema, name and base, colours, decorations, and
    /// finally every image.
    /// </summary>
    private static TelmedexThemePackage ParseFiles(IReadOnlyDictionary<string, byte[]> files)
    {
        if (!files.TryGetValue("theme.xml", out var xmlBytes)) throw Error("missing_theme_xml");
        // A NUL byte is reported under the same key as a markup declaration.
        if (Array.IndexOf(xmlBytes, (byte)0) >= 0) throw Error("xml_dtd");
        string xmlText;
        try { xmlText = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(xmlBytes); }
        catch (DecoderFallbackException exception) { throw Error("xml_dtd", exception); }
        // A leading byte-order mark is dropped before the length check, so it does not count
        // toward the 262,144-character limit.
        if (xmlText.Length > 0 && xmlText[0] == '\uFEFF') xmlText = xmlText[1..];
        if (xmlText.Length > MaxXmlCharacters) throw Error("archive_too_large");
        // Reject markup declarations explicitly before calling the parser.
        if (XmlDeclaration.IsMatch(xmlText)) throw Error("xml_dtd");
        XDocument document;
        try
        {
            // The parser prohibits DTDs, resolves nothing externally and allows no entity
            // expansion, on top of the regex check above.
            using var reader = XmlReader.Create(new StringReader(xmlText), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxXmlCharacters,
                MaxCharactersFromEntities = 0
            });
            document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException exception) { throw Error("bad_xml", exception); }
        var root = document.Root ?? throw Error("bad_xml");
        // The version must be exactly "1"; "1.0" is rejected.
        if ((string?)root.Attribute("version") != "1") throw Error("unsupported_version");
        var id = (string?)root.Attribute("id");
        if (id is null || !ThemeId.IsMatch(id)) throw Error("bad_id");
        if (ReservedIds.Contains(id)) throw Error("reserved_id");
        // The id is validated before the schema check, so a bad id is reported even when unknown
        // attributes are also present.
        Check(root, "aplotheme", ["version", "id", "name", "base"], ["colors", "terminal", "decorations"]);
        var name = (string?)root.Attribute("name");
        // The name must be 1 to 40 UTF-16 characters, with no control characters.
        if (name is null || name.Length is < 1 or > 40 || name.Any(char.IsControl)) throw Error("bad_value");
        var baseName = (string?)root.Attribute("base");
        if (baseName is not ("dark" or "light")) throw Error("bad_value");
        // Colours start from the defaults for the chosen base, so the file only needs to list the
        // entries it overrides.
        var colors = TelmedexThemeDefaults.Colors(baseName);
        var terminal = TelmedexThemeDefaults.Terminal(baseName);
        if (root.Element("colors") is { } colorElement)
        {
            Check(colorElement, "colors", ColourNames, []);
            foreach (var attribute in colorElement.Attributes())
            {
                if (!IsColour(attribute.Value)) throw Error("bad_color");
                // Check has already limited keys to ColourNames. Values are stored uppercased, so
                // "#a1b2c3" becomes "#A1B2C3".
                colors[attribute.Name.LocalName] = attribute.Value.ToUpperInvariant();
            }
        }
        if (root.Element("terminal") is { } terminalElement)
        {
            Check(terminalElement, "terminal", TerminalNames, []);
            foreach (var attribute in terminalElement.Attributes())
            {
                if (!IsColour(attribute.Value)) throw Error("bad_color");
                terminal[attribute.Name.LocalName] = attribute.Value.ToUpperInvariant();
            }
        }
        // Referenced images are validated here, and again in the loop below, which also covers
        // files that no decoration references.
        var decorations = ParseDecorations(root.Element("decorations"), files);
        foreach (var file in files) if (!string.Equals(file.Key, "theme.xml", StringComparison.Ordinal)) ValidateImage(file.Key, file.Value);
        // The file map is copied into a new dictionary, so the package never shares the reader's
        // working map.
        return new TelmedexThemePackage(new TelmedexThemeDefinition(id, name, baseName, colors, terminal, decorations), new Dictionary<string, byte[]>(files, StringComparer.Ordinal));
    }

    /// <summary>
    /// Each decoration is optional and parsed independently; a missing element yields null.
    /// </summary>
    private static TelmedexThemeDecorations ParseDecorations(XElement? element, IReadOnlyDictionary<string, byte[]> files)
    {
        if (element is null) return new TelmedexThemeDecorations(null, null, null);
        Check(element, "decorations", [], ["header", "sidebar", "terminalBackground"]);
        var header = ParseDecoration(element.Element("header"), "header", files, "x", 0.15, "cover");
        var sidebar = ParseDecoration(element.Element("sidebar"), "sidebar", files, "x", 0.15, "cover");
        var terminal = ParseDecoration(element.Element("terminalBackground"), "terminalBackground", files, "x", 0.15, "cover");
        return new TelmedexThemeDecorations(header, sidebar, terminal);
    }

    /// <summary>
    /// The defaults are applied to every decoration, but only the attributes allowed for that name
    /// can override them. A sidebar therefore always gets repeat "x", fit "cover" and opacity 0.15.
    /// </summary>
    private static TelmedexThemeImage? ParseDecoration(XElement? element, string name, IReadOnlyDictionary<string, byte[]> files, string defaultRepeat, double defaultOpacity, string defaultFit)
    {
        if (element is null) return null;
        // The attributes allowed on each decoration: header takes image and repeat, sidebar takes
        // image only, and terminalBackground takes image, opacity and fit.
        string[] allowed = name == "header" ? ["image", "repeat"] : name == "sidebar" ? ["image"] : ["image", "opacity", "fit"];
        Check(element, name, allowed, []);
        var image = (string?)element.Attribute("image");
        // The image name must pass the same rule as archive entries. "theme.xml" passes this check
        // but later fails ValidateImage as bad_image_format.
        if (string.IsNullOrWhiteSpace(image) || IsUnsafePath(image)) throw Error("unsafe_path");
        var repeat = (string?)element.Attribute("repeat") ?? defaultRepeat;
        if (name == "header" && repeat is not ("x" or "none")) throw Error("bad_value");
        var fit = (string?)element.Attribute("fit") ?? defaultFit;
        if (name == "terminalBackground" && fit is not ("cover" or "contain" or "tile")) throw Error("bad_value");
        var opacity = defaultOpacity;
        if ((string?)element.Attribute("opacity") is { } opacityText)
        {
            if (!double.TryParse(opacityText, NumberStyles.Float, CultureInfo.InvariantCulture, out opacity) || !double.IsFinite(opacity)) throw Error("bad_value");
            // Out-of-range values are clamped, not rejected: "0.5" becomes 0.35 and "0.01" becomes
            // 0.05. "NaN" and "1e400" (which parses as infinity) fail the IsFinite check.
            opacity = Math.Clamp(opacity, 0.05, 0.35);
        }
        // The image must be a file in the same package; names match case-sensitively here.
        if (!files.TryGetValue(image, out var bytes)) throw Error("missing_image");
        ValidateImage(image, bytes);
        return new TelmedexThemeImage(image, repeat, opacity, fit);
    }

    /// <summary>
    /// Checks headers only, never decodes pixels. A file that fails the signature reports
    /// bad_image_format, even if it is also oversized.
    /// </summary>
    private static void ValidateImage(string name, byte[] bytes)
    {
        var extension = Path.GetExtension(name);
        if (extension is not (".png" or ".gif")) throw Error("bad_image_format");
        if (extension == ".png")
        {
            // Checks the start of the PNG signature and the first chunk's type, then reads
            // big-endian width and height at offsets 16 and 20.
            if (bytes.Length < 24 || !Magic(bytes, 0, 137, 80, 78, 71) || !Magic(bytes, 12, 73, 72, 68, 82)) throw Error("bad_image_format");
            if (bytes.Length > MaxImageBytes) throw Error("image_too_large");
            var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
            var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
            if (width == 0 || height == 0) throw Error("bad_image_format");
            if (width > MaxImageSide || height > MaxImageSide) throw Error("image_too_large");
            return;
        }
        // GIF logical screen width and height are little-endian at offsets 6 and 8.
        if (bytes.Length < 13 || !Magic(bytes, 0, (byte)'G', (byte)'I', (byte)'F', (byte)'8')) throw Error("bad_image_format");
        if (bytes.Length > MaxImageBytes) throw Error("image_too_large");
        var logicalWidth = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6, 2));
        var logicalHeight = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(8, 2));
        if (logicalWidth == 0 || logicalHeight == 0) throw Error("bad_image_format");
        if (logicalWidth > MaxImageSide || logicalHeight > MaxImageSide) throw Error("image_too_large");
        var frames = CountGifFrames(bytes, logicalWidth, logicalHeight);
        // Int arithmetic cannot overflow here, because 2048 × 2048 × 300 stays under the int
        // maximum. A 2048×2048 GIF passes with 15 frames (62,914,560) and fails with 16
        // (67,108,864).
        if (frames > MaxGifFrames || logicalWidth * logicalHeight * frames > MaxGifPixels) throw Error("image_too_large");
    }

    /// <summary>
    /// Walks the GIF block stream and returns the number of image descriptors found before the
    /// trailer. Unknown block types, truncated data or a missing trailer throw.
    /// </summary>
    private static int CountGifFrames(byte[] bytes, ushort logicalWidth, ushort logicalHeight)
    {
        var offset = 13;
        var packed = bytes[10];
        // When bit 0x80 is set, a global colour table of 3 × 2^(n+1) bytes follows the 13-byte
        // header; for example, n = 7 skips 768 bytes.
        if ((packed & 0x80) != 0) { offset += 3 * (1 << ((packed & 7) + 1)); if (offset > bytes.Length) throw Error("bad_image_format"); }
        var frames = 0;
        while (offset < bytes.Length)
        {
            var marker = bytes[offset++];
            // The trailer ends the walk; a GIF without any frame is rejected.
            if (marker == 0x3B) return frames > 0 ? frames : throw Error("bad_image_format");
            // An image descriptor holds 9 bytes: left, top, width, height, then a packed byte with
            // its own optional local colour table flag.
            if (marker == 0x2C)
            {
                if (offset + 9 > bytes.Length) throw Error("bad_image_format");
                var left = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));
                var top = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset + 2, 2));
                var width = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset + 4, 2));
                var height = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset + 6, 2));
                if (width == 0 || height == 0) throw Error("bad_image_format");
                if (width > MaxImageSide || height > MaxImageSide) throw Error("image_too_large");
                // The frame must lie inside the logical screen; long arithmetic avoids overflow
                // when left + width is added.
                if ((long)left + width > logicalWidth || (long)top + height > logicalHeight) throw Error("bad_image_format");
                var imagePacked = bytes[offset + 8]; offset += 9;
                if ((imagePacked & 0x80) != 0) { offset += 3 * (1 << ((imagePacked & 7) + 1)); if (offset > bytes.Length) throw Error("bad_image_format"); }
                // One byte, the LZW minimum code size, precedes the frame's data sub-blocks.
                if (offset >= bytes.Length) throw Error("bad_image_format");
                offset++;
                SkipSubBlocks(bytes, ref offset);
                frames++;
            }
            else if (marker == 0x21) { if (offset >= bytes.Length) throw Error("bad_image_format"); offset++; SkipSubBlocks(bytes, ref offset); }
            else throw Error("bad_image_format");
        }
        // Running off the end of the data without a trailer counts as malformed.
        throw Error("bad_image_format");
    }

    /// <summary>
    /// Skips length-prefixed sub-blocks up to a zero terminator. For example, bytes 03 a b c 00
    /// advance the position by 5.
    /// </summary>
    private static void SkipSubBlocks(byte[] bytes, ref int position)
    {
        while (true)
        {
            if (position >= bytes.Length) throw Error("bad_image_format");
            var length = bytes[position++];
            if (length == 0) return;
            if (position + length > bytes.Length) throw Error("bad_image_format");
            position += length;
        }
    }

    /// <summary>
    /// Accepts exactly "#" plus six hex digits in either case; "#fff" is rejected.
    /// </summary>
    private static bool IsColour(string value) => value.Length == 7 && value[0] == '#' && value.Skip(1).All(System.Uri.IsHexDigit);
    /// <summary>
    /// Returns false rather than throwing when the expected bytes would run past the end of the
    /// array.
    /// </summary>
    private static bool Magic(byte[] bytes, int offset, params byte[] expected) => offset >= 0 && offset + expected.Length <= bytes.Length && expected.Select((value, index) => bytes[offset + index] == value).All(value => value);

    public static bool IsThemeId(string value) => ThemeId.IsMatch(value) && !ReservedIds.Contains(value);
    public static bool IsSafeEntryName(string value) => !IsUnsafePath(value);

    /// <summary>
    /// Returns true for anything except "theme.xml" or a matching image name whose stem is not a
    /// reserved device name.
    /// </summary>
    private static bool IsUnsafePath(string value)
    {
        if (value == "theme.xml") return false;
        if (!ImageName.IsMatch(value)) return true;
        // The stem runs to the first dot, so "con.backup.png" is unsafe. "com1.png" is unsafe,
        // while "com10.png" is allowed because its stem has five characters.
        var stem = value[..value.IndexOf('.')];
        return stem.Equals("con", StringComparison.OrdinalIgnoreCase) || stem.Equals("prn", StringComparison.OrdinalIgnoreCase) || stem.Equals("aux", StringComparison.OrdinalIgnoreCase) || stem.Equals("nul", StringComparison.OrdinalIgnoreCase) || ((stem.StartsWith("com", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("lpt", StringComparison.OrdinalIgnoreCase)) && stem.Length == 4 && stem[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// Rejects a wrong element name, any namespaced or unlisted attribute or child, and any
    /// non-whitespace text, including CDATA. Comments are allowed.
    /// </summary>
    private static void Check(XElement element, string expectedName, IReadOnlyCollection<string> attributes, IReadOnlyCollection<string> children)
    {
        if (element.Name.Namespace != XNamespace.None || element.Name.LocalName != expectedName ||
            element.Attributes().Any(a => a.Name.Namespace != XNamespace.None || !attributes.Contains(a.Name.LocalName)) ||
            element.Elements().Any(e => e.Name.Namespace != XNamespace.None || !children.Contains(e.Name.LocalName)) ||
            element.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw Error("unknown_attribute");
    }
    private static TelmedexThemeException Error(string key, Exception? inner = null) => inner is null ? new TelmedexThemeException(key) : new TelmedexThemeException(key, inner);
}

/// <summary>Installs, lists, loads and deletes theme packages under a root directory, with in-memory caches.</summary>
public sealed class TelmedexThemeStore
{
    private readonly string root;
    /// <summary>
    /// Without an explicit root, themes live under LocalApplicationData/TalveLia/themes, falling
    /// back to the temp folder when that path is empty.
    /// </summary>
    public TelmedexThemeStore(string? root = null) => this.root = root ?? Path.Combine(string.IsNullOrWhiteSpace(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) ? Path.GetTempPath() : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalveLia", "themes");
    public string Root => root;

    public TelmedexThemePackage Install(string packagePath) => Install(TelmedexThemePackageReader.ReadFile(packagePath));
    /// <summary>
    /// Accepts packages from any source, so the id and entry names are checked again before
    /// anything is written.
    /// </summary>
    public TelmedexThemePackage Install(TelmedexThemePackage package)
    {
        var id = package.Definition.Id;
        if (!TelmedexThemePackageReader.IsThemeId(id)) throw new TelmedexThemeException("bad_id");
        if (string.Equals(id, "snowfall", StringComparison.Ordinal)) throw new TelmedexThemeException("reserved_id");
        Directory.CreateDirectory(root);
        // Staging and backup folders start with a dot and carry a fresh GUID, so List skips them
        // and parallel installs of one id never collide.
        var temporary = Path.Combine(root, $".{id}.{Guid.NewGuid():N}.tmp");
        var destination = Path.Combine(root, id);
        var backup = Path.Combine(root, $".{id}.{Guid.NewGuid():N}.old");
        try
        {
            Directory.CreateDirectory(temporary);
            foreach (var file in package.Files)
            {
                if (!TelmedexThemePackageReader.IsSafeEntryName(file.Key)) throw new TelmedexThemeException("unsafe_path");
                File.WriteAllBytes(Path.Combine(temporary, file.Key), file.Value);
            }
            // The old folder is moved aside instead of deleted, so it can be restored if the swap
            // fails.
            if (Directory.Exists(destination)) Directory.Move(destination, backup);
            // On failure, any partial destination is removed and the backup is moved back before
            // the exception is rethrown.
            try { Directory.Move(temporary, destination); }
            catch { if (Directory.Exists(destination)) Directory.Delete(destination, true); if (Directory.Exists(backup)) Directory.Move(backup, destination); throw; }
            // The cached package is replaced directly, and the list cache is cleared so the next
            // List rescans.
            lock (cacheLock) { packageCache[id] = package; definitionCache = null; }
            // The backup is removed on a best-effort basis; a leftover ".old" folder is ignored by
            // List.
            try { if (Directory.Exists(backup)) Directory.Delete(backup, true); } catch { }
            return package;
        }
        finally { try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); } catch { } }
    }

    private readonly object cacheLock = new();
    /// <summary>
    /// Null means stale or never filled; List refills it.
    /// </summary>
    private IReadOnlyList<TelmedexThemeDefinition>? definitionCache;
    /// <summary>
    /// Caches misses as null entries, so TryLoad keeps returning null for that id until Install or
    /// Delete changes it.
    /// </summary>
    private readonly Dictionary<string, TelmedexThemePackage?> packageCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Scans every valid-looking subfolder and returns the definitions sorted by display name in
    /// the current culture.
    /// </summary>
    public IReadOnlyList<TelmedexThemeDefinition> List()
    {
        if (!Directory.Exists(root))
        {
            lock (cacheLock) definitionCache = [];
            return [];
        }
        // The scan runs outside the lock, so two callers on a cold cache may each scan; each one
        // stores its own result.
        lock (cacheLock) if (definitionCache is not null) return definitionCache;
        var list = new List<TelmedexThemeDefinition>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var id = Path.GetFileName(directory);
            // Dot-prefixed staging folders, "snowfall" and names failing the id rules are skipped
            // without being read.
            if (string.IsNullOrEmpty(id) || id[0] == '.' || string.Equals(id, "snowfall", StringComparison.Ordinal) || !TelmedexThemePackageReader.IsThemeId(id)) continue;
            try
            {
                var definition = TelmedexThemePackageReader.ReadDirectory(directory).Definition;
                // A folder is listed only when the id inside theme.xml matches the folder name.
                // Any exception drops just that folder.
                if (string.Equals(definition.Id, id, StringComparison.Ordinal)) list.Add(definition);
            }
            catch (TelmedexThemeException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (Exception) { }
        }
        var values = list.OrderBy(theme => theme.Name, StringComparer.CurrentCulture).ToArray();
        lock (cacheLock) definitionCache = values;
        return values;
    }

    /// <summary>Non-filesystem cache probe for startup paint (returns false on cold cache).</summary>
    public bool TryGetCachedList(out IReadOnlyList<TelmedexThemeDefinition> themes)
    {
        lock (cacheLock)
        {
            if (definitionCache is not null)
            {
                themes = definitionCache;
                return true;
            }
        }
        themes = [];
        return false;
    }

    /// <summary>Listing off the UI thread (scans the theme library on a cold cache).</summary>
    public Task<IReadOnlyList<TelmedexThemeDefinition>> ListAsync() =>
        Task.Run(() => List());

    /// <summary>
    /// Returns the cached entry, including a cached null, before touching the disk. Any read or
    /// validation failure yields null.
    /// </summary>
    public TelmedexThemePackage? TryLoad(string id)
    {
        if (!TelmedexThemePackageReader.IsThemeId(id) || string.Equals(id, "snowfall", StringComparison.Ordinal)) return null;
        lock (cacheLock) if (packageCache.TryGetValue(id, out var cached)) return cached;
        TelmedexThemePackage? loaded = null;
        try
        {
            var directory = Path.Combine(root, id);
            loaded = Directory.Exists(directory) && string.Equals(Path.GetFileName(directory), id, StringComparison.Ordinal) ? TelmedexThemePackageReader.ReadDirectory(directory) : null;
        }
        catch (Exception) { }
        // The result is stored even when it is null, so a missing or broken theme is not re-read
        // on later calls.
        lock (cacheLock) packageCache[id] = loaded;
        return loaded;
    }

    /// <summary>
    /// Invalid or reserved ids are ignored silently. The folder is removed recursively before both
    /// caches are updated.
    /// </summary>
    public void Delete(string id)
    {
        if (!TelmedexThemePackageReader.IsThemeId(id) || string.Equals(id, "snowfall", StringComparison.Ordinal)) return;
        var directory = Path.Combine(root, id);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        lock (cacheLock) { packageCache.Remove(id); definitionCache = null; }
    }
}
