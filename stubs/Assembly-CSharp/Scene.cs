// Stand-in for the game's Assembly-CSharp: the scene's objects (Wgo), the scene itself, what using an object
// does, and the save read from plain text lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

namespace Sirenix.Serialization { public interface ISupportsPrefabSerialization { } }
namespace Sirenix.OdinInspector
{
    /// <summary>
    /// Odin's SerializedMonoBehaviour uses its serialization callbacks to store fields that Unity
    /// cannot serialize by itself, such as dictionaries. This stub has an empty body, so it adds
    /// nothing to MonoBehaviour and keeps no serialized data of its own.
    /// </summary>
    public class SerializedMonoBehaviour : MonoBehaviour, Sirenix.Serialization.ISupportsPrefabSerialization, ISerializationCallbackReceiver { }
}
namespace NodeCanvas.Framework { public interface IGraphElement { } }
namespace ParadoxNotion.Serialization.FullSerializer { public interface ISerializationCollectable { } }

public interface IBubbleDrawable { }
public interface IBuildRemovable { }
public interface IChunkableObject { }
public interface IChunkVisibilityStateReceiver { }
public interface ICombatEntity { }
public interface IKnockbackable { }

public class Wgo : MonoBehaviour, IBubbleDrawable, IBuildRemovable, IChunkableObject, IChunkVisibilityStateReceiver, ICombatEntity, IKnockbackable
{
    public WgoData Data { get; private set; }
    public string Id { get { return Data.id; } }
    internal void Bind(WgoData data) { Data = data; }

    /// <summary>What the player's use of the object does: a storage opens in its chest window, a build desk its
    /// building window, a town building place its town window (a built place its level-up), a lab its alchemy window
    /// with the player working it.</summary>
    public void Interact()
    {
        switch (Data.Definition.interactionType)
        {
            case WGODef.InteractionType.Chest:
                if (Data.Definition.inventorySize == 0) break;
                ChestWindow(Data).Open(new UIBaseChestWindowData(MainGame.PlayerData.inventory, null, Data));
                return;
            case WGODef.InteractionType.Builder:
            case WGODef.InteractionType.FightBuilder:
                BuildManager.Me.Use(this);
                return;
            case WGODef.InteractionType.TownBuildingPlace:
                if (Data.TownBuildingWgoComponent.HasLevelUp) new GK2.FlowCanvasNodes.Flow_OpenTownBuildingWindow(this, true).Run();
                else TownBuildingPlaceInteractionHandler.Interact(this);
                return;
            case WGODef.InteractionType.Alchemy:
                Data.Worker = MainGame.PlayerController;
                LazyUI.GetWindow<UIAlchemyWindow>().Open(new UIAlchemyWindowData(this));
                return;
        }
        throw new InvalidOperationException(Data.id + " cannot be used.");
    }

    static UIBaseChestWindow ChestWindow(WgoData chest)
    {
        if (chest.id.StartsWith("garden_bags_storage_", StringComparison.Ordinal)) return LazyUI.GetWindow<UIConveyorVegetablesChestWindow>();
        if (chest.id == "conveyor_wine_beer_pallet") return LazyUI.GetWindow<UIConveyorWineChestWindow>();
        if (chest.Definition.conveyorType == ConveyorElementType.Chest || chest.Definition.conveyorType == ConveyorElementType.ChestOut) return LazyUI.GetWindow<UIConveyorChestWindow>();
        return LazyUI.GetWindow<UIChestWindow>();
    }
}

public class GameScene : Sirenix.OdinInspector.SerializedMonoBehaviour, Sirenix.Serialization.ISupportsPrefabSerialization, ISerializationCallbackReceiver
{
    readonly Dictionary<WgoData, Wgo> spawned = new Dictionary<WgoData, Wgo>();

    public Wgo Spawn(WgoData data)
    {
        Wgo wgo = new GameObject(data.id).AddComponent<Wgo>();
        wgo.transform.SetParent(transform, false);
        wgo.Bind(data);
        spawned[data] = wgo;
        return wgo;
    }

    public Wgo Find(WgoData data) { Wgo wgo; return spawned.TryGetValue(data, out wgo) ? wgo : null; }

    /// <summary>Puts a new object into the world: into its zone's scene, and onto the scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Wgo AddWgoData(WgoData data, bool recheckVisibilityOnSpawn)
    {
        SaveFile.SceneOf(MainGame.Instance.GameSave.worldData, data.WorldZoneData).wgoDataList.Add(data);
        data.WorldZoneData.NotifyWgoDataChanged();
        return Spawn(data);
    }

    /// <summary>Takes an object out of the world.</summary>
    public void RemoveWgoData(WgoData data)
    {
        foreach (GameSceneData scene in MainGame.Instance.GameSave.worldData.gameSceneDataList) scene.wgoDataList.Remove(data);
        Wgo wgo = Find(data);
        if (wgo != null) { spawned.Remove(data); Destroy(wgo.gameObject); }
        data.WorldZoneData.NotifyWgoDataChanged();
    }
}

