/*
 * Checks that workstations and build desks can pay from storages other than the player's, using a
 * world where chest b in another zone holds sticks, planks and a leather bag of stone and iron.
 * Scenario tests go through text commands; later tests call BuildPostStock, BuildPostPolicy and
 * BuildPostSession directly on objects from the same world. SharedCrafting is read through
 * Traverse and restored in finally blocks because the plugin instance is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LazyBearTechnology;
using Xunit;

namespace LinkedStorage.Tests
{
    [Collection("game")]
    public class ConstructionTests
    {
        static readonly string[] World =
        {
            "zone farm", "zone village", "player farm items=plank:1",
            "object bench workbench farm", "object desk build_desk farm", "object sign repair_sign_shop farm",
            "object a wooden_chest farm items=stone:1", "object b stone_chest village items=stick:5,plank:3,leather_bag(stone:2;iron:1)",
        };

        [Fact]
        public void AWorkstationCraftsFromARemoteStorage()
        {
            var game = new Game(World);
            // Two crafts took four of b's five sticks, two each; with SharedCrafting off, a fresh
            // world has only the player's single plank and the craft is refused.
            Assert.Contains("craft plank_from_sticks x2 started at bench", game.Do("craft bench plank_from_sticks 2"));
            Assert.StartsWith("stick x1,", game.Contents("b"));
            var shared = Traverse.Create(Plugin.Instance).Field("SharedCrafting").GetValue<ConfigEntry<bool>>();
            shared.Value = false;
            try { Assert.Contains("refused: NotEnoughItems", new Game(World).Do("craft bench plank_from_sticks 1")); }
            finally { shared.Value = true; }
        }

        [Fact]
        public void AScriptBuildingTakesExactlyItsCostAndRunsItsScript()
        {
            var game = new Game(World);
            // The bell takes two stone and one iron: a's stone, plus one stone and the iron from
            // the bag, while the chest's own sticks and planks stay; b's inventory records the
            // removed iron, and a second press takes nothing more.
            game.Do("use desk", "press bell");
            Assert.Equal("", game.Contents("a"));
            Assert.Equal("stick x5, plank x3, leather_bag[stone x1]", game.Contents("b"));
            Assert.Contains("bell_rung", game.Session.Game.GameSave.flags);
            Assert.Contains(game.Session.Object("b").Inventory.Removed, i => i.id == "iron" && i.Count == 1);
            game.Do("press bell");
            Assert.Equal("stick x5, plank x3, leather_bag[stone x1]", game.Contents("b"));
        }

        [Fact]
        public void APlacedBuildingPaysAtPlacementAndIsListedAtOnce()
        {
            var game = new Game(World);
            // Choosing small_chest takes nothing yet; a refused placement keeps the player's
            // plank, a successful one takes that plank and one of b's, and the new chest is then
            // counted with a and b.
            game.Do("use desk", "press small_chest");
            Assert.Equal("stick x5, plank x3, leather_bag[stone x2, iron x1]", game.Contents("b"));
            Assert.Contains("placement refused", game.Do("place taken"));
            Assert.Equal("plank x1", GameUI.Describe(MainGame.PlayerData.inventory.Data));
            Assert.Contains("placed small_chest", game.Do("place free"));
            Assert.Equal("", GameUI.Describe(MainGame.PlayerData.inventory.Data));
            Assert.Equal("stick x5, plank x2, leather_bag[stone x2, iron x1]", game.Contents("b"));
            game.Do("open a");
            Assert.Contains("3 total", game.Screen());
        }

        [Fact]
        public void APlacementThatFailsAfterPaymentPutsEveryItemBack()
        {
            var game = new Game(World);
            game.Do("use desk", "press small_chest");
            var pointer = BuildManager.Me.Pointer;
            // Swaps in a definition with an unknown object id but the same needs, so the build
            // action throws after payment; every source must get its items back.
            var broken = new BuildingDef { id = "small_chest", wgoId = "no_such_object", needs = pointer.BuildData.Definition.needs };
            Traverse.Create(pointer).Field("building").SetValue(broken);
            Assert.Throws<FormatException>(() => pointer.TryDoBuildAction());
            Assert.Equal("plank x1", GameUI.Describe(MainGame.PlayerData.inventory.Data));
            Assert.Equal("stone x1", game.Contents("a"));
            Assert.Equal("stick x5, plank x3, leather_bag[stone x2, iron x1]", game.Contents("b"));
            // Build mode is ended on BuildManager.Me, which later tests share.
            BuildManager.Me.DisableBuildMode();
        }

        /// <summary>
        /// A need with an empty item id and two alternative ids is a group not yet resolved to one
        /// item.
        /// </summary>
        static NeedItemData Group(string a, string b, int count)
        {
            var need = new NeedItemData("", count);
            need.alternatives.AddRange(new[] { a, b });
            return need;
        }

        [Fact]
        public void StockRefusesUnresolvedGroupsAndNegativeCostsAndCountsBags()
        {
            var game = new Game(World);
            // Freeze rejects an unresolved group and a negative count and drops zero-count needs,
            // so only stone:2 remains.
            Assert.Throws<InvalidOperationException>(() => BuildPostStock.Freeze(new List<NeedItemData> { Group("stone", "plank", 1) }));
            Assert.Throws<InvalidOperationException>(() => BuildPostStock.Freeze(new List<NeedItemData> { new NeedItemData("stone", -1) }));
            Assert.Equal(new[] { "stone:2" }, BuildPostStock.Freeze(new List<NeedItemData> { new NeedItemData("stone", 2), new NeedItemData("iron", 0) }).Select(n => n.ToString()));
            var sources = new MultiInventory();
            sources.inventoryList.Add(game.Session.Object("b").Inventory);
            // Plan gives null rather than a payment for a group, a negative count, or more than
            // the stock holds: b has only the bag's two stone.
            Assert.Null(BuildPostStock.Plan(sources, new List<NeedItemData> { Group("stone", "plank", 1) }));
            Assert.Null(BuildPostStock.Plan(sources, new List<NeedItemData> { new NeedItemData("stone", -1) }));
            Assert.Null(BuildPostStock.Plan(sources, new List<NeedItemData> { new NeedItemData("stone", 3) }));
            var payment = BuildPostStock.Plan(sources, new List<NeedItemData> { new NeedItemData("stone", 2), new NeedItemData("stick", 1) });
            // Reserving two stone and one stick empties the bag's stone and takes one stick from
            // the chest itself.
            Assert.True(payment.Reserve());
            Assert.Equal("stick x4, plank x3, leather_bag[iron x1]", game.Contents("b"));
        }

        [Fact]
        public void PolicyLinksBuildersAndTownPlacesButNotMerchantPostsOrWithSharedCraftingOff()
        {
            // Adds a town place and a signboard house; Find maps a session object to its Wgo in
            // the scene.
            var game = new Game(World.Concat(new[] { "object place town_place farm", "object shop t_b_signboard_house farm" }).ToArray());
            Wgo Find(string uid) { return game.Session.Game.GameScene.Find(game.Session.Object(uid)); }
            Assert.True(BuildPostPolicy.Enabled(Find("desk")));
            Assert.True(BuildPostPolicy.Enabled(Find("place")));
            // The repair sign, the signboard house and the workbench are not build posts; the desk
            // is, until SharedCrafting is off.
            Assert.False(BuildPostPolicy.Enabled(Find("sign")));
            Assert.False(BuildPostPolicy.Enabled(Find("shop")));
            Assert.False(BuildPostPolicy.Enabled(Find("bench")));
            var shared = Traverse.Create(Plugin.Instance).Field("SharedCrafting").GetValue<ConfigEntry<bool>>();
            shared.Value = false;
            try { Assert.False(BuildPostPolicy.Enabled(Find("desk"))); }
            finally { shared.Value = true; }
        }

        [Fact]
        public void SessionsAllowTheBuildersListUpToTheLimitAndRemovals()
        {
            var game = new Game(World.Concat(new[] { "object w well farm" }).ToArray());
            var desk = game.Session.Game.GameScene.Find(game.Session.Object("desk"));
            var session = new BuildPostSession(desk, MainGame.PlayerData, null);
            BuildData Build(string id) { return new BuildData(GameBalance.Me.GetData<BuildingDef>(id)); }
            // small_chest is allowed but well is not, though both are defined buildings; an
            // unknown tower is refused unless its mode is Remove, and once the desk is not
            // interactable even small_chest is refused.
            Assert.True(session.Allowed(Build("small_chest")));
            Assert.False(session.Allowed(Build("well")));
            Assert.False(session.Allowed(new BuildData(new BuildingDef { id = "tower" })));
            Assert.True(session.Allowed(new BuildData(new BuildingDef { id = "tower", mode = BuildingDef.BuildingMode.Remove })));
            game.Session.Object("desk").IsInteractable = false;
            Assert.False(session.Allowed(Build("small_chest")));
        }
    }
}
