/*
 * Takes a PNG screenshot of the whole screen, or of the window held by this step's session, and
 * saves it under the user's Pictures. The target subfolder is created if needed and refused if it
 * is a link or lies outside Pictures. The captured bytes are hashed and written to a new file,
 * then read back. The read-back hash and the IHDR dimensions must both match the capture. A match
 * returns Passed with the file attached as local data, and a mismatch throws Uncertain.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Privenex.Adapters.Windows;

/// <summary>
/// The screenshot step. Saves a PNG of the screen or of this session's window into a
/// fixed folder the adapter itself named, reads the file back, and hands over the
/// saved file.
/// </summary>
/// <remarks>
/// Capturing a minimised window is refused, because a minimised window has no picture
/// to give.
/// </remarks>
public sealed partial class ScreenCaptureAdapter : IAdapter
{
    public const string AdapterId = "windows.screen";
    /// <summary>The folder captures save into, under the user's Pictures.</summary>
    public const string FolderName = "PRIVENEX Screenshots";

    private readonly IScreenCapture _capture;
    private readonly IDesktopUi _ui;
    private readonly IKnownFolders _folders;
    /// <summary>
    /// Used only to stamp the file name with local time.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger _log;

    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "screen.capture" };
    public IReadOnlyCollection<string> LaunchableAppIds { get; } = Array.Empty<string>();

    public ScreenCaptureAdapter(IScreenCapture? capture = null, IDesktopUi? ui = null,
        IKnownFolders? folders = null, TimeProvider? time = null, ILogger? logger = null)
    {
        _capture = capture ?? new Win32ScreenCapture();
        _ui = ui ?? new Win32DesktopUi();
        _folders = folders ?? Win32KnownFolders.Instance;
        _time = time ?? TimeProvider.System;
        _log = logger ?? NullLogger.Instance;
    }

    public string Id => AdapterId;
    public string Version => "0.1.0";

    /// <summary>
    /// Health needs only a non-null Pictures path. Capture also requires that path to be non-empty,
    /// fully qualified and existing.
    /// </summary>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_folders.Resolve("pictures") is not null);

    public Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken)
    {
        if (invocation.Capability != "screen.capture")
            throw new AdapterException(IpcErrorCode.UnsupportedCapability, "This step is not supported for screenshots.");
        return Task.Run(() => Capture(invocation, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The file's name, minted by this adapter — fixed format, unique to the second.
    /// </summary>
    public static string FileNameFor(DateTimeOffset localTime) =>
        "Screenshot " + localTime.ToString("yyyy-MM-dd HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".png";

    /// <summary>Width and height from a PNG's IHDR chunk, or null when the bytes are not a PNG.</summary>
    public static (int Width, int Height)? PngSize(ReadOnlySpan<byte> png)
    {
        ReadOnlySpan<byte> signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        // Needs at least 24 bytes: the 8-byte signature, a 4-byte chunk length, the 4-byte type,
        // and the 8 bytes of width and height. The first chunk must be IHDR.
        if (png.Length < 24 || !png[..8].SequenceEqual(signature) || !png[12..16].SequenceEqual("IHDR"u8))
            return null;
        // PNG stores these fields big-endian. A value with the high bit set reads as negative,
        // which then fails the size comparison in Capture.
        return (BinaryPrimitives.ReadInt32BigEndian(png[16..20]), BinaryPrimitives.ReadInt32BigEndian(png[20..24]));
    }

    private AdapterOutcome Capture(AdapterInvocation inv, CancellationToken ct)
    {
        // An ofTask argument without a sessionKey is rejected rather than quietly falling back to
        // a full-screen capture.
        var sessionKey = inv.Arguments["sessionKey"]?.GetValue<string>();
        if (sessionKey is null && inv.Arguments["ofTask"] is not null)
            throw new AdapterException(IpcErrorCode.ArgsInvalid,
                "Tell me which window to capture, or I'll capture the whole screen.");

        // A window is captured only through this step's own session.
        nint hwnd = 0;
        if (sessionKey is not null)
        {
            hwnd = OwnWindow(inv, sessionKey);
            // This minimised check happens before any folder work, so nothing is created for a
            // capture that can't proceed.
            if (_capture.IsMinimized(hwnd))
                throw new AdapterException(IpcErrorCode.ArgsInvalid,
                    "That window is minimised, so there's nothing to capture. Ask me to restore it first.");
        }

        var pictures = _folders.Resolve("pictures");
        if (string.IsNullOrEmpty(pictures) || !Path.IsPathFullyQualified(pictures) ||
            !Directory.Exists(pictures))
            throw new AdapterException(IpcErrorCode.ActionFailed, "Your Pictures folder could not be found on this PC.");

        var directory = Path.Combine(pictures, FolderName);
        // CreateDirectory does nothing if the folder already exists.
        try { Directory.CreateDirectory(directory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, "Windows didn't let me create the PRIVENEX Screenshots folder.");
        }
        // A reparse point at the folder could carry the PNG anywhere — in a synced
        // directory, onto a network share. Never follow one out.
        if (new DirectoryInfo(directory).LinkTarget is not null ||
            !FileTargets.IsInside(directory, pictures))
            throw new AdapterException(IpcErrorCode.ActionFailed, "The PRIVENEX Screenshots folder points somewhere else, so I didn't save there.");
        // This is the last cancellation point. After it the capture is taken and the file is
        // written.
        ct.ThrowIfCancellationRequested();

        var stopwatch = Stopwatch.StartNew();
        // A window capture that returns null fails with ActionFailed. The screen path is only
        // checked by the size test below.
        var captured = hwnd != 0
            ? _capture.CaptureWindow(hwnd) ?? throw new AdapterException(IpcErrorCode.ActionFailed, "That window couldn't be captured.")
            : _capture.CaptureScreen();
        if (captured.Width <= 0 || captured.Height <= 0 || captured.Png.Length == 0)
            throw new AdapterException(IpcErrorCode.ActionFailed, "The screen couldn't be captured.");
        // The digest is taken over the captured bytes before the write, so the read-back can be
        // compared against what was meant to be saved.
        var digest = Evidence.Sha256HexOf(captured.Png);

        string path, displayName;
        // The name has one-second resolution, so two captures in the same second ask CreateNew for
        // the same name.
        try { (path, displayName) = FileTargets.CreateNew(directory, FileNameFor(_time.GetLocalNow()), captured.Png); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, "Windows didn't let me save the screenshot.");
        }

        byte[] read;
        try { read = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { read = Array.Empty<byte>(); }
        var size = PngSize(read);
        var wasSaved = string.Equals(Evidence.Sha256HexOf(read), digest, StringComparison.Ordinal);
        // Both dimensions must equal the capture. A decoded size alone is not enough.
        var hasSize = size is not null && size.Value.Width == captured.Width && size.Value.Height == captured.Height;

        var scope = hwnd == 0 ? "screen" : "window";
        var evidence = new List<VerificationCheck>
        {
            new("image_saved", wasSaved,
                wasSaved ? "Screenshot file read back unchanged" : "Screenshot file differs from the capture"),
            new("image_size", hasSize,
                hasSize ? $"PNG of {captured.Width} x {captured.Height} pixels" : "The saved file is not a PNG of the captured size"),
        };
        AdapterLog.DesktopVerify(_log, inv.Capability, wasSaved && hasSize, scope, stopwatch.ElapsedMilliseconds);
        // Nothing is deleted on this path, so the written file stays even when confirmation fails.
        if (!wasSaved || !hasSize)
            throw new AdapterException(IpcErrorCode.Uncertain,
                "I saved the screenshot but couldn't confirm it.",
                retryable: false, VerificationStatus.Uncertain, evidence);

        // The evidence id is the digest of the captured PNG, and the source names screen or
        // window. LocalData hands over the saved path and the display name returned by CreateNew.
        return new AdapterOutcome(VerificationStatus.Passed, evidence,
            new IpcEvidence(digest, hwnd == 0 ? "gdi.screen" : "gdi.window",
                $"Screenshot of the {scope} saved ({captured.Width} x {captured.Height})", DateTimeOffset.UtcNow))
        { LocalData = Privenex.Contracts.LocalData.File("screenshot", path, displayName) };
    }
}
