/*
 * Checks the plugin's startup. The shared game fixture's start log must report every feature as
 * on, and the plugin's Harmony id must own patches on the listed methods. ApiCheck is then driven
 * directly with the ApiInventory rows plus one added row that does not match the game, to show how
 * a failed row disables features and their patch classes. The file also pins the type spelling
 * those rows use, and checks that a config file edited before start is read by Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LinkedStorage.Tests
{
    [Collection("game")]
    public class StartTests
    {
        readonly GameFixture fixture;
        public StartTests(GameFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Every feature name the start log is expected to report; the failing-row test also
        /// compares the enabled set against this list.
        /// </summary>
        static readonly string[] Features = { "Core", "Cache", "Crafting", "Browser", "Construction", "Alchemy" };

        [Fact]
        public void TheStartTurnsOnEveryFeatureAndPatchesItsClasses()
        {
            foreach (string feature in Features) Assert.Contains("Feature " + feature + ": on", fixture.StartLog);
            // A failed row produces a log line containing "failed" (see the Alchemy test below),
            // so a clean start has none.
            Assert.DoesNotContain("failed", fixture.StartLog);
            // Keeps only methods whose patch info lists this plugin's Harmony id, named as
            // reflected "DeclaringType.Name.Method" so targets can be matched as plain strings.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string target in new[] { "UIBaseChestWindow.Open", "WorldZoneData.NotifyWgoDataChanged", "ConveyorWgoData.GetCraftableMultiInventory",
                "GameScene.AddWgoData", "<>c__DisplayClass6_1.<Show>b__1", "UIAlchemyWindow.RedrawAlchemyTabLite", "LazyWindowInputController.Update" })
                Assert.Contains(target, patched);
        }

        /// <summary>
        /// Runs the feature check over the given rows and collects every message it logs, so tests
        /// can assert on the text.
        /// </summary>
        static List<string> Log(IEnumerable<string> rows, out HashSet<string> enabled)
        {
            var log = new List<string>();
            enabled = ApiCheck.EnabledFeatures(rows, log.Add);
            return log;
        }

        [Fact]
        public void ARowThatDoesNotResolveTurnsOffItsFeatureOnly()
        {
            var rows = ApiInventory.Rows.ToList();
            // The added row records craftCount as System.Int64, but the game field is
            // System.Int32, so the row cannot resolve.
            rows.Add("Alchemy\tF\tAssembly-CSharp\tUIAlchemyWindow\tcraftCount\tSystem.Int64\t0\t0\t\t\tPrivate");
            var log = Log(rows, out HashSet<string> enabled);
            // Both sides are sorted because the enabled set has no order; only Alchemy may be
            // missing.
            Assert.Equal(Features.Where(f => f != "Alchemy").OrderBy(f => f), enabled.OrderBy(f => f));
            Assert.Contains(log, l => l.StartsWith("Feature Alchemy row failed: Alchemy|F|Assembly-CSharp|UIAlchemyWindow|craftCount") && l.Contains("field type System.Int32"));
            // PatchClasses keeps a patch class only while its feature is enabled, so
            // ChestOpenPatch survives and AlchemyStartPatch is dropped.
            Assert.Equal(new[] { "LinkedStorage.ChestOpenPatch" }, ApiCheck.PatchClasses(rows.Where(r => r.Contains("ChestOpenPatch")), enabled).Select(t => t.FullName));
            Assert.Empty(ApiCheck.PatchClasses(rows.Where(r => r.Contains("AlchemyStartPatch")), enabled));
        }

        [Fact]
        public void AFailingCoreRowTurnsOffEveryFeature()
        {
            var rows = ApiInventory.Rows.ToList();
            // A Core row that does not match disables Core, and with it every other feature,
            // Browser included.
            rows.Add("Core\tM\tAssembly-CSharp\tWgoData\tget_IsHidden\tSystem.Boolean\t1\t0\t\t\tPublic\t\t");
            var log = Log(rows, out HashSet<string> enabled);
            Assert.Empty(enabled);
            Assert.Contains("Feature Browser: off", log);
            Assert.Contains(log, l => l.Contains("get_IsHidden") && l.Contains("static 0"));
        }

        [Fact]
        public void TypesAreSpelledAsApiInventoryRecordsThem()
        {
            // Generic types carry their arity after a backtick, with their arguments in angle
            // brackets separated by semicolons.
            Assert.Equal("System.Collections.Generic.List`1<NeedItemData>", ApiCheck.Spell(typeof(List<NeedItemData>)));
            Assert.Equal("System.Func`2<Item;System.Boolean>", ApiCheck.Spell(typeof(Func<Item, bool>)));
            // Nested types join with '+'; an open type parameter spells as !0 and a method
            // parameter as !!0.
            Assert.Equal("WGODef+InteractionType", ApiCheck.Spell(typeof(WGODef.InteractionType)));
            Assert.Equal("UnityEngine.Vector3[]", ApiCheck.Spell(typeof(Vector3[])));
            Assert.Equal("!0", ApiCheck.Spell(typeof(LazyBearTechnology.LazyWidget<>).GetField("data", AccessTools.all).FieldType));
            Assert.Equal("!!0", ApiCheck.Spell(typeof(Component).GetMethod("GetComponent", Type.EmptyTypes).ReturnType));
        }

        [Fact]
        public void AValueEditedInTheConfigFileIsUsedAtTheNextStart()
        {
            // A unique temp folder keeps runs from colliding; the finally block deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "linkedstorage-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, Plugin.Id + ".cfg");
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, "[Features]\nSharedCrafting = false\n\n[Interface]\nScalePercent = 90\n");
            Plugin running = Plugin.Instance;
            // A second Plugin is initialized against the edited file, so Plugin.Instance is saved
            // and restored afterwards.
            var other = new GameObject("other").AddComponent<Plugin>();
            try
            {
                other.Initialize(new ConfigFile(path), new ManualLogSource("test"), new HashSet<string>());
                Assert.False(other.SharedCrafting.Value);
                Assert.Equal(100, ScaleConfiguration.Bind(new ConfigFile(path)).Value);
                // After binding, the file holds the value in the config library's own spelling,
                // "False".
                Assert.Contains("SharedCrafting = False", File.ReadAllText(path));
            }
            finally { UnityEngine.Object.Destroy(other.gameObject); Plugin.Instance = running; Directory.Delete(folder, true); }
        }
    }
}
