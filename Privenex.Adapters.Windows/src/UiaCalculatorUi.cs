using System.Windows.Automation;

namespace Privenex.Adapters.Windows;

/// <summary>
/// The UIA-backed Calculator driver, scoped (in the broker's allowlist before this is
/// ever handed the window) to the Calculator process by HWND. Everything PRIVENEX does is an
/// Invoke on a named button, plus one read of the named numeric display.
/// </summary>
public sealed class UiaCalculatorUi : ICalculatorUi
{
    public bool Has(nint hwnd, string automationId) => Find(hwnd, automationId) is not null;

    public bool Invoke(nint hwnd, string automationId)
    {
        var element = Find(hwnd, automationId);
        if (element is null)
        {
            return false;
        }

        try
        {
            // A disabled button or one without the Invoke pattern counts as not pressed rather
            // than throwing.
            if (!element.Current.IsEnabled || !element.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern))
            {
                return false;
            }

            ((InvokePattern)pattern).Invoke();
            return true;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
        {
            return false;
        }
    }

    public string? ReadDisplay(nint hwnd)
    {
        try
        {
            var results = Find(hwnd, "CalculatorResults");
            // The display value is the Name of the results element, which TryParseDisplay then
            // parses.
            return results?.Current.Name;
        }
        catch (ElementNotAvailableException)
        {
            return null;
        }
    }

    public bool SelectMode(nint hwnd, string modeAutomationId)
    {
        // The mode list lives in the (possibly collapsed) navigation pane: find the item,
        // opening the pane (its own allowlisted toggle) only if it isn't already on screen.
        var item = Find(hwnd, modeAutomationId, ControlType.ListItem);
        if (item is null)
        {
            if (!Invoke(hwnd, "TogglePaneButton"))
            {
                return false;
            }

            // The wait result is ignored; the null check below decides whether the item appeared.
            UiaNotepadUi.WaitUntil(
                () => (item = Find(hwnd, modeAutomationId, ControlType.ListItem)) is not null,
                TimeSpan.FromSeconds(3), CancellationToken.None);
        }

        // Selecting needs the SelectionItem pattern; an item without it is treated as a failed
        // switch.
        if (item is null || !item.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var pattern))
        {
            return false;
        }

        try
        {
            ((SelectionItemPattern)pattern).Select();
            return true;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
        {
            return false;
        }
    }

    public void BringToFront(nint hwnd) => Native.SetForegroundWindow(hwnd);

    /// <summary>
    /// Descendant search under the window handle by AutomationId (and optionally
    /// ControlType) only — never by Name, which can read back user text.
    /// </summary>
    private static AutomationElement? Find(nint hwnd, string automationId, ControlType? type = null)
    {
        // A handle that no longer names a window yields null instead of letting FromHandle fail.
        if (!Native.IsWindow(hwnd))
        {
            return null;
        }

        try
        {
            var window = AutomationElement.FromHandle(hwnd);
            // AutomationId alone is matched unless a ControlType is given, which then narrows the
            // match with an AndCondition.
            Condition condition = new PropertyCondition(AutomationElement.AutomationIdProperty, automationId);
            if (type is not null)
            {
                condition = new AndCondition(condition,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, type));
            }

            // FindFirst returns only the first match in the whole descendant subtree, so duplicate
            // ids resolve to one element.
            return window.FindFirst(TreeScope.Descendants, condition);
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}