/// <summary>A save in plain lines:
/// "zone ID [inactive]", "object UID DEFINITION ZONE [items=...] [hidden] [locked] [shares=UID] [conveyor]",
/// "player ZONE [size=N] [items=...]"; items are "id:count" joined by commas, a bag "bag_id(id:count;id:count)".</summary>
public static class SaveFile
{
    /// <summary>Reads the save; a wrong line is reported with its number and left out.</summary>
    public static GameSave Load(IEnumerable<string> lines, out PlayerData player, Action<string> error)
    {
        GameSave save = new GameSave();
        player = new PlayerData { inventory = new Inventory(new Item("player", 1) { InventorySize = 20 }, null) };
        Dictionary<string, WgoData> byUid = new Dictionary<string, WgoData>();
        int number = 0;
        foreach (string raw in lines)
        {
            number++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            try { Line(save, player, byUid, line); }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is InvalidOperationException)
            { error("world line " + number + ": " + e.Message); }
        }
        return save;
    }

    static void Line(GameSave save, PlayerData player, Dictionary<string, WgoData> byUid, string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "zone":
                WorldZoneData zone = new WorldZoneData { id = words[1], IsActive = Array.IndexOf(words, "inactive") < 0 };
                save.worldData.zones.Add(zone);
                save.worldData.gameSceneDataList.Add(new GameSceneData());
                break;
            case "player":
                player.zone = Zone(save.worldData, words[1]);
                string size = Option(words, "size");
                if (size != null) player.inventory.Data.InventorySize = int.Parse(size, CultureInfo.InvariantCulture);
                Fill(player.inventory.Data, Option(words, "items"));
                break;
            case "object":
                WgoData wgo = Create(words[2], words[1], Array.IndexOf(words, "conveyor") >= 0);
                wgo.WorldZoneData = Zone(save.worldData, words[3]);
                wgo.IsHidden = Array.IndexOf(words, "hidden") >= 0;
                wgo.IsInteractable = Array.IndexOf(words, "locked") < 0;
                string shares = Option(words, "shares");
                if (shares != null) wgo.ShareInventory(byUid[shares]);
                Fill(wgo.Inventory.Data, Option(words, "items"));
                SceneOf(save.worldData, wgo.WorldZoneData).wgoDataList.Add(wgo);
                byUid[words[1]] = wgo;
                break;
            default: throw new FormatException("unknown line kind " + words[0]);
        }
    }

    /// <summary>A new object of a definition; the uid names it (a readable name or a GUID).</summary>
    public static WgoData Create(string definition, string uid, bool conveyor)
    {
        if (GameBalance.Me.GetData<WGODef>(definition) == null) throw new FormatException("unknown object " + definition);
        SGuid id = new SGuid(Guid.TryParse(uid, out Guid g) ? g : NameGuid(uid));
        WgoData wgo = conveyor ? new ConveyorWgoData(definition, id) : new WgoData(definition, id);
        if (wgo.Definition.interactionType == WGODef.InteractionType.TownBuildingPlace) wgo.TownBuildingWgoComponent = new TownBuildingWgoComponent();
        return wgo;
    }

    /// <summary>A stable GUID for a readable uid, so that a world file can name its objects.</summary>
    public static Guid NameGuid(string name)
    {
        byte[] bytes = new byte[16];
        byte[] text = System.Text.Encoding.UTF8.GetBytes(name);
        for (int i = 0; i < text.Length; i++) bytes[i % 16] ^= (byte)(text[i] + i * 31);
        bytes[15] = (byte)text.Length;
        return new Guid(bytes);
    }

    public static WorldZoneData Zone(WorldData world, string id)
    {
        WorldZoneData zone = world.zones.Find(z => z.id == id);
        if (zone == null) throw new FormatException("unknown zone " + id);
        return zone;
    }

    public static GameSceneData SceneOf(WorldData world, WorldZoneData zone) { return world.gameSceneDataList[world.zones.IndexOf(zone)]; }

    static string Option(string[] words, string key)
    {
        foreach (string w in words) if (w.StartsWith(key + "=", StringComparison.Ordinal)) return w.Substring(key.Length + 1);
        return null;
    }

    /// <summary>Puts "id:count,bag(id:count;id:count)" into a container.</summary>
    public static void Fill(Item container, string items)
    {
        if (string.IsNullOrEmpty(items)) return;
        foreach (string part in Split(items, ','))
        {
            int open = part.IndexOf('(');
            if (open > 0)
            {
                Item bag = new Item(part.Substring(0, open), 1);
                if (!bag.IsBag) throw new FormatException(bag.id + " is not a bag");
                bag.InventorySize = bag.Definition.bagSize;
                Fill(bag, part.Substring(open + 1, part.Length - open - 2).Replace(';', ','));
                container.Inventory.Add(bag);
                continue;
            }
            string[] pair = part.Split(':');
            if (GameBalance.Me.GetData<ItemDef>(pair[0]) == null) throw new FormatException("unknown item " + pair[0]);
            container.Inventory.Add(new Item(pair[0], pair.Length > 1 ? int.Parse(pair[1], CultureInfo.InvariantCulture) : 1));
        }
        container.Changed();
    }

    static List<string> Split(string text, char separator)
    {
        List<string> parts = new List<string>(); int depth = 0, start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '(') depth++; else if (text[i] == ')') depth--;
            else if (text[i] == separator && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
        }
        parts.Add(text.Substring(start));
        return parts;
    }
}
