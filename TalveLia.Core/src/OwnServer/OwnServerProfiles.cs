namespace TalveLia.Core.OwnServer;

/// <summary>
/// Adopting an install in the profile list.
/// </summary>
public static class OwnServerProfiles
{
    /// <returns>
    /// The profile already pointing at the same server, updated with the new token, or a new
    /// profile under a unique name.
    /// </returns>
    public static ConnectionProfile SaveAsCurrent(ClientSettings settings, OwnServerConnection connection)
    {
        // Both the lookup below and the saved profile use this parsed BaseUri form.
        var server = ServerProfile.Parse(connection.Server).BaseUri.AbsoluteUri;

        // Case-insensitive match, first hit wins. The existing profile keeps its Id, name and
        // preset, and only the token is replaced.
        if (settings.Profiles.FirstOrDefault(p => string.Equals(p.Server, server, StringComparison.OrdinalIgnoreCase))
            is { } existing)
            return settings.Upsert(existing.Id, existing.Name, server, connection.Token, existing.Preset);

        var name = UniqueName(settings, connection.Name.Trim());
        return settings.Upsert(null, name, server, connection.Token, "default");
    }

    /// <returns>
    /// The name itself if no profile has it, otherwise the name with a " (n)" suffix, kept within 100 characters.
    /// </returns>
    internal static string UniqueName(ClientSettings settings, string name)
    {
        bool Taken(string candidate) => settings.Profiles.Any(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase));

        if (!Taken(name)) return name;

        for (int n = 2; ; n++)
        {
            var suffix = $" ({n})";
            // Example: a 98-character name with suffix " (2)" is cut to 96 characters, then
            // trailing spaces are trimmed. An untaken name over 100 characters is returned
            // unchanged above.
            var stem = name.Length + suffix.Length > 100 ? name[..(100 - suffix.Length)].TrimEnd() : name;
            var candidate = stem + suffix;
            if (!Taken(candidate)) return candidate;
        }
    }
}
