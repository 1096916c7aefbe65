using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TalveLia.Core.OwnServer;

// ВАЖНО про модель угроз: манифест и установщик приходят из интернета. Поэтому клиент:
//   • устанавливает только тот установщик, чья SHA-256 совпала с указанной в манифесте
//     (ServerManifestClient.DownloadInstallerAsync);
//   • скачивает только HTTPS-адреса на том же хосте, что и манифест
//     (ServerManifestClient.UrlAllowed);
//   • над результатом установщика делает строгую проверку формата
//     (InstallResult.Parse), чтобы в сохранённый профиль не попал вредоносный адрес.

/// <summary>Предварительная проверка вводимых данных — дешёвая, без сетевых вызовов.</summary>
public static class OwnServerValidation
{
    /// <summary>Размер самого большого поддерживаемого приватного ключа, 64 KiB.</summary>
    public const int MaxKeyBytes = 64 * 1024;

    /// <summary>
    /// Letters, digits, dots, hyphens, colons, brackets and % cover host names, IPv4 and bracketed
    /// IPv6 with a zone index, up to 253 characters.
    /// </summary>
    private static readonly Regex Host =
        new(@"\A[A-Za-z0-9._:\-\[\]%]{1,253}\z", RegexOptions.CultureInvariant);
    private static readonly Regex User =
        new(@"\A[A-Za-z0-9._@\\\-]{1,64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookahead bounds the total length to 4 to 253. Each label is at most 63 characters, and
    /// the last one starts with a letter.
    /// </summary>
    private static readonly Regex Fqdn = new(
        @"\A(?=.{4,253}\z)([A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z][A-Za-z0-9\-]{0,61}[A-Za-z0-9]\z",
        RegexOptions.CultureInvariant);
    private static readonly Regex Ipv4 = new(@"\A[0-9]{1,3}(\.[0-9]{1,3}){3}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The local part excludes whitespace, quotes and shell metacharacters. The address must end in
    /// a 2 to 63 letter top-level label.
    /// </summary>
    private static readonly Regex Email = new(
        "\\A[^\\s@\"\';|&<>`$]{1,64}@[A-Za-z0-9.\\-]{1,253}\\.[A-Za-z]{2,63}\\z",
        RegexOptions.CultureInvariant);

    /// <summary>null, если данные годятся; иначе текст ошибки для пользователя.</summary>
    public static string? Validate(OwnServerRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Host) || !Host.IsMatch(r.Host.Trim()))
            return "Укажите адрес или IP сервера";
        if (r.Port is < 1 or > 65535) return "Порт SSH должен быть от 1 до 65535";
        if (!User.IsMatch(r.Username.Trim())) return "Укажите имя пользователя SSH";
        if (CompanyError(r.Company) is { } companyError) return companyError;

        if (r.Https == OwnServerHttpsMode.Domain)
        {
            var domain = (r.Domain ?? "").Trim();
            // Dotted IPv4 addresses are refused in domain mode.
            if (!Fqdn.IsMatch(domain) || Ipv4.IsMatch(domain))
                return "Укажите доменное имя сервера, например term.example.com";
        }

        var email = r.LeEmail?.Trim();
        // An empty address is allowed. InstallerArgs then requests registration without email.
        if (!string.IsNullOrEmpty(email) && !Email.IsMatch(email))
            return "Почта для Let's Encrypt указана неверно";
        return AuthError(r.Auth);
    }

    /// <summary>Ошибка имени компании (до 100 символов, без кавычек и управляющих
    /// символов — оно попадает в аргументы установщика); null, если годится.</summary>
    public static string? CompanyError(string? company)
    {
        var c = (company ?? "").Trim();
        // Length is measured after trimming, so whitespace-only input counts as empty.
        if (c.Length == 0) return "Укажите название компании";
        if (c.Length > 100) return "Название компании слишком длинное (до 100 символов)";
        if (c.Any(char.IsControl) || c.Contains('"'))
            return "Название компании не должно содержать кавычек \" и управляющих символов";
        return null;
    }

    /// <summary>
    /// A passphrase is not required. An empty key, or one over MaxKeyBytes, is refused.
    /// </summary>
    private static string? AuthError(SshAuth auth) => auth switch
    {
        SshAuth.Password { Value.Length: 0 } => "Введите пароль SSH",
        SshAuth.Key key when key.PrivateKey.Length == 0 => "Укажите приватный ключ",
        SshAuth.Key key when key.PrivateKey.Length > MaxKeyBytes =>
            "Файл ключа слишком большой (допустимо до 64 КиБ)",
        _ => null,
    };
}

