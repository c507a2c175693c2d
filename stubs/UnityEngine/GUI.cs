// Stand-in for the Unity engine: the immediate-mode GUI (GUI, GUIUtility), GUIText and TextMesh.
// Nothing is drawn and no control is ever clicked; text is kept.

namespace UnityEngine
{
    public static class GUI
    {
        public static bool Button(Rect position, string text) { return false; }
    }

    public class GUIUtility
    {
        // Internal in the engine, reached by reflection: the clipboard, kept here as plain text.
        internal static string systemCopyBuffer { get; set; } = "";
    }

    public class GUIElement : Behaviour
    {
    }

    public sealed class GUIText : GUIElement
    {
        public string text = "";
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
    }
}
