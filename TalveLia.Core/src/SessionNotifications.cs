namespace TalveLia.Core;

public sealed record SessionNotice(DateTimeOffset At, SessionInfo Session, string Message)
{
    public bool Read { get; set; }
}

/// Копит уведомления из снимков флота, сравнивая предыдущее и новое состояние
/// сессий. Значимый переход — смена состояния флота (ожидает ответа, ход
/// завершён, ошибка, возможно зависла) или исчезновение процесса сессии.
public sealed class SessionNotifications
{
    public List<SessionNotice> Items { get; } = [];

    /// <summary>
    /// Keyed by "cli:sessionId"; holds the last state and alive flag seen for each session.
    /// </summary>
    private readonly Dictionary<string, (string State, bool Alive)> previous = new();

    public int Unread => Items.Count(i => !i.Read);

    /// Сбрасывает состояние; следующий снимок запомнит всех заново, не породив
    /// лавины уведомлений.
    public void Reset()
    {
        previous.Clear();
        Items.Clear();
    }

    public void MarkRead()
    {
        foreach (var item in Items) item.Read = true;
    }

    public void Observe(IEnumerable<SessionInfo> sessions)
    {
        foreach (var s in sessions)
        {
            // The CLI is part of the key, so one session id under two CLIs is tracked separately.
            var key = s.Cli + ":" + s.SessionId;
            var now = (State: FleetText.State(s), s.Alive);
            if (SessionActivity.IsStandby(s))
            {
                // заглохшая сессия выключается из уведомлений; когда она снова
                // станет активной, переход покажется как новый
                previous[key] = now;
                continue;
            }
            // The first sighting of a key only records it. A notice needs a known earlier value
            // that changed.
            if (previous.TryGetValue(key, out var before) && (before.State != now.State || before.Alive != now.Alive))
            {
                // Process exit wins over the state label. Other transitions, such as to THINKING,
                // raise nothing but still update previous.
                string? message =
                    before.Alive && !s.Alive ? "Процесс сессии завершён" :
                    now.State is "WAITING_USER" or "COMPLETED" or "ERROR" or "SUSPECTED_STALLED"
                        ? FleetText.Label(now.State)
                        : null;
                if (message is not null)
                {
                    // Newest first, capped at 200; the oldest notice is dropped.
                    Items.Insert(0, new SessionNotice(DateTimeOffset.Now, s, message));
                    if (Items.Count > 200) Items.RemoveAt(200);
                }
            }
            previous[key] = now;
        }
    }
}
