/*
 * Checks a server address and builds API and terminal WebSocket URIs from it. Parse accepts only
 * an absolute https address with a host and no login, query, fragment or path. Endpoint resolves
 * paths under api/v1/, and TerminalUri runs both identifiers through Segment before turning the
 * address into wss with clamped size parameters.
 */
namespace TalveLia.Core;

/// <summary>Только https-префикс: сертификат и права живут на сервере, клиент цепочку
/// не трогает и логин в адресе не принимает.</summary>
public sealed record ServerProfile(Uri BaseUri)
{
    public static ServerProfile Parse(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length > 0
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/")
            throw new ArgumentException("Укажите HTTPS-адрес сервера без пути, логина и параметров.");
        return new(uri);
    }

    /// <param name="relative">Относительный путь API без префикса версии, например <c>auth/login</c>.</param>
    public Uri Endpoint(string relative) => new(BaseUri, "api/v1/" + relative);

    public Uri TerminalUri(string cli, string sessionId, int cols, int rows)
    {
        var builder = new UriBuilder(Endpoint("terminal/" + Segment(cli) + "/" + Segment(sessionId)))
        {
            Scheme = "wss",
            Query = $"cols={Math.Clamp(cols, 20, 500)}&rows={Math.Clamp(rows, 5, 100)}"
        };
        return builder.Uri;
    }

    public static string Segment(string value)
    {
        // Allows 1 to 200 ASCII letters, digits, '-' and '_', so escaping leaves an accepted value
        // unchanged and it can never add a slash or a query.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200
            || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("Недопустимый идентификатор сессии.");
        return Uri.EscapeDataString(value);
    }
}
