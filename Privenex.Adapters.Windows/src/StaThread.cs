/*
 * Runs work on a new background thread, set to STA on Windows, and blocks the caller until it
 * ends; an exception from work is rethrown on the caller with its original stack.
 */
using System.Runtime.ExceptionServices;

namespace Privenex.Adapters.Windows;

/// <summary>Runs a function on its own single-threaded-apartment thread, as shell COM objects need.</summary>
internal static class StaThread
{
    public static T Run<T>(Func<T> work)
    {
        T result = default!;
        ExceptionDispatchInfo? error = null;
        var thread = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        }) { IsBackground = true };
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        error?.Throw();
        return result;
    }
}
