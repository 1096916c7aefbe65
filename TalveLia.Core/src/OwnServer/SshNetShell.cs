using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace TalveLia.Core.OwnServer;

/// <summary>Production remote shell on SSH.NET. One fresh exec channel per command.</summary>
internal sealed class SshNetShell : IRemoteShell
{
    private SshClient? client;
    private int disposed;

    public SshNetShell(SshClient client) => this.client = client;

    public async Task<int> ExecAsync(
        string command, byte[]? stdin, Action<StreamKind, string> sink, CancellationToken ct)
    {
        using SshCommand cmd = client!.CreateCommand(command);
        // Serialises sink calls so the stdout and stderr pumps never invoke it at the same time.
        var gate = new object();

        Task begun = cmd.ExecuteAsync(ct);

        var pumps = new Task[2];
        pumps[0] = Task.Run(() => Pump(cmd.OutputStream, StreamKind.Stdout, (k, l) =>
        {
            lock (gate) { sink(k, l); }
        }));
        pumps[1] = Task.Run(() => Pump(cmd.ExtendedOutputStream, StreamKind.Stderr, (k, l) =>
        {
            lock (gate) { sink(k, l); }
        }));

        if (stdin is { Length: > 0 })
        {
            byte[] script = stdin;
            // Bounded write: a command that never reads stdin (bash waiting on a prompt) must
            // not stall the call forever.
            Task wrote = Task.Run(() => WriteStdin(cmd, script), ct);
            // After 30 s the call moves on even if the write task has not finished.
            await Task.WhenAny(wrote, Task.Delay(TimeSpan.FromSeconds(30))).ConfigureAwait(false);
        }

        // The exit status is read only after execution completes.
        await begun.ConfigureAwait(false);

        // The readers get a bounded time to deliver the remaining output.
        await Task.WhenAny(Task.WhenAll(pumps), Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
        // A missing exit status (killed by a signal or channel closed) is reported as -1, never as success.
        return cmd.ExitStatus ?? -1;
    }

    private static void Pump(Stream stream, StreamKind kind, Action<StreamKind, string> deliver)
    {
        try
        {
            // leaveOpen keeps the command's stream open when the reader is disposed. No BOM
            // detection is done, so the stream is always read as UTF-8.
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            // A newline-less stream must not buffer an unbounded line into RAM: cap each
            // delivered chunk.
            var lines = new BoundedLineReader(reader, 8192);
            while (lines.ReadLine() is { } line)
            {
                deliver(kind, line);
            }
        }
        catch (Exception reason) when (reason is IOException or ObjectDisposedException or InvalidOperationException)
        {
            /* the command ended or the connection dropped mid-read */
        }
    }

    private static void WriteStdin(SshCommand cmd, byte[] data)
    {
        try
        {
            using var stream = cmd.CreateInputStream();
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
        catch (Exception reason) when (reason is IOException or ObjectDisposedException or InvalidOperationException or Renci.SshNet.Common.SshException)
        {
            /* the input was not delivered */
        }
    }

    public void Dispose()
    {
        // Only the first call disposes the client. Later or concurrent calls do nothing.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            try
            {
                client!.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
