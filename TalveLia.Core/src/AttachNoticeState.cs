/*
 * Tracks the one visible attach notice plus a version that every change increments; a caller keeps
 * the version returned by Show and later passes it to ShouldAutoHide.
 */
namespace TalveLia.Core;

public sealed class AttachNoticeState
{
    private AttachNotice? current;
    private long version;

    public AttachNotice? Current => current;
    public long Version => version;

    public (AttachNotice Notice, long Version) Show(AttachNotice notice)
    {
        current = notice;
        return (notice, ++version);
    }

    public void Dismiss()
    {
        current = null;
        version++;
    }

    public void StartNext()
    {
        // Only an error notice is cleared when the next attach starts; success and progress
        // notices stay.
        if (current?.Kind != AttachNoticeKind.Error) return;
        current = null;
        version++;
    }

    public bool ShouldAutoHide(long token, TimeSpan elapsed)
        => current?.Kind == AttachNoticeKind.Success
            && token == version
            && current.AutoHide is { } delay
            && elapsed >= delay;
}
