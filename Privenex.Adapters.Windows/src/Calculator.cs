using System;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>The calculator's modes.</summary>
public enum CalculatorMode
{
    Standard,
    Scientific,
}

/// <summary>The calculator's window, behind a testable seam.</summary>
public interface ICalculatorUi
{
    bool Has(nint hwnd, string automationId);
    bool Invoke(nint hwnd, string automationId);
    string ReadDisplay(nint hwnd);
    /// <summary>
    /// The mode is chosen by the automation id of its control, not by a CalculatorMode value.
    /// </summary>
    bool SelectMode(nint hwnd, string modeAutomationId);
    void BringToFront(nint hwnd);
}
