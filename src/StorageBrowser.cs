/*
 * Lets storage containers anywhere in the loaded world take part in crafting, and supports a
 * chest-window storage browser. StorageIndex scans the world save for eligible storage objects,
 * sorts them, and merges aliases that share backing inventory data. It caches the result for one
 * second of real time, and world-zone change notifications end that window early. Harmony patches
 * append the indexed inventories to crafting and building inventory lists, and forward chest
 * open/hide and window input to Plugin. LinkRules and StorageBrowser hold the merge, paging,
 * grouping and filtering rules, with collapsed locations kept per session in StorageGroupState.
 * NativePanelLease measures the chest window's panel container, rescales and moves it beside a
 * sidebar or reopen control, and restores its original placement on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LinkedStorage
{
    /// <summary>
    /// Process-wide cache shared by every patch. It is rebuilt when the world object changes, when
    /// the one-second deadline passes, or when a caller forces it.
    /// </summary>
    internal static class StorageIndex
    {
        /// <summary>
        /// World object the cache was built from. A different world instance forces a rebuild even
        /// before the deadline.
        /// </summary>
        private static WorldData cachedWorld;
        /// <summary>
        /// Real-time deadline for the next rebuild. Zero means stale, because realtimeSinceStartup
        /// is never below zero.
        /// </summary>
        private static float refreshAt;
        /// <summary>
        /// Sorted, alias-merged representatives from the last rebuild. Entries can go stale between
        /// rebuilds, so every read re-checks them.
        /// </summary>
        private static List<WgoData> cached = new List<WgoData>();

        /// <summary>
        /// Clears everything so the next call that finds a world rebuilds from scratch. It is used
        /// when no world is loaded, so the old world's objects are not kept.
        /// </summary>
        internal static void Reset()
        {
            cachedWorld = null;
            cached.Clear();
            refreshAt = 0f;
        }

        /// <summary>
        /// Keeps the list but zeroes the deadline, so the next GetLiveStorages call rebuilds.
        /// </summary>
        internal static void Invalidate()
        {
            refreshAt = 0f;
        }

        /// <summary>
        /// Short-circuit order matters: each null check guards the member access after it. Objects
        /// with an inventorySize of zero or an inactive zone are excluded.
        /// </summary>
        internal static bool Eligible(WgoData wgo)
        {
            return wgo != null
                && !wgo.IsHidden
                && wgo.IsInteractable
                && wgo.Definition != null
                && wgo.Definition.OpenInMultiInventory
                && wgo.Definition.inventorySize != 0
                && wgo.WorldZoneData != null
                && wgo.WorldZoneData.IsActive
                && wgo.Inventory != null
                && wgo.Inventory.Data != null;
        }

        /// <summary>
        /// Returns a new list on every call, so callers may change it without touching the cache.
        /// Passing force skips the timer.
        /// </summary>
        internal static List<WgoData> GetLiveStorages(bool force = false)
        {
            var instance = MainGame.Instance;
            // A missing game instance or save is treated the same as having no world.
            var world = instance == null || instance.GameSave == null ? null : instance.GameSave.worldData;
            if (world == null)
            {
                Reset();
                return new List<WgoData>();
            }

            // Rebuilding scans persistent data and sorts it; never do that for
            // each crafting calculation or chest page. Mutations clear refreshAt.
            if (force || world != cachedWorld || Time.realtimeSinceStartup >= refreshAt)
            {
                // Build every eligible object currently loaded anywhere in the world.
                // This deliberately includes remote/worldwide storage: an index of only
                // the active room would make shared inventory depend on proximity.
                var found = new List<WgoData>();
                // Null scene entries are skipped rather than ending the scan.
                foreach (var scene in world.gameSceneDataList)
                {
                    if (scene == null) continue;
                    foreach (var wgo in scene.wgoDataList)
                        if (Eligible(wgo)) found.Add(wgo);
                }

                // Stable deterministic order makes partitioned page counts, focus
                // selection, and shared-crafting order predictable as IDs change.
                found.Sort((x, y) => {
                    // Sort key: zone id first, then object id, then UniqueId as a string, all
                    // compared ordinally. For example, two objects with the same zone and id are
                    // ordered only by their UniqueId text.
                    var order = string.CompareOrdinal(x.WorldZoneData.id, y.WorldZoneData.id);
                    if (order != 0) return order;
                    order = string.CompareOrdinal(x.id, y.id);
                    return order == 0 ? string.CompareOrdinal(x.UniqueId.ToString(), y.UniqueId.ToString()) : order;
                });

                // Aliases share the same Inventory and therefore the same items.
                // Count the first representative once; keep distinct area/item copies.
                cached = LinkRules.Merge(null, found, x => x.Inventory.Data);
                // Records which world this cache belongs to, so a later call with the same world
                // can reuse it until the deadline.
                cachedWorld = world;
                // The deadline uses unscaled real time, so it also runs out while game time is
                // paused or slowed.
                refreshAt = Time.realtimeSinceStartup + 1f;
            }

            // WgoData instances live across scene transitions. Re-validate each
            // cached representative so picking up/destroying an object cannot
            // leave a dangling shared inventory reference in the cache.
            var result = new List<WgoData>();
            // An object is kept only if the world still maps its UniqueId to this same instance
            // and it still passes Eligible. A replaced or removed object therefore drops out
            // without a rebuild.
            foreach (var wgo in cached)
                if (world.GetWgoData(wgo.UniqueId) == wgo && Eligible(wgo)) result.Add(wgo);
            return result;
        }
    }

    /// <summary>
    /// Patches the methods that TargetMethods returns, rather than a single attribute target.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftInventoryPatch
    {
        /// <summary>
        /// DeclaredMethod only finds a method declared on that exact type taking one bool, so each
        /// override is patched on its own.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            // The override is the exact crafting path for ordinary storage and
            // conveyor-based machines. Patching both concrete overrides is more
            // explicit than relying on a base-method patch to run for each.
            yield return AccessTools.DeclaredMethod(typeof(WgoData), nameof(WgoData.GetCraftableMultiInventory), new[] { typeof(bool) });
            yield return AccessTools.DeclaredMethod(typeof(ConveyorWgoData), nameof(ConveyorWgoData.GetCraftableMultiInventory), new[] { typeof(bool) });
        }

        /// <summary>
        /// Runs after the native method. It keeps the native inventories first and then appends
        /// indexed storage whose backing Data is not already present. When the setting is off or
        /// the result is null, nothing changes. An exception inside Merge happens before the
        /// assignment, so inventoryList is left as the native code built it.
        /// </summary>
        private static void Postfix(ref MultiInventory __result)
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !plugin.SharedCrafting.Value || __result == null) return;
            try
            {
                var shared = new List<Inventory>();
                foreach (var wgo in StorageIndex.GetLiveStorages())
                    shared.Add(wgo.Inventory);
                // Merge dedupes by the Data object, so an indexed chest that the native list
                // already holds is not added again.
                __result.inventoryList = LinkRules.Merge(__result.inventoryList, shared, inventory => inventory.Data);
            }
            catch (Exception ex) { plugin.Report(ex); }
        }
    }

    /// <summary>
    /// Brackets the native Open: WindowOpening runs before its body, and WindowOpened runs after
    /// with the window and its open data.
    /// </summary>
    [HarmonyPatch(typeof(UIBaseChestWindow), nameof(UIBaseChestWindow.Open), new[] { typeof(UIBaseChestWindowData) })]
    internal static class ChestOpenPatch
    {
        private static void Prefix()
        {
            if (Plugin.Instance != null) Plugin.Instance.WindowOpening();
        }

        // Errors in the opened handler are reported and not rethrown, so they do not propagate out
        // of Open.
        private static void Postfix(UIBaseChestWindow __instance, UIBaseChestWindowData data)
        {
            try { if (Plugin.Instance != null) Plugin.Instance.WindowOpened(__instance, data); }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Report(ex); }
        }
    }

    /// <summary>
    /// The prefix runs before the native Hide body, while the window instance is still passed in.
    /// </summary>
    [HarmonyPatch(typeof(UIBaseChestWindow), nameof(UIBaseChestWindow.Hide))]
    internal static class ChestHidePatch
    {
        private static void Prefix(UIBaseChestWindow __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.WindowHidden(__instance);
        }
    }

    // Item movement should reach the storage index immediately.
    [HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.NotifyWgoDataChanged))]
    internal static class StorageChangedPatch
    {
        /// <summary>
        /// Any zone-level object change zeroes the cache deadline, so the next read rebuilds with
        /// current items.
        /// </summary>
        private static void Postfix()
        {
            StorageIndex.Invalidate();
        }
    }

    /// <summary>
    /// The triple-underscore parameters are Harmony's injection of the controller's private fields
    /// of those names.
    /// </summary>
    [HarmonyPatch(typeof(LazyWindowInputController), "Update")]
    internal static class StorageTypingPatch
    {
        /// <summary>
        /// Returning false skips the native Update. That happens when the plugin handles controller
        /// input itself, or when it asks for storage keys to be suppressed. With no plugin, the
        /// native Update always runs.
        /// </summary>
        private static bool Prefix(GamepadNavigationController ___gamepadNavigationController, bool ___isActive)
        {
            if (Plugin.Instance != null && Plugin.Instance.HandleControllerInput(___gamepadNavigationController, ___isActive))
                return false;
            return Plugin.Instance == null || !Plugin.Instance.SuppressStorageKeys(___gamepadNavigationController);
        }
    }

    /// <summary>Pure link and paging rules shared by Harmony and the direct tests.</summary>
    public static class LinkRules
    {
        /// <summary>
        /// Compares by object identity, so aliases are detected even if the stored types override
        /// Equals.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            // RuntimeHelpers.GetHashCode is the true identity hash, independent of
            // any GetHashCode override on the stored objects.
            public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }

        /// <summary>
        /// Keeps order, with original items before additional items, and keeps only the first item
        /// for each backing object. Null sources, null items and items with a null backing store
        /// are dropped. Example: original [A(dataX)] and additional [B(dataX), C(dataY)] give [A,
        /// C].
        /// </summary>
        public static List<T> Merge<T>(IEnumerable<T> original, IEnumerable<T> additional,
            Func<T, object> backingStore) where T : class
        {
            var result = new List<T>();
            var seen = new HashSet<object>(ReferenceComparer.Instance);
            foreach (var source in new[] { original, additional })
            {
                if (source == null) continue;
                foreach (var inventory in source)
                {
                    // A wrapper may legitimately differ from its backing data.
                    // Aliases are identified by the data object itself; entries
                    // without backing data are skipped.
                    if (inventory == null) continue;
                    var backing = backingStore(inventory);
                    // HashSet.Add returns false for a backing object already seen, so later
                    // aliases are skipped.
                    if (backing != null && seen.Add(backing)) result.Add(inventory);
                }
            }
            return result;
        }

        /// <summary>
        /// Steps one position with wrap-around. Only the sign of direction counts, and zero is
        /// treated as forward. An out-of-range current jumps to the first index going forward or
        /// the last going back, and a count of zero or less gives -1. Example: count 3, current 0,
        /// direction -1 gives (0-1+3)%3 = 2.
        /// </summary>
        public static int PageIndex(int current, int direction, int count)
        {
            if (count <= 0) return -1;
            if (current < 0 || current >= count) return direction >= 0 ? 0 : count - 1;
            // Adding count first keeps the dividend non-negative, since C# % keeps the sign of a
            // negative dividend.
            return (current + (direction < 0 ? -1 : 1) + count) % count;
        }

        /// <summary>Returns only inventories that the merge adds beyond the baseline.</summary>
        public static List<T> AdditionalOnly<T>(IEnumerable<T> baseline,
            IEnumerable<T> original, IEnumerable<T> shared, Func<T, object> backingStore)
            where T : class
        {
            // Backing objects already in the baseline. Baseline items that are null or have a null
            // backing store add nothing.
            var known = new HashSet<object>(ReferenceComparer.Instance);
            if (baseline != null)
                foreach (var inventory in baseline)
                    if (inventory != null && backingStore(inventory) != null) known.Add(backingStore(inventory));

            var added = new List<T>();
            // Merge already yields unique, non-null backing stores, so known.Add rejects only
            // those the baseline holds. Example: baseline [dataX] and a merge giving [A(dataX),
            // C(dataY)] return [C].
            foreach (var inventory in Merge(original, shared, backingStore))
                if (known.Add(backingStore(inventory))) added.Add(inventory);
            return added;
        }
    }

    /// <summary>
    /// One storage listing row. Label joins Type and Number, so Type "Chest" with Number 3 reads
    /// "Chest #3", and Filter searches that text.
    /// </summary>
    public sealed class StorageEntry
    {
        public string Id, Type, Location;
        public int Occupied, Capacity, Number;
        public string Label { get { return Type + " #" + Number; } }
    }

    /// <summary>
    /// A name with how many entries carry it, used for both types and locations.
    /// </summary>
    public sealed class StorageGroup { public string Name; public int Count; }

    /// <summary>
    /// A header row when Entry is null, with Count holding the location's total entries. Otherwise
    /// it is one entry under Location.
    /// </summary>
    public sealed class DirectoryRow
    {
        public string Location;
        public StorageEntry Entry;
        public int Count;
        public bool Collapsed;
        /// <summary>
        /// True when any entry in this location has the current id, so a collapsed header can still
        /// mark it.
        /// </summary>
        public bool ContainsCurrent;
    }

    /// <summary>Session-local browser organization state.</summary>
    public sealed class StorageGroupState
    {
        /// <summary>
        /// Compared by reference only. Any different object, including null, starts a new session.
        /// </summary>
        private object session;
        /// <summary>
        /// Case-insensitive, matching how DirectoryPages groups locations, so "Cellar" and "cellar"
        /// share one collapse state.
        /// </summary>
        private readonly HashSet<string> collapsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raised on every state change so callers can tell when pages need rebuilding.
        /// </summary>
        public int Revision { get; private set; }

        /// <summary>
        /// The same session reference does nothing. A new one clears all collapse state and bumps
        /// Revision.
        /// </summary>
        public void UseSession(object value)
        {
            if (ReferenceEquals(session, value)) return;
            session = value;
            collapsed.Clear();
            Revision++;
        }

        public bool IsCollapsed(string location) { return collapsed.Contains(location); }

        public void Toggle(string location)
        {
            // Remove returns false when the location was expanded, so the location is added
            // instead, flipping it either way.
            if (!collapsed.Remove(location)) collapsed.Add(location);
            Revision++;
        }

        /// <summary>
        /// An empty sequence returns false, so ToggleAll on an empty set would collapse. The loop
        /// returns at the first expanded group.
        /// </summary>
        public bool AllCollapsed(IEnumerable<StorageGroup> groups)
        {
            bool any = false;
            foreach (var group in groups) { any = true; if (!IsCollapsed(group.Name)) return false; }
            return any;
        }

        public void ToggleAll(IEnumerable<StorageGroup> groups)
        {
            // Materialize first: the caller's group enumerator captures collapsed.
            var all = new List<StorageGroup>(groups); bool collapse = !AllCollapsed(all);
            // When every group is already collapsed, all are expanded; otherwise all are
            // collapsed.
            foreach (var group in all) { if (collapse) collapsed.Add(group.Name); else collapsed.Remove(group.Name); }
            // Revision changes only when there was a group to affect.
            if (all.Count > 0) Revision++;
        }
    }

    public static class StorageBrowser
    {
        /// <summary>
        /// Pages with no collapse state, so every location is expanded.
        /// </summary>
        public static List<List<DirectoryRow>> DirectoryPages(IEnumerable<StorageEntry> entries, int maxRows)
        {
            return DirectoryPages(entries, maxRows, null, null);
        }

        /// <summary>
        /// Sorts entries, groups them by location, and splits the rows into pages of at most
        /// maxRows. Each location starts with a header, and a location that runs onto a new page
        /// repeats its header there. Example with maxRows 3, A holding a1..a3 and B holding b1:
        /// pages are [A,a1,a2], [A,a3], [B,b1].
        /// </summary>
        public static List<List<DirectoryRow>> DirectoryPages(IEnumerable<StorageEntry> entries,
            int maxRows, StorageGroupState state, string currentId)
        {
            // A header plus at least one entry must fit on a page, otherwise a group could never
            // place its first entry.
            if (maxRows < 2) throw new ArgumentOutOfRangeException("maxRows");
            // Works on a copy, so the caller's sequence is never reordered.
            var sorted = new List<StorageEntry>(entries);
            sorted.Sort((a, b) => {
                int c = StringComparer.OrdinalIgnoreCase.Compare(a.Location, b.Location);
                if (c == 0) c = StringComparer.OrdinalIgnoreCase.Compare(a.Type, b.Type);
                if (c == 0) c = a.Number.CompareTo(b.Number);
                if (c == 0) c = StringComparer.Ordinal.Compare(a.Id, b.Id);
                return c;
            });

            var pages = new List<List<DirectoryRow>>();
            // The first page is created up front, so empty input returns one empty page rather
            // than none.
            var page = new List<DirectoryRow>(); pages.Add(page);
            for (int i = 0; i < sorted.Count; )
            {
                string location = sorted[i].Location;
                int j = i; bool containsCurrent = false;
                // Uses the same case-insensitive equality as the sort, so case variants are
                // adjacent and form one group under the first entry's spelling.
                while (j < sorted.Count && string.Equals(sorted[j].Location, location, StringComparison.OrdinalIgnoreCase))
                    { if (sorted[j].Id == currentId) containsCurrent = true; j++; }
                bool collapsed = state != null && state.IsCollapsed(location);
                // Starts a new page when the header plus its first entry would not fit. A
                // collapsed group only needs room for its header.
                if (page.Count + (collapsed ? 1 : 2) > maxRows) { page = new List<DirectoryRow>(); pages.Add(page); }
                page.Add(new DirectoryRow { Location = location, Count = j - i, Collapsed = collapsed, ContainsCurrent = containsCurrent });
                if (!collapsed) for (int k = i; k < j; k++)
                {
                    // On overflow the new page opens with a repeated header carrying Count and
                    // ContainsCurrent. Collapsed is left false, because only expanded groups reach
                    // this loop.
                    if (page.Count == maxRows) { page = new List<DirectoryRow>(); pages.Add(page);
                        page.Add(new DirectoryRow { Location = location, Count = j - i, ContainsCurrent = containsCurrent }); }
                    page.Add(new DirectoryRow { Location = location, Entry = sorted[k] });
                }
                i = j;
            }
            return pages;
        }

        /// <summary>
        /// Picks the page holding a header for the location, including repeated headers, that is
        /// closest to preferred. Ties go to the lower page because the comparison is strict.
        /// Example: headers on pages 1 and 4 with preferred 3 gives 4. With no match it returns
        /// preferred clamped to the range, or 0 when there are no pages.
        /// </summary>
        public static int PageForLocation(List<List<DirectoryRow>> pages, string location, int preferred)
        {
            int best = Math.Max(0, Math.Min(preferred, pages.Count - 1));
            int bestDistance = int.MaxValue;
            for (int i = 0; i < pages.Count; i++)
                if (pages[i].Exists(row => row.Entry == null && string.Equals(row.Location, location, StringComparison.OrdinalIgnoreCase))
                    && Math.Abs(i - preferred) < bestDistance)
                { best = i; bestDistance = Math.Abs(i - preferred); }
            return best;
        }

        /// <summary>
        /// Counts entries per Type in a case-insensitively sorted dictionary, so the groups come
        /// back in alphabetical order.
        /// </summary>
        public static List<StorageGroup> Groups(IEnumerable<StorageEntry> entries)
        {
            var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries) { int c; counts.TryGetValue(entry.Type, out c); counts[entry.Type] = c + 1; }
            var result = new List<StorageGroup>();
            foreach (var kv in counts) result.Add(new StorageGroup { Name = kv.Key, Count = kv.Value });
            return result;
        }

        /// <summary>
        /// Same counting as Groups, keyed on Location instead of Type.
        /// </summary>
        public static List<StorageGroup> Locations(IEnumerable<StorageEntry> entries)
        {
            var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries) { int c; counts.TryGetValue(entry.Location, out c); counts[entry.Location] = c + 1; }
            var result = new List<StorageGroup>();
            foreach (var kv in counts) result.Add(new StorageGroup { Name = kv.Key, Count = kv.Value });
            return result;
        }

        /// <summary>
        /// Null or empty type and location mean no restriction. hideEmpty drops entries whose
        /// Occupied is zero. The trimmed search text must appear in the Label or the Location,
        /// ignoring case, so " #2 " matches "Chest #2" and also "Chest #21".
        /// </summary>
        public static List<StorageEntry> Filter(IEnumerable<StorageEntry> entries, string type, string search, bool hideEmpty, string location = "")
        {
            var result = new List<StorageEntry>();
            string needle = (search ?? "").Trim();
            foreach (var entry in entries)
            {
                if ((string.IsNullOrEmpty(type) || string.Equals(entry.Type, type, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrEmpty(location) || string.Equals(entry.Location, location, StringComparison.OrdinalIgnoreCase))
                    && (!hideEmpty || entry.Occupied != 0)
                    && (needle.Length == 0 || entry.Label.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                        || entry.Location.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0))
                    result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Cycles to the neighbouring entry in list order. An unknown currentId gives index -1,
        /// which PageIndex turns into the first entry going forward or the last going back.
        /// </summary>
        public static string NextId(List<StorageEntry> entries, string currentId, int direction)
        {
            if (entries.Count == 0) return null;
            int current = entries.FindIndex(x => x.Id == currentId);
            return entries[LinkRules.PageIndex(current, direction, entries.Count)].Id;
        }
    }

    /// <summary>
    /// The list is taken by ref so Prepare can extend or replace the inventories handed to the
    /// native method.
    /// </summary>
    [HarmonyPatch(typeof(BuildManager), "OpenBuildingWindow")]
    internal static class BuildingInventoryPatch
    {
        private static void Prefix(Wgo builder, ref List<Inventory> additionalInventories)
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !plugin.SharedCrafting.Value) return;
            try { BuildingStorage.Prepare(builder, ref additionalInventories); }
            catch (Exception ex) { plugin.Report(ex); }
        }
    }


    /// <summary>
    /// Holds the chest window's panel container while it is rearranged, checking on construction
    /// that the hierarchy and geometry match what the layout math assumes. Construction throws
    /// InvalidOperationException on any mismatch. Dispose puts the original position and scale
    /// back.
    /// </summary>
    internal sealed class NativePanelLease : IDisposable
    {
        private readonly RectTransform container;
        private readonly Vector2 originalPosition;
        private readonly Vector3 originalScale;
        /// <summary>
        /// Horizontal span of both native panels, in the container's local coordinates.
        /// </summary>
        private readonly float panelWidth, panelCenter;
        /// <summary>
        /// Captured once, including inactive controls. Measurement later skips those that are not
        /// active.
        /// </summary>
        private readonly Selectable[] nativeControls;
        /// <summary>
        /// Corner buffer reused by LocalBounds, avoiding an allocation per measurement.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        internal readonly TMP_FontAsset Font;
        internal readonly Sprite HeaderSprite;
        internal readonly Sprite FrameSprite;
        /// <summary>
        /// Bounds from the most recent measurement.
        /// </summary>
        internal LayoutBox LastBounds { get; private set; }

        /// <summary>
        /// Reads the window's private widgets and headers by field name through AccessTools
        /// reflection.
        /// </summary>
        internal NativePanelLease(UIBaseChestWindow window)
        {
            var left = (MultiInventoryWidget)AccessTools.Field(typeof(UIBaseChestWindow), "leftMultiInventoryWidget").GetValue(window);
            var right = (MultiInventoryWidget)AccessTools.Field(typeof(UIBaseChestWindow), "rightMultiInventoryWidget").GetValue(window);
            var leftHeader = (TextMeshProUGUI)AccessTools.Field(typeof(UIBaseChestWindow), "headerLeft").GetValue(window);
            var rightHeader = (TextMeshProUGUI)AccessTools.Field(typeof(UIBaseChestWindow), "headerRight").GetValue(window);
            if (left == null || right == null || leftHeader == null || rightHeader == null)
                throw new InvalidOperationException("Native storage widgets could not be located.");

            Transform common = left.transform.parent;
            while (common != null && !right.transform.IsChildOf(common)) common = common.parent;
            // The shared container must be a direct child of the window, otherwise rescaling it
            // would not cover the whole panel set.
            if (common == null || common.parent != window.transform)
                throw new InvalidOperationException("Unsupported inventory container hierarchy.");
            // Branch gives the direct child of the container that holds each widget, so both sides
            // must be different panels.
            Transform leftPanel = Branch(left.transform, common), rightPanel = Branch(right.transform, common);
            if (leftPanel == rightPanel || !leftHeader.transform.IsChildOf(leftPanel) || !rightHeader.transform.IsChildOf(rightPanel))
                throw new InvalidOperationException("Inventory headers are outside their native panels.");
            container = (RectTransform)common;
            // Requires centered anchors and pivot, unit scale and a positive size, because Arrange
            // treats anchoredPosition as the center and multiplies originalScale.
            if (container.anchorMin != new Vector2(.5f, .5f) || container.anchorMax != container.anchorMin
                || container.pivot != container.anchorMin || container.localScale != Vector3.one
                || container.rect.width <= 0f || container.rect.height <= 0f)
                throw new InvalidOperationException("Unsupported inventory container geometry.");
            originalPosition = container.anchoredPosition;
            originalScale = container.localScale;
            var lp = (RectTransform)leftPanel; var rp = (RectTransform)rightPanel;
            if (lp.localScale != Vector3.one || rp.localScale != Vector3.one)
                throw new InvalidOperationException("Unsupported native panel scale.");
            // Valid only at unit scale, which was checked above. Example: left panel at x -200
            // with xMin -150 gives -350; right panel at 200 with xMax 150 gives 350, so width is
            // 700 and center is 0.
            float leftEdge = lp.localPosition.x + lp.rect.xMin, rightEdge = rp.localPosition.x + rp.rect.xMax;
            panelWidth = rightEdge - leftEdge; panelCenter = (rightEdge + leftEdge) * .5f;
            if (panelWidth <= 0f) throw new InvalidOperationException("Native panel bounds have no width.");
            nativeControls = container.GetComponentsInChildren<Selectable>(true);
            Font = leftHeader.font;
            // The sprites are optional and stay null when the named child or Image is absent.
            var background = leftHeader.transform.parent.Find("Background");
            HeaderSprite = background == null ? null : background.GetComponent<Image>()?.sprite;
            FrameSprite = leftPanel.Find("Frame")?.GetComponent<Image>()?.sprite;
        }

        /// <summary>
        /// The caller ensures child lies under common; the constructor established that for both
        /// widgets.
        /// </summary>
        private static Transform Branch(Transform child, Transform common)
        {
            while (child.parent != common) child = child.parent;
            return child;
        }

        /// <summary>
        /// Returns the axis-aligned box, in container-local space, that encloses the rect's four
        /// world corners, so rotation and scale on the rect are taken into account.
        /// </summary>
        private LayoutBox LocalBounds(RectTransform rect)
        {
            rect.GetWorldCorners(corners);
            Vector3 first = container.InverseTransformPoint(corners[0]);
            LayoutBox box = new LayoutBox(first.x, first.y, first.x, first.y);
            for (int i = 1; i < corners.Length; i++) { Vector3 p = container.InverseTransformPoint(corners[i]);
                box = box.Union(new LayoutBox(p.x, p.y, p.x, p.y)); }
            return box;
        }

        /// <summary>
        /// Starts from the panel span across the container's full height, then widens to each
        /// active control's visible area. Any masking ancestor clips that area first, and a control
        /// clipped to nothing adds nothing.
        /// </summary>
        private LayoutBox MeasureNativeBounds()
        {
            LayoutBox observed = new LayoutBox(panelCenter - panelWidth * .5f, container.rect.yMin,
                panelCenter + panelWidth * .5f, container.rect.yMax);
            foreach (Selectable selectable in nativeControls)
            {
                if (selectable == null || !selectable.gameObject.activeInHierarchy) continue;
                // Include the actual visual RectTransform of each control, clipped
                // to any active masking ancestor before measuring.
                LayoutBox visual = LocalBounds((RectTransform)selectable.transform);
                for (Transform t = selectable.transform.parent; t != null && t != container; t = t.parent)
                {
                    RectMask2D clip = t.GetComponent<RectMask2D>();
                    Mask mask = t.GetComponent<Mask>();
                    if (((clip != null && clip.isActiveAndEnabled) || (mask != null && mask.isActiveAndEnabled)))
                    {
                        LayoutBox ancestor = LocalBounds((RectTransform)t);
                        // Intersects the control's box with the mask's box, keeping only the
                        // visible part.
                        visual = new LayoutBox(Math.Max(visual.Left, ancestor.Left), Math.Max(visual.Bottom, ancestor.Bottom),
                            Math.Min(visual.Right, ancestor.Right), Math.Min(visual.Top, ancestor.Top));
                    }
                }
                if (visual.Width > 0f && visual.Height > 0f) observed = observed.Union(visual);
            }
            LastBounds = observed;
            return observed;
        }

        /// <summary>
        /// Places the native panels and the sidebar side by side with an 8-unit gap, then scales
        /// both by one shared factor so the union fits the root. Example: sidebar width 200 and
        /// observed -350..350 give nativeOffset 104 and sidebarOffset 354. The sidebar right edge
        /// lands at -254 and the native left edge at -246.
        /// </summary>
        internal float Arrange(RectTransform root, RectTransform sidebar, int preferredPercent)
        {
            LayoutBox observed = MeasureNativeBounds();
            Rect sidebarRect = sidebar.rect;
            float nativeCenter = (observed.Left + observed.Right) * .5f;
            float nativeOffset = (sidebarRect.width + 8f) * .5f - nativeCenter;
            float sidebarOffset = (observed.Width + 8f) * .5f;
            // The sidebar center is set 3.5 units below the container's original y.
            float sidebarY = originalPosition.y - 3.5f;
            var candidate = observed.Move(nativeOffset, originalPosition.y);
            candidate = candidate.Union(new LayoutBox(-sidebarOffset - sidebarRect.width * .5f,
                sidebarY - sidebarRect.height * .5f, -sidebarOffset + sidebarRect.width * .5f, sidebarY + sidebarRect.height * .5f));
            var fit = CanvasFit.Calculate(root.rect.width, root.rect.height, candidate, preferredPercent);
            // Position and scale are both multiplied by fit.Scale, which keeps the side-by-side
            // layout, and then shifted by fit.X and fit.Y.
            container.localScale = originalScale * fit.Scale;
            container.anchoredPosition = new Vector2(nativeOffset * fit.Scale + fit.X, originalPosition.y * fit.Scale + fit.Y);
            sidebar.localScale = new Vector3(fit.Scale, fit.Scale, 1f);
            sidebar.anchoredPosition = new Vector2(-sidebarOffset * fit.Scale + fit.X, sidebarY * fit.Scale + fit.Y);
            return fit.Scale;
        }

        /// <summary>
        /// Keeps the native panels at their original position and centers the reopen control below
        /// them. Example: original y 0, Bottom -300 and height 40 give reopenY -326, so its top
        /// sits 6 units below the panels.
        /// </summary>
        internal float ArrangeReopen(RectTransform root, RectTransform reopen, int preferredPercent)
        {
            LayoutBox observed = MeasureNativeBounds();
            float reopenY = originalPosition.y + observed.Bottom - reopen.rect.height * .5f - 6f;
            var candidate = observed.Move(originalPosition.x, originalPosition.y);
            candidate = candidate.Union(new LayoutBox(originalPosition.x - reopen.rect.width * .5f,
                reopenY - reopen.rect.height * .5f, originalPosition.x + reopen.rect.width * .5f, reopenY + reopen.rect.height * .5f));
            var fit = CanvasFit.Calculate(root.rect.width, root.rect.height, candidate, preferredPercent);
            container.localScale = originalScale * fit.Scale;
            // Scales the whole original position, so the unscaled layout relation to the reopen
            // control is kept.
            container.anchoredPosition = originalPosition * fit.Scale + new Vector2(fit.X, fit.Y);
            reopen.localScale = new Vector3(fit.Scale, fit.Scale, 1f);
            reopen.anchoredPosition = new Vector2(originalPosition.x * fit.Scale + fit.X, reopenY * fit.Scale + fit.Y);
            return fit.Scale;
        }

        private void Restore()
        {
            // Unity's overloaded null check also treats a destroyed transform as null, so nothing
            // is written after the window is gone.
            if (container == null) return;
            container.anchoredPosition = originalPosition;
            container.localScale = originalScale;
        }
        /// <summary>
        /// Disposing more than once just reapplies the same saved values.
        /// </summary>
        public void Dispose() { Restore(); }
    }
}
