/*
 * Drives the alchemy mix through text commands in a world where the player holds one stick and a
 * stone chest in another zone holds seed oil, a flask and a leather bag. Each test builds a fresh
 * Game, issues commands, then checks chest contents, the player's inventory and which windows stay
 * shown.
 */
using System.Linq;
using LazyBearTechnology;
using Xunit;

namespace LinkedStorage.Tests
{
    /// <summary>
    /// Joins the game collection so GameFixture loads the plugin once before these tests; with
    /// parallelization disabled for the assembly, tests sharing static game state run one at a
    /// time.
    /// </summary>
    [Collection("game")]
    public class AlchemyTests
    {
        static readonly string[] World =
        {
            "zone farm", "zone mine", "player farm items=stick:1",
            "object lab alchemy_mix farm",
            "object b stone_chest mine items=seed_oil:3,alchemy_flask:1,leather_bag(stick:2;alchemy_flask:2)",
        };

        [Fact]
        public void TheSeedOilMixStartsFromEveryStorage()
        {
            var game = new Game(World);
            // Three mixes need three seed oil, all in b, and three sticks: one from the player and
            // two from the bag; the expected contents after start show the chest's flask and the
            // bag's two flasks spent too.
            game.Do("use lab", "mix mix:seed_oil:stick", "count 3");
            Assert.Contains("mix mix:seed_oil:stick x3: seed_oil 3/3, stick 3/3", game.Screen());
            game.Do("start");
            Assert.Equal("mix:seed_oil:stick", game.Session.Object("lab").CraftComponent.CurrentCraftElement.CraftId);
            Assert.Equal("leather_bag[]", game.Contents("b"));
            Assert.Equal("", GameUI.Describe(MainGame.PlayerData.inventory.Data));
            Assert.Null(game.Session.Object("lab").Worker);
            Assert.Empty(LazyUI.Shown);
        }

        [Fact]
        public void AShortfallLeavesEveryStackAsItWas()
        {
            var game = new Game(World);
            // Four mixes need four of each ingredient but only three exist across all linked
            // stocks, so nothing may be taken.
            game.Do("use lab", "mix mix:seed_oil:stick", "count 4", "start");
            Assert.Equal("seed_oil x3, alchemy_flask x1, leather_bag[stick x2, alchemy_flask x2]", game.Contents("b"));
            Assert.Equal("stick x1", GameUI.Describe(MainGame.PlayerData.inventory.Data));
            Assert.Null(game.Session.Object("lab").CraftComponent.CurrentCraftElement);
            Assert.Contains("mix mix:seed_oil:stick x4: seed_oil 3/4, stick 3/4", game.Screen());
        }

        [Fact]
        public void ThePickerListsTheLinkedInventories()
        {
            var game = new Game(World);
            game.Do("use lab", "mix mix:seed_oil:stick", "ingredient 1");
            var picker = LazyUI.GetWindow<UIMultiInventoryWindow>();
            Assert.Contains(game.Session.Object("b").Inventory, picker.Data.MultiInventory.inventoryList);
            Assert.Contains("  stone_chest: seed_oil x3", game.Screen());
            game.Do("pick seed_oil");
            Assert.Equal("mix:seed_oil:stick", LazyUI.GetWindow<UIAlchemyWindow>().MixId);
            Assert.Single(LazyUI.Shown);
        }
    }
}
