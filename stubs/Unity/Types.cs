// Stand-in for the Unity value types, transforms, attributes and console that src/ calls: not
// Unity, only those members, written from their callers.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 left => new Vector2(-1, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    /// <summary>A rotation kept as the Euler angles it was made from, so they can be read back.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3 { x = x, y = y, z = z } };
    }

    public struct Rect
    {
        public float width;
    }

    public class RectTransform
    {
        public Vector2 anchoredPosition;
        public Rect rect;
        public Quaternion localRotation;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.UI
{
    public class Image
    {
        public RectTransform rectTransform = new RectTransform();
        public float fillAmount;
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        // There is no renderer, so every character is taken to be this many units wide.
        public const float characterAdvance = 10f;

        public string text = "";
        public float preferredWidth { get; private set; }

        public void ForceMeshUpdate()
        {
            preferredWidth = text.Length * characterAdvance;
        }
    }
}
