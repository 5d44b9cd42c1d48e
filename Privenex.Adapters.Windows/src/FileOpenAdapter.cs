/*
 * Opens one named file from a fixed set of user folders and confirms which window shows it. Open
 * checks the arguments, resolves the folder and an optional subpath, and then finds exactly one
 * direct file whose name matches, which must sit inside the root, have an openable extension and
 * not be a link. It records the top-level windows, hands the file to the shell, and then polls
 * until a window whose title contains the file's stem appears. It claims that window as this
 * step's session under the given key. Close and arrange go through the shared Desktop helpers, and
 * close is refused when the claimed window was not new.
 */
using System.Diagnostics;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Privenex.Adapters.Windows;

/// <summary>
/// Opens a document, spreadsheet, slides deck, PDF, picture or text file from one of
/// the user's known folders. Verified as three facts — the file resolved, a window
/// shows it, and that window answers — and bound to the window that shows it.
/// </summary>
/// <remarks>
/// The name is resolved non-recursively against one of a fixed set of known folders,
/// as exactly one direct file, and a link is refused. The file is handed to the shell
/// to open, and the window that names it afterwards is the one this step claims, so
/// that close only undoes what this step opened.
/// </remarks>
public sealed class FileOpenAdapter : IAdapter
{
    public const string AdapterId = "windows.files";

    /// <summary>The folders this adapter will open a file from — fixed, and the same every install.</summary>
    public static readonly IReadOnlySet<string> Folders = new HashSet<string>(StringComparer.Ordinal)
    { "documents", "downloads", "desktop", "pictures", "music", "videos" };

    private readonly IDesktopUi _ui;
    private readonly IArrangeUi _arrange;
    private readonly WindowPlacer _placer;
    private readonly IDirectoryProbe _fs;
    private readonly IKnownFolders _folders;
    /// <summary>
    /// How long Open polls for a window that names the file. The constructor defaults it to 20
    /// seconds.
    /// </summary>
    private readonly TimeSpan _wait;
    private readonly ILogger _log;

    /// <summary>
    /// ExecuteAsync handles exactly these three capabilities. Any other capability throws
    /// UnsupportedCapability.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } =
        new[] { "file.open", "window.close", "window.arrange" };

    public IReadOnlyCollection<string> LaunchableAppIds { get; } = Array.Empty<string>();

    /// <summary>
    /// Any argument left null falls back to the Win32 implementation, or to the off placer and the
    /// null logger.
    /// </summary>
    public FileOpenAdapter(IDesktopUi? ui = null, TimeSpan? wait = null, ILogger? logger = null,
        WindowPlacer? placer = null, IDirectoryProbe? fs = null, IKnownFolders? folders = null,
        IArrangeUi? arrange = null)
    {
        _ui = ui ?? new Win32DesktopUi();
        _wait = wait ?? TimeSpan.FromSeconds(20);
        _log = logger ?? NullLogger.Instance;
        _placer = placer ?? WindowPlacer.Off;
        _fs = fs ?? new FileSystemProbe();
        _folders = folders ?? Win32KnownFolders.Instance;
        _arrange = arrange ?? new Win32PlacementUi();
    }

    public string Id => AdapterId;
    public string Version => "0.1.0";

    /// <summary>
    /// Always reports healthy, because nothing is probed.
    /// </summary>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken) => Task.FromResult(true);

