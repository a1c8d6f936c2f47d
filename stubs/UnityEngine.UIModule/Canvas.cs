// Stand-in for UnityEngine.UIModule (Unity engine): canvases. A screen-space overlay canvas covers the
// screen, so that its world units are screen pixels.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Canvas : Behaviour
    {
        RenderMode mode;
        public RenderMode renderMode { get { return mode; } set { mode = value; FitScreen(); } }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        void Awake() { FitScreen(); }
        void FitScreen()
        {
            RectTransform rect = transform as RectTransform;
            if (mode != RenderMode.ScreenSpaceOverlay || rect == null || rect.parent is RectTransform) return;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.zero; rect.pivot = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        }
    }

    public class CanvasRenderer : Component { }

    public class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // The cam argument is ignored and the point is taken as a world point, whereas Unity
            // projects it through cam when one is given.
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return rect.rect.Contains(new Vector2(local.x, local.y));
        }
    }
}
