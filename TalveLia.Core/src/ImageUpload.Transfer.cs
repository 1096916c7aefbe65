using System.Net.Http;
using System.Security.Cryptography;

namespace TalveLia.Core;

public sealed partial class ImageUpload
{
    private const int MaxUploadBytes = 25 * 1024 * 1024;

    /// <summary>Create, send the chunks in order, then complete; returns the server path.</summary>
    public async Task<string> UploadFileAsync(byte[] data, string name, string mime, IProgress<double>? progress, CancellationToken ct)
    {
        if (data.Length is < 1 or > MaxUploadBytes) throw new ArgumentException($"Файл «{name}» пустой или больше 25 МиБ.");
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(data));
        var created = await Retry(() => api.CreateUploadAsync(name, mime, data.Length, ct), ct);
        if (created.ChunkSize < 1 || data.Length > created.MaxSize) throw new InvalidDataException("Сервер не принимает файл такого размера.");
        var chunks = (data.Length + created.ChunkSize - 1) / created.ChunkSize;
        for (var index = 0; index < chunks;)
        {
            var offset = index * created.ChunkSize;
            var chunk = data.AsMemory(offset, Math.Min(created.ChunkSize, data.Length - offset));
            try { index = (await Retry(() => api.UploadChunkAsync(created.UploadId, index, chunk, ct), ct)).NextIndex; }
            // A 409 names the chunk the server expects next, so a gap or a repeat resumes there.
            catch (ApiException ex) when (ex.Status == 409 && ex.NextIndex is { } next && next >= 0 && next <= chunks) { index = next; }
            progress?.Report(Math.Min(1.0, (double)index / chunks));
        }
        // Completing is exactly what a recovery does: complete, then check the path, size and sum.
        var recovery = new CompletionRecovery(created.UploadId, sha256, data.Length);
        try { return await RecoverAsync(recovery, ct); }
        // Past the last chunk the server may have stored the file without the answer reaching us.
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException)
        { throw new UploadCompletionUnknownException(recovery); }
    }

    /// <summary>Repeats a call on transient failures (network, 408, 429, 5xx) with a short backoff.</summary>
    private static async Task<T> Retry<T>(Func<Task<T>> call, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return await call(); }
            catch (Exception ex) when (attempt < 3 && !ct.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException
                or ApiException { Status: 408 or 429 or >= 500 })
            { await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct); }
        }
    }
}
