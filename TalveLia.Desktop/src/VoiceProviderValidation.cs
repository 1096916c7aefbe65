using System.Globalization;

namespace TalveLia.Desktop;

/// <summary>Проверка полей голосового провайдера, введённых в форме.</summary>
public static class VoiceProviderValidation
{
    /// <summary>
    /// An empty field keeps the timeout passed in (the provider default); otherwise the text must
    /// be a positive whole number of seconds, read with the invariant culture.
    /// </summary>
    public static bool TryParseTimeout(string text, ref int? timeout, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
        {
            timeout = seconds;
            return true;
        }
        error = "Укажите таймаут целым числом секунд больше нуля.";
        return false;
    }
}
