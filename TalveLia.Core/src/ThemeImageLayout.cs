/*
 * Scales an image to fit inside a slot while keeping its aspect ratio, using the smaller of the
 * two axis ratios.
 */
namespace TalveLia.Core;

/// <param name="Width">Ширина изображения.</param>
/// <param name="Height">Высота изображения.</param>
/// <param name="Left">Отступ малого прямоугольника слева.</param>
/// <param name="Top">Отступ малого прямоугольника сверху.</param>
public readonly record struct UniformImageLayout(double Width, double Height, double Left, double Top);

public static class ThemeImageLayout
{
    public static UniformImageLayout UniformContain(
        double sourceWidth,
        double sourceHeight,
        double slotWidth,
        double slotHeight)
    {
        if (!double.IsFinite(sourceWidth) || sourceWidth <= 0) throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        if (!double.IsFinite(sourceHeight) || sourceHeight <= 0) throw new ArgumentOutOfRangeException(nameof(sourceHeight));
        if (!double.IsFinite(slotWidth) || slotWidth <= 0) throw new ArgumentOutOfRangeException(nameof(slotWidth));
        if (!double.IsFinite(slotHeight) || slotHeight <= 0) throw new ArgumentOutOfRangeException(nameof(slotHeight));

        // A 200×100 image in a 100×100 slot gives ratio 0.5 and a size of 100×50. A 100×200 image
        // gives 50×100.
        var ratio = Math.Min(slotWidth / sourceWidth, slotHeight / sourceHeight);
        var width = sourceWidth * ratio;
        var height = sourceHeight * ratio;
        // Left puts all the spare width before the image, so the image sits at the right edge. Top
        // splits the spare height equally. For the 50×100 case that gives Left 50 and Top 0.
        return new UniformImageLayout(width, height, slotWidth - width, (slotHeight - height) / 2);
    }
}
