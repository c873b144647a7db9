/*
 * Unit tests for the rules the plug-in's jobs rest on: Categories.Of, SortPlan packing and slot
 * counting, and RowLayout ordering. They run without loading a world or the plug-in. Each
 * assertion pins one case with literal inputs, so a change to these rules fails here before it
 * shows up in the job tests.
 */
using System.Collections.Generic;
using NewtSortingChests.Core;
using Xunit;

namespace NewtSortingChests.Tests
{
    /// <summary>The rules that the jobs rest on: categories, the packing plan and the row layout.</summary>
    public class CoreTests
    {
        [Fact]
        public void CategoryRulesApplyInOrder()
        {
            // Each name is paired with an item type that points to a different category, so the
            // name rule has to win. The last two lines cover an unlisted consumable, which ends up
            // in FoodCooked, and a null name, which must still give MiscKeys.
            Assert.Equal(Category.Materials, Categories.Of("mold_trophy", Categories.Trophy, 0f));
            Assert.Equal(Category.Materials, Categories.Of("GoldUncooked", Categories.Consumable, 0f));
            Assert.Equal(Category.FoodCooked, Categories.Of("LoxMeatUncooked", Categories.Material, 0f));
            Assert.Equal(Category.Tools, Categories.Of("AxeBronze", Categories.OneHandedWeapon, 0f));
            Assert.Equal(Category.Weapons, Categories.Of("AxeJotunBane", Categories.Tool, 0f));
            Assert.Equal(Category.FoodRaw, Categories.Of("MushroomYellow", Categories.Consumable, 0f));
            Assert.Equal(Category.FoodCooked, Categories.Of("Unlisted", Categories.Consumable, 0f));
            Assert.Equal(Category.MiscKeys, Categories.Of(null, Categories.Misc, 0f));
        }

        /// <summary>
        /// Shorthand for a group: its category, its stack key and the number of slots it needs.
        /// </summary>
        private static SortPlan.TypeGroup G(Category cat, string key, int slots) => new SortPlan.TypeGroup(cat, key, slots);

        [Fact]
        public void PackBestPicksTheFirstLayoutThatFits()
        {
            var groups = new List<SortPlan.TypeGroup> { G(Category.Weapons, "sword", 1), G(Category.Armor, "helmet", 1), G(Category.Wood, "wood", 1) };
            // The ints are the free slots of each chest, in row order. Three chests allow one
            // category per chest (Boundary.None, with wood in the third). Two chests need the
            // Family layout, with the helmet in the first and wood in the second. One chest forces
            // Continuous.
            SortPlan.Packing plan = SortPlan.PackBest(new List<int> { 1, 5, 5 }, groups);
            Assert.Equal(SortPlan.Boundary.None, plan.Used);
            Assert.Equal(new[] { 2 }, plan.Chests["wood"]);
            plan = SortPlan.PackBest(new List<int> { 5, 5 }, groups);
            Assert.Equal(SortPlan.Boundary.Family, plan.Used);
            Assert.Equal(new[] { 0 }, plan.Chests["helmet"]);
            Assert.Equal(new[] { 1 }, plan.Chests["wood"]);
            Assert.Equal(SortPlan.Boundary.Continuous, SortPlan.PackBest(new List<int> { 5 }, groups).Used);
        }

        [Fact]
        public void PackBestSplitsATypeAndReportsOverflow()
        {
            // Wood needs 4 slots: 2 go in chest 0, chest 1 has none, and the other 2 go in chest
            // 2. That leaves 3 of chest 2's 5 for ore. Overflow stays empty even though ore needs
            // 4 slots; in the one-slot case below, ore gets no chest at all and is listed.
            var plan = SortPlan.PackBest(new List<int> { 2, 0, 5 }, new List<SortPlan.TypeGroup> { G(Category.Wood, "wood", 4), G(Category.Ore, "ore", 4) });
            Assert.Equal(new[] { 0, 2 }, plan.Chests["wood"]);
            Assert.Equal(2, plan.Quota("wood", 0));
            Assert.Equal(0, plan.Quota("wood", 1));
            Assert.Equal(3, plan.Quota("ore", 2));
            Assert.Empty(plan.Overflow);
            plan = SortPlan.PackBest(new List<int> { 1 }, new List<SortPlan.TypeGroup> { G(Category.Wood, "wood", 1), G(Category.Ore, "ore", 1) });
            Assert.Equal(new[] { "ore" }, plan.Overflow);
            Assert.Empty(plan.Chests["ore"]);
        }

        [Fact]
        public void SlotsNeededMergesByStackKey()
        {
            // For key "a", 30 + 25 + 10 = 65 with a maximum stack of 50 needs 2 slots. Adding "b"
            // needs a third, because pieces with different keys never share a slot.
            var pieces = new List<SortPlan.Piece> { new SortPlan.Piece("a", 30, 50), new SortPlan.Piece("a", 25, 50), new SortPlan.Piece("a", 10, 50) };
            Assert.Equal(2, SortPlan.SlotsNeeded(pieces));
            pieces.Add(new SortPlan.Piece("b", 5, 50));
            Assert.Equal(3, SortPlan.SlotsNeeded(pieces));
        }

        private static List<List<int>> Rows(RowDirection dir, RowOrder ord, params RowLayout.Spot[] spots)
        {
            // Keeps only the ids of each row, in order, so the rows can be compared as plain
            // lists.
            return RowLayout.Rows(new List<RowLayout.Spot>(spots), 0f, 0f, dir, ord).ConvertAll(r => r.Ids);
        }

        [Fact]
        public void RowsReadTheNearestWallFirstThenShelvesThenAlongTheRow()
        {
            // The nearer chest (id 1) forms the first row.
            var far = new RowLayout.Spot(0, 0f, 0f, 5f, 180f, 5f);
            var near = new RowLayout.Spot(1, 0f, 0f, 2f, 180f, 2f);
            Assert.Equal(new[] { new List<int> { 1 }, new List<int> { 0 } }, Rows(RowDirection.LeftToRight, RowOrder.TopFirst, far, near));

            // Same position but one chest raised by 1.5: TopFirst puts the higher chest's row
            // first, and BottomFirst reverses that.
            var low = new RowLayout.Spot(0, 0f, 0f, 2f, 180f, 2f);
            var high = new RowLayout.Spot(1, 0f, 1.5f, 2f, 180f, 2f);
            Assert.Equal(new[] { new List<int> { 1 }, new List<int> { 0 } }, Rows(RowDirection.LeftToRight, RowOrder.TopFirst, low, high));
            Assert.Equal(new[] { new List<int> { 0 }, new List<int> { 1 } }, Rows(RowDirection.LeftToRight, RowOrder.BottomFirst, low, high));

            // Facing north the viewer looks toward -z, so +x is on the left.
            var west = new RowLayout.Spot(0, -1f, 0f, -2f, 0f, 2f);
            var east = new RowLayout.Spot(1, 1f, 0f, -2f, 0f, 2f);
            // LeftToRight lists east (id 1) first; RightToLeft below reverses the order.
            Assert.Equal(new[] { new List<int> { 1, 0 } }, Rows(RowDirection.LeftToRight, RowOrder.TopFirst, west, east));
            Assert.Equal(new[] { new List<int> { 0, 1 } }, Rows(RowDirection.RightToLeft, RowOrder.TopFirst, west, east));
            Assert.Equal("W", RowLayout.Facing(-90f));
        }
    }
}
