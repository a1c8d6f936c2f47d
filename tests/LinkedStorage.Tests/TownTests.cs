/*
 * Drives the town build post through scripted worlds. A signboard plot sits in the farm and a
 * chest stands in the village, holding planks and a bag of stone and iron. Game.Do plays the
 * input, and Screen and Contents read back the offered costs and the remaining storage. Costs are
 * shown as available/needed, and payment is taken across every storage. Direct BuildPostSession
 * tests check which definitions a session allows, and that a busy session ignores a press.
 */
using System.Collections.Generic;
using LazyBearTechnology;
using Xunit;

namespace LinkedStorage.Tests
{
    [Collection("game")]
    public class TownTests
    {
        static readonly string[] World =
        {
            "zone farm", "zone village", "player farm items=stick:1",
            "object place town_place farm", "object shop t_b_signboard_house farm",
            "object b stone_chest village items=plank:6,leather_bag(stone:2;iron:1)",
        };

        /// <summary>
        /// Returns the id of the plot's built definition, or "none" while nothing is active.
        /// </summary>
        static string Building(Game game, string uid)
        {
            var place = game.Session.Object(uid).TownBuildingWgoComponent;
            return place.IsActive ? place.TownBuildingDef.id : "none";
        }

        [Fact]
        public void ATownBuildingPaysFromEveryStorageExactlyOnce()
        {
            var game = new Game(World);
            game.Do("use place");
            // The chest holds 6 planks against 3 needed, and the bag holds 2 stone against 2
            // needed, so payment leaves 3 planks and only the iron in the bag.
            Assert.Contains("house: plank 6/3, stone 2/2", game.Screen());
            game.Do("press house");
            Assert.Equal("house", Building(game, "place"));
            Assert.Equal("plank x3, leather_bag[iron x1]", game.Contents("b"));
            // Nothing may still hold player control once the commit ends.
            Assert.Empty(MainGame.PlayerController.ControlTaken);
        }

        [Fact]
        public void ALevelUpPaysFromEveryStorage()
        {
            var game = new Game(World);
            game.Do("use place", "press house", "use place");
            // Upgrading takes 2 of the 3 planks left and the bag's last iron, leaving 1 plank and
            // an empty bag.
            Assert.Contains("house_2: plank 3/2, iron 1/1", game.Screen());
            game.Do("press house_2");
            Assert.Equal("house_2", Building(game, "place"));
            Assert.Equal("plank x1, leather_bag[]", game.Contents("b"));
        }

        [Fact]
        public void ACommitThePluginRefusesTakesNothingAndGivesControlBack()
        {
            var game = new Game(World);
            // shed is not in the offered menu, so the press is refused: no building, storage and
            // player inventory unchanged.
            game.Do("use place", "press shed");
            Assert.Equal("none", Building(game, "place"));
            Assert.Equal("plank x6, leather_bag[stone x2, iron x1]", game.Contents("b"));
            Assert.Equal("stick x1", GameUI.Describe(MainGame.PlayerData.inventory.Data));
            Assert.Empty(MainGame.PlayerController.ControlTaken);
        }

        [Fact]
        public void AMerchantBuildIsNotLinked()
        {
            var game = new Game(World);
            game.Do("use shop");
            // The merchant's build shows 0 planks available, so the chest is not counted there,
            // and pressing does not build.
            Assert.Contains("Bakery_t1: plank 0/1", game.Screen());
            game.Do("press Bakery_t1");
            Assert.Equal("none", Building(game, "shop"));
            Assert.Equal("plank x6, leather_bag[stone x2, iron x1]", game.Contents("b"));
        }

        [Fact]
        public void SessionsRefuseBusyPressesUnofferedBuildingsAndOtherUpgrades()
        {
            var game = new Game(World);
            var place = game.Session.Game.GameScene.Find(game.Session.Object("place"));
            TownBuildingDef Def(string id) { return GameBalance.Me.GetData<TownBuildingDef>(id); }
            // A session allows only the definitions in its TownMenu.
            var session = new BuildPostSession(place, MainGame.PlayerData, null) { TownMenu = new List<TownBuildingDef> { Def("house") } };
            Assert.True(session.Allowed(Def("house")));
            Assert.False(session.Allowed(Def("shed")));
            bool pressed = false;
            // While Busy, Start never calls the commit callback.
            session.Busy = true;
            TownPostPayment.Start(session, Def("house"), new List<NeedItemData>(), (d, n) => pressed = true);
            Assert.False(pressed);
            // The house is built directly so the upgrade session has a current building to upgrade
            // from.
            game.Session.Object("place").TownBuildingWgoComponent.Build(Def("house"));
            var upgrade = new BuildPostSession(place, MainGame.PlayerData, null) { TownUpgrade = true };
            // An upgrade session allows house_2 but rejects both a plain build (shed) and a
            // merchant build (Bakery_t1).
            Assert.True(upgrade.Allowed(Def("house_2")));
            Assert.False(upgrade.Allowed(Def("shed")));
            Assert.False(upgrade.Allowed(Def("Bakery_t1")));
        }
    }
}
