/*
 * Sets up the plug-in when Unity calls Awake: it binds the four config entries, keeps the logger
 * in Log for other classes, and patches game, DawnLib and RouteRandom methods so that they call
 * the static methods of Hooks. The static entries stay null until Awake has run, and the hooks and
 * tests read them from there. It also leaves a hidden Runner object that outlives scene loads.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using UnityEngine;

namespace MoonRotation
{
    [BepInPlugin(Guid, "MoonRotation", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib")]
    [BepInDependency(WeatherFloor.WeatherRegistryId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WeatherFloor.WeatherTweaksId, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "talvotor.MoonRotation";

        internal static ManualLogSource Log;
        internal static ConfigEntry<RotateMode> RotateEvery;
        internal static ConfigEntry<int> PercentShown;
        internal static ConfigEntry<bool> ShowRangeLine;
        internal static ConfigEntry<int> MinClearMoons;

        private void Awake()
        {
            Log = Logger;
            RotateEvery = Config.Bind("General", "RotateEvery", RotateMode.Day, "When the moons in range change: Day, Quota or Game.");
            PercentShown = Config.Bind("General", "PercentShown", 50, "Per cent of the moons in range, 1 to 100; the Company is always shown.");
            ShowRangeLine = Config.Bind("General", "ShowRangeLine", true, "Show how many moons are in range under the moons catalogue.");
            MinClearMoons = Config.Bind("General", "MinClearMoons", 1, "Moons in range kept clear of weather each day (needs WeatherRegistry); 0 turns it off.");

            Harmony harmony = new Harmony(Guid);
            // Hook looks up each hook by name through reflection, so every string must match a
            // static method on Hooks.
            harmony.Patch(AccessTools.Method(typeof(VisibleFilterStep), "Filter"), postfix: Hook("AfterVisibleFilter"));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "LoadNewNode"), prefix: Hook("BeforeLoadNewNode"));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "TextPostProcess"), postfix: Hook("AfterTextPostProcess"));
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), postfix: Hook("AfterStartOfRoundStart"));
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "ResetShip"), postfix: Hook("AfterFired"));
            // After the weather plug-ins' own patches, so the floor sees the weathers they chose.
            HarmonyMethod weather = Hook("BeforeSetPlanetsWeather");
            // Harmony orders this prefix only against patches made under these IDs; when neither
            // soft dependency is loaded, the list has no effect.
            weather.after = new string[] { WeatherFloor.WeatherRegistryId, WeatherFloor.WeatherTweaksId };
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "SetPlanetsWeather"), prefix: weather);
            // Both type names are tried and each one found is patched, so neither RouteRandom
            // variant is required.
            foreach (string name in new string[] { "RouteRandom.Helpers.TerminalHelper", "RouteRandomRedexed.Helpers.TerminalHelper" })
            {
                Type helper = QuietTypes.Find(name);
                // Only the overload taking a CompatibleNoun is patched; a missing type or method
                // is skipped.
                MethodInfo check = helper != null ? AccessTools.Method(helper, "ResultIsRealMoon", new Type[] { typeof(CompatibleNoun) }) : null;
                if (check != null)
                {
                    harmony.Patch(check, postfix: Hook("AfterRouteRandomCheck"));
                }
            }

            GameObject runner = new GameObject("MoonRotation");
            // DontDestroyOnLoad keeps the runner across scene changes, and HideAndDontSave keeps
            // it out of the hierarchy and out of saved scenes.
            DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>();
            Log.LogInfo("MoonRotation loaded: rotates every " + RotateEvery.Value + ", " + PercentShown.Value + "% shown, range line " +
                (ShowRangeLine.Value ? "on" : "off") + ", at least " + MinClearMoons.Value + " clear moons.");
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.Method(typeof(Hooks), name));
        }
    }
}
