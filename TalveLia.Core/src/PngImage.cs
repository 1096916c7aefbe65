/*
 * Checks a PNG's byte size and header, then reads its width and height from the IHDR chunk, and
 * throws ArgumentException on any failure.
 */
using System.Buffers.Binary;

namespace TalveLia.Core;

/// <summary>Validates the closed PNG set accepted by the terminal paste pipeline.</summary>
public static class PngImage
{
    public const int MaxBytes = 25 * 1024 * 1024;

    public static void Validate(byte[] bytes)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // 33 bytes is the least that can hold the signature, the IHDR length and type fields, its
        // 13 data bytes and its CRC. The length field must be exactly 13.
        if (bytes.Length < 33 || bytes.Length > MaxBytes || !bytes.AsSpan(0, 8).SequenceEqual(signature)
            || BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8, 4)) != 13
            || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            throw new ArgumentException("Нужен PNG размером до 25 МиБ.");
        var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
        ValidateDimensions(width, height);
    }

    public static void ValidateDimensions(long width, long height)
    {
        // Multiplying as long keeps width*height from overflowing. For example, 16384 by 4000
        // gives 65,536,000 pixels and fails even though both sides pass.
        if (width is < 1 or > 16_384 || height is < 1 or > 16_384 || width * height > 64_000_000L)
            throw new ArgumentException("Изображение слишком большое: максимум 16384 по стороне и 64 млн пикселей.");
    }
}
