// Stand-in for the dungeon generator the game uses for its interiors (DunGen): a flow says how
// many rooms wide and long the interior is; Generate builds the rooms (Tile, each with its
// bounds) in a grid far below the moon's surface, with walls, doors between rooms, one secure
// big door, the inside exits, vents, AI nodes, a light per room, steam valves, the breaker box
// and the apparatus.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
        public int roomsWide = 3;
        public int roomsLong = 3;
        public int fireExits = 1;
    }
}

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        /// <summary>The room's box around its own position.</summary>
        public Bounds localBounds;

        public Bounds Bounds => new Bounds(transform.position + localBounds.center, localBounds.size);
    }

    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles = new List<Tile>();
    }

    public class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
        public int Seed;
        public float LengthMultiplier = 1f;
        public Dungeon CurrentDungeon;
        public GameObject Root;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        /// <summary>Where the interior's first room starts (its south-west floor corner).</summary>
        public Vector3 origin = new Vector3(0f, -200f, 300f);

        public const float RoomHeight = 6f;
        public const float BaseRoomSize = 20f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate()
        {
            if (Generator.CurrentDungeon != null) Destroy(Generator.CurrentDungeon.gameObject);
            var flow = Generator.DungeonFlow;
            var w = Mathf.Max(1, flow != null ? flow.roomsWide : 3);
            var l = Mathf.Max(2, flow != null ? flow.roomsLong : 3);
            var s = BaseRoomSize * Mathf.Clamp(Generator.LengthMultiplier, 0.5f, 2f);
            var rnd = new System.Random(Generator.Seed);

            var root = new GameObject("Dungeon (" + (flow != null ? flow.name : "none") + ")");
            root.transform.position = origin;
            var dungeon = root.AddComponent<Dungeon>();
            Generator.CurrentDungeon = dungeon;
            Generator.Root = root;
            var build = new GameStandIn.InteriorBuilder(root.transform, origin, s, RoomHeight, rnd);

            for (var i = 0; i < w; i++)
                for (var j = 0; j < l; j++)
                    dungeon.AllTiles.Add(build.Room(i, j, i == 0, i == w - 1, j == 0, j == l - 1));
            // Doors between neighbours; the middle one on the way in is a secure big door.
            for (var i = 0; i < w; i++)
                for (var j = 0; j < l; j++)
                {
                    if (i + 1 < w) build.Doorway(i, j, true, (i + j) % 2 == 0, i == w / 2 - 1 && j == l / 2);
                    if (j + 1 < l) build.Doorway(i, j, false, (i + j) % 2 == 1, false);
                }
            build.InsideExit(0, 0, 0, false);
            for (var f = 1; f <= Mathf.Max(1, flow != null ? flow.fireExits : 1); f++)
                build.InsideExit(f, w - 1 - (f - 1) % w, l - 1, true);
            build.Vent(w - 1, 0);
            build.Vent(0, l - 1);
            build.Vent(w / 2, l / 2);
            build.Valve(w - 1, l / 2);
            build.Valve(0, l / 2);
            build.Breaker(0, 0);
            build.Apparatus(w / 2, l - 1);
        }
    }
}
