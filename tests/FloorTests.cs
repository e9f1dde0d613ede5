/*
 * Tests the rule that keeps some moons clear of weather. The first test goes through the patched
 * SetPlanetsWeather with WeatherRegistry state and the day's save. The second calls
 * ClearFloor.Plan and Describe directly.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using WeatherRegistry;
using Xunit;

namespace MoonRotation.Tests
{
    public class FloorTests
    {
        [Fact]
        public void FloorClearsTheMissingMoonsInRangeAndSavesThem()
        {
            StartOfRound sor = Game.NewSave();
            // The floor is two clear moons.
            Plugin.MinClearMoons.Value = 2;
            WeatherManager.IsSetupFinished = true;
            foreach (SelectableLevel level in sor.levels)
            {
                // Every moon starts rainy, so any None afterwards was set by the test or cleared
                // by the floor.
                WeatherController.ChangeWeather(level, LevelWeatherType.Rainy);
            }
            // Of the six in range: the current moon, a forced one, one that can't be clear, one
            // clear already, and two that can be cleared, for the one clear moon missing.
            List<SelectableLevel> inRange = sor.levels.Where(level => Rotation.InRangeIds().Contains(level.levelID)).ToList();
            sor.currentLevel = inRange[0];
            inRange[1].overrideWeather = true;
            inRange[1].overrideWeatherType = LevelWeatherType.Rainy;
            // A None weight of 0 for this moon makes it a moon that can't be clear.
            WeatherManager.NoneWeather.LevelWeights[inRange[2]] = 0;
            WeatherController.ChangeWeather(inRange[3], LevelWeatherType.None);
            string file = GameNetworkManager.Instance.currentSaveFileName;
            // The day's save entry starts empty; the assertions below show that the floor rewrites
            // it.
            ES3.Save(Defaults.WeatherSaveKey + "-0", "{}", file);

            sor.SetPlanetsWeather();

            List<SelectableLevel> clear = sor.levels.Where(level => level.currentWeather == LevelWeatherType.None).ToList();
            Assert.Equal(2, clear.Count);
            Assert.Contains(inRange[3], clear);
            // inRange[3] was already clear, so reaching two needs exactly one more, and that one
            // must come from the two clearable moons.
            Assert.Contains(clear.Single(level => level != inRange[3]), inRange.Skip(4));
            Dictionary<string, string> saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(ES3.Load<string>(Defaults.WeatherSaveKey + "-0", file));
            // The saved JSON must name as None exactly the cleared moons, in the same order.
            Assert.Equal(clear.Select(level => level.PlanetName), saved.Where(pair => pair.Value == "None").Select(pair => pair.Key));
        }

        [Fact]
        public void PlanIsTheSameForAKeyAndStopsAtTheCandidates()
        {
            List<FloorMoon> moons = Enumerable.Range(0, 8).Select(id => new FloorMoon { Id = id, Name = "Moon" + id, Weather = "Rainy", CanBeClear = true }).ToList();
            moons[0].Clear = true;
            // One of eight moons is clear, so a floor of 3 needs two more; reversing the input
            // must give the same ids for seed 42.
            List<int> plan = ClearFloor.Plan(moons, 3, 42).ToClear.Select(moon => moon.Id).ToList();
            Assert.Equal(2, plan.Count);
            Assert.Equal(plan, ClearFloor.Plan(Enumerable.Reverse(moons).ToList(), 3, 42).ToClear.Select(moon => moon.Id));
            // A floor of 1 is already met by moon 0, so the plan does nothing.
            Assert.False(ClearFloor.Plan(moons, 1, 42).Acts);
            // With every moon above 1 forced, only moon 1 can be cleared; one clear plus one gives
            // 2 of 3, and Describe reports "Too few".
            moons.ForEach(moon => moon.Forced = moon.Id > 1);
            FloorPlan few = ClearFloor.Plan(moons, 3, 42);
            Assert.Equal(new int[] { 1 }, few.ToClear.Select(moon => moon.Id));
            Assert.Contains("Too few", ClearFloor.Describe(few, 3));
        }
    }
}
