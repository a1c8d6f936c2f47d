/*
 * Exercises the storage browser in a world with storages in four zones, some hidden, locked,
 * sharing another chest's storage, of non-chest types or in an inactive zone. Commands page with
 * keys, click sidebar or toolbar captions, type text and advance frames. Helpers read the chest
 * behind the last shown chest window, so results compare as window type plus unique id. Config
 * entries and private flags a test changes are restored in finally blocks because the plugin
 * instance is shared across tests.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using Xunit;

namespace LinkedStorage.Tests
{
    [Collection("game")]
    public class BrowserTests
    {
        static readonly string[] World =
        {
            "zone farm", "zone village", "zone cellar", "zone quarry inactive",
            "player farm items=stick:3",
            "object a wooden_chest farm items=stick:1", "object b stone_chest farm",
            "object hid wooden_chest farm hidden", "object lock wooden_chest farm locked",
            "object shelf display_shelf farm", "object crate empty_crate farm",
            "object c wooden_chest village items=plank:2", "object alias wooden_chest village shares=c",
            "object bags garden_bags_storage_1 village", "object out conveyor_chest_out cellar",
            "object far stone_chest quarry",
        };

        static string Open(Game game)
        {
            // Takes the last shown chest window and reads its private data field through Harmony's
            // Traverse to reach the chest's unique id.
            var window = LazyUI.Shown.OfType<UIBaseChestWindow>().Last();
            return window.GetType().Name + ":" + Traverse.Create(window).Field("data").GetValue<UIBaseChestWindowData>().Chest.UniqueId;
        }

        static string Name(Game game, string uid, string window) { return window + ":" + game.Session.Object(uid).UniqueId; }

        [Fact]
        public void PagingOpensEachEligibleStorageOnceInZoneIdUidOrder()
        {
            var game = new Game(World);
            game.Do("open a");
            var seen = new List<string>();
            // Five steps from a come back to a, so exactly five storages are in the cycle; the
            // hidden, locked, shelf, crate and alias objects and the inactive zone's chest never
            // appear, and garden bags and the conveyor output open their own window types.
            for (int i = 0; i < 5; i++) { game.Do("key PageDown"); seen.Add(Open(game)); }
            Assert.Equal(new[] { Name(game, "bags", "UIConveyorVegetablesChestWindow"), Name(game, "c", "UIChestWindow"), Name(game, "out", "UIConveyorChestWindow"),
                Name(game, "b", "UIChestWindow"), Name(game, "a", "UIChestWindow") }, seen);
            game.Do("key PageUp");
            Assert.Equal(Name(game, "b", "UIChestWindow"), Open(game));
            Assert.Single(LazyUI.Shown);
        }

        [Fact]
        public void NoPagingWhileAConveyorWindowChoosesAnItem()
        {
            var game = new Game(World);
            // While the conveyor window's item chooser is open, PageDown is ignored; once Escape
            // closes the chooser, paging resumes from out to b.
            game.Do("open out", "click Choose item", "key PageDown");
            Assert.Equal(Name(game, "out", "UIConveyorChestWindow"), Open(game));
            game.Do("key Escape", "key PageDown");
            Assert.Equal(Name(game, "b", "UIChestWindow"), Open(game));
        }

        [Fact]
        public void TheSidebarFiltersAndOpensAStorageFromItsList()
        {
            var game = new Game(World);
            // Village (2) counts only c and bags, because alias shares c's storage.
            string log = game.Do("open a", "click Location: All  v", "click Village (2)");
            Assert.Contains("Storage sidebar attached to UIChestWindow", log);
            string screen = game.Screen();
            Assert.Contains("[Location: Village  v]", screen);
            Assert.Contains("Storage 1/2  |  5 total  |  * open", screen);
            game.Do("click Wooden chest #2");
            Assert.Equal(Name(game, "c", "UIChestWindow"), Open(game));
            game.Do("click Click to search containers...", "type zzz");
            Assert.Contains("No matches. Try Reset.", game.Screen());
            // Hide collapses the sidebar to a Linked Storage tab with no Reset button; clicking
            // the tab restores it, and Close shuts the chest window itself.
            game.Do("click Reset", "click Hide");
            Assert.Contains("[Linked Storage >]", game.Screen());
            Assert.DoesNotContain("[Reset]", game.Screen());
            game.Do("click Linked Storage >", "click Close");
            Assert.Empty(LazyUI.Shown);
        }

        [Fact]
        public void TypingOutsideTheSearchFieldChangesNothing()
        {
            var game = new Game(World);
            // Text typed before the search field is clicked leaves the position at 3/5; after
            // Escape leaves the field, later typing keeps the village filter and a stays marked
            // outside it.
            game.Do("open a", "type zzz");
            Assert.Contains("Storage 3/5", game.Screen());
            game.Do("click Click to search containers...", "type village", "key Escape", "type zzz");
            Assert.Contains("{village}", game.Screen());
            Assert.Contains("Outside filter  |  5 total", game.Screen());
            Assert.Single(LazyUI.Shown);
        }

        [Fact]
        public void TheToolbarPagesAndFiltersWhenTheSidebarIsOff()
        {
            // Turning off codexLayout makes the window show the toolbar instead of the sidebar.
            var layout = Traverse.Create(Plugin.Instance).Field("codexLayout").GetValue<ConfigEntry<bool>>();
            layout.Value = false;
            try
            {
                var game = new Game(World);
                game.Do("open a", "click Next >");
                Assert.Equal(Name(game, "bags", "UIConveyorVegetablesChestWindow"), Open(game));
                game.Do("click Stone chest (1)");
                Assert.Equal(Name(game, "b", "UIChestWindow"), Open(game));
                game.Do("click All types", "click Search", "type bags", "click Jump to storage", "click Garden bags #1   |   Village   |   0/8 slots");
                Assert.Equal(Name(game, "bags", "UIConveyorVegetablesChestWindow"), Open(game));
                Assert.Contains(GUI.Controls, c => c.Caption == "1 / 1    Garden bags #1  |  Village  |  0/8 slots");
                var next = GUI.Controls.First(c => c.Caption == "Next >").ScreenRect;
                // GUI rectangles have a top-left origin while the raycast takes a screen point
                // with a bottom-left origin, hence height minus y; the object hit at the Next
                // button's center must be the one named Shield.
                Assert.Equal("Shield", UnityEngine.EventSystems.EventSystem.RaycastAll(new Vector2(next.center.x, UnityEngine.Screen.height - next.center.y)).gameObject.name);
            }
            finally { layout.Value = true; }
        }

        [Fact]
        public void AStorageAddedOrHiddenWhilePlayingIsListedAtTheNextRefresh()
        {
            var game = new Game(World);
            // Each frames 31 gives the list a refresh after a change: adding new makes 6, hiding
            // new and removing bags makes 4, and adding other makes 5 even while the location
            // filter shows only Village.
            game.Do("open a", "frames 60", "add new wooden_chest farm", "frames 31");
            Assert.Contains("6 total", game.Screen());
            game.Do("hide new", "remove bags", "frames 31");
            Assert.Contains("4 total", game.Screen());
            game.Do("click Location: All  v", "click Village (1)", "add other stone_chest farm", "frames 31");
            Assert.Contains("5 total", game.Screen());
        }

        [Fact]
        public void AWindowLayoutTheSidebarDoesNotSupportFallsBackToTheToolbar()
        {
            var game = new Game(World);
            var window = LazyUI.GetWindow<UIChestWindow>();
            // Scaling the Container to 0.9 gives a geometry the sidebar rejects, so opening a logs
            // the InvalidOperationException and keeps the toolbar with its Next button.
            window.transform.Find("Container").localScale = new Vector3(.9f, .9f, 1f);
            // The finally resets the plugin's private codexFailed field to false so later tests
            // start with it cleared.
            try
            {
                string log = game.Do("open a");
                Assert.Contains("Storage sidebar unavailable; using the existing storage toolbar. System.InvalidOperationException: Unsupported inventory container geometry.", log);
                Assert.Null(window.transform.Find("LinkedStorage.Sidebar"));
                Assert.Contains(GUI.Controls, c => c.Caption == "Next >");
            }
            finally { Traverse.Create(Plugin.Instance).Field("codexFailed").SetValue(false); }
        }
    }
}
