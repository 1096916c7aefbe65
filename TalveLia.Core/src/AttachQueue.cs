/*
 * Bounded FIFO of pending attach batches: TryEnqueue refuses once Count reaches Capacity instead
 * of growing, and Clear reports how many batches it dropped.
 */
namespace TalveLia.Core;

public sealed class AttachQueue<T>(int capacity = 5)
{
    private readonly Queue<T> items = new();
    /// <summary>
    /// A capacity below 1 throws when the instance is constructed.
    /// </summary>
    public int Capacity { get; } = capacity < 1 ? throw new ArgumentOutOfRangeException(nameof(capacity)) : capacity;
    public int Count => items.Count;

    public bool TryEnqueue(T batch)
    {
        if (items.Count >= Capacity) return false;
        items.Enqueue(batch);
        return true;
    }

    public bool TryDequeue(out T batch)
    {
        if (items.Count == 0) { batch = default!; return false; }
        batch = items.Dequeue();
        return true;
    }

    public int Clear() { var n = items.Count; items.Clear(); return n; }
}
