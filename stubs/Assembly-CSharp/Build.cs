// Stand-in for the game's Assembly-CSharp: build desks, the building window, build mode with its pointers,
// town building places and their level-up flow node.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

public class BuildData
{
    public BuildData(BuildingDef definition) { Definition = definition; }
    public BuildingDef Definition { get; }
    public BuildingDef.BuildingMode BuildingMode { get { return Definition.mode; } }
}

public class BuildManager : LazySingleton<BuildManager>
{
    /// <summary>The pointer of the building being placed, while in build mode.</summary>
    public WgoBuildPointer Pointer { get; private set; }

    /// <summary>What using a build desk does.</summary>
    public void Use(Wgo builder) { OpenBuildingWindow(builder, null); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OpenBuildingWindow(Wgo builder, List<Inventory> additionalInventories)
    {
        PlayerData player = MainGame.PlayerData;
        UIBuildingWindow window = LazyUI.GetWindow<UIBuildingWindow>();
        window.Open(new UIBuildingWindowData(builder, player, BuildingDef.GetBuildingsInBuilder(builder),
            (data, needs) =>
            {
                if (data.BuildingMode == BuildingDef.BuildingMode.Script)
                {
                    Sources(player, additionalInventories).RemoveItems(needs, 1, builder.Data);
                    foreach (LazyExpression expression in data.Definition.expressionAfterBuilding) expression.EvaluateBool();
                    return;
                }
                window.Close();
                EnableBuildMode(builder, data, needs, additionalInventories);
            },
            (data, needs) => (!data.Definition.HasLimits || data.Definition.limitMax > data.Definition.currentLimitExpression.EvaluateInt())
                && (needs == null || Sources(player, additionalInventories).IsEnough(needs)),
            additionalInventories));
    }

    /// <summary>The player's inventory and the additional inventories.</summary>
    internal static MultiInventory Sources(PlayerData player, List<Inventory> additional)
    {
        MultiInventory result = new MultiInventory(player, false);
        if (additional != null) result.inventoryList.AddRange(additional);
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableBuildMode(Wgo currentBuildDesk, BuildData selectedBuildData, List<NeedItemData> selectedItems, List<Inventory> additionalInventories)
    {
        if (Pointer != null) UnityEngine.Object.Destroy(Pointer.gameObject);
        GameObject go = new GameObject("BuildPointer");
        switch (selectedBuildData.BuildingMode)
        {
            case BuildingDef.BuildingMode.Conveyor: Pointer = go.AddComponent<ConveyorBuildPointer>(); break;
            case BuildingDef.BuildingMode.Fighting: Pointer = go.AddComponent<FightingBuildPointer>(); break;
            case BuildingDef.BuildingMode.MilitaryBase: Pointer = go.AddComponent<MilitaryBaseBuildPointer>(); break;
            case BuildingDef.BuildingMode.Upgrade: Pointer = go.AddComponent<UpgradeBuildPointer>(); break;
            default: Pointer = go.AddComponent<WgoBuildPointer>(); break;
        }
        Pointer.Begin(selectedBuildData);
        Pointer.SetTarget(currentBuildDesk, MainGame.Instance.GameScene, selectedBuildData.Definition, selectedItems,
            Sources(MainGame.PlayerData, additionalInventories));
    }

    /// <summary>Leaves build mode.</summary>
    public void DisableBuildMode()
    {
        if (Pointer != null) UnityEngine.Object.Destroy(Pointer.gameObject);
        Pointer = null;
    }
}

public interface IBuildPointerObject { }

public class BuildPointerObject : MonoBehaviour, IBuildPointerObject
{
    protected bool shownAsActive;
    public BuildData BuildData { get; private set; }
    internal void Begin(BuildData data) { BuildData = data; }
}

/// <summary>Build mode's pointer: its spot is shown active while the spot is free and the resources can be taken
/// (updated each frame); a build action places the building only while shown active.</summary>
public class WgoBuildPointer : BuildPointerObject, IBuildPointerObject
{
    private Func<bool> canTakeResources;
    protected Action takeResourcesAction;
    Wgo target; GameScene scene; BuildingDef building;
    /// <summary>Whether nothing stands on the pointer's spot.</summary>
    public bool SpotFree = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Wgo target, GameScene gameScene, BuildingDef buildingDef, List<NeedItemData> itemNeeds, MultiInventory multiInventory)
    {
        this.target = target; scene = gameScene; building = buildingDef;
        canTakeResources = () => multiInventory.IsEnough(itemNeeds);
        takeResourcesAction = () => target.Data.Inventory.NotifyItemsRemoved(multiInventory.RemoveItems(itemNeeds, 1, target.Data));
    }

    public void UpdateSelectionCellsState() { shownAsActive = SpotFree && canTakeResources != null && canTakeResources(); }

    void Update() { UpdateSelectionCellsState(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TryDoBuildAction() { return Place(); }

    protected bool Place()
    {
        if (!shownAsActive) return false;
        takeResourcesAction();
        WgoData data = SaveFile.Create(building.wgoId, Guid.NewGuid().ToString(), false);
        data.WorldZoneData = target.Data.WorldZoneData;
        scene.AddWgoData(data, true);
        foreach (LazyExpression expression in building.expressionAfterBuilding) expression.EvaluateBool(data);
        BuildManager.Me.DisableBuildMode();
        return true;
    }
}

public class ConveyorBuildPointer : WgoBuildPointer, IBuildPointerObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryDoBuildAction() { return Place(); }
}

public class FightingBuildPointer : WgoBuildPointer, IBuildPointerObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryDoBuildAction() { return Place(); }
}

public class MilitaryBaseBuildPointer : WgoBuildPointer, IBuildPointerObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryDoBuildAction() { return Place(); }
}

