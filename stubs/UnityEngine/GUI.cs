// Stand-in for the Unity engine: the immediate-mode GUI (GUI, GUILayout, GUIUtility, GUIStyle, GUIContent,
// GUISkin), GUIText, GUITexture, TextMesh and Font. Nothing is drawn and no control is ever clicked;
// text and settings are kept.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }

    public sealed class Font : Object
    {
        public Material material;
        public string[] fontNames = new string[0];

        public Font() { name = ""; }
        public Font(string name) { this.name = name; }

        public bool HasCharacter(char c) { return true; }
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";

        public static GUIContent none { get { return new GUIContent(""); } }

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { if (src != null) { text = src.text; image = src.image; tooltip = src.tooltip; } }
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    [Serializable]
    public class GUIStyle
    {
        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public bool stretchWidth = true;
        public bool stretchHeight;
        public float fixedWidth;
        public float fixedHeight;
        public ImagePosition imagePosition;
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public RectOffset border = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset padding = new RectOffset();
        public RectOffset overflow = new RectOffset();

        public static GUIStyle none { get { return new GUIStyle(); } }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            normal = other.normal;
            hover = other.hover;
            active = other.active;
            focused = other.focused;
            border = other.border;
            margin = other.margin;
            padding = other.padding;
            overflow = other.overflow;
        }

        public static implicit operator GUIStyle(string str) { GUIStyle s = new GUIStyle(); s.name = str; return s; }

        // No font metrics: a rough size of 8 by 16 pixels a character.
        public Vector2 CalcSize(GUIContent content)
        {
            string t = content != null ? content.text : "";
            int size = fontSize > 0 ? fontSize : 16;
            return new Vector2(t.Length * size * 0.5f + padding.horizontal, size + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width) { return CalcSize(content).y; }
    }

    public sealed class GUISkin : Object
    {
        public Font font;
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle textArea = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle window = new GUIStyle();
        public GUIStyle horizontalSlider = new GUIStyle();
        public GUIStyle horizontalSliderThumb = new GUIStyle();
        public GUIStyle verticalSlider = new GUIStyle();
        public GUIStyle verticalSliderThumb = new GUIStyle();
        public GUIStyle scrollView = new GUIStyle();
        public GUIStyle[] customStyles = new GUIStyle[0];

        public GUIStyle GetStyle(string styleName) { return FindStyle(styleName) ?? new GUIStyle(); }
        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in customStyles)
                if (s != null && s.name == styleName) return s;
            return null;
        }
    }

    public static class GUI
    {
        static GUISkin s_Skin;

        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static bool enabled = true;
        public static bool changed;
        public static int depth;
        public static string tooltip = "";
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static GUISkin skin
        {
            get
            {
                if (s_Skin == null) s_Skin = new GUISkin();
                return s_Skin;
            }
            set { s_Skin = value; }
        }

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, Texture image) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static bool Button(Rect position, string text) { return false; }
        public static bool Button(Rect position, Texture image) { return false; }
        public static bool Button(Rect position, GUIContent content) { return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { return false; }
        public static bool Button(Rect position, Texture image, GUIStyle style) { return false; }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return false; }
        public static bool RepeatButton(Rect position, string text) { return false; }
        public static bool RepeatButton(Rect position, string text, GUIStyle style) { return false; }

        public static bool Toggle(Rect position, bool value, string text) { return value; }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return value; }
        public static string TextField(Rect position, string text) { return text; }
        public static string TextField(Rect position, string text, int maxLength) { return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { return text; }
        public static string TextArea(Rect position, string text) { return text; }
        public static string PasswordField(Rect position, string password, char maskChar) { return password; }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) { return value; }
        public static int Toolbar(Rect position, int selected, string[] texts) { return selected; }
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) { return selected; }

        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { return clientRect; }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }

        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() { return ""; }
        public static void FocusControl(string name) { }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) { return false; }
        public static bool Button(Texture image, params GUILayoutOption[] options) { return false; }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return false; }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }
        public static string TextField(string text, params GUILayoutOption[] options) { return text; }
        public static string TextArea(string text, params GUILayoutOption[] options) { return text; }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, string text) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(); }
        public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(); }
        public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(); }
        public static GUILayoutOption MaxHeight(float maxHeight) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(); }
    }

    public class GUIUtility
    {
        public static int hotControl;
        public static int keyboardControl;

        // Internal in the engine, reached by reflection: the clipboard, kept here as plain text.
        internal static string systemCopyBuffer { get; set; } = "";

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return guiPoint; }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return screenPoint; }
        public static int GetControlID(FocusType focus) { return 0; }
        public static void ExitGUI() { }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
    }

    public enum FocusType { Native = 0, Keyboard = 1, Passive = 2 }

    public class GUIElement : Behaviour
    {
        public bool HitTest(Vector3 screenPosition) { return false; }
        public bool HitTest(Vector3 screenPosition, Camera camera) { return false; }
        public Rect GetScreenRect() { return new Rect(); }
        public Rect GetScreenRect(Camera camera) { return new Rect(); }
    }

    public sealed class GUIText : GUIElement
    {
        public string text = "";
        public Font font;
        public Material material;
        public Vector2 pixelOffset;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public float lineSpacing = 1f;
        public float tabSize = 4f;
        public bool richText = true;
        public Color color = Color.white;
    }

    public sealed class GUITexture : GUIElement
    {
        public Texture texture;
        public Color color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        public Rect pixelInset;
        public RectOffset border = new RectOffset();
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float offsetZ;
        public TextAlignment alignment;
        public TextAnchor anchor;
        public float characterSize = 1f;
        public float lineSpacing = 1f;
        public float tabSize = 4f;
        public bool richText = true;
        public Color color = Color.white;
    }
}
