/*
 * Bridges to WeatherRegistry entirely through reflection, so the mod runs when that library is
 * absent. Resolve looks up its members once through QuietTypes. Run, called before the game sets
 * planet weathers, gathers the in-range, non-company moons with their current weather. It asks
 * ClearFloor for a plan seeded from the host seed, a salt and the day, then calls ChangeWeather to
 * None for each chosen moon. Only moons whose weather reads back as clear count. If any cleared,
 * today's save entry is rewritten. Three failed runs in a row switch it off until restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MoonRotation
{
    // Clears the weather on moons in range until at least MinClearMoons of them are clear,
    // through WeatherRegistry's own ChangeWeather. Runs on the host only.
    internal static class WeatherFloor
    {
        internal const string WeatherRegistryId = "mrov.WeatherRegistry";
        internal const string WeatherTweaksId = "WeatherTweaks";
        /// <summary>
        /// XORed into the host seed so the choice of which moons to clear differs from the rotation
        /// key of the same day.
        /// </summary>
        private const int Salt = 0x434C5352; // "CLSR"

        /// <summary>
        /// Set before the lookup starts, so a failed or missing WeatherRegistry is looked up only
        /// once and _ok stays false.
        /// </summary>
        private static bool _resolved;
        private static bool _ok;
        /// <summary>
        /// Consecutive failed runs. Any run that completes resets it.
        /// </summary>
        private static int _errors;
        /// <summary>
        /// Limits the save-failure warning to one log line per session.
        /// </summary>
        private static bool _saveWarned;
        private static MethodInfo _changeWeather;
        private static PropertyInfo _setupFinished;
        private static PropertyInfo _selectWeathers;
        private static FieldInfo _currentWeathers;
        private static MethodInfo _cwContains;
        private static MethodInfo _cwGetType;
        private static PropertyInfo _cwNames;
        private static MethodInfo _getWeather;
        private static PropertyInfo _noneWeather;
        private static PropertyInfo _weathers;
        private static PropertyInfo _wName;
        private static PropertyInfo _wDefaultWeight;
        private static PropertyInfo _wLevelWeights;
        private static PropertyInfo _wWeatherWeights;
        private static FieldInfo _saveKey;
        private static MethodInfo _jsonSerialize;

        private static bool Resolve()
        {
            if (_resolved)
            {
                return _ok;
            }
            _resolved = true;
            Type wc = QuietTypes.Find("WeatherRegistry.WeatherController");
            if (wc == null)
            {
                Plugin.Log.LogInfo("WeatherRegistry not found; MinClearMoons does nothing.");
                return false;
            }
            try
            {
                Type wm = QuietTypes.Find("WeatherRegistry.WeatherManager");
                Type settings = QuietTypes.Find("WeatherRegistry.Settings");
                Type cw = QuietTypes.Find("WeatherRegistry.Modules.CurrentWeathers");
                Type weather = QuietTypes.Find("WeatherRegistry.Weather");
                Type defaults = QuietTypes.Find("WeatherRegistry.Defaults");
                // The overload is picked by exact parameter types, so a signature without
                // (SelectableLevel, LevelWeatherType) resolves to null and is reported as missing
                // below.
                _changeWeather = AccessTools.Method(wc, "ChangeWeather", new Type[] { typeof(SelectableLevel), typeof(LevelWeatherType) });
                _setupFinished = AccessTools.Property(wm, "IsSetupFinished");
                _selectWeathers = AccessTools.Property(settings, "SelectWeathers");
                _currentWeathers = AccessTools.Field(wm, "CurrentWeathers");
                _cwContains = AccessTools.Method(cw, "Contains", new Type[] { typeof(SelectableLevel) });
                _cwGetType = AccessTools.Method(cw, "GetWeatherType", new Type[] { typeof(SelectableLevel) });
                _cwNames = AccessTools.Property(cw, "GetWeatherNames");
                _getWeather = AccessTools.Method(wm, "GetWeather", new Type[] { typeof(LevelWeatherType) });
                _noneWeather = AccessTools.Property(wm, "NoneWeather");
                _weathers = AccessTools.Property(wm, "Weathers");
                _wName = AccessTools.Property(weather, "Name");
                _wDefaultWeight = AccessTools.Property(weather, "DefaultWeight");
                _wLevelWeights = AccessTools.Property(weather, "LevelWeights");
                _wWeatherWeights = AccessTools.Property(weather, "WeatherWeights");
                // Optional: without these, today's weathers aren't written back to the save.
                _saveKey = defaults == null ? null : AccessTools.Field(defaults, "WeatherSaveKey");
                Type json = QuietTypes.Find("Newtonsoft.Json.JsonConvert");
                _jsonSerialize = json == null ? null : AccessTools.Method(json, "SerializeObject", new Type[] { typeof(object) });
                List<string> missing = new List<string>();
                // Only these members are required. The rest have fallbacks in WeatherName,
                // CanBeNone and SaveDay.
                if (_changeWeather == null)
                {
                    missing.Add("WeatherController.ChangeWeather(level, type)");
                }
                if (_setupFinished == null)
                {
                    missing.Add("WeatherManager.IsSetupFinished");
                }
                if (_selectWeathers == null)
                {
                    missing.Add("Settings.SelectWeathers");
                }
                if (_currentWeathers == null || _cwContains == null || _cwGetType == null)
                {
                    missing.Add("WeatherManager.CurrentWeathers");
                }
                if (missing.Count > 0)
                {
                    Plugin.Log.LogWarning("WeatherRegistry is missing " + string.Join(", ", missing.ToArray()) + "; MinClearMoons is off.");
                    return false;
                }
                // The save writer is optional. When it is missing the floor still works, but a
                // reload shows the saved weathers until the floor runs again.
                if (_cwNames == null || _saveKey == null || _jsonSerialize == null)
                {
                    Plugin.Log.LogWarning("Can't write WeatherRegistry's save entry; cleared moons are re-cleared on reload instead.");
                }
                _ok = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("WeatherRegistry lookup failed, MinClearMoons is off: " + e.Message);
            }
            return _ok;
        }

        // Runs from SetPlanetsWeather's prefix.
        internal static void Run(StartOfRound sor)
        {
            if (_errors >= 3 || sor == null || Plugin.MinClearMoons.Value <= 0)
            {
                return;
            }
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer)
            {
                return;
            }
            try
            {
                if (!Resolve())
                {
                    return;
                }
                // Both are static properties, read with a null target. The floor waits until
                // WeatherRegistry has finished setup and is configured to pick weathers itself.
                if (!(bool)_setupFinished.GetValue(null, null) || !(bool)_selectWeathers.GetValue(null, null))
                {
                    return;
                }
                // Make sure today's pick is computed before reading which moons are in range.
                Runner.UpdateHostKey(sor);
                // The hook can run before Runner's next tick, so the key is refreshed first or the
                // in-range set could belong to the previous day or quota.
                Rotation.EnsureComputed();
                HashSet<int> eligible = Rotation.InRangeIds();
                if (eligible.Count == 0 || sor.levels == null)
                {
                    return;
                }
                int day = sor.gameStats != null ? sor.gameStats.daysSpent : 0;
                object cw = _currentWeathers.GetValue(null);
                List<FloorMoon> moons = new List<FloorMoon>();
                Dictionary<int, SelectableLevel> levels = new Dictionary<int, SelectableLevel>();
                foreach (SelectableLevel level in sor.levels)
                {
                    // Skips moons out of range and company moons. Duplicate level ids keep the
                    // first level seen, so each id is planned once.
                    if (level == null || !eligible.Contains(level.levelID) || Rotation.IsCompany(level) || levels.ContainsKey(level.levelID))
                    {
                        continue;
                    }
                    // Read once per moon. The plan works from this snapshot, and the results are
                    // checked afterwards with fresh reads.
                    int type = WeatherOf(cw, level);
                    levels[level.levelID] = level;
                    moons.Add(new FloorMoon
                    {
                        Id = level.levelID,
                        Name = ClearFloor.Numberless(level.PlanetName),
                        Weather = WeatherName(type),
                        Clear = ClearFloor.IsClear(type),
                        CanBeClear = CanBeNone(level),
                        Forced = level.overrideWeather && level.overrideWeatherType != LevelWeatherType.None,
                        Locked = level == sor.currentLevel || level.levelID == sor.currentLevelID,
                    });
                }
                int min = Plugin.MinClearMoons.Value;
                // The day number enters the key, so the moons picked to clear change from day to
                // day while staying the same for a given day and seed.
                FloorPlan plan = ClearFloor.Plan(moons, min, Rotation.MakeKey(Rotation.HostSeed ^ Salt, RotateMode.Day, day));
                if (!plan.Acts)
                {
                    // Nothing to clear still counts as a good run, so the failure count resets.
                    _errors = 0;
                    return;
                }
                List<FloorMoon> done = new List<FloorMoon>();
                foreach (FloorMoon moon in plan.ToClear)
                {
                    SelectableLevel level = levels[moon.Id];
                    // Weathers are read again afterwards because the call may leave a moon
                    // unchanged, and only confirmed moons count as cleared.
                    _changeWeather.Invoke(null, new object[] { level, LevelWeatherType.None });
                    if (ClearFloor.IsClear(WeatherOf(_currentWeathers.GetValue(null), level)))
                    {
                        done.Add(moon);
                    }
                    else
                    {
                        Plugin.Log.LogWarning("WeatherRegistry didn't change " + moon.Name + " to None (still " + WeatherName(WeatherOf(_currentWeathers.GetValue(null), level)) + ").");
                    }
                }
                // Only the confirmed moons stay in the plan, so the logged summary matches what
                // actually changed.
                plan.ToClear = done;
                Plugin.Log.LogInfo(ClearFloor.Describe(plan, min));
                if (done.Count > 0)
                {
                    SaveDay(day);
                }
                _errors = 0;
            }
            catch (Exception e)
            {
                _errors++;
                // Invoke wraps exceptions thrown by WeatherRegistry in a
                // TargetInvocationException. Unwrapping it logs the real cause.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Plugin.Log.LogWarning("Clear-weather floor error " + _errors + "/3" + (_errors >= 3 ? " (now off until restart)" : "") + ": " + inner.Message);
            }
        }

        private static int WeatherOf(object cw, SelectableLevel level)
        {
            // CurrentWeathers takes priority for a level it tracks. Otherwise the game's own
            // currentWeather field is used. Either way the value comes back as the int form of
            // LevelWeatherType.
            return cw != null && (bool)_cwContains.Invoke(cw, new object[] { level })
                ? (int)(LevelWeatherType)_cwGetType.Invoke(cw, new object[] { level })
                : (int)level.currentWeather;
        }

        private static string WeatherName(int type)
        {
            try
            {
                if (type == (int)LevelWeatherType.None)
                {
                    return "None";
                }
                object weather = _getWeather != null ? _getWeather.Invoke(null, new object[] { (LevelWeatherType)type }) : null;
                string name = weather != null && _wName != null ? _wName.GetValue(weather, null) as string : null;
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            catch
            {
            }
            // Last resort, used when no registry name is found or a lookup throws. A type without
            // an enum name prints as its number.
            return ((LevelWeatherType)type).ToString();
        }

        // Whether None can be picked for this moon: the moon's level weight for None, else
        // None's default weight, else any weather's weight toward None.
        private static bool CanBeNone(SelectableLevel level)
        {
            // Any missing data or exception makes the answer true, so uncertainty keeps a moon as
            // a clearing candidate instead of excluding it.
            try
            {
                object none = _noneWeather != null ? _noneWeather.GetValue(null, null) : null;
                if (none == null)
                {
                    return true;
                }
                IDictionary levelWeights = _wLevelWeights != null ? _wLevelWeights.GetValue(none, null) as IDictionary : null;
                // A per-level weight for None decides outright. For example, a weight of 0 gives
                // false even if other weathers lean toward None.
                if (levelWeights != null && levelWeights.Contains(level))
                {
                    return (int)levelWeights[level] > 0;
                }
                if (_wDefaultWeight != null && (int)_wDefaultWeight.GetValue(none, null) > 0)
                {
                    return true;
                }
                IEnumerable weathers = _weathers != null ? _weathers.GetValue(null, null) as IEnumerable : null;
                if (weathers == null || _wWeatherWeights == null)
                {
                    return true;
                }
                foreach (object weather in weathers)
                {
                    IDictionary weatherWeights = weather == null ? null : _wWeatherWeights.GetValue(weather, null) as IDictionary;
                    if (weatherWeights != null && weatherWeights.Contains(LevelWeatherType.None) && (int)weatherWeights[LevelWeatherType.None] > 0)
                    {
                        return true;
                    }
                }
                // Reached only when no level weight, default weight or any weather's weight toward
                // None is positive.
                return false;
            }
            catch
            {
                return true;
            }
        }

        // Rewrites today's saved weathers so a reload keeps the cleared moons.
        private static void SaveDay(int day)
        {
            try
            {
                if (_cwNames == null || _saveKey == null || _jsonSerialize == null)
                {
                    return;
                }
                string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                string key = _saveKey.GetValue(null) as string;
                if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(key))
                {
                    return;
                }
                // The entry key is WeatherSaveKey, a dash and the day, so day 3 gives that key
                // followed by "-3".
                string save = key + "-" + day;
                // Only replaces an entry that already exists and never creates one for a day the
                // registry hasn't saved.
                if (!ES3.KeyExists(save, file))
                {
                    return;
                }
                // Writes the names of all current weathers, not just the cleared moons, as one
                // JSON string replacing the day's entry.
                object names = _cwNames.GetValue(_currentWeathers.GetValue(null), null);
                string json = names == null ? null : _jsonSerialize.Invoke(null, new object[] { names }) as string;
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }
                ES3.Save(save, json, file);
            }
            catch (Exception e)
            {
                if (_saveWarned)
                {
                    return;
                }
                _saveWarned = true;
                Plugin.Log.LogWarning("Couldn't update WeatherRegistry's saved weathers (cleared moons are re-cleared on reload instead): " + e.Message);
            }
        }
    }
}
