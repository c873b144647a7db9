/*
 * Maps an item to a sorting Category from its prefab name and the game's item type, and gives each
 * category a sort rank, a layout family and a display label. Of lowercases the name and then tries
 * these checks in turn: spawner and projectile prefixes, names ending in uncooked, the exact-name
 * table, prefix families, weapon prefixes, and finally Fallback on the ItemType integer. The first
 * match returns, so the order of these checks settles every overlap. The exact-name table is built
 * once into a static dictionary keyed by lowercase names.
 */
using System.Collections.Generic;

namespace NewtSortingChests.Core
{
    /// <summary>
    /// Categorises an item for chest sorting.
    ///
    /// Prefab-name rules and an exact-name override table come first; the
    /// game's own ItemType (ItemDrop.ItemData.SharedData.m_itemType) is the
    /// fallback when the name carries no information.
    /// </summary>
    public static class Categories
    {
        // The game's ItemType enum, by value.
        public const int None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3;
        /// <summary>
        /// Fallback switches on these, so they must stay equal to the game's ItemType values.
        /// </summary>
        public const int Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9;
        public const int Customization = 10, Legs = 11, Hands = 12, Trophy = 13;
        public const int TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17;
        public const int Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21;
        public const int TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24;

        // Sort rank: the category's own enum order.
        public static int Order(Category c) => (int)c;

        // Layout group of a category: gear, ammo, food and farm, materials,
        // trophies, valuables and keys.
        public static int Family(Category c)
        {
            // Any category not listed here falls to family 3. That includes Materials, Wood, Ore,
            // Metal, Cores, StoneMinerals, HidesScales, MonsterParts and TreeSeeds. The family
            // numbers 0 to 5 form a separate grouping from Order: Trophies is family 4 and
            // Valuables family 5, whatever their enum values.
            switch (c)
            {
                case Category.Weapons: case Category.Shields: case Category.Bows: case Category.Armor:
                case Category.Utility: case Category.Trinkets: case Category.Tools: case Category.Torch:
                case Category.Fishing: return 0; // gear
                case Category.Ammunition: return 1; // ammo
                case Category.FoodRaw: case Category.FoodCooked: case Category.FarmCrops:
                case Category.Seeds: case Category.Meads: return 2; // food and farm
                case Category.Trophies: return 4;
                case Category.Valuables: case Category.MiscKeys: return 5;
                default: return 3; // materials
            }
        }

        // ---- classification ---------------------------------------------
        public static Category Of(string prefab, int itemType, float food)
        {
            // A null prefab becomes an empty string. It matches no name rule and goes straight to
            // Fallback with the item type. Lowercasing here lets the lowercase prefixes and the
            // lowercased s_exact keys match mixed-case names such as AxeStone.
            string p = (prefab ?? "").ToLowerInvariant();

            // Spawner- and projectile-style prefab names count as plain materials.
            if (p.StartsWith("mold") || p.StartsWith("fw_") || p.StartsWith("sp_") || p.Contains("_shoot"))
                return Category.Materials;

            // Uncooked forms of food sort with cooked food, unless the name
            // marks them as gear, gold, keys or parts.
            if (p.EndsWith("uncooked"))
            {
                // Every name ending in uncooked is settled in this block, before the exact table
                // is read. For example, breaduncooked passes none of these tests and becomes
                // FoodCooked. A name containing gold, or starting with a weapon, armor, bow,
                // shield, keys or smallparts prefix, becomes Materials instead.
                if (p.Contains("gold") || p.Contains("mold")
                    || IsWeaponName(p) || p.StartsWith("armor") || p.StartsWith("bow")
                    || p.StartsWith("crossbow") || p.StartsWith("shield")
                    || p.StartsWith("keys") || p.StartsWith("smallparts"))
                    return Category.Materials;
                return Category.FoodCooked;
            }

            // Exact-name overrides
            if (s_exact.TryGetValue(p, out var exact)) return exact;

            // Families
            if (p.StartsWith("trophy")) return Category.Trophies;
            // These prefix rules run only after s_exact has missed, so a table entry beats them.
            // The first prefix that matches returns, whatever the item type says.
            if (p.StartsWith("mead") || p.StartsWith("barleywine")) return Category.Meads;
            if (p.StartsWith("cape") || p.StartsWith("helmet") || p.StartsWith("armor")) return Category.Armor;
            if (p.StartsWith("shield")) return Category.Shields;
            // Crossbow needs its own test because StartsWith on bow does not match a name that
            // begins with crossbow.
            if (p.StartsWith("bow") || p.StartsWith("crossbow")) return Category.Bows;
            if (p.StartsWith("arrow") || p.StartsWith("bolt") || p.StartsWith("turretbolt")
                || p.StartsWith("catapult_ammo")) return Category.Ammunition;
            if (p.StartsWith("trinket")) return Category.Trinkets;
            if (p.StartsWith("fishingbait") || p == "fishingrod") return Category.Fishing;
            if (p.StartsWith("pickaxe")) return Category.Tools;

            // The prefix tests are plain StartsWith checks, so any name beginning with mushroom is
            // FoodRaw, whatever follows.
            if (p.StartsWith("mushroom")) return Category.FoodRaw;
            // cooked dishes, smoked fish, feasts
            if (p.StartsWith("cooked") || p.StartsWith("smoked") || p.StartsWith("feast"))
                return Category.FoodCooked;

            // Weapon names, after the exceptions above.
            if (IsWeaponName(p)) return Category.Weapons;

            // Reached only when no name rule matched. For example, a consumable whose name fits no
            // rule gets Consumable here and becomes FoodCooked.
            return Fallback(itemType);
        }

