using System.Collections.Generic;
using System.Linq;

namespace MoonRotation
{
    /// <summary>A moon in range as the clear-weather floor sees it.</summary>
    internal class FloorMoon
    {
        internal int Id;
        internal string Name;
        internal string Weather;
        internal bool Clear;
        internal bool CanBeClear;
        internal bool Forced;
        internal bool Locked;
    }

    internal class FloorPlan
    {
        internal List<FloorMoon> ToClear = new List<FloorMoon>();
        /// <summary>Moons in range that were clear before the plan.</summary>
        internal int ClearBefore;

        internal bool Acts
        {
            get { return ToClear.Count > 0; }
        }
    }

    /// <summary>Decides which moons in range to clear; WeatherFloor talks to WeatherRegistry.</summary>
    internal static class ClearFloor
    {
        internal static bool IsClear(int type)
        {
            return type == (int)LevelWeatherType.None;
        }

        internal static string Numberless(string planetName)
        {
            return planetName.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').TrimStart('-', ' ');
        }

        /// <summary>
        /// The candidates are sorted by id before the seeded shuffle, so the same moons and key
        /// always give the same plan.
        /// </summary>
        internal static FloorPlan Plan(List<FloorMoon> moons, int min, int key)
        {
            FloorPlan plan = new FloorPlan { ClearBefore = moons.Count(moon => moon.Clear) };
            if (plan.ClearBefore >= min)
            {
                return plan;
            }
            List<FloorMoon> candidates = moons
                .Where(moon => !moon.Clear && moon.CanBeClear && !moon.Forced && !moon.Locked)
                .OrderBy(moon => moon.Id)
                .ToList();
            Rotation.Shuffle(candidates, key);
            plan.ToClear = candidates.Take(min - plan.ClearBefore).ToList();
            return plan;
        }

        internal static string Describe(FloorPlan plan, int min)
        {
            int clear = plan.ClearBefore + plan.ToClear.Count;
            string cleared = plan.ToClear.Count > 0
                ? string.Join(", ", plan.ToClear.Select(moon => moon.Name + " (was " + moon.Weather + ")").ToArray())
                : "no moons";
            string text = "Clear-weather floor: cleared " + cleared + "; " + clear + " of " + min + " clear moons in range.";
            return clear < min ? text + " Too few moons could be cleared to reach the floor." : text;
        }
    }
}
