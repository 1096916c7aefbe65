namespace TalveLia.Core;

/// <summary>
/// Детерминированный владелец подписки на .NET event: подписывает обработчик
/// при создании и отписывает его один раз при освобождении.
/// </summary>
public sealed class EventHandlerSubscription<THandler> : IDisposable where THandler : Delegate
{
    private readonly Action<THandler> remove;
    private readonly THandler handler;
    private bool disposed;

    public EventHandlerSubscription(Action<THandler> add, Action<THandler> remove, THandler handler)
    {
        // All arguments are checked before add runs, so a bad argument never leaves a handler
        // attached.
        ArgumentNullException.ThrowIfNull(add);
        this.remove = remove ?? throw new ArgumentNullException(nameof(remove));
        this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        add(handler);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before remove, so a throwing remove is not retried on a second Dispose.
        disposed = true;
        remove(handler);
    }
}
