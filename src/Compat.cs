using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;

namespace DefinitelyNotCheats
{
    // Other mods that some actions lean on without a menu of their own: WeatherRegistry (the
    // weathers a moon can have), BCM (the day's events), LLL (interiors), LP (skill points) and
    // STL (team lives). Each is reached through its public API by reflection, like the mod menus,
    // so none of them is needed to build or run; a missing one greys its rows with the reason
    // below. Events and weathers travel as plain objects and are read through their public
    // members.
    internal static class Compat
    {
        private static readonly ModLink Weather = new ModLink("WeatherRegistry.Api", "WeatherRegistry", 1, true);
        private static readonly ModLink Bcm = new ModLink("Bcm.Api", "BCM", 1, true);
        private static readonly ModLink Lll = new ModLink("Lll.Api", "LLL", 1, true);
        private static readonly ModLink Lp = new ModLink("Lp.Api", "LP", 1, true);
        private static readonly ModLink Stl = new ModLink("Stl.Api", "STL", 1, true);

        // A public property or field of an object from another mod; null when it has none or
        // reading it throws.
        private static object Read(object o, string member)
        {
            if (o == null) return null;
            try
            {
                var t = o.GetType();
                var p = t.GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
                if (p != null) return p.GetValue(o, null);
                var f = t.GetField(member, BindingFlags.Public | BindingFlags.Instance);
                return f != null ? f.GetValue(o) : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("DNC: reading " + member + " of " + o.GetType().Name + " failed: " + ex.Message);
                return null;
            }
        }

        private static List<object> Objects(object list)
        {
            var result = new List<object>();
            // A null or non-list answer gives an empty list; null entries are dropped.
            if (list is IEnumerable e) foreach (var x in e) if (x != null) result.Add(x);
            return result;
        }

        // ---------- weather ----------

        internal static string WeatherMissing()
        {
            return Weather.Present ? null : "WeatherRegistry isn't installed";
        }

        /// <summary>The weathers WeatherRegistry allows on that moon (empty while it isn't ready).</summary>
        internal static List<object> PossibleWeathers(SelectableLevel level)
        {
            object got;
            if (level == null || !Weather.TryCall("Weathers", out got, level)) return new List<object>();
            return Objects(got);
        }

        internal static string WeatherNameOf(object weather)
        {
            return Read(weather, "Name") as string ?? (weather == null ? "" : weather.ToString());
        }

        // "None" is the clear sky, the same name the game's own weather type uses for it.
        internal static bool WeatherIsNone(object weather)
        {
            return string.Equals(WeatherNameOf(weather), "None", StringComparison.OrdinalIgnoreCase);
        }

        internal static string CurrentWeatherName(SelectableLevel level)
        {
            object got;
            if (level == null || !Weather.TryCall("CurrentWeather", out got, level) || got == null) return null;
            return WeatherNameOf(got);
        }

        /// <summary>The moon we're on gets that weather now.</summary>
        internal static string ChangeWeather(string name)
        {
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (level == null) return "Not on a moon.";
            var problem = SetWeather(level, name);
            return problem ?? "Weather on " + level.PlanetName + " is now " + name + ".";
        }

        /// <summary>The moon with that level id gets that weather for its next day.</summary>
        internal static string ChangeWeatherFor(int moonId, string name)
        {
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            var level = levels == null ? null : levels.FirstOrDefault(l => l != null && l.levelID == moonId);
            if (level == null) return "No moon with id " + moonId + ".";
            var problem = SetWeather(level, name);
            return problem ?? "Tomorrow's weather on " + level.PlanetName + ": " + name + ".";
        }

        private static string SetWeather(SelectableLevel level, string name)
        {
            if (!Weather.Present) return WeatherMissing() + ".";
            var w = PossibleWeathers(level).FirstOrDefault(x => string.Equals(WeatherNameOf(x), name, StringComparison.OrdinalIgnoreCase));
            if (w == null) return "No weather called " + (name ?? "(none)") + " on " + level.PlanetName + ".";
            return Weather.Do("SetWeather", level, w);
        }

        // ---------- BCM events ----------

        internal static string BcmMissing()
        {
            return Bcm.Present ? null : "BCM isn't installed";
        }

        /// <summary>One of BCM's event lists by its name ("allEvents", "currentEvents").</summary>
        internal static IEnumerable BcmList(string name)
        {
            object got;
            if (!Bcm.TryGet(name, out got)) return null;
            return got as IEnumerable;
        }