public class UpgradeBuildPointer : WgoBuildPointer, IBuildPointerObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryDoBuildAction() { return Place(); }
}

public class UIBuildingWindowData : LazyWidgetDataBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UIBuildingWindowData(Wgo wgo, PlayerData playerData, List<BuildData> buildsData, Action<BuildData, List<NeedItemData>> onBuildPressed,
        Func<BuildData, List<NeedItemData>, bool> canBuild, List<Inventory> additionalInventories)
    {
        Wgo = wgo; PlayerData = playerData; BuildsData = buildsData; OnBuildPressed = onBuildPressed; CanBuild = canBuild; AdditionalInventories = additionalInventories;
    }
    public Wgo Wgo { get; }
    public PlayerData PlayerData { get; }
    public List<BuildData> BuildsData { get; }
    public Action<BuildData, List<NeedItemData>> OnBuildPressed { get; }
    public Func<BuildData, List<NeedItemData>, bool> CanBuild { get; }
    public List<Inventory> AdditionalInventories { get; private set; }
}

public class UIBuildingWidgetData : LazyWidgetDataBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UIBuildingWidgetData(BuildData buildData, MultiInventory multiInventory, Action<BuildData, List<NeedItemData>> onPress,
        Func<BuildData, List<NeedItemData>, bool> canBuild, Action onOver, Action onOut, WorldZoneData worldZoneData)
    { BuildData = buildData; MultiInventory = multiInventory; OnPress = onPress; CanBuild = canBuild; }
    public BuildData BuildData { get; }
    public MultiInventory MultiInventory { get; }
    public Action<BuildData, List<NeedItemData>> OnPress { get; }
    public Func<BuildData, List<NeedItemData>, bool> CanBuild { get; }
    /// <summary>The needs with each alternative resolved to the first one the inventories hold enough of.</summary>
    public List<NeedItemData> Needs
    {
        get
        {
            List<NeedItemData> result = new List<NeedItemData>();
            foreach (NeedItemData need in BuildData.Definition.needs)
                result.Add(!need.IsGroup ? need : new NeedItemData(need.alternatives.Find(a => MultiInventory.GetTotalCount(a) >= need.GetCount(null)) ?? need.alternatives[0], need.GetCount(null)));
            return result;
        }
    }
    public void Press() { if (CanBuild(BuildData, Needs)) OnPress(BuildData, Needs); }
}

