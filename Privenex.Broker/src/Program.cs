/*
 * Runs the broker from start to shutdown. It parses the options and exits with code 2 on bad
 * arguments, then sets up console logging and one cancellation source that Ctrl+C and SIGTERM both
 * trigger. It clears the work directory, starts span logging and builds the app, loading the
 * verification keys without making a load failure fatal. It then starts the server and runs it
 * until cancelled. A finally block disposes the server even when Start or RunAsync throws, and a
 * clean stop returns 0.
 */
using Microsoft.Extensions.Logging;

namespace Privenex.Broker;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        BrokerOptions options;
        try
        {
            options = BrokerOptions.Parse(args);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or UriFormatException)
        {
            // Parse errors are reported on stderr before any logger exists. Exit code 2 separates
            // them from a normal stop, which returns 0.
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        using var logs = LoggerFactory.Create(b => b.AddSimpleConsole(o =>
        {
            o.SingleLine = true;
            o.TimestampFormat = "HH:mm:ss ";
        }));
        var log = logs.CreateLogger("Privenex.Broker");
        var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel stops the runtime from killing the process, so RunAsync can return
            // and the finally block can dispose the server.
            e.Cancel = true;
            stop.Cancel();
        };
        // A service stop (SIGTERM) ends the run the same way.
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c =>
            {
                c.Cancel = true;
                stop.Cancel();
            });

        // The cleanup runs before the server starts, and the number of removed entries is logged.
        Log.WorkCleanup(log, CleanWorkDirectory(options.WorkDirectory));
        using var spans = BrokerTelemetry.Listen(logs.CreateLogger("Privenex.Broker.Spans"));

        var app = BrokerApp.Create(options, logs);
        // A false result is logged, but startup goes on.
        if (!await app.Verifier.LoadKeysAsync(stop.Token).ConfigureAwait(false))
        {
            // Grants are refused until the keys can be read; each verification tries again.
            Log.JwksUnavailableAtStartup(log);
        }

        var server = new BrokerServer(app, logs.CreateLogger<BrokerServer>());
        try
        {
            server.Start();
            Log.Started(log, BrokerApp.Version, server.SessionFilePath!, options.Mock);
            Log.Listening(log, options.PipeName, string.Join(',', app.Registry.Available),
                string.Join(',', app.Registry.Adapters.Select(a => a.Id)));
            await server.RunAsync(stop.Token).ConfigureAwait(false);
        }
        finally
        {
            // This runs on every exit from the try block, including an exception from Start or
            // RunAsync. The exception still propagates after the server is disposed.
            Log.Stopping(log);
            await server.DisposeAsync().ConfigureAwait(false);
            Log.Stopped(log);
        }
        return 0;
    }

    /// <summary>Removes what earlier runs left in the work directory; returns how many entries went.</summary>
    public static int CleanWorkDirectory(string directory)
    {
        // This does nothing when the directory exists, and on a first run it makes sure
        // enumeration has something to open.
        Directory.CreateDirectory(directory);
        var removed = 0;
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            try
            {
                // A directory is deleted with its contents, because a non-recursive delete of a
                // non-empty directory throws IOException.
                if (entry is DirectoryInfo d) d.Delete(recursive: true);
                else entry.Delete();
                // An entry is counted only after its delete succeeds, so skipped entries are not
                // in the total.
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // In use by another process; it is tried again at the next start.
            }
        }
        return removed;
    }
}
