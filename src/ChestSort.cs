/*
 * Sorts the chests around the local player in a coroutine that spreads its work across frames. Run
 * gathers accessible player chests in range, orders them row by row through RowLayout and merges
 * partial stacks. It then works out each chest's usable capacity and the slots each item type
 * needs, and hands both to SortPlan.PackBest, which assigns types to chests with per-chest quotas.
 * Repeated passes move misplaced stacks into their planned chests, pushing or parking other items
 * to make room, until a pass changes nothing or the pass cap is hit. Each chest is then merged,
 * laid out and saved; s_info caches per-item facts for one run, and s_frame exposes the frame
 * stopwatch to the recursive moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using NewtSortingChests.Core;
using UnityEngine;

namespace NewtSortingChests
{
    internal static class ChestSort
    {
        /// <summary>Cached facts about one item: its type, stack key, category and whether it is excluded.</summary>
        private sealed class Info
        {
            /// <summary>
            /// Type key: the drop prefab name, or the shared item name when there is no prefab, so
            /// every quality and variant of one kind shares it.
            /// </summary>
            public string Type;
            /// <summary>
            /// Stack key joins name, quality, world level and variant with '|'; only items that
            /// agree on all four are merged or topped up together.
            /// </summary>
            public string Stack;
            public Category Cat;
            /// <summary>
            /// True when the category is in Plugin.ExcludedCats; such items are never planned,
            /// moved, merged or reordered, and they keep their slots.
            /// </summary>
            public bool Excluded;
        }

        /// <summary>The one chest being sorted.</summary>
        private sealed class Chest
        {
            public Container Container;
            public Inventory Inv;
            public ZNetView View;
            /// <summary>
            /// Metres from the player: the square root of the squared distance used for the range
            /// test.
            /// </summary>
            public float Dist;
            public UnityEngine.Vector3 Pos;
            /// <summary>
            /// Rotation about Y in degrees, handed to RowLayout and RowLayout.Facing to tell which
            /// way the chest faces.
            /// </summary>
            public float Yaw;
            public int Slots;
            /// <summary>
            /// Set while Run counts contents; a protected chest gets zero capacity, is never chosen
            /// for parking and is not merged or reordered at the end.
            /// </summary>
            public bool Protected;
            public bool Ok
            {
                // Checked at each use rather than once in Gather, because the coroutine yields
                // between frames.
                get { return View != null && View.IsValid(); }
            }
        }

        /// <summary>
        /// Keyed by item instance and cleared at the start of each Run, so cached facts never
        /// outlive one sort.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Info> s_info = new Dictionary<ItemDrop.ItemData, Info>();

        /// <summary>
        /// Rows from the latest Gather; each row's Ids index Gather's Id-sorted list, and Run and
        /// DumpChests read these rows for logging.
        /// </summary>
        private static List<RowLayout.Row> s_rows = new List<RowLayout.Row>();

        /// <summary>
        /// Container.Save is looked up by name through Harmony's AccessTools; when no such method
        /// is found this is null and Save does nothing.
        /// </summary>
        private static readonly MethodInfo s_save = AccessTools.Method(typeof(Container), "Save");
        /// <summary>
        /// The running Run's stopwatch, restarted after every yield, so TryHome measures time spent
        /// in the current frame.
        /// </summary>
        private static Stopwatch s_frame;

        private const int MaxPasses = 400;
        /// <summary>
        /// Milliseconds of work per frame before Run yields; it is only checked between units of
        /// work, so a single unit can run past it.
        /// </summary>
        private const double BudgetMs = 2.5;

        /// <summary>
        /// Share of a chest's slots that must already be potions for it to be a dedicated potion chest.
        /// </summary>
        private const float ProtectedShare = 0.5f;

        /// <summary>A chest with a single stack of mead in it is not a meadery.</summary>
        private const int ProtectedMinStacks = 2;

        /// <summary>How many chests deep a move may push other items out of the way.</summary>
        private const int PushDepth = 3;

        /// <summary>Time since the frame began after which no further pushes are chained.</summary>
        private const double ChainBudgetMs = 4.0;

        /// <summary>
        /// Builds and caches an item's Info on first sight; Categories.Of classifies it from the
        /// type key, the item-type enum value and the food flag.
        /// </summary>
        private static Info InfoOf(ItemDrop.ItemData it)
        {
            Info info;
            if (!s_info.TryGetValue(it, out info))
            {
                string type = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                Category cat = Categories.Of(type, (int)it.m_shared.m_itemType, it.m_shared.m_food);
                info = new Info
                {
                    Type = type,
                    Stack = it.m_shared.m_name + "|" + it.m_quality + "|" + it.m_worldLevel + "|" + it.m_variant,
                    Cat = cat,
                    Excluded = Plugin.ExcludedCats.Contains(cat)
                };
                s_info[it] = info;
            }
            return info;
        }

        /// <summary>Until every chest has been visited or <see cref="MaxPasses"/> is hit.</summary>
        public static IEnumerator Run()
        {
            var player = Player.m_localPlayer;
            if (ZNet.instance == null) { yield break; }
            if (player == null) { yield break; }

            // The same stopwatch is stored in s_frame so the push chains in TryHome can stop once
            // the frame has run long.
            var sw = Stopwatch.StartNew();
            s_frame = sw;

            // Cleared before anything else so that categories and exclusions are recomputed from
            // the current settings.
            s_info.Clear();
            var chests = Gather(player, Plugin.Range);
            if (chests.Count == 0)
            {
                Say("no chests to sort within " + Plugin.Range.ToString("0") + " m.");
                yield break;
            }

            Log.Info("NewtSortingChests: sorting " + chests.Count + " chests in " + s_rows.Count +
                " rows on " + s_rows.Select(r => r.Wall).Distinct().Count() + " walls (" +
                string.Join(",", s_rows.Select(r => r.Ids.Count)) + ") - rows read " + Plugin.RowDir + ", " + Plugin.RowOrd);
            if (Plugin.DebugDumps) { DumpChests(chests, player); }
            // One yield after gathering and logging, so the sort proper starts in a fresh frame
            // with a restarted budget.
            yield return null;
            sw.Restart();

            foreach (var ch in chests)
            {
                try
                {
                    // Ownership of each chest's network object is requested before any edit; a
                    // failure is ignored and that chest is still processed.
                    ch.View.ClaimOwnership();
                }
                catch (Exception)
                {
                }
            }

            // Every merge up front, every chest, before a single item is planned - a stack split between
            // two chests must be complete before the plan decides where it may go.
            foreach (var ch in chests)
            {
                if (ch.Ok)
                {
                    MergeStacks(ch.Inv);
                }
                if (sw.Elapsed.TotalMilliseconds > BudgetMs) { yield return null; sw.Restart(); }
            }

            var typeCat = new Dictionary<string, Category>(StringComparer.Ordinal);
            var typePieces = new Dictionary<string, List<SortPlan.Piece>>(StringComparer.Ordinal);
            var capacity = new List<int>(chests.Count);
            int demand = 0, protectedCount = 0;
            foreach (var ch in chests)
            {
                // held counts every stack, skipped counts excluded stacks, and potions counts only
                // excluded stacks whose category is also in ProtectCats.
                int skipped = 0, held = 0, potions = 0;
                var heldKinds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var it in ch.Inv.GetAllItems())
                {
                    held++;
                    if (Excluded(it))
                    {
                        skipped++;
                        if (Plugin.ProtectCats.Contains(CatOf(it))) { potions++; heldKinds.Add(TypeKey(it)); }
                        continue;
                    }
                    string key = TypeKey(it);
                    typeCat[key] = CatOf(it);
                    List<SortPlan.Piece> ps;
                    if (!typePieces.TryGetValue(key, out ps))
                    {
                        ps = new List<SortPlan.Piece>();
                        typePieces[key] = ps;
                    }
                    // One piece per stack, carrying its stack key, count and a max stack size of
                    // at least 1 so SlotsNeeded never sees a zero.
                    ps.Add(new SortPlan.Piece(StackKey(it), it.m_stack, Math.Max(1, it.m_shared.m_maxStackSize)));
                    // demand counts plannable stacks in all chests, protected ones included, since
                    // their non-excluded items still need a home.
                    demand++;
                }
                // Example: 10 stacks with 5 protected-category ones gives 5 >= 2 and 5 >= 5, so
                // protected; a chest holding one such stack alone fails the two-stack minimum.
                ch.Protected = potions >= ProtectedMinStacks && potions >= held * ProtectedShare;
                if (ch.Protected)
                {
                    protectedCount++;
                    Log.Info("NewtSortingChests: protected chest at (" + ch.Pos.x.ToString("0.0") + ", " + ch.Pos.y.ToString("0.0") + ", " + ch.Pos.z.ToString("0.0") +
                        "): " + potions + " of " + held + " slots are " + string.Join(", ", heldKinds));
                }
                // Usable room is the slots left beside excluded stacks, which stay put; 24 slots
                // with 3 excluded stacks gives 21.
                capacity.Add(ch.Protected ? 0 : Math.Max(0, ch.Slots - skipped));
            }
            if (protectedCount > 0)
            {
                Log.Info("NewtSortingChests: " + protectedCount + " dedicated chest(s) protected - nothing is moved into them.");
            }

            if (demand == 0)
            {
                Say("the " + chests.Count + " chest(s) in range are empty.");
                yield break;
            }

            // One group per type key with the slots its pieces need, ordered by category then key,
            // so categories are laid out in sequence along the rows.
            var all = typePieces.Keys
                .Select(name => new SortPlan.TypeGroup(typeCat[name], name, SortPlan.SlotsNeeded(typePieces[name])))
                .OrderBy(g => Categories.Order(g.Cat))
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .ToList();

            // plan.Chests maps each type key to the chest indices it may use, Quota(type, chest)
            // is compared with stack counts, and Overflow names types with no room.
            SortPlan.Packing plan = SortPlan.PackBest(capacity, all);

            string phrase = plan.Used == SortPlan.Boundary.None ? "one chest per category"
                : (plan.Used == SortPlan.Boundary.Family ? "fresh chest per family only (not enough room for one per category)"
                   : "continuous shelf (not enough room for fresh chests)");
            Log.Info("NewtSortingChests: plan needs " + all.Sum(g => g.Slots) + " slots, " + capacity.Sum() + " usable in " +
                capacity.Count(c => c > 0) + " chests; layout: " + phrase + "; " +
                plan.Overflow.Count + " item type(s) do not fit anywhere" + (plan.Overflow.Count > 0 ? ": " + string.Join(", ", plan.Overflow.Take(12)) : ""));
            int moved = 0, parked = 0, passes = 0;
            bool progress = true;
            // Each pass first tries direct moves and only if none succeeds tries borrowing; the
            // loop ends after a pass that achieves neither, or at MaxPasses.
            while (progress && passes < MaxPasses)
            {
                progress = false;
                passes++;
                for (int s = 0; s < chests.Count; s++)
                {
                    if (!chests[s].Ok) { continue; }
                    // MisplacedIn returns a new list, so moves during the loop do not disturb this
                    // enumeration; items a push already moved are caught inside TryHome.
                    foreach (var it in MisplacedIn(chests, s, plan))
                    {
                        // Each top-level attempt starts with an empty busy set and the full
                        // PushDepth.
                        if (TryHome(chests, plan, s, it, PushDepth, new HashSet<int>(), ref moved)) { progress = true; }
                        if (sw.Elapsed.TotalMilliseconds > BudgetMs) { yield return null; sw.Restart(); }
                    }
                }
                if (progress) { continue; }

                // Nothing found a direct home, so borrow a chest that still has the wrong kind of
                // thing in it: put that down somewhere else to make room, then put this one away.
                for (int s = 0; s < chests.Count && !progress; s++)
                {
                    Chest src = chests[s];
                    if (!src.Ok) { continue; }
                    foreach (var it in MisplacedIn(chests, s, plan))
                    {
                        string key = TypeKey(it);
                        // Victims are the planned chests for this type that still have quota room
                        // for it but hold some misplaced item to evict.
                        foreach (int victim in plan.Chests[key])
                        {
                            Chest v = chests[victim];
                            if (victim == s || !v.Ok) { continue; }
                            if (!HasQuotaRoom(v.Inv, key, plan.Quota(key, victim), it)) { continue; }
                            ItemDrop.ItemData debris = MisplacedIn(chests, victim, plan).FirstOrDefault();
                            if (debris == null) { continue; }
                            // Debris goes to the last chest in row order that takes its whole
                            // stack, never the victim itself or a protected chest.
                            int park = ParkingFor(chests, debris, victim);
                            if (park < 0) { continue; }
                            int dqty = debris.m_stack;
                            try { chests[park].Inv.MoveItemToThis(v.Inv, debris); } catch (Exception) { }
                            // Parking counts as done if the debris left the victim or its count
                            // changed; otherwise the next planned chest is tried.
                            if (v.Inv.ContainsItem(debris) && debris.m_stack == dqty) { continue; }
                            parked++;

                            if (v.Inv.CanAddItem(it, it.m_stack))
                            {
                                int qty = it.m_stack;
                                try { v.Inv.MoveItemToThis(src.Inv, it); } catch (Exception) { }
                                if (!src.Inv.ContainsItem(it) || it.m_stack != qty) { moved++; }
                            }
                            // Progress is set once debris was parked even if the item itself did
                            // not fit, so the next pass retries with the room just made.
                            progress = true;
                            break;
                        }
                        if (progress) { break; }
                        if (sw.Elapsed.TotalMilliseconds > BudgetMs) { yield return null; sw.Restart(); }
                    }
                }
            }
            if (passes >= MaxPasses)
            {
                Log.Warn("NewtSortingChests: stopped at the " + MaxPasses + "-pass safety cap while still making progress.");
            }

            foreach (var ch in chests)
            {
                if (ch.Ok)
                {
                    // Protected chests are saved but neither merged nor reordered, leaving their
                    // layout as the player made it.
                    if (!ch.Protected)
                    {
                        MergeStacks(ch.Inv);
                        Reorder(ch.Inv);
                    }
                    Save(ch);
                }
                if (sw.Elapsed.TotalMilliseconds > BudgetMs) { yield return null; sw.Restart(); }
            }
            int left = 0, blocked = 0;
            for (int s = 0; s < chests.Count; s++)
            {
                if (!chests[s].Ok) { continue; }
                foreach (var it in MisplacedIn(chests, s, plan))
                {
                    left++;
                    // Types given no chest at all by the plan are counted apart from items whose
                    // planned chests existed but could not take them.
                    if (plan.Chests[TypeKey(it)].Count == 0) { blocked++; }
                }
            }
            string remark = left > 0 ? " " + left + " item(s) stayed put (" + blocked + " with no room in any chest, " + (left - blocked) + " blocked)." : "";
            string pnote = protectedCount > 0 ? " " + protectedCount + " potion chest(s) left alone." : "";
            Say("<color=#9ecbff>NewtSortingChests</color> organised " + chests.Count + " chest(s): " + moved + " move(s)." + remark + pnote);
            Log.Info("NewtSortingChests: sorted " + chests.Count + " chests, " + moved + " moves, " + parked + " parked, " + passes + " passes, " +
                left + " left behind (" + blocked + " no room anywhere, " + (left - blocked) + " blocked), " + protectedCount + " protected.");
        }

        /// <summary>
        /// Puts <paramref name="it"/> in a chest planned for its type, moving misplaced things out of the
        /// way to make room when there is none.
        /// </summary>
        private static bool TryHome(List<Chest> chests, SortPlan.Packing plan, int si, ItemDrop.ItemData it,
            int depth, HashSet<int> busy, ref int moved)
        {
            Chest src = chests[si];
            string type = TypeKey(it);
            foreach (int ci in plan.Chests[type])
            {
                Chest dest = chests[ci];
                // busy holds chests already being emptied further up this chain, so a push never
                // recurses into them and cycles end.
                if (ci == si || !dest.Ok || busy.Contains(ci)) { continue; }
                if (!HasQuotaRoom(dest.Inv, type, plan.Quota(type, ci), it)) { continue; }
                // When the destination cannot take the whole stack and depth and the frame's chain
                // budget allow, up to six of its misplaced items are homed first, one level
                // shallower, stopping once the stack fits.
                if (!dest.Inv.CanAddItem(it, it.m_stack) && depth > 0 && s_frame.Elapsed.TotalMilliseconds < ChainBudgetMs)
                {
                    busy.Add(ci);
                    int unpacked = 0;
                    foreach (var other in MisplacedIn(chests, ci, plan))
                    {
                        if (unpacked++ >= 6) { break; }
                        TryHome(chests, plan, ci, other, depth - 1, busy, ref moved);
                        if (dest.Inv.CanAddItem(it, it.m_stack)) { break; }
                    }
                    busy.Remove(ci);
                }
                if (!dest.Inv.CanAddItem(it, it.m_stack)) { continue; }
                // A push, on this chain or earlier in the pass, may already have taken it home.
                if (!src.Inv.ContainsItem(it)) { return true; }
                int qty = it.m_stack;
                try { dest.Inv.MoveItemToThis(src.Inv, it); } catch (Exception) { }
                // Move failures are swallowed, so success is judged by the item leaving the source
                // or its count changing; a partial move still counts.
                if (src.Inv.ContainsItem(it) && it.m_stack == qty) { continue; }
                moved++;
                return true;
            }
            return false;
        }

        /// <summary>The items in a chest beyond what the plan allots that chest for their type.</summary>
        private static List<ItemDrop.ItemData> MisplacedIn(List<Chest> chests, int ci, SortPlan.Packing plan)
        {
            var result = new List<ItemDrop.ItemData>();
            var given = new Dictionary<string, int>(StringComparer.Ordinal);
            var items = new List<ItemDrop.ItemData>(chests[ci].Inv.GetAllItems());
            // Row-major reading order: (x=3, y=1) keys 67 and comes before (x=0, y=2) at 128.
            items.Sort((a, b) => (a.m_gridPos.y * 64 + a.m_gridPos.x).CompareTo(b.m_gridPos.y * 64 + b.m_gridPos.x));
            foreach (var it in items)
            {
                Info i = InfoOf(it);
                if (i.Excluded || !plan.Chests.ContainsKey(i.Type)) { continue; }
                int done;
                given.TryGetValue(i.Type, out done);
                given[i.Type] = done + 1;
                // Stacks of a type are counted in reading order; with quota 2 and three stacks,
                // the third is misplaced, and with quota 0 every stack is.
                if (done + 1 > plan.Quota(i.Type, ci)) { result.Add(it); }
            }
            return result;
        }

        /// <summary>
        /// Room exists when the chest holds fewer stacks of the type than its quota, or when the
        /// incoming item could top up a non-full stack with the same stack key.
        /// </summary>
        private static bool HasQuotaRoom(Inventory inv, string type, int quota, ItemDrop.ItemData incoming)
        {
            if (quota <= 0) { return false; }
            int held = 0;
            bool roomInStack = false;
            string stack = InfoOf(incoming).Stack;
            foreach (var it in inv.GetAllItems())
            {
                Info i = InfoOf(it);
                if (i.Type != type) { continue; }
                held++;
                // Example: quota 2, two stacks held, one at 30 of 50 with a matching stack key, so
                // the item may still merge in.
                if (it.m_stack < it.m_shared.m_maxStackSize && i.Stack == stack) { roomInStack = true; }
            }
            return held < quota || roomInStack;
        }

        /// <summary>A chest that can take it, scanning from the far end.</summary>
        private static int ParkingFor(List<Chest> chests, ItemDrop.ItemData it, int not)
        {
            // Scans from the end of the row-ordered list, so parked items land in the last rows
            // first.
            for (int i = chests.Count - 1; i >= 0; i--)
            {
                if (i == not || !chests[i].Ok || chests[i].Protected) { continue; }
                if (chests[i].Inv.CanAddItem(it, it.m_stack)) { return i; }
            }
            return -1;
        }

        /// <summary>Tops up partial stacks of the same item from the smaller ones.</summary>
        private static void MergeStacks(Inventory inv)
        {
            // Groups non-excluded stackable items by stack key; single-stack groups are left
            // alone.
            var byStack = new Dictionary<string, List<ItemDrop.ItemData>>(StringComparer.Ordinal);
            foreach (var it in inv.GetAllItems())
            {
                if (Excluded(it)) { continue; }
                if (it.m_shared.m_maxStackSize <= 1) { continue; }
                string key = StackKey(it);
                List<ItemDrop.ItemData> entry;
                if (!byStack.TryGetValue(key, out entry))
                {
                    entry = new List<ItemDrop.ItemData>();
                    byStack[key] = entry;
                }
                entry.Add(it);
            }
            foreach (var entry in byStack.Values)
            {
                if (entry.Count < 2) { continue; }
                // Largest first, each filled from the smallest: 40, 30, 20 with max 50 becomes 50,
                // 30, 10, then 50, 40 with the emptied stack removed.
                entry.Sort((a, b) => b.m_stack.CompareTo(a.m_stack));
                for (int s = 0; s < entry.Count; s++)
                {
                    int max = entry[s].m_shared.m_maxStackSize;
                    for (int d = entry.Count - 1; d > s && entry[s].m_stack < max; d--)
                    {
                        if (entry[d].m_stack <= 0) { continue; }
                        int take = Math.Min(max - entry[s].m_stack, entry[d].m_stack);
                        entry[s].m_stack += take;
                        entry[d].m_stack -= take;
                        if (entry[d].m_stack == 0)
                        {
                            // Emptied items leave both the inventory and the list; d keeps
                            // counting down, so the removal does not skip entries.
                            try { inv.RemoveItem(entry[d]); } catch (Exception) { }
                            entry.RemoveAt(d);
                        }
                    }
                }
            }
        }

        /// <summary>Every usable chest in range, ordered row by row.</summary>
        private static List<Chest> Gather(Player player, float range)
        {
            var chests = new List<Chest>();
            // Compared with squared distances to avoid a square root per container.
            float maxDist = range * range;
            UnityEngine.Vector3 center = player.transform.position;

            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (container == null) { continue; }
                if (!Usable(container)) { continue; }
                UnityEngine.Vector3 pos = container.transform.position;
                float dist = (pos - center).sqrMagnitude;
                if (dist > maxDist) { continue; }
                // Skips chests where the game's private-area check denies access at that spot.
                if (!PrivateArea.CheckAccess(pos, 0f, false, false)) { continue; }
                ZNetView view = container.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }
                Inventory inv = container.GetInventory();
                if (inv == null) { continue; }
                chests.Add(new Chest
                {
                    Container = container,
                    Inv = inv,
                    View = view,
                    Dist = Mathf.Sqrt(dist),
                    Pos = pos,
                    Yaw = container.transform.eulerAngles.y,
                    Slots = inv.GetWidth() * inv.GetHeight()
                });
            }
            // Sorting by network id first gives RowLayout the same input order on every client, so
            // ties resolve alike.
            chests.Sort((a, b) => string.CompareOrdinal(Id(a), Id(b)));
            var spots = new List<RowLayout.Spot>(chests.Count);
            for (int i = 0; i < chests.Count; i++) { spots.Add(new RowLayout.Spot(i, chests[i].Pos.x, chests[i].Pos.y, chests[i].Pos.z, chests[i].Yaw, chests[i].Dist)); }
            // RowLayout returns rows whose Ids index this sorted list; the rows' order becomes the
            // chests' sort order.
            s_rows = RowLayout.Rows(spots, center.x, center.z, Plugin.RowDir, Plugin.RowOrd);

            var ordered = new List<Chest>(chests.Count);
            foreach (var row in s_rows) { foreach (int i in row.Ids) { ordered.Add(chests[i]); } }
            return ordered;
        }

        /// <summary>Writes the gathered chests, in sort order, to a tab-separated file.</summary>
        private static void DumpChests(List<Chest> chests, Player player)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                UnityEngine.Vector3 p = player.transform.position;
                sb.AppendLine("# player\t" + p.x.ToString("0.00") + "\t" + p.y.ToString("0.00") + "\t" + p.z.ToString("0.00") + "\tyaw\t" + player.transform.eulerAngles.y.ToString("0"));
                sb.AppendLine("order\trow\tx\ty\tz\tyaw\tfacing\tdist\tslots\tused\tname\twall\taxis");
                int n = 0;
                for (int r = 0; r < s_rows.Count; r++)
                {
                    foreach (var i in s_rows[r].Ids)
                    {
                        // n indexes the list Gather already built in this same row-by-row order,
                        // so it matches row r's entries.
                        Chest ch = chests[n];
                        sb.AppendLine(n + "\t" + r + "\t" + ch.Pos.x.ToString("0.00") + "\t" + ch.Pos.y.ToString("0.00") + "\t" + ch.Pos.z.ToString("0.00") + "\t" + ch.Yaw.ToString("0.0") + "\t" + RowLayout.Facing(ch.Yaw) + "\t" + ch.Dist.ToString("0.0") + "\t" +
                            ch.Slots + "\t" + ch.Inv.GetAllItems().Count + "\t" + ch.Container.name + "\t" + s_rows[r].Wall + "\t" + s_rows[r].Axis);
                        n++;
                    }
                }
                // Written to the BepInEx root folder, replacing the previous dump; any failure is
                // only logged.
                System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "NewtSortingChests-chests.txt"), sb.ToString());
            }
            catch (Exception e)
            {
                Log.Warn("chest dump: " + e.Message);
            }
        }

        /// <summary>Whether a container is a player's chest that may be sorted.</summary>
        private static bool Usable(Container c)
        {
            // A tombstone is a container component, so without this sorting also reorganises
            // everyone's wreckage.
            if (c.GetComponent<TombStone>() != null) { return false; }

            // Containers on ships and carts are left alone.
            if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null) { return false; }

            // Only containers named as chests are sorted.
            if (c.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0) { return false; }

            // A chest somebody has open is not touched.
            if (c.IsInUse()) { return false; }

            // A chest not placed by a player and another player's private chest are both better left alone.
            Piece piece = c.GetComponent<Piece>();
            // Containers with no Piece component pass this check; only pieces not placed by a
            // player are refused.
            if (piece != null && !piece.IsPlacedByPlayer()) { return false; }
            // A private chest is sorted only when the local player is its creator; without a piece
            // or a player it is refused.
            if (c.m_privacy == Container.PrivacySetting.Private && (piece == null || Player.m_localPlayer == null || piece.GetCreator() != Player.m_localPlayer.GetPlayerID())) { return false; }
            if (c.m_privacy == Container.PrivacySetting.Group) { return false; }
            return true;
        }

        /// <summary>The chest's own id, which every client will agree on.</summary>
        private static string Id(Chest c)
        {
            // The ZDO uid string; if reading it throws, the Unity instance id is used instead.
            try { return c.View.GetZDO().m_uid.ToString(); }
            catch (Exception) { return c.Container.GetInstanceID().ToString(); }
        }

        /// <summary>Whether two items may share a stack.</summary>
        private static string StackKey(ItemDrop.ItemData it)
        {
            return InfoOf(it).Stack;
        }

        /// <summary>The whole of a kind of item, whatever its condition.</summary>
        private static string TypeKey(ItemDrop.ItemData it)
        {
            return InfoOf(it).Type;
        }

        private static Category CatOf(ItemDrop.ItemData it)
        {
            return InfoOf(it).Cat;
        }

        private static bool Excluded(ItemDrop.ItemData it)
        {
            return InfoOf(it).Excluded;
        }

        /// <summary>Lays a chest's items out by category, type, quality and stack size, around the excluded ones.</summary>
        private static void Reorder(Inventory inv)
        {
            // Only grid positions change: excluded items keep their slots and everything else is
            // packed around them.
            var all = inv.GetAllItems();
            if (all.Count == 0) { return; }
            int w = inv.GetWidth();

            var reserved = new HashSet<int>();
            // Slots are numbered row-major with the inventory width, the same numbering used to
            // place items below.
            foreach (var it in all) { if (Excluded(it)) { reserved.Add(it.m_gridPos.y * w + it.m_gridPos.x); } }

            // Category order first, then type key, then higher quality and larger stacks first
            // within a type.
            var want = all.Where(i => !Excluded(i)).OrderBy(i => Categories.Order(CatOf(i))).ThenBy(i => TypeKey(i), StringComparer.Ordinal).ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_stack).ToList();
            int slot = 0;
            foreach (var it in want)
            {
                // With width 8 and an excluded item at (1,0), slot 1 is reserved, so the first
                // item goes to (0,0) and the second to (2,0).
                while (reserved.Contains(slot)) { slot++; }
                reserved.Add(slot);
                it.m_gridPos = new Vector2i(slot % w, slot / w);
                slot++;
            }
        }

        private static void Save(Chest c)
        {
            // Calls the game's Container.Save through reflection so the changed contents are
            // written out; errors are ignored.
            try { s_save?.Invoke(c.Container, null); }
            catch (Exception) { }
        }

        private static void Say(string line)
        {
            // With no local player the message is dropped.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, line);
        }
    }
}
