/*
 * Drives the sidebar with gamepad commands on a world of three storages, reading the focused
 * control from the screen's pad focus lines. Each test that turns the pad on turns it off in
 * finally so later tests run without it.
 */
using System.Linq;
using LazyBearTechnology;
using Xunit;

namespace LinkedStorage.Tests
{
    [Collection("game")]
    public class GamepadTests
    {
        static readonly string[] World =
        {
            "zone farm", "zone village", "player farm items=stick:3",
            "object a wooden_chest farm items=stone:1", "object b stone_chest farm", "object c wooden_chest village",
        };

        /// <summary>
        /// Substring(11) strips the eleven-character "pad focus: " prefix; several focus lines are
        /// joined with a bar.
        /// </summary>
        static string Focus(Game game) { return string.Join("|", game.Screen().Split('\n').Where(l => l.StartsWith("pad focus: ")).Select(l => l.Substring(11))); }

        [Fact]
        public void LeftFromTheFirstCellEntersTheSidebarAndSelectSwitchesTheStorage()
        {
            var game = new Game(World);
            game.Do("pad on", "open a");
            try
            {
                Assert.Equal("stick x3", Focus(game));
                // Left from the first cell enters the sidebar on the open chest; two Downs and
                // Select open c, third of three, and Right returns to the first cell.
                game.Do("pad Left");
                Assert.Equal("Wooden chest #1", Focus(game));
                game.Do("pad Down");
                Assert.Equal("v Village", Focus(game));
                game.Do("pad Down", "pad Select");
                Assert.Contains("Wooden chest #2", Focus(game));
                Assert.Contains("Storage 3/3", game.Screen());
                game.Do("pad Right");
                Assert.Equal("stick x3", Focus(game));
            }
            finally { game.Do("pad off"); }
        }

        [Fact]
        public void BackClosesAPopupAndReturnsToItsButtonThenClosesTheWindow()
        {
            var game = new Game(World);
            // Six Ups from a's row reach the location button; the first Back closes its popup and
            // refocuses the button, and only a second Back closes the window.
            game.Do("pad on", "open a", "pad Left", "pad Up", "pad Up", "pad Up", "pad Up", "pad Up", "pad Up");
            try
            {
                Assert.Equal("Location: All  v", Focus(game));
                game.Do("pad Select");
                Assert.Equal("All locations", Focus(game));
                game.Do("pad Back");
                Assert.Equal("Location: All  v", Focus(game));
                Assert.DoesNotContain("Choose location", game.Screen());
                game.Do("pad Back");
                Assert.Empty(LazyUI.Shown);
            }
            finally { game.Do("pad off"); }
        }

        [Fact]
        public void TheWindowsKeysWaitWhileTheSearchFieldHasFocus()
        {
            var game = new Game(World);
            // While the search field has focus, the pad's move-all action leaves a unchanged;
            // after Escape it moves the player's three sticks into a.
            game.Do("open a", "click Click to search containers...", "pad MoveAllItemsFromPlayer");
            Assert.Equal("stone x1", game.Contents("a"));
            game.Do("key Escape", "pad MoveAllItemsFromPlayer");
            Assert.Equal("stone x1, stick x3", game.Contents("a"));
        }
    }
}
