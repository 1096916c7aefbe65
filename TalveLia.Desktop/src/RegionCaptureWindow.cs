/*
 * Shows a frozen screenshot across the captured screen area and lets the user drag a rectangle
 * over it. The chosen region comes back as PNG bytes in Png with a true dialog result. Mouse
 * handlers on the canvas update the selection, and UpdateShade redraws the darkened mask, outline
 * and pixel-size badge. Confirm converts the selection from canvas units to image pixels through
 * PixelSelection and then crops. Escape, the right button, or losing activation after having been
 * activated all end the dialog with false, and Finish sets the result at most once.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace TalveLia.Desktop;

/// <summary>Модальный выбор произвольного региона статического снимка с отображением размера в пикселях.</summary>
public sealed class RegionCaptureWindow : Window
{
    private const int WmDpiChanged = 0x02E0;
    private static readonly IntPtr HwndTopmost = new(-1);
    private readonly ScreenShot shot;
    private readonly Canvas canvas = new() { Background = Brushes.Transparent };
    /// <summary>
    /// A semi-transparent black layer covers the canvas except for the selection hole; it is not
    /// hit-testable, so mouse events reach the canvas.
    /// </summary>
    private readonly System.Windows.Shapes.Path shade = new() { Fill = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), IsHitTestVisible = false };
    private readonly Rectangle frame = new() { StrokeThickness = 1.5, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Border sizeBadge = new() { CornerRadius = new(4), Padding = new(6, 2, 6, 2), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly TextBlock sizeText = new() { FontSize = 12, Foreground = Brushes.White };
    /// <summary>
    /// Drag origin in canvas units; it is null when no left-button drag is in progress.
    /// </summary>
    private Point? start;
    /// <summary>
    /// Current selection in canvas units; Rect.Empty means nothing is selected.
    /// </summary>
    private Rect selection = Rect.Empty;
    /// <summary>
    /// activated keeps a deactivation that comes before the first activation from cancelling;
    /// finished blocks a second DialogResult assignment.
    /// </summary>
    private bool activated, finished;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Set only in Confirm, right before Finish(true); otherwise it stays null.
    /// </summary>
    public byte[]? Png { get; private set; }

    public RegionCaptureWindow(ScreenShot shot)
    {
        this.shot = shot;
        Title = "Снимок области · TalveLia";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        FontFamily = new("Segoe UI");
        frame.Stroke = TryFindResource("AccentBrush") as Brush ?? Brushes.Turquoise;
        sizeBadge.Background = new SolidColorBrush(Color.FromArgb(216, 16, 21, 31));
        sizeBadge.Child = sizeText;

        // Stretch.Fill with nearest-neighbor scaling maps the image onto the window without
        // smoothing, so pixels stay sharp when the window covers the captured bounds.
        var screenshot = new Image { Source = shot.Image, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(screenshot, BitmapScalingMode.NearestNeighbor);
        var hint = new Border
        {
            CornerRadius = new(8), Padding = new(14, 8, 14, 8), Margin = new(0, 24, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(224, 16, 21, 31)), IsHitTestVisible = false,
            Child = new TextBlock { Text = "Выделите область мышью · Esc или правая кнопка — отмена", Foreground = Brushes.White, FontSize = 14 }
        };
        canvas.Children.Add(shade);
        canvas.Children.Add(frame);
        canvas.Children.Add(sizeBadge);
        Content = new Grid { Children = { screenshot, canvas, hint } };

        // Temporary placement; the real position and size come from SetWindowPos once the native
        // handle exists.
        Left = 0; Top = 0; Width = 200; Height = 200;
        SourceInitialized += (_, _) =>
        {
            var source = (HwndSource)PresentationSource.FromVisual(this)!;
            source.AddHook(static (IntPtr _, int msg, IntPtr _, IntPtr _, ref bool handled) =>
            {
                // Смена DPI игнорируется, чтобы окно сохранило размер и положение снимка.
                if (msg == WmDpiChanged) handled = true;
                return IntPtr.Zero;
            });
            // SetWindowPos takes screen pixels, so the window lands exactly on shot.Bounds
            // regardless of WPF unit scaling; HwndTopmost keeps it above other windows.
            SetWindowPos(source.Handle, HwndTopmost, shot.Bounds.X, shot.Bounds.Y, shot.Bounds.Width,
                shot.Bounds.Height, 0);
        };
        Loaded += (_, _) => { UpdateShade(); Activate(); Focus(); };
        Activated += (_, _) => activated = true;
        Deactivated += (_, _) => { if (activated) Cancel(); };
        canvas.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(canvas);
            selection = new(start.Value, start.Value);
            // Capturing the mouse keeps move and button-up events coming to the canvas even if the
            // pointer leaves it.
            canvas.CaptureMouse();
            UpdateShade();
        };
        canvas.MouseMove += (_, e) =>
        {
            if (start is { } origin && e.LeftButton == MouseButtonState.Pressed)
            {
                // Building a Rect from two points orders the corners, so dragging up or left still
                // gives a positive width and height.
                selection = new(origin, e.GetPosition(canvas));
                UpdateShade();
            }
        };
        canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (start is null) return;
            canvas.ReleaseMouseCapture();
            selection = new(start.Value, e.GetPosition(canvas));
            start = null;
            Confirm();
        };
        MouseRightButtonUp += (_, _) => Cancel();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Cancel(); } };
    }

    private void Finish(bool result)
    {
        // Результат задаётся один раз и только для показанного окна.
        if (finished || !IsVisible) return;
        finished = true;
        DialogResult = result;
    }

    private void Cancel() => Finish(false);

    private Int32Rect PixelSelection()
    {
        // Before layout, or when there is no selection, this returns Int32Rect.Empty, whose zero
        // size Confirm treats as too small.
        if (selection.IsEmpty || canvas.ActualWidth < 1 || canvas.ActualHeight < 1) return Int32Rect.Empty;
        // Example: a 3840-pixel-wide image on a 1920-unit canvas gives scaleX 2. A selection from
        // X 100.3 to 200.6 then becomes pixels 200 to 402 (floor of 200.6, ceiling of 401.2),
        // widening to whole pixels; clamping keeps the result inside the image.
        double scaleX = shot.Image.PixelWidth / canvas.ActualWidth;
        double scaleY = shot.Image.PixelHeight / canvas.ActualHeight;
        int left = (int)Math.Clamp(Math.Floor(selection.X * scaleX), 0, shot.Image.PixelWidth);
        int top = (int)Math.Clamp(Math.Floor(selection.Y * scaleY), 0, shot.Image.PixelHeight);
        int right = (int)Math.Clamp(Math.Ceiling(selection.Right * scaleX), 0, shot.Image.PixelWidth);
        int bottom = (int)Math.Clamp(Math.Ceiling(selection.Bottom * scaleY), 0, shot.Image.PixelHeight);
        return new(left, top, right - left, bottom - top);
    }

    private void Confirm()
    {
        var pixels = PixelSelection();
        // A selection under 4 pixels in either direction, such as a plain click, is discarded, and
        // the window stays open for another drag.
        if (pixels.Width < 4 || pixels.Height < 4)
        {
            selection = Rect.Empty;
            UpdateShade();
            return;
        }
        if (finished) return;
        try
        {
            Png = ClipboardPaste.EncodePng(new CroppedBitmap(shot.Image, pixels));
            Finish(true);
        }
        catch (ArgumentException exception)
        {
            MessageBox.Show(this, exception.Message, "Снимок области");
            selection = Rect.Empty; UpdateShade();
        }
    }

    private void UpdateShade()
    {
        // Math.Max with 1 keeps the geometry non-degenerate before the canvas has a size.
        var full = new RectangleGeometry(new(0, 0, Math.Max(canvas.ActualWidth, 1), Math.Max(canvas.ActualHeight, 1)));
        if (selection.IsEmpty || selection.Width < 1 || selection.Height < 1)
        {
            shade.Data = full;
            frame.Visibility = sizeBadge.Visibility = Visibility.Collapsed;
            return;
        }
        // Exclude cuts the selection out of the full rectangle, leaving the selected area
        // undimmed.
        shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(selection));
        frame.Visibility = sizeBadge.Visibility = Visibility.Visible;
        Canvas.SetLeft(frame, selection.X); Canvas.SetTop(frame, selection.Y);
        frame.Width = selection.Width; frame.Height = selection.Height;
        var pixels = PixelSelection();
        sizeText.Text = $"{pixels.Width} × {pixels.Height}";
        Canvas.SetLeft(sizeBadge, selection.X);
        // The badge sits 26 units above the selection when the selection starts more than 28 units
        // from the top, otherwise 4 units below its bottom edge.
        Canvas.SetTop(sizeBadge, selection.Y > 28 ? selection.Y - 26 : selection.Bottom + 4);
    }
}
