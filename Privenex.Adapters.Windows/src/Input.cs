using System;

namespace Privenex.Adapters.Windows;

/// <summary>The clipboard's text.</summary>
public interface IClipboard
{
    bool SetText(string text);
    string GetText();
    /// <summary>
    /// A change in this number between two reads shows the clipboard was written in between.
    /// </summary>
    uint SequenceNumber();
}

/// <summary>Key presses and typed text.</summary>
public interface IKeyboard
{
    bool Press(string shortcut);
    bool Type(string text);
}
