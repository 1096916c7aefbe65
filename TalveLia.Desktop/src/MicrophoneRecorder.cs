/*
 * Records 16 kHz, 16-bit mono audio from one input device into an in-memory PCM buffer capped at
 * one minute, and feeds each stored chunk to a signal meter for waveform and quiet readouts.
 * Callers construct it with a device number, call Start, then Stop, or reach the cap, which calls
 * Stop itself. The RecordingStopped handler wraps the buffered PCM in a WAV header and completes
 * Completion. Device errors, recordings under one second and disposal end Completion as faulted or
 * canceled instead. One lock object guards the buffer, meter and flags, because capture callbacks
 * can arrive on another thread than Stop, Dispose or ReadWaveform.
 */
using NAudio.Wave;
using MmException = NAudio.MmException;
using TalveLia.Core;
using System.Diagnostics;
using System.IO;

namespace TalveLia.Desktop;

public sealed record MicrophoneChoice(int Id, string Name);

public sealed class MicrophoneRecorder : IDisposable {
    public Task<byte[]> Completion => finished.Task;
    public TimeSpan Elapsed => captureClock.Elapsed;

    /// <summary>
    /// Holds the lock so the meter is not changed by a capture chunk while it is being copied, and
    /// uses one Elapsed value for both the copy and the quiet check.
    /// </summary>
    public bool ReadWaveform(Span<MicrophoneSignalMeter.Peak> destination) {
        lock (gate) {
            var elapsed = Elapsed;
            signalMeter.CopyWaveform(elapsed, destination);
            return signalMeter.IsQuiet(elapsed);
        }
    }

    /// <summary>
    /// The -1 entry is added before enumeration, so it is listed first and survives a failing
    /// device query.
    /// </summary>
    public static MicrophoneChoice[] Devices() {
        var items = new List<MicrophoneChoice> { new(-1, "Микрофон Windows по умолчанию") };
        try {
            for (int device = 0; device < WaveInEvent.DeviceCount; device++)
                items.Add(new MicrophoneChoice(device, WaveInEvent.GetCapabilities(device).ProductName));
        } catch (MmException) {
            // The fallback provides the only valid default selection.
        }
        return [.. items];
    }

    /// <summary>
    /// 16000 samples per second × 2 bytes × 60 seconds = 1,920,000 bytes, one minute of audio.
    /// </summary>
    private const int MaxPcmBytes = 16000 * 2 * 60;

    private readonly WaveInEvent input;
    private readonly MemoryStream pcm = new();
    private readonly object gate = new();
    private readonly Stopwatch captureClock = new();
    private readonly MicrophoneSignalMeter signalMeter = new();
    /// <summary>
    /// Continuations run asynchronously, so awaiters never run inline inside the TrySet calls made
    /// while the lock is held.
    /// </summary>
    private readonly TaskCompletionSource<byte[]> finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Ensures StopRecording is requested at most once, whether Stop comes from a caller or from
    /// the size cap.
    /// </summary>
    private bool stopping;
    private bool disposed;

