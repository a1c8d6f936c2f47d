// Stand-in for the game's Assembly-CSharp: the balance, read from one plain data file (balance.txt beside this
// assembly), with the item, object, zone, craft, alchemy, building and town building definitions, the
// localised names and the balance's plain expressions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LazyBearTechnology;
using UnityEngine;

public interface IAutoParsable { }

public class ItemDef : BalanceBaseObject
{
    public bool canBeUsedInAlchemy;
    public int bagSize;
    public Vector3Int runes;
    public Vector3Int GetRunesAsVector3Int() { return runes; }
}

public enum ConveyorElementType { None = 0, Chest = 4, ChestOut = 9 }

public class WGODef : BalanceBaseObject
{
    public enum InteractionType { None = 0, Chest = 1, Craft = 2, Alchemy = 3, Sign = 4, Builder = 5, TownBuildingPlace = 23, FightBuilder = 30 }
    public int inventorySize;
    public ConveyorElementType conveyorType;
    public InteractionType interactionType;
    public bool openInMultiInventory;
    public bool conveyor;
    public bool OpenInMultiInventory { get { return openInMultiInventory; } }
}

public class WorldZoneDef : BalanceBaseObject { }

public class NeedItemData : IAutoParsable
{
    readonly string id; readonly int count;
    /// <summary>Alternatives ("a|b"): any one of them, to be resolved before payment.</summary>
    public readonly List<string> alternatives = new List<string>();
    public NeedItemData(string id, int count) { this.id = id; this.count = count; }
    public string Id { get { return id; } }
    public bool IsGroup { get { return alternatives.Count > 0; } }
    public int GetCount(WgoData wgo) { return count; }
    public override string ToString() { return (IsGroup ? string.Join("|", alternatives) : id) + ":" + count; }

    /// <summary>"id:count,id:count" with "a|b:count" for alternatives.</summary>
    public static List<NeedItemData> ParseList(string text)
    {
        List<NeedItemData> result = new List<NeedItemData>();
        if (string.IsNullOrEmpty(text)) return result;
        foreach (string part in text.Split(','))
        {
            string[] pair = part.Split(':');
            int count = pair.Length > 1 ? int.Parse(pair[1], CultureInfo.InvariantCulture) : 1;
            string[] ids = pair[0].Split('|');
            NeedItemData need = new NeedItemData(ids.Length > 1 ? "" : ids[0], count);
            if (ids.Length > 1) need.alternatives.AddRange(ids);
            result.Add(need);
        }
        return result;
    }
}

public class OutputItems : IAutoParsable
{
    public readonly List<NeedItemData> items = new List<NeedItemData>();
    public bool HasOutputItems { get { return items.Count > 0; } }
}

public class CraftDefBase : BalanceBaseObject
{
    public List<NeedItemData> needItems = new List<NeedItemData>();
    public List<NeedItemData> needItemsFromWgo = new List<NeedItemData>();
    public List<string> craftsIn = new List<string>();
    public bool isAuto;
    public OutputItems addItemsToWgoOnStart = new OutputItems();
    public OutputItems output = new OutputItems();
}

public class CraftDef : CraftDefBase { public bool hasDurabilityUseItem; }

public class AlchemyFormulaDef : BalanceBaseObject { }

public class AlchemyMixDef : CraftDef
{
    public string[] ingredients = new string[0];
    public string formulaId, workBenchCraftId;
    public AlchemyFormulaDef Formula { get { return GameBalance.Me.GetData<AlchemyFormulaDef>(formulaId); } }
    public CraftDef AlchemyWorkBenchCraft { get { return GameBalance.Me.GetData<CraftDef>(workBenchCraftId); } }
}

public class SurveyDef : CraftDefBase { public string itemId; }

public class BuildingDef : BalanceBaseObject
{
    public enum BuildingMode { Place = 0, Upgrade = 1, Remove = 2, Conveyor = 3, Fighting = 4, MilitaryBase = 5, Script = 6 }
    public LazyExpression currentLimitExpression;
    public List<LazyExpression> expressionAfterBuilding = new List<LazyExpression>();
    public int limitMax;
    public List<string> builders = new List<string>();
    public List<NeedItemData> needs = new List<NeedItemData>();
    public BuildingMode mode;
    /// <summary>The object that a placement puts into the world.</summary>
    public string wgoId;
    public bool HasLimits { get { return limitMax > 0; } }

    public static List<BuildData> GetBuildingsInBuilder(Wgo builder)
    {
        List<BuildData> result = new List<BuildData>();
        foreach (BuildingDef def in GameBalance.Me.All<BuildingDef>())
            if (def.builders.Contains(builder.Id)) result.Add(new BuildData(def));
        return result;
    }
}

public class TownBuildingDef : BalanceBaseObject
{
    public string lvlUpId;
    public List<string> places = new List<string>();
}

