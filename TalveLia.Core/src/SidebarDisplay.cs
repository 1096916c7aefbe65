using System.Globalization;

namespace TalveLia.Core;

/// <summary>
/// Pure, UI-agnostic sidebar/attention mapping.
/// </summary>
public static class SidebarDisplay
{
    public const string LaunchPrefix = "TALVELIA_WORKSPACE_LAUNCH_";

    /// <summary>Maximum length of a micro-status line (short, non-dramatic).</summary>
    public const int MicroStatusLimit = 64;

    /// <summary>
    /// Visual-state mapping from a session's activity symbol. Waiting, Error,
    /// Done and Standby follow their symbols; anything else is Working when
    /// the session is working (or shows "◷") and Pause otherwise.
    /// </summary>
    public static SidebarStatusGroup Classify(SessionActivity activity) => activity.Symbol switch
    {
        "?" => SidebarStatusGroup.Waiting,
        "!" => SidebarStatusGroup.Error,
        "✓" => SidebarStatusGroup.Done,
        "○" => SidebarStatusGroup.Standby,
        _ when activity.Working || activity.Symbol == "◷" => SidebarStatusGroup.Working,
        _ => SidebarStatusGroup.Pause,
    };

    /// <summary>
    /// This goes through SessionActivity.From, so explicit symbols still win over the Working flag:
    /// a working session showing "!" is Error.
    /// </summary>
    public static SidebarStatusGroup Classify(SessionInfo session)
        => Classify(SessionActivity.From(session));

    /// <summary>
    /// True when the tile reads as quiet (Пауза).
    /// </summary>
    public static bool IsQuietPause(SessionActivity activity)
        => Classify(activity) == SidebarStatusGroup.Pause;

    public static string StatusLabel(SidebarStatusGroup group) => group switch
    {
        SidebarStatusGroup.Waiting => "Ждут ответа",
        SidebarStatusGroup.Error => "Требуют проверки",
        SidebarStatusGroup.Working => "В работе",
        SidebarStatusGroup.Done => "Готово к проверке",
        SidebarStatusGroup.Standby => "Ожидание",
        _ => "На паузе",
    };

