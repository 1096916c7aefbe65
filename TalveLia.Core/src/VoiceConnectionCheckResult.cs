namespace TalveLia.Core;

/// <summary>Strict user-visible result for one captured preferences write.</summary>
public sealed record VoiceConnectionCheckResult(
    bool Ok,
    string Message,
    string? Detail = null,
    bool UnsupportedSeparateTest = false,
    int? LatencyMs = null);
