/*
 * End-to-end tests that load a world through World and play its actions while console output is
 * captured. They check chest contents, the log, the ZDO data and the files written under a new
 * BepInEx folder. Parallel runs are switched off for the whole assembly because World, the stub
 * engine, Paths.BepInExRootPath and Console.Out are all static and shared. Every test goes through
 * Play, which must point the root path at its own folder before the plug-in binds its config.
 */
using System.IO;
using System.Linq;
using BepInEx;
using NewtSortingChests.Core;
using NewtSortingChests.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewtSortingChests.Tests
{
    /// <summary>Each job through the plug-in, loaded and driven as the example does.</summary>
    public class JobTests
    {
        /// <summary>
        /// Prepended to every world so that chest lines can name these four prefabs. The player
        /// stands at the origin.
        /// </summary>
        private const string Items = "item Wood Material 50\nitem Stone Material 50\nitem MeadHealthMinor Consumable 10\n" +
            "item SwordBronze OneHandedWeapon 1\nplayer 0 0 0\n";

        /// <summary>Loads the world in a fresh BepInEx folder, with an optional config file, and plays its actions.</summary>
        private static string Play(string world, out World w, string cfg = "")
        {
            // A new GUID folder for each call, so one test's config and dump files never reach
            // another test.
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "nsc-tests", System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "config"));
            // Written before Load so the plug-in's Bind reads it. An empty string leaves every
            // setting at its default.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "config", Plugin.Guid + ".cfg"), cfg);
            var output = new StringWriter();
            var old = System.Console.Out;
            // The finally block restores the old writer even if Load or an action throws, so later
            // tests still print normally.
            System.Console.SetOut(output);
            try
            {
                w = World.Load(Items + world);
                // Unlike World.Play, this prints no chest listings, so the captured output holds
                // only what the code logs.
                foreach (var action in w.Actions) { w.Do(action); }
            }
            finally { System.Console.SetOut(old); }
            return output.ToString();
        }

        private static string[] Contents(World w) => w.Chests.Select(c => c.GetInventory().ToString()).ToArray();

        [Fact]
        public void LoadBindsTheSettingsAndAppliesChanges()
        {
            World w;
            // The file's SortKey has to appear in the load message, and Range set to 1 must still
            // leave Plugin.Range at 2.
            string log = Play("set General.Range = 1", out w, "[General]\nSortKey = LeftControl + F10\n");
            Assert.Contains("NewtSortingChests 1.0.0 loaded (QuanolixAutoStore found); sort key LeftControl + F10.", log);
            string cfg = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "config", Plugin.Guid + ".cfg"));
            // Save writes every bound entry, so all seven keys appear even though the file given
            // had only SortKey.
            foreach (var key in new[] { "Range", "SortKey", "ExcludeCategories", "ProtectChestCategories", "RowDirection", "RowOrder", "DebugDumps" })
            {
                Assert.Contains(key + " = ", cfg);
            }
            Assert.Equal(2f, Plugin.Range);
        }

        [Fact]
        public void SortGivesEachCategoryItsChestAndSavesIt()
        {
            World w;
            string log = Play("chest piece_chest_wood -2 0 3 180 5x2 1 Public - Stone:20 SwordBronze:1 Wood:10\n" +
                "chest piece_chest_wood 0 0 3 180 5x2 1 Public - Wood:30 Stone:40\n" +
                "chest piece_chest_wood 2 0 3 180 5x2 1 Public - Wood:25\npress F10", out w);
            // Wood 10 + 30 + 25 = 65 becomes stacks of 50 and 15, and stone 20 + 40 = 60 becomes
            // 50 and 10. Each of the three categories ends up alone in one chest.
            Assert.Equal(new[] { "SwordBronze:1", "Wood:50 Wood:15", "Stone:50 Stone:10" }, Contents(w));
            // The sorted inventory must also be written to the chest's ZDO.
            Assert.Equal("Wood:50 Wood:15", w.Chests[1].GetComponent<ZNetView>().GetZDO().m_items);
            Assert.Contains("layout: one chest per category", log);
            Assert.Contains("organised 3 chest(s)", log);

            // A stack that a push has already taken home is not moved a second time.
            Play("item FineWood Material 50\nchest piece_chest_wood -3 0 3 180 1x1 1 Public - Wood:25\n" +
                "chest piece_chest_wood -1 0 3 180 1x1 1 Public -\nchest piece_chest_wood 1 0 3 180 2x1 1 Public - Wood:42 FineWood:50\n" +
                "chest piece_chest_wood 3 0 3 180 2x2 1 Public - FineWood:9 Wood:37\npress F10", out w);
            // Totals: Wood 25 + 42 + 37 = 104 and FineWood 50 + 9 = 59. They end up as full stacks
            // of 50 plus the remainders 4 and 9.
            Assert.Equal(new[] { "FineWood:50", "FineWood:9", "Wood:50 Wood:4", "Wood:50" }, Contents(w));
        }

        [Fact]
        public void ExcludedItemsKeepTheirSlots()
        {
            World w;
            Play("chest piece_chest_wood -1 0 3 180 5x2 1 Public - MeadHealthMinor:3 Stone:5 Wood:10\n" +
                "chest piece_chest_wood 1 0 3 180 5x2 1 Public - Stone:5 MeadHealthMinor:2\n" +
                "set General.ExcludeCategories =  meads , foodcooked,xyz\npress F10", out w);
            // The list is read trimmed and case-insensitively, and the unknown "xyz" is dropped,
            // leaving Meads and FoodCooked.
            Assert.Equal(new[] { Category.FoodCooked, Category.Meads }, Plugin.ExcludedCats.OrderBy(c => c));
            // The excluded meads stay in both chests, while wood and stone are regrouped around
            // them: Stone 5 + 5 becomes a single stack of 10.
            Assert.Equal(new[] { "MeadHealthMinor:3 Wood:10", "Stone:10 MeadHealthMinor:2" }, Contents(w));
        }

        [Fact]
        public void ProtectedChestIsLeftAlone()
        {
            World w;
            string log = Play("chest piece_chest_wood -1 0 3 180 5x2 1 Public - Stone:5 MeadHealthMinor:3 MeadHealthMinor:2\n" +
                "chest piece_chest_wood 1 0 3 180 5x2 1 Public - Wood:5\npress F10", out w,
                "[General]\nExcludeCategories = Meads\nProtectChestCategories = Meads\n");
            // The stone leaves the protected chest, and its first slot shows empty. The meads keep
            // their slots.
            Assert.Equal(new[] { "- MeadHealthMinor:3 MeadHealthMinor:2", "Wood:5 Stone:5" }, Contents(w));
            Assert.Contains("1 potion chest(s) left alone", log);
        }

        [Fact]
        public void RowDirectionChangesWhichChestGetsWhichCategory()
        {
            World w;
            Play("chest piece_chest_wood -1 0 3 180 5x2 1 Public - Wood:5\n" +
                "chest piece_chest_wood 1 0 3 180 5x2 1 Public - SwordBronze:1\npress F10", out w);
            // With the two chests facing 180 at z 3, LeftToRight gives the sword to chest 0. The
            // RightToLeft run below swaps the two categories.
            Assert.Equal(new[] { "SwordBronze:1", "Wood:5" }, Contents(w));
            w.Do("set Layout.RowDirection = RightToLeft");
            w.Do("press F10");
            Assert.Equal(new[] { "Wood:5", "SwordBronze:1" }, Contents(w));
        }

        [Fact]
        public void NscdumpWritesTheItemFile()
        {
            World w;
            string log = Play("type nscdump", out w);
            // Four items: exactly the four declared in Items.
            Assert.Contains("NewtSortingChests: dumped 4 items to", log);
            Assert.Contains("SwordBronze\tOneHandedWeapon\t0\tweapons\tWeapons\tSwordBronze",
                File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "NewtSortingChests-items.txt")));
        }

        [Fact]
        public void DebugDumpsWriteTheItemFileOnceAndTheChestFileEachSort()
        {
            World w;
            Play("chest piece_chest_wood 1 0 3 180 5x2 1 Public - Wood:5", out w, "[Debug]\nDebugDumps = true\n");
            string items = Path.Combine(Paths.BepInExRootPath, "NewtSortingChests-items.txt");
            // With DebugDumps on in the file, the item file exists right after load, before any
            // sort.
            Assert.True(File.Exists(items));
            File.Delete(items);
            w.Do("press F10");
            // Once deleted, the item file is not written again by a sort; only the chest file is.
            Assert.False(File.Exists(items));
            string[] chests = File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "NewtSortingChests-chests.txt"));
            Assert.Equal("0\t0\t1.00\t0.00\t3.00\t180.0\tS\t3.2\t10\t1\tpiece_chest_wood\t0\tx", chests[2]);
        }

        [Fact]
        public void SortKeyNeedsItsModifiersAndNoOpenConsole()
        {
            World w;
            string log = Play("chest piece_chest_wood -1 0 3 180 5x2 1 Public - Wood:5 SwordBronze:1\n" +
                "console open\npress LeftControl + F10\nconsole close\npress F10", out w, "[General]\nSortKey = LeftControl + F10\n");
            // Neither press sorts: the first is blocked by the open console, and the bare F10
            // lacks the LeftControl modifier.
            Assert.DoesNotContain("Organising", log);
            w.Do("press LeftControl + F10");
            Assert.Equal("SwordBronze:1 Wood:5", Contents(w)[0]);
        }

        [Fact]
        public void OnlyUsableChestsInRangeAreSorted()
        {
            World w;
            // Only the empty private chest at (-1, 0, 3) counts at the default range, so each of
            // the other containers must be ruled out by its kind, creator, privacy, state,
            // vehicle, ward or distance. With Range set to 2, that chest, about 3.2 m from the
            // origin, drops out as well.
            string log = Play("chest piece_barrel 1 0 1 0 5x2 1 Public - Wood:5\n" +
                "chest piece_chest_wood 1 0 2 0 5x2 0 Public - Wood:5\n" +
                "chest piece_chest_wood 1 0 3 0 5x2 2 Private - Wood:5\n" +
                "chest piece_chest_wood 1 0 4 0 5x2 1 Group - Wood:5\n" +
                "chest piece_chest_wood 1 0 5 0 5x2 1 Public open Wood:5\n" +
                "chest piece_chest_wood 1 0 6 0 5x2 1 Public tombstone Wood:5\n" +
                "chest piece_chest_wood 1 0 7 0 5x2 1 Public ship Wood:5\n" +
                "chest piece_chest_wood 1 0 8 0 5x2 1 Public cart Wood:5\n" +
                "ward 20 0 0 3 2\nchest piece_chest_wood 20 0 1 0 5x2 1 Public - Wood:5\n" +
                "chest piece_chest_wood 40 0 0 0 5x2 1 Public - Wood:5\n" +
                "chest piece_chest_wood -1 0 3 0 5x2 1 Private -\npress F10\nset General.Range = 2\npress F10", out w);
            Assert.Contains("HUD: the 1 chest(s) in range are empty.", log);
            Assert.Contains("HUD: no chests to sort within 2 m.", log);
        }
    }
}
