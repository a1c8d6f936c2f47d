// Stand-in for the game's Assembly-CSharp: the save (zones, scenes, objects and their inventories, items and
// bags), the player, and the inventories that crafting and building read. A change of a zone's objects or of a
// storage's items calls WorldZoneData.NotifyWgoDataChanged.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

public interface ICraftable { }
public interface IWorker { }
public interface IMovable { }
public interface ISoundZoneRecognizable { }
public interface IComponent { }

public class SGuid : IEquatable<SGuid>
{
    readonly Guid value;
    public SGuid(Guid value) { this.value = value; }
    public static SGuid New() { return new SGuid(Guid.NewGuid()); }
    public bool Equals(SGuid other) { return other != null && value == other.value; }
    public override bool Equals(object obj) { return Equals(obj as SGuid); }
    public override int GetHashCode() { return value.GetHashCode(); }
    public override string ToString() { return value.ToString(); }
}

public class Item : ObjectLinkedToDefinition<ItemDef>
{
    readonly List<Item> inventory = new List<Item>();
    private int inventoryFillSize = -1;
    public Item(string id, int count) { this.id = id; Count = count; }
    public int Count { get; set; }
    /// <summary>The items inside: a storage's contents, or a bag's.</summary>
    public List<Item> Inventory { get { return inventory; } }
    public int InventorySize { get; set; }
    public bool IsBag { get { return Definition != null && Definition.bagSize > 0; } }
    /// <summary>The contents changed: the cached fill size (the slots in use) is stale.</summary>
    public void Changed() { inventoryFillSize = -1; }
    public static Item Copy(Item item)
    {
        Item copy = new Item(item.id, item.Count) { InventorySize = item.InventorySize };
        foreach (Item inner in item.inventory) copy.inventory.Add(Copy(inner));
        return copy;
    }
    public override string ToString() { return id + " x" + Count; }
}

public class Inventory
{
    readonly Item data;
    public Inventory(Item data, WgoData owner) { this.data = data; Owner = owner; }
    public Item Data { get { return data; } }
    public WgoData Owner { get; }
    /// <summary>Items that left this inventory through a craft or a build, newest last.</summary>
    public readonly List<Item> Removed = new List<Item>();
    public void NotifyItemsRemoved(List<Item> items) { Removed.AddRange(items); Changed(); }
    /// <summary>Adds to a stack of the same item or to a free slot; false when there is no room.</summary>
    public bool AddItem(Item item)
    {
        Item stack = data.Inventory.Find(x => x.id == item.id && !x.IsBag);
        if (stack != null && !item.IsBag) stack.Count += item.Count;
        else if (data.InventorySize > 0 && data.Inventory.Count >= data.InventorySize) return false;
        else data.Inventory.Add(item);
        data.Changed(); Changed();
        return true;
    }
    public void Changed() { if (Owner != null && Owner.WorldZoneData != null) Owner.WorldZoneData.NotifyWgoDataChanged(); }
}

public class MultiInventory
{
    public List<Inventory> inventoryList = new List<Inventory>();
    public MultiInventory() { }
    /// <summary>The player's inventory and, when asked, the usable storages of the player's current zone.</summary>
    public MultiInventory(PlayerData playerData, bool addCurrentPlayerWorldZone)
    {
        inventoryList.Add(playerData.inventory);
        if (!addCurrentPlayerWorldZone || playerData.zone == null) return;
        foreach (GameSceneData scene in MainGame.Instance.GameSave.worldData.gameSceneDataList)
            foreach (WgoData wgo in scene.wgoDataList)
                if (wgo.WorldZoneData == playerData.zone && wgo.Definition.OpenInMultiInventory && wgo.Definition.inventorySize > 0 && !wgo.IsHidden && wgo.IsInteractable)
                    inventoryList.Add(wgo.Inventory);
    }

    /// <summary>Every stack of the item in the list's inventories, bag contents included.</summary>
    public int GetTotalCount(string id)
    {
        int total = 0;
        foreach (Item stack in Stacks(id)) total += stack.Count;
        return total;
    }