/// <summary>Lists the buildings of a desk, each with what it needs and how much the inventories hold.</summary>
public class UIBuildingWindow : LazyWindow<UIBuildingWindowData>, ILazyGUIElement
{
    public readonly List<UIBuildingWidgetData> Widgets = new List<UIBuildingWidgetData>();
    public override void Open(UIBuildingWindowData data) { base.Open(data); DrawTab(0); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrawTab(int tab)
    {
        Widgets.Clear();
        foreach (BuildData build in data.BuildsData)
        {
            Widgets.Add(new UIBuildingWidgetData(build, BuildManager.Sources(data.PlayerData, data.AdditionalInventories), data.OnBuildPressed, data.CanBuild, null, null, data.PlayerData.zone));
        }
    }

    public void Press(string buildingId)
    {
        UIBuildingWidgetData widget = Widgets.Find(w => w.BuildData.Definition.id == buildingId);
        if (widget == null) throw new InvalidOperationException("no building " + buildingId + " in this window");
        widget.Press();
        if (IsShown) DrawTab(0);
    }
}

public class UITownBuildingWindowData : LazyWidgetDataBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UITownBuildingWindowData(Wgo wgo, PlayerData playerData, List<TownBuildingDef> buildsData, Action<TownBuildingDef, List<NeedItemData>> onBuildPressed)
    { Wgo = wgo; PlayerData = playerData; BuildsData = buildsData; OnBuildPressed = onBuildPressed; }
    public Wgo Wgo { get; }
    public PlayerData PlayerData { get; }
    public List<TownBuildingDef> BuildsData { get; }
    public Action<TownBuildingDef, List<NeedItemData>> OnBuildPressed { get; }
}

public class UITownBuildingWidgetData : LazyWidgetDataBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UITownBuildingWidgetData(TownBuildingDef townBuildingDef, MultiInventory multiInventory, Action<TownBuildingDef, List<NeedItemData>> onPress,
        Action onOver, Action onOut, WorldZoneData worldZoneData)
    { Definition = townBuildingDef; MultiInventory = multiInventory; OnPress = onPress; }
    public TownBuildingDef Definition { get; }
    public MultiInventory MultiInventory { get; }
    public Action<TownBuildingDef, List<NeedItemData>> OnPress { get; }
    /// <summary>The cost: the needs of the building's craft.</summary>
    public List<NeedItemData> Needs { get { return GameBalance.Me.GetData<CraftDef>("town_building_craft:" + Definition.id).needItems; } }
}

