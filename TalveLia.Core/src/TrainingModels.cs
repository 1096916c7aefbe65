/*
 * JSON shapes for training examples and datasets. Multi-word fields map to snake_case names, and
 * created_at is read through a custom timestamp converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLia.Core;

public sealed record TrainingExample(
    string Id,
    [property: JsonPropertyName("task_key")] string? TaskKey = null,
    string? Cli = null,
    [property: JsonPropertyName("session_id")] string? SessionId = null,
    [property: JsonPropertyName("test_command")] string? TestCommand = null,
    [property: JsonPropertyName("created_at")]
    [property: JsonConverter(typeof(TrainingTimestampConverter))]
    DateTimeOffset? CreatedAt = null);

public sealed record TrainingDataset(
    string Id,
    string Name,
    [property: JsonPropertyName("examples_count")] int ExamplesCount);
