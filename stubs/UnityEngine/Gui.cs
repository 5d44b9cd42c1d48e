// Stands in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUIUtility, Font,
// Resources). Labels are recorded instead of drawn, so a host can print them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum TextAnchor { MiddleCenter }
public enum FontStyle { Normal, Bold }

public class Font : Object { }

public class GUIStyleState
{
    public Color textColor;
}

public class GUIStyle
{
    public int fontSize { get; set; } = 13;
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public Font font { get; set; }
    public FontStyle fontStyle { get; set; }
    public GUIStyleState normal { get; private set; } = new();

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        font = other.font;
        fontStyle = other.fontStyle;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }

    /// <summary>Measures with a fixed advance of 0.6 em per character and 1.2 em per line.</summary>
    public Vector2 CalcSize(GUIContent content)
    {
        string[] lines = (content.text ?? "").Split('\n');
        return new Vector2(lines.Max(l => l.Length) * fontSize * 0.6f, lines.Length * fontSize * 1.2f);
    }
}

public class GUIContent
{
    public string text;
    public GUIContent(string text) { this.text = text; }
}

public class GUISkin
{
    public GUIStyle label { get; } = new();
}

public static class GUI
{
    internal static readonly List<string> Drawn = new();
    public static GUISkin skin { get; } = new();
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

    /// <summary>
    /// Only the text is recorded in this stub; Unity draws it at position in the given style.
    /// </summary>
    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
}

public static class GUIUtility
{
    /// <summary>
    /// The pivot is ignored and GUI.matrix is replaced by a plain scale in this stub; Unity scales
    /// about the pivot on top of the current matrix.
    /// </summary>
    public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) =>
        GUI.matrix = new Matrix4x4 { scale = new Vector3(scale.x, scale.y, 1f) };
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
}
