// Stand-in for the game's own classes (global namespace, as in the game): items, chests and their
// inventories, the player, wards, the console and the windows that take keys. Only the members
// that NewtSortingChests calls, plus the state that the host (example/) sets. It is not the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
}

public class ItemDrop : Component
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public int m_variant;
        public Vector2i m_gridPos;

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public float m_food;
            public int m_maxStackSize = 1;
        }
    }
}

/// <summary>A chest's items in a width x height grid.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Whether the room in partial stacks of the same item and the free slots holds the amount.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (var it in m_inventory) { if (it != item && Same(it, item)) { room += max - it.m_stack; } }
        return room >= stack;
    }

    /// <summary>Tops up stacks of the same item, puts the rest in the first free slot and leaves in the source what did not fit.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        foreach (var it in m_inventory)
        {
            if (it == item || !Same(it, item)) { continue; }
            int take = System.Math.Min(it.m_shared.m_maxStackSize - it.m_stack, item.m_stack);
            if (take <= 0) { continue; }
            it.m_stack += take;
            item.m_stack -= take;
        }
        if (item.m_stack == 0)
        {
            fromInventory.RemoveItem(item);
            return true;
        }
        for (int slot = 0; slot < m_width * m_height; slot++)
        {
            var pos = new Vector2i(slot % m_width, slot / m_width);
            if (m_inventory.Any(it => it.m_gridPos.x == pos.x && it.m_gridPos.y == pos.y)) { continue; }
            fromInventory.RemoveItem(item);
            item.m_gridPos = pos;
            m_inventory.Add(item);
            return true;
        }
        return false;
    }

    /// <summary>The stacks in grid order, "-" for an empty slot before the last stack.</summary>
    public override string ToString()
    {
        var slots = new List<string>();
        foreach (var it in m_inventory.OrderBy(i => i.m_gridPos.y * m_width + i.m_gridPos.x))
        {
            while (slots.Count < it.m_gridPos.y * m_width + it.m_gridPos.x) { slots.Add("-"); }
            slots.Add(it.m_dropPrefab.name + ":" + it.m_stack);
        }
        return string.Join(" ", slots);
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality &&
            a.m_worldLevel == b.m_worldLevel && a.m_variant == b.m_variant;
    }
}

public class Container : Component
{
    public enum PrivacySetting { Private, Group, Public }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Inventory m_inventory;
    public bool m_inUse;

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>Writes the inventory into the chest's network object.</summary>
    private void Save() => GetComponent<ZNetView>().GetZDO().m_items = m_inventory.ToString();
}

public class ZNet
{
    public static ZNet instance;
}

public class ZDO
{
    public long m_uid;
    public string m_items;
}

public class ZNetView : Component
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
    }
}

public class Piece : Component
{
    /// <summary>The placing player's id; 0 for a piece the world generated.</summary>
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0;
    public long GetCreator() => m_creator;
}

public class TombStone : Component
{
}

public class Ship : Component
{
}

public class Vagon : Component
{
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }
}

public class Player : Component
{
    public static Player m_localPlayer;
    public long m_playerID = 1;

    public long GetPlayerID() => m_playerID;

    /// <summary>Prints the HUD line.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => System.Console.WriteLine("HUD: " + msg);
}

/// <summary>A ward: inside its radius only the player who placed it has access.</summary>
public class PrivateArea : Component
{
    public float m_radius = 32f;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var ward in UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
        {
            float reach = ward.m_radius + radius;
            bool inside = (ward.transform.position - point).sqrMagnitude <= reach * reach;
            if (inside && ward.GetComponent<Piece>().GetCreator() != Player.m_localPlayer.GetPlayerID()) { return false; }
        }
        return true;
    }
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>The game registers its console commands here once it starts; the stand-in has none of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
    }

    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleCommand command;
        if (s_commands.TryGetValue(text.Trim().Split(' ')[0].ToLowerInvariant(), out command)) { command.m_action(new ConsoleEventArgs { Context = this }); }
        else { AddString("Unknown command " + text); }
    }

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            m_action = action;
            s_commands[command.ToLowerInvariant()] = this;
        }
    }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;

    public bool HasFocus() => m_hasFocus;
}

public class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Minimap
{
    public static Minimap instance;
    public static bool s_inTextInput;

    public static bool InTextInput() => s_inTextInput;
}

public class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}
