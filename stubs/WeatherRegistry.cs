// Stand-in for the WeatherRegistry plug-in: the members the clear-weather floor looks up by name,
// of the same kinds and types. It keeps each moon's current weather and one Weather a type.
using System;
using System.Collections.Generic;
using System.Linq;
using WeatherRegistry.Modules;

namespace WeatherRegistry
{
    public static class WeatherController
    {
        public static void ChangeWeather(SelectableLevel level, LevelWeatherType weatherType)
        {
            WeatherManager.CurrentWeathers.Set(level, weatherType);
            level.currentWeather = weatherType;
        }
    }

    public static class WeatherManager
    {
        public static CurrentWeathers CurrentWeathers = new CurrentWeathers();

        public static bool IsSetupFinished { get; set; }

        public static List<Weather> Weathers { get; } = Enum.GetValues(typeof(LevelWeatherType))
            .Cast<LevelWeatherType>().Select(type => new Weather { Name = type.ToString() }).ToList();

        public static Weather NoneWeather
        {
            get { return GetWeather(LevelWeatherType.None); }
        }

        public static Weather GetWeather(LevelWeatherType levelWeatherType)
        {
            return Weathers.Find(weather => weather.Name == levelWeatherType.ToString());
        }
    }

    public static class Settings
    {
        public static bool SelectWeathers { get; set; } = true;
    }

    public static class Defaults
    {
        public static string WeatherSaveKey = "WeatherRegistryCurrentWeathers";
    }

    public class Weather
    {
        public string Name { get; set; }
        public int DefaultWeight { get; set; } = 100;
        // A moon's own weight for this weather, before DefaultWeight.
        public Dictionary<SelectableLevel, int> LevelWeights { get; } = new Dictionary<SelectableLevel, int>();
        // Weight for this weather after a day of the key's weather.
        public Dictionary<LevelWeatherType, int> WeatherWeights { get; } = new Dictionary<LevelWeatherType, int>();
    }
}

namespace WeatherRegistry.Modules
{
    public class CurrentWeathers
    {
        private readonly Dictionary<SelectableLevel, LevelWeatherType> _weathers = new Dictionary<SelectableLevel, LevelWeatherType>();

        // Planet name to weather name, as saved.
        public Dictionary<string, string> GetWeatherNames
        {
            get { return _weathers.ToDictionary(pair => pair.Key.PlanetName, pair => WeatherManager.GetWeather(pair.Value).Name); }
        }

        public bool Contains(SelectableLevel level)
        {
            return _weathers.ContainsKey(level);
        }

        public LevelWeatherType GetWeatherType(SelectableLevel level)
        {
            return _weathers[level];
        }

        internal void Set(SelectableLevel level, LevelWeatherType type)
        {
            _weathers[level] = type;
        }
    }
}
