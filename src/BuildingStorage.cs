using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using GK2;
using GK2.FlowCanvasNodes;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LazyBearTechnology;

namespace LinkedStorage
{
    internal static class BuildingStorage
    {
        internal static readonly ConditionalWeakTable<List<Inventory>, BuildPostSession> Lists =
            new ConditionalWeakTable<List<Inventory>, BuildPostSession>();
        internal static readonly ConditionalWeakTable<UITownBuildingWindowData, BuildPostSession> Towns =
            new ConditionalWeakTable<UITownBuildingWindowData, BuildPostSession>();
        internal static readonly ConditionalWeakTable<WgoBuildPointer, PointerPayment> Pointers =
            new ConditionalWeakTable<WgoBuildPointer, PointerPayment>();
        [ThreadStatic] internal static BuildPostSession Enabling;
        [ThreadStatic] internal static BuildPostSession DrawingTown;
        [ThreadStatic] internal static BuildPostSession DrawingStandard;
        [ThreadStatic] internal static PointerPayment Placing;
        [ThreadStatic] internal static EffectReceipt Effects;

        internal static BuildPostSession Prepare(Wgo post, ref List<Inventory> additional)
        {
            if (!BuildPostPolicy.Enabled(post)) return null;
            BuildPostSession session;
            if (additional == null || !Lists.TryGetValue(additional, out session) || session.Post != post)
                session = new BuildPostSession(post, MainGame.PlayerController.PlayerData, additional);
            session.Refresh(false);
            additional = LinkRules.AdditionalOnly(
                new MultiInventory(session.Player, true).inventoryList,
                session.Native,
                session.Sources.inventoryList,
                x => x.Data);
            Plugin.Instance.ReportConstructionSources(additional.Count);
            Lists.Add(additional, session);
            return session;
        }

        internal static void Finish(ExactAlchemyPayment payment, bool committed)
        {
            try
            {
                if (payment != null) payment.Finish(committed);
            }
            catch (Exception e) { Plugin.Instance.Report(e); }
        }

        internal sealed class EffectReceipt
        {
            internal HashSet<LazyExpression> Expressions;
            internal bool Entered;

            internal EffectReceipt(BuildingDef definition)
            {
                Expressions = new HashSet<LazyExpression>(definition.expressionAfterBuilding);
            }
        }

        internal sealed class PointerPayment
        {
            internal BuildPostSession Session;
            internal List<NeedItemData> Needs;
            internal MultiInventory Inventory;
            internal ExactAlchemyPayment Payment;
            internal bool WorldChanged;
            internal EffectReceipt Effects;
        }
    }

    [HarmonyPatch(typeof(BuildManager), nameof(BuildManager.EnableBuildMode))]
    internal static class BuildingEnablePatch
    {
        static void Prefix(Wgo currentBuildDesk, ref List<Inventory> additionalInventories, out BuildPostSession __state)
        {
            __state = BuildingStorage.Enabling;
            BuildingStorage.Enabling = BuildingStorage.Prepare(currentBuildDesk, ref additionalInventories);
        }

        static void Finalizer(BuildPostSession __state) { BuildingStorage.Enabling = __state; }
    }

    [HarmonyPatch(typeof(UIBuildingWindowData), MethodType.Constructor,
        typeof(Wgo), typeof(PlayerData), typeof(List<BuildData>),
        typeof(Action<BuildData, List<NeedItemData>>),
        typeof(Func<BuildData, List<NeedItemData>, bool>), typeof(List<Inventory>))]
    internal static class BuildingCallbacksPatch
    {
        static void Prefix(List<Inventory> additionalInventories, ref Action<BuildData, List<NeedItemData>> onBuildPressed,
            ref Func<BuildData, List<NeedItemData>, bool> canBuild)
        {
            BuildPostSession session;
            if (additionalInventories == null || !BuildingStorage.Lists.TryGetValue(additionalInventories, out session))
                return;
            var originalCheck = canBuild;
            var originalPress = onBuildPressed;
            canBuild = (data, needs) => session.Allowed(data) && session.Plan(needs, false) != null && originalCheck(data, null);
            onBuildPressed = (data, needs) =>
            {
                if (session.Busy || !session.Allowed(data) || session.Plan(needs, true) == null || !originalCheck(data, null)) return;
                if (data.BuildingMode != BuildingDef.BuildingMode.Script) { originalPress(data, needs); return; }
                session.Busy = true;
                ExactAlchemyPayment payment = null; bool committed = false;
                var previous = BuildingStorage.Effects;
                var receipt = new BuildingStorage.EffectReceipt(data.Definition);
                try
                {
                    payment = session.Plan(needs, true);
                    if (payment == null || !payment.Reserve()) return;
                    BuildingStorage.Effects = receipt;
                    originalPress(data, new List<NeedItemData>());
                    committed = true;
                }
                finally { BuildingStorage.Effects = previous; BuildingStorage.Finish(payment, committed || receipt.Entered); session.Busy = false; }
            };
        }
    }

