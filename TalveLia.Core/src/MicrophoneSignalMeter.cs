/*
 * Reduces 16-bit little-endian PCM frames to a ring of 320 min/max columns of 25 ms each and
 * tracks when the signal was last loud enough to count as audible. Observe writes each column
 * stamped with its sequence number. CopyWaveform reads the newest columns back and blanks any slot
 * whose stamp does not match. IsQuiet compares elapsed time against the last audible frame.
 */
namespace TalveLia.Core;
using System.Buffers.Binary;

/// <summary>
/// Thread-confined meter of per-column local min/max of the microphone signal. It never holds
/// recognized text.
/// </summary>
public sealed class MicrophoneSignalMeter
{
    private static readonly TimeSpan ColumnDuration = TimeSpan.FromMilliseconds(25);
    private static readonly TimeSpan QuietDelay = TimeSpan.FromSeconds(3);
    public readonly record struct Peak(double Low, double High);
    public const int WaveformColumns = 320;
    private const int SamplesPerColumn = 400; // 25 ms at 16 kHz
    private readonly (long Sequence, Peak Value)[] waveform = new (long, Peak)[WaveformColumns];
    private long nextColumn;
    private TimeSpan lastAudibleFrame;

    /// <summary>Folds a PCM16 frame into the waveform columns.</summary>
    public void Observe(ReadOnlySpan<byte> pcm, TimeSpan elapsed)
    {
        int count = pcm.Length / 2;
        if (count is 0) return;
        double mean = 0;
        double energy = 0;
        for (int offset = 0; offset < count; offset++)
        {
            double sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(offset * 2)) / 32768d;
            mean += sample;
            energy += sample * sample;
        }
        mean /= count;
        double level = Math.Max(0, energy / count - mean * mean);
        // The level is the frame's variance, which is its power with the DC offset removed,
        // expressed in dBFS; a silent frame gives the log of 0, which is negative infinity, so it
        // never counts as audible.
        if (10 * Math.Log10(level) >= -48) lastAudibleFrame = elapsed;
        // Rounds up, so a 450-sample frame fills 2 columns, and the second column holds only 50
        // samples.
        int frameColumns = (count + SamplesPerColumn - 1) / SamplesPerColumn;
        long frameColumn = (elapsed.Ticks + ColumnDuration.Ticks / 2) / ColumnDuration.Ticks;
        // The frame is placed so it ends at elapsed rounded to the nearest column, but never
        // before nextColumn, so a late or overlapping frame cannot overwrite columns already
        // written.
        long firstColumn = Math.Max(nextColumn, frameColumn - frameColumns);
        for (int column = 0; column < frameColumns; column++)
        {
            double low = 0;
            double high = 0;
            int first = column * SamplesPerColumn;
            int last = Math.Min(first + SamplesPerColumn, count);
            for (int sample = first; sample < last; sample++)
            {
                double value = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(sample * 2)) / 32768d - mean;
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }
            long sequence = firstColumn + column;
            waveform[sequence % WaveformColumns] = (sequence, new Peak(low, high));
        }
        nextColumn = firstColumn + frameColumns;
    }

    public bool IsQuiet(TimeSpan elapsed) => elapsed - lastAudibleFrame >= QuietDelay;

    /// <summary>Copies the newest columns into a caller-owned scratch buffer: zero allocation per repaint.</summary>
    public void CopyWaveform(TimeSpan elapsed, Span<Peak> destination)
    {
        long now = elapsed.Ticks / ColumnDuration.Ticks;
        long firstColumn = Math.Max(nextColumn, now) - destination.Length;
        for (int offset = 0; offset < destination.Length; offset++)
        {
            long sequence = firstColumn + offset;
            destination[offset] = default;
            // A slot whose stamp differs from the requested sequence is returned as a zero peak;
            // this covers slots never written and those overwritten after more than 320 columns.
            if (sequence >= 0 && waveform[sequence % WaveformColumns] is var item && item.Sequence == sequence)
                destination[offset] = item.Value;
        }
    }
}
