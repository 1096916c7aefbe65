/*
 * Types for dictation and voice input. These are a transcript shape read from JSON, a draft text
 * tied to the server and session it was recorded for, the press-versus-hold rule for push-to-talk,
 * and the known provider ids.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLia.Core;

public sealed record VoiceTranscript(string Text, [property: JsonPropertyName("no_speech")] bool NoSpeech);

public sealed class VoiceDraft
{
    public static readonly string[] Presets = ["default", "core", "dev", "1c", "infra", "restaurants"];
    /// <summary>
    /// The text is cleaned at construction, so Text is always single-spaced and trimmed.
    /// </summary>
    public VoiceDraft(string server, SessionContext session, string text)
    { Server = server; Session = session; Text = Clean(text); }
    public string Server { get; }
    public SessionContext Session { get; }
    public string Text { get; }
    /// <summary>
    /// Text over 65536 characters throws. Otherwise every control or whitespace character becomes a
    /// space and runs collapse, so "a\n\t b " becomes "a b".
    /// </summary>
    public static string Clean(string text)
    {
        if (text.Length > 65536) throw new ArgumentException("Текст диктовки превышает 65536 символов.");
        var clean = new string(text.Select(c => char.IsControl(c) || char.IsWhiteSpace(c) ? ' ' : c).ToArray());
        return string.Join(" ", clean.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    /// <summary>
    /// Insertion needs the same server string (ordinal), the same session as now, and the tracker
    /// still allowing delivery to that session.
    /// </summary>
    public bool CanInsert(string server, SessionContext current, SessionTracker tracker)
        => Server == server && Session == current && tracker.CanDeliver(Session);
    public static void ValidatePreset(string preset)
    {
        // This is an exact, case-sensitive match against Presets.
        if (!Presets.Contains(preset)) throw new ArgumentException("Выберите словарь распознавания из списка.");
    }
}

/// <summary>Выбор UI между нажатием-стартом и отпусканием на PTT без ОС-таймера.</summary>
public static class VoicePressBehavior
{
    public static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// A release always stops when recording was already running at press. Otherwise 299 ms gives
    /// None and 300 ms stops and recognizes.
    /// </summary>
    public static VoicePressAction DecideRelease(bool recordingWasRunningAtPress, TimeSpan duration)
        => recordingWasRunningAtPress || duration >= HoldThreshold
            ? VoicePressAction.StopAndRecognize
            : VoicePressAction.None;
}

/// <summary>Идентификаторы провайдеров голосового ввода из серверного контракта настроек.</summary>
public static class VoiceProviderIds
{
    public const string TelmedexGate = "aplogate";
    public const string CloudRu = "cloudru";
    public const string WhisperCustom = "whisper_custom";
    public const string TelmedexVoice = "aplovoice";
    public static readonly string[] All = [TelmedexGate, CloudRu, WhisperCustom, TelmedexVoice];

    /// <summary>
    /// This is an ordinal, case-sensitive comparison, so "CloudRu" is unknown here.
    /// NormalizeServerProvider lowercases first.
    /// </summary>
    public static bool IsKnown(string id) => id == TelmedexGate || id == CloudRu || id == WhisperCustom || id == TelmedexVoice;
}