    [HarmonyPatch(typeof(UIBuildingWidgetData), MethodType.Constructor,
        typeof(BuildData), typeof(MultiInventory), typeof(Action<BuildData, List<NeedItemData>>),
        typeof(Func<BuildData, List<NeedItemData>, bool>), typeof(Action), typeof(Action), typeof(WorldZoneData))]
    internal static class BuildingDisplayDedupPatch
    {
        static void Prefix(ref MultiInventory multiInventory)
        {
            var session = BuildingStorage.DrawingStandard;
            if (session != null)
            {
                session.Refresh(false);
                multiInventory = session.Sources;
            }
        }
    }

    [HarmonyPatch(typeof(WgoBuildPointer), nameof(WgoBuildPointer.SetTarget))]
    internal static class BuildingPointerSourcesPatch
    {
        static void Postfix(WgoBuildPointer __instance, List<NeedItemData> itemNeeds, MultiInventory multiInventory)
        {
            var session = BuildingStorage.Enabling;
            BuildingStorage.Pointers.Remove(__instance);
            if (session == null || multiInventory == null) return;
            var payment = new BuildingStorage.PointerPayment
            {
                Session = session, Needs = BuildPostStock.Freeze(itemNeeds), Inventory = multiInventory
            };
            BuildingStorage.Pointers.Add(__instance, payment);
            var pointer = Traverse.Create(__instance);
            var originalCheck = pointer.Field("canTakeResources").GetValue<Func<bool>>();
            pointer.Field("canTakeResources").SetValue((Func<bool>)(() =>
            {
                session.Refresh(false);
                multiInventory.inventoryList = session.Sources.inventoryList;
                return session.Live && BuildPostStock.Plan(multiInventory, payment.Needs) != null && originalCheck();
            }));
            pointer.Field("takeResourcesAction").SetValue((Action)(() => { }));
        }
    }

