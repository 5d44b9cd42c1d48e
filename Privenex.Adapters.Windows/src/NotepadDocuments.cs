namespace Privenex.Adapters.Windows;

/// <summary>Finding and showing one document among Notepad's windows and tabs.</summary>
internal static class NotepadDocuments
{
    /// <summary>The Notepad window that holds the document: a tab of that name, or a lone document titled with it.</summary>
    public static nint? Locate(INotepadUi ui, string fileName)
    {
        foreach (var window in ui.ListWindows())
        {
            var tabs = ui.ListTabs(window.Hwnd);
            if (tabs.Any(t => IsOurTab(t.Name, fileName)) ||
                (tabs.Count == 0 && window.Title.StartsWith(fileName, StringComparison.OrdinalIgnoreCase)) ||
                (tabs.Count > 0 && ui.TryRealizeTab(window.Hwnd, fileName)))
                return window.Hwnd;
        }
        return null;
    }

    /// <summary>Selects the document's tab and waits until it is the one shown.</summary>
    public static bool Activate(INotepadUi ui, nint hwnd, string fileName, TimeSpan timeout, CancellationToken ct)
    {
        bool Shown()
        {
            var tabs = ui.ListTabs(hwnd);
            return tabs.Count == 0
                ? ui.GetWindow(hwnd)?.Title.StartsWith(fileName, StringComparison.OrdinalIgnoreCase) == true
                : tabs.Any(t => t.IsSelected && IsOurTab(t.Name, fileName));
        }

        if (Shown()) return true;
        ui.TryRealizeTab(hwnd, fileName);
        var tab = ui.ListTabs(hwnd).FirstOrDefault(t => IsOurTab(t.Name, fileName));
        return tab is not null && ui.SelectTab(hwnd, tab.Name) && UiaNotepadUi.WaitUntil(Shown, timeout, ct);
    }

    /// <summary>A tab name is the file name, bare or with Notepad's ". Modified."/". Unmodified." suffix.</summary>
    public static bool IsOurTab(string tabName, string fileName) =>
        tabName.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
        tabName.Equals(fileName + ". Modified.", StringComparison.OrdinalIgnoreCase) ||
        tabName.Equals(fileName + ". Unmodified.", StringComparison.OrdinalIgnoreCase);
}
