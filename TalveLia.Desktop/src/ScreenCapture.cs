/*
 * Copies the whole virtual screen into a frozen WPF bitmap through GDI and returns it together
 * with the screen rectangle it came from. A memory device context and a compatible bitmap are
 * created from the screen context, and the screen is blitted into the bitmap. The bitmap is then
 * converted to a BitmapSource, and the finally block releases every native handle it acquired
 * whether or not a step failed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace TalveLia.Desktop;

/// <summary>
/// Image holds the pixels, and Bounds says where they lie in screen coordinates;
/// RegionCaptureWindow uses Bounds to place itself over the capture.
/// </summary>
public sealed record ScreenShot(BitmapSource Image, Int32Rect Bounds);

/// <summary>Захват виртуального экрана средствами GDI.</summary>
public static class ScreenCapture
{
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x4000_0000; // включает прозрачные overlay-окна в статический снимок

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);

    public static ScreenShot CaptureVirtualScreen()
    {
        // The origin and size of the captured area come from four system metrics; a width or
        // height below 1 aborts with an exception.
        int left = GetSystemMetrics(76), top = GetSystemMetrics(77), width = GetSystemMetrics(78), height = GetSystemMetrics(79);
        if (width < 1 || height < 1) throw new InvalidOperationException("Не удалось определить размер экрана.");

        var screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = IntPtr.Zero, bitmap = IntPtr.Zero, oldBitmap = IntPtr.Zero;
        try
        {
            memoryDc = CreateCompatibleDC(screenDc);
            bitmap = CreateCompatibleBitmap(screenDc, width, height);
            // A zero handle from either call means failure, reported with the Win32 error code.
            if (memoryDc == IntPtr.Zero || bitmap == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            oldBitmap = SelectObject(memoryDc, bitmap);
            if (!BitBlt(memoryDc, 0, 0, width, height, screenDc, left, top, SrcCopy | CaptureBlt))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The bitmap is deselected from the memory context before conversion, and oldBitmap is
            // cleared so the finally block does not select it again.
            SelectObject(memoryDc, oldBitmap);
            oldBitmap = IntPtr.Zero;

            var image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image read-only and usable across threads.
            image.Freeze();
            return new(image, new(left, top, width, height));
        }
        finally
        {
            // The original bitmap is restored here only if an exception was thrown before it was
            // put back.
            if (oldBitmap != IntPtr.Zero) SelectObject(memoryDc, oldBitmap);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }
}
