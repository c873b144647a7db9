/*
 * Loads settings, applies the Harmony patches and starts the chest sort when the configured key is
 * pressed. Awake binds each config entry, copies its value into a public static that other code
 * reads, and keeps that static current through SettingChanged handlers. It also records whether
 * the dependency plugin is loaded. On each frame, Update may write the one-time item dump. It
 * starts SortRoutine only when a world and a local player exist, no sort is running, and the key
 * press is not meant for a text field or a menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using NewtSortingChests.Core;

namespace NewtSortingChests
{
    /// <summary>
    /// Press the sort key: every chest within range is organised by category.
    /// </summary>
    [BepInPlugin(Guid, "NewtSortingChests", "1.0.0")]
    [BepInDependency("com.quanolix.valheim.autostore", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.seldanor.newtsortingchests";
        /// <summary>
        /// Must match the BepInDependency GUID above, because QuanolixPresent is looked up by it.
        /// </summary>
        private const string QuanolixGuid = "com.quanolix.valheim.autostore";

        // The user-facing configuration, kept current by the setting handlers.
        public static float Range = 30f;
        public static RowDirection RowDir = RowDirection.LeftToRight;
        public static RowOrder RowOrd = RowOrder.TopFirst;
        /// <summary>
        /// ApplyCsv refills both sets from scratch whenever their setting text changes.
        /// </summary>
        public static readonly HashSet<Category> ExcludedCats = new HashSet<Category>();
        public static readonly HashSet<Category> ProtectCats = new HashSet<Category>();

        private ConfigEntry<float> _range;
        private ConfigEntry<KeyboardShortcut> _key;
        private ConfigEntry<string> _exclude, _protect;
        private ConfigEntry<RowDirection> _rowDir;
        private ConfigEntry<RowOrder> _rowOrd;
        private ConfigEntry<bool> _debugDumps;
        public static bool DebugDumps;
        public static bool QuanolixPresent;
        /// <summary>
        /// True while a SortRoutine is active, so a second key press cannot start a parallel sort.
        /// </summary>
        private static bool s_running;
        /// <summary>
        /// Never reset, so the dump is tried at most once per plugin load, even if DebugDumps is
        /// switched off and on again.
        /// </summary>
        private static bool s_dumped;

        private void Awake()
        {
            Log.Src = Logger;
            // BepInEx's acceptable-value range keeps the value within 2 to 256.
            _range = Config.Bind("General", "Range", 30f, new ConfigDescription(
                "How far around you the sort key looks for chests to organise.",
                new AcceptableValueRange<float>(2f, 256f)));
            _key = Config.Bind("General", "SortKey", new KeyboardShortcut(KeyCode.F10),
                "Press this to organise every chest around you by category (QuanolixAutoStore uses F8 and F9, so this is F10 by default). " +
                "Hold modifiers are supported, e.g. LeftControl + F10.");
            _exclude = Config.Bind("General", "ExcludeCategories", "",
                "Comma-separated category names left exactly where they are - never moved or reordered. Category names: " +
                "Weapons, Shields, Bows, Ammunition, Armor, Utility, Trinkets, Tools, Torch, Fishing, FoodRaw, FoodCooked, " +
                "FarmCrops, Seeds, Meads, Wood, Ore, Metal, Cores, StoneMinerals, HidesScales, MonsterParts, Materials, " +
                "TreeSeeds, Valuables, Trophies, MiscKeys. Empty by default: everything is sorted. " +
                "Example: \"Meads, FoodCooked\" keeps potions and cooked food where you put them.");
            _protect = Config.Bind("General", "ProtectChestCategories", "",
                "A chest whose contents are mostly these categories (at least 2 stacks, and at least half of its used slots) is a dedicated chest, e.g. a potion chest: " +
                "it is left alone entirely - nothing is moved into it, only items that do not belong there are taken out. " +
                "Only categories that are also in ExcludeCategories count. Empty by default. " +
                "Example: \"Meads, FoodCooked\" keeps your potion and cooked-food chests exactly as they are.");
            _rowDir = Config.Bind("Layout", "RowDirection", RowDirection.LeftToRight,
                "Which way each row of chests is read when categories are laid out along it, as seen standing in front of the chests. " +
                "Flip this if your categories run the wrong way along a row.");
            _rowOrd = Config.Bind("Layout", "RowOrder", RowOrder.TopFirst,
                "When chests are stacked on shelves, whether the top or the bottom shelf is filled first. " +
                "Rows are detected by facing, height and line; the nearest wall is read first.");
            _debugDumps = Config.Bind("Debug", "DebugDumps", false,
                "Write diagnostic files to the BepInEx folder: every game item with the category it gets (NewtSortingChests-items.txt, on load) " +
                "and every chest's position and row (NewtSortingChests-chests.txt, on each sort). Off by default; the nscdump console command writes the item file any time.");
            // The statics are seeded here because SettingChanged fires only on later changes.
            Range = _range.Value; ApplyExclude(_exclude.Value); ApplyCsv(_protect.Value, ProtectCats);
            DebugDumps = _debugDumps.Value; RowDir = _rowDir.Value; RowOrd = _rowOrd.Value;
            _range.SettingChanged += (_, __) => Range = _range.Value;
            _exclude.SettingChanged += (_, __) => ApplyExclude(_exclude.Value);
            _protect.SettingChanged += (_, __) => ApplyCsv(_protect.Value, ProtectCats);
            _rowDir.SettingChanged += (_, __) => RowDir = _rowDir.Value;
            _rowOrd.SettingChanged += (_, __) => RowOrd = _rowOrd.Value;
            _debugDumps.SettingChanged += (_, __) => DebugDumps = _debugDumps.Value;
            // Checked once at startup; when it is false, Update never starts a sort.
            QuanolixPresent = Chainloader.PluginInfos.ContainsKey(QuanolixGuid);
            // Applies every HarmonyPatch class in this assembly, including the postfix that
            // registers nscdump.
            new Harmony(Guid).PatchAll();
            Logger.LogInfo($"NewtSortingChests 1.0.0 loaded (QuanolixAutoStore {(QuanolixPresent ? "found" : "MISSING")}); sort key {_key.Value}.");
        }
        private static void ApplyExclude(string csv) => ApplyCsv(csv, ExcludedCats);
        private static void ApplyCsv(string csv, HashSet<Category> into)
        {
            // The set is cleared first so a removed name stops counting. Empty or null text leaves
            // the set empty.
            into.Clear();
            if (string.IsNullOrEmpty(csv)) return;
            // Each part is trimmed and parsed ignoring case, and parts that do not parse are
            // dropped silently. For example, the text meads, Bogus yields only Meads.
            foreach (var part in csv.Split(','))
                if (Enum.TryParse(part.Trim(), true, out Category c)) into.Add(c);
        }

        private void Update()
        {
            // One-shot item dump when DebugDumps is on.
            if (DebugDumps && !s_dumped)
            {
                var od = ObjectDB.instance;
                // Waits for a non-empty item list, then marks the dump as done before trying it,
                // so a failing write is not retried every frame.
                if (od != null && od.m_items != null && od.m_items.Count > 0)
                {
                    s_dumped = true;   // only once ItemDrops are loaded, not at main-menu time
                    try { DumpCommandPatch.DumpToFile(); } catch (Exception) { }
                }
            }
            // These gates come before the key check, so a press during a running sort, or with no
            // world or player, is ignored.
            if (!QuanolixPresent || ZNet.instance == null || Player.m_localPlayer == null || s_running) return;
            // TakesKeys stops a press in the console, chat, a text box, map text input or an open
            // menu from starting a sort.
            if (!KeyDown(_key.Value) || !TakesKeys()) return;
            StartCoroutine(SortRoutine());
        }

        private IEnumerator SortRoutine()
        {
            // The flag is cleared in finally, which also runs when MoveNextSafe ends the loop
            // after an error.
            s_running = true;
            try
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Organising chests...", 0, null);
                // Each value that ChestSort yields is handed on to Unity, so the sort's own pauses
                // span frames inside this coroutine.
                var e = ChestSort.Run();
                while (MoveNextSafe(e))
                    yield return e.Current;
            }
            finally { s_running = false; }
        }

        // Runs the sort one step at a time. The try/catch cannot wrap the yield
        // inside it (C# forbids that), so the enumerator is stepped here.
        private static bool MoveNextSafe(IEnumerator e)
        {
            try { return e.MoveNext(); }
            catch (Exception ex)
            {
                Log.Warn("sort failed: " + ex);
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "NewtSortingChests error: " + ex.Message, 0, null);
                // Returning false ends the loop in SortRoutine, so a single exception stops the
                // whole sort after it is logged and shown.
                return false;
            }
        }

        private static bool KeyDown(KeyboardShortcut k)
        {
            // A main key of None never fires. Otherwise the main key must go down this frame while
            // every modifier is held; for example, LeftControl + F10 needs Ctrl held as F10 is
            // pressed.
            if (k.MainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers) if (!UnityInput.Current.GetKey(m)) return false;
            return true;
        }
        private static bool TakesKeys() =>
            !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) &&
            !TextInput.IsVisible() && !(Minimap.instance != null && Minimap.InTextInput()) &&
            !Menu.IsVisible();
    }
}
