// Stand-in for the game's Assembly-CSharp: the game's windows and widgets. Chest windows are built with the
// game's native layout: a centred container holding the player's panel (left) and the storage's (right), each
// with a Frame image, a header (Background image and text) and a MultiInventoryWidget of item cells; the window
// has a GamepadNavigationController, button tips and an input controller.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum FadeFlag { None = 0 }
public enum ItemRelatedWidgetState { None = 0, Active = 1, Inactive = 2 }

/// <summary>Builds the game's UI at the start of a game.</summary>
public static class GameUI
{
    public static readonly Sprite PanelSprite = new Sprite { name = "panel" }, HeaderSprite = new Sprite { name = "header" };

    public static void Build(Transform root)
    {
        GameObject events = new GameObject("EventSystem");
        events.transform.SetParent(root, false);
        UnityEngine.EventSystems.EventSystem.current = events.AddComponent<UnityEngine.EventSystems.EventSystem>();
        Window<UIChestWindow>(root); Window<UIConveyorChestWindow>(root); Window<UIConveyorVegetablesChestWindow>(root); Window<UIConveyorWineChestWindow>(root);
        Window<UIBuildingWindow>(root); Window<UITownBuildingWindow>(root); Window<UIAlchemyWindow>(root); Window<UIMultiInventoryWindow>(root);
        GameObject fade = new GameObject("UIFade"); fade.transform.SetParent(root, false); fade.AddComponent<UIFade>();
    }

    static void Window<T>(Transform root) where T : Component
    {
        GameObject window = new GameObject(typeof(T).Name, typeof(RectTransform), typeof(Canvas), typeof(GamepadNavigationController));
        window.transform.SetParent(root, false);
        window.SetActive(false);
        window.AddComponent<T>();
    }

    public static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
    {
        RectTransform r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        r.SetParent(parent, false);
        r.sizeDelta = new Vector2(w, h);
        r.anchoredPosition = new Vector2(x, y);
        return r;
    }

    public static RectTransform Stretch(Transform parent, string name)
    {
        RectTransform r = Rect(parent, name, 0f, 0f, 0f, 0f);
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        return r;
    }

    public static TextMeshProUGUI Text(Transform parent, string text)
    {
        TextMeshProUGUI label = Stretch(parent, "Text").gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text; label.raycastTarget = false;
        return label;
    }

    public static Button Button(Transform parent, string caption, float x, float y, float w, float h, Action action)
    {
        RectTransform rect = Rect(parent, "Button." + caption, x, y, w, h);
        rect.gameObject.AddComponent<Image>();
        Button button = rect.gameObject.AddComponent<Button>();
        button.onClick.AddListener(() => action());
        Text(rect, caption);
        return button;
    }

    /// <summary>A line per inventory: "name: item xN, bag[item xN], ... (used/size)".</summary>
    public static string Describe(Item data)
    {
        List<string> items = new List<string>();
        foreach (Item item in data.Inventory)
            items.Add(item.IsBag ? item.id + "[" + Describe(item) + "]" : item.id + " x" + item.Count);
        return string.Join(", ", items);
    }
}

public class UIBaseChestWindowData : LazyWidgetDataBase
{
    public UIBaseChestWindowData(Inventory playerInventory, MultiInventory multiInventory, WgoData chest)
    { PlayerInventory = playerInventory; MultiInventory = multiInventory; Chest = chest; }
    public Inventory PlayerInventory { get; }
    public MultiInventory MultiInventory { get; }
    public WgoData Chest { get; private set; }
}

public class UIBaseChestWindow : LazyWindow<UIBaseChestWindowData>, ILazyGUIElement
{
    private TextMeshProUGUI headerLeft;
    private TextMeshProUGUI headerRight;
    protected MultiInventoryWidget leftMultiInventoryWidget;
    protected MultiInventoryWidget rightMultiInventoryWidget;

    protected override void Awake()
    {
        base.Awake();
        RectTransform container = GameUI.Rect(transform, "Container", 0f, 0f, 900f, 560f);
        leftMultiInventoryWidget = Panel(container, "Keeper", -225f, out headerLeft);
        rightMultiInventoryWidget = Panel(container, "Storage", 225f, out headerRight);
        if (this is IItemSelection selection)
            GameUI.Button(rightMultiInventoryWidget.transform.parent, "Choose item", 0f, -260f, 160f, 20f, () => selection.IsItemSelectionModActive = true);
        lazyButtonTips = GameUI.Rect(transform, "ButtonTips", 0f, -320f, 600f, 30f).gameObject.AddComponent<LazyButtonTipsStr>();
        inputController = new LazyWindowInputController(GetComponent<GamepadNavigationController>(), OnPressedBack,
            new Dictionary<GameKey, Action> { { GameKey.MoveAllItemsFromPlayer, MoveAllItemsFromPlayer } });
    }

