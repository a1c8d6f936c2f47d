/*
 * Routes the town building window's payment through a linked-storage session instead of the
 * player's default inventory. Start sets Opening while the native opener runs, and the patched
 * opener gets its sources from NativeSources, which registers them in Sources. On confirmation,
 * Begin reserves an exact payment and sets Paying. The patched debit then skips native removal,
 * the craft prefix records the craft, and End settles or releases the reservation. Busy stays set
 * from Start until Abort or End clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using GK2;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace LinkedStorage
{
    internal static class TownPostPayment
    {
        /// <summary>
        /// Weak keys let a registered MultiInventory be collected with its window; being in this
        /// table is what marks a commit as belonging to a session.
        /// </summary>
        internal static readonly ConditionalWeakTable<MultiInventory, BuildPostSession> Sources =
            new ConditionalWeakTable<MultiInventory, BuildPostSession>();
        /// <summary>
        /// Thread-static, so only calls made inside Start on the same thread see the session.
        /// </summary>
        [ThreadStatic] internal static BuildPostSession Opening;
        [ThreadStatic] internal static Receipt Paying;

        internal sealed class Receipt
        {
            internal BuildPostSession Session;
            internal MultiInventory Inventory;
            internal ExactAlchemyPayment Payment;
            internal CraftElement Craft;
        }

        internal static void Start(BuildPostSession session, TownBuildingDef definition,
            List<NeedItemData> needs, Action<TownBuildingDef, List<NeedItemData>> native)
        {
            // Plan(needs, true) only checks feasibility here; nothing is reserved until Begin.
            if (session.Busy || !session.Allowed(definition) || session.Plan(needs, true) == null) return;
            var previous = Opening; session.Busy = true; Opening = session;
            try { native(definition, BuildPostStock.Freeze(needs)); }
            catch { session.Busy = false; throw; }
            finally { Opening = previous; }
        }

        internal static MultiInventory NativeSources(PlayerData player, bool addCurrentPlayerWorldZone)
        {
            if (Opening == null) return new MultiInventory(player, addCurrentPlayerWorldZone);
            Opening.Refresh(true);
            // The result shares the session's inventory list, refreshed just before, instead of
            // building the player's default sources.
            var result = new MultiInventory { inventoryList = Opening.Sources.inventoryList };
            Sources.Add(result, Opening);
            return result;
        }

        internal static bool Begin(object closure, out Receipt receipt)
        {
            receipt = null;
            var refs = Traverse.Create(closure);
            var inventory = refs.Field("multiInventory").GetValue<MultiInventory>();
            BuildPostSession session;
            // A commit for a window not opened through a session returns true with no receipt, so
            // native code runs untouched and End does nothing.
            if (inventory == null || !Sources.TryGetValue(inventory, out session)) return true;
            var definition = refs.Field("def").GetValue<TownBuildingDef>();
            var needs = refs.Field("selectedNeedItems").GetValue<List<NeedItemData>>();
            ExactAlchemyPayment payment = null;
            try
            {
                if (Paying != null || !session.Allowed(definition)) return Abort(closure, session);
                var craft = GameBalance.Me.GetData<CraftDef>("town_building_craft:" + definition.id);
                // Crafts that also take items from a world object or use a durability item are
                // refused, because the plan covers only the selected needs.
                if (craft.needItemsFromWgo.Count > 0 || craft.hasDurabilityUseItem) return Abort(closure, session);
                payment = session.Plan(needs, true);
                // Planning again here reflects stock as it is at commit time, and Reserve must
                // succeed before Paying is set.
                if (payment == null || !payment.Reserve()) return Abort(closure, session);
                receipt = new Receipt { Session = session, Inventory = inventory, Payment = payment };
                Paying = receipt;
                return true;
            }
            catch (Exception e)
            {
                // Releases anything reserved before the failure; payment may still be null here.
                BuildingStorage.Finish(payment, false);
                Plugin.Instance.Report(e);
                return Abort(closure, session);
            }
        }

        private static bool Abort(object closure, BuildPostSession session)
        {
            session.Busy = false;
            var refs = Traverse.Create(closure);
            var fade = refs.Field("fade").GetValue<UIFade>();
            float time = refs.Field("fadeTime").GetValue<float>();
            // Returning false makes the Harmony prefix skip the native commit; the fade-out hands
            // control back to the flow once it completes.
            fade.FadeOut(time, () => MainGame.PlayerController.SetControlTakenType(TakenControlType.ByFlow, true), FadeFlag.None);
            return false;
        }

        internal static List<Item> NativeDebit(MultiInventory inventory, List<NeedItemData> needs, int multiplier, WgoData wgo)
        {
            // While this inventory is being paid for, native removal becomes an empty result
            // because the reserved payment supplies the items.
            if (Paying != null && Paying.Inventory == inventory) return new List<Item>();
            return inventory.RemoveItems(needs, multiplier, wgo);
        }

        internal static void End(Receipt receipt, Exception error)
        {
            if (receipt == null) return;
            Paying = null;
            // The reservation is kept only if the recorded craft started or finished; otherwise
            // Finish gets false.
            bool committed = receipt.Craft != null && (receipt.Craft.IsStarted || receipt.Craft.IsFinished);
            BuildingStorage.Finish(receipt.Payment, committed);
            receipt.Session.Busy = false;
            // Restores control after a failed commit; a void Harmony finalizer does not swallow
            // the exception.
            if (error != null)
            {
                var fade = LazyUI.Get<UIFade>();
                fade.FadeOut(0.6f, () => MainGame.PlayerController.SetControlTakenType(TakenControlType.ByFlow, true), FadeFlag.None);
            }
        }
    }

    internal static class TownPostTargets
    {
        internal static IEnumerable<MethodBase> OpeningMethods()
        {
            // Targets are looked up by exact nested type and method name, and a failed lookup
            // stops patching with MissingMethodException.
            yield return Required("TownBuildingPlaceInteractionHandler+<>c__DisplayClass0_0", "<Interact>g__OnBuildPressed|0");
            yield return Required("GK2.FlowCanvasNodes.Flow_OpenTownBuildingWindow+<>c__DisplayClass6_0", "<Show>g__OnBuildPressed|0");
        }
        internal static IEnumerable<MethodBase> CommitMethods()
        {
            yield return Required("TownBuildingPlaceInteractionHandler+<>c__DisplayClass0_1", "<Interact>b__2");
            yield return Required("GK2.FlowCanvasNodes.Flow_OpenTownBuildingWindow+<>c__DisplayClass6_1", "<Show>b__1");
        }
        private static MethodBase Required(string type, string method)
        {
            var found = AccessTools.DeclaredMethod(AccessTools.TypeByName(type), method);
            if (found == null) throw new MissingMethodException(type, method);
            return found;
        }
    }

    [HarmonyPatch]
    internal static class TownNativeSourcesPatch
    {
        static IEnumerable<MethodBase> TargetMethods() { return TownPostTargets.OpeningMethods(); }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var constructor = AccessTools.Constructor(typeof(MultiInventory),
                new[] { typeof(PlayerData), typeof(bool) });
            int replaced = 0;
            foreach (var instruction in code)
            {
                if (instruction.opcode == OpCodes.Newobj && Equals(instruction.operand, constructor))
                {
                    // NativeSources takes the same two arguments and returns a MultiInventory, so
                    // swapping newobj for a static call leaves the stack unchanged.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(TownPostPayment), nameof(TownPostPayment.NativeSources));
                    replaced++;
                }
                yield return instruction;
            }
            // Checked after all instructions are yielded; exactly one constructor call must be
            // swapped, or patching fails.
            if (replaced != 1) throw new InvalidOperationException("Town source constructor changed.");
        }
    }

    [HarmonyPatch]
    internal static class TownNativeCommitPatch
    {
        static IEnumerable<MethodBase> TargetMethods() { return TownPostTargets.CommitMethods(); }
        static bool Prefix(object __instance, out TownPostPayment.Receipt __state)
        { return TownPostPayment.Begin(__instance, out __state); }
        static void Finalizer(Exception __exception, TownPostPayment.Receipt __state)
        { TownPostPayment.End(__state, __exception); }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var debit = AccessTools.Method(typeof(MultiInventory), nameof(MultiInventory.RemoveItems),
                new[] { typeof(List<NeedItemData>), typeof(int), typeof(WgoData) });
            int replaced = 0;
            foreach (var instruction in code)
            {
                if (instruction.Calls(debit))
                {
                    // The instance and three arguments already on the stack become NativeDebit's
                    // four parameters, which is why the call can be static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(TownPostPayment), nameof(TownPostPayment.NativeDebit));
                    replaced++;
                }
                yield return instruction;
            }
            if (replaced != 1) throw new InvalidOperationException("Town commit debit changed.");
        }
    }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.ProcessInstantCraft))]
    internal static class TownNativeCraftReceiptPatch
    {
        static void Prefix(ICraftable craftable, CraftElement craftElement)
        {
            var receipt = TownPostPayment.Paying;
            // Only the craft for this session's post is recorded; End uses it to tell a started
            // build from one that never ran.
            if (receipt != null && craftable == receipt.Session.Post.Data) receipt.Craft = craftElement;
        }
    }
}
