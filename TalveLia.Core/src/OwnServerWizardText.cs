/*
 * Builds the warning shown before an own-server install overwrites a connection. A profile with
 * the same address is reported as updated; otherwise the selected profile is reported as replaced.
 * It returns null when neither applies.
 */
namespace TalveLia.Core;

public static class OwnServerWizardText
{
    public static string? BuildReplacementWarning(
        IEnumerable<ConnectionProfile> profiles,
        string? selectedId,
        string? server)
    {
        var requestedServer = NormalizeServer(server);
        if (requestedServer is not null)
        {
            // Addresses are compared in normalised form and ignore case, and a profile whose
            // address fails to parse never matches.
            var sameServer = profiles.FirstOrDefault(profile =>
                string.Equals(NormalizeServer(profile.Server), requestedServer, StringComparison.OrdinalIgnoreCase));
            if (sameServer is not null)
                return $"Профиль «{sameServer.Name}» для этого адреса будет обновлён новым ключом доступа";
        }

        var selected = profiles.FirstOrDefault(profile => profile.Id == selectedId);
        return selected is null
            ? null
            : $"Текущее подключение {selected.Server} будет заменено.";
    }

    private static string? NormalizeServer(string? server)
    {
        if (string.IsNullOrWhiteSpace(server)) return null;
        // An address that cannot be parsed gives null instead of an exception.
        try { return ServerProfile.Parse(server).BaseUri.AbsoluteUri; }
        catch (ArgumentException) { return null; }
    }
}
