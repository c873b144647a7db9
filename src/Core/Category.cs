namespace NewtSortingChests.Core
{
    /// <summary>
    /// Where an item is sorted to. The order is the sort rank (Categories.Order) and the one the
    /// ExcludeCategories description lists.
    /// </summary>
    public enum Category
    {
        Weapons, Shields, Bows, Ammunition, Armor, Utility, Trinkets, Tools, Torch, Fishing,
        FoodRaw, FoodCooked, FarmCrops, Seeds, Meads, Wood, Ore, Metal, Cores, StoneMinerals,
        HidesScales, MonsterParts, Materials, TreeSeeds, Valuables, Trophies, MiscKeys
    }
}
