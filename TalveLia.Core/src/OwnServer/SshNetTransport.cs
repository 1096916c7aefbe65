using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TalveLia.Core.OwnServer;

/// <summary>Production SSH transport on SSH.NET, with a connect timeout and keep-alive
/// (15 s each by default). Every SSH.NET exception maps explicitly to a user-facing message.
/// <para>
/// <b>Host keys.</b> The host key arrives in kex via <c>HostKeyReceived</c>. Without a pinned
/// fingerprint the connection uses only the "none" method: the fingerprint is captured, the
/// key is not trusted, and the user is asked to confirm it. A key that does not match the pin
/// is likewise reported back as untrusted.
/// </para>
/// </summary>
internal sealed class SshNetTransport : IRemoteTransport
{
    private readonly TimeSpan timeout;
    private readonly TimeSpan keepAliveInterval;

    public SshNetTransport(TimeSpan? connectTimeout = null, TimeSpan? keepAlive = null)
    {
        timeout = connectTimeout ?? TimeSpan.FromSeconds(15);
        keepAliveInterval = keepAlive ?? TimeSpan.FromSeconds(15);
    }

    public async Task<ConnectOutcome> ConnectAsync(
        string host, int port, string username, SshSecrets secrets, string? pinnedFingerprint, CancellationToken ct)
    {
        // Brackets around an IPv6 literal (`[::1]`) are stripped.
        string cleanHost = host.Trim().Trim('[', ']');

        var leaks = new SecretLeaks();
        SshClient? client = null;
        try
        {
            // Without a pin only the "none" method is offered, so no password or key is built or
            // sent before the user has confirmed the host key.
            AuthenticationMethod[] methods = pinnedFingerprint == null
                ? [new NoneAuthenticationMethod(username)]
                : BuildMethods(username, secrets, leaks);

            var connectionInfo = new ConnectionInfo(cleanHost, port, username, methods) { Timeout = timeout };
            client = new SshClient(connectionInfo) { KeepAliveInterval = keepAliveInterval };

            UntrustedHostKey? offered = null;
            bool accepted = false;
            client.HostKeyReceived += (_, e) =>
            {
                byte[] key = e.HostKey;
                string fingerprint = HostKeyFingerprint.Sha256(key);
                offered = new UntrustedHostKey(
                    fingerprint, HostKeyFingerprint.KeyTypeOf(key) ?? e.HostKeyName);
                // Set on every key the server offers. A null pin never matches, so a first
                // connection always ends as untrusted.
                accepted = pinnedFingerprint != null && HostKeyFingerprint.Equal(fingerprint, pinnedFingerprint);
                // Only a key matching the pin is trusted; anything else stops the handshake.
                e.CanTrust = accepted;
            };

            // A non-null local for the cancel callback, because client is set to null later to
            // hand over ownership.
            SshClient c = client;
            // Cancelling disposes the client, which aborts a connect that is still in progress.
            using (var registration = ct.Register(() =>
            {
                try { c.Dispose(); } catch (Exception) { }
            }))
            {
                try
                {
                    await c.ConnectAsync(ct).ConfigureAwait(false);
                }
                catch (Exception failure)
                {
                    // Cancellation wins over any mapped message, including the exception the
                    // cancel-time disposal causes.
                    ct.ThrowIfCancellationRequested();
                    // A key was seen but not trusted, so the failure came from refusing it. The
                    // fingerprint goes back to the caller for confirmation whether the pin was
                    // missing or did not match.
                    if (offered != null && !accepted)
                    {
                        c.Dispose();
                        client = null;
                        return new ConnectOutcome.UntrustedKey(offered);
                    }
                    throw new OwnServerException("connect", Describe(failure, cleanHost, port, secrets));
                }
            }

            // Connect succeeded but no matching key was recorded, for example when HostKeyReceived
            // never fired.
            if (!accepted)
            {
                // The handshake ended without a trusted key being reported: never proceed.
                c.Dispose();
                client = null;
                throw new OwnServerException("hostkey", "Ключ сервера не был проверен. Подключение прервано.");
            }

            var shell = new SshNetShell(c);
            client = null; // ownership moves to the shell
            return new ConnectOutcome.Connected(shell);
        }
        finally
        {
            // Runs on every exit, success included. Once ConnectAsync has returned, authentication
            // is over and SSH.NET needs no more secrets.
            leaks.WipeAll();
            // Null after a hand-off to the shell or an explicit dispose, so the client is disposed
            // at most once here.
            client?.Dispose();
        }
    }

