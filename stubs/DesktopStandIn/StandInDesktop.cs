// Stands in for the Windows desktop: user32 windows and processes, the shell's launching of apps
// and files, File Explorer's views, Edge's address bar, window state and position, GDI screen
// capture and the shell's known folders (mapped to real directories under a root passed in).
using Privenex.Adapters.Windows;

namespace DesktopStandIn;

/// <summary>
/// One in-memory desktop of windows and processes, implementing the adapters' seams. Launching
/// through it opens the window the real app would; known folders are real directories.
/// </summary>
public sealed class StandInDesktop : IDesktopUi, IArrangeUi, IPlacementUi, ICalculatorUi, IScreenCapture, IKnownFolders
{
    /// <summary>The screen, and its work area above the taskbar.</summary>
    public static readonly ScreenRect Screen = new(0, 0, 1920, 1080);
    public static readonly ScreenRect WorkArea = new(0, 0, 1920, 1040);

    private static readonly Dictionary<string, string> FolderNames = new(StringComparer.Ordinal)
    {
        ["documents"] = "Documents", ["downloads"] = "Downloads", ["desktop"] = "Desktop",
        ["pictures"] = "Pictures", ["music"] = "Music", ["videos"] = "Videos",
    };

    /// <summary>The programs installed here, by file name.</summary>
    private static readonly HashSet<string> Installed = new(StringComparer.OrdinalIgnoreCase)
        { "calc.exe", "mspaint.exe", "msedge.exe", "explorer.exe" };

