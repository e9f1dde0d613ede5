using System;
using System.IO;
using System.Linq;
using System.Threading;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plug-in's state is static, one per game process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoonRotation.Tests
{
    /// <summary>One game process: the plug-in loaded once as BepInEx loads it, and a host running.</summary>
    internal static class Game
    {
        internal static readonly NetworkManager Host;

        static Game()
        {
            new GameObject("BepInEx").AddComponent<Plugin>();
            Host = new GameObject("Host").AddComponent<NetworkManager>();
            Host.Port = 0;
            Host.StartHost();
        }

        /// <summary>Day 0 of a new save: twelve levels, level 3 the Company, the host's key set.</summary>
        internal static StartOfRound NewSave(RotateMode mode = RotateMode.Day, int percent = 50)
        {
            NetworkManager.Singleton = Host;
            Plugin.RotateEvery.Value = mode;
            Plugin.PercentShown.Value = percent;
            new GameNetworkManager { currentSaveFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".es3") };
            new TimeOfDay();
            StartOfRound sor = new StartOfRound
            {
                levels = Enumerable.Range(0, 12).Select(i => new SelectableLevel
                {
                    levelID = i,
                    PlanetName = i + "-Moon" + i,
                    sceneName = i == 3 ? "CompanyBuilding" : "Level" + i,
                }).ToArray(),
            };
            Rotation.HostSeedLoaded = false;
            Runner.UpdateHostKey(sor);
            return sor;
        }

        internal static TerminalNode RouteNode(int id)
        {
            return new TerminalNode { displayText = "Route?", buyRerouteToMoon = -2, displayPlanetInfo = id };
        }

        internal static int Hidden()
        {
            return Enumerable.Range(0, 12).First(id => !Rotation.IsAvailable(id));
        }

        internal static int Seed()
        {
            return ES3.Load<int>("talvotor.MoonRotation.Seed", GameNetworkManager.Instance.currentSaveFileName);
        }

        /// <summary>Runs frames until the condition holds, for at most the given seconds.</summary>
        internal static bool Until(Func<bool> done, Action frame = null, double seconds = 2)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end)
            {
                (frame ?? GameObject.RunFrame)();
                Thread.Sleep(10);
            }
            return done();
        }
    }
}