/// <summary>The balance's plain expressions: "count:OBJECT" counts that object in the world; "flag:NAME" sets a
/// world flag in the save (true); "true"/"false".</summary>
public class LazyExpression : LazyExpressionBase
{
    public readonly string text;
    public LazyExpression(string text) { this.text = text ?? ""; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool EvaluateBool() { return Evaluate(null) != 0; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool EvaluateBool(WgoData wgoData) { return Evaluate(wgoData) != 0; }

    public int EvaluateInt() { return Evaluate(null); }

    int Evaluate(WgoData wgoData)
    {
        if (text == "true") return 1;
        if (text == "false" || text.Length == 0) return 0;
        string[] parts = text.Split(new[] { ':' }, 2);
        GameSave save = MainGame.Instance.GameSave;
        switch (parts[0])
        {
            case "count":
                int n = 0;
                foreach (GameSceneData scene in save.worldData.gameSceneDataList)
                    foreach (WgoData wgo in scene.wgoDataList) if (wgo.id == parts[1]) n++;
                return n;
            case "flag":
                save.flags.Add(parts[1]);
                return 1;
            default: throw new FormatException("Unknown expression " + text);
        }
    }
}

public class GameBalance : GameBalanceBase, IBalance
{
    public static GameBalance Me { get; private set; }

    public static AlchemyMixDef GetAlchemyMixDef(string id) { return Me.GetData<AlchemyMixDef>(id); }

    public static SurveyDef GetSurveyDefForItemOrNull(string itemId)
    {
        foreach (SurveyDef survey in Me.All<SurveyDef>()) if (survey.itemId == itemId) return survey;
        return null;
    }

    public List<T> All<T>() where T : BalanceBaseObject
    {
        List<T> result = new List<T>();
        foreach (KeyValuePair<string, BalanceBaseObject> pair in objects)
            if (pair.Key.StartsWith(typeof(T).Name + ":", StringComparison.Ordinal) && pair.Value is T t && !result.Contains(t)) result.Add(t);
        result.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
        return result;
    }

    /// <summary>Loads balance.txt: one definition a line, "KIND ID key=value ...", and "text ID Localised name".</summary>
    public static GameBalance Load(string path)
    {
        GameBalance balance = new GameBalance();
        LLBase.Texts.Clear();
        int number = 0;
        foreach (string raw in File.ReadAllLines(path))
        {
            number++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words[0] == "text") { LLBase.Texts[words[1]] = line.Substring(line.IndexOf(words[1], 5, StringComparison.Ordinal) + words[1].Length).Trim(); continue; }
            Dictionary<string, string> v = new Dictionary<string, string>();
            for (int i = 2; i < words.Length; i++) { int eq = words[i].IndexOf('='); v[eq < 0 ? words[i] : words[i].Substring(0, eq)] = eq < 0 ? "" : words[i].Substring(eq + 1); }
            balance.Add(Parse(words[0], words[1], v, path + ":" + number));
        }
        Me = balance; Current = balance;
        return balance;
    }

    static BalanceBaseObject Parse(string kind, string id, Dictionary<string, string> v, string where)
    {
        switch (kind)
        {
            case "item":
                return new ItemDef { id = id, canBeUsedInAlchemy = v.ContainsKey("alchemy"), bagSize = Int(v, "bag"), runes = Runes(Get(v, "runes")) };
            case "object":
                return new WGODef { id = id, inventorySize = Int(v, "size"), openInMultiInventory = v.ContainsKey("multi"), conveyor = v.ContainsKey("conveyor"),
                    conveyorType = Enum<ConveyorElementType>(v, "conveyorType"), interactionType = Enum<WGODef.InteractionType>(v, "interaction") };
            case "zone": return new WorldZoneDef { id = id };
            case "formula": return new AlchemyFormulaDef { id = id };
            case "survey": return new SurveyDef { id = id, itemId = Get(v, "item") };
            case "craft":
                CraftDef craft = new CraftDef { id = id, hasDurabilityUseItem = v.ContainsKey("durability") };
                Craft(craft, v);
                return craft;
            case "mix":
                AlchemyMixDef mix = new AlchemyMixDef { id = id, formulaId = Get(v, "formula"), workBenchCraftId = Get(v, "workbench"), ingredients = List(v, "ingredients").ToArray() };
                Craft(mix, v);
                return mix;
            case "building":
                BuildingDef building = new BuildingDef { id = id, builders = List(v, "builders"), needs = NeedItemData.ParseList(Get(v, "needs")),
                    mode = Enum<BuildingDef.BuildingMode>(v, "mode"), wgoId = Get(v, "object"), limitMax = Int(v, "limit") };
                if (building.limitMax > 0) building.currentLimitExpression = new LazyExpression("count:" + building.wgoId);
                if (v.ContainsKey("after")) building.expressionAfterBuilding.Add(new LazyExpression(v["after"]));
                return building;
            case "town":
                return new TownBuildingDef { id = id, places = List(v, "places"), lvlUpId = v.ContainsKey("lvlup") ? v["lvlup"] : null };
            default: throw new FormatException(where + ": unknown kind " + kind);
        }
    }

    static void Craft(CraftDefBase craft, Dictionary<string, string> v)
    {
        craft.needItems = NeedItemData.ParseList(Get(v, "needs"));
        craft.needItemsFromWgo = NeedItemData.ParseList(Get(v, "fromWgo"));
        craft.craftsIn = List(v, "in");
        craft.isAuto = v.ContainsKey("auto");
        craft.output.items.AddRange(NeedItemData.ParseList(Get(v, "output")));
        craft.addItemsToWgoOnStart.items.AddRange(NeedItemData.ParseList(Get(v, "addOnStart")));
    }

    static string Get(Dictionary<string, string> v, string key) { string s; return v.TryGetValue(key, out s) ? s : ""; }
    static int Int(Dictionary<string, string> v, string key) { string s = Get(v, key); return s.Length == 0 ? 0 : int.Parse(s, CultureInfo.InvariantCulture); }
    static List<string> List(Dictionary<string, string> v, string key) { string s = Get(v, key); return s.Length == 0 ? new List<string>() : new List<string>(s.Split(',')); }
    static T Enum<T>(Dictionary<string, string> v, string key) where T : struct { string s = Get(v, key); return s.Length == 0 ? default(T) : (T)System.Enum.Parse(typeof(T), s); }
    static Vector3Int Runes(string s)
    {
        if (s.Length == 0) return Vector3Int.zero;
        string[] p = s.Split(',');
        return new Vector3Int(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
    }
}
