/*
 * Keeps the moon rotation key current and applies it through game hooks. Runner polls twice a
 * second on unscaled time. Clients without a key ask the host for one every five seconds. The host
 * derives the key from a per-save seed plus the day or quota count and broadcasts it only when
 * key, percent or mode change. The seed lives in the save file, and 0 means none is stored. Hooks
 * filters the visible moons, swaps blocked route nodes, adds a range line to the moons catalogue,
 * reseeds when the crew is fired, and triggers the clear-weather floor.
 */
using System;
using System.Collections.Generic;
using Dawn;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MoonRotation
{
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// Next time Update may tick. Unscaled time keeps the half-second pace when the game's time
        /// scale changes or is zero.
        /// </summary>
        private float _next;
        private float _nextRequest;
        /// <summary>
        /// Failed ticks. Nothing resets it, so after ten failures this Runner stops ticking for
        /// good.
        /// </summary>
        private int _errors;

        private void Update()
        {
            if (_errors >= 10 || Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 0.5f;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                _errors++;
                Plugin.Log.LogWarning("Runner error " + _errors + "/10: " + e.Message);
            }
        }

        private void Tick()
        {
            StartOfRound sor = StartOfRound.Instance;
            NetworkManager net = NetworkManager.Singleton;
            // Outside a running session the key drops to -1 and the seed is marked unloaded, so
            // the next session reads the seed again from whatever save it uses.
            if (sor == null || net == null || !net.IsListening)
            {
                Rotation.Key = -1;
                Rotation.HostSeedLoaded = false;
                return;
            }
            Net.EnsureRegistered();
            // Clients never compute a key. They wait for the host's broadcast and re-request at
            // most every five seconds while Key is still negative.
            if (!net.IsServer)
            {
                if (Rotation.Key < 0 && Time.unscaledTime > _nextRequest)
                {
                    _nextRequest = Time.unscaledTime + 5f;
                    Net.Request();
                }
                return;
            }
            UpdateHostKey(sor);
        }

        /// <summary>
        /// Also called from WeatherFloor.Run, so the key can be brought up to date in the middle of
        /// a frame before the next tick.
        /// </summary>
        internal static void UpdateHostKey(StartOfRound sor)
        {
            if (!Rotation.HostSeedLoaded)
            {
                LoadSeed();
            }
            // In Game mode unit stays 0, so only the seed and mode feed the key. It then changes
            // only when AfterFired reseeds.
            int unit = 0;
            switch (Plugin.RotateEvery.Value)
            {
                case RotateMode.Day:
                    unit = sor.gameStats != null ? sor.gameStats.daysSpent : 0;
                    break;
                case RotateMode.Quota:
                    unit = TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0;
                    break;
            }
            int key = Rotation.MakeKey(Rotation.HostSeed, Plugin.RotateEvery.Value, unit);
            // The configured percent is clamped before use, so 0 becomes 1 and 150 becomes 100.
            int percent = Mathf.Clamp(Plugin.PercentShown.Value, 1, 100);
            // Broadcasting only on a change keeps the half-second polling from sending a message
            // every tick.
            if (key != Rotation.Key || percent != Rotation.Percent || Plugin.RotateEvery.Value != Rotation.Mode)
            {
                Rotation.Key = key;
                Rotation.Percent = percent;
                Rotation.Mode = Plugin.RotateEvery.Value;
                Plugin.Log.LogInfo("Moon rotation key " + key + " (" + Rotation.Mode + " " + unit + ", " + percent + "%)");
                Net.Broadcast();
                Rotation.EnsureComputed();
            }
        }

        internal static void LoadSeed()
        {
            // With no save name the seed can be neither read nor written. A fresh seed is made and
            // kept only in memory.
            string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            int seed = 0;
            try
            {
                if (!string.IsNullOrEmpty(file) && ES3.KeyExists("talvotor.MoonRotation.Seed", file))
                {
                    seed = ES3.Load<int>("talvotor.MoonRotation.Seed", file);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't read the rotation seed: " + e.Message);
            }
            // A stored 0, a missing key and a failed read all end here, because 0 is the "no seed"
            // value.
            if (seed == 0)
            {
                NewSeed(file, out seed);
            }
            Rotation.HostSeed = seed;
            Rotation.HostSeedLoaded = true;
        }

        internal static void NewSeed(string file, out int seed)
        {
            // Next(1, int.MaxValue) returns 1 to int.MaxValue - 1, so a new seed is never the 0
            // that LoadSeed treats as missing.
            seed = new System.Random(Guid.NewGuid().GetHashCode()).Next(1, int.MaxValue);
            try
            {
                if (!string.IsNullOrEmpty(file))
                {
                    ES3.Save("talvotor.MoonRotation.Seed", seed, file);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't save the rotation seed: " + e.Message);
            }
            Plugin.Log.LogInfo("New moon rotation seed for " + file);
        }
    }

    internal static class Hooks
    {
        /// <summary>
        /// Created once and reused. Only its text is refreshed on each use.
        /// </summary>
        private static TerminalNode _blocked;

        /// <summary>
        /// If Filter throws, the unfiltered list is kept, so the terminal still shows every moon.
        /// </summary>
        internal static void AfterVisibleFilter(ref IEnumerable<DawnMoonInfo> __result)
        {
            try
            {
                __result = Rotation.Filter(__result);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Filter: " + e.Message);
            }
        }

        internal static void BeforeLoadNewNode(ref TerminalNode node)
        {
            try
            {
                if (node == null || !Rotation.Active)
                {
                    return;
                }
                // A route node carries buyRerouteToMoon, and an info node carries
                // displayPlanetInfo. A node with neither is -1 on both and passes through
                // unchanged.
                int target = node.buyRerouteToMoon >= 0 ? node.buyRerouteToMoon : node.displayPlanetInfo;
                if (target < 0 || Rotation.IsAvailable(target))
                {
                    return;
                }
                // Replacing the ref argument makes the terminal load the blocked message instead
                // of the requested node.
                node = Blocked();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Route check: " + e.Message);
            }
        }

        private static TerminalNode Blocked()
        {
            if (_blocked == null)
            {
                _blocked = ScriptableObject.CreateInstance<TerminalNode>();
                _blocked.name = "MoonRotationOutOfRange";
                _blocked.clearPreviousText = true;
                // These -1 values are the same "none" marker the check above tests with < 0, so
                // the blocked node asks for no route, moon info, item or unlockable.
                _blocked.buyRerouteToMoon = -1;
                _blocked.displayPlanetInfo = -1;
                _blocked.buyItemIndex = -1;
                _blocked.shipUnlockableID = -1;
                _blocked.maxCharactersToType = 25;
                _blocked.terminalEvent = "";
            }
            // Set on every call because the period wording can change between uses.
            _blocked.displayText = "\n\nThat moon is out of autopilot range " + Rotation.PeriodWord(false) + ".\nType MOONS to see the moons in range.\n\n";
            return _blocked;
        }

        internal static void AfterTextPostProcess(ref string __result)
        {
            try
            {
                if (!Rotation.Active || !Plugin.ShowRangeLine.Value || string.IsNullOrEmpty(__result))
                {
                    return;
                }
                // Only the moons catalogue screen is changed.
                if (__result.IndexOf("exomoons catalogue", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }
                // Skips text that already has the line, so a second pass doesn't add it twice.
                if (__result.Contains("moons in autopilot range"))
                {
                    return;
                }
                Rotation.EnsureComputed();
                // The line goes right after the first line containing "____". For "A\n____\nB" it
                // lands before "B". Text without that marker or a newline after it is left alone.
                int start = __result.IndexOf("____");
                if (start < 0)
                {
                    return;
                }
                int lineEnd = __result.IndexOf('\n', start);
                if (lineEnd < 0)
                {
                    return;
                }
                string line = "\n" + Rotation.PickedCount + " of " + Rotation.EligibleCount +
                    " moons in autopilot range " + Rotation.PeriodWord(false) + ".\n";
                // __result is assigned only here, so any earlier exception leaves the text as it
                // was.
                __result = __result.Insert(lineEnd + 1, line);
            }
            catch
            {
            }
        }

        internal static void AfterStartOfRoundStart()
        {
            try
            {
                Net.EnsureRegistered();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Network setup: " + e.Message);
            }
        }

        /// <summary>
        /// Host only: being fired starts a fresh seed in the current save. HostSeedLoaded stays
        /// true, so LoadSeed won't overwrite it, and the next UpdateHostKey computes the key from
        /// it.
        /// </summary>
        internal static void AfterFired()
        {
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                if (net == null || !net.IsServer)
                {
                    return;
                }
                int seed;
                Runner.NewSeed(GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null, out seed);
                Rotation.HostSeed = seed;
                Rotation.HostSeedLoaded = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Reseed: " + e.Message);
            }
        }

        internal static void BeforeSetPlanetsWeather(StartOfRound __instance)
        {
            try
            {
                WeatherFloor.Run(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Clear-weather floor: " + e.Message);
            }
        }

        /// <summary>
        /// Only ever turns a true result into false, so it can't open a route the game had refused.
        /// </summary>
        internal static void AfterRouteRandomCheck(CompatibleNoun __0, ref bool __result)
        {
            try
            {
                if (!__result || !Rotation.Active || __0 == null || __0.result == null)
                {
                    return;
                }
                // The moon id comes from the noun's own planet info, or else from the first option
                // whose result reroutes to a moon.
                int id = __0.result.displayPlanetInfo;
                if (id < 0 && __0.result.terminalOptions != null)
                {
                    foreach (CompatibleNoun opt in __0.result.terminalOptions)
                    {
                        if (opt != null && opt.result != null && opt.result.buyRerouteToMoon >= 0)
                        {
                            id = opt.result.buyRerouteToMoon;
                            break;
                        }
                    }
                }
                if (id >= 0 && !Rotation.IsAvailable(id))
                {
                    __result = false;
                }
            }
            catch
            {
            }
        }
    }
}
