using System;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>Arranging the user's windows, behind a testable seam.</summary>
public interface IArrangeUi
{
    bool IsWindow(nint hwnd);
    bool IsMinimized(nint hwnd);
    bool IsMaximized(nint hwnd);
    /// <summary>
    /// Null means no rectangle could be read for the window; that is different from an empty
    /// rectangle.
    /// </summary>
    ScreenRect? GetWindowRect(nint hwnd);
    ScreenRect? WorkAreaOf(nint hwnd);
    void Minimize(nint hwnd);
    void Maximize(nint hwnd);
    void Restore(nint hwnd);
    bool Move(nint hwnd, ScreenRect rect);
}

/// <summary>Placing a window beside the assistant's own window, behind a testable seam.</summary>
public interface IPlacementUi
{
    /// <summary>
    /// When this window can't be found, placement ends as PlacementResult.PrivenexNotFound.
    /// </summary>
    nint FindPrivenexWindow();
    ScreenRect? GetWindowRect(nint hwnd);
    ScreenRect? WorkAreaOf(nint hwnd);
    bool IsMinimized(nint hwnd);
    bool IsMaximized(nint hwnd);
    void Restore(nint hwnd);
    bool Move(nint hwnd, ScreenRect rect);
}

/// <summary>How placing a window ended.</summary>
public enum PlacementResult
{
    Placed,
    Off,
    NotOurWindow,
    PrivenexNotFound,
    PrivenexMinimized,
    NoRoom,
    Failed,
}
