namespace Privenex.Speech;

/// <summary>One speech service per user session, held by a named mutex.</summary>
public sealed class SingleInstance : IDisposable
{
    public const string DefaultName = @"Local\privenex-speech";

    private readonly Mutex _mutex;

    private SingleInstance(Mutex mutex, bool acquired)
    {
        _mutex = mutex;
        Acquired = acquired;
    }

    public bool Acquired { get; }

    public static SingleInstance TryAcquire(string name)
    {
        var mutex = new Mutex(initiallyOwned: true, name, out bool createdNew);
        return new SingleInstance(mutex, createdNew);
    }

    public void Dispose()
    {
        if (Acquired)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Released on another thread after an await: closing the handle frees it.
            }
        }
        _mutex.Dispose();
    }
}
