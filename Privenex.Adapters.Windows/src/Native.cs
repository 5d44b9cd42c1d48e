/*
 * Declares the user32, gdi32 and kernel32 calls the Windows adapters use, plus wrappers that turn
 * raw results into bools, strings or null. Keyboard input is built as Input values with Key or
 * Unicode and sent as one batch through Send. The window helpers hide buffer sizing and handle
 * cleanup from callers. The GDI imports leave cleanup to callers, who must release or delete each
 * DC and bitmap they obtain.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Privenex.Adapters.Windows;

/// <summary>user32, gdi32 and kernel32 calls the desktop glue uses. Windows only.</summary>
internal static class Native
{
    public const uint WmClose = 0x0010;
    public const int VkControl = 0x11;
    public const int VkReturn = 0x0D;
    private const uint WmNull = 0x0000, SmtoAbortIfHung = 0x0002;
    /// <summary>
    /// Key and Unicode build events from these; KeyEventUnicode makes an event carry a character in
    /// Scan instead of a virtual-key code.
    /// </summary>
    private const uint InputKeyboard = 1, KeyEventKeyUp = 0x0002, KeyEventUnicode = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    public struct Input
    {
        /// <summary>
        /// Tells SendInput which union member to read; Key and Unicode both set InputKeyboard.
        /// </summary>
        public uint Type;
        /// <summary>
        /// Both union members sit at offset 0, so the union takes MouseInput's size: in a 64-bit
        /// process that is 32 bytes, and Input is 40 (4 for Type, 4 padding, 32).
        /// </summary>
        public InputUnion U;
    }

    /// <summary>The INPUT union, sized by its largest member (the mouse input).</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public KeyboardInput Keyboard;
        [FieldOffset(0)] public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        /// <summary>
        /// ExtraInfo is pointer-sized, so this layout and MouseInput's differ between 32- and
        /// 64-bit processes.
        /// </summary>
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput
    {
        public int Dx, Dy;
        public uint MouseData, Flags, Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo
    {
        /// <summary>
        /// Must hold the struct's byte size, 40 (4 + 16 + 16 + 4), before GetMonitorInfo is called.
        /// </summary>
        public int Size;
        public Rect Monitor, Work;
        public uint Flags;
    }

    public static Input Key(int vk, bool up) => new()
    {
        Type = InputKeyboard,
        U = new InputUnion { Keyboard = new KeyboardInput { Vk = (ushort)vk, Flags = up ? KeyEventKeyUp : 0 } },
    };

    /// <summary>
    /// Puts one UTF-16 code unit in Scan and leaves Vk zero, so a surrogate pair takes two down/up
    /// pairs.
    /// </summary>
    public static Input Unicode(char c, bool up) => new()
    {
        Type = InputKeyboard,
        U = new InputUnion { Keyboard = new KeyboardInput { Scan = c, Flags = KeyEventUnicode | (up ? KeyEventKeyUp : 0) } },
    };

    /// <summary>True when every input was sent.</summary>
    public static bool Send(Input[] inputs) =>
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;

    /// <summary>Whether the window's thread answers a null message within the time.</summary>
    public static bool IsResponsive(nint hwnd, int ms) =>
        SendMessageTimeout(hwnd, WmNull, 0, 0, SmtoAbortIfHung, (uint)ms, out _) != 0;

    /// <summary>
    /// Posts with zero wParam and lParam and returns without waiting for the window to handle the
    /// message.
    /// </summary>
    public static bool PostMessage(nint hwnd, uint msg) => PostMessage(hwnd, msg, 0, 0);

    public static string WindowText(nint hwnd)
    {
        var length = GetWindowTextLength(hwnd);
        // A length of 0 or less (no title, or a failed call) gives an empty string without a
        // second call.
        if (length <= 0) return string.Empty;
        // The extra slot leaves room for the terminating null that GetWindowText writes.
        var sb = new StringBuilder(length + 1);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static string ClassName(nint hwnd)
    {
        var sb = new StringBuilder(256);
        // GetClassName returns the count of characters copied, and 0 on failure gives an empty
        // string.
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
    }

    public static int ProcessId(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid;
    }

    /// <summary>The full path of a process's image, readable for most processes without admin rights.</summary>
    public static string? ProcessImagePath(int pid)
    {
        var process = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, (uint)pid);
        // OpenProcess returns 0 when the process is gone or access is refused.
        if (process == 0) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // size goes in as the capacity in characters and comes back as the length written.
            var size = (uint)sb.Capacity;
            return QueryFullProcessImageName(process, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// EnumWindows and EnumChildWindows call this once per window; returning false stops the walk.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindowEnabled(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")] public static extern bool EnumChildWindows(nint parent, EnumWindowsProc proc, nint lParam);
    /// <summary>
    /// With no CharSet, these strings are marshalled as ANSI; a null argument matches any class or
    /// title.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint FindWindow(string? className, string? title);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] public static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// size is the byte size of one Input; the return is the number of events inserted.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    /// <summary>
    /// CharSet.Unicode makes the StringBuilder buffers UTF-16, so capacities count characters.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder text, int max);
    /// <summary>
    /// Nonzero when the window's thread handled the message in time; zero on timeout or failure.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    /// <summary>
    /// SelectObject returns the object it replaced, which callers can select back before
    /// DeleteObject and DeleteDC.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] public static extern bool BitBlt(nint dest, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")]
    public static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref uint size);

    /// <summary>
    /// The first eleven fields follow BITMAPINFOHEADER: 12 + 4 + 24 = 40 bytes, and the four
    /// trailing ints add 16 more.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
        // GetDIBits may write a colour table after the header; room for it.
        public int Colors0, Colors1, Colors2, Colors3;
    }
}
