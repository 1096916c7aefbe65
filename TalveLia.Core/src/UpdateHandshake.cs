/*
 * Turns what is observed while waiting on the installer helper into a decision to close, report an
 * error or keep waiting, and builds the matching Russian messages. Exit reasons include a short
 * single-line excerpt of the helper's output. OemEncoding supplies the encoding for reading that
 * output, registering the code-page provider once first.
 */
namespace TalveLia.Core;

using System.Text;

public static class UpdateHandshake
{
    public static UpdateHandshakeDecision Decide(bool markerExists, bool helperExited,
        int? exitCode, TimeSpan elapsed, TimeSpan timeout)
    {
        // A marker wins even if the helper has already exited, and exit is reported before
        // timeout; elapsed equal to timeout already counts as expired.
        if (markerExists) return new(UpdateHandshakeAction.Close);
        if (helperExited) return new(UpdateHandshakeAction.Error, BuildExitReason(exitCode, null));
        if (elapsed >= timeout) return new(UpdateHandshakeAction.Error, BuildTimeoutReason(timeout));
        return new(UpdateHandshakeAction.Wait);
    }

    public static string BuildExitReason(int? exitCode, string? stderr, string? stdout = null)
    {
        var code = exitCode is { } c ? $"код {c}" : "без кода";
        // stderr is preferred; stdout is used only when stderr is null, empty or whitespace.
        var detail = Snippet(stderr) ?? Snippet(stdout);
        return detail is null
            ? $"Установщик завершился ({code})."
            : $"Установщик завершился ({code}): {detail}";
    }

    public static string BuildTimeoutReason(TimeSpan timeout) =>
        $"Не удалось подтвердить запуск установщика за {timeout.TotalSeconds:0} с; возможно, политика безопасности запрещает запуск сценариев PowerShell.";

    private static string? Snippet(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Control characters become spaces and runs of whitespace collapse to one space, so
        // multi-line output fits on a single line.
        var oneLine = string.Join(' ', new string(Array.ConvertAll(value.ToCharArray(),
            c => char.IsControl(c) ? ' ' : c)).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).Trim();
        const int maxLength = 200;
        // Keeps the tail of long output: a 250-character line becomes … followed by its last 199
        // characters, 200 in total.
        return oneLine.Length <= maxLength
            ? oneLine
            : "…" + oneLine[^(maxLength - 1)..];
    }

    /// <summary>The console's OEM code page, in which the helper's PowerShell writes its output.</summary>
    public static System.Text.Encoding OemEncoding()
    {
        EnsureCodePages();
        return System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
    }

#pragma warning disable CA1416
    /// <summary>
    /// Lazy performs the provider registration once, even with concurrent callers.
    /// </summary>
    private static void EnsureCodePages() => _ = CodePagesRegistered.Value;
    private static bool RegisterCodePages()
    {
        System.Text.Encoding.RegisterProvider(
            System.Text.CodePagesEncodingProvider.Instance);
#pragma warning restore CA1416
        return true;
    }

    private static readonly Lazy<bool> CodePagesRegistered = new(RegisterCodePages);

}
