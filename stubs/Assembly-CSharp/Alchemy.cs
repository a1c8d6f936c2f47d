// Stand-in for the game's Assembly-CSharp: the alchemy window and the item picker. The window shows the
// selected mix's ingredient rows (have/need), starts the mix from the worker's inventory and the lab's flasks,
// and opens the picker for an ingredient.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

public class UIAlchemyWindowData : LazyWidgetDataBase
{
    public UIAlchemyWindowData(Wgo wgo) { Wgo = wgo; }
    public Wgo Wgo { get; private set; }
}

public class UIAlchemyIngredient : MonoBehaviour
{
    public UIItemCell cell;
    /// <summary>"have/need".</summary>
    public string CountText = "";
}

public class UIAlchemyWindow : LazyWindow<UIAlchemyWindowData>, ILazyGUIElement
{
    private string mixCraftId;
    private CraftElement boostCraftElement;
    private int craftCount = 1;
    private List<UIAlchemyIngredient> ingredients = new List<UIAlchemyIngredient>();
    public const string Flask = "alchemy_flask";

    public List<UIAlchemyIngredient> Rows { get { return ingredients; } }
    public string MixId { get { return mixCraftId; } }
    public int CraftCount { get { return craftCount; } set { craftCount = Math.Max(1, value); UpdateCountInWindow(); } }
    /// <summary>A boost craft for the mix, if one is chosen.</summary>
    public CraftElement Boost { get { return boostCraftElement; } set { boostCraftElement = value; } }
    WgoData Lab { get { return data.Wgo.Data; } }

    public override void Open(UIAlchemyWindowData data)
    {
        base.Open(data);
        craftCount = 1; mixCraftId = null; boostCraftElement = null;
        foreach (UIAlchemyIngredient row in ingredients) Destroy(row.gameObject);
        ingredients.Clear();
    }

    public void SelectMix(string id)
    {
        AlchemyMixDef mix = GameBalance.GetAlchemyMixDef(id);
        if (mix == null) throw new InvalidOperationException("no mix " + id);
        RedrawAlchemyTabLite(mix);
    }

