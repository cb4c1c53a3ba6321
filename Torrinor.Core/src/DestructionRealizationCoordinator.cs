/*
 * Accumulates counters for at most one destruction operation at a time, with every access under a
 * single lock. Begin opens an operation and returns its id, the Record methods add visual, audio,
 * yield and footprint facts to it, and End with the same id closes it and returns a Summary
 * snapshot. While the coordinator is disabled or no operation is open, every Record call does
 * nothing and End returns an all-zero Summary. Initialize and Shutdown both discard any open
 * operation.
 */
using System;
using System.Collections.Generic;

namespace Torrinor.Core {
    /// <summary>
    /// Operation-scoped destruction realization accounting and foundation.
    ///
    /// The v1 implementation records bounded operation context and accepts group
    /// realization facts supplied by other Torrinor owners.
    /// </summary>
    public static class DestructionRealizationCoordinator {
        static readonly object Gate = new object();
        /// <summary>
        /// Counters for one operation; Begin creates an instance and End, Initialize or Shutdown
        /// drops it.
        /// </summary>
        sealed class State {
            internal int OperationId;
            internal int VisualEligible, VisualRealized;
            internal int AudioEligible, AudioRealized;
            internal int YieldEligible, YieldRealized;
            internal int FootprintEvents;
            internal float MaximumDistance;
            internal readonly HashSet<long> VisualCells = new HashSet<long>();
            internal readonly HashSet<long> AudioCells = new HashSet<long>();
        }

        static bool _enabled;
        static int _nextOperation;
        static State _current;
        static int _maximumCells = 256;
        static int _maximumEvents = 4096;

        public static bool Enabled { get { lock (Gate) return _enabled; } }

        internal static void Initialize(bool enabled, int maximumCells, int maximumEvents) {
            lock (Gate) {
                _enabled = enabled;
                _maximumCells = Math.Max(1, Math.Min(4096, maximumCells));
                _maximumEvents = Math.Max(1, Math.Min(100000, maximumEvents));
                _current = null;
            }
        }

        /// <summary>
        /// Returns 0 when disabled or when an operation is already open, so operations never nest,
        /// and End treats 0 as no operation. Ids start at 1 and keep growing, because Initialize
        /// does not reset the counter.
        /// </summary>
        public static int Begin(string owner) {
            lock (Gate) {
                if (!_enabled || _current != null) return 0;
                _current = new State();
                _current.OperationId = ++_nextOperation;
                return _current.OperationId;
            }
        }

        public static void RecordVisual(float x, float y, float z, bool realized) {
            lock (Gate) {
                // Visual and audio events share one budget. With the default 4096, once their
                // combined count reaches 4096, further calls of either kind are ignored.
                if (!_enabled || _current == null || _current.VisualEligible + _current.AudioEligible >= _maximumEvents) return;
                _current.VisualEligible++;
                if (realized) _current.VisualRealized++;
                AddCell(_current.VisualCells, x, y, z);
                UpdateDistance(_current, x, y, z);
            }
        }

        public static void RecordAudio(float x, float y, float z, bool realized) {
            lock (Gate) {
                if (!_enabled || _current == null || _current.VisualEligible + _current.AudioEligible >= _maximumEvents) return;
                _current.AudioEligible++;
                if (realized) _current.AudioRealized++;
                AddCell(_current.AudioCells, x, y, z);
                UpdateDistance(_current, x, y, z);
            }
        }

        public static void RecordYield(int eligible, int realized) {
            lock (Gate) {
                if (!_enabled || _current == null) return;
                // Yield totals are not counted as events. Negative inputs count as zero and each
                // total stops at the event bound: adding 3000 twice with the default bound gives
                // 4096, not 6000.
                _current.YieldEligible = Math.Min(_maximumEvents, _current.YieldEligible + Math.Max(0, eligible));
                _current.YieldRealized = Math.Min(_maximumEvents, _current.YieldRealized + Math.Max(0, realized));
            }
        }

        public static void RecordFootprint(float x, float y, float z) {
            lock (Gate) {
                if (!_enabled || _current == null || _current.FootprintEvents >= _maximumEvents) return;
                _current.FootprintEvents++;
                UpdateDistance(_current, x, y, z);
            }
        }

        public static Summary End(int operationId) {
            lock (Gate) {
                // A mismatched id leaves the current operation open; only End with the matching id
                // clears it.
                if (!_enabled || operationId == 0 || _current == null || _current.OperationId != operationId) return default(Summary);
                State s = _current;
                _current = null;
                return new Summary {
                    VisualEligible=s.VisualEligible, VisualRealized=s.VisualRealized, VisualGroups=s.VisualCells.Count,
                    AudioEligible=s.AudioEligible, AudioRealized=s.AudioRealized, AudioGroups=s.AudioCells.Count,
                    YieldEligible=s.YieldEligible, YieldRealized=s.YieldRealized,
                    FootprintEvents=s.FootprintEvents, MaximumDistance=s.MaximumDistance
                };
            }
        }

        public struct Summary {
            public int VisualEligible, VisualRealized, VisualGroups;
            public int AudioEligible, AudioRealized, AudioGroups;
            public int YieldEligible, YieldRealized;
            public int FootprintEvents;
            public float MaximumDistance;
        }

        internal static void Shutdown() {
            lock (Gate) _current = null;
        }

        /// <summary>
        /// Groups positions into 3-unit cubes: x=4.5 floors to cell 1 and x=-0.5 to cell -1. The
        /// three cell indices are multiplied by constants and XORed into one long key, so distinct
        /// cells whose keys coincide count as one group. Once the set reaches the cell bound, no
        /// new cells are added.
        /// </summary>
        static void AddCell(HashSet<long> cells, float x, float y, float z) {
            if (cells.Count >= _maximumCells) return;
            int cx = (int)Math.Floor(x / 3f), cy = (int)Math.Floor(y / 3f), cz = (int)Math.Floor(z / 3f);
            long key = ((long)cx * 73856093L) ^ ((long)cy * 19349663L) ^ ((long)cz * 83492791L);
            cells.Add(key);
        }

        /// <summary>
        /// Compares squared lengths so the square root is taken only when the maximum grows. For
        /// example, point (3,4,0) gives 25, which beats a stored 4 (squared 16), and
        /// MaximumDistance becomes 5.
        /// </summary>
        static void UpdateDistance(State state, float x, float y, float z) {
            float distance = x * x + y * y + z * z;
            float maximum = state.MaximumDistance * state.MaximumDistance;
            if (distance > maximum) state.MaximumDistance = (float)Math.Sqrt(distance);
        }
    }
}
