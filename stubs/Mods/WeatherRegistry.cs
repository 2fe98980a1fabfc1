// Stand-in for a weather registry mod (type WeatherRegistry.Api, API version 1): the weathers it
// knows (one per game weather type), which of them each moon may have, and each moon's weather.
// It rolls every moon's weather at each takeoff; a weather set for a moon holds until its next
// landing (the game takes a moon's weather type when it lands), and on the moon the ship stands
// on it takes effect at once. Ready from its first frame.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using OtherMods;

namespace WeatherRegistry
{
    public sealed class Weather
    {
        public string Name;
        public LevelWeatherType Type;
    }

    public static class Api
    {
        public const int ApiVersion = 1;

        private static ManualLogSource _log;
        private static bool _ready;
        private static List<Weather> _all = new List<Weather>();

        internal static void Reset()
        {
            _ready = false;
            _all = Enum.GetValues(typeof(LevelWeatherType)).Cast<LevelWeatherType>()
                .OrderBy(t => (int)t)
                .Select(t => new Weather { Name = t.ToString(), Type = t }).ToList();
            _log = StandIns.Log("WeatherRegistry");
        }

        /// <summary>The weathers that moon may have: all of them where time passes, else clear only.</summary>
        public static Weather[] Weathers(SelectableLevel level)
        {
            if (!_ready || level == null) return new Weather[0];
            return _all.Where(w => level.planetHasTime || w.Type == LevelWeatherType.None).ToArray();
        }

        /// <summary>Today's weather there: the game's own, on the moon the ship stands on.</summary>
        public static Weather CurrentWeather(SelectableLevel level)
        {
            if (!_ready || level == null) return null;
            var type = Here(level) && TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : level.currentWeather;
            return _all.FirstOrDefault(w => w.Type == type);
        }

        private static bool Here(SelectableLevel level) => StandIns.Landed && StartOfRound.Instance.currentLevel == level;

        public static bool SetWeather(SelectableLevel level, Weather weather)
        {
            if (level == null || !Weathers(level).Contains(weather)) return false;
            level.currentWeather = weather.Type;
            // the game switches its weather effects to match
            if (Here(level) && TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevelWeather = weather.Type;
            _log.LogInfo(level.PlanetName + ": " + weather.Name + (Here(level) ? " now" : " for its next day"));
            return true;
        }

        internal static void Tick()
        {
            _ready = StartOfRound.Instance != null && StartOfRound.Instance.levels != null;
        }

        // A new day everywhere (the host rolls it): each moon rolls one of its weathers, clear skies as likely as all
        // the others together.
        internal static void OnTakeoff()
        {
            if (!_ready || !StandIns.IsHost) return;
            foreach (var level in StartOfRound.Instance.levels)
            {
                if (level == null) continue;
                var options = Weathers(level);
                var w = UnityEngine.Random.value < 0.5f ? options.First(x => x.Type == LevelWeatherType.None) : options[UnityEngine.Random.Range(0, options.Length)];
                level.currentWeather = w.Type;
            }
        }
    }
}
