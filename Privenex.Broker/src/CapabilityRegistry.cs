using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Broker;

/// <summary>
/// Resolves capabilities and apps to the adapter that provides them. Built from the
/// manifest — the manifest is both the allowlist and the policy.
/// </summary>
public sealed class CapabilityRegistry
{
    /// <summary>
    /// The opener capabilities that start a brand-new session.
    /// </summary>
    public static readonly IReadOnlySet<string> SessionOpening = new HashSet<string>(StringComparer.Ordinal)
        { "app.launch.approved", "app.launch", "folder.open", "browser.open.url", "file.open" };

    /// <summary>
    /// Capabilities that act on an interactive user's own windows.
    /// </summary>
    public static readonly IReadOnlySet<string> UserWindowCapable = new HashSet<string>(StringComparer.Ordinal)
        { "window.arrange", "text.type" };

    /// <summary>Every capability id that is routed to exactly one adapter as its opener.</summary>
    public static readonly IReadOnlySet<string> CapabilityRouted = new HashSet<string>(StringComparer.Ordinal)
    {
        "folder.open", "browser.open.url", "folder.list", "file.open", "screen.capture",
        "window.focus", "window.list", "window.close.user", "app.launch", "ui.click", "keys.send",
        "clipboard.copy_text", "clipboard.read",
        "settings.open", "system.volume", "system.brightness",
        "files.manage", "files.recycle", "files.find",
        "doc.read", "doc.compare", "sheet.write", "doc.write_note", "calc.engineering",
        "excel.write_cells", "excel.read_range", "excel.format", "excel.new_workbook", "excel.save_as",
    };

    private readonly CapabilityManifest _manifest;
    private readonly Dictionary<string, IAdapter> _byId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IAdapter> _byApp = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IAdapter> _byOpener = new(StringComparer.Ordinal);

    public CapabilityRegistry(CapabilityManifest manifest, IEnumerable<IAdapter> adapters)
    {
        _manifest = manifest;
        // A throw part-way leaves the registry unconstructed, so the partially filled maps are
        // never observed.
        foreach (var adapter in adapters)
        {
            // Every declared capability must be in the manifest; one stray id fails construction
            // of the whole registry rather than being dropped.
            foreach (var cap in adapter.Capabilities)
                if (manifest.Find(cap) is null)
                    throw new InvalidOperationException(
                        $"Adapter {adapter.Id} declares capability '{cap}' which is not in the contract allowlist.");
            // The id check comes after the allowlist check, so an adapter that fails both reports
            // the allowlist error.
            if (!_byId.TryAdd(adapter.Id, adapter))
                throw new InvalidOperationException($"Duplicate adapter id {adapter.Id}.");
            // Only capabilities in CapabilityRouted claim an opener slot; others may be declared
            // by several adapters without conflict.
            foreach (var cap in adapter.Capabilities.Where(CapabilityRouted.Contains))
                if (!_byOpener.TryAdd(cap, adapter))
                    throw new InvalidOperationException(
                        $"Capability '{cap}' is opened by more than one adapter.");
            // An app id launched by two adapters is rejected, so AdapterForApp never has to choose
            // between them.
            foreach (var app in adapter.LaunchableAppIds)
                if (!_byApp.TryAdd(app, adapter))
                    throw new InvalidOperationException($"App id '{app}' is registered by more than one adapter.");
        }

        // Available = manifest ∩ registered-through-an-adapter.
        Available = manifest.Capabilities.Select(c => c.Id).Where(id => _byId.Values.Any(a => a.Capabilities.Contains(id))).ToArray();
    }

    /// <summary>
    /// Kept in manifest order, and includes only ids some adapter actually declares; a manifest
    /// entry with no adapter is left out.
    /// </summary>
    public IReadOnlyList<string> Available { get; }
    public IReadOnlyCollection<IAdapter> Adapters => _byId.Values;

    public CapabilityDefinition? Find(string capability) => _manifest.Find(capability);

    public IAdapter? AdapterForApp(string appId) => _byApp.GetValueOrDefault(appId);
    /// <summary>
    /// Null for any capability outside CapabilityRouted, even when an adapter declares it.
    /// </summary>
    public IAdapter? AdapterForOpener(string capability) => _byOpener.GetValueOrDefault(capability);
    public IAdapter? AdapterById(string id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// The adapter that acts on the user's own windows, or null when none does.
    /// </summary>
    public IAdapter? AdapterForUserWindows()
    {
        // Returns null when no registered adapter declares "window.focus".
        return AdapterForOpener("window.focus"); // adapters restricted to these live on the focus opener
    }
}
