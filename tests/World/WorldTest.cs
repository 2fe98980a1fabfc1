using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DefinitelyNotCheats.Tests.World;

// The world jobs' tests: the menu from its root each time, and the things on the moon to look at.
public abstract class WorldTest : Harness
{
    protected WorldTest(bool land = true) : base(land) { }

    // Back to the root, then the rows in turn.
    protected void Do(params string[] labels)
    {
        Root();
        Go(labels);
    }

    protected static void Said(string reply) => Assert.Equal(reply, Result);
    // What a row says once the screen has caught up (an open menu is redrawn every second).
    protected string Row(string start) { Wait(1.1f); return Rows.FirstOrDefault(r => r.StartsWith(start)); }
    protected void Greyed(string row, string why) => Assert.EndsWith("(" + why + ")", Row(row));
    protected static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();
    protected static float Dist(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);
    protected static float Dist(Component a, Vector3 b) => Vector3.Distance(a.transform.position, b);
    protected void Move(Vector3 p) => Run($"move 0 {p.x} {p.y} {p.z}");

    // An enemy the round manager brings in, as its own spawning does.
    protected EnemyAI Enemy<T>(Vector3 at) where T : EnemyAI
    {
        var type = StartOfRound.Instance.levels.SelectMany(l => l.Enemies)
            .First(s => s.enemyType.enemyPrefab.GetComponent<T>() != null).enemyType;
        RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, type);
        Wait(0.05f);
        return RoundManager.Instance.SpawnedEnemies.Last();
    }
}
