/*
 * Computes SSH host key fingerprints and keeps the trusted fingerprint for each host and port,
 * either in memory or in a JSON file. Both stores key their entries by IdOf, so lookups ignore
 * surrounding spaces, brackets and letter case in the host. The file store runs every read and
 * write through one semaphore and reloads the file on each call instead of caching it.
 */
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TalveLia.Core.OwnServer;

/// Отпечаток хост-ключа SSH и правила проверки.
public static class HostKeyFingerprint
{
    /// Отпечаток из blob сервера: SHA256 от самих байтов, base64 без знаков '='.
    public static string Sha256(ReadOnlySpan<byte> blob)
        => "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

    /// Какой алгоритм заявляет blob по его началу; null, если начало не похоже
    /// на имя алгоритма.
    public static string? KeyTypeOf(ReadOnlySpan<byte> blob)
    {
        // The blob starts with an SSH wire-format string: a four-byte big-endian length followed
        // by that many bytes of the algorithm name.
        if (blob.Length < 4) return null;
        int length = (blob[0] << 24) | (blob[1] << 16) | (blob[2] << 8) | blob[3];
        // A length outside 1–64, or one that runs past the end of the blob, gives null; a prefix
        // of 00 00 00 0B followed by at least 11 more bytes yields an 11-character name.
        if (length is < 1 or > 64 || 4 + length > blob.Length) return null;
        var type = Encoding.ASCII.GetString(blob.Slice(4, length));
        // Only printable ASCII from space to tilde passes, so a binary blob that happens to carry
        // a plausible length still returns null.
        return type.All(c => c is >= ' ' and <= '~') ? type : null;
    }

    /// Имя алгоритма для диалога; неизвестный показывается как есть.
    public static string TypeLabel(string keyType) => keyType switch
    {
        _ when keyType.StartsWith("ssh-ed25519", StringComparison.Ordinal) => "ED25519",
        _ when keyType.StartsWith("ecdsa-", StringComparison.Ordinal) => "ECDSA",
        _ when keyType.StartsWith("ssh-rsa", StringComparison.Ordinal)
               || keyType.StartsWith("rsa-sha2", StringComparison.Ordinal) => "RSA",
        _ when keyType.StartsWith("ssh-dss", StringComparison.Ordinal) => "DSA",
        _ => keyType
    };

    /// <summary>
    /// FixedTimeEquals returns false at once when the byte lengths differ; for equal lengths its
    /// running time does not depend on where the bytes differ.
    /// </summary>
    internal static bool Equal(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// With port 22, "[::1]" becomes "::1:22" and " Example.com " becomes "example.com:22".
    /// </summary>
    internal static string IdOf(string host, int port)
        => $"{host.Trim().Trim('[', ']').ToLowerInvariant()}:{port}";
}

/// <summary>
/// Fingerprints last only for the life of the process; the lock serializes access to the dictionary
/// from concurrent callers.
/// </summary>
internal sealed class InMemoryTrustedHostKeys : ITrustedHostKeys
{
    private readonly Dictionary<string, string> map = new();

    public Task<string?> GetAsync(string host, int port)
    {
        lock (map)
            return Task.FromResult(map.GetValueOrDefault(HostKeyFingerprint.IdOf(host, port)));
    }

    public Task RememberAsync(string host, int port, string fingerprint)
    {
        lock (map)
            map[HostKeyFingerprint.IdOf(host, port)] = fingerprint;
        return Task.CompletedTask;
    }
}

/// Хранилище запомненных ключей в JSON-файле.
internal sealed class FileTrustedHostKeys : ITrustedHostKeys
{
    private sealed class FileModel
    {
        public int Version { get; set; } = 1;
        public Dictionary<string, string> Hosts { get; set; } = new();
    }

    private string path;
    private const int MaxEntries = 200;
    private readonly SemaphoreSlim gate;

    public FileTrustedHostKeys(string path)
    {
        this.path = path;
        gate = new SemaphoreSlim(1, 1);
    }

    public async Task<string?> GetAsync(string host, int port)
    {
        await gate.WaitAsync();
        try
        {
            var found = Load().Hosts.GetValueOrDefault(HostKeyFingerprint.IdOf(host, port));
            // A stored value that does not start with SHA256: is treated as absent, so the host
            // reads as not yet trusted.
            return found is not null && found.StartsWith("SHA256:", StringComparison.Ordinal) ? found : null;
        }
        finally { gate.Release(); }
    }

    public async Task RememberAsync(string host, int port, string fingerprint)
    {
        await gate.WaitAsync();
        try
        {
            var model = Load();
            var id = HostKeyFingerprint.IdOf(host, port);
            // Eviction removes Count − 200 other keys in dictionary enumeration order: with 200
            // stored and a new host added, Count is 201 and one other key is removed.
            model.Hosts[id] = fingerprint;
            // ограничиваем размер: вытесняем старые записи, только что записанную не трогаем
            foreach (var old in model.Hosts.Keys.Where(k => k != id).Take(Math.Max(0, model.Hosts.Count - MaxEntries)).ToList())
                model.Hosts.Remove(old);
            // The model is written to a .tmp file next to the target and then moved over it, so
            // the target is replaced by a move rather than written in place.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var tmp = path + ".tmp";
            await File.WriteAllBytesAsync(tmp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(model));
            File.Move(tmp, path, overwrite: true);
        }
        finally { gate.Release(); }
    }

    private FileModel Load()
    {
        try
        {
            if (!File.Exists(path)) return new FileModel();
            var model = System.Text.Json.JsonSerializer.Deserialize<FileModel>(File.ReadAllBytes(path));
            // A missing file yields an empty model; a parsed model is rebuilt without null-valued
            // entries, and its Version goes back to the default of 1.
            return model?.Hosts is null ? new FileModel() : new FileModel
            {
                Hosts = new Dictionary<string, string>(
                    model.Hosts.Where(p => p.Value is not null))
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or System.Text.Json.JsonException or NotSupportedException)
        {
            // повреждённый или нечитаемый файл: считаем, что запомненных ключей нет;
            // следующее подключение спросит о доверии заново
            return new FileModel();
        }
    }
}
