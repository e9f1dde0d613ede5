/*
 * Drives the rotation through the hooked game methods on a fresh save from Game. These tests cover
 * which moons random routing, the catalogue, route and info accept, and the range line in the
 * catalogue. They also check how the key follows the rotate mode, how the host seed is saved,
 * reloaded and reseeded on firing, that the key is cleared when the session ends, and that a
 * client gets the host's key over loopback.
 */
using System.Collections.Generic;
using System.Linq;
using Dawn;
using RouteRandom.Helpers;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MoonRotation.Tests
{
    public class JobTests
    {
        [Fact]
        public void RandomRouteNeverPicksAHiddenMoon()
        {
            Game.NewSave();
            int hidden = Game.Hidden();
            // A moon in range passes RouteRandom's check and a hidden one fails it.
            Assert.True(new CompatibleNoun { result = Game.RouteNode(Rotation.InRangeIds().First()) }.ResultIsRealMoon());
            Assert.False(new CompatibleNoun { result = Game.RouteNode(hidden) }.ResultIsRealMoon());
            // Without planet info, the moon is the one the confirm option routes to.
            TerminalNode node = Game.RouteNode(-1);
            // The only option routes to a hidden moon, so the node is rejected.
            node.terminalOptions = new CompatibleNoun[] { new CompatibleNoun { result = new TerminalNode { buyRerouteToMoon = hidden } } };
            Assert.False(new CompatibleNoun { result = node }.ResultIsRealMoon());
        }

        [Fact]
        public void CatalogueShowsTheMoonsInRangeAndTheCompany()
        {
            StartOfRound sor = Game.NewSave();
            // Company id 3 is listed alongside the moons in range.
            Assert.Equal(Rotation.InRangeIds().Append(3).OrderBy(id => id), Catalogue(sor).OrderBy(id => id));
            Plugin.PercentShown.Value = 0;
            Runner.UpdateHostKey(sor);
            // Even at 0 per cent, the catalogue keeps one moon besides the Company.
            Assert.Equal(2, Catalogue(sor).Count);
        }

        private static List<int> Catalogue(StartOfRound sor)
        {
            return new VisibleFilterStep().Filter(sor.levels.Select(level => new DawnMoonInfo { Level = level }))
                .Select(moon => moon.Level.levelID).ToList();
        }

        [Fact]
        public void RouteAndInfoOfAHiddenMoonAreRefused()
        {
            Game.NewSave();
            Terminal terminal = new Terminal();
            terminal.LoadNewNode(Game.RouteNode(Game.Hidden()));
            // A refused route replaces the whole text with the out-of-range message.
            Assert.StartsWith("\n\nThat moon is out of autopilot range today.", terminal.currentText);
            terminal.LoadNewNode(new TerminalNode { displayText = "Info", displayPlanetInfo = Game.Hidden() });
            Assert.Contains("out of autopilot range", terminal.currentText);
            terminal.LoadNewNode(Game.RouteNode(Rotation.InRangeIds().First()));
            // A moon in range passes through with its node text unchanged.
            Assert.Equal("Route?", terminal.currentText);
        }

        [Fact]
        public void CatalogueGetsTheRangeLineOnce()
        {
            Game.NewSave(RotateMode.Quota);
            Terminal terminal = new Terminal();
            TerminalNode catalogue = new TerminalNode { displayText = "Welcome to the exomoons catalogue.\n____\n* Moon\n" };
            terminal.LoadNewNode(catalogue);
            // The range line goes after the underscore rule and names the period of the mode, here
            // "this quota".
            Assert.Equal("Welcome to the exomoons catalogue.\n____\n\n6 of 11 moons in autopilot range this quota.\n* Moon\n", terminal.currentText);
            // Running TextPostProcess again on text that already has the line leaves it as it is.
            Assert.Equal(terminal.currentText, terminal.TextPostProcess(terminal.currentText, catalogue));
            Plugin.ShowRangeLine.Value = false;
            terminal.LoadNewNode(catalogue);
            // The setting is static and shared, so it is restored right away for the tests that
            // follow.
            Plugin.ShowRangeLine.Value = true;
            Assert.Equal(catalogue.displayText, terminal.currentText);
        }

        [Fact]
        public void PickChangesWithTheDayOnlyInDayMode()
        {
            StartOfRound sor = Game.NewSave(RotateMode.Game);
            HashSet<int> game = Rotation.InRangeIds();
            sor.gameStats.daysSpent = 1;
            Runner.UpdateHostKey(sor);
            // In Game mode a new day keeps the same moons.
            Assert.True(game.SetEquals(Rotation.InRangeIds()));
            Plugin.RotateEvery.Value = RotateMode.Day;
            sor.gameStats.daysSpent = 0;
            Runner.UpdateHostKey(sor);
            HashSet<int> first = Rotation.InRangeIds();
            // In Day mode the moons must differ on at least one of days 1 to 5; any single day may
            // repeat the pick.
            Assert.Contains(Enumerable.Range(1, 5), day =>
            {
                sor.gameStats.daysSpent = day;
                Runner.UpdateHostKey(sor);
                return !first.SetEquals(Rotation.InRangeIds());
            });
        }

        [Fact]
        public void SeedIsMadeSavedAndReadBack()
        {
            Game.NewSave();
            int seed = Game.Seed();
            int key = Rotation.Key;
            Assert.Equal(seed, Rotation.HostSeed);
            // Clearing the loaded flag and the seed makes UpdateHostKey read the seed back from
            // the save, and the same seed gives the same key.
            Rotation.HostSeedLoaded = false;
            Rotation.HostSeed = 0;
            Runner.UpdateHostKey(StartOfRound.Instance);
            Assert.Equal(seed, Rotation.HostSeed);
            Assert.Equal(key, Rotation.Key);
        }

        [Fact]
        public void FiringReseedsOnTheHostOnly()
        {
            StartOfRound sor = Game.NewSave();
            int seed = Game.Seed();
            // The new manager is never started, so IsServer is false and firing keeps the seed.
            new GameObject("Client").AddComponent<NetworkManager>();
            sor.ResetShip();
            Assert.Equal(seed, Game.Seed());
            NetworkManager.Singleton = Game.Host;
            sor.ResetShip();
            // As host, firing draws a new seed and also puts it into HostSeed.
            Assert.NotEqual(seed, Game.Seed());
            Assert.Equal(Game.Seed(), Rotation.HostSeed);
        }

        [Fact]
        public void SessionEndClearsTheKey()
        {
            Game.NewSave();
            NetworkManager.Singleton = null;
            // With no Singleton the session is over, and frames run until the key and the loaded
            // flag are cleared.
            Assert.True(Game.Until(() => Rotation.Key == -1 && !Rotation.HostSeedLoaded));
        }

        [Fact]
        public void ClientGetsTheHostsKeyAndItsChanges()
        {
            Game.NewSave(RotateMode.Quota, 30);
            int key = Rotation.Key;
            NetworkManager client = new GameObject("Client").AddComponent<NetworkManager>();
            client.Port = Game.Host.Port;
            client.StartClient();
            // Each side acts with the Singleton and the rotation state it has in its own process.
            Rotation.Key = -1;
            Net.EnsureRegistered();
            Net.Request();
            NetworkManager.Singleton = Game.Host;
            Rotation.Key = key;
            Net.EnsureRegistered();
            // The condition is never true, so the host runs Update for the full 0.3 s, taking the
            // request and sending its answer.
            Game.Until(() => false, Game.Host.Update, 0.3);
            NetworkManager.Singleton = client;
            Rotation.Key = -1;
            Rotation.Percent = 0;
            // These values differ from the host's, so the assertions below show what arrived.
            Rotation.Mode = RotateMode.Day;
            Assert.True(Game.Until(() => Rotation.Key == key, client.Update));
            Assert.Equal(30, Rotation.Percent);
            Assert.Equal(RotateMode.Quota, Rotation.Mode);
            // The host's next quota is broadcast.
            NetworkManager.Singleton = Game.Host;
            Rotation.Key = key;
            Rotation.Percent = 30;
            Rotation.Mode = RotateMode.Quota;
            TimeOfDay.Instance.timesFulfilledQuota = 1;
            // Quota mode with one more quota met yields a new key, which is broadcast to the
            // connected client.
            Runner.UpdateHostKey(StartOfRound.Instance);
            int next = Rotation.Key;
            NetworkManager.Singleton = client;
            // The client is set back to the old key so the wait sees only the broadcast one.
            Rotation.Key = key;
            Assert.True(Game.Until(() => Rotation.Key == next, client.Update));
            client.Shutdown();
        }
    }
}