/// <summary>Цитирование аргумента для удалённой оболочки в одинарных кавычках.</summary>
internal static class ShellQuote
{
    public static string Quote(string s)
    {
        // A NUL cannot be carried inside a command string, so it is refused rather than cutting
        // the argument short.
        if (s.Contains('\0'))
            throw new ArgumentException("NUL cannot be passed to a remote command", nameof(s));
        // Each ' becomes '\'' (close, escaped quote, reopen), so it's becomes 'it'\''s' and the
        // shell still sees one word.
        return "'" + s.Replace("'", "'\\''") + "'";
    }
}

/// <summary>
/// Команды для выполнения ТОЛЬКО УЖЕ ПРОВЕРЕННОГО установщика. Загрузка, 
/// проверка контрольной суммы и запуск исполняются отдельными командами,
/// а все пользовательские значения цитируются — туда нельзя просунуть
/// «curl … | sudo bash» или любую другую синтаксическую хитрость.
/// </summary>
internal static class RemoteCommands
{
    public const string InstallerFile = "install-node.sh";
    public const string IdU = "id -u";

    private static readonly Regex TempDir =
        new(@"\A/tmp/talvelia-install\.[A-Za-z0-9]{6,32}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Flag =
        new(@"\A--[a-z0-9\-]{1,40}\z", RegexOptions.CultureInvariant);
    private static readonly Regex ResultPath =
        new(@"\A/var/lib/talvelia-installer/[A-Za-z0-9._\-]{1,64}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts only names of the shape MakeTempDir produces: the fixed prefix plus 6 to 32 letters
    /// and digits.
    /// </summary>
    public static bool IsSafeTempDir(string path) => TempDir.IsMatch(path);

    /// <summary>Путь результата установки: только файл в каталоге установщика, без «..».</summary>
    public static bool IsSafeResultPath(string path) => ResultPath.IsMatch(path) && !path.Contains("..");

    /// <summary>Префикс привилегии. Пароль идёт в STDIN существующего канала, его в
    /// строке команды быть НЕ МОЖЕТ; пользовательские аргументы цитируются отдельно.</summary>
    public static string SudoPrefix(PrivilegeMode mode) => mode switch
    {
        PrivilegeMode.Root => "",
        PrivilegeMode.SudoNoPassword => "sudo -n ",
        _ => "sudo -S -p '' ", // передача пароля через STDIN (sudo -S)
    };

    /// <summary>Последняя проверка привилегии прямо перед установкой (кэш sudo способен истечь во время скачивания).</summary>
    public static string Probe(PrivilegeMode mode) => SudoPrefix(mode) + "true";

    /// <summary>
    /// umask 077 makes the directory owner-only. The ten X's give a suffix that TempDir accepts (6
    /// to 32 alphanumerics).
    /// </summary>
    public static string MakeTempDir() => "umask 077 && mktemp -d " + TempDirPrefix + "XXXXXXXXXX";
    public const string TempDirPrefix = "/tmp/talvelia-install.";

    public static string InstallerPath(string dir) => dir + "/" + InstallerFile;

    /// <summary>Доставка установщика через STDIN существующего экземпляра канала, без зависимостей на сервере.</summary>
    public static string Upload(string dir) => "umask 077 && cat > " + ShellQuote.Quote(InstallerPath(dir));

    /// <summary>Проверка контрольной суммы загруженного установщика на сервере через sha256sum.</summary>
    public static string VerifySha256(string dir, string sha256)
        => "cd " + ShellQuote.Quote(dir) + " && printf '%s  %s\\n' " + ShellQuote.Quote(sha256) +
           " " + InstallerFile + " | sha256sum -c -";

    /// <summary>
    /// Запуск уже проверенного установщика: без stdin (дочерний процесс не крадёт пароль sudo),
    /// с явным интерпретатором (без бита +x) и только с буквенными флагами без кавычек;
    /// все остальные аргументы цитируются.
    /// </summary>
    public static string RunInstaller(PrivilegeMode mode, string dir, IReadOnlyList<string> args)
    {
        var builder = new StringBuilder(SudoPrefix(mode));
        // The installer path and arguments after the script bind to $0 and "$@", so sh never
        // parses them again. </dev/null keeps the installer from reading the sudo password still
        // waiting on the channel's stdin.
        builder.Append("sh -c 'exec bash \"$0\" \"$@\" </dev/null' ");
        builder.Append(ShellQuote.Quote(InstallerPath(dir)));
        foreach (var arg in args)
        {
            builder.Append(' ');
            // Only bare flags like --https pass unquoted. Every other value is single-quoted,
            // including flag-like ones that fail the pattern.
            builder.Append(Flag.IsMatch(arg) ? arg : ShellQuote.Quote(arg));
        }
        return builder.ToString();
    }

    /// <summary>
    /// "--" ends option parsing, so a path starting with '-' is treated as a file name.
    /// </summary>
    public static string ReadResult(PrivilegeMode mode, string path)
        => SudoPrefix(mode) + "cat -- " + ShellQuote.Quote(path);

    /// <summary>Удаление файла результата установки.</summary>
    public static string RemoveResult(PrivilegeMode mode, string path)
        => SudoPrefix(mode) + "rm -f -- " + ShellQuote.Quote(path);

    public static string Cleanup(string dir) => "rm -rf -- " + ShellQuote.Quote(dir);

    /// <summary>Аргументы установщика. Все значения уже прошли
    /// предварительную проверку.</summary>
    public static List<string> InstallerArgs(OwnServerRequest req, ServerManifest manifest)
    {
        // Arguments come in flag/value pairs. RunInstaller passes the flags bare and quotes the
        // values.
        var args = new List<string>
        {
            "--company", req.Company.Trim(),
            "--bundle-url", manifest.BundleUrl,
            "--bundle-sha256", manifest.BundleSha256,
        };
        // The domain is lowercased so the installer receives a single spelling.
        if (req.Https == OwnServerHttpsMode.Domain)
            args.AddRange(new[] { "--https", "domain", "--domain", (req.Domain ?? "").Trim().ToLowerInvariant() });
        else
            args.AddRange(new[] { "--https", "sslip" });

        var email = req.LeEmail?.Trim();
        // An empty or whitespace-only address counts as absent, and the installer is told to
        // register without one.
        if (string.IsNullOrEmpty(email))
            args.Add("--register-unsafely-without-email");
        else
            args.AddRange(new[] { "--le-email", email });
        return args;
    }
}

/// <summary>Результат разбора одной строки вывода установщика.</summary>
internal abstract record ParsedLine
{
    public sealed record Event(InstallEvent Value) : ParsedLine;
    public sealed record ResultFile(string Path) : ParsedLine;
}

/// <summary>
/// Разбор вывода установщика строка за строкой. Вывод — это ТОЛЬКО данные: никакой
/// эвристики, только точная грамматика. Путь файла результата приходит из того же
/// канала, поэтому клиент его проверяет (RemoteCommands.IsSafeResultPath).
/// </summary>
internal static class InstallLineParser
{
    /// <summary>Вывод установщика приходит удалённо, поэтому длина строки в событии
    /// ограничена явным потолком.</summary>
    public const int MaxLine = 2000;

    private static readonly Regex Step = new(
        @"\AAPLO-STEP ([0-9]{1,3})/([0-9]{1,3}) (\S{1,64})(?: (.*))?\z",
        RegexOptions.CultureInvariant);

    private static readonly Regex Error = new(
        @"\AAPLO-ERROR (\S{1,64})(?: (.*))?\z", RegexOptions.CultureInvariant);

    private static readonly Regex Warn = new(
        @"\AAPLO-WARN (\S{1,64})(?: (.*))?\z", RegexOptions.CultureInvariant);

    private static readonly Regex Result = new(@"\AAPLO-RESULT-FILE (\S.*)\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Разбор одной строки. Ключевое правило: грамматика установщика действует ТОЛЬКО в
    /// stdout — строки из stderr (например, сообщения sudo) всегда остаются обычным
    /// текстом лога.
    /// </summary>
    public static ParsedLine Parse(string rawLine, bool fromStdout)
    {
        // Removes a leftover \r from \r\n endings, which would otherwise fail the \z anchors.
        var line = rawLine.TrimEnd('\r', '\n');
        if (fromStdout)
        {
            // "APLO-STEP 3/7 fetch Downloading" gives Step(3, 7, "fetch", "Downloading").
            // "APLO-STEP 0/7 fetch" matches no other grammar and ends up as plain log text.
            var step = Step.Match(line);
            if (step.Success)
            {
                // Each group holds at most three digits, so int.Parse cannot overflow.
                var index = int.Parse(step.Groups[1].Value);
                var count = int.Parse(step.Groups[2].Value);
                // 1 <= index <= count <= 99; иначе строка — это уже просто текст.
                if (count >= 1 && count <= 99 && index >= 1 && index <= count)
                    return new ParsedLine.Event(new InstallEvent.Step(index, count,
                        step.Groups[3].Value, step.Groups[4].Value.Trim()));
            }
            // An absent message group has Value "", not null, so Trim is safe.
            var error = Error.Match(line);
            if (error.Success)
                return new ParsedLine.Event(new InstallEvent.Failed(error.Groups[1].Value,
                    error.Groups[2].Value.Trim()));
            // Предупреждения установщика попадают в лог с пометкой
            var warn = Warn.Match(line);
            if (warn.Success)
                return new ParsedLine.Event(new InstallEvent.Log(
                    Truncate("Предупреждение (" + warn.Groups[1].Value + "): " + warn.Groups[2].Value.Trim())));
            var result = Result.Match(line);
            if (result.Success)
                return new ParsedLine.ResultFile(result.Groups[1].Value.Trim());
        }
        // Stderr lines and unmatched stdout lines both land here, cut to MaxLine characters.
        return new ParsedLine.Event(new InstallEvent.Log(Truncate(line)));
    }

    private static string Truncate(string s) => s.Length > MaxLine ? s[..MaxLine] : s;
}

/// <summary>
/// Ограниченное по памяти чтение строки: строка длиннее предела обрезается МОЛЧА, но
/// чтение доводится до конца строки, и следующая строка читается в полном размере.
/// </summary>
internal sealed class BoundedLineReader(TextReader reader, int maxLine = 8192)
{
    /// <summary>
    /// Kept between calls: a line ending in \r returns at once, and the \n that may follow is
    /// swallowed by the next call.
    /// </summary>
    private bool pendingCr;

    /// <summary>Новая строка из reader; null означает конец потока.</summary>
    public string? ReadLine()
    {
        var builder = new StringBuilder();
        // Separates an empty line, returned as "", from end of stream, returned as null. "a\r\nb"
        // reads as "a", then "b", then null.
        var had = false;
        while (true)
        {
            var read = reader.Read();
            // Text without a final line break is still returned once before null.
            if (read < 0) return had ? builder.ToString() : null;
            var ch = (char)read;
            if (pendingCr)
            {
                pendingCr = false;
                if (ch == '\n') continue; // пара \r\n — одна граница строки
            }
            had = true;
            switch (ch)
            {
                case '\n': return builder.ToString();
                case '\r':
                    pendingCr = true;
                    return builder.ToString();
            }
            // Characters past maxLine are dropped, but reading continues to the line break, so the
            // next call starts on a fresh line.
            if (builder.Length < maxLine) builder.Append(ch);
        }
    }
}

/// <summary>
/// Удаление секретов из строк лога ПЕРЕД записью: каждое вхождение секрета
/// заменяется на «***».
/// </summary>
internal sealed class LogRedactor(Func<IEnumerable<char[]>> secrets)
{
    public string Redact(string line)
    {
        var result = line;
        // secrets() is called for every line, so it sees the arrays' current contents, not a
        // snapshot.
        foreach (var secret in secrets())
        {
            if (secret.Length < 4) continue; // слишком короткий «секрет» лучше не резать
            // Arrays cleared by SshSecrets.Dispose hold only '\0' and are skipped.
            if (secret.All(c => c == '\0')) continue;
            // Ручной поиск по char[], без создания строки из секрета.
            var builder = new StringBuilder();
            var cursor = 0;
            while (true)
            {
                var at = IndexOf(result, secret, cursor);
                if (at < 0)
                {
                    builder.Append(result, cursor, result.Length - cursor);
                    break;
                }
                builder.Append(result, cursor, at - cursor).Append("***");
                // Matching resumes after each hit, so hits never overlap: secret "abcd" turns
                // "x=abcdabcd" into "x=******".
                cursor = at + secret.Length;
            }
            // Each following secret is searched in the output of the previous one.
            result = builder.ToString();
        }
        return result;
    }

    private static int IndexOf(string text, char[] needle, int from)
    {
        // If the needle is longer than the text, last is negative and the loop never runs, giving
        // -1.
        var last = text.Length - needle.Length;
        for (var i = from; i <= last; i++)
        {
            var j = 0;
            while (j < needle.Length && text[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}

/// <summary>
/// Владение секретами SSH и их обнуление (Dispose).
/// </summary>
internal sealed class SshSecrets : IDisposable
{
    public char[]? Password { get; private set; }
    public byte[]? PrivateKey { get; private set; }
    public char[]? Passphrase { get; private set; }

    private SshSecrets() { }

    /// <summary>
    /// Clones, so Dispose clears only these copies and leaves the caller's arrays as they were.
    /// </summary>
    public static SshSecrets From(SshAuth auth) => auth switch
    {
        SshAuth.Password pw => new SshSecrets { Password = (char[])pw.Value.Clone() },
        SshAuth.Key key => new SshSecrets
        {
            PrivateKey = (byte[])key.PrivateKey.Clone(),
            Passphrase = (char[]?)key.Passphrase?.Clone(),
        },
        _ => throw new ArgumentException("Unsupported credentials", nameof(auth)),
    };

    public bool IsPassword => Password is not null;

    /// <summary>
    /// Only character secrets are yielded. The key bytes are never compared with log text.
    /// </summary>
    public IEnumerable<char[]> RedactionSecrets()
    {
        if (Password is { } p) yield return p;
        if (Passphrase is { } k) yield return k;
    }

    /// <summary>
    /// Clears the contents but keeps the arrays, so the properties stay non-null and IsPassword is
    /// unchanged after Dispose.
    /// </summary>
    public void Dispose()
    {
        if (Password is not null) Array.Clear(Password);
        if (PrivateKey is not null) Array.Clear(PrivateKey);
        if (Passphrase is not null) Array.Clear(Passphrase);
    }

    // Защита от случайного дампа объекта в лог: значения секретов
    // намеренно не показываются.
    public override string ToString() => "SshSecrets(<hidden>)";
}

/// <summary>Отпечаток неизвестного сервера, ожидающий подтверждения пользователем.</summary>
internal sealed class UntrustedHostKey(string fingerprint, string keyType)
{
    public string Fingerprint { get; } = fingerprint;
    public string KeyType { get; } = keyType;
}

/// <summary>Результат попытки SSH-подключения: либо живой сеанс, либо отпечаток ключа для сверки.</summary>
internal abstract record ConnectOutcome
{
    public sealed record Connected(IRemoteShell Shell) : ConnectOutcome;
    public sealed record UntrustedKey(UntrustedHostKey Key) : ConnectOutcome;
}

/// <summary>
/// Описание версии сервера: адреса и контрольные суммы SHA-256 архива и установщика.
/// </summary>
internal sealed class ServerManifest(
    string version, string bundleUrl, string bundleSha256, string installerUrl, string installerSha256)
{
    public string Version { get; } = version;
    public string BundleUrl { get; } = bundleUrl;
    public string BundleSha256 { get; } = bundleSha256;
    public string InstallerUrl { get; } = installerUrl;
    public string InstallerSha256 { get; } = installerSha256;
}

internal sealed class ServerManifestClient(
    HttpClient http, string manifestUrl = ServerManifestClient.DefaultUrl)
{
    /// <summary>Адрес описания последней версии сервера по умолчанию.</summary>
    public const string DefaultUrl = "https://downloads.example/server/latest.json";

    private const int MaxManifestBytes = 64 * 1024;
    private const int MaxInstallerBytes = 1024 * 1024;
    private const int MaxRedirects = 3;

    private static readonly Regex Sha256 = new(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
    private static readonly Regex VersionRe =
        new(@"\A[0-9A-Za-z][0-9A-Za-z.+_\-]{0,31}\z", RegexOptions.CultureInvariant);

    public async Task<ServerManifest> FetchAsync(CancellationToken ct)
    {
        var bytes = await DownloadAsync(manifestUrl, MaxManifestBytes,
            "описание версии сервера", ct);
        // Invalid UTF-8 becomes U+FFFD, so bad bytes surface as a format or field error rather
        // than a decoding exception.
        return ParseManifest(Encoding.UTF8.GetString(bytes));
    }

    internal ServerManifest ParseManifest(string text)
    {
        // Returns the exception instead of throwing it, so each check reads throw Bad(...) and the
        // branch visibly ends.
        Exception Bad(string what) => new OwnServerException(
            "manifest", "В описании версии сервера неверное поле: " + what + ".");

        Dto? dto;
        // Any deserializer failure becomes the same user-facing message. The JSON literal null
        // yields a null dto, handled below.
        try { dto = JsonSerializer.Deserialize<Dto>(text); }
        catch (Exception) { throw new OwnServerException("manifest",
            "Описание версии сервера на downloads.example имеет неверный формат."); }
        if (dto is null) throw new OwnServerException("manifest",
            "Описание версии сервера на downloads.example имеет неверный формат.");

        if (dto.Version is not { } version || !VersionRe.IsMatch(version))
            throw Bad("version");
        // Lowercasing before the match accepts uppercase hex and stores the lowercase form.
        if (dto.BundleSha256?.ToLowerInvariant() is not { } bundleSha || !Sha256.IsMatch(bundleSha))
            throw Bad("bundle_sha256");
        if (dto.InstallerSha256?.ToLowerInvariant() is not { } installerSha || !Sha256.IsMatch(installerSha))
            throw Bad("installer_sha256");
        if (dto.BundleUrl is not { } bundleUrl || !UrlAllowed(bundleUrl)) throw Bad("bundle_url");
        if (dto.InstallerUrl is not { } installerUrl || !UrlAllowed(installerUrl))
            throw Bad("installer_url");

        return new ServerManifest(version, bundleUrl, bundleSha, installerUrl, installerSha);
    }

    /// <summary>
    /// Скачивание установщика с проверкой его SHA-256 по описанию версии.
    /// </summary>
    public async Task<byte[]> DownloadInstallerAsync(ServerManifest manifest, CancellationToken ct)
    {
        var bytes = await DownloadAsync(
            manifest.InstallerUrl, MaxInstallerBytes, "установщик", ct);
        // The hash covers exactly the bytes returned, so the bytes handed on are the ones that
        // were checked.
        var actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (!actual.Equals(manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase))
            throw new OwnServerException("installer_sha256",
                "Контрольная сумма установщика не совпала с указанной в описании версии. Установка отменена: файл мог быть подменён.");
        return bytes;
    }

    /// <summary>Адрес годится, только если это https без данных пользователя, без кавычек,
    /// пробелов и управляющих символов, на том же хосте, что и описание версии.</summary>
    private bool UrlAllowed(string raw)
    {
        // Checked on the raw text because Uri parsing may escape or normalise such characters and
        // hide them.
        if (raw.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'' || char.IsControl(c))) return false;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return false;
        if (uri.UserInfo.Length > 0 || uri.Scheme != Uri.UriSchemeHttps) return false;
        // Only the host is compared. If manifestUrl itself does not parse, no address is allowed.
        return Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifest) &&
               string.Equals(uri.Host, manifest.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Скачивание с ограничением размера; переадресации проходятся вручную
    /// с той же проверкой, что и для адресов из описания версии.</summary>
    private async Task<byte[]> DownloadAsync(string url, int limit, string what, CancellationToken ct)
    {
        if (!url.StartsWith("https://", StringComparison.Ordinal))
            throw new OwnServerException("download", "Адрес (" + what + ") должен быть https.");

        try
        {
            var current = url;
            var hop = 0;
            while (true)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                // ResponseHeadersRead returns before the body is read, so the size limit below is
                // enforced while streaming.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                var status = (int)response.StatusCode;
                // A 3xx without Location falls through to the status check and fails with its
                // code.
                if (status >= 300 && status < 400 && response.Headers.Location is { } location)
                {
                    // A relative Location is resolved against the URL that returned it.
                    var next = location.IsAbsoluteUri ? location : new Uri(new Uri(current), location);
                    // hop counts redirects already followed. With MaxRedirects 3, three are
                    // followed and a fourth is refused.
                    if (hop >= MaxRedirects || !UrlAllowed(next.AbsoluteUri))
                        throw new OwnServerException("download",
                            "Не удалось скачать " + what + ": сервер downloads.example перенаправил на недопустимый адрес.");
                    current = next.AbsoluteUri;
                    hop++;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    throw new OwnServerException("download",
                        $"Не удалось скачать {what}: сервер downloads.example ответил {status}.");

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var buffer = new MemoryStream();
                var chunk = new byte[16 * 1024];
                int read;
                while ((read = await stream.ReadAsync(chunk, ct)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    // Checked after each chunk: exactly limit bytes pass and limit+1 fails. At
                    // most one 16 KiB chunk beyond the limit is buffered.
                    if (buffer.Length > limit)
                        throw new OwnServerException("download", "Файл (" + what + ") слишком большой, загрузка прервана.");
                }
                return buffer.ToArray();
            }
        }
        catch (OwnServerException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached on a cancellation the caller did not request, such as HttpClient's own
            // timeout. A caller's cancellation propagates unchanged.
            throw new OwnServerException("download", "Не удалось скачать " + what +
                ": сервер downloads.example не отвечает.");
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new OwnServerException("download", "Не удалось скачать " + what +
                ": нет связи с downloads.example. Проверьте интернет на компьютере.");
        }
    }

    private sealed class Dto
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("bundle_url")] public string? BundleUrl { get; set; }
        [JsonPropertyName("bundle_sha256")] public string? BundleSha256 { get; set; }
        [JsonPropertyName("installer_url")] public string? InstallerUrl { get; set; }
        [JsonPropertyName("installer_sha256")] public string? InstallerSha256 { get; set; }
    }
}

/// <summary>
/// Результат работы установщика: что именно вошло в профиль (URL сервера и токен
/// доступа). Разбирается СТРОГО — это данные, пришедшие с удалённого сервера.
/// </summary>
internal sealed class InstallResult(string url, string token, string? tokenId, string version, string? name)
{
    public string Url { get; } = url;
    public string Token { get; } = token;
    public string? TokenId { get; } = tokenId;
    public string Version { get; } = version;
    public string? Name { get; } = name;

    // НИКОГДА не печатать токен: строка попадает в лог и в сообщения об ошибках.
    public override string ToString() => $"InstallResult(url={Url}, version={Version}, token=<hidden>)";

    /// <summary>Строгий разбор: адрес — только https и проходит разбор профиля сервера;
    /// токен — без пробелов и управляющих символов, не длиннее 512 символов;
    /// остальные поля JSON-объекта игнорируются.</summary>
    public static InstallResult Parse(string text)
    {
        Dto? dto;
        try { dto = JsonSerializer.Deserialize<Dto>(text); }
        catch (Exception) { throw new OwnServerException("result",
            "Файл результата установки имеет неверный формат."); }
        if (dto is null) throw new OwnServerException("result",
            "Файл результата установки имеет неверный формат.");

        var url = (dto.Url ?? "").Trim().TrimEnd('/');
        var token = dto.Token ?? "";
        if (!url.StartsWith("https://", StringComparison.Ordinal) || url.Length < 12 ||
            url.Any(char.IsWhiteSpace) || !ServerUrlAccepted(url))
            throw new OwnServerException("result", "Установщик вернул неверный адрес сервера.");
        if (string.IsNullOrWhiteSpace(token) || token.Length > 512 ||
            token.Any(char.IsWhiteSpace) || token.Any(char.IsControl))
            throw new OwnServerException("result", "Установщик не вернул токен доступа.");
        // A missing version becomes "". token_id and name stay null.
        return new InstallResult(url, token, dto.TokenId, dto.Version ?? "", dto.Name);
    }

    /// <summary>Проверка адреса тем же разбором, что и для профиля сервера
    /// (ServerProfile.Parse).</summary>
    private static bool ServerUrlAccepted(string url)
    {
        // Only ArgumentException counts as rejection. Any other exception from ServerProfile.Parse
        // propagates.
        try { ServerProfile.Parse(url); return true; }
        catch (ArgumentException) { return false; }
    }

    private sealed class Dto
    {
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("token_id")] public string? TokenId { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
    }
}

/// <summary>Затирание содержимого строки с секретом.</summary>
internal static class SecretStrings
{
    public static void Wipe(string? s)
    {
        // Overwrites the string's own characters in place. Every reference to that instance sees
        // the zeros, so the string must not be shared or interned text.
        if (!string.IsNullOrEmpty(s)) MemoryMarshal.AsMemory(s.AsMemory()).Span.Clear();
    }
}
