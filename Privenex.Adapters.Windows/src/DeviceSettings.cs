namespace Privenex.Adapters.Windows;

/// <summary>The screen brightness.</summary>
public interface IBrightness
{
    /// <summary>
    /// Null when brightness can't be read, so a level of 0 remains a real reading.
    /// </summary>
    int? Read();
    bool SetLevel(int level);
}

/// <summary>The speaker volume and mute state.</summary>
public interface IVolume
{
    (int, bool)? Read();
    bool SetLevel(int level);
    bool SetMuted(bool muted);
}