    /// <summary>Selects the mix and fills its ingredient rows from the worker's inventories.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RedrawAlchemyTabLite(AlchemyMixDef mix)
    {
        mixCraftId = mix.id;
        MultiInventory inventory = MainGame.PlayerController.WorkerMultiInventory;
        foreach (UIAlchemyIngredient row in ingredients) Destroy(row.gameObject);
        ingredients.Clear();
        foreach (string id in mix.ingredients)
        {
            RectTransform rect = GameUI.Rect(transform, "Ingredient." + id, -200f + ingredients.Count * 100f, 0f, 90f, 90f);
            UIAlchemyIngredient row = rect.gameObject.AddComponent<UIAlchemyIngredient>();
            row.cell = rect.gameObject.AddComponent<UIItemCell>();
            row.cell.Label = GameUI.Text(rect, "");
            row.cell.Show(new Item(id, 1));
            row.cell.HasItemCount = inventory.GetTotalCount(id);
            ingredients.Add(row);
        }
        UpdateCountInWindow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCountInWindow()
    {
        foreach (UIAlchemyIngredient row in ingredients) row.CountText = row.cell.HasItemCount + "/" + craftCount;
    }

    public void StartMix() { OnStartMix(); }

    /// <summary>Starts the mix: its ingredients from the worker's inventory, a flask each from the lab's craftable
    /// inventories; then the player stops working the lab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStartMix()
    {
        AlchemyMixDef mix = GameBalance.GetAlchemyMixDef(mixCraftId);
        if (mix == null) return;
        MultiInventory worker = MainGame.PlayerController.WorkerMultiInventory, flasks = Lab.GetCraftableMultiInventory(true);
        List<NeedItemData> needs = new List<NeedItemData>();
        foreach (string id in mix.ingredients) needs.Add(new NeedItemData(id, 1));
        List<NeedItemData> flask = new List<NeedItemData> { new NeedItemData(Flask, 1) };
        CraftElementMix element = new CraftElementMix(mix, new CraftParamsData(mix.id, Lab, boostCraftElement == null ? CraftParamsData.CraftParamsType.Default : CraftParamsData.CraftParamsType.Boost));
        element.Count = craftCount;
        element.DoBeforeStartCalculations(Lab);
        if (!worker.IsEnough(needs, craftCount) || !flasks.IsEnough(flask, craftCount) || Lab.CraftComponent.GetStartCraftStatus(element, null) != CraftStatus.OK)
        {
            RedrawAlchemyTabLite(mix);
            return;
        }
        worker.RemoveItems(needs, craftCount, Lab);
        flasks.RemoveItems(flask, craftCount, Lab);
        Lab.CraftComponent.TryStartCraft(element);
        Lab.ClearWorker();
        Close();
    }

    public void PressIngredient(int index) { OnIngredientPressed(ingredients[index].cell); }

    /// <summary>Opens the item picker for an ingredient: picking an item there puts it into that row, and the mix
    /// of the rows' items is selected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnIngredientPressed(UIItemCell ingredient)
    {
        int index = ingredients.FindIndex(r => r.cell == ingredient);
        LazyUI.GetWindow<UIMultiInventoryWindow>().Open(new UIMultiInventoryWindowData(MainGame.PlayerData, cell =>
        {
            LazyUI.GetWindow<UIMultiInventoryWindow>().Close();
            List<string> ids = new List<string>();
            foreach (UIAlchemyIngredient row in ingredients) ids.Add(row.cell.DisplayingItem.id);
            ids[index] = cell.DisplayingItem.id;
            ids.Sort(StringComparer.Ordinal);
            AlchemyMixDef mix = GameBalance.GetAlchemyMixDef("mix:" + string.Join(":", ids));
            if (mix != null) RedrawAlchemyTabLite(mix);
        }, item => item.Definition != null && item.Definition.canBeUsedInAlchemy, false, "alchemy_ingredients", null));
    }

    public override void Close()
    {
        if (data != null && data.Wgo.Data.Worker == (IWorker)MainGame.PlayerController) data.Wgo.Data.ClearWorker();
        base.Close();
    }
}

public class UIMultiInventoryWindowData : LazyWidgetDataBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UIMultiInventoryWindowData(PlayerData playerData, Action<UIItemCell> onCellClicked, Func<Item, bool> itemsAvailableCondition,
        bool addCurrentPlayerWorldZone, string customHeaderId, Func<Item, string> extraRedTooltipLocIdProvider)
    {
        MultiInventory = new MultiInventory(playerData, addCurrentPlayerWorldZone);
        MultiInventoryWidgetData = new MultiInventoryWidgetData();
        foreach (Inventory inventory in MultiInventory.inventoryList)
            MultiInventoryWidgetData.AddRange(InventoryWidgetDataHelper.GetWidgetsDataForInventory(inventory, null, null, onCellClicked, null, null, itemsAvailableCondition));
    }
    public MultiInventory MultiInventory { get; private set; }
    public MultiInventoryWidgetData MultiInventoryWidgetData { get; private set; }
}

/// <summary>The item picker: a cell per available item of each listed inventory.</summary>
public class UIMultiInventoryWindow : LazyWindow<UIMultiInventoryWindowData>, ILazyGUIElement
{
    MultiInventoryWidget widget;
    public UIMultiInventoryWindowData Data { get { return data; } }
    protected override void Awake() { base.Awake(); widget = GameUI.Rect(transform, "MultiInventoryWidget", 0f, 0f, 440f, 500f).gameObject.AddComponent<MultiInventoryWidget>(); }
    public override void Open(UIMultiInventoryWindowData data) { base.Open(data); widget.Draw(data.MultiInventoryWidgetData); }
    /// <summary>Clicks the first cell that shows the item.</summary>
    public void Pick(string itemId)
    {
        UIItemCell cell = Array.Find(widget.Cells, c => c.DisplayingItem != null && c.DisplayingItem.id == itemId);
        if (cell == null) throw new InvalidOperationException("no " + itemId + " in the picker");
        cell.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
    }
}
