/*
 * Tests the pure rules behind linked storage: merging and subtracting lists by their backing
 * object, wrapping page indexes, and the storage browser's filtering, grouping, directory paging,
 * stepping and collapse state. Box is a minimal item keyed by its Data; Entries is a fixed list of
 * four storages, one of them empty, shared by the browser tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LinkedStorage.Tests
{
    public class RulesTests
    {
        sealed class Box { public object Data; public string Name; }

        [Fact]
        public void MergeKeepsTheFirstOfEachBackingStoreAndSkipsNullOnes()
        {
            object shared = new object(), own = new object();
            var a = new Box { Data = shared, Name = "a" };
            var alias = new Box { Data = shared, Name = "alias" };
            var b = new Box { Data = own, Name = "b" };
            var empty = new Box { Name = "empty" };
            // The null item and the item with null Data are dropped, alias goes because it shares
            // a's Data, and the second b is a duplicate, leaving a and b; a null first list is
            // also accepted.
            var merged = LinkRules.Merge(new[] { a, null, empty }, new[] { alias, b, b }, x => x.Data);
            Assert.Equal(new[] { "a", "b" }, merged.Select(x => x.Name));
            Assert.Equal(new[] { "b" }, LinkRules.Merge(null, new[] { b }, x => x.Data).Select(x => x.Name));
        }

        [Fact]
        public void PageIndexWrapsBothWaysAndStartsFromEitherEndOutside()
        {
            // Arguments are current index, step and count: 2+1 wraps to 0 and 0-1 to 2; an index
            // outside the range, -1 or 7, starts at the first or last item by step direction; a
            // count of 0 gives -1.
            Assert.Equal(0, LinkRules.PageIndex(2, 1, 3));
            Assert.Equal(2, LinkRules.PageIndex(0, -1, 3));
            Assert.Equal(1, LinkRules.PageIndex(0, 1, 3));
            Assert.Equal(0, LinkRules.PageIndex(-1, 1, 3));
            Assert.Equal(2, LinkRules.PageIndex(7, -1, 3));
            Assert.Equal(-1, LinkRules.PageIndex(0, 1, 0));
        }

        [Fact]
        public void AdditionalOnlyReturnsWhatTheBaselineLacks()
        {
            object p = new object(), q = new object(), r = new object();
            var player = new Box { Data = p, Name = "player" };
            var native = new Box { Data = q, Name = "native" };
            var remote = new Box { Data = r, Name = "remote" };
            // With player as the baseline, the alias sharing p is removed, and native and remote,
            // backed by q and r, are returned.
            var added = LinkRules.AdditionalOnly(new[] { player }, new[] { native }, new[] { new Box { Data = p, Name = "alias" }, remote }, x => x.Data);
            Assert.Equal(new[] { "native", "remote" }, added.Select(x => x.Name));
        }

        static StorageEntry Entry(string id, string type, string location, int number, int occupied = 1)
        { return new StorageEntry { Id = id, Type = type, Location = location, Number = number, Occupied = occupied, Capacity = 10 }; }

        static readonly List<StorageEntry> Entries = new List<StorageEntry>
        {
            Entry("1", "Wooden Chest", "Farm", 1), Entry("2", "Wooden Chest", "Farm", 2, 0),
            Entry("3", "Stone Chest", "Village", 1), Entry("4", "Wooden Chest", "Cellar", 3),
        };

        [Fact]
        public void FilterByTypeLocationSearchAndEmptiness()
        {
            // Type matching ignores case; a search of " #2 " is trimmed and matches entry 2 by
            // number, "vill" matches part of a location, and the true flag drops entry 2, the one
            // with nothing stored.
            Assert.Equal(new[] { "1", "2", "4" }, StorageBrowser.Filter(Entries, "wooden chest", "", false).Select(e => e.Id));
            Assert.Equal(new[] { "1", "2" }, StorageBrowser.Filter(Entries, "", "", false, "farm").Select(e => e.Id));
            Assert.Equal(new[] { "2" }, StorageBrowser.Filter(Entries, "", " #2 ", false).Select(e => e.Id));
            Assert.Equal(new[] { "3" }, StorageBrowser.Filter(Entries, "", "vill", false).Select(e => e.Id));
            Assert.Equal(new[] { "1", "4" }, StorageBrowser.Filter(Entries, "Wooden Chest", "", true).Select(e => e.Id));
        }

        [Fact]
        public void GroupsAndLocationsCountTheirEntries()
        {
            // Groups and locations come back sorted by name with their entry counts.
            Assert.Equal(new[] { "Stone Chest:1", "Wooden Chest:3" }, StorageBrowser.Groups(Entries).Select(g => g.Name + ":" + g.Count));
            Assert.Equal(new[] { "Cellar:1", "Farm:2", "Village:1" }, StorageBrowser.Locations(Entries).Select(g => g.Name + ":" + g.Count));
        }

        static string Rows(List<List<DirectoryRow>> pages)
        {
            return string.Join(" / ", pages.Select(p => string.Join(",", p.Select(r => r.Entry == null
                ? (r.Collapsed ? ">" : "v") + r.Location + r.Count + (r.ContainsCurrent ? "*" : "") : r.Entry.Id))));
        }

        [Fact]
        public void DirectoryPagesBreakGroupsRepeatHeadersAndCollapse()
        {
            // At four rows a page, Farm's two entries split across pages and its header repeats;
            // with Farm collapsed and three rows a page, its header stands alone, starred because
            // it holds current entry 2; one row a page throws.
            Assert.Equal("vCellar1,4,vFarm2,1 / vFarm2,2,vVillage1,3", Rows(StorageBrowser.DirectoryPages(Entries, 4)));
            var state = new StorageGroupState();
            state.Toggle("Farm");
            Assert.Equal("vCellar1,4,>Farm2* / vVillage1,3", Rows(StorageBrowser.DirectoryPages(Entries, 3, state, "2")));
            Assert.Throws<ArgumentOutOfRangeException>(() => StorageBrowser.DirectoryPages(Entries, 1));
        }

        [Fact]
        public void PageForLocationPrefersTheNearestPageWithTheHeader()
        {
            var pages = StorageBrowser.DirectoryPages(Entries, 4);
            // Farm's header is on pages 0 and 1, so the requested page wins; matching ignores
            // case, and an unknown location with page 5 gives 1, the last page.
            Assert.Equal(1, StorageBrowser.PageForLocation(pages, "farm", 1));
            Assert.Equal(0, StorageBrowser.PageForLocation(pages, "Farm", 0));
            Assert.Equal(1, StorageBrowser.PageForLocation(pages, "Nowhere", 5));
        }

        [Fact]
        public void NextIdWrapsAndStartsOutsideTheList()
        {
            // Stepping back from the first entry wraps to the last; an unknown id starts at the
            // first, and an empty list gives null.
            Assert.Equal("2", StorageBrowser.NextId(Entries, "1", 1));
            Assert.Equal("4", StorageBrowser.NextId(Entries, "1", -1));
            Assert.Equal("1", StorageBrowser.NextId(Entries, "missing", 1));
            Assert.Null(StorageBrowser.NextId(new List<StorageEntry>(), "1", 1));
        }

        [Fact]
        public void GroupStateClearsForANewSessionAndTogglesAll()
        {
            var state = new StorageGroupState();
            var groups = StorageBrowser.Locations(Entries);
            state.UseSession("save 1");
            state.Toggle("Farm");
            // ToggleAll with only Farm collapsed collapses every group, a second call expands them
            // all, and a new session name clears what was collapsed under the old one.
            state.ToggleAll(groups);
            Assert.True(groups.All(g => state.IsCollapsed(g.Name)));
            state.ToggleAll(groups);
            Assert.DoesNotContain(groups, g => state.IsCollapsed(g.Name));
            state.Toggle("Farm");
            state.UseSession("save 2");
            Assert.DoesNotContain(groups, g => state.IsCollapsed(g.Name));
        }
    }
}
