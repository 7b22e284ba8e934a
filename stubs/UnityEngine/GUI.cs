// Plain stand-in of Unity's immediate-mode GUI, the renderer's part: GUI.Label writes its text to
// the console, GUI.Box draws nothing.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public static Color white { get { return new Color { r = 1f, g = 1f, b = 1f, a = 1f }; } }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>
        /// Copies only the font size and normal text color in this stub, unlike Unity, which copies
        /// every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        public static void Box(Rect position, GUIContent content) { }

        public static void Label(Rect position, string text, GUIStyle style) { Console.WriteLine(text); }
    }
}
