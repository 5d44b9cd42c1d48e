using DesktopStandIn;
using Microsoft.Extensions.Logging;
using Privenex.Adapters.Documents;
using Privenex.Adapters.Office;
using Privenex.Adapters.Windows;
using Privenex.Adapters.Windows.Excel;
using Privenex.Broker.Sdk;

namespace Privenex.Broker;

/// <summary>
/// Every adapter of the repo, built on Windows itself or, with the mock flag, on the stand-in
/// desktop and in-memory Excel; and the session liveness check that goes with them. Off Windows
/// without the mock flag there is no desktop to drive, so no adapter is registered.
/// </summary>
public static class BrokerAdapters
{
    public static (IReadOnlyList<IAdapter> Adapters, Func<SessionHandle, bool> IsAlive) Create(
        BrokerOptions options, ILoggerFactory logs, TimeProvider time)
    {
        if (options.Mock)
        {
            var desktop = new StandInDesktop(options.DesktopRoot ?? BrokerOptions.DefaultDesktopRoot);
            // Windows appear at once on the stand-in, so a short wait is plenty.
            var wait = TimeSpan.FromSeconds(2);
            return ([
                new AppWindowAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<AppWindowAdapter>(),
                    arrange: desktop, calculator: desktop),
                new EdgeAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<EdgeAdapter>(), arrange: desktop),
                new ExplorerAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<ExplorerAdapter>(), arrange: desktop),
                new FileOpenAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<FileOpenAdapter>(), folders: desktop,
                    arrange: desktop),
                new ScreenCaptureAdapter(capture: desktop, ui: desktop, folders: desktop, time: time,
                    logger: logs.CreateLogger<ScreenCaptureAdapter>()),
                new ExcelAdapter(host: new InMemoryExcel(), folders: desktop, fs: new FileSystemProbe(),
                    logger: logs.CreateLogger<ExcelAdapter>()),
                // No OCR on the stand-in: scanned pages stay unreadable.
                new DocumentsAdapter(folders: desktop, logger: logs.CreateLogger<DocumentsAdapter>()),
            ], WindowLiveness.Using(desktop.IsWindow));
        }

        if (!OperatingSystem.IsWindows())
        {
            return ([], WindowLiveness.IsAlive);
        }

        var ui = new Win32DesktopUi();
        return ([
            new AppWindowAdapter(ui: ui, logger: logs.CreateLogger<AppWindowAdapter>()),
            new EdgeAdapter(ui: ui, logger: logs.CreateLogger<EdgeAdapter>()),
            new ExplorerAdapter(ui: ui, logger: logs.CreateLogger<ExplorerAdapter>()),
            new FileOpenAdapter(ui: ui, logger: logs.CreateLogger<FileOpenAdapter>()),
            new ScreenCaptureAdapter(ui: ui, time: time, logger: logs.CreateLogger<ScreenCaptureAdapter>()),
            new ExcelAdapter(logger: logs.CreateLogger<ExcelAdapter>()),
            new DocumentsAdapter(ocr: new WindowsPageOcr(), logger: logs.CreateLogger<DocumentsAdapter>()),
        ], WindowLiveness.Using(ui.IsWindow));
    }
}
