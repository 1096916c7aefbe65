/*
 * Uploads a pasted image and types its server path into a terminal session, and reports the
 * outcome as a PasteResult. The busy flag serialises pastes across threads. The session tracker
 * decides after the upload whether the path may still be delivered.
 */
namespace TalveLia.Core;

public sealed record PasteResult(
    PasteStatus Status, string? Path, SessionContext? Session, string Message);

public sealed class PasteWorkflow
{
    private readonly ApiClient api;
    private readonly SessionTracker tracker;
    /// <summary>
    /// 0 when idle and 1 while a paste runs. It is changed only by Interlocked.Exchange and
    /// Volatile.Write.
    /// </summary>
    private int busy;

    public PasteWorkflow(ApiClient api, SessionTracker tracker)
    {
        this.api = api;
        this.tracker = tracker;
    }

    /// <summary>Uploads the PNG, then inserts its server path into the session, without Enter.</summary>
    public async Task<PasteResult> PasteImageAsync(byte[] png, SessionContext session, IProgress<double> progress, CancellationToken ct)
    {
        // One paste at a time: a second one while the first uploads is refused, not queued.
        if (Interlocked.Exchange(ref busy, 1) == 1) return new(PasteStatus.Rejected, null, session, "Предыдущая вставка ещё выполняется.");
        try
        {
            var path = await new ImageUpload(api).UploadAsync(png, progress, ct);
            // This check runs after the upload. If the session can no longer receive the path, the
            // uploaded file is kept but nothing is inserted.
            if (!tracker.CanDeliver(session))
                return new(PasteStatus.SavedOnly, path, session, "Файл сохранён на сервере, но сессия сменилась: путь не вставлен.");
            // A network error, or a cancellation not caused by ct, becomes Unknown, because the
            // file exists but insertion is unconfirmed. Caller cancellation and other exceptions
            // propagate, and the finally block still clears busy.
            try { await api.InsertPathsAsync(session, [path], ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException)
            { return new(PasteStatus.Unknown, path, session, "Файл сохранён на сервере; вставка пути не подтверждена."); }
            return new(PasteStatus.Inserted, path, session, "Путь к изображению вставлен. Enter отправляется вручную.");
        }
        finally { Volatile.Write(ref busy, 0); }
    }
}
