/*
 * Exposes Excel automation to the broker: it advertises the engine's capability ids, rejects
 * invocations for any other capability, and runs accepted ones through the engine on a thread-pool
 * thread.
 */
using Privenex.Adapters.Windows;
using Privenex.Adapters.Windows.Excel;
using Privenex.Broker.Sdk;
using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Office;

/// <summary>
/// The in-process broker adapter for Excel.
/// </summary>
public sealed class ExcelAdapter : IAdapter
{
    public const string AdapterId = "office.excel";

    private readonly ExcelEngine _engine;

    public ExcelAdapter(
        IExcelHost? host = null,
        IKnownFolders? folders = null,
        IDirectoryProbe? fs = null,
        IExcelFiles? files = null,
        ILogger? logger = null)
    {
        Host = host ?? new ComExcelHost();
        // The engine shares the Host instance exposed below; the other dependencies are passed on
        // as given, possibly null.
        _engine = new ExcelEngine(Host, AdapterId, folders, fs, files, logger);
    }

    public IExcelHost Host { get; }

    public string Id => AdapterId;

    public string Version => "0.1.0";

    public IReadOnlyCollection<string> Capabilities { get; } = [.. ExcelEngine.CapabilityIds];

    public IReadOnlyCollection<string> LaunchableAppIds { get; } = [];

    /// <summary>
    /// Reports healthy without probing Excel or the host.
    /// </summary>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken) => Task.FromResult(true);

    public Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken)
    {
        // Ordinal match, so a capability id differing only in case is rejected.
        if (!ExcelEngine.CapabilityIds.Contains(invocation.Capability, StringComparer.Ordinal))
        {
            throw new AdapterException(Contracts.IpcErrorCode.UnsupportedCapability, "This step is not supported in Excel.");
        }

        // The token only stops a run that hasn't started; once started, Execute isn't interrupted
        // by it.
        return Task.Run(() => _engine.Execute(invocation), cancellationToken);
    }
}
