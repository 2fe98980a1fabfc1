// Stand-in for BCM, an events mod (type Bcm.Api, API version 1): day events, each a class of its
// own with a name, description and type (very good to very bad), some of which can also start in
// the middle of a day. At each landing it rolls the day's events (the forced ones, else one at
// random) and runs them; the list is emptied at takeoff. Events spawn enemies only through
// Bcm.Spawner.SpawnEnemy.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using OtherMods;
using UnityEngine;

namespace Bcm
{
    public enum EventType { VeryGood, Good, Neutral, Bad, VeryBad }

    public abstract class Event
    {
        public string Name;
        public string Description;
        public EventType Type;
        public bool MidDay;
        internal abstract void Execute();
    }

    public sealed class MeteorShower : Event
    {
        public MeteorShower() { Name = "Meteor shower"; Description = "Rocks fall from the sky."; Type = EventType.VeryBad; MidDay = true; }
        internal override void Execute()
        {
            if (TimeOfDay.Instance != null && TimeOfDay.Instance.MeteorWeather != null) TimeOfDay.Instance.SetBeginMeteorShowerClientRpc();
        }
    }

    public sealed class Lurkers : Event
    {
        public Lurkers() { Name = "Lurkers"; Description = "Two lurkers come for the crew."; Type = EventType.Bad; MidDay = true; }
        internal override void Execute()
        {
            var living = StandIns.Players().Where(p => !p.isPlayerDead).ToList();
            var rm = RoundManager.Instance;
            if (living.Count == 0 || rm == null) return;
            for (int i = 0; i < 2; i++)
            {
                // somewhere on the side of the building a living player is on
                bool inside = living[Random.Range(0, living.Count)].isInsideFactory;
                var nodes = inside ? rm.insideAINodes : rm.outsideAINodes;
                if (nodes.Length > 0) Spawner.SpawnEnemy(Lurker.Type, nodes[Random.Range(0, nodes.Length)].transform.position, inside);
            }
        }
    }

    public sealed class ClearSkies : Event
    {
        public ClearSkies() { Name = "Clear skies"; Description = "The weather clears for the day."; Type = EventType.Good; MidDay = true; }
        internal override void Execute()
        {
            // the game switches its weather effects to match
            if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.None;
        }
    }

    public sealed class Blackout : Event
    {
        public Blackout() { Name = "Blackout"; Description = "The facility's power fails."; Type = EventType.Bad; MidDay = true; }
        internal override void Execute()
        {
            if (RoundManager.Instance != null) RoundManager.Instance.SwitchPower(false);
        }
    }

    public sealed class Bonus : Event
    {
        public Bonus() { Name = "Company bonus"; Description = "150 credits for the crew."; Type = EventType.VeryGood; }
        internal override void Execute()
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null) terminal.groupCredits += 150;
        }
    }

    public sealed class Quiet : Event
    {
        public Quiet() { Name = "Quiet day"; Description = "Fewer enemies inside today."; Type = EventType.Neutral; }
        internal override void Execute()
        {
            var level = StartOfRound.Instance.currentLevel;
            level.maxEnemyPowerCount = Mathf.Max(1, level.maxEnemyPowerCount / 2);
            Api.UndoAtTakeoff.Add(() => level.maxEnemyPowerCount *= 2);
        }
    }

    public static class Spawner
    {
        /// <summary>An enemy for an event, inside the facility or outside it; the spawned object or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnEnemy(EnemyType type, Vector3 position, bool inside)
        {
            if (RoundManager.Instance == null || type == null) return null;
            GameObject spawned = RoundManager.Instance.SpawnEnemyGameObject(position, Random.Range(0f, 360f), -1, type);
            Api.Log.LogInfo(type.enemyName + " spawned " + (inside ? "inside" : "outside"));
            return spawned;
        }
    }

    public static class Api
    {
        public const int ApiVersion = 1;

        internal static ManualLogSource Log;
        private static readonly List<Event> Forced = new List<Event>();
        internal static readonly List<System.Action> UndoAtTakeoff = new List<System.Action>();

        public static List<Event> allEvents { get; private set; } = new List<Event>();
        public static List<Event> currentEvents { get; } = new List<Event>();

        internal static void Reset()
        {
            allEvents = new List<Event> { new MeteorShower(), new Lurkers(), new ClearSkies(), new Blackout(), new Bonus(), new Quiet() };
            currentEvents.Clear();
            Forced.Clear();
            UndoAtTakeoff.Clear();
            Log = StandIns.Log("BCM");
        }

        public static bool ForceEvent(Event e)
        {
            if (!allEvents.Contains(e) || Forced.Contains(e)) return false;
            Forced.Add(e);
            return true;
        }

        public static bool UnforceEvent(Event e) => Forced.Remove(e);

        /// <summary>Starts a mid-day event now (on the host), once a day.</summary>
        public static bool RunEvent(Event e)
        {
            if (!StandIns.IsHost || !StandIns.Landed || e == null || !e.MidDay || currentEvents.Contains(e)) return false;
            Run(e);
            return true;
        }

        private static void Run(Event e)
        {
            currentEvents.Add(e);
            e.Execute();
            Log.LogInfo("Event: " + e.Name);
        }

        // The day's events are the host's to roll.
        internal static void OnLanding()
        {
            if (!StandIns.IsHost) return;
            var today = Forced.Count > 0 ? Forced.ToList() : new List<Event> { allEvents[Random.Range(0, allEvents.Count)] };
            Forced.Clear();
            foreach (var e in today) Run(e);
        }

        internal static void OnTakeoff()
        {
            currentEvents.Clear();
            foreach (var undo in UndoAtTakeoff) undo();
            UndoAtTakeoff.Clear();
        }
    }
}
