/*
 * Uploads PNG bytes and recovers uploads whose final completion step went unconfirmed. An
 * UploadCompletionUnknownException carries the upload id, hash and size, and RecoverAsync later
 * uses these to ask the API only to complete again, accepting the returned path only when the
 * reported file matches.
 */
namespace TalveLia.Core;

public sealed record CompletionRecovery(string UploadId, string Sha256, long Size);

public sealed class UploadCompletionUnknownException(CompletionRecovery recovery)
    : Exception("Файл мог сохраниться. Требуется восстановление пути.")
{
    public CompletionRecovery Recovery { get; } = recovery;
}

public sealed partial class ImageUpload(ApiClient api)
{
    public Task<string> UploadAsync(byte[] png, IProgress<double> progress, CancellationToken ct)
    { PngImage.Validate(png); return UploadFileAsync(png, "clipboard.png", "image/png", progress, ct); }
    /// <summary>Retries only a previously unconfirmed completion, never prior upload bytes or chunks.</summary>
    public async Task<string> RecoverAsync(CompletionRecovery recovery, CancellationToken ct)
    {
        ServerProfile.Segment(recovery.UploadId);
        // The hash must be exactly 64 hex digits, the length of a SHA-256 digest in hex. A null
        // hash also fails, since null?.Length is not 64.
        if (recovery.Sha256?.Length != 64 || !recovery.Sha256.All(char.IsAsciiHexDigit)
            || recovery.Size is < 1 or > MaxUploadBytes) throw new InvalidDataException("Недопустимые сведения для восстановления.");
        UploadCompleted done = await Retry(() => api.CompleteAsync(recovery.UploadId, recovery.Sha256, ct), ct);
        ApiClient.ValidatePath(done.Path);
        // Hex case may differ between the stored and returned hashes, but the size must match
        // exactly.
        if (done.Size != recovery.Size || !string.Equals(recovery.Sha256, done.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Не совпадает размер или контрольная сумма файла.");
        return done.Path;
    }
}
