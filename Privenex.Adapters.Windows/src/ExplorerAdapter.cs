/*
 * Opens or lists one of a fixed set of Windows known folders, optionally narrowed by a subpath,
 * and closes or arranges File Explorer windows it opened. Open resolves the folder to a path and
 * records the existing top-level windows and how many Explorer views per window show that path. It
 * then launches explorer.exe and polls until some window shows more views of the path than before,
 * and claims that window for the session. List reads the resolved directory through
 * IDirectoryProbe without launching anything, then sorts, caps and hashes the entries. Close and
 * arrange go through Desktop, with RefuseExplorerClose deciding when a close is refused.
 */
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Privenex.Adapters.Windows;

public sealed class ExplorerAdapter : IAdapter
{
    public const string AdapterId = "windows.explorer";
    /// <summary>The This PC folder identifier.</summary>
    public const string ThisPc = "this_pc";
    /// <summary>
    /// Used as Open's path for This PC instead of a known-folder path. Explorer view paths are
    /// compared against it.
    /// </summary>
    public const string ThisPcParsingName = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
    /// <summary>
    /// Caps the entries List returns, though the total count still covers every kept entry.
    /// </summary>
    public const int MaxListEntries = 500;

    /// <summary>
    /// Ordinal comparison, so "Documents" or "DOWNLOADS" is rejected and only these lowercase ids
    /// are accepted.
    /// </summary>
    private static readonly HashSet<string> Folders = new(StringComparer.Ordinal)
        { "documents", "downloads", "desktop", "pictures", "music", "videos", ThisPc };

    private readonly IDesktopUi _ui;
    private readonly IArrangeUi _arrange;
    private readonly WindowPlacer _placer;
    private readonly IDirectoryProbe _fs;
    private readonly TimeSpan _wait;
    private readonly ILogger _log;

    public IReadOnlyCollection<string> Capabilities { get; } = ["folder.open", "folder.list", "window.close",
        "window.arrange"];

    public IReadOnlyCollection<string> LaunchableAppIds { get; } = [];

    public ExplorerAdapter(
        IDesktopUi? ui = null,
        TimeSpan? wait = null,
        ILogger? logger = null,
        WindowPlacer? placer = null,
        IDirectoryProbe? fs = null,
        IArrangeUi? arrange = null)
    {
        _arrange = arrange ?? new Win32PlacementUi();
        _placer = placer ?? WindowPlacer.Off;
        _fs = fs ?? new FileSystemProbe();
        _ui = ui ?? new Win32DesktopUi();
        _wait = wait ?? TimeSpan.FromSeconds(10);
        _log = logger ?? NullLogger.Instance;
    }

    public string Id => AdapterId;
    /// <summary>The adapter version.</summary>
    public string Version => "0.1.0";

    /// <summary>
    /// Healthy when explorer.exe exists in the Windows folder. Nothing is launched.
    /// </summary>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_ui.FileExists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")));

