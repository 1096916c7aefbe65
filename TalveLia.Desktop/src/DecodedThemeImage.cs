namespace TalveLia.Desktop;

/// <summary>Кадры картинки темы и задержки между ними.</summary>
sealed record DecodedThemeImage(IReadOnlyList<System.Windows.Media.Imaging.BitmapSource> Frames,
    IReadOnlyList<TimeSpan> Delays);
