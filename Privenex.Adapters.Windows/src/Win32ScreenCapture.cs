namespace Privenex.Adapters.Windows;

/// <summary>GDI captures of the whole (virtual) screen or one window, as PNG. Windows only.</summary>
public sealed class Win32ScreenCapture : IScreenCapture
{
    private const int SmXVirtual = 76, SmYVirtual = 77, SmCxVirtual = 78, SmCyVirtual = 79;
    private const uint SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000, PwRenderFullContent = 2;

    public bool IsMinimized(nint hwnd) => Native.IsIconic(hwnd);

    public CapturedImage CaptureScreen() => Capture(0,
        Native.GetSystemMetrics(SmXVirtual), Native.GetSystemMetrics(SmYVirtual),
        Native.GetSystemMetrics(SmCxVirtual), Native.GetSystemMetrics(SmCyVirtual));

    public CapturedImage? CaptureWindow(nint hwnd) =>
        Native.GetWindowRect(hwnd, out var r) && r.Right > r.Left && r.Bottom > r.Top
            ? Capture(hwnd, 0, 0, r.Right - r.Left, r.Bottom - r.Top)
            : null;

    /// <summary>Copies the pixels (a window renders itself; the screen is blitted) and encodes them.</summary>
    private static CapturedImage Capture(nint hwnd, int x, int y, int width, int height)
    {
        var screen = Native.GetDC(0);
        var memory = Native.CreateCompatibleDC(screen);
        var bitmap = Native.CreateCompatibleBitmap(screen, width, height);
        var old = Native.SelectObject(memory, bitmap);
        try
        {
            if (hwnd != 0) Native.PrintWindow(hwnd, memory, PwRenderFullContent);
            else Native.BitBlt(memory, 0, 0, width, height, screen, x, y, SrcCopy | CaptureBlt);
            Native.SelectObject(memory, old);
            var header = new Native.BitmapInfoHeader
            {
                Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32,
            };
            var bgra = new byte[width * height * 4];
            Native.GetDIBits(memory, bitmap, 0, (uint)height, bgra, ref header, 0);
            for (var i = 0; i < bgra.Length; i += 4)
            {
                (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
                bgra[i + 3] = 255;
            }
            return new CapturedImage(width, height, Png.Encode(width, height, bgra));
        }
        finally
        {
            Native.DeleteObject(bitmap);
            Native.DeleteDC(memory);
            Native.ReleaseDC(0, screen);
        }
    }
}
