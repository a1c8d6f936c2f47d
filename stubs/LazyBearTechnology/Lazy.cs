// Stand-in for LazyBearTechnology (Lazy Bear's game framework): balance objects, localisation, windows with
// a shown stack, widgets, game keys and gamepad input that the host presses for one frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ILazyGUIElement { }

namespace LazyBearTechnology
{
    public interface IBalance { }
    public interface ISerializableData { }

    public class BalanceBaseObject { public string id; }

    public class GameBalanceBase : ScriptableObject, IBalance
    {
        protected readonly Dictionary<string, BalanceBaseObject> objects = new Dictionary<string, BalanceBaseObject>(StringComparer.Ordinal);
        public static GameBalanceBase Current { get; protected set; }
        public T GetData<T>(string id) where T : BalanceBaseObject
        {
            BalanceBaseObject found;
            return id != null && objects.TryGetValue(typeof(T).Name + ":" + id, out found) ? (T)found : null;
        }
        protected void Add(BalanceBaseObject data)
        {
            for (Type t = data.GetType(); t != typeof(BalanceBaseObject); t = t.BaseType) objects[t.Name + ":" + data.id] = data;
        }
    }

    public class ObjectLinkedToDefinition<T> where T : BalanceBaseObject
    {
        public string id;
        public T Definition { get { return GameBalanceBase.Current == null ? null : GameBalanceBase.Current.GetData<T>(id); } }
    }

    public class LazySingleton<T> where T : class, new()
    {
        static T me;
        public static T Me { get { return me ?? (me = new T()); } }
    }

    public class LazyExpressionBase { }

    public class LLBase : ScriptableObject
    {
        /// <summary>The balance's localised names, by id.</summary>
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);
        public static string L(string id) { string text; return id != null && Texts.TryGetValue(id, out text) ? text : ""; }
    }

    public class LazyAudio : MonoBehaviour
    {
        public static readonly List<string> Played = new List<string>();
        public static void PlayAndForget(string sound) { Played.Add(sound); }
    }

    public enum GUIDirection { Left = 0, Right = 1, Up = 2, Down = 3 }

    public abstract class Enumeration
    {
        protected Enumeration(int id, string name) { Id = id; Name = name; }
        public int Id { get; }
        public string Name { get; }
        public override string ToString() { return Name; }
    }

    public class GameKey : Enumeration
    {
        GameKey(int id, string name) : base(id, name) { All.Add(this); }
        public static readonly List<GameKey> All = new List<GameKey>();
        public static GameKey Select = new GameKey(0, "Select"), Back = new GameKey(1, "Back"),
            Left = new GameKey(2, "Left"), Right = new GameKey(3, "Right"), Up = new GameKey(4, "Up"), Down = new GameKey(5, "Down"),
            DpadLeft = new GameKey(6, "DpadLeft"), DpadRight = new GameKey(7, "DpadRight"), DpadUp = new GameKey(8, "DpadUp"),
            DpadDown = new GameKey(9, "DpadDown"), ItemMove = new GameKey(10, "ItemMove"), MoveAllItemsFromPlayer = new GameKey(11, "MoveAllItemsFromPlayer");
    }

    /// <summary>Game keys pressed by the host are down for the next frame only, unless cleared first; the keyboard's
    /// Escape is Back.</summary>
    public class LazyInput : MonoBehaviour
    {
        static readonly Dictionary<GameKey, int> pressed = new Dictionary<GameKey, int>();
        public static bool IsGamepadActive { get; set; }
        /// <summary>A pressed key, or on the keyboard Escape for Back, unless cleared in this frame.</summary>
        public static bool GetKeyDown(GameKey key)
        {
            int frame;
            if (cleared.TryGetValue(key, out frame) && frame == Time.frameCount) return false;
            return pressed.TryGetValue(key, out frame) && frame == Time.frameCount || key == GameKey.Back && Input.GetKeyDown(KeyCode.Escape);
        }
        static readonly Dictionary<GameKey, int> cleared = new Dictionary<GameKey, int>();
        public static void ClearKeyDown(GameKey key) { cleared[key] = Time.frameCount; }
        public static void WaitForRelease(GameKey key) { ClearKeyDown(key); }
        /// <summary>Host: the key is down during the next frame.</summary>
        public static void Press(GameKey key) { pressed[key] = Time.frameCount + 1; }
    }

    public class LazyGameKeyTip
    {
        public string Text;
        public static LazyGameKeyTip Select(bool active = true, bool hold = false, bool gamepadOnly = false) { return new LazyGameKeyTip { Text = "Select" }; }
        public static LazyGameKeyTip Back(bool active = true, bool hold = false, bool gamepadOnly = false) { return new LazyGameKeyTip { Text = "Back" }; }
    }

    public class LazyWidgetDataBase { }

    public class LazyWidgetBase : MonoBehaviour
    {
        protected virtual void Awake() { LazyUI.Register(this); }
        protected virtual void OnDestroy() { LazyUI.Unregister(this); }
    }

    public class LazyWidget<T> : LazyWidgetBase, ILazyGUIElement where T : LazyWidgetDataBase
    {
        protected T data;
    }

    /// <summary>A window: Open shows it on top of the shown stack, Hide and Close take it off; Back closes it.
    /// While it is shown and on top its input controller runs each frame.</summary>
    public class LazyWindow<T> : LazyWidget<T>, ILazyGUIElement where T : LazyWidgetDataBase
    {
        protected LazyButtonTipsStr lazyButtonTips;
        protected LazyWindowInputController inputController;
        public bool IsShown { get { return LazyUI.Shown.Contains(this); } }
        public bool IsShownAndTop { get { return LazyUI.Shown.Count > 0 && LazyUI.Shown[LazyUI.Shown.Count - 1] == this; } }
        public virtual void Open(T data)
        {
            this.data = data;
            LazyUI.Shown.Remove(this); LazyUI.Shown.Add(this);
            gameObject.SetActive(true);
        }
        public virtual void Hide()
        {
            LazyUI.Shown.Remove(this);
            gameObject.SetActive(false);
        }
        public virtual void Close() { Hide(); }
        protected virtual bool OnPressedBack() { Close(); return true; }
        protected virtual void Update()
        {
            if (inputController == null) return;
            inputController.SetActive(IsShownAndTop);
            if (IsShownAndTop) inputController.Update();
        }
    }

    public class LazyUI
    {
        static readonly List<LazyWidgetBase> widgets = new List<LazyWidgetBase>();
        /// <summary>The shown windows, the top last.</summary>
        public static readonly List<MonoBehaviour> Shown = new List<MonoBehaviour>();
        internal static void Register(LazyWidgetBase widget) { widgets.Add(widget); if (widget is ILazyGUIElement e) Elements.Add(e); }
        internal static void Unregister(LazyWidgetBase widget) { widgets.Remove(widget); Shown.Remove(widget); Elements.Remove(widget as ILazyGUIElement); }
        public static T GetWindow<T>() where T : LazyWidgetBase
        {
            foreach (LazyWidgetBase w in widgets) if (w is T t && w != null) return t;
            return null;
        }
        public static T Get<T>() where T : ILazyGUIElement
        {
            foreach (ILazyGUIElement e in Elements) if (e is T t) return t;
            return default(T);
        }
        /// <summary>Every live GUI element: widgets and the other elements the game registers.</summary>
        public static readonly List<ILazyGUIElement> Elements = new List<ILazyGUIElement>();
    }
}
