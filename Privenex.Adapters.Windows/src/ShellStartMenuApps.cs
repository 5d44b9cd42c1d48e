using System.Runtime.InteropServices;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>
/// Lists the shell's "all apps" view — every Start-menu entry resolved through
/// its AppUserModelID — and asks whether a launch target needs elevation. The
/// enumeration goes through <c>Shell.Application</c> late-bound, so the adapter
/// carries no COM/interop dependency; elevation comes straight off the target's
/// embedded manifest.
/// </summary>
public sealed class ShellStartMenuApps : IStartMenuApps
{
    private readonly object _gate = new();
    private IReadOnlyList<StartApp> _cache = Array.Empty<StartApp>();
    private DateTime _cachedAt = DateTime.MinValue;

    public IReadOnlyList<StartApp> List()
    {
        lock (_gate)
        {
            // An empty list is never served from cache, so a failed or empty enumeration is
            // retried on the next call rather than held for a minute.
            if (DateTime.UtcNow - _cachedAt < TimeSpan.FromMinutes(1) && _cache.Count > 0)
            {
                return _cache;
            }

            // Enumeration runs while the lock is held, so concurrent callers wait for one
            // enumeration instead of each starting their own.
            _cache = StaThread.Run(Enumerate);
            // The timestamp is taken after enumeration, so the minute counts from when the list
            // was ready, not from when the request began.
            _cachedAt = DateTime.UtcNow;
            return _cache;
        }
    }

    public bool RequiresElevation(string path) => AppLaunchPolicy.ManifestRequiresAdmin(path);

    private static IReadOnlyList<StartApp> Enumerate()
    {
        var apps = new List<StartApp>();
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType is null)
        {
            // No registered Shell.Application yields an empty list, which the cache check above
            // never keeps.
            return apps;
        }

        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic appsFolder = shell.NameSpace("shell:AppsFolder");
            if (appsFolder is null)
            {
                return apps;
            }

            dynamic items = appsFolder.Items();
            int count = (int)items.Count;
            // At most 5000 items are read, whatever Count reports.
            for (int i = 0; i < count && i < 5000; i++)
            {
                try
                {
                    dynamic? item = items.Item(i);
                    if (item is null)
                    {
                        continue;
                    }

                    string name = (string)item.Name;
                    string id = (string)item.Path;
                    string? target = null;
                    try
                    {
                        // The target is optional; a missing or blank target is stored as null
                        // rather than dropping the app.
                        target = item.ExtendedProperty("System.Link.TargetParsingPath") as string;
                    }
                    catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                    {
                        // Not every folder item exposes a target; ignore.
                    }

                    // Items lacking a name or an AppUserModelID are skipped, since neither can be
                    // shown or launched.
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(id))
                    {
                        apps.Add(new StartApp(name, id, string.IsNullOrWhiteSpace(target) ? null : target));
                    }
                }
                catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
                {
                    // A COM-hosted folder can hand back a non-item or refuse an index; skip it.
                }
            }
        }
        finally
        {
            // Releases the shell object even when enumeration throws partway.
            Marshal.FinalReleaseComObject(shell);
        }

        return apps;
    }
}
