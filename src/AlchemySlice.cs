/*
 * Lets the player-operated alchemy_mix lab start the single mix MixId using stick and seed_oil
 * taken from the player's inventories plus live linked storages, while alchemy flasks still come
 * only from the lab's own craftable inventory. Harmony patches on the alchemy window point its
 * availability check and ingredient counts at the linked sources, add extra storages to the
 * ingredient picker, and route the start button through AlchemySlice.Start. Start checks the
 * recipe and builds stack-level stocks by walking inventories and nested bags. ExactAlchemyPayment
 * then plans exact debits and reserves them before the craft starts. If the craft really began,
 * the owning inventories are notified; otherwise everything is refunded. The static starting flag
 * and PickerOwner are shared between these entry points.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace LinkedStorage
{
    /// <summary>
    /// A single stack that a payment can draw from. Identity is compared by reference to add up
    /// every debit that lands on the same underlying stack. Debit and Refund change the stack
    /// itself, and Notify only reports a removal that is final.
    /// </summary>
    public interface IAlchemyStock
    {
        object Identity { get; }
        string Id { get; }
        int Count { get; }
        /// <summary>
        /// Whether the stack is still where it was found; checked when planning and again just
        /// before debiting.
        /// </summary>
        bool Present { get; }
        void Debit(int count);
        void Refund(int count);
        void Notify(int count);
    }

    /// <summary>
    /// One required item id and amount, with the candidate stocks it may be paid from; several
    /// costs may share one Sources list.
    /// </summary>
    public sealed class AlchemyCost
    {
        public string Id;
        public int Count;
        public List<IAlchemyStock> Sources;
        public AlchemyCost(string id, int count, List<IAlchemyStock> sources) { Id = id; Count = count; Sources = sources; }
    }

    /// <summary>
    /// All-or-nothing payment across several stocks: Plan decides how much each stock gives,
    /// Reserve debits it up front, and Finish either confirms or undoes the debits. Reserve
    /// succeeds at most once and Finish acts only on its first call.
    /// </summary>
    public sealed class ExactAlchemyPayment
    {
        sealed class Debit { internal IAlchemyStock Stock; internal int Count; }
        /// <summary>
        /// plan holds every debit Plan chose; taken holds only those Reserve actually applied, so
        /// Finish refunds or notifies exactly what left the stocks, even after a partial failure.
        /// </summary>
        readonly List<Debit> plan = new List<Debit>(), taken = new List<Debit>();
        bool finished, reserved;
        /// <summary>
        /// Returns null rather than a partial plan when any cost has a non-positive count or empty
        /// id, or cannot be covered in full. Stocks are used greedily in the order LinkRules.Merge
        /// yields them; for example a cost of 5 stick over stacks of 3 and 4 plans 3 from the first
        /// and 2 from the second.
        /// </summary>
        public static ExactAlchemyPayment Plan(IEnumerable<AlchemyCost> costs)
        {
            ExactAlchemyPayment payment = new ExactAlchemyPayment();
            foreach (AlchemyCost cost in costs)
            {
                if (cost.Count <= 0 || string.IsNullOrEmpty(cost.Id)) return null;
                int remainder = cost.Count;
                foreach (IAlchemyStock stock in LinkRules.Merge(cost.Sources, null, x => x.Identity))
                {
                    if (!stock.Present || stock.Id != cost.Id) continue;
                    int alreadyPlanned = 0;
                    // Debits already planned against the same stack, by this cost or an earlier
                    // one, reduce what it can still give, so a stack listed twice is never planned
                    // beyond its Count.
                    foreach (Debit debit in payment.plan) if (debit.Stock.Identity == stock.Identity) alreadyPlanned += debit.Count;
                    // Clamped at zero because earlier plans may already exceed the stack; e.g.
                    // Count 4 with 3 already planned leaves 1 for this cost.
                    int count = Math.Min(remainder, Math.Max(0, stock.Count - alreadyPlanned));
                    if (count == 0) continue;
                    payment.plan.Add(new Debit { Stock = stock, Count = count });
                    remainder -= count;
                    if (remainder == 0) break;
                }
                if (remainder != 0) return null;
            }
            return payment;
        }
        /// <summary>
        /// Rechecks every stock against the total planned for it, because inventories can change
        /// between Plan and Reserve, and returns false without touching anything if one no longer
        /// suffices. Example: two debits of 2 on one stack need a Count of at least 4.
        /// </summary>
        public bool Reserve()
        {
            if (finished || reserved) return false;
            foreach (Debit debit in plan)
            {
                int aggregate = 0;
                foreach (Debit other in plan) if (debit.Stock.Identity == other.Stock.Identity) aggregate += other.Count;
                if (!debit.Stock.Present || debit.Stock.Count < aggregate) return false;
            }
            try
            {
                // Each debit is recorded only after it succeeds, so if one throws, Finish(false)
                // refunds just the earlier ones before the exception is rethrown.
                foreach (Debit debit in plan) { debit.Stock.Debit(debit.Count); taken.Add(debit); }
                reserved = true; return true;
            }
            catch { Finish(false); throw; }
        }
        /// <summary>
        /// Later calls do nothing. With actuallyStarted false the applied debits are refunded in
        /// reverse order. Otherwise each owner is notified of its removal: every notification is
        /// attempted, and the first exception is rethrown afterwards.
        /// </summary>
        public void Finish(bool actuallyStarted)
        {
            if (finished) return;
            finished = true;
            if (!actuallyStarted)
            {
                for (int i = taken.Count - 1; i >= 0; i--) taken[i].Stock.Refund(taken[i].Count);
                return;
            }
            Exception failure = null;
            foreach (Debit debit in taken)
            {
                try { debit.Stock.Notify(debit.Count); }
                catch (Exception exception) { if (failure == null) failure = exception; }
            }
            if (failure != null) throw failure;
        }
    }

    static class AlchemySlice
    {
        /// <summary>
        /// LabId is the only lab definition these patches act on, and MixId is the only mix whose
        /// start is taken over.
        /// </summary>
        internal const string LabId = "alchemy_mix", MixId = "mix:seed_oil:stick";
        /// <summary>
        /// Window whose ingredient picker is being built; AlchemyPickerScopePatch sets and restores
        /// it around OnIngredientPressed, and AlchemyPickerDataPatch reads it.
        /// </summary>
        internal static UIAlchemyWindow PickerOwner;
        /// <summary>
        /// Stops Start from being entered again while a start is in progress; cleared in its
        /// finally block.
        /// </summary>
        static bool starting;
        static readonly FieldInfo DataField = AccessTools.Field(typeof(UIAlchemyWindow), "data"),
                                  FillSize = AccessTools.Field(typeof(Item), "inventoryFillSize");
        /// <summary>
        /// Throwing here fails the type initializer, so every later use of AlchemySlice throws
        /// instead of running without the reflected fields.
        /// </summary>
        static AlchemySlice()
        {
            if (DataField == null || FillSize == null) throw new InvalidOperationException("Alchemy inventory/window fields changed; refusing to reserve materials.");
        }
        /// <summary>
        /// Reads the window's private data field; returns null when the window is null, when the
        /// field holds another type, or when it has no object.
        /// </summary>
        internal static WgoData Lab(UIAlchemyWindow window)
        {
            return window == null ? null : DataField.GetValue(window) is UIAlchemyWindowData data ? data.Wgo?.Data : null;
        }
        /// <summary>
        /// True only while shared crafting is on and the window belongs to an alchemy_mix lab whose
        /// current worker is the player.
        /// </summary>
        internal static bool Enabled(UIAlchemyWindow window)
        {
            WgoData lab = Lab(window);
            return Plugin.Instance != null && Plugin.Instance.SharedCrafting.Value && lab != null && lab.id == LabId && lab.Worker == MainGame.PlayerController;
        }
        /// <summary>
        /// Narrows Enabled to windows with MixId chosen and no boost element; only then are linked
        /// storages used for counts and for starting.
        /// </summary>
        internal static bool Selected(UIAlchemyWindow window)
        {
            return Enabled(window) && Traverse.Create(window).Field("mixCraftId").GetValue<string>() == MixId
                && Traverse.Create(window).Field("boostCraftElement").GetValue<CraftElement>() == null;
        }
        internal static bool Ingredient(string id) { return id == "seed_oil" || id == "stick"; }
        /// <summary>
        /// Player worker inventories first, then live storages, combined by LinkRules.Merge keyed
        /// on each inventory's Data.
        /// </summary>
        internal static MultiInventory Ingredients()
        {
            List<Inventory> external = new List<Inventory>();
            foreach (WgoData wgo in StorageIndex.GetLiveStorages(true)) external.Add(wgo.Inventory);
            return new MultiInventory { inventoryList = LinkRules.Merge(MainGame.PlayerController.WorkerMultiInventory.inventoryList, external, x => x.Data) };
        }
        /// <summary>
        /// Target of the AlchemyAvailabilityPatch transpiler: receives the PlayerController that
        /// was already on the stack plus the window, and falls back to the player's own inventories
        /// unless the mix is selected.
        /// </summary>
        internal static MultiInventory DisplaySources(PlayerController player, UIAlchemyWindow window)
        { return Selected(window) ? Ingredients() : player.WorkerMultiInventory; }
        /// <summary>
        /// Redraws the current mix through the private RedrawAlchemyTabLite, which
        /// AlchemyAvailabilityPatch also hooks so counts are updated afterwards.
        /// </summary>
        internal static void Refresh(UIAlchemyWindow window)
        { AccessTools.Method(typeof(UIAlchemyWindow), "RedrawAlchemyTabLite").Invoke(window, new object[] { GameBalance.GetAlchemyMixDef(Traverse.Create(window).Field("mixCraftId").GetValue<string>()) }); }
        /// <summary>
        /// Prefix body for OnStartMix. Returning true lets the game's own start run, which happens
        /// only when MixId is not selected; every handled path returns false, including a nested
        /// call made while starting is set.
        /// </summary>
        internal static bool Start(UIAlchemyWindow window)
        {
            if (!Selected(window)) return true;
            if (starting) return false;
            starting = true;
            ExactAlchemyPayment payment = null;
            CraftElementMix element = null;
            WgoData lab = Lab(window);
            CraftComponent component = lab.CraftComponent;
            bool started = false;
            try
            {
                AlchemyMixDef def = GameBalance.GetAlchemyMixDef(MixId);
                int count = Traverse.Create(window).Field("craftCount").GetValue<int>();
                // Any recipe, count or queue state outside what this path handles (count 1 to 999,
                // formula powder_dreams, lab listed in craftsIn, empty queue) aborts before
                // anything is reserved.
                if (def == null || def.Formula == null || def.Formula.id != "powder_dreams" || def.AlchemyWorkBenchCraft == null || count < 1 || count > 999 || !def.craftsIn.Contains(LabId) || component.CraftElementsQueue.Count != 0) return false;
                // Requires exactly the inputs stick and seed_oil and no other consumed, added or
                // durability items, because the payment below covers only those plus flasks.
                if (def.ingredients.Length != 2 || !Array.Exists(def.ingredients, x => x == "stick") || !Array.Exists(def.ingredients, x => x == "seed_oil") || def.needItems.Count != 0 || def.needItemsFromWgo.Count != 0 || def.addItemsToWgoOnStart.HasOutputItems || def.isAuto || def.hasDurabilityUseItem) return false;
                foreach (string input in def.ingredients)
                {
                    Item material = new Item(input, 1); SurveyDef survey = GameBalance.GetSurveyDefForItemOrNull(input);
                    // An input is rejected unless it is usable in alchemy and either its survey is
                    // completed or, when it has no survey, it has no runes.
                    if (!material.Definition.canBeUsedInAlchemy || (survey == null && material.Definition.GetRunesAsVector3Int() != Vector3Int.zero) || (survey != null && !MainGame.Instance.GameSave.knowledgeSystem.IsSurveyCompleted(survey))) return false;
                }
                element = new CraftElementMix(def, new CraftParamsData(MixId, lab, CraftParamsData.CraftParamsType.Default));
                element.Count = count;
                element.DoBeforeStartCalculations(lab);
                // The start status is checked before any items leave storage, so a refused start
                // costs nothing.
                if (component.GetStartCraftStatus(element, null) != CraftStatus.OK) return false;
                // Ingredients come from the linked sources and flasks only from the lab's
                // craftable inventory; both lists hold one stock per matching stack, including
                // stacks inside bags.
                List<IAlchemyStock> ingredientStock = Stock(Ingredients()), flaskStock = Stock(lab.GetCraftableMultiInventory(true));
                // One stick, one seed_oil and one alchemy_flask per crafted unit; e.g. count 3
                // needs 3 of each.
                payment = ExactAlchemyPayment.Plan(new AlchemyCost[] { new AlchemyCost("stick", count, ingredientStock), new AlchemyCost("seed_oil", count, ingredientStock), new AlchemyCost("alchemy_flask", count, flaskStock) });
                // Items are debited before TryStartCraft; the finally block decides whether that
                // debit stands.
                if (payment == null || !payment.Reserve()) return false;
                component.TryStartCraft(element);
                // Success is judged from the component's current element, not from the
                // TryStartCraft call itself.
                started = ActuallyStarted(component);
                return false;
            }
            catch (Exception exception) { Plugin.Instance.Report(exception); return false; }
            finally
            {
                // Rechecked whenever a payment exists, so a craft that began before an exception
                // still counts as started and its items are not refunded.
                started = started || (payment != null && ActuallyStarted(component));
                // A queued but unstarted element is removed so it cannot run later without its
                // items.
                try { if (!started && element != null && component.CraftElementsQueue.Contains(element)) component.RemoveFromQueue(element, false); }
                finally
                {
                    // Finish(true) confirms the removal to the inventories and Finish(false)
                    // refunds the reservation. Errors are reported rather than thrown, and
                    // starting is reset even if removing the element from the queue failed.
                    try { if (payment != null) payment.Finish(started); } catch (Exception exception) { Plugin.Instance.Report(exception); }
                    starting = false;
                }
                // On success the worker is released and the window closed; otherwise the window is
                // redrawn to show the restored counts.
                if (started) { lab.ClearWorker(); window.Close(); } else Refresh(window);
            }
        }
        /// <summary>
        /// Started means the lab's current element is this mix and reports IsStarted.
        /// </summary>
        static bool ActuallyStarted(CraftComponent component)
        { return component.CurrentCraftElement != null && component.CurrentCraftElement.CraftId == MixId && component.CurrentCraftElement.IsStarted; }
        /// <summary>
        /// Builds one StackStock per stick, seed_oil or alchemy_flask stack in each inventory,
        /// descending into bags.
        /// </summary>
        static List<IAlchemyStock> Stock(MultiInventory sources)
        {
            List<IAlchemyStock> result = new List<IAlchemyStock>();
            foreach (Inventory inventory in LinkRules.Merge(sources.inventoryList, null, x => x.Data)) AddStock(inventory, inventory.Data, new List<Item>(), result);
            return result;
        }
        /// <summary>
        /// path is a fresh list at each level, holding the chain from the inventory's own item down
        /// to container, so sibling bags never share it; a bag whose id matches is both added and
        /// searched.
        /// </summary>
        static void AddStock(Inventory inventory, Item container, List<Item> parents, List<IAlchemyStock> result)
        {
            List<Item> path = new List<Item>(parents); path.Add(container);
            foreach (Item stored in container.Inventory)
            {
                if (Ingredient(stored.id) || stored.id == "alchemy_flask") result.Add(new StackStock(inventory, container, stored, path));
                if (stored.IsBag) AddStock(inventory, stored, path, result);
            }
        }
        /// <summary>
        /// Stock backed by one Item in one container. Identity is the Item reference, and the index
        /// is captured at construction so Refund can put a removed stack back in its place.
        /// </summary>
        sealed class StackStock : IAlchemyStock
        {
            readonly Inventory owner; readonly Item container, item; readonly List<Item> path; readonly int index;
            internal StackStock(Inventory owner, Item container, Item item, List<Item> path) { this.owner = owner; this.container = container; this.item = item; this.path = path; index = container.Inventory.IndexOf(item); }
            public object Identity { get { return item; } }
            public string Id { get { return item.id; } }
            public int Count { get { return item.Count; } }
            /// <summary>
            /// Walks the recorded path so that a stack whose bag left its parent counts as gone,
            /// then checks the item itself.
            /// </summary>
            public bool Present { get { for (int i = 1; i < path.Count; i++) if (!path[i - 1].Inventory.Contains(path[i])) return false; return container.Inventory.Contains(item); } }
            /// <summary>
            /// Sets the private inventoryFillSize of every item on the path to -1 after each count
            /// change.
            /// </summary>
            void Invalidate() { foreach (Item parent in path) FillSize.SetValue(parent, -1); }
            /// <summary>
            /// A stack debited to exactly zero is removed from its container.
            /// </summary>
            public void Debit(int count) { item.Count -= count; if (item.Count == 0) container.Inventory.Remove(item); Invalidate(); }
            /// <summary>
            /// Reinserts the stack at its original index, clamped to the current size, when the
            /// debit had removed it; e.g. index 5 in a container now holding 3 items inserts at 3.
            /// </summary>
            public void Refund(int count) { item.Count += count; if (!container.Inventory.Contains(item)) container.Inventory.Insert(Math.Min(index, container.Inventory.Count), item); Invalidate(); }
            /// <summary>
            /// Reports a copy holding only the taken amount, leaving the real stack's count
            /// untouched.
            /// </summary>
            public void Notify(int count) { Item copy = Item.Copy(item); copy.Count = count; owner.NotifyItemsRemoved(new List<Item> { copy }); }
        }
    }

    /// <summary>
    /// Sends every OnStartMix call through Start; its bool decides whether the original runs.
    /// </summary>
    [HarmonyPatch(typeof(UIAlchemyWindow), "OnStartMix")]
    static class AlchemyStartPatch { static bool Prefix(UIAlchemyWindow __instance) { return AlchemySlice.Start(__instance); } }
    [HarmonyPatch(typeof(UIAlchemyWindow), "RedrawAlchemyTabLite")]
    static class AlchemyAvailabilityPatch
    {
        /// <summary>
        /// After a redraw, counts are refreshed whenever the lab qualifies, which also runs
        /// AlchemyCountsPatch.
        /// </summary>
        static void Postfix(UIAlchemyWindow __instance)
        { if (AlchemySlice.Enabled(__instance)) AccessTools.Method(typeof(UIAlchemyWindow), "UpdateCountInWindow").Invoke(__instance, null); }
        /// <summary>
        /// Replaces the single WorkerMultiInventory getter call with ldarg_0 plus DisplaySources.
        /// The PlayerController is already on the stack, the window is pushed as the second
        /// argument, and the result is a MultiInventory as before.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replacements = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(AccessTools.PropertyGetter(typeof(PlayerController), "WorkerMultiInventory")))
                {
                    // Labels move to the inserted load, so branches aimed at the original call now
                    // run the load and the call together.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0); load.labels.AddRange(instruction.labels); instruction.labels.Clear();
                    yield return load;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AlchemySlice), "DisplaySources"));
                    replacements++;
                }
                else yield return instruction;
            }
            // Runs once all instructions have been enumerated; any other number of matches throws,
            // so the patch fails instead of altering an unexpected method.
            if (replacements != 1) throw new InvalidOperationException("Alchemy availability hook changed; refusing to patch.");
        }
    }
    [HarmonyPatch(typeof(UIAlchemyWindow), "UpdateCountInWindow")]
    static class AlchemyCountsPatch
    {
        /// <summary>
        /// Before the game's count update, overrides HasItemCount only on stick and seed_oil rows,
        /// using linked totals when the mix is selected and the player's own inventories otherwise.
        /// </summary>
        static void Prefix(UIAlchemyWindow __instance, List<UIAlchemyIngredient> ___ingredients)
        {
            if (!AlchemySlice.Enabled(__instance)) return;
            MultiInventory resources = AlchemySlice.Selected(__instance) ? AlchemySlice.Ingredients() : MainGame.PlayerController.WorkerMultiInventory;
            foreach (UIAlchemyIngredient row in ___ingredients)
                if (row.cell.DisplayingItem != null && AlchemySlice.Ingredient(row.cell.DisplayingItem.id)) row.cell.HasItemCount = resources.GetTotalCount(row.cell.DisplayingItem.id);
        }
    }
    [HarmonyPatch(typeof(UIAlchemyWindow), "OnIngredientPressed")]
    static class AlchemyPickerScopePatch
    {
        /// <summary>
        /// Saves the previous owner in __state and sets PickerOwner for the length of the call: the
        /// window when it is enabled with no boost element, otherwise null.
        /// </summary>
        static void Prefix(UIAlchemyWindow __instance, out UIAlchemyWindow __state)
        { __state = AlchemySlice.PickerOwner; AlchemySlice.PickerOwner = AlchemySlice.Enabled(__instance) && Traverse.Create(__instance).Field("boostCraftElement").GetValue<CraftElement>() == null ? __instance : null; }
        /// <summary>
        /// Restores the previous owner whether or not the original threw, and passes the exception
        /// on unchanged, so nested or failing calls leave no stale owner.
        /// </summary>
        static Exception Finalizer(Exception __exception, UIAlchemyWindow __state) { AlchemySlice.PickerOwner = __state; return __exception; }
    }
    [HarmonyPatch(typeof(UIMultiInventoryWindowData), MethodType.Constructor, new Type[] { typeof(PlayerData), typeof(Action<UIItemCell>), typeof(Func<Item, bool>), typeof(bool), typeof(string), typeof(Func<Item, string>) })]
    static class AlchemyPickerDataPatch
    {
        // While a picker owner is set, adds widgets for each linked inventory not already in the
        // picker, limited to stick and seed_oil items that also pass the caller's availability
        // filter. It then points the picker's inventory list at the full linked set. Clicks go to
        // the original callback before the click sound plays.
        static void Postfix(UIMultiInventoryWindowData __instance, Action<UIItemCell> onCellClicked, Func<Item, bool> itemsAvailableCondition)
        {
            if (AlchemySlice.PickerOwner == null) return;
            List<Inventory> native = __instance.MultiInventory.inventoryList;
            MultiInventory linked = AlchemySlice.Ingredients();
            foreach (Inventory inventory in LinkRules.AdditionalOnly(native, null, linked.inventoryList, x => x.Data))
            {
                Action<UIItemCell> hover = delegate(UIItemCell hovered) { LazyAudio.PlayAndForget("gui_hover_light"); };
                List<InventoryWidgetDataBase> data = InventoryWidgetDataHelper.GetWidgetsDataForInventory(inventory, hover, null, delegate(UIItemCell cell) { if (onCellClicked != null) onCellClicked(cell); LazyAudio.PlayAndForget("gui_click"); }, null, null, delegate(Item item) { return item != null && AlchemySlice.Ingredient(item.id) && (itemsAvailableCondition == null || itemsAvailableCondition(item)); });
                __instance.MultiInventoryWidgetData.AddRange(data);
            }
            __instance.MultiInventory.inventoryList = linked.inventoryList;
        }
    }
}
