/*
 * Turns a building's needed items into fixed counts and plans an exact payment against every item
 * reachable from a set of linked inventories. Freeze fixes the needs before the native build call.
 * Plan wraps each top-level item and each item inside a bag as a Stock, and ExactAlchemyPayment
 * chooses which stocks to draw from. Stocks then edit their containers directly when debited or
 * refunded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GK2;
using HarmonyLib;
using LazyBearTechnology;

namespace LinkedStorage
{
    internal static class BuildPostStock
    {
        /// <summary>
        /// Private item field that Invalidate writes; Plan refuses to run when this lookup fails,
        /// so no stock ever writes through a null field.
        /// </summary>
        private static readonly FieldInfo FillSize = AccessTools.Field(typeof(Item), "inventoryFillSize");
        internal static List<NeedItemData> Freeze(List<NeedItemData> needs)
        {
            var result = new List<NeedItemData>();
            if (needs != null) foreach (var need in needs)
            {
                // A group need is still a choice between ingredients, so it must already be
                // narrowed to one id; otherwise the build stops with an exception.
                if (need.IsGroup) throw new InvalidOperationException("Build menu must resolve ingredient alternatives before payment.");
                int count = need.GetCount(null);
                if (count < 0) throw new InvalidOperationException("Negative construction cost.");
                // Zero counts are dropped, so an item costing 0 never reaches the payment.
                if (count > 0) result.Add(new NeedItemData(need.Id, count));
            }
            return result;
        }

        internal static ExactAlchemyPayment Plan(MultiInventory inventory, List<NeedItemData> needs)
        {
            if (FillSize == null) throw new InvalidOperationException("Inventory layout changed.");
            var stocks = new List<IAlchemyStock>();
            foreach (var holder in LinkRules.Merge(inventory.inventoryList, null, x => x.Data))
                foreach (var item in holder.Data.Inventory)
                {
                    stocks.Add(new Stock(holder, holder.Data, item, null));
                    // Bag contents are listed one level deep, with the holder's data as root so
                    // Present and Invalidate also cover the outer item.
                    if (item.IsBag) foreach (var nested in item.Inventory) stocks.Add(new Stock(holder, item, nested, holder.Data));
                }
            var costs = new List<AlchemyCost>();
            if (needs != null) foreach (var need in needs)
            {
                int count = need.GetCount(null);
                // Unlike Freeze, bad input here yields null instead of throwing.
                if (need.IsGroup || count < 0) return null;
                if (count > 0) costs.Add(new AlchemyCost(need.Id, count, stocks));
            }
            return ExactAlchemyPayment.Plan(costs);
        }

        private sealed class Stock : IAlchemyStock
        {
            private readonly Inventory owner;
            private readonly Item container, item, root;
            private readonly int index;
            internal Stock(Inventory owner, Item container, Item item, Item root)
            { this.owner = owner; this.container = container; this.item = item; this.root = root; index = container.Inventory.IndexOf(item); }
            public object Identity { get { return item; } }
            public string Id { get { return item.id; } }
            public int Count { get { return item.Count; } }
            /// <summary>
            /// Valid only while the holder still carries the same top-level item and the item is
            /// still in its container; for nested stock, the bag must also still sit inside the
            /// root.
            /// </summary>
            public bool Present { get { return owner.Data == (root ?? container) && container.Inventory.Contains(item) &&
                (root == null || root.Inventory.Contains(container)); } }
            private void Invalidate() { FillSize.SetValue(container, -1); if (root != null) FillSize.SetValue(root, -1); }
            public void Debit(int count) { item.Count -= count; if (item.Count == 0) container.Inventory.Remove(item); Invalidate(); }
            public void Refund(int count) { item.Count += count; if (!container.Inventory.Contains(item)) container.Inventory.Insert(Math.Min(index, container.Inventory.Count), item); Invalidate(); }
            public void Notify(int count) { var copy = Item.Copy(item); copy.Count = count; owner.NotifyItemsRemoved(new List<Item> { copy }); }
        }
    }
}
