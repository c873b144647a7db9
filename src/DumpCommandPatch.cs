/*
 * Registers a console command that writes every item in the game's item database to a
 * tab-separated text file, with its type, food value and computed category. The same writer is
 * exposed for Plugin's DebugDumps path. A Harmony postfix on Terminal.InitTerminal does the
 * registration. DumpToFile can be called at any time and reports failure as a returned message
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace NewtSortingChests
{
    /// <summary>
    /// Two diagnostics, both off unless asked:
    ///
    ///  - nscdump (console command, always registered): writes every game
    ///    item with its ItemType, food value and the category NewtSortingChests
    ///    assigns it, to NewtSortingChests-items.txt in the BepInEx folder.
    ///  - DebugDumps setting (off by default): the same file, written once
    ///    when the game's items are loaded.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class DumpCommandPatch
    {
        /// <summary>
        /// Set on the first postfix call, so later InitTerminal runs add no second nscdump command.
        /// </summary>
        private static bool s_done;

        private static void Postfix()
        {
            if (s_done) return;
            s_done = true;
            try
            {
                new Terminal.ConsoleCommand(
                    "nscdump",
                    "write every game item + its ItemType + the category NewtSortingChests assigns, to BepInEx/NewtSortingChests-items.txt",
                    args => args.Context?.AddString(DumpToFile()),
                    isCheat: false);
            }
            catch (Exception e) { Log.Warn("nscdump register: " + e.Message); }
        }

        public static string DumpToFile()
        {
            try
            {
                var od = ObjectDB.instance;
                // Before a world is loaded there is no item list, so nothing is written.
                if (od == null || od.m_items == null) return "ObjectDB not ready; load a world first.";
                var lines = new List<string>();
                foreach (var go in od.m_items)
                {
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    var sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                    // Objects without an ItemDrop or shared data are skipped, so the reported
                    // count can be lower than m_items.Count.
                    if (sh == null) continue;
                    var c = Core.Categories.Of(go.name, (int)sh.m_itemType, sh.m_food);
                    lines.Add($"{go.name}\t{sh.m_itemType}\t{sh.m_food:0.##}\t{Core.Categories.Label(c)}\t{c}\t{sh.m_name}");
                }
                // An ordinal sort on whole lines orders the rows by prefix name first, so the same
                // item list always gives the same file.
                lines.Sort(StringComparer.Ordinal);
                var sb = new StringBuilder();
                sb.AppendLine("prefab\titemType\tfood\tcategoryLabel\tcategory\tdisplayToken");
                foreach (var l in lines) sb.AppendLine(l);
                var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "NewtSortingChests-items.txt");
                File.WriteAllText(path, sb.ToString());
                var msg = $"NewtSortingChests: dumped {lines.Count} items to {path}";
                Log.Info(msg);
                return msg;
            }
            catch (Exception e) { Log.Warn("nscdump: " + e); return "nscdump failed: " + e.Message; }
        }
    }
}
