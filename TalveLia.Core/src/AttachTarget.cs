/*
 * Decides where dropped files go and builds the user-facing notice text. Decide maps a captured
 * target against the live session state to one of three outcomes, and AttachFeedback formats
 * names, sizes and queue length.
 */
namespace TalveLia.Core;

public sealed record AttachTarget(SessionContext Session, long Epoch)
{
    public static AttachTargetDecision Decide(AttachTarget? target,
        SessionContext? current,
        long epoch,
        bool sameClient,
        bool canDeliver)
    {
        // With no captured target there is nothing to insert into, so a new session is offered.
        if (target is null) return AttachTargetDecision.OfferNewSession;
        // Insert needs all four: same client, unchanged epoch, target session equal to the current
        // one, and delivery possible; any mismatch refuses.
        return sameClient && target.Epoch == epoch && target.Session == current && canDeliver
            ? AttachTargetDecision.Insert
            : AttachTargetDecision.Refuse;
    }
}

public sealed record AttachNotice(AttachNoticeKind Kind, string Text)
{
    /// <summary>
    /// Only success notices get an auto-hide delay; others stay until replaced or dismissed.
    /// </summary>
    public TimeSpan? AutoHide => Kind == AttachNoticeKind.Success ? TimeSpan.FromSeconds(6) : null;
}

public static class AttachFeedback
{
    public static AttachNotice Success(IReadOnlyList<string> names) => names.Count == 1
        ? new AttachNotice(AttachNoticeKind.Success, $"Файл {names[0]} загружен, путь вставлен в черновик")
        : new AttachNotice(AttachNoticeKind.Success, $"Файлов: {names.Count} загружено, пути вставлены в черновик");

    public static AttachNotice Failure(string text) => new(AttachNoticeKind.Error, text);

    public static AttachNotice Progress(IReadOnlyList<string> names, long totalBytes)
    {
        var what = names.Count == 1 ? names[0] : $"{names.Count} файлов";
        // Example: 1536 bytes gives 1.5; invariant culture keeps the dot separator.
        var kib = (totalBytes / 1024.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        return new AttachNotice(AttachNoticeKind.Progress, $"Загрузка {what} · {kib} КиБ…");
    }

    public static string QueueText(int n) => $"В очереди: {n}";

    public static string CombineWithQueue(string noticeText, int n)
        => n <= 0 ? noticeText : noticeText + " · " + QueueText(n);

    public static string QueueCleared(int n)
        => $"Очередь вложений очищена ({n}): подключение изменилось. Перетащите файлы снова.";
}
