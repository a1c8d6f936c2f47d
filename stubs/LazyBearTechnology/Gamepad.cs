// Stand-in for LazyBearTechnology (Lazy Bear's game framework): gamepad navigation. The controller moves focus
// between the active navigation items under its window; the input controller turns the frame's game keys into
// focus moves, Select, Back and the window's own key actions.
using System;
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.Events;

namespace LazyBearTechnology
{
    public class GamepadNavigationItem : MonoBehaviour
    {
        UnityAction onFocus, onUnfocus, onSelect;
        bool active = true;
        public GameObject focusFrame;
        public int group;
        public bool ignoreScroll;
        /// <summary>Items that a direction leads to instead of the nearest one.</summary>
        public readonly Dictionary<GUIDirection, GamepadNavigationItem> CustomDirections = new Dictionary<GUIDirection, GamepadNavigationItem>();
        public bool Active { get { return active; } set { active = value; } }
        public RectTransform FocusRectTransform { get; set; }
        public bool IsFocused { get; private set; }
        /// <summary>The item's centre on the screen.</summary>
        public Vector2 Pos
        {
            get
            {
                RectTransform r = FocusRectTransform ?? transform as RectTransform;
                if (r == null) return transform.TransformPoint(Vector3.zero);
                return r.TransformPoint(r.rect.center);
            }
        }
        public void SetCallbacks(UnityAction onFocus, UnityAction onUnfocus, UnityAction onSelect)
        { this.onFocus = onFocus; this.onUnfocus = onUnfocus; this.onSelect = onSelect; }
        public void Select() { if (onSelect != null) onSelect(); }
        public void Focus()
        {
            IsFocused = true;
            if (focusFrame != null) focusFrame.SetActive(true);
            if (onFocus != null) onFocus();
        }
        public void Unfocus()
        {
            bool was = IsFocused; IsFocused = false;
            if (focusFrame != null) focusFrame.SetActive(false);
            if (was && onUnfocus != null) onUnfocus();
        }
        public GamepadNavigationItem GetCustomDirectionItem(GUIDirection direction)
        { GamepadNavigationItem item; return CustomDirections.TryGetValue(direction, out item) ? item : null; }
    }

    public class GamepadNavigationController : MonoBehaviour
    {
        readonly List<GamepadNavigationItem> items = new List<GamepadNavigationItem>();
        GamepadNavigationItem focused;
        public event Action<GamepadNavigationItem> OnFocusedItemChanged;
        public GamepadNavigationItem FocusedItem { get { return focused == null ? null : focused; } }

        public void ReinitItems(bool keepFocus = true, List<GamepadNavigationItem> customItems = null, GamepadNavigationItem itemToFocus = null)
        {
            items.Clear();
            foreach (GamepadNavigationItem item in customItems ?? new List<GamepadNavigationItem>(GetComponentsInChildren<GamepadNavigationItem>()))
                if (item != null && item.Active && item.isActiveAndEnabled) items.Add(item);
            if (itemToFocus != null) SetFocusedItem(itemToFocus);
            else if (FocusedItem != null && !items.Contains(FocusedItem) && !keepFocus) SetFocusedItem(null);
        }

        public void SetFocusedItem(GamepadNavigationItem item)
        {
            if (focused == item && (item == null || item.IsFocused)) return;
            if (focused != null) focused.Unfocus();
            focused = item;
            if (item != null) item.Focus();
            if (OnFocusedItemChanged != null) OnFocusedItemChanged(item);
        }

        /// <summary>Moves focus to the nearest active item in a direction, or to a custom one.</summary>
        public void Move(GUIDirection direction)
        {
            GamepadNavigationItem from = FocusedItem;
            if (from == null) { if (items.Count > 0) SetFocusedItem(items[0]); return; }
            GamepadNavigationItem custom = from.GetCustomDirectionItem(direction);
            if (custom != null) { SetFocusedItem(custom); return; }
            GamepadNavigationItem best = null; float bestScore = float.MaxValue;
            foreach (GamepadNavigationItem item in items)
            {
                if (item == from || !item.Active || !item.isActiveAndEnabled) continue;
                Vector2 d = item.Pos - from.Pos;
                float along = direction == GUIDirection.Left ? -d.x : direction == GUIDirection.Right ? d.x : direction == GUIDirection.Up ? d.y : -d.y;
                float across = direction == GUIDirection.Left || direction == GUIDirection.Right ? Math.Abs(d.y) : Math.Abs(d.x);
                if (along <= 1f) continue;
                float score = along + across * 2f;
                if (score < bestScore) { bestScore = score; best = item; }
            }
            if (best != null) SetFocusedItem(best);
        }
    }
}

public class LazyButtonTipsStr : MonoBehaviour
{
    public string Shown = "";
    public void Print(params LazyGameKeyTip[] tips)
    {
        List<string> texts = new List<string>();
        foreach (LazyGameKeyTip tip in tips) texts.Add(tip.Text);
        Shown = string.Join(" ", texts);
    }
}

/// <summary>A window's input: Back asks the window to go back and each of the window's key actions runs on its
/// key; with the gamepad, directions move the focus and Select selects.</summary>
public class LazyWindowInputController
{
    private readonly GamepadNavigationController gamepadNavigationController;
    private bool isActive;
    readonly Func<bool> back;
    readonly Dictionary<GameKey, Action> actions;

    public LazyWindowInputController(GamepadNavigationController controller, Func<bool> back, Dictionary<GameKey, Action> actions)
    { gamepadNavigationController = controller; this.back = back; this.actions = actions ?? new Dictionary<GameKey, Action>(); }

    public void SetActive(bool value) { isActive = value; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!isActive) return;
        if (LazyInput.GetKeyDown(GameKey.Back)) { back(); return; }
        foreach (KeyValuePair<GameKey, Action> action in actions)
            if (LazyInput.GetKeyDown(action.Key)) { action.Value(); return; }
        if (!LazyInput.IsGamepadActive) return;
        GamepadNavigationController nav = gamepadNavigationController;
        nav.ReinitItems();
        if (LazyInput.GetKeyDown(GameKey.Select)) { if (nav.FocusedItem != null) nav.FocusedItem.Select(); return; }
        if (LazyInput.GetKeyDown(GameKey.Left) || LazyInput.GetKeyDown(GameKey.DpadLeft)) nav.Move(GUIDirection.Left);
        else if (LazyInput.GetKeyDown(GameKey.Right) || LazyInput.GetKeyDown(GameKey.DpadRight)) nav.Move(GUIDirection.Right);
        else if (LazyInput.GetKeyDown(GameKey.Up) || LazyInput.GetKeyDown(GameKey.DpadUp)) nav.Move(GUIDirection.Up);
        else if (LazyInput.GetKeyDown(GameKey.Down) || LazyInput.GetKeyDown(GameKey.DpadDown)) nav.Move(GUIDirection.Down);
    }
}
