using System;
using System.Collections.Generic;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>The controls of a window, behind a testable seam.</summary>
public interface IControlUi
{
    /// <summary>
    /// A name and role can match no control or several, so callers handle both.
    /// </summary>
    IReadOnlyList<ControlInfo> FindControls(nint hwnd, string name, string role);
    bool LooksSensitive(nint hwnd);
    bool Invoke(ControlInfo control);
    string Fingerprint(nint hwnd, ControlInfo control);
    FocusInfo Focused();
    string FocusedText();
}
