// Stand-in for the engine's immediate-mode GUI and Screen: GUI.Label / DrawTexture draw nothing but record
// what the last OnGUI pass drew (GUI.LastPass), with the colour and style in force. Screen is 1920x1080.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Label and Box each add an entry to GUI.LastPass with the current GUI.color and either the
    /// given style or the skin default. DrawTexture adds an entry with no style. Box records
    /// exactly as Label does, unlike Unity, which draws a background behind the box text. Nothing
    /// is rendered, so LastPass is the only result.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class GUIStyleState
    {
        Color _textColor = Color.white;
        Texture2D _background;

        public Color textColor { get { return _textColor; } set { _textColor = value; } }
        public Texture2D background { get { return _background; } set { _background = value; } }
    }

    public class GUIStyle
    {
        int _fontSize;
        FontStyle _fontStyle;
        TextAnchor _alignment;
        bool _wordWrap, _richText = true;
        GUIStyleState _normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            _fontSize = other._fontSize;
            _fontStyle = other._fontStyle;
            _alignment = other._alignment;
            _wordWrap = other._wordWrap;
            _richText = other._richText;
            _normal = new GUIStyleState { textColor = other._normal.textColor, background = other._normal.background };
        }

        public int fontSize { get { return _fontSize; } set { _fontSize = value; } }
        public FontStyle fontStyle { get { return _fontStyle; } set { _fontStyle = value; } }
        public TextAnchor alignment { get { return _alignment; } set { _alignment = value; } }
        public bool wordWrap { get { return _wordWrap; } set { _wordWrap = value; } }
        public bool richText { get { return _richText; } set { _richText = value; } }
        public GUIStyleState normal { get { return _normal; } set { _normal = value; } }
    }

    public class GUISkin
    {
        GUIStyle _label = new GUIStyle { wordWrap = true };
        GUIStyle _box = new GUIStyle { alignment = TextAnchor.UpperCenter };
        GUIStyle _button = new GUIStyle { alignment = TextAnchor.MiddleCenter };

        public GUIStyle label { get { return _label; } set { _label = value; } }
        public GUIStyle box { get { return _box; } set { _box = value; } }
        public GUIStyle button { get { return _button; } set { _button = value; } }
    }

    public static class GUI
    {
        // Host side: one entry per Label / Box / DrawTexture call of the last OnGUI pass.
        public struct Drawn { public string Text; public Texture Texture; public Rect Rect; public Color Color; public GUIStyle Style; }
        public static readonly List<Drawn> LastPass = new List<Drawn>();

        static Color _color = Color.white;
        static GUISkin _skin = new GUISkin();

        public static Color color { get { return _color; } set { _color = value; } }
        public static GUISkin skin { get { return _skin; } set { _skin = value; } }

        // Called by the frame loop before the OnGUI pass: clears LastPass and resets GUI.color.
        internal static void BeginPass()
        {
            LastPass.Clear();
            _color = Color.white;
        }

        public static void Label(Rect position, string text) { Label(position, text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style)
        {
            LastPass.Add(new Drawn { Text = text, Rect = position, Color = color, Style = style });
        }

        public static void Box(Rect position, string text) { Box(position, text, skin.box); }
        public static void Box(Rect position, string text, GUIStyle style)
        {
            LastPass.Add(new Drawn { Text = text, Rect = position, Color = color, Style = style });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            LastPass.Add(new Drawn { Texture = image, Rect = position, Color = color });
        }
    }
}
