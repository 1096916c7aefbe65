/*
 * Plain records carry session listings and upload responses, mapped from snake_case JSON names
 * through System.Text.Json attributes. Session records offer case-insensitive search and a
 * one-line display label. A lenient converter turns bad start dates into null rather than failing
 * the whole session. A small loader looks for one bundled theme package on disk and gives null on
 * any problem.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text;
using System.Threading.Channels;

namespace TalveLia.Core;

public sealed record SessionInfo(string Cli, [property: JsonPropertyName("session_id")] string SessionId, [property: JsonPropertyName("short_id")] string ShortId, string Title, bool Alive)
{
    /// <summary>
    /// The converter lets a missing, malformed or non-string start time become null instead of
    /// throwing.
    /// </summary>
    [JsonPropertyName("started_at"), JsonConverter(typeof(TolerantNullableDateTimeOffsetConverter))] public DateTimeOffset? StartedAt { get; init; }
    public string? Cwd { get; init; }
    public string? Preview { get; init; }
    /// <summary>
    /// Kept as raw JSON; when the property is absent this is a default JsonElement whose ValueKind
    /// is Undefined.
    /// </summary>
    public JsonElement Fleet { get; init; }
    public bool Hidden { get; init; }
    public bool Standby { get; init; }
    public string? Window { get; init; }
    public bool Owned { get; init; }
    /// <summary>
    /// The query is trimmed first, so a blank query never matches; for example " src " matches a
    /// Cwd of "C:\Src\app".
    /// </summary>
    public bool MatchesCwd(string query) { query = query.Trim(); return query.Length > 0 && !string.IsNullOrWhiteSpace(Cwd) && Cwd.Contains(query, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// A blank query matches every session. A null Title is treated as empty, and the cwd test runs
    /// last.
    /// </summary>
    public bool Matches(string query) { query = query.Trim(); return query.Length == 0 || SessionId.Contains(query, StringComparison.OrdinalIgnoreCase) || Cli.Contains(query, StringComparison.OrdinalIgnoreCase) || (Title ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) || MatchesCwd(query); }
    /// <summary>
    /// Without a ShortId, up to the first 8 characters of SessionId are shown, so "abc" stays
    /// "abc". A null Title uses a fixed fallback text.
    /// </summary>
    public string Label => $"{Cli} · {ShortId ?? SessionId[..Math.Min(SessionId.Length, 8)]} · {Title ?? "Без названия"} · {(Alive ? "работает" : "история")}";
}
/// <summary>
/// Reads a null token as null and parses strings with the invariant culture, allowing surrounding
/// whitespace. Any other token or unparseable string is skipped and read as null. Writes use the
/// round-trip "O" format.
/// </summary>
public sealed class TolerantNullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset?> { public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) { if (reader.TokenType==JsonTokenType.Null) return null; if (reader.TokenType==JsonTokenType.String && DateTimeOffset.TryParse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var value)) return value; reader.Skip(); return null; } public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options) { if (value.HasValue) writer.WriteStringValue(value.Value.ToString("O", CultureInfo.InvariantCulture)); else writer.WriteNullValue(); } }
public sealed record SessionPage(int Total, SessionInfo[] Sessions);
public sealed record UploadCreated([property: JsonPropertyName("upload_id")] string UploadId, [property: JsonPropertyName("chunk_size")] int ChunkSize, [property: JsonPropertyName("max_size")] int MaxSize);
public sealed record ChunkReceipt(long Received, [property: JsonPropertyName("next_index")] int NextIndex);
public sealed record UploadCompleted(string Path, string Name, long Size, string Sha256);
public static class TelmedexThemeBundle {
    public const string SnowfallId = "snowfall";
    const string SnowfallFileName = "valid-snowfall.aplotheme";

    /// <summary>
    /// Returns null when the fixture file is missing, when its definition id is not "snowfall", or
    /// when reading throws.
    /// </summary>
    public static TelmedexThemePackage? TryLoadSnowfall(string? baseDirectory = null) {
        try {
            var root = baseDirectory ?? AppContext.BaseDirectory;
            var path = Path.Combine(root, "aplotheme-fixtures", SnowfallFileName);
            if (!File.Exists(path))
                return null;
            var package = TelmedexThemePackageReader.ReadFile(path);
            return package.Definition.Id == SnowfallId ? package : null;
        }
        catch (Exception) {
            return null;
        }
    }
}
public sealed class TelmedexThemeException : Exception {
    /// <summary>
    /// The key doubles as the exception message.
    /// </summary>
    public TelmedexThemeException(string key) : base(key) { Key = key; }
    public TelmedexThemeException(string key, Exception? inner) : base(key, inner) { Key = key; }
    public string Key { get; }
}
public sealed record TelmedexThemeImage(string Image, string Repeat = "x", double Opacity = 0.15, string Fit = "cover");
