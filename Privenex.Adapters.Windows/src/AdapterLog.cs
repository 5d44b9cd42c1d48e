using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Windows;

/// <summary>The desktop adapters' log lines: codes, counts and timings, never titles or paths.</summary>
internal static partial class AdapterLog
{
    public static void DesktopVerify(ILogger log, string capability, bool ok, string reason, long value = 0) =>
        Verify(log, capability, ok, reason, value);

    [LoggerMessage(200, LogLevel.Information, "desktop.verify {Capability} {Ok} {Reason} {Value}")]
    private static partial void Verify(ILogger log, string capability, bool ok, string reason, long value);

    [LoggerMessage(201, LogLevel.Information, "desktop.launch {Capability} {NewWindows} {Found} {ElapsedMs}")]
    public static partial void DesktopLaunch(ILogger log, string capability, int newWindows, bool found, long elapsedMs);

    [LoggerMessage(202, LogLevel.Information, "desktop.placement {Placed} {Result} {PlacedCount}")]
    public static partial void Placement(ILogger log, bool placed, string result, int placedCount);
}