    MultiInventoryWidget Panel(RectTransform container, string name, float x, out TextMeshProUGUI header)
    {
        RectTransform panel = GameUI.Rect(container, name + "Panel", x, 0f, 440f, 540f);
        Image frame = GameUI.Stretch(panel, "Frame").gameObject.AddComponent<Image>();
        frame.sprite = GameUI.PanelSprite; frame.raycastTarget = false;
        RectTransform head = GameUI.Rect(panel, "Header", 0f, 240f, 420f, 40f);
        GameUI.Stretch(head, "Background").gameObject.AddComponent<Image>().sprite = GameUI.HeaderSprite;
        header = GameUI.Text(head, name);
        return GameUI.Rect(panel, "MultiInventoryWidget", 0f, -30f, 420f, 460f).gameObject.AddComponent<MultiInventoryWidget>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Open(UIBaseChestWindowData data)
    {
        base.Open(data);
        Redraw();
        if (LazyInput.IsGamepadActive)
        {
            GamepadNavigationController nav = GetComponent<GamepadNavigationController>();
            nav.ReinitItems();
            nav.SetFocusedItem(leftMultiInventoryWidget.FirstCell);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Hide() { base.Hide(); }

    /// <summary>Redraws both panels; a focused cell stays focused at its place.</summary>
    public void Redraw()
    {
        GamepadNavigationController nav = GetComponent<GamepadNavigationController>();
        List<UIItemCell> cells = new List<UIItemCell>(leftMultiInventoryWidget.Cells);
        cells.AddRange(rightMultiInventoryWidget.Cells);
        int focused = nav.FocusedItem == null ? -1 : cells.FindIndex(c => c.gameObject == nav.FocusedItem.gameObject);
        headerLeft.text = "Keeper";
        string name = LLBase.L(data.Chest.id);
        headerRight.text = name.Length == 0 ? data.Chest.id : name;
        leftMultiInventoryWidget.Draw(new MultiInventoryWidgetData(data.PlayerInventory, cell => Move(cell, data.PlayerInventory, data.Chest.Inventory)));
        rightMultiInventoryWidget.Draw(new MultiInventoryWidgetData(data.Chest.Inventory, cell => Move(cell, data.Chest.Inventory, data.PlayerInventory)));
        if (focused < 0) return;
        cells = new List<UIItemCell>(leftMultiInventoryWidget.Cells);
        cells.AddRange(rightMultiInventoryWidget.Cells);
        nav.ReinitItems();
        nav.SetFocusedItem(cells[Math.Min(focused, cells.Count - 1)].GetComponent<GamepadNavigationItem>());
    }

    /// <summary>Moves a whole stack to the other side, where there is room.</summary>
    public void Move(UIItemCell cell, Inventory from, Inventory to)
    {
        Item item = cell.DisplayingItem;
        if (item == null || !from.Data.Inventory.Contains(item)) return;
        if (to.AddItem(Item.Copy(item))) { from.Data.Inventory.Remove(item); from.Data.Changed(); from.Changed(); }
        Redraw();
    }

    void MoveAllItemsFromPlayer()
    {
        foreach (Item item in data.PlayerInventory.Data.Inventory.ToArray())
            if (data.Chest.Inventory.AddItem(Item.Copy(item))) { data.PlayerInventory.Data.Inventory.Remove(item); data.PlayerInventory.Data.Changed(); data.PlayerInventory.Changed(); }
        Redraw();
    }
}

public class UIChestWindow : UIBaseChestWindow, ILazyGUIElement { }

/// <summary>A conveyor window's item-selection mode: "Choose item" turns it on, Back turns it off.</summary>
public interface IItemSelection { bool IsItemSelectionModActive { get; set; } }

public class UIConveyorChestWindow : UIBaseChestWindow, ILazyGUIElement, IItemSelection
{
    public bool IsItemSelectionModActive { get; set; }
    protected override bool OnPressedBack()
    {
        if (IsItemSelectionModActive) { IsItemSelectionModActive = false; return true; }
        return base.OnPressedBack();
    }
}

public class UIConveyorVegetablesChestWindow : UIBaseChestWindow, ILazyGUIElement, IItemSelection
{
    public bool IsItemSelectionModActive { get; set; }
    protected override bool OnPressedBack()
    {
        if (IsItemSelectionModActive) { IsItemSelectionModActive = false; return true; }
        return base.OnPressedBack();
    }
}

public class UIConveyorWineChestWindow : UIBaseChestWindow, ILazyGUIElement, IItemSelection
{
    public bool IsItemSelectionModActive { get; set; }
    protected override bool OnPressedBack()
    {
        if (IsItemSelectionModActive) { IsItemSelectionModActive = false; return true; }
        return base.OnPressedBack();
    }
}

public class UIItemCell : MonoBehaviour
{
    public Item DisplayingItem { get; private set; }
    public int HasItemCount { get; set; }
    public TextMeshProUGUI Label;
    public void Show(Item item) { DisplayingItem = item; Label.text = item == null ? "" : item.id + " x" + item.Count; }
}

public class InventoryWidgetDataBase : LazyWidgetDataBase
{
    public Inventory Inventory;
    public Action<UIItemCell> OnClick;
    public Func<Item, bool> Available;
}

public class InventoryWidgetDataHelper
{
    public static List<InventoryWidgetDataBase> GetWidgetsDataForInventory(Inventory inventory, Action<UIItemCell> onOver, Action<UIItemCell> onOut,
        Action<UIItemCell> onPress, Action<UIItemCell> onPressAlt, Action<UIItemCell> onDoubleClick, Func<Item, bool> itemAvailable,
        bool showEmpty = true, bool allowDrag = true, ItemRelatedWidgetState stateIfAvailable = ItemRelatedWidgetState.Active,
        ItemRelatedWidgetState stateIfNot = ItemRelatedWidgetState.Inactive)
    {
        return new List<InventoryWidgetDataBase> { new InventoryWidgetDataBase { Inventory = inventory, OnClick = onPress, Available = itemAvailable } };
    }
}

public class MultiInventoryWidgetData : LazyWidgetDataBase
{
    public readonly List<InventoryWidgetDataBase> Inventories = new List<InventoryWidgetDataBase>();
    public MultiInventoryWidgetData() { }
    public MultiInventoryWidgetData(Inventory inventory, Action<UIItemCell> onClick)
    { AddRange(InventoryWidgetDataHelper.GetWidgetsDataForInventory(inventory, null, null, onClick, null, null, null)); }
    public void AddRange(List<InventoryWidgetDataBase> data) { Inventories.AddRange(data); }
}

/// <summary>Item cells for each inventory: one per slot (each item of the inventory, then its empty slots).</summary>
public class MultiInventoryWidget : LazyWidget<MultiInventoryWidgetData>, ILazyGUIElement
{
    readonly List<UIItemCell> cells = new List<UIItemCell>();
    public UIItemCell[] Cells { get { return cells.ToArray(); } }
    public GamepadNavigationItem FirstCell { get { return cells.Count == 0 ? null : cells[0].GetComponent<GamepadNavigationItem>(); } }

    public void Draw(MultiInventoryWidgetData data)
    {
        this.data = data;
        foreach (UIItemCell cell in cells) Destroy(cell.gameObject);
        cells.Clear();
        foreach (InventoryWidgetDataBase inventory in data.Inventories)
        {
            Item container = inventory.Inventory.Data;
            int slots = Math.Max(container.InventorySize, container.Inventory.Count);
            for (int i = 0; i < slots; i++)
            {
                Item item = i < container.Inventory.Count ? container.Inventory[i] : null;
                if (item != null && inventory.Available != null && !inventory.Available(item)) continue;
                int n = cells.Count;
                RectTransform rect = GameUI.Rect(transform, "Cell", -175f + n % 6 * 70f, 195f - n / 6 * 70f, 64f, 64f);
                rect.gameObject.AddComponent<Image>();
                Button button = rect.gameObject.AddComponent<Button>();
                UIItemCell cell = rect.gameObject.AddComponent<UIItemCell>();
                cell.Label = GameUI.Text(rect, "");
                cell.Show(item);
                GamepadNavigationItem nav = rect.gameObject.AddComponent<GamepadNavigationItem>();
                nav.focusFrame = GameUI.Stretch(rect, "Focus").gameObject;
                nav.focusFrame.SetActive(false);
                Action<UIItemCell> click = inventory.OnClick;
                button.onClick.AddListener(() => { if (click != null) click(cell); });
                nav.SetCallbacks(null, null, () => { if (click != null) click(cell); });
                cells.Add(cell);
            }
        }
    }
}

public class UIBasicFade : MonoBehaviour, ILazyGUIElement
{
    Action pending; float doneAt;
    void Awake() { LazyUI.Elements.Add(this); }
    void OnDestroy() { LazyUI.Elements.Remove(this); }
    /// <summary>Fades out over time, then runs the action.</summary>
    public void FadeOut(float time, Action action, FadeFlag flag)
    {
        if (pending != null) { Action previous = pending; pending = null; previous(); }
        pending = action; doneAt = Time.realtimeSinceStartup + time;
    }
    /// <summary>Fades back in, then runs the action.</summary>
    public void FadeIn(float time, Action action = null) { FadeOut(time, action ?? delegate { }, FadeFlag.None); }
    void Update()
    {
        if (pending == null || Time.realtimeSinceStartup < doneAt) return;
        Action action = pending; pending = null;
        action();
    }
}

public class UIFade : UIBasicFade, ILazyGUIElement { }
