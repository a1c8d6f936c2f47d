// Stand-in for UnityEngine.UI (Unity's uGUI): graphics, images, masks, selectables and buttons.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ICanvasElement { }
    public interface IClippable { }
    public interface IClipper { }
    public interface IMaskable { }
    public interface IMaterialModifier { }
    public interface ILayoutElement { }
    public interface ILayoutIgnorer { }

    public class Graphic : UIBehaviour, ICanvasElement
    {
        Color color0 = Color.white;
        public virtual Color color { get { return color0; } set { color0 = value; } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
        /// <summary>Whether a screen point falls on this graphic, clipped by its masks.</summary>
        public bool Contains(Vector2 screenPoint)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint(rectTransform, screenPoint, null)) return false;
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                RectMask2D clip = t.GetComponent<RectMask2D>(); Mask mask = t.GetComponent<Mask>();
                if ((clip != null && clip.isActiveAndEnabled || mask != null && mask.isActiveAndEnabled)
                    && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, screenPoint, null)) return false;
            }
            return true;
        }
    }

    public class MaskableGraphic : Graphic, IClippable, IMaskable, IMaterialModifier { }

    public class Image : MaskableGraphic, ICanvasRaycastFilter, ISerializationCallbackReceiver, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer { public bool ignoreLayout { get; set; } }
    public class Mask : UIBehaviour, ICanvasRaycastFilter, IMaterialModifier { }
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter, IClipper { }
    public class GraphicRaycaster : BaseRaycaster { }

    public struct ColorBlock : System.IEquatable<ColorBlock>
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        /// <summary>
        /// Only two colours are compared, while Unity's ColorBlock also has normal, selected and
        /// disabled colours, a multiplier and a fade duration.
        /// </summary>
        public bool Equals(ColorBlock other) { return highlightedColor == other.highlightedColor && pressedColor == other.pressedColor; }
    }

    public struct Navigation : System.IEquatable<Navigation>
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool Equals(Navigation other) { return mode == other.mode; }
    }

    public class Selectable : UIBehaviour, IDeselectHandler, IEventSystemHandler, IMoveHandler, IPointerDownHandler,
        IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler, ISelectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Unity also returns false when an enclosing CanvasGroup blocks interaction, which this
        /// stub does not check.
        /// </summary>
        public virtual bool IsInteractable() { return interactable; }
        /// <summary>
        /// Empty here, whereas Unity's OnSelect updates the selection state and runs the colour or
        /// sprite transition.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(BaseEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }
}