        internal static List<object> BcmAllEvents()
        {
            return Objects(BcmList("allEvents"));
        }

        /// <summary>The events BCM can start in the middle of a day.</summary>
        internal static List<object> BcmMidDay()
        {
            return BcmAllEvents().Where(ev => Read(ev, "MidDay") is bool b && b).ToList();
        }

        internal static string EventName(object ev)
        {
            return Read(ev, "Name") as string ?? (ev == null ? "" : ev.GetType().Name);
        }

        /// <summary>Lower is better: BCM's event types run from very good to very bad.</summary>
        internal static int EventRank(object ev)
        {
            var t = Read(ev, "Type");
            // Unknown types sort in the middle, with the neutral ones.
            return t == null ? 2 : Convert.ToInt32(t);
        }

        /// <summary>"Very good", "Good", "Neutral", "Bad" or "Very bad", from BCM's type name.</summary>
        internal static string EventGoodness(object ev)
        {
            var t = Read(ev, "Type");
            if (t == null) return "?";
            var s = t.ToString();
            var sb = new System.Text.StringBuilder();
            // "VeryGood" becomes "Very good".
            for (var i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i])) sb.Append(' ').Append(char.ToLowerInvariant(s[i]));
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        internal static string EventDescription(object ev)
        {
            return Read(ev, "Description") as string ?? "";
        }

        // Events are picked by their class name, which is what the menu rows carry.
        private static object FindEvent(IEnumerable<object> evs, string typeName)
        {
            return evs.FirstOrDefault(ev => ev.GetType().Name == typeName);
        }

        /// <summary>Has BCM roll that event at the next landing; the event, or null when it wouldn't.</summary>
        internal static object BcmForce(string typeName)
        {
            var ev = FindEvent(BcmAllEvents(), typeName);
            if (ev == null) return null;
            return Bcm.Do("ForceEvent", ev) == null ? ev : null;
        }

        internal static void BcmUnforce(object ev)
        {
            object ignored;
            if (ev != null) Bcm.TryCall("UnforceEvent", out ignored, ev);
        }

        internal static string BcmRunNow(string typeName)
        {
            if (!Bcm.Present) return BcmMissing() + ".";
            var ev = FindEvent(BcmMidDay(), typeName);
            if (ev == null) return "BCM has no mid-day event called " + (typeName ?? "(none)") + ".";
            return Bcm.Do("RunEvent", ev) ?? EventName(ev) + " started now.";
        }

        // ---------- interiors ----------

        internal static string LllMissing()
        {
            return Lll.Present ? null : "LLL isn't installed";
        }

        /// <summary>Every interior LLL knows, with the mod that added it as the hint.</summary>
        internal static List<(string, string)> Interiors()
        {
            var list = new List<(string, string)>();
            foreach (var s in Lll.Strings("Interiors"))
            {
                // "name|mod"; a line without a bar is a name with no known mod.
                var bar = (s ?? "").IndexOf('|');
                if (bar < 0) { if (!string.IsNullOrEmpty(s)) list.Add((s, "")); }
                else list.Add((s.Substring(0, bar), s.Substring(bar + 1)));
            }
            return list;
        }

        /// <summary>
        /// The interior the next landing should use, by its dungeon flow name (null = the moon's
        /// own pick). Patches makes the game's interior choice take it.
        /// </summary>
        internal static string ForcedInterior { get; set; }

        // ---------- skill points and team lives ----------

        internal static string LpMissing()
        {
            return Lp.Present ? null : "LP isn't installed";
        }

        internal static string StlMissing()
        {
            return Stl.Present ? null : "STL isn't installed";
        }

        /// <summary>Gives that player n skill points through LP; the reply line.</summary>
        internal static string GiveSkillPoints(PlayerControllerB player, int n)
        {
            if (!Lp.Present) return LpMissing() + ".";
            object total;
            // LP keeps points per Steam account.
            if (!Lp.TryCall("AddPoints", out total, player.playerSteamId, n)) return "LP couldn't do that (see the log).";
            return player.playerUsername + " gets " + n + " skill point" + (n == 1 ? "" : "s") + " (now " + total + ").";
        }

        /// <summary>Adds n lives to the team's pool through STL; the reply line.</summary>
        internal static string AddTeamLives(int n)
        {
            if (!Stl.Present) return StlMissing() + ".";
            object total;
            if (!Stl.TryCall("AddLives", out total, n)) return "STL couldn't do that (see the log).";
            return "Team lives +" + n + " (now " + total + ").";
        }
    }
}