public class UITownBuildingWindow : LazyWindow<UITownBuildingWindowData>, ILazyGUIElement
{
    public readonly List<UITownBuildingWidgetData> Widgets = new List<UITownBuildingWidgetData>();
    public override void Open(UITownBuildingWindowData data) { base.Open(data); Redraw(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Redraw()
    {
        Widgets.Clear();
        foreach (TownBuildingDef def in data.BuildsData)
            Widgets.Add(new UITownBuildingWidgetData(def, new MultiInventory(data.PlayerData, true), data.OnBuildPressed, null, null, data.PlayerData.zone));
    }

    public void Press(string buildingId)
    {
        UITownBuildingWidgetData widget = Widgets.Find(w => w.Definition.id == buildingId);
        if (widget == null) throw new InvalidOperationException("no building " + buildingId + " in this window");
        widget.OnPress(widget.Definition, widget.Needs);
        if (IsShown) Redraw();
    }
}

/// <summary>Using an empty town building place: its window offers the place's buildings; a press pays, fades
/// out, and builds the chosen building with its instant craft.</summary>
public class TownBuildingPlaceInteractionHandler
{
    public static void Interact(Wgo wgo)
    {
        PlayerData playerData = MainGame.PlayerData;
        UITownBuildingWindow window = LazyUI.GetWindow<UITownBuildingWindow>();
        window.Open(new UITownBuildingWindowData(wgo, playerData, wgo.Data.TownBuildingWgoComponent.GetAvailableBuildings(wgo.Data), OnBuildPressed));

        void OnBuildPressed(TownBuildingDef def, List<NeedItemData> selectedNeedItems)
        {
            MultiInventory multiInventory = new MultiInventory(playerData, true);
            foreach (NeedItemData need in selectedNeedItems) if (multiInventory.GetTotalCount(need.Id) < need.GetCount(wgo.Data)) return;
            window.Close();
            MainGame.PlayerController.SetControlTakenType(TakenControlType.ByFlow, false);
            UIFade fade = LazyUI.Get<UIFade>();
            float fadeTime = 0.5f;
            Action giveControlBack = () => MainGame.PlayerController.SetControlTakenType(TakenControlType.ByFlow, true);
            fade.FadeOut(fadeTime, () =>
            {
                multiInventory.RemoveItems(selectedNeedItems, 1, wgo.Data);
                CraftDef craft = GameBalance.Me.GetData<CraftDef>("town_building_craft:" + def.id);
                wgo.Data.CraftComponent.ProcessInstantCraft(wgo.Data, new CraftElement(craft));
                fade.FadeIn(fadeTime, giveControlBack);
            }, FadeFlag.None);
        }
    }
}

public class GKCustomFlowNode : NodeCanvas.Framework.IGraphElement, ParadoxNotion.Serialization.FullSerializer.ISerializationCollectable, ISerializationCallbackReceiver { }

namespace GK2.FlowCanvasNodes
{
    /// <summary>The flow node that opens the town building window; for a level-up it offers the place's next level.</summary>
    public class Flow_OpenTownBuildingWindow : GKCustomFlowNode, NodeCanvas.Framework.IGraphElement,
        ParadoxNotion.Serialization.FullSerializer.ISerializationCollectable, ISerializationCallbackReceiver
    {
        public bool isForLevelUp;
        public Wgo wgo;
        public float fadeTime = 0.5f;
        public Flow_OpenTownBuildingWindow() { }
        public Flow_OpenTownBuildingWindow(Wgo wgo, bool isForLevelUp) { this.wgo = wgo; this.isForLevelUp = isForLevelUp; }
        /// <summary>What the flow runs.</summary>
        public void Run() { Show(); }

        public void Show()
        {
            PlayerData playerData = MainGame.PlayerData;
            TownBuildingWgoComponent town = wgo.Data.TownBuildingWgoComponent;
            List<TownBuildingDef> builds = isForLevelUp
                ? new List<TownBuildingDef> { GameBalance.Me.GetData<TownBuildingDef>(town.TownBuildingDef.lvlUpId) }
                : town.GetAvailableBuildings(wgo.Data);
            UITownBuildingWindow window = LazyUI.GetWindow<UITownBuildingWindow>();
            window.Open(new UITownBuildingWindowData(wgo, playerData, builds, OnBuildPressed));

            void OnBuildPressed(TownBuildingDef def, List<NeedItemData> selectedNeedItems)
            {
                MultiInventory multiInventory = new MultiInventory(playerData, true);
                foreach (NeedItemData need in selectedNeedItems) if (multiInventory.GetTotalCount(need.Id) < need.GetCount(wgo.Data)) return;
                window.Close();
                MainGame.PlayerController.SetControlTakenType(TakenControlType.ByFlow, false);
                UIFade fade = LazyUI.Get<UIFade>();
                float fadeTime = this.fadeTime;
                fade.FadeOut(fadeTime, () =>
                {
                    multiInventory.RemoveItems(selectedNeedItems, 1, wgo.Data);
                    CraftDef craft = GameBalance.Me.GetData<CraftDef>("town_building_craft:" + def.id);
                    wgo.Data.CraftComponent.ProcessInstantCraft(wgo.Data, new CraftElement(craft));
                    fade.FadeIn(fadeTime);
                    MainGame.PlayerController.SetControlTakenType(TakenControlType.ByFlow, true);
                }, FadeFlag.None);
            }
        }
    }
}
