using System;
using System.Collections.Generic;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>Moving files to the recycle bin.</summary>
public interface IRecycleBin
{
    /// <summary>
    /// One bool covers every path, so false doesn't say which files were moved.
    /// </summary>
    bool Recycle(IReadOnlyList<string> paths);
}

/// <summary>Screenshots of the screen or of one window.</summary>
public interface IScreenCapture
{
    CapturedImage CaptureScreen();
    CapturedImage? CaptureWindow(nint hwnd);
    /// <summary>
    /// Lets a caller check before CaptureWindow, because a minimized window shows nothing on screen
    /// to capture.
    /// </summary>
    bool IsMinimized(nint hwnd);
}

/// <summary>The apps listed in the Start menu.</summary>
public interface IStartMenuApps
{
    IReadOnlyList<StartApp> List();
    bool RequiresElevation(string path);
}
