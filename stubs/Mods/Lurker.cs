// Stand-in for a content mod's enemy and item: the Lurker, an AI class of its own (so the menu files
// it under this assembly as a modded enemy) with its enemy type, a prefab and a few sounds, and the
// Lantern, an item script of its own (a modded item) with its item and prefab. Register() adds the
// Lurker to the inside enemies of the moon the ship is at and the Lantern to the game's item list,
// as a content mod registers its enemies and items.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace OtherMods
{
    public class LurkerAI : EnemyAI
    {
        public AudioClip growlSFX;
        public AudioClip[] clickSFX = new AudioClip[0];
    }

    public class LanternItem : GrabbableObject
    {
    }

    public static class Lurker
    {
        internal static EnemyType Type;

        internal static void Register()
        {
            var prefab = new GameObject("Lurker");
            prefab.SetActive(false);
            var ai = prefab.AddComponent<LurkerAI>();
            ai.thisNetworkObject = prefab.AddComponent<NetworkObject>();
            ai.agent = prefab.AddComponent<NavMeshAgent>();
            ai.agent.speed = 4f;
            ai.creatureVoice = prefab.AddComponent<AudioSource>();
            ai.growlSFX = AudioClip.Create("LurkerGrowl", 44100 * 2, 1, 44100, false);
            ai.clickSFX = new[] { AudioClip.Create("LurkerClick1", 11025, 1, 44100, false), AudioClip.Create("LurkerClick2", 13230, 1, 44100, false) };
            Type = ScriptableObject.CreateInstance<EnemyType>();
            Type.name = Type.enemyName = "Lurker";
            Type.enemyPrefab = prefab;
            Type.PowerLevel = 2f;
            Type.audioClips = new[] { AudioClip.Create("LurkerScreech", 44100 * 3, 1, 44100, false) };
            ai.enemyType = Type;
            Frames.MakeAsset(prefab);
            prefab.SetActive(true);
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (level != null) level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Type, rarity = 15 });

            var lantern = ScriptableObject.CreateInstance<Item>();
            lantern.name = lantern.itemName = "Lantern";
            lantern.creditsWorth = 20;
            lantern.weight = 1.1f;
            lantern.spawnPrefab = new GameObject("Lantern");
            lantern.spawnPrefab.AddComponent<NetworkObject>();
            lantern.spawnPrefab.AddComponent<LanternItem>().itemProperties = lantern;
            Frames.MakeAsset(lantern.spawnPrefab);
            if (StartOfRound.Instance != null) StartOfRound.Instance.allItemsList.itemsList.Add(lantern);
        }
    }
}