    /// <summary>Builds the authentication methods for a password or a private key. Every secret
    /// instance handed to SSH.NET is tracked and wiped by the transport once the connect attempt
    /// finishes.</summary>
    private static AuthenticationMethod[] BuildMethods(string username, SshSecrets secrets, SecretLeaks leaks)
    {
        if (secrets.Password != null)
        {
            byte[] passwordBytes = leaks.Track(Encoding.UTF8.GetBytes(secrets.Password));

            var keyboardInteractive = new KeyboardInteractiveAuthenticationMethod(username);
            keyboardInteractive.AuthenticationPrompt += (_, e) =>
            {
                foreach (AuthenticationPrompt prompt in e.Prompts)
                {
                    // Only password prompts. A passphrase or OTP prompt must never receive the
                    // account password.
                    if (prompt.Request.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                        prompt.Request.Contains("пароль", StringComparison.OrdinalIgnoreCase))
                    {
                        // A fresh copy for each prompt, tracked so it is wiped. Wiping it leaves
                        // secrets.Password itself untouched.
                        prompt.Response = leaks.Track(new string(secrets.Password));
                    }
                }
            };

            return [
                // Straight password method first — keyboard-interactive alone misses servers
                // that announce only the plain `password` method.
                new PasswordAuthenticationMethod(username, passwordBytes),
                keyboardInteractive
            ];
        }

        if (secrets.PrivateKey != null)
        {
            // A private copy, so wiping it later does not touch the caller's array.
            byte[] keyBytes = leaks.Track((byte[])secrets.PrivateKey.Clone());
            // An empty passphrase counts as none.
            string? passphraseString =
                secrets.Passphrase is { Length: > 0 } chars ? leaks.Track(new string(chars)) : null;
            PrivateKeyFile keyFile;
            try
            {
                var stream = new MemoryStream(keyBytes, writable: false);
                keyFile = passphraseString == null ? new PrivateKeyFile(stream) : new PrivateKeyFile(stream, passphraseString);
            }
            catch (SshPassPhraseNullOrEmptyException)
            {
                throw new OwnServerException("auth", "Ключ зашифрован: введите парольную фразу.");
            }
            catch (Exception reason) when (reason is not OperationCanceledException and not OwnServerException)
            {
                // SSH.NET's parse error does not say why it failed, so the key is sniffed.
                // Encrypted without a passphrase means one is needed, encrypted with one means it
                // is wrong, and anything else means the file is unreadable.
                throw new OwnServerException(
                    "auth",
                    passphraseString == null && LooksEncrypted(keyBytes)
                        ? "Ключ зашифрован: введите парольную фразу."
                        : passphraseString != null && LooksEncrypted(keyBytes)
                            ? "Не удалось расшифровать ключ: неверная парольная фраза."
                            : "Не удалось прочитать ключ: он повреждён или имеет неподдерживаемый формат.");
            }
            // Disposed by WipeAll after the connect attempt, not by the caller.
            leaks.Track(keyFile);
            return [new PrivateKeyAuthenticationMethod(username, keyFile)];
        }

        // Reached only when neither a password nor a private key is set. A password takes
        // precedence when both are.
        throw new OwnServerException("auth", "Не указан способ входа.");
    }