        // Prefab-name prefixes of the weapon families.
        private static bool IsWeaponName(string p)
            => (p == "club") || p.StartsWith("sword") || p.StartsWith("thsword") || p.StartsWith("knife")
            || p.StartsWith("battleaxe") || p.StartsWith("mace") || p.StartsWith("spear")
            || p.StartsWith("atgeir") || p.StartsWith("sledge") || p.StartsWith("fist")
            || p.StartsWith("staff") || p.StartsWith("axe");

        // The name carried nothing: go by the game's ItemType.
        private static Category Fallback(int itemType)
        {
            // Example: itemType 14 matches TwoHandedWeapon and returns Weapons. The value 8
            // matches no case and returns Materials through default.
            switch (itemType)
            {
                // The cases are the ItemType constants above. Any type not listed, including
                // None and Material, ends as Materials.
                case OneHandedWeapon: case TwoHandedWeapon: case Attach_Atgeir: case TwoHandedWeaponLeft: return Category.Weapons;
                case Bow: return Category.Bows;
                case Shield: return Category.Shields;
                case Helmet: case Chest: case Legs: case Hands: case Shoulder: return Category.Armor;
                case Ammo: case AmmoNonEquipable: return Category.Ammunition;
                case Trophy: return Category.Trophies;
                case Torch: return Category.Torch;
                case Utility: return Category.Utility;
                case Tool: return Category.Tools;
                // Fish that no name rule caught sort as raw food, together with the Fish1 to
                // Fish12 table entries.
                case Fish: return Category.FoodRaw;
                case Trinket: return Category.Trinkets; // trinkets not caught by the prefab table
                case Consumable: return Category.FoodCooked; // other consumables
                case Customization: return Category.Armor;   // capes
                case Misc: return Category.MiscKeys;
                case None:
                default: return Category.Materials;
            }
        }

        /// <summary>
        /// Supplies the lowercase label written by the item dump. Materials and any category
        /// without a case here both read materials.
        /// </summary>
        public static string Label(Category c)
        {
            switch (c)
            {
                case Category.Weapons: return "weapons";
                case Category.Shields: return "shields";
                case Category.Bows: return "bows";
                case Category.Ammunition: return "ammunition";
                case Category.Armor: return "armor";
                case Category.Utility: return "utility";
                case Category.Trinkets: return "trinkets";
                case Category.Tools: return "tools";
                case Category.Torch: return "torches";
                case Category.Fishing: return "fishing";
                case Category.FoodRaw: return "raw food";
                case Category.FoodCooked: return "cooked food";
                case Category.FarmCrops: return "crops";
                case Category.Seeds: return "seeds";
                case Category.Meads: return "meads";
                case Category.Wood: return "wood";
                case Category.Ore: return "ore";
                case Category.Metal: return "metal";
                case Category.Cores: return "cores";
                case Category.StoneMinerals: return "stone";
                case Category.HidesScales: return "hides";
                case Category.MonsterParts: return "monster parts";
                case Category.TreeSeeds: return "tree seeds";
                case Category.Valuables: return "valuables";
                case Category.Trophies: return "trophies";
                case Category.MiscKeys: return "keys";
                default: return "materials";
            }
        }

        // ---- override table (prefab name -> Category) -------------------
        private static readonly Dictionary<string, Category> s_exact = Build();

