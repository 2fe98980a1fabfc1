// Stand-in for the game's level data: moons (SelectableLevel), enemy and item types and the
// lists that say what spawns where. Plain data objects, filled in by GameStandIn.Moon.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed,
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public string riskLevel;
    public bool planetHasTime = true;
    public float DaySpeedMultiplier = 1f;
    public float factorySizeMultiplier = 1f;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public int maxEnemyPowerCount = 6;
    public int maxOutsideEnemyPowerCount = 6;
    public int maxDaytimeEnemyPowerCount = 4;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    /// <summary>Interiors this moon may get: ids into RoundManager.dungeonFlowTypes, with weights.</summary>
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public float PowerLevel = 1f;
    public AudioClip[] audioClips = new AudioClip[0];
    public int numberSpawned;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

[Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

[Serializable]
public class IntWithRarity
{
    public int id;
    public int rarity;
}

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public int creditsWorth;
    public float weight = 1f;
    public bool requiresBattery;
    /// <summary>Seconds a full battery lasts while the item is in use.</summary>
    public float batteryUsage = 60f;
    public GameObject spawnPrefab;
    public AudioClip dropSFX;
    public AudioClip grabSFX;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

[Serializable]
public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    public int count;
}

public class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
}

[Serializable]
public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
    public int count;
}

/// <summary>An interior the dungeon generator can build.</summary>
[Serializable]
public class IndoorMapType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
    public float MapTileSize = 1f;
}

[Serializable]
public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips = new AudioClip[0];
}

[Serializable]
public class WeatherEffect
{
    public string name;
    public GameObject effectObject;
    public bool effectEnabled;
}

[Serializable]
public class EnemyBehaviourState
{
    public string name;
    public AudioClip VoiceClip;
    public AudioClip SFXClip;
}

public enum CauseOfDeath
{
    Unknown,
    Gunshots,
    Blast,
    Mauling,
    Strangulation,
    Electrocution,
    Crushing,
}
