/*
 * Fetches and validates an update manifest, then downloads the package it describes. CheckAsync
 * reads the channel's feed within a 64 KiB cap and hands the text to UpdateRelease.Parse, which
 * rejects bad versions, hashes, URLs or sizes. DownloadAsync rechecks the release and streams the
 * body into a new file, bounded by the declared size. It then confirms the length and finally the
 * SHA-256 through UpdatePackage.VerifyAsync, deleting the file it created on any failure.
 */
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Dynamic;
using System.Buffers;

namespace TalveLia.Core;

public sealed record UpdateRelease(
    string Version,
    Uri Url,
    string Sha256,
    long Size)
{
    /// <summary>
    /// Only its host is used here, by IsTrustedUrl; the feeds actually fetched come from FeedFor.
    /// </summary>
    public static readonly Uri Feed = new("https://updates.example/windows/stable.json");
    public const long MaxDownloadBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Unknown channel names fall back to the stable feed through Normalize.
    /// </summary>
    public static Uri FeedFor(string channel) => new("https://updates.example/windows/" + UpdateChannels.Normalize(channel) + ".json");

    /// <summary>
    /// Version.Parse throws on malformed text; releases built by Parse have already passed its
    /// version pattern.
    /// </summary>
    public bool IsNewerThan(System.Version current) => System.Version.Parse(Version) > current;

    /// <summary>
    /// Requires HTTPS on the feed's host and default port, with no user info, query or fragment,
    /// and a path under /windows/; an http URL or one with an explicit port such as 8443 fails.
    /// </summary>
    public static bool IsTrustedUrl(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps && uri.Host == Feed.Host && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        uri.AbsolutePath.StartsWith("/windows/", StringComparison.Ordinal);

    public static UpdateRelease Parse(string json)
    {
        try
        {
            // Encoding.UTF8.GetString keeps a leading byte order mark as U+FEFF, so it is stripped
            // here before parsing.
            using var document = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            var root = document.RootElement;
            var version = root.GetProperty("version").GetString() ?? "";
            var sha = root.GetProperty("sha256").GetString() ?? "";
            // The version needs exactly three dot-separated numbers of one to five digits, such as
            // 1.4.12, and the hash must be 64 hex digits in either case.
            if (!Regex.IsMatch(version, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") ||
                !System.Version.TryParse(version, out _) || !Regex.IsMatch(sha, @"^[a-fA-F0-9]{64}$"))
            {
                throw new InvalidDataException("Некорректная версия или SHA-256 обновления.");
            }
            var url = new Uri(root.GetProperty("url").GetString()!, UriKind.Absolute);
            var size = root.GetProperty("size").GetInt64();
            // The size must lie between 1 byte and 512 MiB inclusive.
            if (!IsTrustedUrl(url) || size <= 0 || size > MaxDownloadBytes) throw new InvalidDataException("Недопустимый адрес или размер обновления.");
            return new UpdateRelease(version, url, sha, size);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or
            InvalidOperationException or FormatException or ArgumentException or OverflowException)
        {
            // The listed failures, such as a missing property, a non-string value or a malformed
            // URL, are wrapped in one InvalidDataException; the InvalidDataExceptions thrown above
            // are not in the filter and pass through unchanged.
            throw new InvalidDataException("Некорректный манифест обновления.", error);
        }
    }
}

public sealed class UpdateClient : IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of leading
    /// away from the checked URL; cookies are not kept.
    /// </summary>
    public UpdateClient() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
    }
    public UpdateClient(HttpMessageHandler handler) => client = new(handler) { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Without a channel, the stable feed is checked.
    /// </summary>
    public Task<UpdateRelease> CheckAsync(CancellationToken ct = default) => CheckAsync("stable", ct);

    public async Task<UpdateRelease> CheckAsync(string channel, CancellationToken ct = default)
    {
        // ResponseHeadersRead lets the body be streamed and capped here rather than buffered whole
        // by HttpClient.
        using var response = await client.GetAsync(
            UpdateRelease.FeedFor(channel), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var data = new MemoryStream();
        // A manifest larger than 64 KiB throws instead of being read further.
        await CopyBounded(body, data, 65_536, ct);
        return UpdateRelease.Parse(Encoding.UTF8.GetString(data.ToArray()));
    }

    public async Task DownloadAsync(UpdateRelease release, string file, CancellationToken ct = default)
    {
        // Checked again because a release record can be constructed directly without going through
        // Parse.
        if (!UpdateRelease.IsTrustedUrl(release.Url) || release.Size <= 0 ||
            release.Size > UpdateRelease.MaxDownloadBytes)
        {
            throw new InvalidDataException("Недопустимое обновление.");
        }
        var created = false;
        try
        {
            using var response = await client.GetAsync(
                release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length is allowed; the copy bound and the length check below still
            // apply.
            if (response.Content.Headers.ContentLength is { } length && length != release.Size)
            {
                throw new InvalidDataException("Размер обновления изменился.");
            }
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(
                file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after CreateNew succeeds, so a file that already existed at this path
                // is never deleted by the catch below.
                created = true;
                // Stops as soon as more than Size bytes arrive.
                await CopyBounded(source, target, release.Size, ct);
            }
            // Catches a body that ends early, which the copy bound alone cannot detect.
            if (new FileInfo(file).Length != release.Size)
            {
                throw new InvalidDataException("Обновление загружено не полностью.");
            }
            // The hash is checked last, on the complete file.
            await UpdatePackage.VerifyAsync(file, release.Sha256, ct);
        }
        catch
        {
            // Runs for cancellation too, and the original exception is rethrown.
            if (created && File.Exists(file)) File.Delete(file);
            throw;
        }
    }

    /// <summary>
    /// Copies until the source ends and throws once the running total exceeds limit. The check
    /// comes before the write, so the chunk that crosses the limit is never written: with limit 100
    /// and reads of 64 then 40, the total reaches 104 and the second chunk is dropped. Exactly
    /// limit bytes is accepted.
    /// </summary>
    private static async Task CopyBounded(Stream source, Stream target, long limit, CancellationToken ct)
    {
        var buffer = new byte[65_536];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            if (total > limit) throw new InvalidDataException("Превышен допустимый размер обновления.");
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    public void Dispose() => client.Dispose();
}