    /// <summary>Which app the shell opens a file with, by extension: (app name, process, window class).</summary>
    private static readonly Dictionary<string, (string App, string Process, string Class)> Associations = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = ("Notepad", "notepad", "Notepad"), [".md"] = ("Notepad", "notepad", "Notepad"),
        [".csv"] = ("Excel", "EXCEL", "XLMAIN"), [".xls"] = ("Excel", "EXCEL", "XLMAIN"), [".xlsx"] = ("Excel", "EXCEL", "XLMAIN"),
        [".doc"] = ("Word", "WINWORD", "OpusApp"), [".docx"] = ("Word", "WINWORD", "OpusApp"), [".rtf"] = ("Word", "WINWORD", "OpusApp"),
        [".ppt"] = ("PowerPoint", "POWERPNT", "PPTFrameClass"), [".pptx"] = ("PowerPoint", "POWERPNT", "PPTFrameClass"),
        [".pdf"] = ("Microsoft Edge", "msedge", "Chrome_WidgetWin_1"),
    };

    private readonly string _root;
    private readonly object _gate = new();
    private readonly List<Window> _windows = [];   // bottom to top
    private readonly Dictionary<int, (string Name, string Module)> _processes = [];
    private readonly nint _privenex;
    private int _nextPid = 4000;
    private nint _nextHwnd = 0x10010;

    /// <param name="knownFoldersRoot">Where the known folders live: Documents, Downloads, Desktop,
    /// Pictures, Music and Videos are directories under it, created when missing.</param>
    public StandInDesktop(string knownFoldersRoot)
    {
        _root = Path.GetFullPath(knownFoldersRoot);
        foreach (var name in FolderNames.Values) Directory.CreateDirectory(Path.Combine(_root, name));
        // The assistant's own window, which placement puts new windows beside.
        _privenex = Open("PRIVENEX", "privenex", @"C:\Program Files\PRIVENEX\PRIVENEX.exe", "PRIVENEX", [], 460, 900, 1420, 80).Hwnd;
    }

    // ---- known folders ---------------------------------------------------------------------

    public string? Resolve(string key) => FolderNames.TryGetValue(key, out var name) ? Path.Combine(_root, name) : null;
    public string? ResolveSecondary(string key) => null;
    public string? KnownFolderPath(string key) => Resolve(key);
    public string? KnownFolderSecondaryPath(string key) => ResolveSecondary(key);

    // ---- processes and the shell -----------------------------------------------------------

    /// <summary>An installed program (by file name, outside the alias folder), or a real file.</summary>
    public bool FileExists(string path) =>
        (Installed.Contains(FileName(path)) && !path.Replace('/', '\\').Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
        || File.Exists(path);

    public void ShellLaunch(string file, string? arguments = null)
    {
        switch (FileName(file).ToLowerInvariant())
        {
            case "calc.exe":
                // Windows 11 Calculator: a packaged app inside the frame host's window.
                Open("ApplicationFrameWindow", "ApplicationFrameHost", @"C:\Windows\System32\ApplicationFrameHost.exe",
                    "Calculator", ["ApplicationFrameHost", "CalculatorApp"], 320, 500).Calculator = new StandInCalculator();
                break;
            case "mspaint.exe":
                Open("MSPaintApp", "mspaint", @"C:\Windows\System32\mspaint.exe", "Untitled - Paint", ["mspaint"], 1000, 700);
                break;
            case "msedge.exe":
                var url = Unquote((arguments ?? string.Empty).Replace("--new-window", string.Empty).Trim());
                var edge = Open("Chrome_WidgetWin_1", "msedge", @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                    (Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "New tab") + " - Microsoft Edge", ["msedge"], 1200, 800);
                edge.Address = url.Length > 0 ? url : null;
                edge.Tabs = 1;
                break;
            case "explorer.exe":
                var arg = Unquote(arguments ?? string.Empty);
                var path = arg == "shell:MyComputerFolder" ? ExplorerAdapter.ThisPcParsingName : arg;
                // A folder that doesn't exist opens nothing (Explorer shows an error instead).
                if (path != ExplorerAdapter.ThisPcParsingName && !Directory.Exists(path)) break;
                var title = path == ExplorerAdapter.ThisPcParsingName ? "This PC" : Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
                Open("CabinetWClass", "explorer", @"C:\Windows\explorer.exe", title + " - File Explorer", ["explorer"], 900, 600)
                    .Views.Add(path);
                break;
            default:
                // A document opens in the app associated with its extension, titled with its name.
                if (!File.Exists(file) || !Associations.TryGetValue(Path.GetExtension(file), out var app)) break;
                Open(app.Class, app.Process, $@"C:\Program Files\{app.App}\{app.Process}.exe",
                    $"{Path.GetFileName(file)} - {app.App}", [app.Process], 900, 700);
                break;
        }
    }

    public IReadOnlyList<TopWindow> ListTopWindows()
    {
        lock (_gate) return _windows.AsEnumerable().Reverse().Select(w => new TopWindow(w.Hwnd, w.Pid, w.Class)).ToList();
    }

    public ProcessIdentity GetProcessIdentity(int processId)
    {
        lock (_gate) return _processes.TryGetValue(processId, out var p) ? new ProcessIdentity(p.Name, p.Module) : new ProcessIdentity(null, null);
    }

    public bool IsResponsive(nint hwnd) => IsWindow(hwnd);
    public bool IsWindow(nint hwnd) => Find(hwnd) is not null;

    /// <summary>No app here opens a dialog, so every window takes input.</summary>
    public bool IsWindowEnabled(nint hwnd) => IsWindow(hwnd);

    /// <summary>The apps here have nothing unsaved to ask about, so the window closes.</summary>
    public bool PostClose(nint hwnd)
    {
        lock (_gate) return Find(hwnd) is { } w && _windows.Remove(w);
    }

    public int CountBrowserTabs(nint hwnd) => Find(hwnd)?.Tabs ?? 0;
    public IReadOnlyList<string> ProcessNamesInWindow(nint hwnd) => Find(hwnd)?.Processes ?? [];
    public string? ReadBrowserAddress(nint hwnd) => Find(hwnd)?.Address;

    public IReadOnlyList<ShellView> ListExplorerViews()
    {
        lock (_gate) return _windows.SelectMany(w => w.Views.Select(p => new ShellView(w.Hwnd, p))).ToList();
    }

    public bool TitleContains(nint hwnd, string text) =>
        Find(hwnd)?.Title.Contains(text, StringComparison.OrdinalIgnoreCase) == true;

    // ---- window state and position ---------------------------------------------------------

    public bool IsMinimized(nint hwnd) => Find(hwnd)?.Minimized == true;
    public bool IsMaximized(nint hwnd) => Find(hwnd)?.Maximized == true;

    /// <summary>Where the window is: off screen when minimised, the work area when maximised.</summary>
    public ScreenRect? GetWindowRect(nint hwnd) => Find(hwnd) is { } w ? w.Rect : null;
    public ScreenRect? WorkAreaOf(nint hwnd) => IsWindow(hwnd) ? WorkArea : null;
    public nint FindPrivenexWindow() => IsWindow(_privenex) ? _privenex : 0;

    public void Minimize(nint hwnd) => Change(hwnd, w => w.Minimized = true);
    public void Maximize(nint hwnd) => Change(hwnd, w => (w.Minimized, w.Maximized) = (false, true));
    public void Restore(nint hwnd) => Change(hwnd, w => (w.Minimized, w.Maximized) = (false, false));

    public bool Move(nint hwnd, ScreenRect rect) =>
        Change(hwnd, w => (w.Minimized, w.Maximized, w.Normal) = (false, false, rect));

    // ---- Calculator (UI Automation) --------------------------------------------------------

    public bool Has(nint hwnd, string automationId) => Find(hwnd)?.Calculator?.Has(automationId) == true;

    public bool Invoke(nint hwnd, string automationId)
    {
        var calc = Find(hwnd)?.Calculator;
        if (calc is null) return false;
        lock (calc) return calc.Press(automationId);
    }

    public string ReadDisplay(nint hwnd) => Find(hwnd)?.Calculator?.Display(System.Globalization.CultureInfo.CurrentCulture)!;

    public bool SelectMode(nint hwnd, string modeAutomationId) =>
        Find(hwnd)?.Calculator is { } calc && calc.SelectMode(modeAutomationId);

    public void BringToFront(nint hwnd) => Change(hwnd, _ => { });

    // ---- capture (GDI) ---------------------------------------------------------------------

    /// <summary>The screen as drawn now: each visible window, bottom to top, over the wallpaper.</summary>
    public CapturedImage CaptureScreen()
    {
        lock (_gate) return Draw(Screen, _windows.Where(w => !w.Minimized).ToList());
    }

    /// <summary>The window's own pixels, at its own size; nothing for a minimised one.</summary>
    public CapturedImage? CaptureWindow(nint hwnd)
    {
        lock (_gate) return Find(hwnd) is { Minimized: false } w ? Draw(w.Rect, [w]) : null;
    }

    private static CapturedImage Draw(ScreenRect area, IReadOnlyList<Window> windows)
    {
        var (width, height) = (area.Width, area.Height);
        var rgba = new byte[width * height * 4];
        for (var i = 0; i < rgba.Length; i += 4) (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = ((byte)0, (byte)90, (byte)160, (byte)255);
        foreach (var w in windows)
        {
            var r = w.Rect;
            // A colour of the window's own, and a darker title bar 30 px high.
            var (cr, cg, cb) = ((byte)(w.Hwnd * 37), (byte)(w.Hwnd * 91), (byte)(w.Hwnd * 53));
            for (var y = Math.Max(r.Top, area.Top); y < Math.Min(r.Bottom, area.Bottom); y++)
            {
                var bar = y - r.Top < 30;
                for (var x = Math.Max(r.Left, area.Left); x < Math.Min(r.Right, area.Right); x++)
                {
                    var o = ((y - area.Top) * width + (x - area.Left)) * 4;
                    (rgba[o], rgba[o + 1], rgba[o + 2]) = bar ? ((byte)(cr / 2), (byte)(cg / 2), (byte)(cb / 2)) : (cr, cg, cb);
                }
            }
        }
        return new CapturedImage(width, height, Png.Encode(width, height, rgba));
    }

    // ---- the model -------------------------------------------------------------------------

    /// <summary>Starts a process showing one new top-level window, cascading from the top left unless placed.</summary>
    private Window Open(string cls, string process, string module, string title, List<string> processes,
        int width, int height, int? left = null, int? top = null)
    {
        lock (_gate)
        {
            var pid = _nextPid++;
            _processes[pid] = (process, module);
            var offset = 40 * (_windows.Count % 10);
            var w = new Window(_nextHwnd, pid, cls, title, processes)
                { Normal = ScreenRect.FromSize(left ?? 80 + offset, top ?? 60 + offset, width, height) };
            _nextHwnd += 0x10;
            _windows.Add(w);
            return w;
        }
    }

    private Window? Find(nint hwnd)
    {
        lock (_gate) return _windows.FirstOrDefault(w => w.Hwnd == hwnd);
    }

    /// <summary>Changes a window and brings it to the top, as activating it would.</summary>
    private bool Change(nint hwnd, Action<Window> change)
    {
        lock (_gate)
        {
            var w = Find(hwnd);
            if (w is null) return false;
            change(w);
            _windows.Remove(w);
            _windows.Add(w);
            return true;
        }
    }

    private static string FileName(string path) => path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

    private static string Unquote(string text) =>
        text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1].Replace("\\\"", "\"") : text;

    private sealed class Window(nint hwnd, int pid, string cls, string title, List<string> processes)
    {
        public nint Hwnd { get; } = hwnd;
        public int Pid { get; } = pid;
        public string Class { get; } = cls;
        public string Title { get; } = title;
        public List<string> Processes { get; } = processes;
        public List<string> Views { get; } = [];
        public string? Address { get; set; }
        public int Tabs { get; set; }
        public bool Minimized { get; set; }
        public bool Maximized { get; set; }
        public ScreenRect Normal { get; set; }
        public StandInCalculator? Calculator { get; set; }

        public ScreenRect Rect => Minimized ? ScreenRect.FromSize(-32000, -32000, 160, 28)
            : Maximized ? WorkArea : Normal;
    }
}
