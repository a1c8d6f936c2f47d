/*
 * Checks the pure layout helpers: the scale percent policy, fitting a box on the canvas, and
 * controller focus moving between sidebar controls placed by coordinates. No game world is built,
 * so the class is not in the game collection.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace LinkedStorage.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void AnUnknownScalePercentBecomes100()
        {
            Assert.Equal(125, ScalePolicy.Normalize(125));
            Assert.Equal(100, ScalePolicy.Normalize(90));
        }

        [Fact]
        public void TheFitNeverExceedsThePreferredScaleAndKeepsTheBoxOnScreen()
        {
            var small = CanvasFit.Calculate(1920, 1080, new LayoutBox(-300, -200, 300, 200), 150);
            Assert.Equal(1.5f, small.Scale, 3);
            // The box spans 1600 units on a 1000-wide screen, so 125% cannot fit; the scaled box
            // plus offset X must lie within 46% of the width either side of center.
            var wide = CanvasFit.Calculate(1000, 800, new LayoutBox(-200, -100, 1400, 100), 125);
            Assert.True(wide.Scale < 1.25f);
            Assert.True(1400 * wide.Scale + wide.X <= 1000 * .46f + .01f);
            Assert.True(-200 * wide.Scale + wide.X >= -1000 * .46f - .01f);
            // A preferred 77 still gives scale 1 for a small box, in line with unknown percents
            // becoming 100.
            Assert.Equal(1f, CanvasFit.Calculate(1920, 1080, new LayoutBox(-10, -10, 10, 10), 77).Scale, 3);
        }

        [Fact]
        public void BadBoundsThrow()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => CanvasFit.Calculate(0, 1080, new LayoutBox(0, 0, 10, 10), 100));
            Assert.Throws<ArgumentOutOfRangeException>(() => CanvasFit.Calculate(1920, 1080, new LayoutBox(0, 0, float.NaN, 10), 100));
            // Left and right both 5 make a zero-width box.
            Assert.Throws<ArgumentOutOfRangeException>(() => CanvasFit.Calculate(1920, 1080, new LayoutBox(5, 0, 5, 10), 100));
        }

        /// <summary>
        /// Nodes carry x and y, with Down moving toward more negative y.
        /// </summary>
        static readonly List<ControllerNode> Nodes = new List<ControllerNode>
        {
            new ControllerNode("hide", 150, 0), new ControllerNode("close", 190, 0),
            new ControllerNode("location", 110, -30), new ControllerNode("type", 110, -55),
            new ControllerNode("empty", 50, -100), new ControllerNode("button:Reset", 125, -100),
        };

        [Fact]
        public void ControllerFocusMovesToTheNearestControlInTheDirection()
        {
            Assert.Equal("close", ControllerFocus.Move(Nodes, "hide", SidebarDirection.Right));
            // Right from close, the rightmost node, gives null rather than wrapping.
            Assert.Null(ControllerFocus.Move(Nodes, "close", SidebarDirection.Right));
            Assert.Equal("type", ControllerFocus.Move(Nodes, "location", SidebarDirection.Down));
            // Below type, Reset and empty share y -100; Reset is chosen, 15 from type's x against
            // 60 for empty.
            Assert.Equal("button:Reset", ControllerFocus.Move(Nodes, "type", SidebarDirection.Down));
            Assert.Equal("location", ControllerFocus.Move(Nodes, "type", SidebarDirection.Up));
            Assert.Equal("hide", ControllerFocus.Move(Nodes, "close", SidebarDirection.Left));
            // An unknown current key still yields a node, here hide.
            Assert.Equal("hide", ControllerFocus.Move(Nodes, "missing", SidebarDirection.Up));
        }

        [Fact]
        public void UpFromTheTopWrapsToTheLowestControl()
        {
            // Reset is picked over empty at the same lowest y; it lies 25 from hide's x against
            // 100 for empty.
            Assert.Equal("button:Reset", ControllerFocus.Move(Nodes, "hide", SidebarDirection.Up));
        }

        [Fact]
        public void FocusMemoryResolvesTheKeyThenItsParentThenReset()
        {
            var memory = new ControllerFocusMemory();
            memory.Focus("type", "group:x");
            Assert.True(memory.Sidebar);
            Assert.Equal("type", memory.Resolve(Nodes));
            // storage:9 is absent, so its parent empty is used; with both gone Resolve falls to
            // button:Reset, then to hide when Reset is missing, and to null on an empty list.
            memory.Focus("storage:9", "empty");
            Assert.Equal("empty", memory.Resolve(Nodes));
            memory.Focus("storage:9", "group:gone");
            Assert.Equal("button:Reset", memory.Resolve(Nodes));
            Assert.Equal("hide", memory.Resolve(Nodes.GetRange(0, 2)));
            Assert.Null(memory.Resolve(new List<ControllerNode>()));
        }

        [Fact]
        public void SearchFocusEditsOnlyWhileSelectedAndHoldsKeysForItsTransitionFrame()
        {
            var focus = new SearchFocusState();
            Assert.False(focus.CanEdit(true, true));
            // Editing needs Begin and both flags true; after End at frame 11, keys are held back
            // on frame 11 only, unless the second flag is set.
            focus.Begin(10);
            Assert.True(focus.CanEdit(true, true));
            Assert.False(focus.CanEdit(false, true));
            Assert.False(focus.CanEdit(true, false));
            focus.End(11);
            Assert.True(focus.SuppressKeys(false, false, 11));
            Assert.False(focus.SuppressKeys(false, false, 12));
            Assert.True(focus.SuppressKeys(false, true, 12));
        }
    }
}