    /// <summary>
    /// Only an upper bound is checked against the device count, so the -1 default from Devices
    /// reaches DeviceNumber.
    /// </summary>
    public MicrophoneRecorder(int device) {
        if (WaveInEvent.DeviceCount == 0)
            throw new InvalidOperationException("Микрофон не найден. Подключите устройство и разрешите доступ к микрофону для классических приложений в настройках Windows.");
        if (device >= WaveInEvent.DeviceCount)
            throw new InvalidOperationException("Выбранный микрофон недоступен. Выберите его заново в настройках.");
        input = new WaveInEvent {
            DeviceNumber = device,
            WaveFormat = new WaveFormat(16000, 16, 1),
            BufferMilliseconds = 100
        };
        input.DataAvailable += CaptureDataAvailable;
        // A device exception takes precedence over everything else; after Dispose the task is
        // canceled; under 32,000 bytes (one second) the recording is rejected as too short.
        input.RecordingStopped += (_, e) => {
            if (e.Exception is not null) {
                finished.TrySetException(new IOException("Запись прервана. Проверьте микрофон и разрешения Windows."));
                return;
            }
            lock (gate) {
                if (disposed) {
                    finished.TrySetCanceled();
                    return;
                }
                if (pcm.Length < 16000 * 2) {
                    finished.TrySetException(new InvalidOperationException("Запись слишком короткая: скажите хотя бы одну фразу."));
                    return;
                }
                // Writes a 44-byte PCM WAV header: RIFF size is data + 36, fmt chunk of 16 bytes,
                // format 1, one channel, 16000 Hz, 32000 bytes per second, block align 2, 16 bits.
                // For one second, data is 32,000 bytes, RIFF size 32,036 and the array 32,044
                // bytes.
                using var wav = new MemoryStream();
                using var writer = new BinaryWriter(wav);
                writer.Write("RIFF"u8);
                writer.Write((int)pcm.Length + 36);
                writer.Write("WAVEfmt "u8);
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(16000);
                writer.Write(32000);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data"u8);
                writer.Write((int)pcm.Length);
                // Rewinds because the capture writes left the position at the end of the buffer.
                pcm.Position = 0;
                pcm.CopyTo(wav);
                finished.TrySetResult(wav.ToArray());
            }
        };
    }

    private void CaptureDataAvailable(object? sender, WaveInEventArgs e) {
        var limitReached = false;
        lock (gate) {
            if (disposed) return;
            // Clamps each chunk to the room left, e.g. with 1,918,400 bytes stored, a 3,200-byte
            // (100 ms) chunk stores only 1,600 bytes.
            int recorded = Math.Min(e.BytesRecorded, MaxPcmBytes - (int)pcm.Length);
            if (recorded > 0) {
                pcm.Write(e.Buffer, 0, recorded);
                // The meter sees only the bytes actually stored, so the waveform stops at the cap.
                signalMeter.Observe(e.Buffer.AsSpan(0, recorded), Elapsed);
            }
            limitReached = pcm.Length >= MaxPcmBytes;
        }
        // Stop runs after the lock is released, so its device call never happens while gate is
        // held here.
        if (limitReached) Stop();
    }

    public void Start() {
        // The clock starts before capture so timestamps passed to the meter cover the first chunk.
        captureClock.Start();
        try {
            input.StartRecording();
        } catch {
            Dispose();
            throw new InvalidOperationException("Не удалось открыть микрофон. Проверьте устройство и доступ классических приложений к микрофону в настройках Windows.");
        }
    }
    public void Stop() {
        lock (gate) {
            if (stopping || disposed) return;
            stopping = true;
        }
        try {
            // Completion normally comes from the RecordingStopped handler; only a device exception
            // here faults it directly.
            input.StopRecording();
        } catch (MmException) {
            finished.TrySetException(new IOException("Микрофон отключён или недоступен. Подключите устройство и повторите запись."));
        }
    }
    /// <summary>
    /// Repeated calls are no-ops. TrySetCanceled at the end has no effect if recording already
    /// produced a result or error.
    /// </summary>
    public void Dispose() {
        lock (gate) {
            if (disposed) return;
            disposed = true;
        }
        try {
            // Final synchronization point: once it returns, NAudio will not invoke
            // DataAvailable again, so disposing/clearing the stream cannot race.
            input.Dispose();
        } catch (MmException) {
            // The device may already have been removed; releasing the reference is still required.
        }
        lock (gate) {
            // Zeroes the whole underlying array, including unused capacity past Length, before the
            // stream is released.
            if (pcm.TryGetBuffer(out var bytes)) Array.Clear(bytes.Array!, 0, bytes.Array!.Length);
            pcm.Dispose();
        }
        finished.TrySetCanceled();
    }
}
