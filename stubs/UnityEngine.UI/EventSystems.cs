// Stand-in for UnityEngine.UI (Unity's uGUI): the event system. Each frame it sends a host click to the
// topmost raycast target under the mouse (selecting the Selectable there, or nothing) and lets the selected
// object update.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public interface ICanvasRaycastFilter { }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    /// <summary>
    /// OnPointerClick takes a BaseEventData here, while Unity's interface passes a PointerEventData
    /// with the button, position and click count.
    /// </summary>
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    /// <summary>
    /// These interfaces declare no method here, whereas in Unity each declares its one callback,
    /// such as OnPointerDown or OnDrag, so implementing them has no effect in this stub.
    /// </summary>
    public interface IPointerDownHandler : IEventSystemHandler { }
    public interface IPointerUpHandler : IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { }
    public interface IPointerExitHandler : IEventSystemHandler { }
    public interface IMoveHandler : IEventSystemHandler { }
    public interface ISubmitHandler : IEventSystemHandler { }
    public interface ICancelHandler : IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { }
    public interface IEndDragHandler : IEventSystemHandler { }
    public interface IScrollHandler : IEventSystemHandler { }

    public abstract class AbstractEventData { }
    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; }
        /// <summary>
        /// This gives back the EventSystem itself, while Unity's property returns the active
        /// BaseInputModule.
        /// </summary>
        public EventSystem currentInputModule { get; }
    }

    public class UIBehaviour : MonoBehaviour { }
    public abstract class BaseRaycaster : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        GameObject selected;
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get { return selected == null ? null : selected; } }
        public bool alreadySelecting { get; private set; }

        void Awake() { if (current == null) current = this; }

        public void SetSelectedGameObject(GameObject selection)
        {
            // A nested selection is dropped silently here, while Unity also logs an error for it.
            if (alreadySelecting) return;
            alreadySelecting = true;
            try
            {
                BaseEventData data = new BaseEventData(this);
                if (selected != null && selected != selection)
                    foreach (IDeselectHandler h in selected.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
                bool changed = selected != selection;
                selected = selection;
                if (changed && selection != null)
                    foreach (ISelectHandler h in selection.GetComponents<ISelectHandler>()) h.OnSelect(data);
            }
            finally { alreadySelecting = false; }
        }

        void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                Graphic hit = RaycastAll(new Vector2(Input.mousePosition.x, Input.mousePosition.y));
                GameObject selectable = hit == null ? null : Handler<ISelectHandler>(hit.transform);
                SetSelectedGameObject(selectable);
                GameObject click = hit == null ? null : Handler<IPointerClickHandler>(hit.transform);
                if (click != null) foreach (IPointerClickHandler h in click.GetComponents<IPointerClickHandler>()) h.OnPointerClick(new BaseEventData(this));
            }
            if (selected != null && selected.activeInHierarchy)
                foreach (IUpdateSelectedHandler h in selected.GetComponents<IUpdateSelectedHandler>()) h.OnUpdateSelected(new BaseEventData(this));
        }

        static GameObject Handler<T>(Transform t)
        {
            for (; t != null; t = t.parent) if (t.gameObject.GetComponents<T>().Count > 0) return t.gameObject;
            return null;
        }

        /// <summary>The topmost active raycast target under a screen point: higher canvas sorting order first,
        /// then later in the hierarchy (drawn later).</summary>
        public static Graphic RaycastAll(Vector2 screenPoint)
        {
            // Unity's RaycastAll is an instance method that fills a list of results from every
            // raycaster; this one ignores raycasters and cameras and returns only the single best
            // Graphic.
            Graphic best = null; int bestOrder = int.MinValue, index = 0, bestIndex = -1;
            foreach (GameObject root in GameObject.Roots())
                foreach (Graphic g in root.transform.GetComponentsInChildren<Graphic>())
                {
                    index++;
                    if (!g.raycastTarget || !g.isActiveAndEnabled || !g.Contains(screenPoint)) continue;
                    Canvas canvas = g.GetComponentInParent<Canvas>();
                    int order = canvas == null ? 0 : canvas.sortingOrder;
                    if (order > bestOrder || order == bestOrder && index > bestIndex) { best = g; bestOrder = order; bestIndex = index; }
                }
            return best;
        }
    }

    internal static class GameObjectHandlers
    {
        internal static List<T> GetComponents<T>(this GameObject go)
        {
            List<T> found = new List<T>();
            foreach (T c in go.transform.GetComponentsInChildren<T>(true)) if (((Component)(object)c).gameObject == go) found.Add(c);
            return found;
        }
    }
}
