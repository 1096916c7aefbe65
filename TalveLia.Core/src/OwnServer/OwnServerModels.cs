namespace TalveLia.Core.OwnServer;

/// <summary>UI-facing HTTPS branch for the user-owned server flow.</summary>
public enum OwnServerHttpsMode
{
    /// <summary>Use server IP plus sslip.io. no Cloudflare account required.</summary>
    Sslip,
    /// <summary>Use a domain whose DNS/proxy is managed by the user.</summary>
    Domain
}

public static class OwnServerTexts
{
    /// <summary>
    /// Tells the user a rerun is safe, so installing again after a cancel must stay repeatable.
    /// </summary>
    public const string CancelWarning = "Установка могла продолжиться на сервере. Повторите её: повторный запуск безопасен.";
    /// <summary>
    /// Shown when a host key no longer matches the remembered one; asks the user to check the
    /// fingerprint against the hosting panel.
    /// </summary>
    public const string HostKeyChangedWarning = "Ключ этого сервера изменился с прошлого подключения. Это бывает после переустановки сервера, но может означать подмену. Сверьте отпечаток с панелью хостинга.";
}

internal enum PrivilegeMode
{
    Root,
    SudoNoPassword,
    SudoPassword,
}

internal enum StreamKind
{
    Stdout,
    Stderr,
}
