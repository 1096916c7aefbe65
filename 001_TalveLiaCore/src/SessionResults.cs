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
    bool Truncated);
