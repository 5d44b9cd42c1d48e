/*
 * Gathers the Notepad operations the adapter uses into one interface, so tests can swap in a fake:
 * launching, listing windows and tabs, selecting and closing tabs, reading, setting or typing the
 * active document's text, and answering a save prompt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>Notepad's windows, tabs and text, behind a testable seam.</summary>
public interface INotepadUi
{
    int Launch(string notepadPath, string documentPath);
    IReadOnlyList<NotepadWindow> ListWindows();
    NotepadWindow GetWindow(nint hwnd);
    IReadOnlyList<NotepadTab> ListTabs(nint hwnd);
    bool SelectTab(nint hwnd, string tabName);
    bool TryRealizeTab(nint hwnd, string fileName);
    bool IsResponsive(nint hwnd);
    string ProcessName(int processId);
    DocumentText ReadActiveDocument(nint hwnd);
    bool TrySetActiveDocumentValue(nint hwnd, string value);
    void TypeIntoActiveDocument(nint hwnd, string text, CancellationToken cancellationToken);
    bool CloseTab(nint hwnd, string tabName);
    bool PostClose(nint hwnd);
    bool TryAnswerSave(nint hwnd);
}
