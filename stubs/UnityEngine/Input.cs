// Stand-in for the Unity engine: Input, Screen, Handheld and QualitySettings. There is no device: no touch,
// no key is down; the mouse is where the host or a test puts it (Input.mousePosition, Input.SetMouseButton for
// the left button); the screen is a fixed 1280x720.
using System;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public enum ScreenOrientation
    {
        Unknown = 0,
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5,
        Landscape = 3
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public float deltaTime { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public static class Input
    {
        static bool leftButton;
        static int leftButtonDownFrame = -1;

        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// Always 0 here, since there is no touch screen; Unity gives the number of current
        /// touches.
        /// </summary>
        public static int touchCount { get { return 0; } }

        public static Touch GetTouch(int index) { throw new ArgumentException("Index out of bounds."); }

        /// <summary>
        /// Always false in this stub; Unity gives true in the frame the key was pressed.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return false; }
        /// <summary>
        /// An unknown key name also gives false here, unlike Unity, which throws an
        /// ArgumentException.
        /// </summary>
        public static bool GetKeyDown(string name) { return false; }
        /// <summary>
        /// Only button 0 can ever be down here; Unity also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && leftButton; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && leftButtonDownFrame == Time.frameCount; }

        /// <summary>Presses (true) or lets go of the left mouse button, as the device would between frames: a press
        /// reads as down during the next frame only.</summary>
        public static void SetMouseButton(bool pressed)
        {
            if (pressed && !leftButton)
                leftButtonDownFrame = Time.frameCount + 1;
            leftButton = pressed;
        }

        internal static void Reset()
        {
            mousePosition = Vector3.zero;
            leftButton = false;
            leftButtonDownFrame = -1;
        }
        /// <summary>
        /// Always 0 in this stub, even for an axis name that is not set up, where Unity throws an
        /// ArgumentException.
        /// </summary>
        public static float GetAxis(string axisName) { return 0f; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280x720 here; Unity gives the current screen or window size.
        /// </summary>
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
        // A desktop screen's density.
        public static float dpi { get { return 96f; } }
        public static ScreenOrientation orientation = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout = SleepTimeout.SystemSetting;
        public static bool fullScreen = true;
    }

    public enum FullScreenMovieControlMode { Full = 0, Minimal = 1, CancelOnInput = 2, Hidden = 3 }
    public enum FullScreenMovieScalingMode { None = 0, AspectFit = 1, AspectFill = 2, Fill = 3 }

    public static class Handheld
    {
        /// <summary>
        /// Does nothing here, unlike Unity, which vibrates the device on handhelds.
        /// </summary>
        public static void Vibrate() { }

        // No movie is shown; the call returns at once as if the movie had ended.
        public static bool PlayFullScreenMovie(string path) { return true; }
        public static bool PlayFullScreenMovie(string path, Color bgColor) { return true; }
        public static bool PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode) { return true; }
        public static bool PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode, FullScreenMovieScalingMode scalingMode) { return true; }
    }

    public static class QualitySettings
    {
        // The engine's own preset names; a project's presets live in its settings, not in code.
        static readonly string[] s_Names = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
        static int s_Level = 3;

        public static int antiAliasing;

        public static string[] names { get { return (string[])s_Names.Clone(); } }

        public static int GetQualityLevel() { return s_Level; }
        public static void SetQualityLevel(int index) { SetQualityLevel(index, true); }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            // Here the level number is only clamped and stored: applyExpensiveChanges is ignored
            // and no rendering setting changes, unlike Unity.
            s_Level = Mathf.Clamp(index, 0, s_Names.Length - 1);
        }
    }
}
