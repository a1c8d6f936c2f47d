/*
 * Adds storage paging and a storage browser to the game's chest windows, driven by window hooks
 * and per-frame updates. Initialize binds the settings and, only when the "Browser" feature is
 * enabled, installs the delegates that Update, OnGUI and OnDestroy run. WindowOpened records the
 * active chest and builds the entry list. UpdateBrowser then turns key presses, sidebar callbacks
 * or toolbar clicks into one pending target id, and SwitchTo closes the current window and opens
 * the target. The list appears either in a CodexBrowserView sidebar or, when that layout is off or
 * has failed, in an IMGUI toolbar. Both read and write the same filter and request fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LinkedStorage
{
    /// <summary>
    /// All browser state lives in instance fields. Instance points other code at the live component
    /// and is cleared on destroy only if it still refers to this one.
    /// </summary>
    public sealed class Plugin : MonoBehaviour
    {
        public const string Id = "local.gk2.linkedstorage";
        public const string Version = "0.6.1";
        private ConfigFile Config;
        private ManualLogSource Logger;
        internal static Plugin Instance;
        internal ConfigEntry<bool> SharedCrafting;
        ConfigEntry<bool> storagePages;
        ConfigEntry<KeyCode> previousKey, nextKey;
        ConfigEntry<int> barTop;
        ConfigEntry<bool> codexLayout;
        ConfigEntry<int> scalePercent;
        readonly ControllerFocusMemory controllerFocus = new ControllerFocusMemory();
        /// <summary>
        /// codexFailed is set once when the sidebar throws while being built or updated. After that
        /// the IMGUI toolbar is used for the rest of this component's life. sidebarVisible outlives
        /// individual windows and is passed into each new view.
        /// </summary>
        CodexBrowserView codexView; bool codexFailed, ready, sidebarVisible = true;
        UIBaseChestWindow activeWindow;
        WgoData currentChest;
        /// <summary>
        /// -1 means previous, 1 means next and 0 means none. It is turned into a target id in
        /// UpdateBrowser and reset right after.
        /// </summary>
        int requestedDirection;
        GUIStyle labelStyle, buttonStyle;
        bool reportedError, reportedConstructionSources; string currentStorageId;
        /// <summary>
        /// pageSwitchInProgress is true only inside SwitchTo, so that OpenBrowser keeps the current
        /// filters when the next window opens.
        /// </summary>
        bool hideEmpty, showChooser, showLocations, pageSwitchInProgress, browserDirty, searchHasFocus, jumpToType;
        string requestedStorageId;
        /// <summary>
        /// refreshBrowserAt is a Time.realtimeSinceStartup value. Once it is reached, the entry
        /// list is rebuilt even if nothing marked it dirty.
        /// </summary>
        float refreshBrowserAt; Vector2 chooserScroll, locationScroll; GUIStyle tabStyle, rowStyle, textStyle;
        readonly StorageGroupState storageGroupState = new StorageGroupState();
        List<StorageEntry> browserEntries = new List<StorageEntry>(); List<StorageEntry> visibleEntries = new List<StorageEntry>();
        List<StorageGroup> browserGroups = new List<StorageGroup>(); List<StorageGroup> browserLocations = new List<StorageGroup>();
        /// <summary>
        /// Maps each entry Id, which is the chest's UniqueId as text, to its chest. It is cleared
        /// and refilled on every refresh, so ids from older lists resolve to nothing.
        /// </summary>
        readonly Dictionary<string, WgoData> browserTargets = new Dictionary<string, WgoData>(); string selectedType = "", selectedLocation = "", storageSearch = "";
        GameObject browserBlocker; RectTransform blockerRect;
        /// <summary>
        /// These stay null unless EnableBrowser runs, which makes Update and OnGUI do nothing when
        /// the Browser feature is off.
        /// </summary>
        Action browserUpdate, browserGui, browserDispose;

        /// <summary>
        /// Binds every configuration entry before anything reads one. The browser is enabled only
        /// when the feature set contains "Browser".
        /// </summary>
        internal void Initialize(ConfigFile configuration, ManualLogSource logger, HashSet<string> enabledFeatures)
        {
            Config = configuration; Logger = logger; Instance = this;
            SharedCrafting = Config.Bind("Features", "SharedCrafting", true, "Allow crafting workstations and construction desks to use materials from every eligible storage in the current save.");
            storagePages = Config.Bind("Features", "StoragePages", true, "Show Previous/Next storage controls when opening a storage container.");
            previousKey = Config.Bind("Controls", "PreviousStorage", KeyCode.PageUp);
            nextKey = Config.Bind("Controls", "NextStorage", KeyCode.PageDown);
            barTop = Config.Bind("Controls", "PageBarTop", 18, "Distance from the top of the screen in pixels.");
            codexLayout = Config.Bind("Interface", "CodexLayout", true, "Use the compact storage sidebar beside the native Keeper and Storage panels. False restores the previous toolbar. Restart after changing.");
            scalePercent = ScaleConfiguration.Bind(Config);
            ready = enabledFeatures.Contains("Browser");
            if (ready) EnableBrowser();
        }
        /// <summary>
        /// Logs only the first error in the component's lifetime. Any later errors are dropped
        /// without output.
        /// </summary>
        internal void Report(Exception error) {
            if (reportedError) return; reportedError = true; Logger.LogError("Linked Storage encountered an error. Close the window and check this log: " + error);
        }

        /// <summary>
        /// One-shot as well: only the first count reported is logged.
        /// </summary>
        internal void ReportConstructionSources(int count) {
            if (reportedConstructionSources) return;
            reportedConstructionSources = true;
            Logger.LogInfo("Construction menu: linked " + count + " additional inventory source(s) beyond player/local storage.");
        }

        /// <summary>
        /// Runs before any chest window opens. It detaches the sidebar and forgets the previous
        /// window and chest, so a window that turns out ineligible leaves no stale target behind.
        /// </summary>
        internal void WindowOpening()
        {
            RestoreCodexView();
            activeWindow = null; currentChest = null;
        }
        /// <summary>
        /// Only an eligible chest, with pages enabled, becomes the active window. OpenBrowser runs
        /// before EnsureCodexView, so the new view's first Sync receives fresh entries.
        /// </summary>
        internal void WindowOpened(UIBaseChestWindow window, UIBaseChestWindowData data)
        {
            if (!ready || !storagePages.Value || data == null || !StorageIndex.Eligible(data.Chest)) return;
            activeWindow = window; currentChest = data.Chest; requestedDirection = 0; OpenBrowser(); EnsureCodexView();
        }
        void EnsureCodexView()
        {
            // Does nothing if a view already exists, the layout setting is off, or an earlier
            // attempt failed.
            if (codexView != null || !codexLayout.Value || codexFailed) return;
            // Any exception during construction disposes the partly built view and sets
            // codexFailed, which makes DrawBrowserGUI fall back to the toolbar.
            try {
                // The callbacks only store requests in fields, and UpdateBrowser acts on them on a
                // later frame. The filter callback sets jumpToType only when the type or location
                // changed. Editing just the search text or the empty toggle leaves it false.
                codexView = new CodexBrowserView(activeWindow,
                    id => { requestedStorageId = id; },
                    (type, location, search, empty) => { bool jump = type != selectedType || location != selectedLocation; selectedType = type; selectedLocation = location; storageSearch = search; hideEmpty = empty; browserDirty = true; jumpToType = jump; },
                    direction => { requestedDirection = direction; },
                    SetSidebarVisible,
                    sidebarVisible,
                    storageGroupState,
                    () => ScalePolicy.Normalize(scalePercent.Value),
                    message => Logger.LogInfo(message));
                // Pushes the current filters and entries so the new view starts out matching the
                // state the toolbar used.
                codexView.SetFilters(selectedType, selectedLocation, storageSearch, hideEmpty); codexView.Sync(browserEntries, visibleEntries, currentStorageId);
                codexView.AttachController(controllerFocus);
                // The IMGUI toolbar will not draw while a view exists, so its input shield is
                // hidden.
                if (browserBlocker != null) browserBlocker.SetActive(false);
                Logger.LogInfo("Storage sidebar attached to " + activeWindow.GetType().Name + "; native panels and transfer handlers retained.");
            } catch (Exception error) { RestoreCodexView(); codexFailed = true; Logger.LogWarning("Storage sidebar unavailable; using the existing storage toolbar. " + error); }
        }
        /// <summary>
        /// May be called when no view exists. Otherwise it disposes the view and clears the field,
        /// so EnsureCodexView can build a new one later.
        /// </summary>
        void RestoreCodexView()
        {
            if (codexView == null) return;
            codexView.Dispose(); codexView = null;
        }        void SetSidebarVisible(bool value)
        {
            // Clears any pending direction, target and jump request, so nothing queued before the
            // toggle is acted on after it.
            sidebarVisible = value; requestedDirection = 0; requestedStorageId = null; jumpToType = false; searchHasFocus = false;
            if (codexView != null) codexView.SetSidebarVisible(value);
        }    internal bool SuppressStorageKeys(GamepadNavigationController controller) {
            // True only while the sidebar search box has focus, the active window is shown on top,
            // and the controller belongs to that window.
            return codexView != null && codexView.SearchFocused && activeWindow != null && activeWindow.IsShownAndTop && controller == activeWindow.GetComponent<GamepadNavigationController>();
        }
        /// <summary>
        /// Hides of windows other than the active one are ignored.
        /// </summary>
        internal void WindowHidden(UIBaseChestWindow window) {
            if (activeWindow != window) return; RestoreCodexView(); activeWindow = null; currentChest = null; requestedDirection = 0;
        }
        /// <summary>
        /// Paging needs the browser enabled, an active top-most window with a chest, and a running
        /// game. A conveyor window in item-selection mode also blocks it.
        /// </summary>
        bool CanPage() {
            if (!ready || !storagePages.Value || activeWindow == null || !activeWindow.IsShownAndTop || currentChest == null || MainGame.Instance == null) return false;
            UIConveyorChestWindow conveyor = activeWindow as UIConveyorChestWindow; UIConveyorVegetablesChestWindow vegetables = activeWindow as UIConveyorVegetablesChestWindow; UIConveyorWineChestWindow wine = activeWindow as UIConveyorWineChestWindow;
            return (conveyor == null || !conveyor.IsItemSelectionModActive) && (vegetables == null || !vegetables.IsItemSelectionModActive) && (wine == null || !wine.IsItemSelectionModActive);
        }
        /// <summary>
        /// An empty id gives "Storage". Otherwise the localized label is returned, or the raw id
        /// when localization returns empty.
        /// </summary>
        static string LocalName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "Storage";
            string label = LLBase.L(id); return string.IsNullOrEmpty(label) ? id : label;
        }
        /// <summary>
        /// Does nothing if the target is ineligible or shares the current chest's inventory data,
        /// or if no window type is found for it.
        /// </summary>
        void SwitchTo(WgoData next)
        {
            if (!StorageIndex.Eligible(next) || next.Inventory.Data == currentChest.Inventory.Data) return;
            UIBaseChestWindow nextWindow = GetStorageWindow(next);
            if (nextWindow == null) return;
            UIBaseChestWindow closingWindow = activeWindow; WgoData closingChest = currentChest;
            // Keeps OpenBrowser from resetting the filters while the next window opens.
            pageSwitchInProgress = true;
            // On failure, the target window is closed if it is showing and the previous chest is
            // reopened. The error is then rethrown to UpdateBrowser's handler, and finally always
            // clears the flag.
            try { closingWindow.Close(); nextWindow.Open(new UIBaseChestWindowData(MainGame.PlayerData.inventory, null, next)); }
            catch { if (nextWindow.IsShown) nextWindow.Close(); closingWindow.Open(new UIBaseChestWindowData(MainGame.PlayerData.inventory, null, closingChest)); throw; }
            finally { pageSwitchInProgress = false; }
        }
        /// <summary>
        /// The specific ids are checked before the conveyor type, so those chests get their
        /// dedicated window even if their definition is a conveyor chest. Anything else gets the
        /// plain chest window.
        /// </summary>
        static UIBaseChestWindow GetStorageWindow(WgoData chest)
        {
            if (chest.id == "garden_bags_storage_1" || chest.id == "garden_bags_storage_2" || chest.id == "garden_bags_storage_3") return LazyUI.GetWindow<UIConveyorVegetablesChestWindow>();
            if (chest.id == "conveyor_wine_beer_pallet") return LazyUI.GetWindow<UIConveyorWineChestWindow>();
            if (chest.Definition.conveyorType == ConveyorElementType.Chest || chest.Definition.conveyorType == ConveyorElementType.ChestOut) return LazyUI.GetWindow<UIConveyorChestWindow>();
            return LazyUI.GetWindow<UIChestWindow>();
        }

        /// <summary>
        /// Stops further browser work, disposes the sidebar and input shield, resets the storage
        /// index, and clears Instance only if it is still this component.
        /// </summary>
        void OnDestroy() {
            ready = false; if (browserDispose != null) browserDispose(); StorageIndex.Reset();
            if (Instance == this) Instance = null;
        }
        /// <summary>
        /// A fresh open clears the filters, overlays and scroll positions. A page switch keeps
        /// them, so browsing continues under the same filter.
        /// </summary>
        void OpenBrowser()
        {
            // Points the group state at the current save, or at null when no game is running.
            storageGroupState.UseSession(MainGame.Instance == null ? null : MainGame.Instance.GameSave);
            if (!pageSwitchInProgress) {
                selectedType = ""; selectedLocation = ""; storageSearch = ""; hideEmpty = showChooser = showLocations = false; chooserScroll = locationScroll = Vector2.zero; searchHasFocus = false;
            }
            requestedStorageId = null; jumpToType = false; RefreshBrowser();
        }
        /// <summary>
        /// Rebuilds every list from the live storages. Each entry is numbered within its readable
        /// type, ignoring case, in index order. For example, the third chest whose type reads
        /// "Chest" gets Number 3. Occupied counts slots holding an item with Count above zero. The
        /// current chest is matched by inventory data identity.
        /// </summary>
        void RefreshBrowser()
        {
            List<StorageEntry> entries = new List<StorageEntry>(); Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); browserTargets.Clear(); currentStorageId = null;
            foreach (WgoData chest in StorageIndex.GetLiveStorages(false)) { string type = ReadableName(chest.id); int number; totals.TryGetValue(type, out number); totals[type] = ++number; Item data = chest.Inventory.Data; int occupied = 0; foreach (Item item in data.Inventory) if (item != null && item.Count > 0) occupied++; StorageEntry entry = new StorageEntry { Id = chest.UniqueId.ToString(), Type = type, Number = number, Location = ReadableName(chest.WorldZoneData.id), Occupied = occupied, Capacity = data.InventorySize }; entries.Add(entry); browserTargets[entry.Id] = chest; if (currentChest != null && data == currentChest.Inventory.Data) currentStorageId = entry.Id; }
            // Schedules the next automatic refresh half a second later and clears browserDirty, so
            // the list tracks the world without rebuilding every frame.
            browserEntries = entries; browserGroups = StorageBrowser.Groups(entries); browserLocations = StorageBrowser.Locations(entries); visibleEntries = StorageBrowser.Filter(entries, selectedType, storageSearch, hideEmpty, selectedLocation); browserDirty = false; refreshBrowserAt = Time.realtimeSinceStartup + .5f; if (codexView != null) codexView.Sync(browserEntries, visibleEntries, currentStorageId);
        }
        /// <summary>
        /// When no localized label exists, the id is made readable by replacing underscores with
        /// spaces and title-casing in the current culture. For example, "wood_box" becomes "Wood
        /// Box".
        /// </summary>
        static string ReadableName(string id) { string label = LocalName(id); return label == id ? System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(label.Replace('_', ' ')) : label; }
        void UpdateBrowser()
        {
            storageGroupState.UseSession(MainGame.Instance == null ? null : MainGame.Instance.GameSave);
            // Sidebar layout, interactivity and search focus are updated every frame, even when
            // paging is unavailable. Escape dismisses the sidebar's transient UI only while paging
            // is possible.
            if (codexView != null) { codexView.Resize(); codexView.SetInteractive(CanPage()); codexView.UpdateSearchFocus(); if (CanPage() && Input.GetKeyDown(KeyCode.Escape)) codexView.DismissTransient(); }
            // Whenever paging is not possible, pending requests are dropped and the shield is
            // hidden, so nothing carries over to a later window.
            if (!CanPage()) { requestedDirection = 0; requestedStorageId = null; jumpToType = false; if (browserBlocker != null) browserBlocker.SetActive(false); return; }
            try {
                EnsureCodexView();
                if (browserDirty || Time.realtimeSinceStartup >= refreshBrowserAt) RefreshBrowser();
                if (codexView != null) searchHasFocus = codexView.SearchFocused;
                // Paging keys are ignored while the search box has focus. If both keys go down in
                // the same frame, next wins because it is checked last.
                if (!searchHasFocus) { if (Input.GetKeyDown(previousKey.Value)) requestedDirection = -1; if (Input.GetKeyDown(nextKey.Value)) requestedDirection = 1; }
                if (jumpToType) {
                    jumpToType = false;
                    // If the current storage is filtered out, the first visible entry becomes the
                    // target. If nothing matches, the chooser opens instead.
                    if (visibleEntries.Count > 0 && !visibleEntries.Exists(x => x.Id == currentStorageId)) requestedStorageId = visibleEntries[0].Id;
                    if (visibleEntries.Count == 0) showChooser = true;
                }
                // StorageBrowser.NextId picks the neighbour within the filtered list, starting
                // from the current id.
                if (requestedDirection != 0) { requestedStorageId = StorageBrowser.NextId(visibleEntries, currentStorageId, requestedDirection); requestedDirection = 0; }
                // The id is consumed first. Then the target must still appear in a fresh
                // live-storage lookup, so chests removed since the last refresh are skipped.
                if (requestedStorageId != null) { string id = requestedStorageId; requestedStorageId = null; WgoData target; if (browserTargets.TryGetValue(id, out target) && StorageIndex.GetLiveStorages(true).Exists(x => x == target)) SwitchTo(target); }
            } catch (Exception error) { if (codexView != null) { RestoreCodexView(); codexFailed = true; } Report(error); requestedDirection = 0; requestedStorageId = null; }
        }
        /// <summary>
        /// Draws the IMGUI toolbar. It is reached only when no sidebar exists and either the layout
        /// setting is off, or the sidebar failed and is set visible.
        /// </summary>
        void DrawBrowserGUI()
        {
            if (!CanPage() || codexView != null) return; if (codexLayout.Value && !sidebarVisible) return;
            if (codexLayout.Value && !codexFailed) return;
            // Styles are built lazily on the first draw, because GUI.skin is read here inside
            // OnGUI.
            if (labelStyle == null) { labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, wordWrap = true }; buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, wordWrap = true }; tabStyle = new GUIStyle(buttonStyle) { fontSize = 13 }; rowStyle = new GUIStyle(buttonStyle) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 8, 3, 3) }; textStyle = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleLeft }; }
            // Layout works in virtual units scaled down to fit narrow screens. At 400 pixels wide,
            // scale is 376/620, about 0.61, giving a virtual width near 660 and a panel width near
            // 636. From 644 pixels up, scale is 1 and the panel is capped at 1000.
            float scale = Mathf.Min(1f, Mathf.Max(.1f, (Screen.width - 24f) / 620f)), width = Screen.width / scale, height = Screen.height / scale, panelWidth = Mathf.Min(1000f, width - 24f), x = (width - panelWidth) / 2f;
            // A 1000-wide panel gives floor(966/176) = 5 columns, so 12 groups take 3 rows:
            // tabHeight is 108 and h is 242. y is clamped so the panel fits on screen.
            int columns = Mathf.Max(2, Mathf.FloorToInt((panelWidth - 34f) / 176f)); float tabHeight = Mathf.CeilToInt(browserGroups.Count / (float)columns) * 36f, h = tabHeight + 134f, y = Mathf.Clamp(barTop.Value / scale, 0f, Mathf.Max(0f, height - h));
            // Either overlay adds between 70 and 230 units below the panel, limited by the space
            // left on screen.
            float overlayHeight = showChooser ? Mathf.Min(230f, Mathf.Max(70f, height - y - h - 16f)) : showLocations ? Mathf.Min(230f, Mathf.Max(70f, height - y - h - 16f)) : 0f;
            // The shield rectangle is converted back to real pixels, because only the IMGUI
            // drawing is scaled.
            UpdateBrowserBlocker(new Rect(x * scale, y * scale, panelWidth * scale, (h + overlayHeight) * scale));
            // The GUI colour, enabled flag and matrix are saved here and restored in finally.
            // Finally also records whether the search field kept focus, looked up by its control
            // name.
            Color oldColor = GUI.color, oldBack = GUI.backgroundColor; bool oldEnabled = GUI.enabled; Matrix4x4 oldMatrix = GUI.matrix;
            try {
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
                GUI.Box(new Rect(x, y, panelWidth, h + overlayHeight), GUIContent.none);
                for (int i = 0; i < browserGroups.Count; i++) {
                    string type = browserGroups[i].Name; string label = type + " (" + browserGroups[i].Count + ")";
                    // Tabs fill a grid row by row: i % columns picks the column and i / columns
                    // picks the row, each row 36 units tall.
                    Rect rect = new Rect(x + 8f + i % columns * (panelWidth - 16f) / columns, y + 6f + i / columns * 36f, (panelWidth - 16f) / columns - 5f, 32f);
                    GUI.backgroundColor = string.Equals(selectedType, type, StringComparison.OrdinalIgnoreCase) ? new Color(.85f, .65f, .30f) : oldBack;
                    if (GUI.Button(rect, label, tabStyle)) { selectedType = type; browserDirty = true; jumpToType = true; chooserScroll = Vector2.zero; GUI.FocusControl(null); }
                }
                GUI.backgroundColor = oldBack;
                float commandY = y + tabHeight + 10f;
                // current is looked up in the full list, while index is looked up in the filtered
                // list. So a storage outside the filter still shows its details, with "Outside
                // filter" as its position.
                StorageEntry current = browserEntries.Find(e => e.Id == currentStorageId); int index = visibleEntries.FindIndex(e => e.Id == currentStorageId);
                string position = index >= 0 ? (index + 1) + " / " + visibleEntries.Count : visibleEntries.Count == 0 ? "No matches" : "Outside filter";
                string detail = current == null ? ReadableName(currentChest.id) : current.Label + "  |  " + current.Location + "  |  " + current.Occupied + "/" + current.Capacity + " slots";
                // Paging is enabled when at least two entries are visible, or when the current
                // storage is outside the filter. This setting also covers Next, because it is
                // restored only afterwards. With a single visible entry that is current, both
                // buttons are disabled.
                GUI.enabled = visibleEntries.Count > 0 && (visibleEntries.Count > 1 || index < 0); if (GUI.Button(new Rect(x + 8f, commandY, 100f, 40f), "< Previous", buttonStyle)) requestedDirection = -1;
                if (GUI.Button(new Rect(x + panelWidth - 108f, commandY, 100f, 40f), "Next >", buttonStyle)) requestedDirection = 1;
                GUI.enabled = oldEnabled; GUI.Label(new Rect(x + 114f, commandY, panelWidth - 228f, 43f), position + "    " + detail, labelStyle);
                float filterY = commandY + 46f, searchWidth = panelWidth - 474f;
                GUI.Label(new Rect(x + 10f, filterY + 4f, 54f, 26f), "Search", labelStyle); GUI.SetNextControlName("LinkedStorageSearch"); string nextSearch = GUI.TextField(new Rect(x + 68f, filterY, Mathf.Max(60f, searchWidth), 28f), storageSearch, 80, textStyle);
                // Typing in the search field opens the match list and closes the location list.
                if (nextSearch != storageSearch) { storageSearch = nextSearch; browserDirty = true; chooserScroll = Vector2.zero; showChooser = true; showLocations = false; }
                float rightControls = x + panelWidth - 392f;
                bool nextEmpty = GUI.Toggle(new Rect(rightControls, filterY + 4f, 106f, 26f), hideEmpty, "Hide empty");
                if (nextEmpty != hideEmpty) { hideEmpty = nextEmpty; browserDirty = true; chooserScroll = Vector2.zero; }
                GUI.backgroundColor = selectedType.Length == 0 ? new Color(.85f, .65f, .30f) : oldBack;
                // Clearing the type sets jumpToType, so a current storage outside the new filter
                // is replaced by the first match.
                if (GUI.Button(new Rect(rightControls + 110f, filterY, 72f, 28f), "All types", buttonStyle)) { selectedType = ""; browserDirty = true; jumpToType = true; chooserScroll = Vector2.zero; GUI.FocusControl(null); }
                GUI.backgroundColor = oldBack;
                // Reset clears every filter but does not set jumpToType, so the current storage
                // stays open.
                if (GUI.Button(new Rect(rightControls + 188f, filterY, 52f, 28f), "Reset", buttonStyle)) { selectedType = ""; selectedLocation = ""; storageSearch = ""; hideEmpty = false; browserDirty = true; chooserScroll = Vector2.zero; locationScroll = Vector2.zero; GUI.FocusControl(null); }
                if (GUI.Button(new Rect(rightControls + 246f, filterY, 130f, 28f), showChooser ? "Close list" : "Jump to storage", buttonStyle)) { showChooser = !showChooser; showLocations = false; GUI.FocusControl(null); }
                float locationY = filterY + 34f; GUI.Label(new Rect(x + 10f, locationY + 2f, 74f, 28f), "Location", labelStyle);
                string locationLabel = selectedLocation.Length == 0 ? "All locations (" + browserEntries.Count + ")" : selectedLocation;
                if (GUI.Button(new Rect(x + 88f, locationY, Mathf.Min(300f, panelWidth - 110f), 28f), locationLabel + " ▼", buttonStyle)) { showLocations = !showLocations; showChooser = false; GUI.FocusControl(null); }
                if (showChooser && overlayHeight > 0f) {
                    float chooserY = y + h; GUI.Label(new Rect(x + 10f, chooserY, panelWidth - 20f, 24f), visibleEntries.Count + " matching storages • Search by type or location", labelStyle);
                    // Each row is 38 units tall and the content is at least one row, so an empty
                    // list still has room for its message.
                    Rect area = new Rect(x + 8f, chooserY + 26f, panelWidth - 16f, overlayHeight - 32f); chooserScroll = GUI.BeginScrollView(area, chooserScroll, new Rect(0f, 0f, panelWidth - 34f, Mathf.Max(38, visibleEntries.Count * 38)));
                    if (visibleEntries.Count == 0) GUI.Label(new Rect(0f, 0f, panelWidth - 34f, 36f), "No matches. Choose All or Reset to see every storage.", labelStyle);
                    // A click only records the target id. The switch itself happens in the next
                    // UpdateBrowser.
                    for (int i = 0; i < visibleEntries.Count; i++) { StorageEntry entry = visibleEntries[i]; bool isCurrent = entry.Id == currentStorageId; GUI.backgroundColor = isCurrent ? new Color(.85f, .65f, .30f) : oldBack; string row = (isCurrent ? "• " : "") + entry.Label + "   |   " + entry.Location + "   |   " + entry.Occupied + "/" + entry.Capacity + " slots"; if (GUI.Button(new Rect(0f, i * 38f, panelWidth - 36f, 34f), row, rowStyle)) { requestedStorageId = entry.Id; showChooser = false; GUI.FocusControl(null); } }
                    GUI.EndScrollView();
                }
                if (showLocations && overlayHeight > 0f) {
                    float chooserY = y + h; GUI.Label(new Rect(x + 10f, chooserY, panelWidth - 20f, 24f), "Jump to a location", labelStyle);
                    Rect area = new Rect(x + 8f, chooserY + 26f, panelWidth - 16f, overlayHeight - 32f); locationScroll = GUI.BeginScrollView(area, locationScroll, new Rect(0f, 0f, panelWidth - 34f, Mathf.Max(38, (browserLocations.Count + 1) * 38)));
                    // Row 0 is "All locations", with an empty value, so the loop runs one more
                    // time than there are locations.
                    for (int i = 0; i <= browserLocations.Count; i++) { string value = i == 0 ? "" : browserLocations[i - 1].Name; string label = i == 0 ? "All locations (" + browserEntries.Count + ")" : value + " (" + browserLocations[i - 1].Count + ")"; GUI.backgroundColor = string.Equals(selectedLocation, value, StringComparison.OrdinalIgnoreCase) ? new Color(.85f, .65f, .30f) : oldBack; if (GUI.Button(new Rect(0f, i * 38f, panelWidth - 36f, 34f), label, rowStyle)) { selectedLocation = value; browserDirty = true; jumpToType = true; chooserScroll = Vector2.zero; showLocations = false; GUI.FocusControl(null); } }
                    GUI.EndScrollView();
                }
            } finally { searchHasFocus = GUI.GetNameOfFocusedControl() == "LinkedStorageSearch"; GUI.color = oldColor; GUI.backgroundColor = oldBack; GUI.enabled = oldEnabled; GUI.matrix = oldMatrix; }
        }
        /// <summary>
        /// Built once, this is an overlay canvas near the top of the sort order with an almost
        /// fully transparent image that accepts raycasts. It sits under the IMGUI panel so clicks
        /// on the panel do not reach the game's UI underneath.
        /// </summary>
        void UpdateBrowserBlocker(Rect bounds) {
            if (browserBlocker == null) {
                browserBlocker = new GameObject("LinkedStorage.InputShield", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                browserBlocker.transform.SetParent(transform, false);
                Canvas canvas = browserBlocker.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32760;
                GameObject shield = new GameObject("Shield", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                shield.transform.SetParent(browserBlocker.transform, false);
                Image image = shield.GetComponent<Image>();
                image.color = new Color(0f, 0f, 0f, .001f);
                image.raycastTarget = true;
                blockerRect = shield.GetComponent<RectTransform>();
                // Anchor and pivot are top-left. IMGUI y grows downward, so the y position is
                // negated below.
                blockerRect.anchorMin = blockerRect.anchorMax = new Vector2(0f, 1f);
                blockerRect.pivot = new Vector2(0f, 1f);
            }
            browserBlocker.SetActive(true);
            blockerRect.anchoredPosition = new Vector2(bounds.x, -bounds.y);
            blockerRect.sizeDelta = new Vector2(bounds.width, bounds.height);
        }
        /// <summary>
        /// Clears the references even when the object is already gone, so the next draw builds a
        /// fresh shield.
        /// </summary>
        void DestroyBrowserBlocker() {
            if (browserBlocker != null) Destroy(browserBlocker);
            browserBlocker = null; blockerRect = null;
        }
        /// <summary>
        /// Returns true only when the sidebar handled the input for the active window's own
        /// controller. Errors are reported and treated as unhandled.
        /// </summary>
        internal bool HandleControllerInput(GamepadNavigationController controller, bool enabled) {
            if (!enabled || codexView == null || activeWindow == null || controller != activeWindow.GetComponent<GamepadNavigationController>()) return false;
            try { bool interactive = CanPage(); codexView.SetInteractive(interactive); return codexView.HandleControllerInput(interactive); }
            catch (Exception error) { Report(error); return false; }
        }
        /// <summary>
        /// Runs UpdateBrowser only after EnableBrowser has set the delegate.
        /// </summary>
        void Update() { if (browserUpdate != null) browserUpdate(); }
        /// <summary>
        /// Runs DrawBrowserGUI only after EnableBrowser has set the delegate.
        /// </summary>
        void OnGUI() { if (browserGui != null) browserGui(); }
        /// <summary>
        /// Installs the per-frame update, the draw call and the cleanup that OnDestroy invokes.
        /// </summary>
        void EnableBrowser()
        {
            browserUpdate = UpdateBrowser;
            browserGui = DrawBrowserGUI;
            browserDispose = () => { RestoreCodexView(); DestroyBrowserBlocker(); };
        }
    }
}
