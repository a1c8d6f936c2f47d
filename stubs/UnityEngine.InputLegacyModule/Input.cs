// Stand-in for UnityEngine.InputLegacyModule (Unity engine): keys, mouse and typed text that the host sets
// for the next frame only.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Input
    {
        static readonly Dictionary<KeyCode, int> keys = new Dictionary<KeyCode, int>();
        static int mouseFrame = -1, typedFrame = -1;
        static Vector3 mouse;
        static string typed = "";

        public static bool GetKeyDown(KeyCode key) { int frame; return keys.TryGetValue(key, out frame) && frame == Time.frameCount; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && mouseFrame == Time.frameCount; }
        public static Vector3 mousePosition { get { return mouse; } }
        public static string inputString { get { return typedFrame == Time.frameCount ? typed : ""; } }

        /// <summary>Host: the key is down during the next frame.</summary>
        public static void PressKey(KeyCode key) { keys[key] = Time.frameCount + 1; }
        /// <summary>Host: the left button goes down at this screen point (origin bottom left) in the next frame.</summary>
        public static void Click(Vector2 screenPoint) { mouse = screenPoint; mouseFrame = Time.frameCount + 1; }
        /// <summary>Host: this text is typed during the next frame.</summary>
        public static void Type(string text) { typed = text; typedFrame = Time.frameCount + 1; }
    }
}