    [HarmonyPatch]
    internal static class BuildingPlacementPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[] { typeof(WgoBuildPointer), typeof(ConveyorBuildPointer), typeof(FightingBuildPointer),
                                         typeof(MilitaryBaseBuildPointer), typeof(UpgradeBuildPointer) })
                yield return AccessTools.DeclaredMethod(type, "TryDoBuildAction");
        }

        static bool Prefix(WgoBuildPointer __instance, ref bool __result, out BuildingStorage.PointerPayment __state)
        {
            __state = null;
            BuildingStorage.PointerPayment payment;
            if (!BuildingStorage.Pointers.TryGetValue(__instance, out payment)) return true;
            __result = false;
            if (payment.Session.Busy || !payment.Session.Allowed(__instance.BuildData)) return false;
            __instance.UpdateSelectionCellsState();
            if (!Traverse.Create(__instance).Field("shownAsActive").GetValue<bool>()) return false;
            payment.Payment = payment.Session.Plan(payment.Needs, true);
            if (payment.Payment == null || !payment.Payment.Reserve()) return false;
            payment.WorldChanged = false; payment.Session.Busy = true; __state = payment;
            BuildingStorage.Placing = payment;
            payment.Effects = new BuildingStorage.EffectReceipt(__instance.BuildData.Definition);
            BuildingStorage.Effects = payment.Effects;
            return true;
        }

        static void Postfix(bool __result, BuildingStorage.PointerPayment __state)
        { if (__state != null && __result) __state.WorldChanged = true; }

        static void Finalizer(BuildingStorage.PointerPayment __state)
        {
            if (__state == null) return;
            BuildingStorage.Placing = null;
            BuildingStorage.Effects = null;
            BuildingStorage.Finish(__state.Payment, __state.WorldChanged || __state.Effects.Entered);
            __state.Payment = null; __state.Session.Busy = false;
        }
    }

    [HarmonyPatch]
    internal static class BuildingExpressionCommitPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(LazyExpression), nameof(LazyExpression.EvaluateBool), Type.EmptyTypes);
            yield return AccessTools.DeclaredMethod(typeof(LazyExpression), nameof(LazyExpression.EvaluateBool), new[] { typeof(WgoData) });
        }

        static void Prefix(LazyExpression __instance)
        {
            var receipt = BuildingStorage.Effects;
            if (receipt != null && receipt.Expressions.Contains(__instance)) receipt.Entered = true;
        }
    }

    [HarmonyPatch(typeof(UIBuildingWindow), "DrawTab")]
    internal static class StandardBuildingDrawScopePatch
    {
        static void Prefix(UIBuildingWindow __instance, out BuildPostSession __state)
        {
            __state = BuildingStorage.DrawingStandard;
            var data = Traverse.Create(__instance).Field("data").GetValue<UIBuildingWindowData>();
            BuildPostSession session;
            BuildingStorage.DrawingStandard = data?.AdditionalInventories != null &&
                BuildingStorage.Lists.TryGetValue(data.AdditionalInventories, out session) ? session : null;
        }
        static void Finalizer(BuildPostSession __state) { BuildingStorage.DrawingStandard = __state; }
    }

    [HarmonyPatch(typeof(GameScene), nameof(GameScene.AddWgoData), new[] { typeof(WgoData), typeof(bool) })]
    internal static class BuildingWorldCommitPatch
    {
        static void Finalizer(WgoData data)
        {
            var payment = BuildingStorage.Placing;
            if (payment != null && MainGame.Instance.GameSave.worldData.GetWgoData(data.UniqueId) == data)
                payment.WorldChanged = true;
        }
    }

    [HarmonyPatch(typeof(UITownBuildingWindowData), MethodType.Constructor,
        typeof(Wgo), typeof(PlayerData), typeof(List<TownBuildingDef>), typeof(Action<TownBuildingDef, List<NeedItemData>>))]
    internal static class TownBuildingSourcesPatch
    {
        static void Prefix(Wgo wgo, PlayerData playerData, List<TownBuildingDef> buildsData,
            ref Action<TownBuildingDef, List<NeedItemData>> onBuildPressed, out BuildPostSession __state)
        {
            __state = null;
            if (!BuildPostPolicy.Enabled(wgo) || buildsData.Exists(x => BuildPostPolicy.MerchantBuilds.Contains(x.id))) return;
            var session = new BuildPostSession(wgo, playerData, null);
            __state = session; session.TownMenu = buildsData;
            var original = onBuildPressed;
            var fromUpgrade = original.Target != null
                ? Traverse.Create(original.Target).Field("<>4__this").GetValue<object>() as Flow_OpenTownBuildingWindow
                : null;
            session.TownUpgrade = fromUpgrade != null && fromUpgrade.isForLevelUp;
            onBuildPressed = (definition, needs) => TownPostPayment.Start(session, definition, needs, original);
        }

        static void Postfix(UITownBuildingWindowData __instance, BuildPostSession __state)
        { if (__state != null) BuildingStorage.Towns.Add(__instance, __state); }
    }

    [HarmonyPatch(typeof(UITownBuildingWindow), nameof(UITownBuildingWindow.Redraw))]
    internal static class TownBuildingDrawScopePatch
    {
        static void Prefix(UITownBuildingWindow __instance, out BuildPostSession __state)
        {
            __state = BuildingStorage.DrawingTown;
            var data = Traverse.Create(__instance).Field("data").GetValue<UITownBuildingWindowData>();
            BuildPostSession session; BuildingStorage.DrawingTown = data != null && BuildingStorage.Towns.TryGetValue(data, out session) ? session : null;
        }
        static void Finalizer(BuildPostSession __state) { BuildingStorage.DrawingTown = __state; }
    }

    [HarmonyPatch(typeof(UITownBuildingWidgetData), MethodType.Constructor,
        typeof(TownBuildingDef), typeof(MultiInventory), typeof(Action<TownBuildingDef, List<NeedItemData>>),
        typeof(Action), typeof(Action), typeof(WorldZoneData))]
    internal static class TownBuildingDisplayPatch
    {
        static void Prefix(ref MultiInventory multiInventory)
        {
            var session = BuildingStorage.DrawingTown;
            if (session != null)
            {
                session.Refresh(false);
                multiInventory = session.Sources;
            }
        }
    }
}
