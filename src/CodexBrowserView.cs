using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LinkedStorage
{
    internal sealed class CodexBrowserView : IDisposable
    {
        private static readonly Color Slate = new Color32(35, 36, 46, 255);
        private static readonly Color Edge = new Color32(78, 78, 91, 255);
        private static readonly Color Gold = new Color32(211, 168, 94, 255);
        private static readonly Color Cream = new Color32(242, 230, 202, 255);
        private static readonly Color Bronze = new Color32(113, 87, 49, 255);
        private readonly UIBaseChestWindow window;
        private readonly List<Selectable> controls = new List<Selectable>();
        private readonly SearchFocusState searchFocus = new SearchFocusState();
        private readonly NativePanelLease native;
        private RectTransform root;
        private RectTransform frame;
        private RectTransform directory;
        private RectTransform popup;
        private RectTransform reopen;
        private TMP_InputField searchInput;
        private Image searchBorder;
        private Image searchFace;
        private TextMeshProUGUI searchHelp;
        private TextMeshProUGUI locationText;
        private TextMeshProUGUI typeText;
        private TextMeshProUGUI emptyText;
        private TextMeshProUGUI pageText;
        private TextMeshProUGUI totalText;
        private TextMeshProUGUI collapseText;
        private Button collapseButton;
        private readonly StorageGroupState groupState;
        private List<StorageEntry> lastAll;
        private List<StorageEntry> lastVisible;
        private string anchorLocation;
        private readonly Action<string> select;
        private readonly Action<string, string, string, bool> filter;
        private readonly Action<int> navigate;
        private readonly Action<bool> setVisibility;
        private readonly Func<int> getScale;
        private readonly Action<string> reportScale;
        private string scaleSignature;
        private bool sidebarVisible;
        private float effectiveScale = 1f;
        private List<StorageGroup> locations;
        private List<StorageGroup> types;
        private List<List<DirectoryRow>> pages;
        private string current;
        private string signature;
        private string location = "";
        private string type = "";
        private string search = "";
        private bool hideEmpty;
        private bool popupLocation;
        private bool interactive = true;
        private int page;
        private int popupPage;
        private int suppressKeysFrame = -1;

        internal bool SearchFocused
        {
            get
            {
                return searchFocus.SuppressKeys(searchInput != null && searchInput.isFocused, popup != null, Time.frameCount)
                    || suppressKeysFrame == Time.frameCount;
            }
        }

        private bool SearchAvailable
        {
            get
            {
                return sidebarVisible && interactive && window.IsShownAndTop && popup == null;
            }
        }

        internal CodexBrowserView(
            UIBaseChestWindow window,
            Action<string> select,
            Action<string, string, string, bool> filter,
            Action<int> navigate,
            Action<bool> setVisibility,
            bool sidebarVisible,
            StorageGroupState groupState,
            Func<int> getScale,
            Action<string> reportScale)
        {
            this.window = window;
            this.select = select;
            this.filter = filter;
            this.navigate = navigate;
            this.setVisibility = setVisibility;
            this.sidebarVisible = sidebarVisible;
            this.groupState = groupState;
            this.getScale = getScale;
            this.reportScale = reportScale;
            native = new NativePanelLease(window);
            try { Build(); }
            catch { Dispose(); throw; }
        }

        private static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            r.SetParent(parent, false);
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        private static Image Fill(RectTransform rect, Color color, Sprite sprite = null)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.sprite = sprite;
            image.type = sprite == null ? Image.Type.Simple : Image.Type.Sliced;
            image.raycastTarget = true;
            return image;
        }

        private TextMeshProUGUI Label(
            Transform parent,
            string text,
            float x,
            float y,
            float w,
            float h,
            float size = 11f,
            bool centered = false)
        {
            TextMeshProUGUI label = Rect(parent, "Label", x, y, w, h)
                .gameObject.AddComponent<TextMeshProUGUI>();
            label.font = native.Font;
            label.fontSize = size;
            label.color = Cream;
            label.text = text;
            label.richText = false;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.alignment = centered ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft;
            return label;
        }

        private Button Button(
            Transform parent,
            string text,
            float x,
            float y,
            float w,
            float h,
            UnityEngine.Events.UnityAction action,
            out TextMeshProUGUI caption,
            bool chosen = false)
        {
            RectTransform rect = Rect(parent, "Button." + text, x, y, w, h);
            Fill(rect, chosen ? Gold : Edge);
            Image face = Fill(
                Rect(rect, "Face", 1f, 1f, w - 2f, h - 2f),
                chosen ? (Color)new Color32(65, 53, 32, 255) : Slate);
            face.raycastTarget = false;
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1.4f, 1.3f, 1.1f);
            colors.pressedColor = new Color(0.8f, 0.7f, 0.5f);
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(action);
            controls.Add(button);
            RegisterControllerControl(button, "button:" + text, action);
            caption = Label(rect, text, 5f, 0f, w - 10f, h);
            return button;
        }

        private Button Button(Transform parent, string text, float x, float y, float w, float h,
            UnityEngine.Events.UnityAction action, bool chosen = false)
        {
            return Button(parent, text, x, y, w, h, action, out _, chosen);
        }

        private void Build()
        {
            root = Rect(window.transform, "LinkedStorage.Sidebar", 0f, 0f, 0f, 0f);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            frame = Rect(root, "Frame", 0f, 0f, 226f, 340f);
            frame.pivot = frame.anchorMin = frame.anchorMax = new Vector2(.5f, .5f);
            Fill(frame, native.FrameSprite == null ? Edge : Color.white, native.FrameSprite);
            Fill(Rect(frame, "Body", 11f, 11f, 204f, 318f), Slate);
            Fill(Rect(frame, "Header", 11f, 11f, 204f, 26f),
                native.HeaderSprite == null ? Bronze : Color.white, native.HeaderSprite);
            Label(frame, "Linked Storage", 14f, 11f, 115f, 26f, 12f, true);
            Button(frame, "Hide", 131f, 14f, 37f, 20f, delegate { setVisibility(false); });
            Button(frame, "Close", 171f, 14f, 43f, 20f, NativeBack);
            Button(frame, "Location: All  v", 12f, 43f, 202f, 20f, delegate { OpenPopup(true); },
                out locationText);
            Button(frame, "Type: All  v", 12f, 65f, 202f, 20f, delegate { OpenPopup(false); },
                out typeText);
            BuildSearch();
            Button(frame, "[ ] Hide empty", 12f, 123f, 90f, 20f, ToggleEmpty, out emptyText);
            emptyText.fontSize = 9f;
            Button(frame, "Reset", 106f, 123f, 40f, 20f, Reset, out TextMeshProUGUI resetLabel);
            resetLabel.fontSize = 9f;
            collapseButton = Button(frame, "Collapse all", 150f, 123f, 64f, 20f, ToggleAllGroups,
                out collapseText);
            collapseText.fontSize = 9f;
            directory = Rect(frame, "Directory", 12f, 150f, 202f, 120f);
            Button(frame, "< List", 12f, 273f, 48f, 20f, delegate { MovePage(-1); });
            pageText = Label(frame, "", 62f, 273f, 100f, 20f, 10f, true);
            Button(frame, "List >", 166f, 273f, 48f, 20f, delegate { MovePage(1); });
            Button(frame, "< Storage", 12f, 295f, 99f, 20f, delegate { navigate(-1); });
            Button(frame, "Storage >", 115f, 295f, 99f, 20f, delegate { navigate(1); });
            totalText = Label(frame, "", 12f, 316f, 202f, 13f, 9f, true);
            reopen = (RectTransform)Button(root, "Linked Storage >", 0f, 0f, 144f, 22f,
                delegate { setVisibility(true); }).transform;
            reopen.pivot = reopen.anchorMin = reopen.anchorMax = new Vector2(.5f, .5f);
            frame.gameObject.SetActive(sidebarVisible);
            reopen.gameObject.SetActive(!sidebarVisible);
            Resize();
        }

        private void BuildSearch()
        {
            RectTransform wrapper = Rect(frame, "SearchContainers", 12f, 87f, 202f, 22f);
            searchBorder = Fill(wrapper, Edge);
            searchFace = Fill(Rect(wrapper, "Face", 1f, 1f, 200f, 20f), new Color32(24, 25, 33, 255));
            searchFace.raycastTarget = false;
            ContainerSearchField field = wrapper.gameObject.AddComponent<ContainerSearchField>();
            field.FocusAllowed = delegate { return SearchAvailable && searchFocus.Selected; };
            searchInput = field;
            searchInput.targetGraphic = searchFace;
            searchInput.characterLimit = 80;
            searchInput.transition = Selectable.Transition.None;
            searchInput.navigation = new Navigation { mode = Navigation.Mode.None };
            searchInput.lineType = TMP_InputField.LineType.SingleLine;
            searchInput.richText = false;
            searchInput.customCaretColor = true;
            searchInput.caretColor = Gold;
            searchInput.caretWidth = 2;
            searchInput.caretBlinkRate = 1.2f;
            searchInput.selectionColor = new Color32(211, 168, 94, 90);
            searchInput.onFocusSelectAll = false;
            searchInput.restoreOriginalTextOnEscape = false;
            RectTransform viewport = Rect(wrapper, "Viewport", 5f, 1f, 192f, 20f);
            viewport.gameObject.AddComponent<RectMask2D>();
            searchInput.textViewport = viewport;
            searchInput.textComponent = Label(viewport, "", 0f, 0f, 192f, 20f);
            TextMeshProUGUI placeholder = Label(viewport, "Click to search containers...", 0f, 0f, 192f, 20f);
            placeholder.color = new Color32(155, 151, 146, 255);
            searchInput.placeholder = placeholder;
            searchHelp = Label(frame, "Container name, # or location", 15f, 109f, 196f, 12f, 9f);
            searchHelp.color = Gold;
            searchInput.onSelect.AddListener(delegate
            {
                searchFocus.Begin(Time.frameCount);
                PaintSearchFocus();
            });
            searchInput.onDeselect.AddListener(delegate { EndSearchFocus(); });
            searchInput.onEndEdit.AddListener(delegate { EndSearchFocus(); });
            searchInput.onValueChanged.AddListener(SearchChanged);
            controls.Add(searchInput);
            RegisterControllerControl(searchInput, "search", delegate
            {
                searchHelp.text = "Text entry: keyboard / mouse";
            });
        }

        private void SearchChanged(string value)
        {
            if (!searchFocus.CanEdit(SearchAvailable, searchInput.isFocused))
            {
                searchInput.SetTextWithoutNotify(search);
                return;
            }
            search = value;
            Changed();
        }

        private void EndSearchFocus()
        {
            searchFocus.End(Time.frameCount);
            PaintSearchFocus();
        }

        private void PaintSearchFocus()
        {
            bool focused = SearchAvailable && searchFocus.Selected;
            searchBorder.color = focused ? Gold : Edge;
            searchFace.color = focused ? new Color32(48, 41, 31, 255) : new Color32(24, 25, 33, 255);
            searchHelp.text = focused
                ? "Container name, # or location | Esc"
                : "Container name, # or location";
        }

        private void ReleaseSearchFocus()
        {
            if (searchInput == null)
                return;
            if (searchFocus.Selected || searchInput.isFocused)
                EndSearchFocus();
            searchInput.DeactivateInputField();
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null
                && !eventSystem.alreadySelecting
                && eventSystem.currentSelectedGameObject == searchInput.gameObject)
                eventSystem.SetSelectedGameObject(null);
        }

        internal void UpdateSearchFocus()
        {
            bool focused = searchFocus.Selected || searchInput.isFocused;
            if (focused && !SearchAvailable)
            {
                ReleaseSearchFocus();
            }
            else if (focused && Input.GetMouseButtonDown(0))
            {
                Canvas canvas = searchInput.GetComponentInParent<Canvas>();
                Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null
                    : canvas.worldCamera;
                if (!RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)searchInput.transform, Input.mousePosition, camera))
                    ReleaseSearchFocus();
            }
            if (!searchFocus.Selected && !searchInput.isFocused)
                ReleaseSearchFocus();
            PaintSearchFocus();
        }

        internal void SetFilters(string type, string location, string search, bool hideEmpty)
        {
            this.type = type;
            this.location = location;
            this.search = search;
            this.hideEmpty = hideEmpty;
            searchInput.SetTextWithoutNotify(search);
            UpdateFilterCaptions();
        }

        private void UpdateFilterCaptions()
        {
            locationText.text = "Location: " + (location.Length == 0 ? "All" : location) + "  v";
            typeText.text = "Type: " + (type.Length == 0 ? "All" : type) + "  v";
            emptyText.text = (hideEmpty ? "[x]" : "[ ]") + " Hide empty";
        }

        private void Changed()
        {
            page = 0;
            signature = null;
            UpdateFilterCaptions();
            filter(type, location, search, hideEmpty);
        }

        private void ToggleEmpty() { hideEmpty = !hideEmpty; Changed(); }

        private void Reset()
        {
            type = location = search = "";
            hideEmpty = false;
            searchInput.SetTextWithoutNotify("");
            ClosePopup();
            Changed();
        }

        private void ClosePopup()
        {
            if (popup != null)
            {
                PrepareControllerRebuild(popup);
                controls.RemoveAll(delegate(Selectable x) { return x == null || x.transform.IsChildOf(popup); });
                popup.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(popup.gameObject);
            }
            popup = null;
            if (popupReturn != null && controllerMemory != null)
            {
                controllerMemory.Key = popupReturn;
                controllerMemory.Parent = null;
                popupReturn = null;
            }
            FinishControllerRebuild();
        }

        internal void DismissTransient()
        {
            if (!SearchFocused)
                return;
            suppressKeysFrame = Time.frameCount;
            ClosePopup();
            ReleaseSearchFocus();
        }

        private void OpenPopup(bool isLocation)
        {
            ReleaseSearchFocus();
            if (popup != null && popupLocation == isLocation) { ClosePopup(); return; }
            popupLocation = isLocation;
            popupPage = 0;
            DrawPopup();
        }

        private void DrawPopup()
        {
            ClosePopup();
            List<StorageGroup> source = popupLocation ? locations : types;
            if (source == null)
                return;

            popup = Rect(root, "FilterMenu", 0f, 0f, 0f, 0f);
            popup.anchorMin = Vector2.zero;
            popup.anchorMax = Vector2.one;
            popup.offsetMin = popup.offsetMax = Vector2.zero;
            Fill(popup, Color.clear);
            Button scrim = popup.gameObject.AddComponent<Button>();
            scrim.navigation = new Navigation { mode = Navigation.Mode.None };
            scrim.onClick.AddListener(ClosePopup);

            RectTransform choices = Rect(popup, "Choices", 0f, 0f, 226f, 340f);
            choices.pivot = choices.anchorMin = choices.anchorMax = new Vector2(.5f, .5f);
            choices.anchoredPosition = frame.anchoredPosition;
            choices.localScale = frame.localScale;
            Fill(choices, Edge);
            Fill(Rect(choices, "Background", 1f, 1f, 224f, 338f), Slate);
            Label(choices, popupLocation ? "Choose location" : "Choose type", 10f, 10f, 180f, 22f, 12f)
                .color = Gold;
            Button(choices, "X", 193f, 10f, 23f, 22f, ClosePopup);
            Button(choices, popupLocation ? "All locations" : "All types",
                10f, 42f, 206f, 25f, delegate { Pick(""); });
            int first = popupPage * 7;
            for (int i = first; i < Math.Min(source.Count, first + 7); i++)
            {
                string name = source[i].Name;
                Button(choices, name + " (" + source[i].Count + ")", 10f, 72 + (i - first) * 29,
                    206f, 26f, delegate { Pick(name); },
                    string.Equals(name, popupLocation ? location : type, StringComparison.OrdinalIgnoreCase));
            }
            int pages = Math.Max(1, (source.Count + 6) / 7);
            Button(choices, "<", 10f, 294f, 32f, 26f,
                delegate { popupPage = (popupPage + pages - 1) % pages; DrawPopup(); });
            Label(choices, (popupPage + 1) + " / " + pages, 46f, 294f, 134f, 26f, 11f, true);
            Button(choices, ">", 184f, 294f, 32f, 26f,
                delegate { popupPage = (popupPage + 1) % pages; DrawPopup(); });
            FinishControllerRebuild(true);
        }

        private void Pick(string name)
        {
            if (popupLocation) location = name; else type = name;
            ClosePopup();
            Changed();
        }

        internal void Sync(List<StorageEntry> all, List<StorageEntry> visible, string currentId)
        {
            lastAll = all;
            lastVisible = visible;
            types = StorageBrowser.Groups(all);
            locations = StorageBrowser.Locations(all);
            StringBuilder identity = new StringBuilder(currentId);
            identity.Append('|').Append(groupState.Revision).Append('|').Append(all.Count);
            foreach (StorageEntry entry in visible)
            {
                identity.Append('|').Append(entry.Id).Append(':').Append(entry.Location).Append(':')
                    .Append(entry.Label).Append(':').Append(entry.Occupied).Append('/').Append(entry.Capacity);
            }
            string nextSignature = identity.ToString();
            if (nextSignature == signature)
                return;
            bool currentChanged = current != currentId;
            current = currentId;
            signature = nextSignature;
            pages = StorageBrowser.DirectoryPages(visible, 6, groupState, currentId);
            page = Mathf.Clamp(page, 0, pages.Count - 1);
            if (currentChanged)
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    if (pages[i].Exists(delegate(DirectoryRow row)
                    {
                        return (row.Entry != null && row.Entry.Id == current)
                            || (row.Entry == null && row.Collapsed && row.ContainsCurrent);
                    }))
                    {
                        page = i;
                        break;
                    }
                }
            }
            if (anchorLocation != null)
            {
                page = StorageBrowser.PageForLocation(pages, anchorLocation, page);
                anchorLocation = null;
            }
            int position = visible.FindIndex(delegate(StorageEntry entry) { return entry.Id == currentId; });
            totalText.text = (position < 0 ? "Outside filter" : "Storage " + (position + 1) + "/" + visible.Count)
                + "  |  " + all.Count + " total  |  * open";
            UpdateCollapseButton();
            DrawDirectory();
        }

        private void ToggleGroup(string name)
        {
            groupState.Toggle(name);
            anchorLocation = name;
            Sync(lastAll, lastVisible, current);
        }

        private void ToggleAllGroups()
        {
            if (lastVisible == null)
                return;
            if (pages != null && pages[page].Count > 0)
                anchorLocation = pages[page][0].Location;
            groupState.ToggleAll(StorageBrowser.Locations(lastVisible));
            Sync(lastAll, lastVisible, current);
        }

        private void UpdateCollapseButton()
        {
            if (lastVisible == null)
                return;
            List<StorageGroup> groups = StorageBrowser.Locations(lastVisible);
            collapseText.text = groupState.AllCollapsed(groups) ? "Expand all" : "Collapse all";
            collapseButton.interactable = interactive && groups.Count > 0;
        }

        private void MovePage(int direction)
        {
            if (pages == null || pages.Count == 0) return;
            page = (page + direction + pages.Count) % pages.Count;
            DrawDirectory();
        }

        private void DrawDirectory()
        {
            PrepareControllerRebuild(directory);
            controls.RemoveAll(delegate(Selectable x) { return x == null || x.transform.IsChildOf(directory); });
            for (int i = directory.childCount - 1; i >= 0; i--)
            {
                GameObject child = directory.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
            List<DirectoryRow> rows = pages[page];
            if (rows.Count == 0) Label(directory, "No matches. Try Reset.", 5f, 10f, 192f, 24f);
            for (int row = 0; row < rows.Count; row++)
            {
                DirectoryRow item = rows[row];
                if (item.Entry == null)
                {
                    string groupName = item.Location;
                    Button header = Button(directory, (item.Collapsed ? "> " : "v ") + groupName,
                        0f, row * 20, 202f, 19f, delegate { ToggleGroup(groupName); }, out TextMeshProUGUI headerName,
                        item.ContainsCurrent);
                    headerName.rectTransform.sizeDelta = new Vector2(140f, 19f);
                    headerName.fontSize = 10f;
                    headerName.color = Gold;
                    TextMeshProUGUI headerCount = Label(header.transform, "(" + item.Count + ")",
                        146f, 0f, 38f, 19f, 9f, true);
                    headerCount.color = Gold;
                    if (item.ContainsCurrent)
                    {
                        TextMeshProUGUI marker = Label(header.transform, "*", 185f, 0f, 12f, 19f, 11f, true);
                        marker.color = Gold;
                    }
                    header.interactable = interactive;
                    SetControllerKey(header, "group:" + groupName, null);
                    continue;
                }
                StorageEntry entry = item.Entry;
                Button button = Button(directory, entry.Label, 0f, row * 20, 202f, 19f, delegate
                {
                    select(entry.Id);
                    ClosePopup();
                }, out TextMeshProUGUI name, entry.Id == current);
                name.rectTransform.sizeDelta = new Vector2(150f, 19f);
                Label(button.transform, entry.Occupied + "/" + entry.Capacity,
                    158f, 0f, 40f, 19f, 9f, true);
                button.interactable = interactive;
                SetControllerKey(button, "storage:" + entry.Id, "group:" + item.Location);
            }
            pageText.text = "Page " + (page + 1) + " / " + pages.Count;
            FinishControllerRebuild();
        }

        internal void SetInteractive(bool value)
        {
            if (interactive == value)
                return;
            interactive = value;
            foreach (Selectable control in controls)
                if (control != null) control.interactable = value;
            UpdateCollapseButton();
            if (!value)
            {
                ClosePopup();
                ReleaseSearchFocus();
            }
        }

        internal void SetSidebarVisible(bool value)
        {
            if (sidebarVisible == value)
                return;
            DismissTransient();
            if (EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject != null
                && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(root))
                EventSystem.current.SetSelectedGameObject(null);
            sidebarVisible = value;
            frame.gameObject.SetActive(value);
            reopen.gameObject.SetActive(!value);
            Resize();
            ControllerVisibilityChanged(value);
        }

        internal void Resize()
        {
            if (frame == null || root == null)
                return;
            if (!CanvasFit.Positive(root.rect.width) || !CanvasFit.Positive(root.rect.height))
                return;
            int preferred = getScale();
            if (!sidebarVisible)
                effectiveScale = native.ArrangeReopen(root, reopen, preferred);
            else
                effectiveScale = native.Arrange(root, frame, preferred);
            if (popup != null && popup.childCount > 0)
            {
                RectTransform menu = (RectTransform)popup.GetChild(0);
                menu.anchoredPosition = frame.anchoredPosition;
                menu.localScale = frame.localScale;
            }
            Canvas canvas = root.GetComponentInParent<Canvas>();
            RectTransform canvasRect = canvas == null ? null : canvas.transform as RectTransform;
            LayoutBox bounds = native.LastBounds;
            string report = string.Format(CultureInfo.InvariantCulture,
                "Storage scale: screen={0}x{1}; layoutCanvas={2:0.##}x{3:0.##}; canvasRect={4}; " +
                "mode={5}; canvasFactor={6:0.###}; preferred={7}%; effective={8:0.##}%; " +
                "sidebar={9}; nativeBounds={10:0.##},{11:0.##},{12:0.##},{13:0.##}",
                Screen.width, Screen.height, root.rect.width, root.rect.height,
                canvasRect == null ? "unknown" : canvasRect.rect.size.ToString(),
                canvas == null ? "unknown" : canvas.renderMode.ToString(),
                canvas == null ? 0f : canvas.scaleFactor, preferred, effectiveScale * 100f,
                sidebarVisible, bounds.Left, bounds.Bottom, bounds.Right, bounds.Top);
            if (report != scaleSignature)
            {
                scaleSignature = report;
                reportScale(report);
            }
        }

        public void Dispose()
        {
            DisposeController();
            if (EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject != null
                && root != null
                && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(root))
                EventSystem.current.SetSelectedGameObject(null);
            native.Dispose();
            if (root != null) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
            root = null;
        }

        private static readonly GameKey[] SidebarKeys = new GameKey[]
        {
            GameKey.Select, GameKey.Back, GameKey.Left, GameKey.Right,
            GameKey.Up, GameKey.Down, GameKey.DpadLeft, GameKey.DpadRight,
            GameKey.DpadUp, GameKey.DpadDown, GameKey.ItemMove, GameKey.MoveAllItemsFromPlayer
        };
        private sealed class ControllerControl
        {
            internal string Key;
            internal string Parent;
            internal Selectable Control;
            internal GamepadNavigationItem Item;
        }
        private readonly List<ControllerControl> controllerControls = new List<ControllerControl>();
        private ControllerFocusMemory controllerMemory;
        private GamepadNavigationController gamepad;
        private GamepadNavigationItem returnInventory;
        private bool lastGamepad;
        private int controllerActionFrame = -1;
        private bool controllerDisposed;
        private bool pendingRestore;
        private string popupReturn;
        private LazyButtonTipsStr controllerTips;

        private void RegisterControllerControl(Selectable control, string key, UnityEngine.Events.UnityAction action)
        {
            GamepadNavigationItem item = control.gameObject.AddComponent<GamepadNavigationItem>();
            item.group = int.MaxValue;
            item.ignoreScroll = true;
            ControllerControl record = new ControllerControl { Key = key, Control = control, Item = item };
            controllerControls.Add(record);
            RectTransform rect = (RectTransform)control.transform;
            RectTransform focusFrame = Rect(rect, "ControllerFocus", 0f, 0f, rect.rect.width, rect.rect.height);
            Fill(Rect(focusFrame, "Top", 0f, 0f, rect.rect.width, 2f), Cream).raycastTarget = false;
            Fill(Rect(focusFrame, "Bottom", 0f, rect.rect.height - 2f, rect.rect.width, 2f), Cream).raycastTarget = false;
            Fill(Rect(focusFrame, "Left", 0f, 0f, 2f, rect.rect.height), Gold).raycastTarget = false;
            Fill(Rect(focusFrame, "Right", rect.rect.width - 2f, 0f, 2f, rect.rect.height), Gold).raycastTarget = false;
            item.focusFrame = focusFrame.gameObject;
            item.FocusRectTransform = rect;
            focusFrame.gameObject.SetActive(false);
            item.SetCallbacks(
                delegate
                {
                    if (controllerMemory != null)
                        controllerMemory.Focus(record.Key, record.Parent);
                    if (record.Key == "search")
                        searchHelp.text = "Text entry: keyboard / mouse";
                },
                delegate { if (record.Key == "search" && searchHelp != null) PaintSearchFocus(); },
                delegate
                {
                    if (interactive && window.IsShownAndTop && control != null && control.IsInteractable())
                        action();
                });
        }

        private void SetControllerKey(Selectable control, string key, string parent)
        {
            ControllerControl record = controllerControls.Find(delegate(ControllerControl c) { return c.Control == control; });
            if (record != null) { record.Key = key; record.Parent = parent; }
        }

        internal void AttachController(ControllerFocusMemory memory)
        {
            controllerMemory = memory;
            if (memory.Key == null)
                memory.Key = current == null ? "button:Location: All  v" : "storage:" + current;
            gamepad = window.GetComponent<GamepadNavigationController>();
            if (gamepad == null)
                throw new InvalidOperationException("Chest navigation controller unavailable.");
            controllerTips = AccessTools.Field(window.GetType(), "lazyButtonTips")
                .GetValue(window) as LazyButtonTipsStr;
            gamepad.OnFocusedItemChanged += PrintControllerTips;
            lastGamepad = LazyInput.IsGamepadActive;
            pendingRestore = memory.Sidebar;
            FinishControllerRebuild();
        }

        private bool Usable(ControllerControl c)
        {
            return c.Control != null && c.Item != null && c.Control.gameObject.activeInHierarchy
                && c.Control.IsInteractable()
                && (popup == null || c.Control.transform.IsChildOf(popup));
        }

        private List<ControllerNode> ControllerNodes()
        {
            List<ControllerNode> nodes = new List<ControllerNode>();
            foreach (ControllerControl c in controllerControls)
            {
                if (c.Item == null) continue;
                c.Item.Active = Usable(c);
                if (!c.Item.Active) continue;
                RectTransform r = (RectTransform)c.Control.transform;
                Vector3 p = root.InverseTransformPoint(r.TransformPoint(r.rect.center));
                nodes.Add(new ControllerNode(c.Key, p.x / effectiveScale, p.y / effectiveScale));
            }
            return nodes;
        }

        private ControllerControl OwnFocus()
        {
            return controllerControls.Find(delegate(ControllerControl c)
            {
                return c.Item != null && c.Item.IsFocused && Usable(c);
            });
        }

        private void FocusController(string key)
        {
            ControllerControl c = controllerControls.Find(delegate(ControllerControl x)
            {
                return x.Key == key && Usable(x);
            });
            if (c == null || gamepad == null || !LazyInput.IsGamepadActive) return;
            gamepad.ReinitItems();
            gamepad.SetFocusedItem(c.Item);
        }

        private void PrepareControllerRebuild(Transform removed)
        {
            ControllerControl own = OwnFocus();
            if (own != null && controllerMemory != null)
            {
                controllerMemory.Focus(own.Key, own.Parent);
                pendingRestore = true;
            }
            foreach (ControllerControl c in controllerControls)
                if (c.Item != null && c.Control.transform.IsChildOf(removed))
                {
                    c.Item.Unfocus();
                    c.Item.Active = false;
                }
            controllerControls.RemoveAll(delegate(ControllerControl c)
            {
                return c.Control == null || c.Control.transform.IsChildOf(removed);
            });
        }

        private void FinishControllerRebuild(bool popupOpened = false)
        {
            if (gamepad == null || controllerDisposed) return;
            controllerControls.RemoveAll(delegate(ControllerControl c) { return c.Control == null; });
            List<ControllerNode> nodes = ControllerNodes();
            GamepadNavigationItem previous = gamepad.FocusedItem;
            gamepad.ReinitItems();
            if (!LazyInput.IsGamepadActive) return;
            if (popupOpened)
            {
                if (popupReturn == null) popupReturn = controllerMemory.Key;
                controllerMemory.Sidebar = true;
                FocusController(nodes.Count > 1 ? nodes[1].Key : nodes.Count == 0 ? null : nodes[0].Key);
            }
            else if ((pendingRestore || controllerMemory.Sidebar) && window.IsShownAndTop && interactive)
                FocusController(controllerMemory.Resolve(nodes));
            else if (previous != null && previous.Active && previous.isActiveAndEnabled)
                gamepad.SetFocusedItem(previous);
            pendingRestore = false;
        }

        private void ControllerVisibilityChanged(bool visible)
        {
            if (controllerMemory == null) return;
            bool wasSidebar = controllerMemory.Sidebar;
            if (!visible)
            {
                controllerMemory.BeforeHide = controllerMemory.Key;
                controllerMemory.Key = "button:Linked Storage >";
            }
            else
                controllerMemory.Key = controllerMemory.BeforeHide ?? "button:Location: All  v";
            pendingRestore = wasSidebar;
            FinishControllerRebuild();
        }

        private static bool NativeUsable(GamepadNavigationItem item)
        {
            return item != null && item.Active && item.isActiveAndEnabled;
        }

        private List<GamepadNavigationItem> NativeItems()
        {
            List<GamepadNavigationItem> items = new List<GamepadNavigationItem>();
            foreach (GamepadNavigationItem item in window.GetComponentsInChildren<GamepadNavigationItem>())
                if (NativeUsable(item) && !item.transform.IsChildOf(root)) items.Add(item);
            return items;
        }

        private void ReturnToInventory()
        {
            List<GamepadNavigationItem> items = NativeItems();
            GamepadNavigationItem item = NativeUsable(returnInventory) ? returnInventory :
                items.Find(delegate (GamepadNavigationItem i)
                {
                    return i.GetComponent<UIItemCell>() != null;
                });
            if (item == null && items.Count > 0) item = items[0];
            if (item == null) return;
            gamepad.ReinitItems();
            gamepad.SetFocusedItem(item);
            controllerMemory.Sidebar = false;
        }

        private void NativeBack()
        {
            MethodInfo back = AccessTools.Method(window.GetType(), "OnPressedBack", Type.EmptyTypes, null);
            if (back == null) throw new MissingMethodException(window.GetType().Name, "OnPressedBack");
            back.Invoke(window, null);
        }

        private void PrintControllerTips(GamepadNavigationItem item)
        {
            if (controllerTips != null && item != null && root != null && item.transform.IsChildOf(root))
                controllerTips.Print(LazyGameKeyTip.Select(true), LazyGameKeyTip.Back(true));
        }

        private static void ConsumeSidebarPresses()
        {
            foreach (GameKey key in SidebarKeys)
                if (LazyInput.GetKeyDown(key))
                {
                    LazyInput.ClearKeyDown(key);
                    LazyInput.WaitForRelease(key);
                }
        }

        internal bool HandleControllerInput(bool allowed)
        {
            if (controllerDisposed || gamepad == null) return false;
            bool gamepadActive = LazyInput.IsGamepadActive;
            bool changed = gamepadActive != lastGamepad;
            lastGamepad = gamepadActive;
            if (!gamepadActive)
            {
                if (changed)
                    foreach (ControllerControl c in controllerControls)
                        if (c.Item != null) c.Item.Unfocus();
                return false;
            }
            if (!allowed)
            {
                pendingRestore = controllerMemory.Sidebar;
                foreach (ControllerControl c in controllerControls)
                    if (c.Item != null) c.Item.Active = false;
                return false;
            }
            if (searchInput.isFocused || searchFocus.Selected)
            {
                ReleaseSearchFocus();
                FocusController("search");
                if (LazyInput.GetKeyDown(GameKey.Back))
                {
                    ConsumeSidebarPresses();
                    controllerActionFrame = Time.frameCount;
                    return true;
                }
            }
            List<ControllerNode> nodes = ControllerNodes();
            if ((changed || pendingRestore) && controllerMemory.Sidebar)
                FocusController(controllerMemory.Resolve(nodes));
            pendingRestore = false;
            ControllerControl own = OwnFocus();
            if (popup != null && own == null)
            {
                FocusController(controllerMemory.Resolve(nodes));
                own = OwnFocus();
            }
            if (own == null)
            {
                controllerMemory.Sidebar = false;
                GamepadNavigationItem item = gamepad.FocusedItem;
                if (!NativeUsable(item)) return false;
                if ((!LazyInput.GetKeyDown(GameKey.Left) && !LazyInput.GetKeyDown(GameKey.DpadLeft))
                    || item.GetCustomDirectionItem(GUIDirection.Left) != null) return false;
                foreach (GamepadNavigationItem c in NativeItems())
                    if (c != item && c.GetComponent<UIItemCell>() != null
                        && c.Pos.x < item.Pos.x - 2f) return false;
                if (nodes.Count == 0) return false;
                returnInventory = item;
                ConsumeSidebarPresses();
                FocusController(controllerMemory.Resolve(nodes));
                controllerActionFrame = Time.frameCount;
                return true;
            }
            bool back = LazyInput.GetKeyDown(GameKey.Back);
            bool select = LazyInput.GetKeyDown(GameKey.Select);
            SidebarDirection? movement = null;
            if (LazyInput.GetKeyDown(GameKey.Up) || LazyInput.GetKeyDown(GameKey.DpadUp)) movement = SidebarDirection.Up;
            else if (LazyInput.GetKeyDown(GameKey.Down) || LazyInput.GetKeyDown(GameKey.DpadDown)) movement = SidebarDirection.Down;
            else if (LazyInput.GetKeyDown(GameKey.Left) || LazyInput.GetKeyDown(GameKey.DpadLeft)) movement = SidebarDirection.Left;
            else if (LazyInput.GetKeyDown(GameKey.Right) || LazyInput.GetKeyDown(GameKey.DpadRight)) movement = SidebarDirection.Right;
            ConsumeSidebarPresses();
            if (controllerActionFrame == Time.frameCount) return true;
            if (back || select || movement != null) controllerActionFrame = Time.frameCount;
            if (back)
            {
                if (popup != null)
                {
                    string key = popupReturn;
                    popupReturn = null;
                    ClosePopup();
                    FocusController(key);
                }
                else NativeBack();
            }
            else if (select)
                own.Item.Select();
            else if (movement != null)
            {
                string key = ControllerFocus.Move(nodes, own.Key, movement.Value);
                if (key != null) FocusController(key);
                else if (movement.Value == SidebarDirection.Right && popup == null)
                    ReturnToInventory();
            }
            return true;
        }

        private void DisposeController()
        {
            if (controllerDisposed) return;
            controllerDisposed = true;
            if (gamepad != null) gamepad.OnFocusedItemChanged -= PrintControllerTips;
            if (root != null) root.gameObject.SetActive(false);
            if (gamepad != null) gamepad.ReinitItems();
            controllerControls.Clear();
        }
    }
}