    public Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken)
    {
        // Each capability runs through Task.Run, because Open blocks while it polls. An unknown
        // capability throws synchronously here instead of returning a faulted task.
        return invocation.Capability switch
        {
            "file.open" => Task.Run(() => Open(invocation, cancellationToken), cancellationToken),
            "window.close" => Task.Run(() => Desktop.CloseOwnWindow(_ui, invocation, _log,
                RefuseClose, cancellationToken), cancellationToken),
            "window.arrange" => Task.Run(
                () => Desktop.ArrangeOwnWindow(_ui, _arrange, invocation, _log, cancellationToken),
                cancellationToken),
            _ => throw new AdapterException(IpcErrorCode.UnsupportedCapability, "This step is not supported for files."),
        };
    }

    /// <summary>Refuse to close a window this step merely brought to front.</summary>
    private static string? RefuseClose(DesktopSession s, nint hwnd) =>
        s.NewTopLevelWindow ? null
            : "That file opened in a window you already had, so I won't close that window.";

    /// <summary>
    /// Bad arguments throw ArgsInvalid, a missing folder throws ActionFailed, and a window that
    /// can't be confirmed or doesn't answer throws Uncertain. Otherwise Open returns Verified
    /// evidence.
    /// </summary>
    private AdapterOutcome Open(AdapterInvocation inv, CancellationToken ct)
    {
        var folder = inv.RequireString("folder");
        var fileName = inv.RequireString("fileName");
        var sessionKey = inv.RequireString("sessionKey");

        if (!Folders.Contains(folder))
            throw new AdapterException(IpcErrorCode.ArgsInvalid, "That folder is not one I can open files from.");
        if (!FileTargets.IsSafeOpenName(fileName))
            throw new AdapterException(IpcErrorCode.ArgsInvalid,
                "I can only open documents, spreadsheets, slides, PDFs, pictures and text files.");
        // The duplicate check runs after the cheap argument checks and before anything touches the
        // disk or launches.
        Desktop.RejectDuplicate(inv, sessionKey);

        var root = _folders.Resolve(folder);
        // A root that is empty, relative or absent is refused before any listing happens.
        if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(root) || !_fs.DirectoryExists(root))
            throw new AdapterException(IpcErrorCode.ActionFailed, "That folder could not be found on this PC.");

        // The label names the folder in messages, and it grows with the subpath when there is one.
        var directory = root; var label = ExplorerAdapter.DisplayName(folder);
        var subpath = inv.Arguments["subpath"]?.GetValue<string>();
        FuzzyMatch? fuzzy = null;
        if (!string.IsNullOrEmpty(subpath))
        {
            // The subpath may resolve under a secondary root. In that case res.Root replaces root,
            // so the containment check and the identity below are measured against the root the
            // subpath was actually found in.
            var res = SubpathResolver.ResolveWithSecondary(root, _folders.ResolveSecondary(folder), subpath, _fs, label);
            fuzzy = res.Fuzzy;
            AdapterLog.DesktopVerify(_log, "folder.resolve", res.Found,
                res.Found ? "found" : res.Suggestions.Count > 0 ? "suggested" : "none", res.Suggestions.Count);
            if (!res.Found) throw new AdapterException(IpcErrorCode.ArgsInvalid,
                SubpathResolver.NotFoundMessage(res));
            directory = res.Path; root = res.Root ?? root;
            // For example, a directory of root\Work\Reports turns the label into the folder's
            // display name followed by "/Work/Reports".
            label = label + "/" + Path.GetRelativePath(root, directory).Replace(Path.DirectorySeparatorChar, '/');
        }

        // Resolved non-recursively: exactly one direct file named as dictated.
        var matches = _fs.ListEntries(directory)
            .Where(e => !e.IsDirectory && string.Equals(e.Name, fileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Zero matches and several matches both fail with the same message. Several can occur
        // because the comparison ignores case, so "a.txt" and "A.txt" in one directory count as
        // two.
        if (matches.Count != 1)
        {
            AdapterLog.DesktopVerify(_log, inv.Capability, false,
                matches.Count == 0 ? "file_not_found" : "file_ambiguous", matches.Count);
            throw new AdapterException(IpcErrorCode.ArgsInvalid,
                $"I couldn't find '{fileName}' in {label}.");
        }

        // The identifier we verify against is the file's own name as the disk serves it.
        var resolved = matches[0].Name;
        var target = Path.Combine(directory, resolved);
        // The extension of the name served by the disk is lowercased before the set lookup. The
        // containment check catches a combined path that leaves the root.
        if (!FileTargets.IsInside(target, root) ||
            !FileTargets.OpenableExtensions.Contains(Path.GetExtension(resolved).ToLowerInvariant()))
            throw new AdapterException(IpcErrorCode.ArgsInvalid, "That file isn't one I can open.");
        // The link check comes after containment, so a link inside the folder is still refused.
        if (_fs.IsLink(target))
        {
            AdapterLog.DesktopVerify(_log, inv.Capability, false, "link_refused", 0);
            throw new AdapterException(IpcErrorCode.ArgsInvalid,
                "That file is a link to somewhere else, so I won't open it.");
        }

        // The stem is what window titles are matched on. For example, "Report.docx" gives
        // "Report".
        var stem = Path.GetFileNameWithoutExtension(resolved);
        var stopwatch = Stopwatch.StartNew();
        // These snapshots must be taken before the launch. Windows already titled with the stem
        // are excluded later, so a window that already showed a same-named file can't confirm this
        // open.
        var before = _ui.ListTopWindows().Select(w => w.Hwnd).ToHashSet();
        var titledBefore = before.Where(h => _ui.TitleContains(h, stem)).ToHashSet();
        _ui.ShellLaunch(target);

        TopWindow? ours = null; var newCount = 0;
        // Polls every 300 ms until a match is found, _wait runs out or the token is cancelled.
        // newCount is recomputed each round for the log and the failure message.
        Desktop.PollUntil(() =>
        {
            var now = _ui.ListTopWindows();
            newCount = now.Count(w => !before.Contains(w.Hwnd));
            // Windows that are new sort as 0 and windows that already existed sort as 1, so a
            // freshly opened window wins over an existing app window that retitled itself. Ties
            // keep list order.
            ours = now.Where(w => !titledBefore.Contains(w.Hwnd) && _ui.TitleContains(w.Hwnd, stem))
                .OrderBy(w => before.Contains(w.Hwnd) ? 1 : 0).FirstOrDefault();
            return ours is not null;
        }, _wait, ct, TimeSpan.FromMilliseconds(300));
        AdapterLog.DesktopLaunch(_log, inv.Capability, newCount, ours is not null, stopwatch.ElapsedMilliseconds);

        // With no match there are two checks. The second one explains whether any new window
        // appeared at all.
        if (ours is null)
            throw Desktop.Uncertain("The file may have opened, but I couldn't confirm which window shows it.", new[]
            {
                new VerificationCheck("file_resolved", true, "File found inside the Windows known folder"),
                new VerificationCheck("window_shows_file", false,
                    newCount > 0
                        ? "A new window appeared but does not name the file"
                        : "No window showed the file in time"),
            });

        var hwnd = ours.Hwnd;
        // isNew goes into the DesktopSession below, and close consults that session's
        // NewTopLevelWindow flag.
        var isNew = !before.Contains(hwnd);
        var responsive = Desktop.Responsive(_ui, hwnd, ct);
        var evidence = new List<VerificationCheck>
        {
            new("file_resolved", true, "File found inside the Windows known folder (not a link)"),
            new("window_shows_file", true,
                isNew ? "A new window shows the file" : "A window you already had now shows the file"),
            new("window_responsive", responsive,
                responsive ? "Window answered within 4 s" : "Window did not answer within 4 s"),
        };

        // Identity depends on what was asked, not on where its window turned up: naming
        // one document twice is one document.
        var identity = Evidence.Sha256Hex($"{folder}:{Path.GetRelativePath(root, target).Replace(Path.DirectorySeparatorChar, '/').ToLowerInvariant()}");
        // An empty process list is stored as null.
        var processes = _ui.ProcessNamesInWindow(hwnd).ToList();
        // The session is claimed before the responsiveness failure can throw, so a window that
        // doesn't answer is still bound to this step.
        Desktop.ClaimSession(inv, sessionKey,
            new SessionHandle(Id, "file", 0, hwnd, null,
                new DesktopSession("file", hwnd, isNew, identity, ours.ClassName,
                    processes.Count > 0 ? processes : null)));

        AdapterLog.DesktopVerify(_log, inv.Capability, responsive,
            isNew ? "new_window" : "existing_window", stopwatch.ElapsedMilliseconds);
        if (!responsive)
            throw new AdapterException(IpcErrorCode.Uncertain,
                "The file opened but its app is not responding.",
                retryable: false, VerificationStatus.Uncertain, evidence);

        // Placement happens only once the window has answered, and its result is added as a fourth
        // check.
        evidence.Add(_placer.PlaceAsCheck(hwnd, isNew));
        // The identity hash doubles as the evidence id, and the fuzzy suffix notes that the
        // subpath was matched approximately.
        return AdapterOutcome.Verified(evidence, new IpcEvidence(
            identity, "win32.window",
            "A window shows the requested file" + FuzzyMatch.SuffixOf(fuzzy), DateTimeOffset.UtcNow));
    }
}
