/*
 * Sets up the stub game singletons, then reads a world text line by line into item prefabs,
 * chests, wards and the player's position, keeping any other line as an action. After that it
 * loads the two plug-ins through the chain loader and runs frames until every coroutine has
 * settled. Play and Do replay each action through the stub keyboard, the console or a plug-in
 * config entry, and run frames again so the plug-in's reaction finishes before anything is read
 * back. Load must come first: it replaces the static instances that the plug-in and Do rely on, so
 * only one world can be live at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace NewtSortingChests.Example
{
    /// <summary>
    /// Does the host's part around the plug-in: builds a world from its text, loads the plug-ins
    /// as BepInEx would, then plays the actions, a frame at a time.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// Kept in file order. Print and the tests index chests by this order, and AddChest uses
        /// its current count to number each chest's ZDO.
        /// </summary>
        public readonly List<Container> Chests = new List<Container>();
        public readonly List<string> Actions = new List<string>();
        /// <summary>
        /// Filled as item lines are read. A chest line can therefore only name prefabs from item
        /// lines above it; any other name makes the dictionary lookup in AddChest throw.
        /// </summary>
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        /// <summary>Builds the world, loads QuanolixAutoStore and the plug-in, and starts the console.</summary>
        public static World Load(string text)
        {
            Engine.Reset();
            ObjectDB.instance = new ObjectDB();
            ZNet.instance = new ZNet();
            Console.instance = new GameObject("Console").AddComponent<Console>();
            // The console starts hidden. The "console open" action flips this flag, and the job
            // tests rely on an open console blocking the sort key.
            Console.s_visible = false;
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            var world = new World();
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                // A null separator splits on any whitespace, and RemoveEmptyEntries drops runs of
                // spaces or tabs. f[0] is always the keyword, because the blank line that would
                // leave f empty was skipped above.
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (f[0])
                {
                    case "item": world.AddItem(f); break;
                    case "player": Player.m_localPlayer.transform.position = At(f, 1); break;
                    case "chest": world.AddChest(f); break;
                    case "ward": AddWard(f); break;
                    // Lines with an unknown keyword are not checked here. Do only rejects them
                    // with a FormatException when the action is played.
                    default: world.Actions.Add(line); break;
                }
            }
            // Order matters: the chain loader checks hard dependencies only against plug-ins
            // already loaded, so QuanolixAutoStore goes first.
            Chainloader.Load(typeof(QuanolixAutoStore.Plugin), typeof(Plugin));
            Terminal.InitTerminal();
            // Lets anything started during the plug-ins' Awake finish before the first action
            // runs.
            RunFrames();
            return world;
        }

        /// <summary>Plays every action of the world file, printing the chests after each.</summary>
        public void Play()
        {
            Print();
            foreach (var action in Actions)
            {
                System.Console.WriteLine("> " + action);
                Do(action);
                Print();
            }
        }

        /// <summary>One action: press, console open|close, type, set Section.Key = value.</summary>
        public void Do(string action)
        {
            // verb is the text before the first space, and rest is everything after it, trimmed.
            // For example, "set General.Range = 1" gives verb "set" and rest "General.Range = 1".
            string verb = action.Split(' ')[0], rest = action.Substring(verb.Length).Trim();
            switch (verb)
            {
                case "press":
                    // The key is held for exactly one Engine.Frame, so GetKeyDown is true in that
                    // frame only. Release then clears it, and the RunFrames below lets whatever
                    // the press started run to the end.
                    BepInEx.UnityInput.Current.Press(KeyboardShortcut.Deserialize(rest));
                    Engine.Frame();
                    BepInEx.UnityInput.Current.Release();
                    break;
                // Any word other than "open" hides the console.
                case "console": Console.s_visible = rest == "open"; break;
                case "type": Console.instance.TryRunCommand(rest); break;
                case "set":
                    // The split is at the first '=' only, so a value may itself contain '='.
                    // "General.Range = 1" gives section "General", key "Range" and value " 1";
                    // ConfigFile.Parse trims the value.
                    string[] kv = rest.Split(new[] { '=' }, 2), name = kv[0].Trim().Split('.');
                    // The indexer finds only entries the plug-in has already bound, looked up by
                    // the GUID it was loaded under.
                    Chainloader.PluginInfos[Plugin.Guid].Instance.Config[name[0], name[1]].SetSerializedValue(kv[1]);
                    break;
                default: throw new FormatException("unknown action: " + action);
            }
            RunFrames();
        }

        public void Print()
        {
            foreach (var c in Chests)
            {
                Vector3 p = c.transform.position;
                // InvariantCulture keeps '.' as the decimal point whatever the machine's locale.
                System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} ({1}, {2}, {3}): {4}", c.name, p.x, p.y, p.z, c.GetInventory()));
            }
        }

        /// <summary>Frames until every coroutine has finished, at least one.</summary>
        private static void RunFrames()
        {
            // do-while always runs at least one frame, even when no coroutine is running.
            do { Engine.Frame(); } while (Engine.Running);
        }

        /// <summary>item Prefab ItemType maxStack [food]</summary>
        private void AddItem(string[] f)
        {
            var go = new GameObject(f[1]);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = f[1];
            // The type must match an ItemType member name exactly, because this Enum.Parse
            // overload is case-sensitive.
            shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), f[2]);
            shared.m_maxStackSize = int.Parse(f[3]);
            // The fifth field is optional; without it the food value is 0.
            shared.m_food = f.Length > 4 ? Num(f[4]) : 0f;
            ObjectDB.instance.m_items.Add(go);
            // A repeated item name replaces the prefab used by later chest lines, but both objects
            // stay in ObjectDB.
            m_prefabs[f[1]] = go;
        }

        /// <summary>
        /// chest name x y z yaw WxH creator privacy flags stacks...: flags is "-" or a comma list of
        /// open, tombstone, ship, cart; a stack is Prefab:count, or "-" for an empty slot.
        /// </summary>
        private void AddChest(string[] f)
        {
            var go = new GameObject(f[1]);
            go.transform.position = At(f, 2);
            // Only the yaw is set, as a rotation about the y axis.
            go.transform.eulerAngles = new Vector3(0f, Num(f[5]), 0f);
            // "5x2" gives width 5 and height 2.
            string[] size = f[6].Split('x');
            var inv = new Inventory(int.Parse(size[0]), int.Parse(size[1]));
            go.AddComponent<Piece>().m_creator = long.Parse(f[7]);
            // Ids follow file order: the first chest gets 1000 and the second 1001.
            go.AddComponent<ZNetView>().m_zdo = new ZDO { m_uid = 1000 + Chests.Count };
            var chest = go.AddComponent<Container>();
            chest.m_inventory = inv;
            chest.m_privacy = (Container.PrivacySetting)Enum.Parse(typeof(Container.PrivacySetting), f[8]);
            // "-" matches none of the known flags, so it sets nothing.
            string[] flags = f[9].Split(',');
            chest.m_inUse = flags.Contains("open");
            if (flags.Contains("tombstone")) { go.AddComponent<TombStone>(); }
            if (flags.Contains("ship") || flags.Contains("cart"))
            {
                var vehicle = new GameObject("vehicle");
                if (flags.Contains("ship")) { vehicle.AddComponent<Ship>(); } else { vehicle.AddComponent<Vagon>(); }
                // The chest becomes a child of a separate object carrying Ship or Vagon. If both
                // flags are given, ship wins.
                go.transform.parent = vehicle.transform;
            }
            // Stacks from field 10 on fill the slots row by row, and "-" leaves its slot empty but
            // still counts. With width 5, field 16 is slot 6, which is grid position (1, 1).
            for (int i = 10; i < f.Length; i++)
            {
                if (f[i] == "-") { continue; }
                string[] stack = f[i].Split(':');
                GameObject prefab = m_prefabs[stack[0]];
                inv.GetAllItems().Add(new ItemDrop.ItemData
                {
                    m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
                    m_dropPrefab = prefab,
                    m_stack = int.Parse(stack[1]),
                    m_gridPos = new Vector2i((i - 10) % inv.GetWidth(), (i - 10) / inv.GetWidth())
                });
            }
            Chests.Add(chest);
        }

        /// <summary>ward x y z radius creator</summary>
        private static void AddWard(string[] f)
        {
            var go = new GameObject("guard_stone");
            go.transform.position = At(f, 1);
            // The field order is x y z radius creator, so the creator is f[5] and the radius f[4].
            go.AddComponent<Piece>().m_creator = long.Parse(f[5]);
            go.AddComponent<PrivateArea>().m_radius = Num(f[4]);
        }

        /// <summary>
        /// Reads three consecutive fields from index i as x, y and z.
        /// </summary>
        private static Vector3 At(string[] f, int i) => new Vector3(Num(f[i]), Num(f[i + 1]), Num(f[i + 2]));

        /// <summary>
        /// Numbers in the world text always use '.' as the decimal point, whatever the locale.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
