/*
 * Decides timing from two fixed intervals, checking every 30 minutes and auto-installing after 2
 * idle minutes; both bounds are inclusive, so exactly 30 minutes qualifies.
 */
namespace TalveLia.Core;

public static class UpdatePolicy
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan AutoInstallIdle = TimeSpan.FromMinutes(2);

    public static bool ShouldCheck(DateTime nowUtc, DateTime lastCheckUtc) =>
        nowUtc - lastCheckUtc >= CheckInterval;

    public static bool IdleForAutoInstall(DateTime nowUtc, DateTime lastActivityUtc) =>
        nowUtc - lastActivityUtc >= AutoInstallIdle;
}
