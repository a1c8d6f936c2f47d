// Stand-in for the game's Assembly-CSharp: crafting. A craft starts at an object that may craft it when the
// object's craftable inventories hold its needs (and the object itself its needs from the object); starting
// takes them. An instant craft starts and finishes at once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public enum CraftStatus { OK = 0, NotEnoughItems = 1, WrongPlace = 2, Busy = 3, Unknown = 4 }

public class CraftParamsData
{
    public enum CraftParamsType { Default = 0, Boost = 1 }
    public readonly string craftId; public readonly WgoData wgo; public readonly CraftParamsType type; public readonly int count;
    public CraftParamsData(string craftId, WgoData wgo, CraftParamsType type, int count = 1)
    { this.craftId = craftId; this.wgo = wgo; this.type = type; this.count = count; }
}

public class CraftElementBase
{
    protected CraftElementBase(CraftDefBase definition) { Definition = definition; }
    public CraftDefBase Definition { get; }
    public int Count { get; set; } = 1;
    public string CraftId { get { return Definition.id; } }
    public bool IsStarted { get; internal set; }
    public bool IsFinished { get; internal set; }
    /// <summary>The object the craft will run at.</summary>
    public ICraftable Target { get; private set; }
    public void DoBeforeStartCalculations(ICraftable craftable) { Target = craftable; }
}

public class CraftElementT<T> : CraftElementBase where T : CraftDefBase
{
    protected CraftElementT(CraftDefBase definition) : base(definition) { }
    public new T Definition { get { return (T)base.Definition; } }
}

public class CraftElement : CraftElementT<CraftDef>
{
    public CraftElement(CraftDef definition) : base(definition) { }
}

public class CraftElementMix : CraftElementT<AlchemyMixDef>
{
    public readonly CraftParamsData paramsData;
    public CraftElementMix(CraftDefBase definition, CraftParamsData paramsData) : base(definition) { this.paramsData = paramsData; }
}

public class CraftComponent : IComponent
{
    readonly WgoData owner;
    readonly List<CraftElementBase> queue = new List<CraftElementBase>();
    public CraftComponent(WgoData owner) { this.owner = owner; }
    public List<CraftElementBase> CraftElementsQueue { get { return queue; } }
    public CraftElementBase CurrentCraftElement { get { return queue.Count == 0 ? null : queue[0]; } }
    public bool IsStarted { get { return CurrentCraftElement != null && CurrentCraftElement.IsStarted; } }

    /// <summary>With a null inventory, every check but the items.</summary>
    public CraftStatus GetStartCraftStatus(CraftElementBase craftElement, MultiInventory inventory)
    {
        CraftDefBase def = craftElement.Definition;
        if (def == null || !def.craftsIn.Contains(owner.id)) return CraftStatus.WrongPlace;
        if (queue.Count > 0 && !queue.Contains(craftElement)) return CraftStatus.Busy;
        if (inventory == null) return CraftStatus.OK;
        if (!inventory.IsEnough(def.needItems, craftElement.Count)) return CraftStatus.NotEnoughItems;
        MultiInventory own = new MultiInventory(); own.inventoryList.Add(owner.Inventory);
        return own.IsEnough(def.needItemsFromWgo, craftElement.Count) ? CraftStatus.OK : CraftStatus.NotEnoughItems;
    }

    /// <summary>Takes the craft's needs from the object's craftable inventories and starts it.</summary>
    public bool TryStartCraft(CraftElementBase craftElement)
    {
        MultiInventory inventory = owner.GetCraftableMultiInventory(false);
        if (GetStartCraftStatus(craftElement, inventory) != CraftStatus.OK) return false;
        Take(inventory, craftElement.Definition.needItems, craftElement.Count);
        MultiInventory own = new MultiInventory(); own.inventoryList.Add(owner.Inventory);
        Take(own, craftElement.Definition.needItemsFromWgo, craftElement.Count);
        if (!queue.Contains(craftElement)) queue.Add(craftElement);
        craftElement.IsStarted = true;
        return true;
    }

    void Take(MultiInventory inventory, List<NeedItemData> needs, int count)
    {
        if (needs.Count == 0) return;
        List<Item> removed = inventory.RemoveItems(needs, count, owner);
        owner.Inventory.NotifyItemsRemoved(removed);
    }

    public void RemoveFromQueue(CraftElementBase craftElement, bool refund) { queue.Remove(craftElement); }

    /// <summary>Starts and finishes a craft at once: a town building craft builds the place's building.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessInstantCraft(ICraftable craftable, CraftElement craftElement)
    {
        craftElement.IsStarted = true;
        WgoData target = craftable as WgoData;
        const string town = "town_building_craft:";
        if (target != null && craftElement.CraftId.StartsWith(town, StringComparison.Ordinal))
            target.TownBuildingWgoComponent.Build(GameBalance.Me.GetData<TownBuildingDef>(craftElement.CraftId.Substring(town.Length)));
        craftElement.IsFinished = true;
    }
}

public class TownBuildingWgoComponent : IComponent
{
    public TownBuildingDef TownBuildingDef { get; private set; }
    public bool IsActive { get { return TownBuildingDef != null; } }
    public bool HasLevelUp { get { return IsActive && !string.IsNullOrEmpty(TownBuildingDef.lvlUpId); } }
    /// <summary>What an empty place offers.</summary>
    public List<TownBuildingDef> GetAvailableBuildings(WgoData wgo)
    {
        List<TownBuildingDef> result = new List<TownBuildingDef>();
        if (IsActive) return result;
        foreach (TownBuildingDef def in GameBalance.Me.All<TownBuildingDef>()) if (def.places.Contains(wgo.id)) result.Add(def);
        return result;
    }
    public void Build(TownBuildingDef def) { TownBuildingDef = def; }
}