    /// <summary>
    /// Never surface the internal workspace-launch id as a session name.
    /// Falls back to a neutral localized placeholder until the session has
    /// a real title.
    /// </summary>
    public static string CleanTitle(SessionInfo session, string projectShortName)
    {
        // A null or blank title falls back too. The prefix test ignores case, so any casing of the
        // launch id stays hidden.
        var trimmed = session.Title?.Trim() ?? "";
        if (trimmed.Length > 0 && !trimmed.StartsWith(LaunchPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }
        return string.IsNullOrWhiteSpace(projectShortName)
            ? "Новая сессия"
            : $"Новая сессия · {projectShortName}";
    }

    /// <summary>
    /// Best last-activity timestamp: the persisted last_action_at when it
    /// parses, otherwise the session start time.
    /// </summary>
    public static DateTimeOffset? ActivityTimestamp(SessionInfo session)
    {
        var lastActionAt = FleetText.String(session.Fleet, "last_action_at", "");
        // A value that fails invariant-culture parsing falls back to StartedAt. A value without an
        // offset is read as local time.
        if (lastActionAt.Length > 0
            && DateTimeOffset.TryParse(lastActionAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var dt))
        {
            return dt;
        }

        return session.StartedAt;
    }

    public static string FormatAge(DateTimeOffset? at, DateTimeOffset now)
    {
        if (at is null)
        {
            return "";
        }
        // Each step truncates: 59 min 59 s gives "59 мин", 90 minutes gives "1 ч" and 47 hours
        // gives "1 д". A future timestamp gives a negative delta and shows "сейчас".
        var delta = now - at.Value;
        if (delta < TimeSpan.FromMinutes(1))
        {
            return "сейчас";
        }
        if (delta < TimeSpan.FromHours(1))
        {
            return $"{(int)delta.TotalMinutes} мин";
        }
        if (delta < TimeSpan.FromDays(1))
        {
            return $"{(int)delta.TotalHours} ч";
        }
        return $"{(int)delta.TotalDays} д";
    }

    /// <summary>
    /// Longer text is cut to 63 characters plus "…", exactly MicroStatusLimit, while a 64-character
    /// text passes unchanged.
    /// </summary>
    private static string Short(string text)
        => text.Length > MicroStatusLimit ? text[..(MicroStatusLimit - 1)] + "…" : text;

    /// <summary>
    /// One calm micro-status line ("" for Pause). Error/Working and Waiting
    /// prefer the agent's own reported action (fleet.action); Error/Working
    /// fall back to the activity label, Waiting to a generic prompt. Done and
    /// Standby show fixed short texts.
    /// </summary>
    public static string MicroStatus(SessionInfo session, SessionActivity activity)
    {
        // Trimmed first so a whitespace-only action counts as absent and falls back.
        var action = FleetText.String(session.Fleet, "action", "").Trim();

        return Classify(activity) switch
        {
            SidebarStatusGroup.Error or SidebarStatusGroup.Working =>
                action.Length > 0 ? Short(action) : activity.Label,
            SidebarStatusGroup.Waiting => action.Length > 0 ? Short(action) : "ждёт ответа",
            SidebarStatusGroup.Done => "цель достигнута",
            SidebarStatusGroup.Standby => "ожидание",
            _ => "",
        };
    }

    /// <summary>
    /// Grey line under the title, in priority order: a filter match (cwd
    /// shown in full, never abbreviated, so the match reason is visible);
    /// optionally the project path (supplied by the caller); then one calm
    /// micro-status from <see cref="MicroStatus"/> when there is anything
    /// meaningful to say. Returns "" when there is no path and no status to
    /// show.
    /// </summary>
    public static string Subtitle(
        SessionInfo session,
        SessionActivity activity,
        string projectPath,
        string query,
        bool includeProject)
    {
        // A cwd match returns the full cwd alone, replacing project path and status.
        if (session.MatchesCwd(query))
        {
            return session.Cwd;
        }

        var parts = new List<string>();
        if (includeProject && !string.IsNullOrWhiteSpace(projectPath))
        {
            parts.Add(projectPath);
        }

        var status = MicroStatus(session, activity);
        if (status.Length > 0)
        {
            parts.Add(status);
        }

        // "src/app" and "ждёт ответа" give "src/app · ждёт ответа"; with no parts the result is
        // "".
        return string.Join(" · ", parts);
    }

    private static bool Live(SessionInfo s) => s.Alive && !s.Hidden;

    /// <summary>
    /// Attention counts: Waiting (checked first, via the attention queue),
    /// then, for live (alive and not hidden) sessions only, Error and Done.
    /// </summary>
    public static (int Waiting, int Error, int Done) AttentionCounts(IEnumerable<SessionInfo> sessions)
    {
        var waiting = 0;
        var error = 0;
        var done = 0;
        foreach (var session in sessions)
        {
            // The else-if counts each session once: a queued waiting session lands in Waiting even
            // if hidden, dead or in the Error group. Working, Standby and Pause are never counted,
            // and a Waiting-group session absent from the queue counts nowhere.
            if (AttentionQueue.IsWaiting(session))
            {
                waiting++;
            }
            else if (Live(session))
            {
                var group = Classify(session);
                if (group == SidebarStatusGroup.Error)
                {
                    error++;
                }
                else if (group == SidebarStatusGroup.Done)
                {
                    done++;
                }
            }
        }
        return (waiting, error, done);
    }
}

/// <summary>
/// Structural node shape for rendering, kept UI-agnostic so renderers can
/// consume it without Core referencing any UI type.
/// </summary>
public abstract record SidebarNode;