    /// <summary>Tells whether a key is encrypted: PEM encryption markers, or the cipher field
    /// of the OpenSSH envelope.</summary>
    internal static bool LooksEncrypted(byte[] key)
    {
        // Only the first 8192 bytes are inspected. Bytes that are not valid UTF-8 decode to
        // replacement characters and simply fail to match.
        string head = Encoding.UTF8.GetString(key, 0, Math.Min(key.Length, 8192));
        if (head.Contains("ENCRYPTED", StringComparison.Ordinal))
        {
            return true; // PKCS#1 / PKCS#8 PEM encryption markers
        }
        if (!head.Contains("BEGIN OPENSSH PRIVATE KEY", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            // The base64 body is the trimmed, non-empty lines between the "-----" armor lines.
            string body = string.Concat(head.Split('\n').Select(l => l.Trim()).Where(
                l => l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal)));
            // Cut to a multiple of 4 and at most 240 chars, so decoding cannot fail on a partial
            // group. For example, 243 chars become 240, which decode to 180 bytes, enough for the
            // magic and the cipher name.
            body = body[..Math.Min(body.Length / 4 * 4, 240)];
            byte[] envelope = Convert.FromBase64String(body);
            byte[] magic = "openssh-key-v1\0"u8.ToArray();
            // Needs the magic plus the 4-byte length prefix of the field that follows it.
            if (envelope.Length < magic.Length + 4 || !envelope.AsSpan(0, magic.Length).SequenceEqual(magic))
            {
                return false;
            }
            // The field after the magic is the cipher name. Anything other than "none", including
            // a null result, counts as encrypted.
            return HostKeyFingerprint.KeyTypeOf(envelope.AsSpan(magic.Length)) != "none";
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Maps the SSH.NET exception tree to one clear, secret-free Russian line per
    /// cause. Transport failures are classified by exception type.</summary>
    private static string Describe(Exception e, string host, int port, SshSecrets secrets)
    {
        var chain = new List<Exception>();
        // Walks at most 8 levels of InnerException.
        for (Exception? ex = e; ex != null && chain.Count < 8; ex = ex.InnerException)
        {
            chain.Add(ex);
        }

        // Socket errors are checked first, so a socket cause wins over any SSH wrapper around it.
        SocketException? socket = chain.OfType<SocketException>().FirstOrDefault();
        if (socket != null)
        {
            return socket.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData =>
                    "Не удалось найти сервер «" + host + "»: проверьте адрес.",
                SocketError.ConnectionRefused =>
                    $"Сервер {host}:{port} не принимает подключения: проверьте адрес, порт SSH и что сервер включён.",
                SocketError.TimedOut =>
                    $"Сервер {host}:{port} не отвечает: проверьте адрес, порт SSH и брандмауэр.",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable =>
                    "До сервера " + host + " нет маршрута: проверьте адрес и сеть.",
                _ => $"Ошибка сети при подключении к {host}:{port}."
            };
        }

        if (chain.Any(c => c is SshOperationTimeoutException or TimeoutException))
        {
            return $"Сервер {host}:{port} не отвечает: проверьте адрес, порт SSH и брандмауэр.";
        }

        if (chain.Any(c => c is SshAuthenticationException))
        {
            // The wording follows which secret was supplied, not which method the server refused.
            return secrets.IsPassword
                ? "Сервер не принял вход: проверьте имя пользователя и пароль. "
                    + "Возможно, вход по паролю для этого пользователя отключён на сервере."
                : "Сервер не принял ключ: проверьте пользователя и что открытая часть ключа добавлена на сервер.";
        }

        if (chain.Any(c => c is SshConnectionException))
        {
            return "SSH-соединение прервано: " + Sanitize(chain.OfType<SshConnectionException>().First().Message);
        }

        return "Не удалось подключиться по SSH.";
    }

    private static string Sanitize(string s)
    {
        // Collapses whitespace, including newlines, into single spaces and caps the result at 160
        // chars. A null message becomes the fallback text.
        string normalized = Regex.Replace(s ?? "причина неизвестна", @"\s+", " ");
        return normalized.Length <= 160 ? normalized : normalized[..160];
    }

    /// <summary>Tracked secrets handed to SSH.NET, all wiped in the transport's finally once
    /// the connect attempt ends.</summary>
    private sealed class SecretLeaks
    {
        private readonly List<byte[]> bytes = [];
        private readonly List<string> strings = [];
        private readonly List<IDisposable> disposables = [];

        public byte[] Track(byte[] b)
        {
            // Locked because password prompts are tracked from the AuthenticationPrompt handler
            // during connect, while WipeAll reads the same lists.
            lock (bytes) { bytes.Add(b); }
            return b;
        }

        public string Track(string s)
        {
            lock (strings) { strings.Add(s); }
            return s;
        }

        public void Track(IDisposable d) => disposables.Add(d);

        public void WipeAll()
        {
            lock (bytes)
            {
                foreach (byte[] b in bytes)
                {
                    Array.Clear(b);
                }
            }
            lock (strings)
            {
                foreach (string s in strings)
                {
                    SecretStrings.Wipe(s);
                }
            }
            foreach (IDisposable d in disposables)
            {
                try
                {
                    d.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
