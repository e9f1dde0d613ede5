using System;
using System.Collections.Generic;
using System.Linq;
using Dawn;

namespace MoonRotation
{
    /// <summary>
    /// The seeded pick of moons in range. A host and a client with the same key and levels pick the
    /// same moons, so only the key crosses the network.
    /// </summary>
    internal static class Rotation
    {
        internal static int Key = -1;
        internal static int Percent;
        internal static RotateMode Mode;
        internal static int HostSeed;
        internal static bool HostSeedLoaded;

        private static int _lastKey = -1;
        private static int _lastPercent;
        private static SelectableLevel[] _lastLevels;
        private static readonly HashSet<int> _eligible = new HashSet<int>();
        private static readonly HashSet<int> _picked = new HashSet<int>();

        internal static bool Active
        {
            get { return Key >= 0; }
        }

        internal static int PickedCount
        {
            get { return _picked.Count; }
        }

        internal static int EligibleCount
        {
            get { return _eligible.Count; }
        }

        /// <summary>
        /// Each input goes through a full avalanche, so neighbouring days give unrelated keys. The
        /// sign bit is dropped, so no key looks like the -1 of "none".
        /// </summary>
        internal static int MakeKey(int seed, RotateMode mode, int unit)
        {
            unchecked
            {
                uint h = Mix((uint)seed);
                h = Mix(h ^ ((uint)mode * 0x9E3779B9u));
                h = Mix(h ^ ((uint)unit * 0x85EBCA6Bu));
                return (int)(h & 0x7FFFFFFF);
            }
        }

        private static uint Mix(uint h)
        {
            unchecked
            {
                h ^= h >> 16;
                h *= 0x7FEB352Du;
                h ^= h >> 15;
                h *= 0x846CA68Bu;
                h ^= h >> 16;
                return h;
            }
        }

        /// <summary>Fisher–Yates with a seeded System.Random, so every machine shuffles alike.</summary>
        internal static void Shuffle<T>(List<T> items, int key)
        {
            Random random = new Random(key);
            for (int i = items.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T swap = items[i];
                items[i] = items[j];
                items[j] = swap;
            }
        }

        internal static void EnsureComputed()
        {
            SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (!Active || levels == null || (Key == _lastKey && Percent == _lastPercent && levels == _lastLevels))
            {
                return;
            }
            _lastKey = Key;
            _lastPercent = Percent;
            _lastLevels = levels;
            _eligible.Clear();
            _picked.Clear();
            List<int> ids = new List<int>();
            foreach (SelectableLevel level in levels)
            {
                if (level != null && !IsCompany(level) && _eligible.Add(level.levelID))
                {
                    ids.Add(level.levelID);
                }
            }
            Shuffle(ids, Key);
            // Rounded up, and at least one moon is always in range.
            int count = Math.Max(1, (ids.Count * Percent + 99) / 100);
            _picked.UnionWith(ids.Take(count));
        }

        /// <summary>The Company and ids that aren't moons of this list are never hidden.</summary>
        internal static bool IsAvailable(int levelId)
        {
            EnsureComputed();
            return !Active || !_eligible.Contains(levelId) || _picked.Contains(levelId);
        }

        internal static IEnumerable<DawnMoonInfo> Filter(IEnumerable<DawnMoonInfo> moons)
        {
            if (!Active)
            {
                return moons;
            }
            return moons.Where(moon => IsAvailable(moon.Level.levelID)).ToList();
        }

        internal static HashSet<int> InRangeIds()
        {
            return new HashSet<int>(_picked);
        }

        internal static string PeriodWord(bool capital)
        {
            string word = Mode == RotateMode.Quota ? "this quota" : Mode == RotateMode.Game ? "this game" : "today";
            return capital ? char.ToUpperInvariant(word[0]) + word.Substring(1) : word;
        }

        internal static bool IsCompany(SelectableLevel level)
        {
            return level.sceneName == "CompanyBuilding";
        }
    }
}