    /// <summary>
    /// folder.list gets no cancellation token beyond the Task.Run start, because it only reads the
    /// file system.
    /// </summary>
    public Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken = default) =>
        invocation.Capability switch
        {
            "folder.open" => Task.Run(() => Open(invocation, cancellationToken), cancellationToken),
            "folder.list" => Task.Run(() => List(invocation), cancellationToken),
            "window.close" => Task.Run(() => Desktop.CloseOwnWindow(
                _ui, invocation, _log, RefuseExplorerClose, cancellationToken), cancellationToken),
            "window.arrange" => Task.Run(() => Desktop.ArrangeOwnWindow(
                _ui, _arrange, invocation, _log, cancellationToken), cancellationToken),
            _ => throw new AdapterException(IpcErrorCode.UnsupportedCapability, "This step is not supported for folders.")
        };

    // A tab in another File Explorer window, or a new file view inside a window that was already open, is someone else's
    // window even though it shows our folder; only refuse a close that could discard unrelated tabs.
    private string? RefuseExplorerClose(DesktopSession session, nint hwnd)
    {
        // The session flag comes from Open, which sets it only when the view appeared in a window
        // that didn't exist before launch.
        if (!session.NewTopLevelWindow)
        {
            return "That folder opened as a tab in a window you already had, so I won't close that window.";
        }

        // Counts Explorer views whose window is this one, so a window that now has two tabs, in
        // any folder, gives 2 and the close is refused.
        int views = _ui.ListExplorerViews().Count(view => view.Hwnd == hwnd);

        return views > 1
            ? "That File Explorer window now has other tabs open, so I left it for you to close."
            : null;
    }

    /// <summary>Lists a known folder's direct children, directories first then files, case-insensitive by name,
    /// capped at <see cref="MaxListEntries"/>.</summary>
    private AdapterOutcome List(AdapterInvocation inv)
    {
        string folder = inv.RequireString("folder");
        // This PC has no folder of its own to enumerate, so it is refused rather than falling back to some other
        // folder's children.
        if (!Folders.Contains(folder) || folder == ThisPc)
        {
            throw new AdapterException(IpcErrorCode.ArgsInvalid,
                folder == ThisPc ? "This PC isn't a folder I can list; try Documents or Downloads." :
                    "That folder is not one I can list.");
        }

        // The path must be non-empty, fully qualified and an existing directory before anything is
        // listed from it.
        string path = _ui.KnownFolderPath(folder);
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || !_fs.DirectoryExists(path))
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, "That folder could not be found on this PC.");
        }

        // A missing or empty subpath lists the known folder itself.
        string? subpath = inv.Arguments["subpath"]?.GetValue<string>();
        FuzzyMatch? fuzzy = null;
        if (!string.IsNullOrEmpty(subpath))
        {
            // Resolves under the known folder, with its secondary path also passed in. The outcome
            // is logged as found, suggested or none together with the suggestion count. Any fuzzy
            // match is kept so the evidence text can mention it.
            SubpathResult sub = SubpathResolver.ResolveWithSecondary(path, _ui.KnownFolderSecondaryPath(folder), subpath, _fs, DisplayName(folder));
            fuzzy = sub.Fuzzy;
            AdapterLog.DesktopVerify(_log, "folder.resolve", sub.Found, sub.Found ? "found" : sub.Suggestions.Count > 0 ? "suggested" : "none", sub.Suggestions.Count);
            if (!sub.Found)
            {
                throw new AdapterException(IpcErrorCode.ArgsInvalid, SubpathResolver.NotFoundMessage(sub));
            }

            path = sub.Path;
        }

        // ordered keeps every valid entry, so the total and the truncated flag reflect the full
        // directory, not just the first 500.
        List<DirectoryEntry> ordered = _fs.ListEntries(path)
            // Empty names and names longer than a path component can be are left out.
            .Where(e => e.Name is { Length: > 0 and <= 260 })
            .OrderBy(e => e.IsDirectory ? 0 : 1)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Folders get a null size. For example, 600 valid entries yield 500 listed, a total of 600
        // and truncated true.
        List<LocalEntry> entries = ordered.Take(MaxListEntries)
            .Select(e => new LocalEntry(e.Name, e.IsDirectory ? "folder" : "file", e.IsDirectory ? null : e.SizeBytes, e.ModifiedAt))
            .ToList();
        var listing = LocalData.FolderListing(entries, ordered.Count, ordered.Count > MaxListEntries);

        // The evidence pins the actual listing. '|' cannot appear in a Windows filename.
        string digest = string.Join('\n', entries.Select(e => $"{e.Type}|{e.Name}|{e.SizeBytes?.ToString(CultureInfo.InvariantCulture) ?? "-"}"));
        bool truncated = ordered.Count > MaxListEntries;
        AdapterLog.DesktopVerify(_log, inv.Capability, true, truncated ? "truncated" : "complete", ordered.Count);
        int folderCount = entries.Count(e => e.Type == "folder");

        // List claims no session and reads no session key, so it can repeat freely and returns
        // Passed directly.
        return new AdapterOutcome(
            VerificationStatus.Passed,
            [
                new VerificationCheck("folder_resolved", true, "Folder resolved inside the Windows known folder"),
                new VerificationCheck("listing_read", true,
                    $"{folderCount} folders and {entries.Count - folderCount} files listed" +
                    (truncated ? $" (first {MaxListEntries} of {ordered.Count})" : string.Empty)),
            ],
            new IpcEvidence(Evidence.Sha256Hex(digest), "fs.listing",
                $"Folder listing with {entries.Count} entries" + FuzzyMatch.SuffixOf(fuzzy), DateTimeOffset.UtcNow))
        {
            LocalData = listing,
        };
    }

    /// <summary>
    /// Any id not listed, including this_pc, shows as "This PC".
    /// </summary>
    public static string DisplayName(string folder) => folder switch
    {
        "documents" => "Documents",
        "downloads" => "Downloads",
        "desktop" => "Desktop",
        "pictures" => "Pictures",
        "music" => "Music",
        "videos" => "Videos",
        _ => "This PC"
    };

    public static bool SamePath(string? a, string? b) => a is not null &&
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
            StringComparison.OrdinalIgnoreCase);

    private AdapterOutcome Open(AdapterInvocation inv, CancellationToken ct)
    {
        string folder = inv.RequireString("folder");
        string sessionKey = inv.RequireString("sessionKey");
        // Unlike List, Open accepts this_pc.
        if (!Folders.Contains(folder))
        {
            throw new AdapterException(IpcErrorCode.ArgsInvalid, "That folder is not one I can open.");
        }

        Desktop.RejectDuplicate(inv, sessionKey);

        // This PC skips the fully-qualified check because its parsing name is not a file-system
        // path.
        string path = folder == ThisPc ? ThisPcParsingName : _ui.KnownFolderPath(folder);
        if (string.IsNullOrEmpty(path) || (folder != ThisPc && !Path.IsPathFullyQualified(path)))
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, "That folder could not be found on this PC.");
        }

        string? subpath = inv.Arguments["subpath"]?.GetValue<string>();
        FuzzyMatch? fuzzy = null;
        if (!string.IsNullOrEmpty(subpath))
        {
            // Refused here because SubpathResolver would need a real folder to resolve against.
            if (folder == ThisPc)
            {
                // Only drives are children of This PC, so there is nothing bounded under it to resolve against.
                throw new AdapterException(IpcErrorCode.ArgsInvalid,
                    "This PC has no folders of its own to open; try Documents or Downloads.");
            }

            SubpathResult sub = SubpathResolver.ResolveWithSecondary(path, _ui.KnownFolderSecondaryPath(folder), subpath, _fs, DisplayName(folder));
            fuzzy = sub.Fuzzy;
            AdapterLog.DesktopVerify(_log, "folder.resolve", sub.Found, sub.Found ? "found" : sub.Suggestions.Count > 0 ? "suggested" : "none", sub.Suggestions.Count);
            if (!sub.Found)
            {
                throw new AdapterException(IpcErrorCode.ArgsInvalid, SubpathResolver.NotFoundMessage(sub));
            }

            path = sub.Path;
        }

        var stopwatch = Stopwatch.StartNew();
        HashSet<nint> beforeTop = _ui.ListTopWindows().Select(w => w.Hwnd).ToHashSet();
        // A per-window count of views already showing the path, so an existing view of the same
        // folder is never mistaken for the new one.
        Dictionary<nint, int> beforeViews = CountMatching(_ui.ListExplorerViews(), path);

        // shell: resolves in explorer.exe itself, so it works on localized Windows where "This PC" has no
        // English path name; the opened window's location is still verified below, not assumed from this.
        _ui.ShellLaunch(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            folder == ThisPc ? "shell:MyComputerFolder" : PackagedAppPaths.QuoteArgument(path));

        ShellView? ours = null;
        int newViews = 0;
        // Uses PollUntil's default interval. Its result is ignored because ours alone records
        // success.
        Desktop.PollUntil(() =>
        {
            Dictionary<nint, int> afterViews = CountMatching(_ui.ListExplorerViews(), path);
            // The net change across all windows, used only for logging, and it can be negative if
            // views closed meanwhile.
            newViews = afterViews.Values.Sum() - beforeViews.Values.Sum();
            // Prefer a brand-new window, but an existing Explorer window may open the folder as a fresh tab first.
            foreach ((nint hwnd, int after) in afterViews.OrderBy(kv => beforeTop.Contains(kv.Key) ? 1 : 0))
            {
                // For example, a window that showed Downloads in one tab before and shows it in
                // two now counts as opened here.
                if (after > beforeViews.GetValueOrDefault(hwnd))
                {
                    ours = new ShellView(hwnd, path);
                    return true;
                }
            }

            return false;
        }, _wait, ct);
        AdapterLog.DesktopLaunch(_log, inv.Capability, newViews, ours is not null, stopwatch.ElapsedMilliseconds);

        if (ours is null)
        {
            throw Desktop.Uncertain("File Explorer did not show the folder in time.",
                [new VerificationCheck("view_shows_folder", false, "No new File Explorer view showed the requested folder")]);
        }

        // False means the folder appeared as an extra view in a window that already existed. The
        // session records this so a later close is refused.
        bool newWindow = !beforeTop.Contains(ours.Hwnd);
        bool responsive = Desktop.Responsive(_ui, ours.Hwnd, ct);
        List<VerificationCheck> checks =
        [
            new VerificationCheck("folder_resolved", true, "Folder resolved from the Windows known-folder registry"),
            new VerificationCheck("view_shows_folder", true, "A new File Explorer view shows exactly the requested folder"),
            new VerificationCheck("view_is_new", true, newWindow ? "Opened in a new window" : "Opened as a new tab in an existing File Explorer window"),
            new VerificationCheck("window_responsive", responsive, responsive ? "Window answered within 4 s" : "Window did not answer within 4 s"),
        ];

        string digest = Evidence.Sha256Hex(path);
        // The session is claimed before the responsiveness result is acted on, so even an
        // unresponsive window is recorded for the session before the Uncertain error is thrown.
        Desktop.ClaimSession(inv, sessionKey, new SessionHandle(
            Id, "explorer", 0, ours.Hwnd, null,
            new DesktopSession(folder, ours.Hwnd, newWindow, digest, "CabinetWClass", ["explorer"])));
        AdapterLog.DesktopVerify(_log, inv.Capability, responsive, newWindow ? "new_window" : "new_tab", stopwatch.ElapsedMilliseconds);
        if (!responsive)
        {
            throw new AdapterException(IpcErrorCode.Uncertain,
                "File Explorer opened but is not responding.", false, VerificationStatus.Uncertain, checks);
        }

        // Placement is attempted only for a responsive window. newWindow is passed as
        // createdByPrivenex, so an existing window is marked as not created by the adapter.
        checks.Add(_placer.PlaceAsCheck(ours.Hwnd, newWindow));
        return AdapterOutcome.Verified(checks,
            new IpcEvidence(digest, "shell.windows", "File Explorer shows the requested folder" + FuzzyMatch.SuffixOf(fuzzy), DateTimeOffset.UtcNow));
    }

    /// <summary>Counts, per window, the File Explorer views that show the given path.</summary>
    private static Dictionary<nint, int> CountMatching(IReadOnlyList<ShellView> views, string path) =>
        views.Where(v => SamePath(v.Path, path)).GroupBy(v => v.Hwnd).ToDictionary(g => g.Key, g => g.Count());
}
