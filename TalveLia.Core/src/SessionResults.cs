using System.Text.Json.Serialization;

namespace TalveLia.Core;

public sealed record SessionResultItem(string Id, string Name, string Kind);

/// <summary>
/// Only session_id and next_offset have fixed JSON names; other properties follow the serializer
/// options.
/// </summary>
public sealed record SessionResults(
    string Cli,
    [property: JsonPropertyName("session_id")] string SessionId,
    SessionResultItem[] Items,
    bool Truncated);

public sealed record SessionResultPage(
    string Id,
    long Offset,
    [property: JsonPropertyName("next_offset")] long? NextOffset,
    string Content,
    bool Truncated,
    SessionResultPageEncoding Encoding = SessionResultPageEncoding.Text)
{
    /// <summary>The preview text; for an undecodable page it is whatever the server could show.</summary>
    public string Text => Content;
}

/// <summary>How the server decoded the page: plain text, or a format the preview cannot show.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SessionResultPageEncoding>))]
public enum SessionResultPageEncoding
{
    [JsonStringEnumMemberName("text")] Text,
    [JsonStringEnumMemberName("binary")] Binary,
    [JsonStringEnumMemberName("invalid_utf16")] InvalidUtf16,
}
