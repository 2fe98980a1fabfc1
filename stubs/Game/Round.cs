// Stand-in for the game's round flow: StartOfRound (the ship, the player slots, landing and
// leaving, who is connected), RoundManager (the level: interior generation, AI nodes, vents, lights
// and power, enemy spawning while landed) and TimeOfDay (the clock, the quota and the weather).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public int livingPlayers;
    public int connectedPlayersAmount;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool allPlayersDead;
    public bool hangarDoorsClosed;
    /// <summary>Seconds from the start of the leave until the ship is back in orbit.</summary>
    public float shipLeaveTime = 5f;

    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public Transform elevatorTransform;
    public Transform middleOfShipNode;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Bounds shipInnerRoomBounds;
    public ShipLights shipRoomLights;
    public AudioSource shipDoorAudioSource;
    public AllItemsList allItemsList;
    public AdjacentRoomCullingModified occlusionCuller;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public AudioClip[] creakOpenDoorMetal = new AudioClip[0];
    public AudioClip[] creakOpenDoorWooden = new AudioClip[0];
    [SerializeField] private Transform playersContainer;

    private float leaveTimer;
    private NetworkManager hooked;

    public Transform PlayersContainer { get => playersContainer; set => playersContainer = value; }

    public void Awake() => Instance = this;

    public void OnDestroy()
    {
        if (Instance == this) Instance = null;
        Unhook();
    }

    public void Update()
    {
        HookNetwork();
        if (shipIsLeaving)
        {
            leaveTimer -= Time.deltaTime;
            if (leaveTimer <= 0f) ShipHasLeft();
        }
    }

    // ---- who plays which slot ----

    private void HookNetwork()
    {
        var nm = NetworkManager.Singleton;
        if (nm == hooked) return;
        Unhook();
        hooked = nm;
        if (nm == null) return;
        nm.OnClientConnectedCallback += OnClientConnected;
        nm.OnClientDisconnectCallback += OnClientDisconnected;
        // The session may have started before this frame: catch up with who is there.
        if (nm.IsListening) foreach (var id in nm.ConnectedClientsIds.ToList()) OnClientConnected(id);
        if (nm.IsConnectedClient && !nm.IsServer) OnClientConnected(nm.LocalClientId);
    }

    private void Unhook()
    {
        if (hooked == null) return;
        hooked.OnClientConnectedCallback -= OnClientConnected;
        hooked.OnClientDisconnectCallback -= OnClientDisconnected;
        hooked = null;
    }

    /// <summary>Client N plays slot N on every PC; on a client its own slot becomes the local player.</summary>
    public void OnClientConnected(ulong clientId)
    {
        var slot = (int)clientId;
        if (slot < 0 || slot >= allPlayerScripts.Length) return;
        var p = allPlayerScripts[slot];
        p.actualClientId = clientId;
        if (!p.isPlayerDead) p.isPlayerControlled = true;
        var nm = NetworkManager.Singleton;
        if (nm != null && !nm.IsServer && clientId == nm.LocalClientId)
        {
            // The host is there too.
            if (!allPlayerScripts[0].isPlayerDead) allPlayerScripts[0].isPlayerControlled = true;
            SetLocalPlayer(p);
        }
        CountPlayers();
    }

    public void OnClientDisconnected(ulong clientId)
    {
        var slot = (int)clientId;
        if (slot <= 0 || slot >= allPlayerScripts.Length) return;
        var nm = NetworkManager.Singleton;
        if (nm != null && !nm.IsServer && clientId == nm.LocalClientId) return;
        allPlayerScripts[slot].isPlayerControlled = false;
        CountPlayers();
    }

    public void SetLocalPlayer(PlayerControllerB p)
    {
        localPlayerController = p;
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = p;
        foreach (var q in allPlayerScripts)
            if (q != null && q.gameplayCamera != null) q.gameplayCamera.enabled = q == p;
    }

    private void CountPlayers()
    {
        connectedPlayersAmount = allPlayerScripts.Count(p => p != null && (p.isPlayerControlled || p.isPlayerDead));
        livingPlayers = allPlayerScripts.Count(p => p != null && p.isPlayerControlled && !p.isPlayerDead);
    }

    // ---- landing and leaving ----

    /// <summary>Lands on the current level: the interior is generated and filled, the clock starts.</summary>
    public void StartGame()
    {
        if (!inShipPhase) return;
        randomMapSeed = Random.Range(1, 100000000);
        inShipPhase = false;
        shipIsLeaving = false;
        allPlayersDead = false;
        var rm = RoundManager.Instance;
        rm.currentLevel = currentLevel;
        rm.GenerateNewFloor();
        rm.FinishGeneratingLevel();
        shipHasLanded = true;
        TimeOfDay.Instance.StartDay(currentLevel);
        CountPlayers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipIsLeaving = true;
        leaveTimer = shipLeaveTime;
        SetShipDoorsClosed(true);
        var door = FindObjectOfType<HangarShipDoor>();
        if (door != null) door.PlayDoorAnimation(true);
    }

    private void ShipHasLeft()
    {
        shipIsLeaving = false;
        shipHasLanded = false;
        inShipPhase = true;
        TimeOfDay.Instance.EndDay();
        RoundManager.Instance.UnloadLevel();
        // Back in orbit everyone is in the ship again, the dead revived.
        ReviveDeadPlayers();
        foreach (var p in allPlayerScripts) if (p != null && p.isPlayerControlled) MoveToShip(p);
        SetShipDoorsClosed(false);
        var door = FindObjectOfType<HangarShipDoor>();
        if (door != null) door.PlayDoorAnimation(false);
    }

    public void ChangeLevel(int levelID)
    {
        var level = levels.FirstOrDefault(l => l != null && l.levelID == levelID);
        if (level == null) return;
        currentLevel = level;
        currentLevelID = levelID;
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = level;
    }

    public void SetShipDoorsClosed(bool closed) => hangarDoorsClosed = closed;

    /// <summary>Every dead player comes back to life in the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (var p in allPlayerScripts)
        {
            if (p == null || !p.isPlayerDead) continue;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.sprintMeter = 1f;
            p.isExhausted = false;
            p.causeOfDeath = CauseOfDeath.Unknown;
            MoveToShip(p);
        }
        allPlayersDead = false;
        CountPlayers();
    }

    public void MoveToShip(PlayerControllerB p)
    {
        var i = (int)p.playerClientId;
        var spot = i < playerSpawnPositions.Length ? playerSpawnPositions[i] : elevatorTransform;
        p.transform.SetParent(playersContainer, true);
        p.TeleportPlayer(spot.position);
        p.isInsideFactory = false;
        p.isInHangarShipRoom = true;
        p.isInElevator = true;
    }

    /// <summary>A player died: when nobody is left alive on the moon, the ship leaves.</summary>
    public void PlayerDied(PlayerControllerB p)
    {
        CountPlayers();
        if (livingPlayers > 0 || inShipPhase) return;
        allPlayersDead = true;
        ShipLeave();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<Light> allPoweredLights = new List<Light>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public bool powerOffPermanently;
    public LocalVolumetricFog indoorFog;
    public GameObject quicksandPrefab;
    public GameObject mapPropsContainer;

    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public int currentDungeonType = -1;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public float mapSizeMultiplier = 1f;
    public bool dungeonCompletedGenerating;

    public float currentEnemyPower;
    public float currentOutsideEnemyPower;
    public float currentDaytimeEnemyPower;
    /// <summary>Seconds until the next enemy spawn while landed (20-40 s apart).</summary>
    public float enemySpawnTimer = 25f;
    private bool lightsPowered = true;

    public void Awake() => Instance = this;

    public void OnDestroy() { if (Instance == this) Instance = null; }

    public void Update()
    {
        var sor = StartOfRound.Instance;
        if (!IsServer || sor == null || sor.inShipPhase || !sor.shipHasLanded || sor.shipIsLeaving || !dungeonCompletedGenerating) return;
        foreach (var vent in allEnemyVents)
            if (vent != null && vent.occupied && Time.time >= vent.spawnTime) SpawnEnemyFromVent(vent);
        enemySpawnTimer -= Time.deltaTime;
        if (enemySpawnTimer > 0f) return;
        // The game itself spawns enemies when the in-game hour advances, paced by the time of day,
        // not by a random 20 to 40 second timer as in this stub.
        enemySpawnTimer = Random.Range(20f, 40f);
        AdvanceHourAndSpawnNewBatchOfEnemies();
    }

    // ---- interior ----

    /// <summary>Picks this level's interior (weighted by its dungeonFlowTypes) and builds it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        var rnd = new System.Random(StartOfRound.Instance.randomMapSeed);
        var choices = (currentLevel.dungeonFlowTypes ?? new IntWithRarity[0])
            .Where(x => x != null && x.id >= 0 && x.id < dungeonFlowTypes.Length && x.rarity > 0).ToList();
        var id = 0;
        var roll = rnd.Next(Mathf.Max(1, choices.Sum(x => x.rarity)));
        foreach (var c in choices)
        {
            if (roll < c.rarity) { id = c.id; break; }
            roll -= c.rarity;
        }
        mapSizeMultiplier = currentLevel.factorySizeMultiplier * dungeonFlowTypes[id].MapTileSize;
        dungeonGenerator.Generator.DungeonFlow = dungeonFlowTypes[id].dungeonFlow;
        dungeonGenerator.Generator.LengthMultiplier = mapSizeMultiplier;
        dungeonGenerator.Generator.Seed = StartOfRound.Instance.randomMapSeed;
        dungeonGenerator.Generate();
    }

    /// <summary>After the interior is built: collect its nodes, vents and lights, place hazards and scrap.</summary>
    public void FinishGeneratingLevel()
    {
        var dungeon = dungeonGenerator.Generator.CurrentDungeon;
        currentDungeonType = System.Array.FindIndex(dungeonFlowTypes, t => t.dungeonFlow == dungeonGenerator.Generator.DungeonFlow);
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        allEnemyVents = FindObjectsOfType<EnemyVent>();
        allPoweredLights = dungeon.GetComponentsInChildren<Light>().ToList();
        allPoweredLightsAnimators = dungeon.GetComponentsInChildren<Animator>().Where(a => a.gameObject.name == "PoweredLight").ToList();
        powerOffPermanently = false;
        lightsPowered = true;
        currentEnemyPower = currentOutsideEnemyPower = currentDaytimeEnemyPower = 0f;
        enemySpawnTimer = Random.Range(20f, 40f);
        var rnd = new System.Random(StartOfRound.Instance.randomMapSeed + 1);
        var spots = dungeon.AllTiles.Skip(1).Select(t => t.Bounds.center).ToList();
        var floorY = dungeon.transform.position.y;
        Vector3 Spot(float spread)
        {
            var c = spots[rnd.Next(spots.Count)];
            return new Vector3(c.x + (float)(rnd.NextDouble() * 2 - 1) * spread, floorY, c.z + (float)(rnd.NextDouble() * 2 - 1) * spread);
        }
        if (spots.Count == 0) { dungeonCompletedGenerating = true; return; }
        foreach (var h in currentLevel.indoorMapHazards ?? new IndoorMapHazard[0])
            if (h?.hazardType?.prefabToSpawn != null)
                for (var i = 0; i < h.count; i++) SpawnNetworked(h.hazardType.prefabToSpawn, Spot(6f), rnd.Next(360), mapPropsContainer.transform);
        foreach (var o in currentLevel.spawnableMapObjects ?? new SpawnableMapObject[0])
            if (o?.prefabToSpawn != null)
                for (var i = 0; i < o.count; i++) SpawnNetworked(o.prefabToSpawn, Spot(6f), rnd.Next(360), mapPropsContainer.transform);
        SpawnScrapInLevel(rnd, () => Spot(7f));
        dungeonCompletedGenerating = true;
    }

    private void SpawnScrapInLevel(System.Random rnd, System.Func<Vector3> spot)
    {
        var scrap = currentLevel.spawnableScrap.Where(s => s?.spawnableItem?.spawnPrefab != null && s.rarity > 0).ToList();
        if (scrap.Count == 0) return;
        // This stub always spawns exactly five scrap items, while the game draws the number from
        // the level's scrap amount range.
        for (var i = 0; i < 5; i++)
        {
            var roll = rnd.Next(scrap.Sum(s => s.rarity));
            var pick = scrap.First(s => (roll -= s.rarity) < 0).spawnableItem;
            var go = SpawnNetworked(pick.spawnPrefab, spot() + Vector3.up * 0.5f, rnd.Next(360), null);
            var item = go.GetComponent<GrabbableObject>();
            item.SetScrapValue(rnd.Next(pick.minValue, pick.maxValue + 1) * 2 / 5);
            item.isInFactory = true;
        }
    }

    /// <summary>Scrap values for spawned items (by reference), applied at once here.</summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        // This has no ClientRpc attribute, so it runs only on the calling PC, unlike a Netcode
        // ClientRpc, which the server sends on to the clients.
        for (var i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out var no) && no != null)
            {
                var item = no.GetComponent<GrabbableObject>();
                if (item != null) item.SetScrapValue(allScrapValue[i]);
            }
    }

    /// <summary>A copy of a prefab in the level, spawned on the network when this PC is the server.</summary>
    private GameObject SpawnNetworked(GameObject prefab, Vector3 at, float yRot, Transform parent)
    {
        var go = Instantiate(prefab, at, Quaternion.Euler(0f, yRot, 0f), parent);
        var no = go.GetComponent<NetworkObject>();
        if (no != null && IsServer) no.Spawn(true);
        return go;
    }

    /// <summary>Back in orbit: enemies, the interior and what was left on the moon go.</summary>
    public void UnloadLevel()
    {
        foreach (var e in SpawnedEnemies.ToList())
            if (e != null) Destroy(e.gameObject);
        SpawnedEnemies.Clear();
        foreach (var item in FindObjectsOfType<GrabbableObject>())
            if (!item.isHeld && !item.isPocketed && !StartOfRound.Instance.shipInnerRoomBounds.Contains(item.transform.position)) Destroy(item.gameObject);
        GameStandIn.Moon.UnloadScene();
        dungeonCompletedGenerating = false;
        allEnemyVents = new EnemyVent[0];
        insideAINodes = new GameObject[0];
        outsideAINodes = new GameObject[0];
        allPoweredLights.Clear();
        allPoweredLightsAnimators.Clear();
    }

    // ---- where things can stand ----

    /// <summary>A point on the floor near pos: the facility floor when pos is inside, the ground outside.</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        var p = GameStandIn.Moon.OnFloor(pos, pos);
        if (NavMesh.SamplePosition(p, out navHit, sampleRadius, areaMask)) return navHit.position;
        return p;
    }

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        var r = Random.insideUnitCircle * radius;
        var p = GameStandIn.Moon.OnFloor(pos, pos + new Vector3(r.x, 0f, r.y));
        if (NavMesh.SamplePosition(p, out navHit, radius, NavMesh.AllAreas)) return navHit.position;
        return p;
    }

    // ---- enemies ----

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null) enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var no = go.GetComponentInChildren<NetworkObject>();
        no.Spawn(true);
        var ai = go.GetComponentInChildren<EnemyAI>();
        if (ai != null && !SpawnedEnemies.Contains(ai)) SpawnedEnemies.Add(ai);
        enemyType.numberSpawned++;
        return no;
    }

    public void DespawnEnemyOnServer(NetworkObject enemyNetworkObject)
    {
        if (enemyNetworkObject == null) return;
        var ai = enemyNetworkObject.GetComponentInChildren<EnemyAI>();
        if (ai != null) SpawnedEnemies.Remove(ai);
        if (enemyNetworkObject.IsSpawned) enemyNetworkObject.Despawn(true);
        else Destroy(enemyNetworkObject.gameObject);
    }

    /// <summary>The periodic spawn: an enemy into a free vent inside, or one outside (daytime
    /// ones before midday, night ones after).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AdvanceHourAndSpawnNewBatchOfEnemies()
    {
        var tod = TimeOfDay.Instance;
        var free = allEnemyVents.Where(v => v != null && !v.occupied).ToList();
        if (Random.value < 0.5f && free.Count > 0)
            AssignRandomEnemyToVent(free[Random.Range(0, free.Count)], Time.time + 4f);
        else if (tod.normalizedTimeOfDay < 0.5f)
            SpawnRandomDaytimeEnemy(outsideAINodes, tod.currentDayTime);
        else
            SpawnRandomOutsideEnemy(outsideAINodes, tod.currentDayTime);
    }

    /// <summary>An inside enemy starts crawling through the vent; it comes out at spawnTime.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AssignRandomEnemyToVent(EnemyVent vent, float spawnTime)
    {
        var type = PickEnemy(currentLevel.Enemies, currentEnemyPower, currentLevel.maxEnemyPowerCount);
        if (vent == null || vent.occupied || type == null) return false;
        currentEnemyPower += type.PowerLevel;
        vent.enemyType = type;
        vent.occupied = true;
        vent.spawnTime = spawnTime;
        if (vent.ventAudio != null) vent.ventAudio.PlayOneShot(vent.ventCrawlSFX);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        if (vent == null || !vent.occupied) return;
        vent.occupied = false;
        var at = vent.floorNode != null ? vent.floorNode : vent.transform;
        if (vent.enemyType != null) SpawnEnemyGameObject(at.position, at.eulerAngles.y, -1, vent.enemyType);
        vent.enemyType = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnRandomOutsideEnemy(GameObject[] spawnPoints, float timeUpToCurrentHour)
    {
        var type = PickEnemy(currentLevel.OutsideEnemies, currentOutsideEnemyPower, currentLevel.maxOutsideEnemyPowerCount);
        if (type == null) return null;
        currentOutsideEnemyPower += type.PowerLevel;
        return SpawnOutside(type, spawnPoints);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnRandomDaytimeEnemy(GameObject[] spawnPoints, float timeUpToCurrentHour)
    {
        var type = PickEnemy(currentLevel.DaytimeEnemies, currentDaytimeEnemyPower, currentLevel.maxDaytimeEnemyPowerCount);
        if (type == null) return null;
        currentDaytimeEnemyPower += type.PowerLevel;
        return SpawnOutside(type, spawnPoints);
    }

    private GameObject SpawnOutside(EnemyType type, GameObject[] spawnPoints)
    {
        var points = (spawnPoints ?? new GameObject[0]).Where(g => g != null).ToList();
        if (points.Count == 0) return null;
        var at = points[Random.Range(0, points.Count)].transform.position;
        GameObject go = SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, type);
        return go;
    }

    /// <summary>A weighted pick among the types that still fit the power budget.</summary>
    private static EnemyType PickEnemy(List<SpawnableEnemyWithRarity> list, float power, int max)
    {
        var fits = (list ?? new List<SpawnableEnemyWithRarity>())
            .Where(s => s?.enemyType?.enemyPrefab != null && s.rarity > 0 && power + s.enemyType.PowerLevel <= max).ToList();
        if (fits.Count == 0) return null;
        var roll = Random.Range(0, fits.Sum(s => s.rarity));
        foreach (var s in fits)
        {
            if (roll < s.rarity) return s.enemyType;
            roll -= s.rarity;
        }
        return fits[0].enemyType;
    }

    // ---- power and lights ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPower(bool on)
    {
        if (on && powerOffPermanently) return;
        lightsPowered = on;
        foreach (var l in allPoweredLights) if (l != null) l.enabled = on;
        foreach (var a in allPoweredLightsAnimators) if (a != null) a.SetBool("on", on);
        foreach (var b in FindObjectsOfType<BreakerBox>()) b.isPowerOn = on;
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
        StartCoroutine(Flicker());
        foreach (var f in FindObjectsOfType<FlashlightItem>())
        {
            if (!f.isBeingUsed) continue;
            if (disableFlashlights) f.SwitchFlashlight(false);
            else if (flickerFlashlights) StartCoroutine(FlickerBulb(f));
        }
    }

    private IEnumerator Flicker()
    {
        for (var i = 0; i < 8; i++)
        {
            foreach (var l in allPoweredLights) if (l != null) l.enabled = lightsPowered && (i % 2 == 1 || Random.value > 0.6f);
            yield return new WaitForSeconds(0.12f);
        }
        foreach (var l in allPoweredLights) if (l != null) l.enabled = lightsPowered;
    }

    private IEnumerator FlickerBulb(FlashlightItem f)
    {
        for (var i = 0; i < 6 && f != null; i++)
        {
            if (f.flashlightBulb != null) f.flashlightBulb.enabled = i % 2 == 1;
            yield return new WaitForSeconds(0.1f);
        }
        if (f != null && f.flashlightBulb != null) f.flashlightBulb.enabled = f.isBeingUsed;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public SelectableLevel currentLevel;
    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public float lengthOfHours = 60f;
    public int numberOfHours = 18;
    public float totalTime;
    public int hour;
    public bool currentDayTimeStarted;
    public bool insideLighting;

    public float shipLeaveAutomaticallyTime = 0.996f;
    public int votesForShipToLeaveEarly;
    public bool shipLeavingAlertCalled;

    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public int daysUntilDeadline = 3;
    public float timeUntilDeadline;

    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float currentWeatherVariable;
    public float currentWeatherVariable2;
    public WeatherEffect[] effects = new WeatherEffect[0];
    public MeteorShowers MeteorWeather;

    private float dayStartGlobalTime;
    private LevelWeatherType weatherSet = LevelWeatherType.None;

    public void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
        timeUntilDeadline = daysUntilDeadline * totalTime;
    }

    public void OnDestroy() { if (Instance == this) Instance = null; }

    public void Update()
    {
        totalTime = lengthOfHours * numberOfHours;
        if (currentLevelWeather != weatherSet) SetWeatherVariables();
        var sor = StartOfRound.Instance;
        if (!currentDayTimeStarted || sor == null || sor.shipIsLeaving) return;
        var dt = Time.deltaTime * globalTimeSpeedMultiplier;
        globalTime += dt;
        timeUntilDeadline = Mathf.Max(0f, timeUntilDeadline - dt);
        UpdateClock();
        if (normalizedTimeOfDay >= shipLeaveAutomaticallyTime && sor.shipHasLanded) sor.ShipLeave();
    }

    private void UpdateClock()
    {
        var mult = currentLevel != null ? currentLevel.DaySpeedMultiplier : 1f;
        currentDayTime = Mathf.Clamp((globalTime - dayStartGlobalTime) * mult, 0f, totalTime);
        normalizedTimeOfDay = totalTime > 0f ? currentDayTime / totalTime : 0f;
        hour = Mathf.FloorToInt(normalizedTimeOfDay * numberOfHours);
        daysUntilDeadline = Mathf.CeilToInt(timeUntilDeadline / Mathf.Max(1f, totalTime));
    }

    public void StartDay(SelectableLevel level)
    {
        currentLevel = level;
        dayStartGlobalTime = globalTime;
        shipLeaveAutomaticallyTime = 0.996f;
        votesForShipToLeaveEarly = 0;
        shipLeavingAlertCalled = false;
        insideLighting = false;
        currentLevelWeather = level.currentWeather;
        SetWeatherVariables();
        if (MeteorWeather != null) MeteorWeather.ResetMeteorWeather();
        currentDayTimeStarted = level.planetHasTime;
        UpdateClock();
    }

    /// <summary>The day is over: one day less to the deadline; at the deadline a met quota is raised.</summary>
    public void EndDay()
    {
        currentDayTimeStarted = false;
        DisableAllWeather(true);
        if (MeteorWeather != null) MeteorWeather.ResetMeteorWeather();
        if (HUDManager.Instance != null && HUDManager.Instance.shipLeavingEarlyIcon != null) HUDManager.Instance.shipLeavingEarlyIcon.enabled = false;
        daysUntilDeadline = Mathf.Max(0, Mathf.CeilToInt(timeUntilDeadline / Mathf.Max(1f, totalTime)) - 1);
        if (daysUntilDeadline == 0)
        {
            if (quotaFulfilled >= profitQuota)
            {
                timesFulfilledQuota++;
                quotaFulfilled -= profitQuota;
                // Here the quota always rises by 100 plus 50 per quota met (130 becomes 280 after
                // the first), while the game raises it along a curve with a random part.
                profitQuota += 100 + 50 * timesFulfilledQuota;
            }
            daysUntilDeadline = 3;
        }
        timeUntilDeadline = daysUntilDeadline * totalTime;
    }

    public void SyncTimeClientRpc(float time, int deadline)
    {
        // This plain method sets the clock only on the PC that calls it, whereas a Netcode
        // ClientRpc would be sent from the server to every client.
        globalTime = time;
        timeUntilDeadline = deadline;
        UpdateClock();
    }

    public void SetShipLeaveEarlyClientRpc(float timeToLeaveEarly, int votes)
    {
        shipLeaveAutomaticallyTime = timeToLeaveEarly;
        votesForShipToLeaveEarly = votes;
        shipLeavingAlertCalled = true;
        if (HUDManager.Instance != null && HUDManager.Instance.shipLeavingEarlyIcon != null) HUDManager.Instance.shipLeavingEarlyIcon.enabled = true;
    }

    public void SetBeginMeteorShowerClientRpc()
    {
        if (MeteorWeather != null) MeteorWeather.SetStartMeteorShower();
    }

    public void DisableAllWeather(bool deactivateObjects = false)
    {
        foreach (var e in effects)
        {
            if (e == null) continue;
            e.effectEnabled = false;
            if (deactivateObjects && e.effectObject != null) e.effectObject.SetActive(false);
        }
    }

    /// <summary>Outside, today's weather shows.</summary>
    public void EnableCurrentWeather()
    {
        var i = (int)currentLevelWeather;
        if (i < 0 || i >= effects.Length || effects[i] == null) return;
        effects[i].effectEnabled = true;
        if (effects[i].effectObject != null) effects[i].effectObject.SetActive(true);
    }

    // Weather starts with its own numbers: the flood's start level (m) and rise (m per game minute).
    private void SetWeatherVariables()
    {
        weatherSet = currentLevelWeather;
        DisableAllWeather(true);
        // This stub fixes the flood's numbers at -4 and 0.5, while the game takes the weather
        // variables from the level's own weather entry.
        currentWeatherVariable = currentLevelWeather == LevelWeatherType.Flooded ? -4f : 0f;
        currentWeatherVariable2 = currentLevelWeather == LevelWeatherType.Flooded ? 0.5f : 0f;
        var local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase && (local == null || !local.isInsideFactory)) EnableCurrentWeather();
    }
}
