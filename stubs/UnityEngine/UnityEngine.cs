// Stand-in for the Unity engine: a plain stand-in with only the members that src/ calls, so that
// the scripts build and run outside Unity. Nothing is rendered.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public class GameObject
    {
        public Transform transform = new Transform();
    }

    public class Transform
    {
        public Vector3 localScale;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }

    public class Light
    {
        public Color color;
        public float intensity;
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}
