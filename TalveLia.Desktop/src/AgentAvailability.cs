namespace TalveLia.Desktop;

/// <summary>Имена агентов в меню запуска.</summary>
public static class AgentAvailability
{
    /// <summary>Unlisted CLIs are shown by their id.</summary>
    public static string LaunchLabel(string cli) => cli switch
    {
        "codex" => "Codex", "claude" => "Claude", "kimi" => "Kimi",
        "fevm" => "FEVM", "antigravity" => "Antigravity", "mimo" => "MiMo",
        _ => cli
    };
}
