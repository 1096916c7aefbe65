/*
 * Any value other than beta, in any letter case and including null, normalizes to stable; Label
 * gives the display name.
 */
namespace TalveLia.Core;

public static class UpdateChannels
{
    public const string Stable = "stable";
    public const string Beta = "beta";

    public static string Normalize(string channel) =>
        string.Equals(channel, Beta, StringComparison.OrdinalIgnoreCase) ? Beta : Stable;
    public static string Label(string channel) => Normalize(channel) == Beta ? "Бета" : "Стабильный";
}
