using Microsoft.Web.WebView2.Core;
using TalveLia.Core;

namespace TalveLia.Desktop;

internal sealed partial class GoView
{
    /// <summary>
    /// Page actions: "camera" (payload is a base64 JPEG), "files" (the message carries the files)
    /// and "cancel". The page hears goUpload {id, state: uploading|done|error, progress, paths,
    /// text}; a cancel it asked for gets no answer.
    /// </summary>
    private async Task HandleGoUploadAsync(Guid id, string action, string payload, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (action == "cancel") { if (goUploads.Remove(id, out var running)) running.Cancel(); return; }
        if (action is not ("camera" or "files") || goUploads.ContainsKey(id)) return;
        using var upload = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        goUploads[id] = upload;
        try
        {
            // The files are read before the first await, while the message is still current.
            IReadOnlyList<Attachment> files = action == "camera" ? [CameraAttachment(payload)]
                : Attachment.FromFiles((args.AdditionalObjects ?? Enumerable.Empty<object>()).OfType<CoreWebView2File>().Select(file => file.Path));
            GoUploadEvent(new { id, state = "uploading", progress = 0.0 });
            var progress = new Progress<double>(value => { if (!upload.IsCancellationRequested) GoUploadEvent(new { id, state = "uploading", progress = value }); });
            var paths = await AttachmentUpload.UploadAllAsync(api, files, progress, upload.Token);
            if (!upload.IsCancellationRequested) GoUploadEvent(new { id, state = "done", paths });
        }
        catch (OperationCanceledException) when (upload.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (!upload.IsCancellationRequested)
                GoUploadEvent(new { id, state = "error", text = exception is ArgumentException or ApiException ? exception.Message : "Не удалось загрузить файл. Проверьте подключение." });
        }
        // A cancel removes the entry itself, so only this upload's own entry is cleared here.
        finally { if (goUploads.TryGetValue(id, out var current) && ReferenceEquals(current, upload)) goUploads.Remove(id); }
    }
}
