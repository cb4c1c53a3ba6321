/*
 * Decides whether a rock-hit audio cue may play, using a cap on all cues and a smaller cap per
 * cube of space, both counted since the last Reset. Reset sets the caps and the cube size and
 * clears every count. Each TryAdmit then maps a position to a cube by flooring each coordinate
 * divided by the cube size. It either records the cue as admitted or counts it as suppressed.
 */
using System;
using System.Collections.Generic;

namespace Torrinor.Integrations.SuperViking.Destruction
{
    /// <summary>
    /// Admission budget for the rock-hit audio cue. Between resets it admits
    /// at most a total number of cues and at most a number per spatial cell;
    /// positions that are not finite are always admitted.
    /// </summary>
    internal sealed class RockHitAudioBudget
    {
        private readonly Dictionary<Cell, int> _perCell = new Dictionary<Cell, int>();
        private int _maximumTotal;
        private int _maximumPerCell;
        private float _cellSize;

        internal int Admitted { get; private set; }
        internal int Suppressed { get; private set; }

        internal void Reset(int maximumTotal, int maximumPerCell, float cellSize)
        {
            _maximumTotal = Math.Max(1, maximumTotal);
            // The per-cell cap is clamped to between 1 and the total cap, so Reset(10, 50, 2)
            // gives 10 per cell, and Reset(0, 0, 0) gives 1, 1 and a 0.1 cell size.
            _maximumPerCell = Math.Max(1, Math.Min(maximumPerCell, _maximumTotal));
            _cellSize = Math.Max(0.1f, cellSize);
            Admitted = 0;
            Suppressed = 0;
            _perCell.Clear();
        }

        internal bool TryAdmit(float x, float y, float z)
        {
            // A position that is not finite gets no cell and skips both caps, but it still adds to
            // Admitted, so later finite cues see less of the total budget.
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z))
            {
                Admitted++;
                return true;
            }
            // Floor keeps negative coordinates out of cell 0: with cell size 2, x = -0.5 floors to
            // cell -1 and x = 0.5 to cell 0.
            Cell cell = new Cell
            {
                X = (int)Math.Floor(x / _cellSize),
                Y = (int)Math.Floor(y / _cellSize),
                Z = (int)Math.Floor(z / _cellSize)
            };
            int count;
            _perCell.TryGetValue(cell, out count);
            // A suppressed cue leaves the cell count and Admitted unchanged, so only admitted cues
            // use up budget.
            if (Admitted >= _maximumTotal || count >= _maximumPerCell)
            {
                Suppressed++;
                return false;
            }
            _perCell[cell] = count + 1;
            Admitted++;
            return true;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private struct Cell : IEquatable<Cell>
        {
            internal int X;
            internal int Y;
            internal int Z;

            public bool Equals(Cell other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object value)
            {
                return value is Cell && Equals((Cell)value);
            }

            public override int GetHashCode()
            {
                return ((X * 397) ^ Y) * 397 ^ Z;
            }
        }
    }
}
