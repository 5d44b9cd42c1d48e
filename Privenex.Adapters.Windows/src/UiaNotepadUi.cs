using System.Diagnostics;
using System.Windows.Automation;
using System.Windows;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>Drives Notepad through UI Automation.</summary>
public sealed class UiaNotepadUi : INotepadUi
{
    /// <summary>
    /// Top-level windows of this class name are the ones treated as editor windows; the other
    /// lookups all start from such a handle.
    /// </summary>
    public const string WindowClass = "Notepad";
    private const string Win11EditorClass = "RichEditD2DPT";
    private const int VkEnd = 0x23;

    public int Launch(string notepadPath, string documentPath)
    {
        // Shell execution lets the path name a packaged app alias; the document path is quoted so
        // spaces stay inside one argument.
        var start = new ProcessStartInfo(notepadPath) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal, Arguments = PackagedAppPaths.QuoteArgument(documentPath) };
        // Only the id is returned; disposing the Process releases the handle without ending the
        // editor.
        using var process = Process.Start(start) ?? throw new AdapterException(IpcErrorCode.AdapterUnavailable, "Notepad could not be started.");
        return process.Id;
    }

    public IReadOnlyList<NotepadWindow> ListWindows()
    {
        var found = new List<NotepadWindow>();
        foreach (AutomationElement win in AutomationElement.RootElement.FindAll(TreeScope.Children,
            new PropertyCondition(AutomationElement.ClassNameProperty, WindowClass)))
        {
            // Each property read goes back to the live element, so a window closing mid-read
            // throws here and is skipped rather than failing the whole list.
            try { found.Add(new NotepadWindow(new IntPtr(win.Current.NativeWindowHandle), win.Current.ProcessId, win.Current.Name)); }
            catch (ElementNotAvailableException) { /* window closed between the query and now */ }
        }
        return found;
    }

    public NotepadWindow? GetWindow(nint hwnd)
    {
        var window = Element(hwnd);
        if (window is null) { return null; }
        try { return new NotepadWindow(hwnd, window.Current.ProcessId, window.Current.Name); }
        catch (ElementNotAvailableException) { return null; }
    }

    public IReadOnlyList<NotepadTab> ListTabs(nint hwnd)
    {
        var window = Element(hwnd);
        var tabs = new List<NotepadTab>();
        if (window is null) { return tabs; }
        try
        {
            foreach (AutomationElement item in TabItems(window))
            {
                // A tab with no selection pattern counts as not selected.
                var selected = item.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selection)
                    && ((SelectionItemPattern)selection).Current.IsSelected;
                tabs.Add(new NotepadTab(item.Current.Name, selected));
            }
        }
        catch (ElementNotAvailableException) { /* window closed mid-read */ }
        return tabs;
    }

    public bool SelectTab(nint hwnd, string tabName)
    {
        var tab = FindTab(hwnd, tabName);
        if (tab is null || !tab.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var pattern)) { return false; }
        try { ((SelectionItemPattern)pattern).Select(); return true; }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Virtualized tabs are missing from the tree until realized, so the name is tried with each
    /// state suffix the list reports, then bare.
    /// </summary>
    public bool TryRealizeTab(nint hwnd, string fileName)
    {
        var list = Element(hwnd)?.FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.AutomationIdProperty, "TabListView"));
        if (list is null || !list.TryGetCurrentPattern(ItemContainerPattern.Pattern, out var containerPattern)) { return false; }
        foreach (var suffix in new[] { ". Unmodified.", ". Modified.", "" })
        {
            try
            {
                var item = ((ItemContainerPattern)containerPattern).FindItemByProperty(null, AutomationElement.NameProperty, fileName + suffix);
                if (item is null) { continue; }
                // An item that needs no realizing is already in the tree and still counts as
                // found.
                if (item.TryGetCurrentPattern(VirtualizedItemPattern.Pattern, out var virtualized)) { ((VirtualizedItemPattern)virtualized).Realize(); }
                return true;
            }
            catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or ArgumentException) { continue; }
        }
        return false;
    }

    /// <summary>
    /// A window counts as unresponsive when it does not answer within 2000 ms.
    /// </summary>
    public bool IsResponsive(nint hwnd) => Native.IsResponsive(hwnd, 2000);

    public string? ProcessName(int processId)
    {
        try { using var process = Process.GetProcessById(processId); return process.ProcessName; }
        catch (ArgumentException) { return null; }
    }

    public DocumentText? ReadActiveDocument(nint hwnd)
    {
        var editor = ActiveDocument(hwnd);
        if (editor is null) { return null; }
        try
        {
            // The text pattern is tried first; the value pattern serves editors that expose only
            // that. Null means neither pattern was available or the editor vanished.
            if (editor.TryGetCurrentPattern(TextPattern.Pattern, out var text))
            {
                // A length of -1 reads the whole range with no cap.
                return new DocumentText(((TextPattern)text).DocumentRange.GetText(-1), "uia.textpattern");
            }
            if (editor.TryGetCurrentPattern(ValuePattern.Pattern, out var value))
            {
                return new DocumentText(((ValuePattern)value).Current.Value, "uia.valuepattern");
            }
        }
        catch (ElementNotAvailableException) { /* editor closed mid-read */ }
        return null;
    }

    public bool TrySetActiveDocumentValue(nint hwnd, string value)
    {
        var editor = ActiveDocument(hwnd);
        // Fails without writing when the editor is read-only or has no value pattern; callers
        // treat false as "not set", not as an error.
        if (editor is null
            || !editor.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
            || pattern is not ValuePattern valuePattern
            || valuePattern.Current.IsReadOnly) { return false; }
        valuePattern.SetValue(value);
        return true;
    }

    public void TypeIntoActiveDocument(nint hwnd, string text, CancellationToken cancellationToken)
    {
        var editor = ActiveDocument(hwnd)
            ?? throw new AdapterException(IpcErrorCode.AdapterUnavailable, "The Notepad editor could not be found.");
        // Input is synthesized at the OS level, so it reaches whatever window is in front; typing
        // is refused until this window is confirmed in front.
        Native.SetForegroundWindow(hwnd);
        editor.SetFocus();
        if (!WaitUntil(() => Native.GetForegroundWindow() == hwnd, TimeSpan.FromSeconds(2), cancellationToken))
        {
            throw new AdapterException(IpcErrorCode.AdapterUnavailable, "Notepad could not be brought to the front for typing.");
        }
        // Ctrl+End: the text goes after what the document already holds.
        Native.Send(
        [
            Native.Key(Native.VkControl, false), Native.Key(VkEnd, false),
            Native.Key(VkEnd, true), Native.Key(Native.VkControl, true),
        ]);
        var normalized = Evidence.NormalizeNewlines(text);
        // Text goes out 32 characters at a time, so a change of foreground window is noticed
        // between chunks; at most 32 characters can land elsewhere.
        const int chunk = 32;
        for (var offset = 0; offset < normalized.Length; offset += chunk)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Marked unsafe and not retryable because part of the text may already have gone in.
            if (Native.GetForegroundWindow() != hwnd)
            {
                throw new AdapterException(IpcErrorCode.AdapterUnavailable,
                    "Typing stopped because another window came to the front.", retryable: false, VerificationStatus.Unsafe);
            }
            var inputs = new List<Native.Input>(chunk * 2);
            var slice = normalized.AsSpan(offset, Math.Min(chunk, normalized.Length - offset));
            foreach (var character in slice)
            {
                // Newlines are sent as Return key presses, since a Unicode '\n' would not start a
                // new line; normalizing first keeps "\r\n" from giving two presses.
                if (character == '\n')
                {
                    inputs.Add(Native.Key(Native.VkReturn, false));
                    inputs.Add(Native.Key(Native.VkReturn, true));
                    continue;
                }
                // Each character is sent as a Unicode down/up pair, so the keyboard layout does
                // not alter it.
                inputs.Add(Native.Unicode(character, false));
                inputs.Add(Native.Unicode(character, true));
            }
            if (!Native.Send(inputs.ToArray()))
            {
                throw new AdapterException(IpcErrorCode.AdapterUnavailable, "Keyboard input was blocked.", retryable: false, VerificationStatus.Unsafe);
            }
        }
    }

    public bool CloseOurDocument(string fileName, TimeSpan timeout)
    {
        var window = NotepadDocuments.Locate(this, fileName);
        // A document that is not open counts as already closed.
        if (window is null) { return true; }
        var hwnd = window.Value;
        // The close acts on whichever document is shown, so ours is selected and shown first.
        if (!NotepadDocuments.Activate(this, hwnd, fileName, timeout, CancellationToken.None)) { return false; }
        if (ListTabs(hwnd).Count == 0)
        {
            // A lone document has no tab button: it is emptied and the window is asked to close.
            TrySetActiveDocumentValue(hwnd, string.Empty);
            Native.PostMessage(hwnd, Native.WmClose);
            TryInvokeDontSave(hwnd, TimeSpan.FromSeconds(2));
            return WaitUntil(() => !Native.IsWindow(hwnd), timeout, CancellationToken.None);
        }
        // With tabs, the document is closed through its own tab's close button.
        var matching = ListTabs(hwnd).Where(t => NotepadDocuments.IsOurTab(t.Name, fileName)).ToList();
        // Closing goes ahead only when exactly one tab matches and it is the one shown, so a
        // different document is never closed, or emptied, by mistake.
        if (matching.Count != 1 || !matching[0].IsSelected) { return false; }
        TrySetActiveDocumentValue(hwnd, string.Empty);
        var closeButton = FindTab(hwnd, matching[0].Name)?.FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.AutomationIdProperty, "CloseButton"));
        if (closeButton is null || !closeButton.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern)) { return false; }
        ((InvokePattern)pattern).Invoke();
        // The click may open a discard prompt; it is answered before waiting for the document to
        // disappear.
        TryInvokeDontSave(hwnd, TimeSpan.FromSeconds(1));
        return WaitUntil(() => NotepadDocuments.Locate(this, fileName) is null, timeout, CancellationToken.None);
    }

    public bool CloseTab(nint hwnd, string tabName)
    {
        var closeButton = FindTab(hwnd, tabName)?.FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.AutomationIdProperty, "CloseButton"));
        if (closeButton is null || !closeButton.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern)) { return false; }
        ((InvokePattern)pattern).Invoke();
        return true;
    }

    public bool PostClose(nint hwnd) => Native.PostMessage(hwnd, Native.WmClose);

    public bool TryAnswerSave(nint hwnd)
    {
        var window = Element(hwnd);
        if (window is null) { return false; }
        try
        {
            var buttons = window.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
            foreach (AutomationElement button in buttons)
            {
                // Only a button named exactly "Save", in any case, is pressed; the first one with
                // an invoke pattern wins.
                if (!string.Equals(button.Current.Name, "Save", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern))
                {
                    ((InvokePattern)pattern).Invoke();
                    return true;
                }
            }
        }
        catch (ElementNotAvailableException) { /* window closed mid-search */ }
        return false;
    }

    /// <summary>Polls until the condition holds or the timeout passes.</summary>
    public static bool WaitUntil(Func<bool> condition, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // The condition is checked once before the deadline test, so a zero timeout still gets
            // one check.
            if (condition()) { return true; }
            if (DateTime.UtcNow >= deadline) { return false; }
            // Cancellation is checked only between polls; a running condition is not interrupted.
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(150);
        }
    }

    private static AutomationElement? Element(nint hwnd)
    {
        // A stale handle is rejected before asking UI Automation for it.
        if (!Native.IsWindow(hwnd)) { return null; }
        try { return AutomationElement.FromHandle(hwnd); }
        catch (ElementNotAvailableException) { return null; }
    }

    private static AutomationElementCollection TabItems(AutomationElement window)
        => window.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem));

    private static AutomationElement? FindTab(nint hwnd, string exactName)
    {
        var window = Element(hwnd);
        if (window is null) { return null; }
        foreach (AutomationElement item in TabItems(window))
        {
            if (string.Equals(item.Current.Name, exactName, StringComparison.Ordinal)) { return item; }
        }
        return null;
    }

    private static AutomationElement? ActiveDocument(nint hwnd)
    {
        var window = Element(hwnd);
        if (window is null) { return null; }
        // The Windows 11 editor class is tried first, then any document, then any edit control, so
        // older editor layouts still resolve.
        return window.FindFirst(TreeScope.Descendants,
                   new PropertyCondition(AutomationElement.ClassNameProperty, Win11EditorClass))
               ?? window.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document))
               ?? window.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
    }

    /// <summary>Acknowledges the discard confirmation that closing a modified document opens.</summary>
    private static void TryInvokeDontSave(nint hwnd, TimeSpan timeout)
    {
        WaitUntil(() =>
        {
            var window = Element(hwnd);
            // A window that is gone or closing needs no answer, so the wait ends at once.
            if (window is null) { return true; }
            try
            {
                foreach (AutomationElement button in window.FindAll(TreeScope.Descendants,
                             new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
                {
                    var name = button.Current.Name;
                    // Both the straight and typographic apostrophe forms of the caption are
                    // accepted.
                    if (!name.StartsWith("Don't save", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("Don’t save", StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern))
                    {
                        ((InvokePattern)pattern).Invoke();
                        return true;
                    }
                }
            }
            catch (ElementNotAvailableException) { return true; }
            return false;
        }, timeout, CancellationToken.None);
    }
}
