using System;
using System.Collections.Generic;
using System.Linq;

namespace NewtSortingChests.Core
{
    /// <summary>
    /// Plans which chests each item type goes to: the types are laid out in category order, chest
    /// after chest, in the row order of the chests.
    /// </summary>
    public static class SortPlan
    {
        /// <summary>One stack of a type.</summary>
        public sealed class Piece
        {
            public readonly string Stack;
            public readonly int Count;
            public readonly int MaxStack;

            public Piece(string stack, int count, int maxStack)
            {
                Stack = stack;
                Count = count;
                MaxStack = maxStack;
            }
        }

        /// <summary>One item type and the slots it fills once merged.</summary>
        public sealed class TypeGroup
        {
            public readonly Category Cat;
            public readonly string Key;
            public readonly int Slots;

            public TypeGroup(Category cat, string key, int slots)
            {
                Cat = cat;
                Key = key;
                Slots = slots;
            }
        }

        /// <summary>Where a new chest is started: at every category, at every family, or never.</summary>
        public enum Boundary { None, Family, Continuous }

        /// <summary>The chests and slots given to each type.</summary>
        public sealed class Packing
        {
            public Boundary Used;
            public readonly List<string> Overflow = new List<string>();
            public readonly Dictionary<string, List<int>> Chests = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            private readonly Dictionary<string, int> m_quota = new Dictionary<string, int>(StringComparer.Ordinal);
            internal bool Complete = true;

            /// <summary>That type's slots in that chest, 0 when none.</summary>
            public int Quota(string key, int chest)
            {
                int q;
                m_quota.TryGetValue(key + "\n" + chest, out q);
                return q;
            }

            internal void Give(string key, int chest, int slots)
            {
                Chests[key].Add(chest);
                m_quota[key + "\n" + chest] = slots;
            }
        }

        /// <summary>
        /// The slots the pieces fill once merged: two stack keys never share a slot, so stacks of
        /// 30, 25 and 10 with a max of 50 need 2.
        /// </summary>
        public static int SlotsNeeded(List<Piece> pieces)
        {
            return pieces.GroupBy(p => p.Stack, StringComparer.Ordinal)
                .Sum(g => (g.Sum(p => p.Count) + g.First().MaxStack - 1) / g.First().MaxStack);
        }

        /// <summary>
        /// The first layout that places every slot of every group, trying a fresh chest per
        /// category, then per family; else the continuous shelf.
        /// </summary>
        public static Packing PackBest(List<int> capacity, List<TypeGroup> groups)
        {
            foreach (Boundary b in new[] { Boundary.None, Boundary.Family })
            {
                Packing p = Pack(capacity, groups, b);
                if (p.Complete) { return p; }
            }
            return Pack(capacity, groups, Boundary.Continuous);
        }

        private static Packing Pack(List<int> capacity, List<TypeGroup> groups, Boundary boundary)
        {
            var p = new Packing { Used = boundary };
            int chest = Next(capacity, -1), used = 0;
            TypeGroup prev = null;
            foreach (var g in groups)
            {
                bool fresh = prev != null && (boundary == Boundary.None ? prev.Cat != g.Cat
                    : boundary == Boundary.Family && Categories.Family(prev.Cat) != Categories.Family(g.Cat));
                // A new category or family moves on only when the current chest already holds something.
                if (fresh && used > 0) { chest = Next(capacity, chest); used = 0; }
                prev = g;
                p.Chests[g.Key] = new List<int>();
                int left = g.Slots;
                while (left > 0 && chest < capacity.Count)
                {
                    int take = Math.Min(left, capacity[chest] - used);
                    p.Give(g.Key, chest, take);
                    used += take;
                    left -= take;
                    if (used == capacity[chest]) { chest = Next(capacity, chest); used = 0; }
                }
                if (left > 0)
                {
                    p.Complete = false;
                    if (left == g.Slots) { p.Overflow.Add(g.Key); }
                }
            }
            return p;
        }

        /// <summary>The next chest after <paramref name="chest"/> with room, or past the end.</summary>
        private static int Next(List<int> capacity, int chest)
        {
            do { chest++; } while (chest < capacity.Count && capacity[chest] <= 0);
            return chest;
        }
    }
}
