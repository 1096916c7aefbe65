/*
 * Reads the clipboard into a ClipboardContent that holds at most one of PNG bytes, text or a file
 * list. Formats are tried in priority order: raw PNG, then a bitmap or DIB re-encoded to PNG, then
 * dropped files, then Unicode text. Every image path ends in PngImage checks of bytes and
 * dimensions. ReadAsync must run on the UI thread and retries clipboard access failures, while the
 * helpers turn malformed image data into an ArgumentException or a null result.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using TalveLia.Core;

namespace TalveLia.Desktop;

public sealed record ClipboardContent(
    byte[]? Png,
    string? Text,
    string[]? Files = null);

/// <summary>Безопасный адаптер системного буфера обмена.</summary>
public static class ClipboardPaste
{
    const int MaxPngBytes = PngImage.MaxBytes;

    public static async Task<ClipboardContent> ReadAsync(
        CancellationToken ct,
        bool textOnly = false)
    {
        if (!Application.Current.Dispatcher.CheckAccess())
            throw new InvalidOperationException("Clipboard требует UI-поток.");
        // The loop runs at most three times. An ExternalException, which includes COM clipboard
        // errors, on attempt 0 or 1 waits 80 ms and retries; one on attempt 2, or any other
        // exception, propagates.
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var data = Clipboard.GetDataObject();
                if (data is null)
                    return new ClipboardContent(null, null);
                // textOnly skips all image and file formats even when they are present.
                if (textOnly)
                    return new ClipboardContent(null, ReadText(data));
                // Raw PNG formats are read without conversion and win over bitmap formats; a
                // malformed payload throws rather than falling back.
                foreach (string format in new[] { "PNG", "image/png" })
                    if (data.GetDataPresent(format, false))
                        return new ClipboardContent(ReadPng(data.GetData(
                            format, false)), null);
                // The bitmap format is requested with conversion allowed and the DIB format
                // without. A failure reading the bitmap is swallowed so the DIB can be tried next.
                bool hasBitmap = data.GetDataPresent(DataFormats.Bitmap, true);
                bool hasDib = data.GetDataPresent(DataFormats.Dib, false);
                if (hasBitmap || hasDib)
                {
                    BitmapSource? source = null;
                    if (hasBitmap)
                    {
                        try
                        {
                            source = data.GetData(
                                DataFormats.Bitmap, true) as BitmapSource;
                        }
                        catch (Exception ex) when (ex is COMException or
                            InvalidOperationException or ArgumentException)
                        { }
                    }
                    if (source is null && hasDib)
                        source = ReadDib(data.GetData(DataFormats.Dib, false));
                    if (source is null)
                        throw new InvalidOperationException(
                            "Не удалось прочитать изображение.");
                    return new ClipboardContent(EncodePng(source), null);
                }
                if (data.GetDataPresent(DataFormats.FileDrop, false) &&
                    data.GetData(DataFormats.FileDrop, false)
                        is string[] files && files.Length > 0)
                    return new ClipboardContent(null, null, files);
                return new ClipboardContent(null, ReadText(data));
            }
            catch (ExternalException) when (attempt < 2)
            {
                await Task.Delay(80, ct);
            }
        }
    }

    static string? ReadText(System.Windows.IDataObject data)
    {
        string? text = data.GetData(DataFormats.UnicodeText, true) as string;
        // Text over 65536 characters is rejected outright; a null result means no text format was
        // present.
        if (text is not null && text.Length > 65536)
            throw new ArgumentException(
                "В буфере больше 65536 символов. Вставьте меньший фрагмент.");
        return text;
    }

    public static byte[] EncodePng(BitmapSource bitmap)
    {
        // Dimensions are checked before encoding, so an oversized bitmap is rejected without any
        // encoding work.
        PngImage.ValidateDimensions(bitmap.PixelWidth, bitmap.PixelHeight);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new LimitedPngStream();
        try { encoder.Save(stream); }
        catch (Exception) when (stream.LimitExceeded)
        { throw new ArgumentException("PNG превышает 25 МиБ."); }
        byte[] result = stream.ToArray();
        PngImage.Validate(result);
        return result;
    }

    static BitmapSource? ReadDib(object? value)
    {
        // Only a MemoryStream of 40 bytes to 50 MiB is accepted; 40 bytes is the smallest info
        // header that the fields below need.
        if (value is not MemoryStream ms || ms.Length < 40 ||
            ms.Length > 50L * 1024 * 1024)
            return null;
        var raw = ms.ToArray();
        // These are the standard bitmap info header fields: header size, bits per pixel,
        // compression and colors used.
        int headerSize = BitConverter.ToInt32(raw, 0);
        int bitCount = BitConverter.ToUInt16(raw, 14);
        int compression = BitConverter.ToInt32(raw, 16);
        int colors = BitConverter.ToInt32(raw, 32);
        if (headerSize < 40 || headerSize > raw.Length || colors < 0 || colors > 256)
            return null;
        // Compression 3 with a 40-byte header means three 4-byte color masks follow the header.
        int maskSize = headerSize == 40 && compression == 3 ? 12 : 0;
        // When colors used is 0, an image of 8 bits or fewer has a full palette of 2^bits entries
        // at 4 bytes each; deeper images have none.
        int palette = (colors == 0 && bitCount <= 8 ? 1 << bitCount : colors) * 4;
        // Example: header 40, bit count 8, colors 0 gives 14+40+0+1024=1078. Header 40,
        // compression 3, bit count 32 gives 14+40+12+0=66.
        long pixelOffset = 14L + headerSize + maskSize + palette;
        if (pixelOffset > 14L + raw.Length)
            return null;
        // A clipboard DIB lacks the 14-byte file header that BmpBitmapDecoder expects, so one is
        // prepended. It holds the signature, the total file size at byte 2 and the pixel data
        // offset at byte 10, with the reserved bytes left zero.
        byte[] file = new byte[14 + raw.Length];
        file[0] = 0x42; file[1] = 0x4D;
        BitConverter.GetBytes(file.Length).CopyTo(file, 2);
        BitConverter.GetBytes((int)pixelOffset).CopyTo(file, 10);
        raw.CopyTo(file, 14);
        try
        {
            var decoder = new BmpBitmapDecoder(new MemoryStream(file, false),
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            return decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
        }
        catch (Exception ex) when (ex is NotSupportedException or
            FileFormatException or ArgumentException or IOException or COMException)
        {
            // Undecodable data yields null, so the caller reports a generic read failure.
            return null;
        }
    }

    static byte[] ReadPng(object? value)
    {
        byte[] bytes;
        if (value is byte[] inline)
        {
            if (inline.Length > MaxPngBytes)
                throw new ArgumentException("PNG превышает 25 МиБ.");
            bytes = inline.ToArray();
        }
        else if (value is Stream stream && stream.CanSeek && stream.CanRead)
        {
            long length = stream.Length;
            if (length < 1 || length > MaxPngBytes)
                throw new ArgumentException(
                    "Нужен PNG размером до 25 МиБ.");
            // The stream is read from its start, and its position is restored afterwards even on
            // failure.
            long start = stream.Position;
            try
            {
                stream.Position = 0;
                bytes = new byte[(int)length];
                stream.ReadExactly(bytes);
            }
            finally { stream.Position = start; }
        }
        else
            throw new ArgumentException(
                "Не удалось прочитать PNG из буфера обмена. "
                + "Скопируйте изображение ещё раз.");
        PngImage.Validate(bytes);
        // Decoding here only proves the PNG loads and checks its frame size; the bytes read
        // earlier are what is returned.
        try
        {
            using var ms = new MemoryStream(bytes, false);
            var decoder = new PngBitmapDecoder(
                ms, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
                throw new FileFormatException();
            PngImage.ValidateDimensions(
                decoder.Frames[0].PixelWidth,
                decoder.Frames[0].PixelHeight);
        }
        catch (Exception ex) when (ex is NotSupportedException or
            FileFormatException or ArgumentException or IOException)
        {
            // Decoder failures become one ArgumentException that keeps the cause as its inner
            // exception.
            throw new ArgumentException(
                "PNG в буфере обмена повреждён. Скопируйте изображение ещё раз.",
                ex);
        }
        return bytes;
    }
    /// <summary>
    /// Caps what the encoder can write. Each write path and SetLength throw once the end would pass
    /// MaxPngBytes, and they set LimitExceeded so EncodePng can tell this failure apart from
    /// others.
    /// </summary>
    sealed class LimitedPngStream:MemoryStream
    {
        public bool LimitExceeded{get;private set;}
        void Check(long count)
        {
            // The check is by end position, not total bytes written: at position 100, writing
            // count bytes fails if 100 + count exceeds the cap.
            if(Position+count>MaxPngBytes)
            {
                LimitExceeded=true;
                throw new ArgumentException("PNG превышает 25 МиБ.");
            }
        }
        public override void Write(byte[] buffer, int offset, int count)
        {Check(count);base.Write(buffer,offset,count);}
        public override void Write(ReadOnlySpan<byte> buffer)
        {Check(buffer.Length);base.Write(buffer);}
        public override void WriteByte(byte value)
        {Check(1);base.WriteByte(value);}
        public override void SetLength(long value)
        {
            if(value>MaxPngBytes)
            {
                LimitExceeded=true;
                throw new ArgumentException("PNG превышает 25 МиБ.");
            }
            base.SetLength(value);
        }
    }
}