    List<Item> Stacks(string id)
    {
        List<Item> stacks = new List<Item>();
        foreach (Inventory inventory in inventoryList) Collect(inventory.Data, id, stacks);
        return stacks;
    }
    static void Collect(Item container, string id, List<Item> stacks)
    {
        foreach (Item item in container.Inventory)
        {
            if (item.id == id) stacks.Add(item);
            if (item.IsBag) Collect(item, id, stacks);
        }
    }

    public bool IsEnough(List<NeedItemData> needs, int multiplier = 1)
    {
        foreach (NeedItemData need in needs)
            if (need.IsGroup ? !need.alternatives.Exists(a => GetTotalCount(a) >= need.GetCount(null) * multiplier) : GetTotalCount(need.Id) < need.GetCount(null) * multiplier) return false;
        return true;
    }

    /// <summary>Takes the needs times the multiplier from the inventories in list order, bags included.</summary>
    public List<Item> RemoveItems(List<NeedItemData> needs, int multiplier, WgoData wgo)
    {
        List<Item> removed = new List<Item>();
        foreach (NeedItemData need in needs)
        {
            string id = need.IsGroup ? need.alternatives.Find(a => GetTotalCount(a) >= need.GetCount(wgo) * multiplier) ?? need.alternatives[0] : need.Id;
            int left = need.GetCount(wgo) * multiplier;
            foreach (Inventory inventory in inventoryList)
            {
                left -= Take(inventory.Data, id, left);
                inventory.Changed();
                if (left == 0) break;
            }
            removed.Add(new Item(id, need.GetCount(wgo) * multiplier - left));
        }
        return removed;
    }
    static int Take(Item container, string id, int count)
    {
        int taken = 0;
        foreach (Item item in container.Inventory.ToArray())
        {
            if (taken == count) break;
            if (item.id == id)
            {
                int n = Math.Min(item.Count, count - taken);
                item.Count -= n; taken += n;
                if (item.Count == 0) container.Inventory.Remove(item);
            }
            else if (item.IsBag) taken += Take(item, id, count - taken);
        }
        container.Changed();
        return taken;
    }
}

public class WorldZoneData : ObjectLinkedToDefinition<WorldZoneDef>
{
    public bool IsActive { get; set; } = true;
    /// <summary>How many changes the zone has seen.</summary>
    public int Revision { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyWgoDataChanged() { Revision++; }
}

public class WgoData : ObjectLinkedToDefinition<WGODef>, ICraftable, IMovable, IEquatable<WgoData>
{
    readonly SGuid uniqueId;
    Inventory inventory;
    public WgoData(string id, SGuid uniqueId)
    {
        this.id = id; this.uniqueId = uniqueId;
        Item data = new Item(id, 1) { InventorySize = Definition == null ? 0 : Definition.inventorySize };
        inventory = new Inventory(data, this);
        CraftComponent = new CraftComponent(this);
    }
    public SGuid UniqueId { get { return uniqueId; } }
    public Inventory Inventory { get { return inventory; } }
    /// <summary>Another object's inventory, shared: both show and hold the same items.</summary>
    public void ShareInventory(WgoData other) { inventory = new Inventory(other.inventory.Data, this); }
    public bool IsHidden { get; set; }
    public bool IsInteractable { get; set; } = true;
    public WorldZoneData WorldZoneData { get; set; }
    public CraftComponent CraftComponent { get; }
    public TownBuildingWgoComponent TownBuildingWgoComponent { get; set; }
    public IWorker Worker { get; set; }
    public void ClearWorker() { Worker = null; }

    /// <summary>The object's own inventory and, unless excluded, its worker's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual MultiInventory GetCraftableMultiInventory(bool excludeWorkerInventory)
    {
        MultiInventory result = new MultiInventory();
        result.inventoryList.Add(inventory);
        if (!excludeWorkerInventory && Worker is PlayerController player) result.inventoryList.Add(player.PlayerData.inventory);
        return result;
    }

