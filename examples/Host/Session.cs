/*
 * Runs the game stubs from a world file and text commands, with the LinkedStorage plugin loaded.
 * Start loads the balance if none is loaded yet, reads the world through SaveFile.Load, starts a
 * MainGame and adds the plugin components once per process, then runs one frame. Do splits each
 * line into a verb and the rest, Act dispatches it, and most verbs then run two frames so the UI
 * and the plugin can react before the next line is read. Screen renders a text snapshot of the
 * open windows, the IMGUI controls, the focus, the zones' objects, the flags and the player's
 * inventory. The static manager object is shared by all sessions in the process; Game belongs to
 * one session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>The host's part: BepInEx's chainloader (once a process), the game on a world file, the frame loop,
    /// and the player's actions, one line each.</summary>
    public sealed class Session
    {
        /// <summary>
        /// Once set, plugins count as loaded; it is static, so components added for the first
        /// session stay on it for every later session in the process.
        /// </summary>
        static GameObject manager;
        readonly TextWriter output;
        public MainGame Game { get; }

        Session(MainGame game, TextWriter output) { Game = game; this.output = output; }

        /// <summary>Loads the balance and the world, starts the game, loads the plugin (once a process) and runs a frame.</summary>
        public static Session Start(IEnumerable<string> world, TextWriter output)
        {
            // Loaded once per process, from balance.txt next to the host's binaries; later
            // sessions reuse GameBalance.Me as it is.
            if (GameBalance.Me == null) GameBalance.Load(Path.Combine(AppContext.BaseDirectory, "balance.txt"));
            PlayerData player;
            // A bad world line is written out as "error: world line N: ..." and skipped, so the
            // game starts with whatever lines parsed.
            GameSave save = SaveFile.Load(world, out player, message => output.WriteLine("error: " + message));
            Session session = new Session(MainGame.Start(save, player), output);
            // Runs after MainGame.Start, so the plugin components are added once this session's
            // game exists.
            if (manager == null) LoadPlugins();
            // One frame before returning, so the first action line acts on a world that has
            // already been through a frame.
            HostFrame.Run();
            return session;
        }

        /// <summary>BepInEx's part: each [BepInPlugin] class of the plugin assembly goes onto the manager object.</summary>
        static void LoadPlugins()
        {
            // manager is assigned before the assembly is loaded, so if loading throws, later Start
            // calls still skip LoadPlugins.
            manager = new GameObject("BepInEx_Manager");
            Assembly plugin = Assembly.Load(new AssemblyName("LinkedStorage"));
            // Only types that both derive from BaseUnityPlugin and carry BepInPlugin are added;
            // the stub's BaseUnityPlugin constructor throws without the attribute, so the two
            // tests match.
            foreach (Type type in plugin.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(type);
        }

        /// <summary>
        /// A zero or negative count runs no frame.
        /// </summary>
        public void Frames(int count) { for (int i = 0; i < count; i++) HostFrame.Run(); }

        /// <summary>Runs one action line; a wrong line prints a one-line error.</summary>
        public void Do(string line)
        {
            // Gives at most two parts, the verb and everything after it; the rest is trimmed again
            // below because that second part can still begin with spaces.
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // Lines starting with # count as comments; they, like blank lines, run no frames.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            string rest = words.Length > 1 ? words[1].Trim() : "";
            // Only these four exception kinds become an error line; others leave Do and end the
            // read loop. An out-of-range number makes int.Parse throw OverflowException, which is
            // not among the four and so also leaves Do.
            try { Act(words[0], rest); }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is ArgumentException || e is KeyNotFoundException)
            { output.WriteLine("error: " + e.Message); }
        }

        void Act(string verb, string rest)
        {
            switch (verb)
            {
                // "frames N" only advances time; the other verbs add their own frames after
                // acting.
                case "frames": Frames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "show": output.Write(Screen()); break;
                // "open" and "use" are the same action; an unknown uid throws ArgumentException
                // from Object.
                case "open": case "use": Use(Object(rest)); Frames(2); break;
                // Matched case-insensitively, so "key escape" gives KeyCode.Escape; an unknown
                // name throws ArgumentException, which Do reports.
                case "key": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); Frames(2); break;
                case "type": Input.Type(rest); Frames(2); break;
                case "click": Click(rest); Frames(2); break;
                case "pad":
                    // "pad on" and "pad off" switch gamepad mode; any other text names a GameKey,
                    // matched case-insensitively, and no match throws.
                    if (rest == "on" || rest == "off") LazyInput.IsGamepadActive = rest == "on";
                    else LazyInput.Press(GameKey.All.Find(k => string.Equals(k.Name, rest, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no game key " + rest));
                    Frames(2); break;
                case "add": Add(rest); Frames(2); break;
                case "remove": Game.GameScene.RemoveWgoData(Object(rest)); Frames(2); break;
                // The zone is told of the change by hand; "remove" gets the same notification
                // inside RemoveWgoData.
                case "hide": WgoData hidden = Object(rest); hidden.IsHidden = true; hidden.WorldZoneData.NotifyWgoDataChanged(); Frames(2); break;
                case "give": case "take": Move(verb == "give", rest); Frames(2); break;
                case "craft": Craft(rest); Frames(2); break;
                // Waits 70 frames, the longest wait of any verb.
                case "press": Press(rest); Frames(70); break;
                case "place": Place(rest); Frames(2); break;
                // These five verbs act only when the required window is the last one shown;
                // otherwise Top throws and an error line is printed.
                case "mix": Top<UIAlchemyWindow>().SelectMix(rest); Frames(2); break;
                case "count": Top<UIAlchemyWindow>().CraftCount = int.Parse(rest, CultureInfo.InvariantCulture); Frames(2); break;
                case "start": Top<UIAlchemyWindow>().StartMix(); Frames(2); break;
                // The line counts ingredients from 1 and the window from 0: "ingredient 1" presses
                // index 0.
                case "ingredient": Top<UIAlchemyWindow>().PressIngredient(int.Parse(rest, CultureInfo.InvariantCulture) - 1); Frames(2); break;
                case "pick": Top<UIMultiInventoryWindow>().Pick(rest); Frames(2); break;
                default: throw new ArgumentException("unknown verb " + verb);
            }
        }

        public WgoData Object(string uid)
        {
            // The uid is either GUID text or a readable name passed through SaveFile.NameGuid, the
            // same mapping the world file uses, so a name from the world file finds its object
            // here.
            WgoData wgo = Game.GameSave.worldData.GetWgoData(new SGuid(Guid.TryParse(uid, out Guid g) ? g : SaveFile.NameGuid(uid)));
            if (wgo == null) throw new ArgumentException("no object " + uid);
            return wgo;
        }

        void Use(WgoData wgo) { Game.GameScene.Find(wgo).Interact(); }

        T Top<T>() where T : MonoBehaviour
        {
            // The last shown window is the top one; a window of another type gives null through
            // "as" and so the same error as no window at all.
            T window = LazyUI.Shown.LastOrDefault() as T;
            if (window == null) throw new InvalidOperationException("no " + typeof(T).Name + " is open on top");
            return window;
        }

        /// <summary>"craft UID CRAFT [COUNT]": the player works the workstation and starts the craft there.</summary>
        void Craft(string rest)
        {
            // Words: station uid, craft id, then an optional count that defaults to 1; further
            // words are ignored.
            string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 2) throw new ArgumentException("craft UID CRAFT [COUNT]");
            WgoData station = Object(p[0]);
            CraftDef def = GameBalance.Me.GetData<CraftDef>(p[1]) ?? throw new ArgumentException("no craft " + p[1]);
            CraftElement element = new CraftElement(def) { Count = p.Length > 2 ? int.Parse(p[2], CultureInfo.InvariantCulture) : 1 };
            // The player works the station only for the status check and the start; ClearWorker
            // afterwards keeps the station from staying worked.
            station.Worker = MainGame.PlayerController;
            // The status is taken before the start attempt so a refusal can say why; after a
            // successful start it is not used.
            CraftStatus status = station.CraftComponent.GetStartCraftStatus(element, station.GetCraftableMultiInventory(false));
            bool started = station.CraftComponent.TryStartCraft(element);
            station.ClearWorker();
            output.WriteLine(started ? "craft " + def.id + " x" + element.Count + " started at " + p[0] : "craft " + def.id + " refused: " + status);
        }

        /// <summary>"press BUILDING" in the building window or the town building window on top.</summary>
        void Press(string building)
        {
            // A building window on top takes precedence; otherwise the town building window must
            // be on top, or Top throws.
            if (LazyUI.Shown.LastOrDefault() is UIBuildingWindow window) window.Press(building);
            else Top<UITownBuildingWindow>().Press(building);
        }

        /// <summary>"place [free|taken]": tries the pending build pointer on a free or a taken spot.</summary>
        void Place(string spot)
        {
            WgoBuildPointer pointer = BuildManager.Me.Pointer ?? throw new InvalidOperationException("not in build mode");
            // Any word other than "taken", including none, marks the spot as free.
            pointer.SpotFree = spot != "taken";
            // One frame passes between marking the spot and trying the build.
            Frames(1);
            output.WriteLine(pointer.TryDoBuildAction() ? "placed " + pointer.BuildData.Definition.id : "placement refused");
        }

        /// <summary>"add UID OBJECT ZONE": a new storage appears in the world.</summary>
        void Add(string rest)
        {
            string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Word order is uid, definition, zone; Create takes the definition first, hence p[1]
            // before p[0].
            if (p.Length != 3) throw new ArgumentException("add UID OBJECT ZONE");
            // Objects added this way are never conveyors.
            WgoData wgo = SaveFile.Create(p[1], p[0], false);
            wgo.WorldZoneData = SaveFile.Zone(Game.GameSave.worldData, p[2]);
            Game.GameScene.AddWgoData(wgo, true);
        }

        /// <summary>"give ITEM" moves the player's stack into the open storage, "take ITEM" the storage's to the player.</summary>
        void Move(bool give, string item)
        {
            // The last chest window among those shown, even if another kind of window lies above
            // it.
            UIBaseChestWindow window = LazyUI.Shown.OfType<UIBaseChestWindow>().LastOrDefault() ?? throw new InvalidOperationException("no storage is open");
            // The first widget found in the hierarchy is searched for "give" (the player's side),
            // the second for "take".
            MultiInventoryWidget widget = window.GetComponentsInChildren<MultiInventoryWidget>()[give ? 0 : 1];
            UIItemCell cell = widget.Cells.FirstOrDefault(c => c.DisplayingItem != null && c.DisplayingItem.id == item) ?? throw new ArgumentException("no " + item + " there");
            // Calls the button's listeners directly, with no pointer position and no interactable
            // check.
            cell.GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>Clicks the visible control with that caption: the top window's controls first, then the IMGUI ones.</summary>
        void Click(string caption)
        {
            // Searches from the top window downwards, so the first match in the highest window
            // wins.
            foreach (MonoBehaviour window in Enumerable.Reverse(LazyUI.Shown))
                foreach (Selectable control in window.GetComponentsInChildren<Selectable>())
                    if (control.IsInteractable() && Captions(control).Contains(caption))
                    {
                        Vector3[] corners = new Vector3[4];
                        ((RectTransform)control.transform).GetWorldCorners(corners);
                        // Clicks the centre, halfway between the bottom-left corner (0) and the
                        // top-right corner (2): corners (100,50) and (300,90) give (200,70).
                        Input.Click(new Vector2((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f));
                        return;
                    }
            List<GUI.Control> drawn = GUI.Controls;
            // Labels and boxes are never clicked; a toggle drawn as "[ ] Name" or "[x] Name" is
            // matched by "Name" alone.
            GUI.Control gui = drawn.FirstOrDefault(c => c.Enabled && c.Kind != "label" && c.Kind != "box" && (c.Caption == caption || c.Caption == "[ ] " + caption || c.Caption == "[x] " + caption));
            int label = drawn.FindIndex(c => c.Kind == "label" && c.Caption == caption);
            // A caption that is only a label selects the text field drawn right after it, so a
            // field can be clicked by its label.
            if (gui == null && label >= 0 && label + 1 < drawn.Count && drawn[label + 1].Kind == "textfield") gui = drawn[label + 1];
            if (gui == null) throw new ArgumentException("nothing to click: " + caption);
            // IMGUI rects count y from the top and the click from the bottom: on a 600-pixel
            // screen a centre at y 20 is clicked at y 580.
            Input.Click(new Vector2(gui.ScreenRect.center.x, UnityEngine.Screen.height - gui.ScreenRect.center.y));
        }

        static List<string> Captions(Component control)
        {
            // Only active, non-empty texts, in hierarchy order.
            List<string> texts = control.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy && t.text.Length > 0).Select(t => t.text).ToList();
            List<string> result = new List<string>();
            // Two captions: the first text alone and all texts joined by spaces, so "Take" and
            // "All" give "Take" and "Take All"; with no text the list is empty and nothing
            // matches.
            if (texts.Count > 0) { result.Add(texts[0]); result.Add(string.Join(" ", texts)); }
            return result;
        }

        /// <summary>The screen: the shown windows and what they show, the IMGUI controls, the focused control and the
        /// storages' contents.</summary>
        public string Screen()
        {
            var sb = new System.Text.StringBuilder();
            foreach (MonoBehaviour window in LazyUI.Shown)
            {
                // The last shown window is marked as the top one; a window in item-selection mode
                // is marked as choosing.
                sb.AppendLine("window " + window.GetType().Name + (window == LazyUI.Shown.Last() ? " (top)" : "")
                    + (window is IItemSelection choosing && choosing.IsItemSelectionModActive ? " choosing an item" : ""));
                if (window is UIBaseChestWindow)
                    foreach (Transform panel in window.transform.Find("Container"))
                    {
                        // Each child of "Container" is one panel with a Header text and an
                        // inventory widget; the line lists the labels of its filled cells.
                        TMP_Text header = panel.Find("Header").GetComponentsInChildren<TMP_Text>()[0];
                        MultiInventoryWidget cells = panel.GetComponentsInChildren<MultiInventoryWidget>()[0];
                        sb.AppendLine("  " + header.text + ": " + string.Join(", ", cells.Cells.Where(c => c.DisplayingItem != null).Select(c => c.Label.text)));
                    }
                if (window is UIBuildingWindow building)
                    foreach (UIBuildingWidgetData w in building.Widgets)
                        sb.AppendLine("  " + w.BuildData.Definition.id + ": " + Needs(w.Needs, w.MultiInventory, 1) + (w.CanBuild(w.BuildData, w.Needs) ? " - can build" : " - cannot build"));
                if (window is UITownBuildingWindow town)
                    foreach (UITownBuildingWidgetData w in town.Widgets) sb.AppendLine("  " + w.Definition.id + ": " + Needs(w.Needs, w.MultiInventory, 1));
                if (window is UIAlchemyWindow alchemy)
                    sb.AppendLine("  mix " + alchemy.MixId + " x" + alchemy.CraftCount + ": " + string.Join(", ", alchemy.Rows.Select(r => r.cell.DisplayingItem.id + " " + r.CountText)));
                if (window is UIMultiInventoryWindow picker)
                    foreach (InventoryWidgetDataBase inventory in picker.Data.MultiInventoryWidgetData.Inventories)
                        sb.AppendLine("  " + (inventory.Inventory.Owner == null ? "player" : inventory.Inventory.Owner.id) + ": "
                            + string.Join(", ", inventory.Inventory.Data.Inventory.Where(i => inventory.Available == null || inventory.Available(i)).Select(i => i.id + " x" + i.Count)));
                List<string> controls = new List<string>();
                // The container and the button-tips holder are left out here; the tips get their
                // own line below.
                foreach (Transform child in window.transform)
                    if (child.name != "Container" && child.GetComponent<LazyButtonTipsStr>() == null) Describe(child, controls);
                if (controls.Count > 0) sb.AppendLine("  " + string.Join("  ", controls));
                LazyButtonTipsStr tips = window.GetComponentsInChildren<LazyButtonTipsStr>().FirstOrDefault();
                if (tips != null && tips.Shown.Length > 0) sb.AppendLine("  button tips: " + tips.Shown);
            }
            // Boxes and scroll views are left out; labels appear plain, text fields in braces,
            // other controls in brackets with "(off)" when disabled.
            List<GUI.Control> gui = GUI.Controls.Where(c => c.Kind != "box" && c.Kind != "scrollview").ToList();
            if (gui.Count > 0)
                sb.AppendLine("toolbar: " + string.Join("  ", gui.Select(c => c.Kind == "label" ? c.Caption : c.Kind == "textfield" ? "{" + c.Caption + "}" : "[" + c.Caption + "]" + (c.Enabled ? "" : "(off)"))));
            GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            if (selected != null) sb.AppendLine("selected: " + selected.name);
            foreach (MonoBehaviour window in LazyUI.Shown)
                foreach (GamepadNavigationItem item in window.GetComponentsInChildren<GamepadNavigationItem>())
                    if (item.focusFrame != null && item.focusFrame.activeInHierarchy) sb.AppendLine("pad focus: " + (Captions(item).FirstOrDefault() ?? "empty cell"));
            WorldData world = Game.GameSave.worldData;
            // Zones and scene data are parallel lists matched by index, as SaveFile adds one scene
            // for each zone.
            for (int i = 0; i < world.zones.Count; i++)
            {
                WorldZoneData zone = world.zones[i];
                // The localized name is shown only when it is not empty.
                string name = LLBase.L(zone.id);
                sb.AppendLine("zone " + zone.id + (name.Length > 0 ? " (" + name + ")" : "") + (zone.IsActive ? "" : " inactive"));
                foreach (WgoData wgo in world.gameSceneDataList[i].wgoDataList)
                {
                    CraftElementBase craft = wgo.CraftComponent.CurrentCraftElement;
                    TownBuildingWgoComponent place = wgo.TownBuildingWgoComponent;
                    string state = (craft == null ? "" : " crafting " + craft.CraftId + " x" + craft.Count)
                        + (place == null ? "" : " building " + (place.IsActive ? place.TownBuildingDef.id : "none"));
                    // Listed are objects with an inventory, a craft or building state, or no
                    // interaction at all; others are left out.
                    if (wgo.Definition.inventorySize > 0 || state.Length > 0 || wgo.Definition.interactionType == WGODef.InteractionType.None)
                        sb.AppendLine("  " + wgo.id + (wgo.IsHidden ? " hidden" : "") + (wgo.IsInteractable ? "" : " locked") + state + ": " + GameUI.Describe(wgo.Inventory.Data));
                }
            }
            if (BuildManager.Me.Pointer != null) sb.AppendLine("build mode: " + BuildManager.Me.Pointer.BuildData.Definition.id);
            if (Game.GameSave.flags.Count > 0) sb.AppendLine("flags: " + string.Join(", ", Game.GameSave.flags));
            if (MainGame.PlayerController.ControlTaken.Count > 0) sb.AppendLine("control taken: " + string.Join(", ", MainGame.PlayerController.ControlTaken));
            sb.AppendLine("player: " + GameUI.Describe(MainGame.PlayerData.inventory.Data));
            return sb.ToString();
        }

        static string Needs(List<NeedItemData> needs, MultiInventory inventory, int count)
        { return string.Join(", ", needs.Select(n => n.Id + " " + inventory.GetTotalCount(n.Id) + "/" + n.GetCount(null) * count)); }

        static void Describe(Transform t, List<string> into)
        {
            // An inactive object hides its whole subtree.
            if (!t.gameObject.activeInHierarchy) return;
            Selectable control = t.GetComponent<Selectable>();
            // An input field shows its text in braces, or its placeholder while it is empty.
            if (control is TMP_InputField field) { into.Add("{" + (field.text.Length > 0 ? field.text : ((TMP_Text)field.placeholder).text) + "}"); return; }
            // A control with no other Selectable below it is a leaf: it yields "[all its texts]"
            // (the second caption, hence Skip(1)) and nothing deeper; a control with no text
            // yields "[]".
            if (control != null && control.GetComponentsInChildren<Selectable>().Length == 1)
            {
                // Item cells are left out, as their contents are listed elsewhere.
                if (control.GetComponent<UIItemCell>() == null) into.Add("[" + string.Join(" ", Captions(control).Skip(1)) + "]" + (control.IsInteractable() ? "" : "(off)"));
                return;
            }
            // Anything else adds its own non-empty text, then its children are described in order.
            TMP_Text text = t.GetComponent<TMP_Text>();
            if (text != null && text.text.Length > 0) into.Add(text.text);
            foreach (Transform child in t) Describe(child, into);
        }
    }
}
