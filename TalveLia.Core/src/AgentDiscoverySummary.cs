/*
 * Builds the list of agent rows shown during onboarding, either from an AgentCatalog or from a
 * JSON discovery document. Both builders index their input by id case-insensitively and skip blank
 * ids. They then emit the four CoreAgents first, in their fixed order, using a not-installed
 * placeholder row for any core agent the input lacks. Any other agents follow. Neither builder
 * sets AutoCreateSession to true. Only the JSON path can replace the default reminder text.
 */
using System.Text.Json;
using TalveLia.Core;

namespace TalveLia.Core;

public sealed record AgentDiscoverySummary(
    OnboardingAgentStatus[] Agents,
    bool AutoCreateSession = false,
    string AgentAuthReminder = "Для работы агентов (включая Kimi, Codex, Antigravity и Claude) требуются собственный вход, подписка или API-ключ. Отсутствующие агенты устанавливаются отдельным действием без автоматического создания сессии.")
{
    /// <summary>
    /// Order here fixes the order of the first rows. Ids are matched case-insensitively, so "Codex"
    /// in the input still fills the "codex" slot.
    /// </summary>
    private static readonly (string Id, string Name)[] CoreAgents =
    {
        ("codex", "Codex"),
        ("antigravity", "Antigravity"),
        ("claude", "Claude"),
        ("kimi", "Kimi"),
    };

    public static AgentDiscoverySummary BuildFromCatalog(AgentCatalog? catalog)
    {
        // Later entries with the same id overwrite earlier ones, so each core row is built from
        // the last catalog entry with that id.
        var indexed = new Dictionary<string, AgentInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (AgentInfo agent in catalog?.Agents ?? Array.Empty<AgentInfo>())
        {
            if (string.IsNullOrWhiteSpace(agent.Id)) continue;
            indexed[agent.Id] = agent;
        }

        List<OnboardingAgentStatus> rows = [];
        HashSet<string> covered = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string id, string fallbackName) in CoreAgents)
        {
            // Marking the id before lookup keeps the extras loop below from adding a second row
            // for a core agent.
            covered.Add(id);
            if (indexed.TryGetValue(id, out AgentInfo? info))
            {
                rows.Add(ToStatus(info, fallbackName));
            }
            else
            {
                // With no catalog entry there is no management info, so the placeholder allows
                // neither install nor login.
                rows.Add(new OnboardingAgentStatus(
                    id, fallbackName, Installed: false, AuthState: "missing",
                    StatusText: "Не установлен", CanInstall: false, CanLogin: false));
            }
        }

        foreach (AgentInfo agent in catalog?.Agents ?? Array.Empty<AgentInfo>())
        {
            if (string.IsNullOrWhiteSpace(agent.Id)) continue;
            // Add returns false for core ids and for repeats. For an extra id listed twice, this
            // loop keeps the first occurrence, unlike the core rows, which take the last.
            if (!covered.Add(agent.Id)) continue;
            rows.Add(ToStatus(agent, agent.Id));
        }

        return new AgentDiscoverySummary(rows.ToArray());
    }

    public static AgentDiscoverySummary BuildFromOnboardingJson(JsonElement discoveryRoot)
    {
        Dictionary<string, OnboardingAgentStatus> indexed = new(StringComparer.OrdinalIgnoreCase);
        // A root that is not an object, or an "agents" value that is missing or not an array,
        // leaves indexed empty, so only placeholder core rows come out.
        if (discoveryRoot.ValueKind == JsonValueKind.Object &&
            discoveryRoot.TryGetProperty("agents", out JsonElement agentsEl) &&
            agentsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement el in agentsEl.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                string id = ReadStr(el, "id") ?? "";
                if (string.IsNullOrWhiteSpace(id)) continue;
                string name = ReadStr(el, "name") ?? id;
                // The "installed" flag wins when it is a JSON boolean. Otherwise "presence" equal
                // to "found" in any case counts as installed. A string "true" does not count as a
                // boolean and falls through to presence.
                bool installed = ReadBool(el, "installed") ?? string.Equals(ReadStr(el, "presence"), "found", StringComparison.OrdinalIgnoreCase);
                string auth = ReadStr(el, "auth_status") ?? "unknown";
                bool authVerified = ReadBool(el, "auth_verified") ?? false;
                bool installVia = ReadBool(el, "install_via_management") ?? false;
                string? note = ReadStr(el, "note");
                string? accountHelpUrl = null;
                string? accountHelpLabel = null;
                if (el.TryGetProperty("account_help", out JsonElement ah) && ah.ValueKind == JsonValueKind.Object)
                {
                    accountHelpUrl = ReadStr(ah, "help_page_url");
                    accountHelpLabel = ReadStr(ah, "label");
                }

                // Checked in order: not installed, then verified, then auth exactly "unknown"
                // (case-sensitive). Example: installed true, auth_verified absent, and auth_status
                // "missing" gives the login-required text.
                string statusText = !installed
                    ? "Не установлен"
                    : authVerified
                        ? "Готов"
                        : auth == "unknown"
                            ? "Найден · вход при первом запуске"
                            : "Требуется вход";

                // Both actions need install_via_management. Example: installed true, auth_verified
                // false, and the flag true gives CanLogin true and CanInstall false.
                indexed[id] = new OnboardingAgentStatus(
                    Id: id, Name: name, Installed: installed, AuthState: auth, StatusText: statusText,
                    CanInstall: !installed && installVia,
                    CanLogin: installed && !authVerified && installVia,
                    BlockedReason: null,
                    AuthVerified: authVerified,
                    Note: note,
                    AccountHelpUrl: accountHelpUrl,
                    AccountHelpLabel: accountHelpLabel);
            }
        }

        List<OnboardingAgentStatus> rows = [];
        HashSet<string> covered = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string id, string fallbackName) in CoreAgents)
        {
            covered.Add(id);
            if (indexed.TryGetValue(id, out OnboardingAgentStatus? hit))
            {
                rows.Add(hit);
            }
            else
            {
                rows.Add(new OnboardingAgentStatus(
                    id, fallbackName, Installed: false, AuthState: "missing",
                    StatusText: "Не установлен", CanInstall: false, CanLogin: false));
            }
        }
        // Extras come after the core rows, in the dictionary's enumeration order.
        foreach (KeyValuePair<string, OnboardingAgentStatus> kv in indexed)
        {
            if (!covered.Add(kv.Key)) continue;
            rows.Add(kv.Value);
        }

        // Falls back to the same text as the constructor default when the notice is absent or not
        // a string.
        string reminder = ReadStr(discoveryRoot, "agent_billing_notice")
            ?? "Для работы агентов (включая Kimi, Codex, Antigravity и Claude) требуются собственный вход, подписка или API-ключ. Отсутствующие агенты устанавливаются отдельным действием без автоматического создания сессии.";

        return new AgentDiscoverySummary(rows.ToArray(), AutoCreateSession: false, AgentAuthReminder: reminder);
    }

    /// <summary>
    /// JsonElement.TryGetProperty requires root to be a JSON object. A missing property or a
    /// non-string value yields null.
    /// </summary>
    private static string? ReadStr(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Only literal true or false counts. Any other kind returns null, so callers choose the
    /// default.
    /// </summary>
    private static bool? ReadBool(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement el) && (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
            ? el.GetBoolean()
            : null;

    /// <summary>
    /// Unlike the JSON path, CanLogin here ignores auth state, and AuthVerified is derived from the
    /// auth value. Example: Installed true and Auth "OK" gives AuthVerified true.
    /// </summary>
    private static OnboardingAgentStatus ToStatus(AgentInfo info, string fallbackName)
    {
        string name = string.IsNullOrWhiteSpace(info.Name) ? fallbackName : info.Name;
        string auth = string.IsNullOrWhiteSpace(info.Auth) ? "unknown" : info.Auth;
        string statusText = AgentCatalogRules.StatusLabel(info);
        bool canInstall = !info.Installed && info.Management?.Install == true;
        bool canLogin = info.Installed && info.Management?.Login == true;
        bool authVerified = info.Installed && string.Equals(auth, "ok", StringComparison.OrdinalIgnoreCase);
        return new OnboardingAgentStatus(
            Id: info.Id,
            Name: name,
            Installed: info.Installed,
            AuthState: auth,
            StatusText: statusText,
            CanInstall: canInstall,
            CanLogin: canLogin,
            BlockedReason: info.Management?.BlockedReason,
            AuthVerified: authVerified);
    }
}
