// Stand-in for the Unity engine's UI controls: they only hold the values that src/ sets and reads.
namespace UnityEngine.UI
{
    public class Toggle
    {
        public bool isOn;
    }

    public class Text
    {
        public string text;
        public FontStyle fontStyle;
        public Color color;
    }
}
