using System;
using System.Collections.Generic;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>The user's app windows, behind a testable seam.</summary>
public interface IUserWindowsUi
{
    IReadOnlyList<UserWindow> ListAppWindows();
    UserWindow Describe(nint hwnd);
    UserWindow CurrentWindow();
    nint ForegroundWindow();
    void Activate(nint hwnd);
    bool IsWindow(nint hwnd);
    bool IsWindowEnabled(nint hwnd);
    /// <summary>
    /// Posting only asks the app to close. It may prompt or refuse, so IsWindow afterwards tells
    /// whether it closed.
    /// </summary>
    bool PostClose(nint hwnd);
}

/// <summary>How a name matched.</summary>
public enum NameMatchKind
{
    /// <summary>
    /// None is first, so a default NameMatchKind means no match.
    /// </summary>
    None,
    Exact,
    Normalized,
    Prefix,
    Contains,
    Typo,
    SoundAlike,
}