    public bool Equals(WgoData other) { return ReferenceEquals(this, other); }
}

public class ConveyorWgoData : WgoData, ICraftable, IMovable, IEquatable<WgoData>
{
    public ConveyorWgoData(string id, SGuid uniqueId) : base(id, uniqueId) { }

    /// <summary>A conveyor machine crafts from its own inventory and, unless excluded, its worker's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override MultiInventory GetCraftableMultiInventory(bool excludeWorkerInventory)
    {
        MultiInventory result = new MultiInventory();
        if (!excludeWorkerInventory && Worker is PlayerController player) result.inventoryList.Add(player.PlayerData.inventory);
        result.inventoryList.Add(Inventory);
        return result;
    }
}

public class GameSceneData { public List<WgoData> wgoDataList = new List<WgoData>(); }

public class WorldData
{
    public List<GameSceneData> gameSceneDataList = new List<GameSceneData>();
    public readonly List<WorldZoneData> zones = new List<WorldZoneData>();
    public WgoData GetWgoData(SGuid uniqueId)
    {
        foreach (GameSceneData scene in gameSceneDataList)
            foreach (WgoData wgo in scene.wgoDataList) if (wgo.UniqueId.Equals(uniqueId)) return wgo;
        return null;
    }
}

public class KnowledgeSystem
{
    public readonly HashSet<string> completedSurveys = new HashSet<string>();
    public bool IsSurveyCompleted(SurveyDef survey) { return survey != null && completedSurveys.Contains(survey.id); }
}

public class GameSave : ISerializableData
{
    public WorldData worldData = new WorldData();
    public KnowledgeSystem knowledgeSystem = new KnowledgeSystem();
    /// <summary>World flags that scripts set.</summary>
    public readonly HashSet<string> flags = new HashSet<string>();
}

public class PlayerData
{
    public Inventory inventory;
    /// <summary>The zone the player stands in.</summary>
    public WorldZoneData zone;
}

public enum TakenControlType { None = 0, ByDialog = 1, ByCutscene = 2, ByFlow = 3 }

public class PlayerController : MonoBehaviour, IMovable, ISoundZoneRecognizable, IWorker
{
    public PlayerData PlayerData { get; set; }
    /// <summary>The inventories a worker's craft reads: the player's own.</summary>
    public MultiInventory WorkerMultiInventory { get { return new MultiInventory(PlayerData, false); } }
    /// <summary>Who has taken control from the player; empty while the player has it.</summary>
    public readonly HashSet<TakenControlType> ControlTaken = new HashSet<TakenControlType>();
    /// <summary>false takes control from the player, true gives it back.</summary>
    public void SetControlTakenType(TakenControlType type, bool value) { if (value) ControlTaken.Remove(type); else ControlTaken.Add(type); }
}

public class MainGame : MonoBehaviour
{
    public static MainGame Instance { get; private set; }
    public static PlayerController PlayerController { get { return Instance == null ? null : Instance.player; } }
    public static PlayerData PlayerData { get; private set; }
    PlayerController player;
    public GameSave GameSave { get; private set; }
    public GameScene GameScene { get; private set; }

    /// <summary>Starts a game on a save: the player, the scene, the event system and the game's windows.</summary>
    public static MainGame Start(GameSave save, PlayerData playerData)
    {
        if (Instance != null) UnityEngine.Object.Destroy(Instance.gameObject);
        GameObject root = new GameObject("MainGame");
        MainGame game = root.AddComponent<MainGame>();
        Instance = game; PlayerData = playerData; game.GameSave = save;
        game.player = new GameObject("Player").AddComponent<PlayerController>();
        game.player.transform.SetParent(root.transform, false);
        game.player.PlayerData = playerData;
        game.GameScene = new GameObject("GameScene").AddComponent<GameScene>();
        game.GameScene.transform.SetParent(root.transform, false);
        foreach (GameSceneData scene in save.worldData.gameSceneDataList)
            foreach (WgoData wgo in scene.wgoDataList) game.GameScene.Spawn(wgo);
        GameUI.Build(root.transform);
        return game;
    }
}
