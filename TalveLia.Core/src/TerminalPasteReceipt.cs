/*
 * Tracks one chunked paste. It records whether each chunk was accepted, then finalises once
 * through Complete, which must match both the request id and the generation.
 */
namespace TalveLia.Core;

public sealed class TerminalPasteReceipt(string requestId, long generation, bool submit)
{
    public string RequestId { get; } = requestId;
    public long Generation { get; } = generation;
    public bool Accepted { get; private set; }

    private bool submitOnComplete = submit, failed, completed;
    private int chunks;

    public void RecordInput(bool accepted)
    {
        if (completed) return;
        chunks++;
        failed |= !accepted;
    }

    public bool Complete(string requestId, long generation)
    {
        if (completed || requestId != RequestId || generation != Generation) return false;
        completed = true;
        // Accepted only if every chunk was accepted and at least one chunk was recorded.
        Accepted = !failed && chunks > 0;
        return submitOnComplete && Accepted;
    }
}
