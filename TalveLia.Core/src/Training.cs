using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLia.Core;

/// <summary>One training job from training/service.py <c>GET /jobs</c>. Status is lowercase
/// (<c>queued</c>, <c>running</c>, <c>succeeded</c>, <c>failed</c>, <c>cancelled</c>).</summary>
public sealed record TrainingJob(
    string Id,
    string Status,
    string? Model = null,
    // The service (time.time()) and the adapter-store API (Node Date.now()) emit fractional
    // Unix SECONDS, not ISO strings. Normalised where it is TAKEN (here).
    [property: JsonPropertyName("created_at")]
    [property: JsonConverter(typeof(TrainingTimestampConverter))] DateTimeOffset? CreatedAt = null,
    string? Error = null,
    JsonElement Result = default);

/// <summary>One model version (adapter) from training/service.py <c>GET /models</c>. Status is
/// uppercase (<c>READY</c> | <c>RUNNING</c> | <c>TRAINING</c> | <c>FAILED</c>).</summary>
public sealed record TrainingModel(string Id, string Tag, string Status);

/// <summary>One Gym experiment run from training/service.py <c>GET /runs</c> (the persisted
/// compare/rank history). <c>ElapsedSeconds</c> is the wall-clock duration of the run;
/// <c>TestExit</c> is the held-out pytest's exit code (0 = pass).</summary>
public sealed record TrainingRun(
    string Id,
    string Model,
    [property: JsonPropertyName("elapsed_seconds")] double? ElapsedSeconds,
    [property: JsonPropertyName("test_exit")] int? TestExit,
    [property: JsonPropertyName("task_id")] string? TaskId = null,
    string? Variant = null);

/// <summary>Whether the local laptop tier can actually train: CPU-only, no transformers/trl,
/// or a sub-minimum weights copy each surface another line in <see cref="Issues"/> instead of a
/// traceback's last line.</summary>
public sealed record TrainingPreflight(bool Ready, string[] Issues);

/// <summary>Everything the Training surface renders in one poll cycle, so the per-endpoint
/// round trips (and their error strings) don't multiply across view cases.
/// <c>Examples</c> is the newest captured training examples, present only when the poll asked
/// the example log too — null means "not fetched" rather than a misleading zero.</summary>
public sealed record TrainingDashboard(
    TrainingDataset[] Datasets,
    TrainingJob[] Jobs,
    TrainingModel[] Models,
    TrainingRun[] Runs,
    TrainingPreflight Preflight,
    TrainingExample[]? Examples = null);

/// <summary>Accepts the timestamp shapes the services emit: fractional Unix seconds,
/// an ISO-8601 string, or absent/undecodable → null. Anything uncomputable becomes null,
/// never a thrown decode failure that empties the whole jobs list.</summary>
public sealed class TrainingTimestampConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A non-finite double must never reach AddSeconds.
        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetDouble(out var seconds) && double.IsFinite(seconds))
        {
            try
            {
                // Fractional seconds are kept: 90.5 is 1 min 30.5 s past the epoch, at offset
                // zero.
                return DateTimeOffset.UnixEpoch.AddSeconds(seconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;   // out-of-range epoch (a corrupt index value) → unknown, not fatal
            }
        }
        // AssumeUniversal reads a string without an offset as UTC rather than local time, and the
        // invariant culture keeps parsing the same whatever the user's locale.
        if (reader.TokenType == JsonTokenType.String
            && DateTimeOffset.TryParse(reader.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
        {
            return when;
        }
        // A converter must consume its whole token. For an object or array this moves the reader
        // to its end so the rest of the job still decodes. Null, booleans and unparseable strings
        // also end up here as null.
        reader.Skip();
        return null;
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        // Always writes ISO-8601 text, never seconds, so a value written here comes back through
        // the string branch of Read.
        if (value is { } when) writer.WriteStringValue(when);
        else writer.WriteNullValue();
    }
}

/// <summary>What the shell does about an update handshake: the chosen
/// <see cref="UpdateHandshakeAction"/> and an optional reason.</summary>
public sealed record UpdateHandshakeDecision(UpdateHandshakeAction Action, string? Reason = null);
