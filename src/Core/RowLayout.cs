using System;
using System.Collections.Generic;
using System.Linq;

namespace NewtSortingChests.Core
{
    /// <summary>Which way a row of chests is read, as seen standing in front of them.</summary>
    public enum RowDirection { LeftToRight, RightToLeft }

    /// <summary>Whether the top or the bottom shelf of a wall is read first.</summary>
    public enum RowOrder { TopFirst, BottomFirst }

    /// <summary>
    /// Reads chests wall by wall and row by row: a wall is the chests of one facing on one line,
    /// the nearest wall comes first, and each wall is read shelf by shelf.
    /// </summary>
    public static class RowLayout
    {
        /// <summary>Chests closer than this on a line or in height share a wall or a shelf.</summary>
        private const float Tolerance = 0.5f;

        /// <summary>One chest; the id is its index in the caller's list.</summary>
        public sealed class Spot
        {
            public readonly int Id;
            public readonly float X, Y, Z, Yaw, Dist;

            public Spot(int id, float x, float y, float z, float yaw, float dist)
            {
                Id = id;
                X = x;
                Y = y;
                Z = z;
                Yaw = yaw;
                Dist = dist;
            }
        }

        /// <summary>One shelf of one wall, its chests in reading order.</summary>
        public sealed class Row
        {
            public readonly List<int> Ids = new List<int>();
            public int Wall;
            public string Axis;
        }

        /// <summary>The side the chest's front faces: 0 is "N" (+z), 90 "E" (+x), 180 "S", 270 "W".</summary>
        public static string Facing(float yaw)
        {
            float folded = ((yaw % 360f) + 360f) % 360f;
            return "NESW".Substring((int)Math.Round(folded / 90f) % 4, 1);
        }

        public static List<Row> Rows(List<Spot> spots, float px, float pz, RowDirection dir, RowOrder ord)
        {
            var walls = new List<List<Spot>>();
            foreach (var face in spots.GroupBy(s => Facing(s.Yaw)))
            {
                List<Spot> wall = null;
                float last = 0f;
                foreach (var s in face.OrderBy(s => Line(s)).ThenBy(s => s.Id))
                {
                    if (wall == null || Line(s) - last > Tolerance)
                    {
                        wall = new List<Spot>();
                        walls.Add(wall);
                    }
                    wall.Add(s);
                    last = Line(s);
                }
            }
            // The nearest wall is read first, by the horizontal distance to its nearest chest.
            walls = walls.OrderBy(w => w.Min(s => (s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz)))
                .ThenBy(w => w.Min(s => s.Id)).ToList();

            var rows = new List<Row>();
            for (int wi = 0; wi < walls.Count; wi++)
            {
                var shelves = new List<List<Spot>>();
                float top = 0f;
                foreach (var s in walls[wi].OrderBy(s => s.Y).ThenBy(s => s.Id))
                {
                    if (shelves.Count == 0 || s.Y - top > Tolerance) { shelves.Add(new List<Spot>()); }
                    shelves[shelves.Count - 1].Add(s);
                    top = s.Y;
                }
                if (ord == RowOrder.TopFirst) { shelves.Reverse(); }
                int sign = dir == RowDirection.LeftToRight ? 1 : -1;
                foreach (var shelf in shelves)
                {
                    var row = new Row { Wall = wi, Axis = "NS".Contains(Facing(shelf[0].Yaw)) ? "x" : "z" };
                    row.Ids.AddRange(shelf.OrderBy(s => sign * Across(s)).ThenBy(s => s.Id).Select(s => s.Id));
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>Where the chest stands across its facing: z for N and S, x for E and W.</summary>
        private static float Line(Spot s)
        {
            return "NS".Contains(Facing(s.Yaw)) ? s.Z : s.X;
        }

        /// <summary>Where the chest stands along its wall, growing to the right of a viewer facing its front.</summary>
        private static float Across(Spot s)
        {
            switch (Facing(s.Yaw))
            {
                case "N": return -s.X;
                case "S": return s.X;
                case "E": return s.Z;
                default: return -s.Z;
            }
        }
    }
}