        /// <summary>
        /// Called once, by the s_exact initializer, when the class is first used.
        /// </summary>
        private static Dictionary<string, Category> Build()
        {
            // Keys are stored lowercased and compared ordinally, and Of lowercases the prefab
            // before the lookup, so matching ignores case. For example, YggdrasilWood is stored as
            // yggdrasilwood.
            var m = new Dictionary<string, Category>(System.StringComparer.Ordinal);
            // The indexer assignment lets a name added twice keep the category of the later Add
            // call, with no error.
            void Add(Category c, params string[] names) { foreach (var n in names) m[n.ToLowerInvariant()] = c; }
            Add(Category.Wood, "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Frostwood", "BarkaBranch");
            Add(Category.Ore, "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "CopperScrap", "IronOre", "FlametalOre", "FlametalOreNew", "GoldOre");
            Add(Category.Metal, "Copper", "Tin", "Bronze", "BronzeNails", "Iron", "IronNails", "Silver", "BlackMetal", "Flametal", "FlametalNew", "Gold");
            Add(Category.Cores, "SurtlingCore", "BlackCore", "FrostCore", "MoltenCore", "DvergrNeedle", "MechanicalSpring", "CharredCogwheel");
            Add(Category.StoneMinerals, "Stone", "Flint", "Obsidian", "Crystal", "Coal", "Tar", "SulfurStone", "Grausten", "BlackMarble", "Ice", "ProustitePowder", "MemorialCoal");
            Add(Category.HidesScales, "DeerHide", "LeatherScraps", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide", "Chitin", "Carapace", "AskHide", "SealHide", "MooseHide", "SerpentScale");
            Add(Category.MonsterParts, "GreydwarfEye", "Ooze", "Guck", "Entrails", "Bloodbag", "WolfFang", "HardAntler", "BoneFragments", "Needle", "Softtissue", "Mandible", "BonemawSerpentTooth", "AskBladder", "MooseSinew", "MoleClaws", "OozeMork", "FrozenKingDrop", "HatefulBlood", "Ectoplasm", "Voidplasm", "ElakingHairBundle", "NornThread", "WrithanRoots", "FrozenFuel", "WolfHairBundle", "Root");
            Add(Category.Materials, "Resin", "CharcoalResin", "Chain", "Thunderstone", "Eitr", "Sap", "Wisp", "Leatherstraps", "OrbFrostFire", "OrbThunderBlood", "YmirRemains");
            // Raw meats, fish, berries, flours and dough resolve here as FoodRaw before any cooked
            // prefix rule is tried.
            Add(Category.FoodRaw, "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "BjornMeat", "ChickenMeat", "HareMeat", "LoxMeat", "SerpentMeat", "MooseMeat", "SealBlubber", "BugMeat", "VoltureMeat", "BoneMawSerpentMeat", "AsksvinMeat", "Fish1","Fish2","Fish3","Fish4_cave","Fish5","Fish6","Fish7","Fish8","Fish9","Fish10","Fish11","Fish12", "FishRaw", "FishAnglerRaw", "Blueberries","Raspberry","Cloudberry","Lingonberry","Vineberry", "Honey","Dandelion","Thistle","RoyalJelly","Fiddleheadfern", "BreadDough","BarleyFlour","OatFlour");
            Add(Category.FoodCooked, "FishCooked", "SmokedFish", "Bread", "Sausages", "BloodPudding", "CarrotSoup", "TurnipStew", "SerpentStew", "FishWraps", "LoxPie", "QueensJam", "DeerStew", "MinceMeatSauce", "NeckTailGrilled", "SerpentMeatCooked", "SpiceDeepNorth", "SpiceMistlands");
            Add(Category.FarmCrops, "Carrot", "Turnip", "Onion", "Barley", "Flax", "Kale", "Oat", "Poteitr");
            Add(Category.Seeds, "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "KaleSeeds", "OatSeeds", "PoteitrSeeds", "VineberrySeeds");
            Add(Category.Utility, "BeltStrength", "Megingjord", "Wishbone", "Demister");
            // The axe tool names are listed so they become Tools. Without these entries, the axe
            // prefix in IsWeaponName would make them Weapons.
            Add(Category.Tools, "Hammer", "Hoe", "Cultivator", "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal", "AxeWood", "Shovel", "FishingRod", "GrapplingHook");
            Add(Category.Torch, "Torch");
            Add(Category.TreeSeeds, "BeechSeeds", "BirchSeeds", "FirCone", "PineCone", "Acorn", "FirConeFrost", "VineGreenSeeds");
            // Coins and gems go to Valuables, which Family places in group 5 together with
            // MiscKeys.
            Add(Category.Valuables, "Coins", "AncientCoin", "Amber", "AmberPearl", "Ruby", "GemstoneRed", "CrownJewel", "AncientGemstoneBlack", "AncientGemstoneGreen", "AncientGemstoneOrange", "AncientGemstonePurple");
            Add(Category.MiscKeys, "CryptKey", "DvergrKey", "DvergrKeyFragment", "BloodGoldKey", "AncientSeed", "Tankard", "TankardAnniversary", "TankardOdin", "Tankard_dvergr");
            return m;
        }
    }
}
