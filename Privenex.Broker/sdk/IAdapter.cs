using Privenex.Contracts;

namespace Privenex.Broker.Sdk;

/// <summary>
/// One adapter: a set of capabilities it runs for the broker, and the catalogue app ids it can
/// launch for app.launch.approved.
/// </summary>
public interface IAdapter
{
    string Id { get; }
    string Version { get; }
    IReadOnlyCollection<string> Capabilities { get; }
    IReadOnlyCollection<string> LaunchableAppIds { get; }
    Task<bool> CheckHealthAsync(CancellationToken cancellationToken);
    Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken);
}
