// Stand-in only (not a game class): builds the game's world in code and drives it for the
// launcher and the tests. Build() makes the managers, two moons with their enemy and item lists,
// four player slots and the ship in orbit; Land() loads the moon's outside (exits, AI nodes) and
// lets StartOfRound land (interior, hazards, scrap, clock); TakeOff() and LeaveGame() end it.
// The small doings (move a player, send one inside, kill one, give an item...) act through the
// game's own classes.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace GameStandIn
{
    public static class Moon
    {
        /// <summary>The interior's floor height; everything below FacilityY + 100 is inside.</summary>
        public const float FacilityY = -200f;
        public static readonly Vector3 ShipPosition = Vector3.zero;
        public static readonly Vector3 MainEntranceOutside = new Vector3(0f, 0f, 60f);
        public static readonly Vector3[] FireExitsOutside = { new Vector3(40f, 0f, 80f), new Vector3(-40f, 0f, 80f) };
        public static readonly string[] PlayerNames = { "Alex", "Blair", "Casey", "Drew" };
        public const ulong FirstSteamId = 76561198000000001UL;

        private static readonly List<Object> s_Owned = new List<Object>();
        private static readonly Dictionary<string, AudioClip> s_Clips = new Dictionary<string, AudioClip>();
        private static GameObject s_Scene;
        private static Material s_Wall;

        public static bool Built => StartOfRound.Instance != null;
        public static PlayerControllerB Local => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        public static PlayerControllerB Player(int slot) => StartOfRound.Instance.allPlayerScripts[slot];
        public static Terminal Terminal => Object.FindObjectOfType<Terminal>();

        // ================= the world =================

        /// <summary>Makes the game: managers, moons, items, enemies, four player slots (slot 0 is
        /// this PC's player until Netcode says otherwise) and the ship in orbit.</summary>
        public static void Build()
        {
            if (Built) LeaveGame();
            s_Clips.Clear();
            s_Wall = Own(new Material(Shader.Find("HDRP/Lit")) { name = "ConcreteWall" });

            var gnm = Make("GameNetworkManager").AddComponent<GameNetworkManager>();
            var settings = Make("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
            settings.playerInput.actions = Controls();
            Make("HUDManager").AddComponent<HUDManager>().shipLeavingEarlyIcon = Make("ShipLeavingEarlyIcon").AddComponent<UnityEngine.UI.Image>();
            HUDManager.Instance.shipLeavingEarlyIcon.enabled = false;

            var tod = Make("TimeOfDay").AddComponent<TimeOfDay>();
            BuildWeather(tod);
            var rm = Make("RoundManager").AddComponent<RoundManager>();
            rm.dungeonGenerator = Make("DungeonGenerator").AddComponent<DunGen.RuntimeDungeon>();
            rm.dungeonFlowTypes = new[] { Flow("Facility", 3, 3, 1), Flow("Manor", 4, 2, 2) };
            var fog = Make("IndoorFog");
            rm.indoorFog = fog.AddComponent<LocalVolumetricFog>();
            fog.SetActive(false);
            rm.quicksandPrefab = Prefab("Quicksand", go =>
            {
                go.AddComponent<QuicksandTrigger>();
                go.AddComponent<BoxCollider>().isTrigger = true;
            });

            var sor = Make("StartOfRound").AddComponent<StartOfRound>();
            sor.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
            sor.allItemsList = BuildItems();
            sor.footstepSurfaces = new[] { new FootstepSurface { surfaceTag = "Concrete", clips = new[] { Clip("FootstepConcrete1", 0.4f), Clip("FootstepConcrete2", 0.4f), Clip("FootstepConcrete3", 0.4f) } } };
            sor.creakOpenDoorMetal = new[] { Clip("DoorCreakMetal", 1.5f) };
            sor.creakOpenDoorWooden = new[] { Clip("DoorCreakWood", 1.5f) };
            // The interior's sounds are loaded with the game, before any interior is built.
            foreach (var (name, length) in new[] { ("DoorKnockShut", 0.6f), ("VentCrawl", 2f), ("SteamBlow", 2f), ("ValveBurst", 1.5f), ("BreakerSwitch", 0.5f) })
                Clip(name, length);
            sor.levels = BuildLevels(sor.allItemsList);
            sor.ChangeLevel(0);
            BuildShip(sor);
            BuildPlayers(sor);
            sor.occlusionCuller = Make("OcclusionCuller").AddComponent<AdjacentRoomCullingModified>();
            sor.SetLocalPlayer(sor.allPlayerScripts[0]);
            gnm.localPlayerController = sor.allPlayerScripts[0];
        }

        /// <summary>Lands on a moon (by levelID): its outside is loaded, then the ship lands.</summary>
        public static void Land(int levelID = -1)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || !sor.inShipPhase) return;
            if (levelID >= 0) sor.ChangeLevel(levelID);
            LoadScene(sor.currentLevel);
            sor.StartGame();
        }

        /// <summary>The ship leaves; it is in orbit again StartOfRound.shipLeaveTime seconds later.</summary>
        public static void TakeOff() => StartOfRound.Instance?.ShipLeave();

        /// <summary>Back to the main menu: the whole game is torn down.</summary>
        public static void LeaveGame()
        {
            UnloadScene();
            var gen = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null ? RoundManager.Instance.dungeonGenerator.Generator : null;
            if (gen?.Root != null) Object.DestroyImmediate(gen.Root);
            foreach (var e in Object.FindObjectsOfType<EnemyAI>()) Object.DestroyImmediate(e.gameObject);
            foreach (var i in Object.FindObjectsOfType<GrabbableObject>()) Object.DestroyImmediate(i.gameObject);
            foreach (var o in s_Owned.ToArray()) if (o != null) Object.DestroyImmediate(o);
            s_Owned.Clear();
            s_Clips.Clear();
        }

        // ================= the doings =================

        public static void MovePlayer(int slot, Vector3 position) => Player(slot).TeleportPlayer(position);

        public static void TurnPlayer(int slot, float yaw) => Player(slot).transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        /// <summary>Through an outside door (main = 0); null when done, else why not.</summary>
        public static string SendInside(int slot, int entranceId = 0) => UseDoor(slot, entranceId, true);

        /// <summary>Through an inside door (main = 0); null when done, else why not.</summary>
        public static string SendOutside(int slot, int entranceId = 0) => UseDoor(slot, entranceId, false);

        private static string UseDoor(int slot, int entranceId, bool toBuilding)
        {
            var p = Player(slot);
            if (p.isPlayerDead || !p.isPlayerControlled) return "that player isn't playing";
            var door = Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding == toBuilding);
            if (door == null) return "no such door here";
            var trigger = door.GetComponentInChildren<InteractTrigger>(true);
            if (trigger != null && !trigger.interactable) return "the door can't be used";
            p.TeleportPlayer(door.entrancePoint.position);
            if (p.IsLocalPlayer) door.TeleportPlayer();
            else door.TeleportPlayerServerRpc(slot);
            return p.isInsideFactory == toBuilding ? null : "the door leads nowhere";
        }

        /// <summary>Sets the inside flag alone, as a fault would (the body stays where it is).</summary>
        public static void SetInsideFlag(int slot, bool inside) => Player(slot).isInsideFactory = inside;

        public static void KillPlayer(int slot) => Player(slot).KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);

        /// <summary>A new item of that name in their hands (the one held before goes to a pocket).</summary>
        public static GrabbableObject GiveItem(int slot, string itemName)
        {
            var p = Player(slot);
            var item = StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i => string.Equals(i.itemName, itemName, StringComparison.OrdinalIgnoreCase));
            if (item == null || p.isPlayerDead) return null;
            var go = Object.Instantiate(item.spawnPrefab, p.transform.position + Vector3.up, Quaternion.identity);
            var no = go.GetComponent<NetworkObject>();
            if (no != null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) no.Spawn();
            var grab = go.GetComponent<GrabbableObject>();
            if (item.isScrap) grab.SetScrapValue(UnityEngine.Random.Range(item.minValue, item.maxValue + 1) * 2 / 5);
            grab.isInFactory = p.isInsideFactory;
            if (!p.GrabObject(grab)) { Object.Destroy(go); return null; }
            return grab;
        }

        /// <summary>Switches the first flashlight they carry.</summary>
        public static bool SwitchFlashlight(int slot, bool on)
        {
            var f = Player(slot).ItemSlots.OfType<FlashlightItem>().FirstOrDefault(x => x != null);
            if (f == null) return false;
            f.SwitchFlashlight(on);
            return f.isBeingUsed == on;
        }

        public static bool SwitchWalkie(int slot, bool on)
        {
            var w = Player(slot).ItemSlots.OfType<WalkieTalkie>().FirstOrDefault(x => x != null);
            if (w == null) return false;
            w.SwitchWalkieTalkieOn(on);
            return w.isBeingUsed == on;
        }

        /// <summary>This PC's player starts (or stops) using the ship's terminal.</summary>
        public static void OpenTerminal(bool open = true)
        {
            var t = Terminal;
            if (t == null) return;
            if (open) t.BeginUsingTerminal(); else t.QuitTerminal();
        }

        /// <summary>This PC's player opens or closes the game's own quick menu.</summary>
        public static void OpenQuickMenu(bool open)
        {
            var q = Local != null ? Local.quickMenuManager : null;
            if (q == null) return;
            if (open) q.OpenQuickMenu(); else q.CloseQuickMenu();
        }

        /// <summary>The nearest enemy on their side takes hold of them (a Bracken is brought in when
        /// none is there); unless freed, the grab kills them after the given seconds.</summary>
        public static EnemyAI Grab(int slot, float seconds)
        {
            var p = Player(slot);
            var rm = RoundManager.Instance;
            if (p.isPlayerDead || rm == null) return null;
            var e = rm.SpawnedEnemies.Where(x => x != null && !x.isEnemyDead && x.isOutside != p.isInsideFactory)
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            if (e == null)
            {
                var type = StartOfRound.Instance.levels.SelectMany(l => l.Enemies).Select(s => s.enemyType)
                    .FirstOrDefault(t => t.enemyPrefab.GetComponent<FlowermanAI>() != null);
                if (type == null) return null;
                var at = p.transform.position + p.transform.forward * 1.5f;
                var yaw = p.transform.eulerAngles.y + 180f;
                // Only the host spawns enemies; a client gets its own copy of one (as it sees the host's).
                if (rm.IsServer) e = ((NetworkObject)rm.SpawnEnemyGameObject(at, yaw, -1, type)).GetComponent<EnemyAI>();
                else e = Object.Instantiate(type.enemyPrefab, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<EnemyAI>();
            }
            e.transform.position = p.transform.position + p.transform.forward * 0.8f;
            e.GrabPlayer(p, seconds);
            return e;
        }

        // ================= the ground rules other classes use =================

        public static bool InsideFacility(Vector3 p) => p.y < FacilityY + 100f;

        /// <summary>A point on the floor for p (seen from near): inside, on the interior's floor
        /// within its rooms; outside, on the ground.</summary>
        public static Vector3 OnFloor(Vector3 near, Vector3 p)
        {
            if (!InsideFacility(near)) return new Vector3(p.x, 0f, p.z);
            var dungeon = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null
                ? RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon : null;
            var tiles = dungeon != null ? dungeon.AllTiles.Where(t => t != null).ToList() : new List<DunGen.Tile>();
            if (tiles.Count == 0) return new Vector3(p.x, FacilityY, p.z);
            var box = tiles[0].Bounds;
            foreach (var t in tiles) box.Encapsulate(t.Bounds);
            return new Vector3(Mathf.Clamp(p.x, box.min.x + 1f, box.max.x - 1f), FacilityY, Mathf.Clamp(p.z, box.min.z + 1f, box.max.z - 1f));
        }

        // ================= building =================

        internal static T Own<T>(T o) where T : Object { s_Owned.Add(o); return o; }

        private static GameObject Make(string name, Transform parent = null, Vector3? at = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            else s_Owned.Add(go);
            if (at.HasValue) go.transform.position = at.Value;
            return go;
        }

        internal static GameObject Child(GameObject parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPos;
            return go;
        }

        /// <summary>A named clip of that length (one per name).</summary>
        internal static AudioClip Clip(string name, float seconds)
        {
            if (s_Clips.TryGetValue(name, out var c) && c != null) return c;
            // Each clip has the requested length in samples at 44100 per second on one channel,
            // but its samples are never written, so it plays silence (for example, 0.5 seconds
            // gives 22050 samples of zeros). Only the clip's length and name stand for the sound.
            c = Own(AudioClip.Create(name, Mathf.RoundToInt(seconds * 44100f), 1, 44100, false));
            return s_Clips[name] = c;
        }

        /// <summary>A prefab asset built by fill: not in the scene, copied by Instantiate.</summary>
        private static GameObject Prefab(string name, Action<GameObject> fill)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            s_Owned.Add(go);
            fill(go);
            Frames.MakeAsset(go);
            go.SetActive(true);
            return go;
        }

        internal static Material WallMaterial => s_Wall;

        private static InputActionAsset Controls()
        {
            var asset = Own(ScriptableObject.CreateInstance<InputActionAsset>());
            var map = asset.AddActionMap("Movement");
            var move = map.AddAction("Move", InputActionType.Value);
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            map.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");
            map.AddAction("Crouch", InputActionType.Button, "<Keyboard>/leftCtrl");
            asset.Enable();
            return asset;
        }

        private static IndoorMapType Flow(string name, int wide, int longRooms, int fireExits)
        {
            var f = Own(ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>());
            f.name = name;
            f.roomsWide = wide;
            f.roomsLong = longRooms;
            f.fireExits = fireExits;
            return new IndoorMapType { dungeonFlow = f, MapTileSize = 1f };
        }

        private static void BuildWeather(TimeOfDay tod)
        {
            var names = Enum.GetNames(typeof(LevelWeatherType)).Where(n => n != "None").ToArray();
            tod.effects = new WeatherEffect[names.Length];
            for (var i = 0; i < names.Length; i++)
            {
                var go = Child(tod.gameObject, names[i] + "Weather", Vector3.zero);
                go.SetActive(false);
                tod.effects[i] = new WeatherEffect { name = names[i], effectObject = go };
            }
            var storm = tod.effects[(int)LevelWeatherType.Stormy].effectObject.AddComponent<StormyWeather>();
            storm.strikeSFX = new[] { Clip("Thunder1", 4f), Clip("Thunder2", 5f) };
            storm.thunderAudio = storm.gameObject.AddComponent<AudioSource>();
            tod.effects[(int)LevelWeatherType.Flooded].effectObject.AddComponent<FloodWeather>();
            tod.MeteorWeather = Child(tod.gameObject, "MeteorShowers", Vector3.zero).AddComponent<MeteorShowers>();
        }

        // ---- items ----

        private static AllItemsList BuildItems()
        {
            var list = Own(ScriptableObject.CreateInstance<AllItemsList>());
            list.itemsList.Add(Item<FlashlightItem>("Flashlight", false, 0, 0, 15, 1.0f, "DropMetalLight", 140f, f =>
            {
                f.flashlightBulb = Child(f.gameObject, "Bulb", new Vector3(0f, 0f, 0.2f)).AddComponent<Light>();
                f.flashlightBulbGlow = Child(f.gameObject, "BulbGlow", new Vector3(0f, 0f, 0.2f)).AddComponent<Light>();
                f.flashlightBulb.enabled = f.flashlightBulbGlow.enabled = false;
            }));
            list.itemsList.Add(Item<WalkieTalkie>("Walkie-talkie", false, 0, 0, 12, 1.0f, "DropPlastic", 820f, w =>
            {
                w.thisAudio = w.gameObject.AddComponent<AudioSource>();
                w.startTransmissionSFX = new[] { Clip("WalkieStaticStart", 0.6f), Clip("WalkieStaticStart2", 0.6f) };
                w.talkingOnWalkieTalkieNotHeldSFX = Clip("WalkieTalkNotHeld", 1f);
                w.switchWalkieTalkiePowerOn = Clip("WalkieOn", 0.3f);
            }));
            list.itemsList.Add(Item<GrabbableObject>("Shovel", false, 0, 0, 30, 1.08f, "DropMetalShovel", 0f, null));
            list.itemsList.Add(Item<GrabbableObject>("Brass bell", true, 120, 200, 0, 1.2f, "DropMetalBell", 0f, null));
            list.itemsList.Add(Item<GrabbableObject>("Gold bar", true, 250, 525, 0, 1.77f, "DropMetalHeavy", 0f, null));
            list.itemsList.Add(Item<GrabbableObject>("Old clock", true, 60, 150, 0, 1.1f, "DropPlastic", 0f, null));
            list.itemsList.Add(Item<LungProp>("Apparatus", true, 200, 200, 0, 1.31f, "DropMetalHeavy", 0f, l =>
            {
                l.gameObject.AddComponent<AudioSource>();
                l.removeFromMachineSFX = Clip("ApparatusRemove", 3f);
                l.disconnectSFX = Clip("ApparatusDisconnect", 1f);
            }));
            for (var i = 0; i < list.itemsList.Count; i++) list.itemsList[i].itemId = i;
            return list;
        }

        private static Item Item<T>(string name, bool scrap, int min, int max, int credits, float weight, string drop, float battery, Action<T> fill)
            where T : GrabbableObject
        {
            var item = Own(ScriptableObject.CreateInstance<Item>());
            item.name = item.itemName = name;
            item.isScrap = scrap;
            item.minValue = min;
            item.maxValue = max;
            item.creditsWorth = credits;
            item.weight = weight;
            item.requiresBattery = battery > 0f;
            item.batteryUsage = battery;
            item.dropSFX = Clip(drop, 0.5f);
            item.grabSFX = Clip("Grab" + name.Replace(" ", "").Replace("-", ""), 0.3f);
            item.spawnPrefab = Prefab(name.Replace(" ", ""), go =>
            {
                go.layer = LayerMask.NameToLayer("Props");
                go.AddComponent<NetworkObject>();
                go.AddComponent<MeshRenderer>().sharedMaterial = s_Wall;
                var g = go.AddComponent<T>();
                g.itemProperties = item;
                fill?.Invoke(g);
            });
            return item;
        }

        // ---- enemies and moons ----

        private static SelectableLevel[] BuildLevels(AllItemsList items)
        {
            var bracken = Enemy<FlowermanAI>("Bracken", false, false, 3f, 4f, true, a =>
            {
                a.angerSFX = Clip("Angered", 2f);
                a.growlSFX = Clip("Growl1", 1.5f);
                a.crackNeckSFX = Clip("CrackNeck", 0.8f);
            });
            var ghost = Enemy<DressGirlAI>("Ghost girl", false, false, 2f, 3f, false, a =>
            {
                a.breathingSFX = Clip("Breathing", 3f);
                a.giggleSFX = new[] { Clip("Giggle1", 1.5f), Clip("Giggle2", 1.2f) };
                a.skipWalkSFX = Clip("SkipWalk", 2f);
            });
            var nutcracker = Enemy<NutcrackerEnemyAI>("Nutcracker", false, false, 1f, 3f, true, a =>
            {
                a.reloadSFX = Clip("GunReload", 1.5f);
                a.torsoFinishTurningClips = new[] { Clip("TorsoFinishTurning", 0.7f) };
                a.kickSFX = Clip("Kick", 0.5f);
            });
            var thumper = Enemy<CrawlerAI>("Thumper", false, false, 3f, 5f, true, a =>
            {
                a.longRoarSFX = Clip("LongRoar", 2.5f);
                a.shortRoar = Clip("ShortRoar", 1f);
                a.hitWallSFX = new[] { Clip("HitWall", 0.6f) };
                a.enemyType.audioClips = new[] { Clip("CrawlerFootstep1", 0.3f), Clip("CrawlerFootstep2", 0.3f) };
            });
            var jester = Enemy<JesterAI>("Jester", false, false, 3f, 3f, false, a =>
            {
                a.popGoesTheWeaselTheme = Clip("PopGoesTheWeasel", 20f);
                a.screamingSFX = Clip("Screaming", 6f);
                a.popUpSFX = Clip("JesterPopUp", 1f);
            });
            var coil = Enemy<SpringManAI>("Coil-head", false, false, 1f, 3.5f, false, a =>
            {
                a.springNoises = new[] { Clip("SpringNoise1", 0.8f), Clip("SpringNoise2", 0.8f) };
                a.footstepSFX = new[] { Clip("SpringFootstep1", 0.4f) };
            });
            var dog = Enemy<MouthDogAI>("Eyeless dog", true, false, 2f, 6f, true, a =>
            {
                a.screamSFX = Clip("DogHowl", 3f);
                a.breathingSFX = Clip("DogBreathing", 4f);
            });
            var giant = Enemy<ForestGiantAI>("Forest keeper", true, false, 3f, 3f, true, a =>
            {
                a.stompSFX = new[] { Clip("GiantStomp1", 1f), Clip("GiantStomp2", 1f) };
                a.farWideSFX = Clip("DistantRumble", 5f);
            });
            var bees = Enemy<RedLocustBees>("Circuit bees", true, true, 1f, 4f, false, a => a.angryBuzz = Clip("BeesAngry", 3f));
            var birds = Enemy<DoublewingAI>("Manticoil", true, true, 1f, 4f, true, a => a.birdScreechSFX = new[] { Clip("BirdScreech", 1f) });

            var turret = Prefab("TurretContainer", go =>
            {
                go.AddComponent<NetworkObject>();
                var t = go.AddComponent<Turret>();
                t.mainAudio = go.AddComponent<AudioSource>();
                t.chargingSFX = Clip("TurretCharge", 1.5f);
                t.detectPlayerSFX = Clip("TurretDetect", 0.5f);
                t.firingSFX = Clip("TurretFire", 0.2f);
                t.berserkSFX = Clip("TurretBerserk", 2f);
                go.AddComponent<MeshRenderer>().sharedMaterial = s_Wall;
            });
            var mine = Prefab("Landmine", go =>
            {
                go.AddComponent<NetworkObject>();
                var m = go.AddComponent<Landmine>();
                m.mineAudio = go.AddComponent<AudioSource>();
                m.mineTrigger = Clip("MineTrigger", 0.5f);
                m.minePress = Clip("MineBeep", 0.3f);
                m.mineDetonate = Clip("MineDetonate", 2f);
            });
            var spikes = Prefab("SpikeRoofTrapHazard", go =>
            {
                go.AddComponent<NetworkObject>();
                var s = go.AddComponent<SpikeRoofTrap>();
                s.spikeTrapAnimator = go.AddComponent<Animator>();
                s.spikeTrapAudio = go.AddComponent<AudioSource>();
                s.spikeTrapSlamSFX = Clip("SpikeSlam", 1f);
            });
            IndoorMapHazard Hazard(GameObject prefab, int count)
            {
                var t = Own(ScriptableObject.CreateInstance<IndoorMapHazardType>());
                t.name = prefab.name;
                t.prefabToSpawn = prefab;
                return new IndoorMapHazard { hazardType = t, count = count };
            }
            List<SpawnableEnemyWithRarity> List(params (EnemyType, int)[] xs) => xs.Select(x => new SpawnableEnemyWithRarity { enemyType = x.Item1, rarity = x.Item2 }).ToList();
            var scrap = items.itemsList.Where(i => i.isScrap && i.itemName != "Apparatus")
                .Select(i => new SpawnableItemWithRarity { spawnableItem = i, rarity = 30 }).ToList();

            var first = Own(ScriptableObject.CreateInstance<SelectableLevel>());
            first.name = first.sceneName = "Level1Experimentation";
            first.PlanetName = "1 Experimentation";
            first.levelID = 0;
            first.riskLevel = "B";
            first.Enemies = List((bracken, 20), (thumper, 30), (jester, 10), (coil, 20), (nutcracker, 15), (ghost, 10));
            first.OutsideEnemies = List((dog, 30), (giant, 20));
            first.DaytimeEnemies = List((bees, 30), (birds, 40));
            first.spawnableScrap = scrap;
            first.indoorMapHazards = new[] { Hazard(turret, 1), Hazard(mine, 2) };
            first.spawnableMapObjects = new[] { new SpawnableMapObject { prefabToSpawn = spikes, count = 1 } };
            first.dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 300 }, new IntWithRarity { id = 1, rarity = 60 } };

            var second = Own(ScriptableObject.CreateInstance<SelectableLevel>());
            second.name = second.sceneName = "Level2Assurance";
            second.PlanetName = "2 Assurance";
            second.levelID = 1;
            second.riskLevel = "D";
            second.DaySpeedMultiplier = 1.1f;
            second.Enemies = List((thumper, 30), (coil, 20), (ghost, 10));
            second.OutsideEnemies = List((dog, 30));
            second.DaytimeEnemies = List((birds, 40));
            second.spawnableScrap = scrap;
            second.indoorMapHazards = new[] { Hazard(turret, 2), Hazard(mine, 3) };
            second.dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 100 }, new IntWithRarity { id = 1, rarity = 100 } };
            return new[] { first, second };
        }

        private static EnemyType Enemy<T>(string name, bool outside, bool day, float power, float speed, bool canDie, Action<T> sounds) where T : EnemyAI
        {
            var type = Own(ScriptableObject.CreateInstance<EnemyType>());
            type.name = type.enemyName = name;
            type.isOutsideEnemy = outside;
            type.isDaytimeEnemy = day;
            type.PowerLevel = power;
            type.canDie = canDie;
            type.enemyPrefab = Prefab(name.Replace(" ", "").Replace("-", ""), go =>
            {
                go.layer = LayerMask.NameToLayer("Enemies");
                var no = go.AddComponent<NetworkObject>();
                var ai = go.AddComponent<T>();
                ai.thisNetworkObject = no;
                ai.enemyType = type;
                ai.agent = go.AddComponent<NavMeshAgent>();
                ai.agent.speed = speed;
                ai.creatureAnimator = go.AddComponent<Animator>();
                ai.creatureVoice = Child(go, "CreatureVoice", Vector3.up).AddComponent<AudioSource>();
                ai.creatureSFX = Child(go, "CreatureSFX", Vector3.up).AddComponent<AudioSource>();
                ai.eye = Child(go, "Eye", Vector3.up * 1.5f).transform;
                var dot = Child(go, "MapDot", Vector3.up * 3f);
                dot.layer = LayerMask.NameToLayer("MapRadar");
                // This MeshFilter is given no mesh, so the radar dot's renderer has nothing to
                // draw.
                dot.AddComponent<MeshFilter>();
                dot.AddComponent<MeshRenderer>().sharedMaterial = s_Wall;
                ai.enemyBehaviourStates = new[]
                {
                    new EnemyBehaviourState { name = "Roaming" },
                    new EnemyBehaviourState { name = "Searching" },
                    new EnemyBehaviourState { name = "Chasing" },
                };
                sounds(ai);
            });
            return type;
        }

        // ---- the ship and the crew ----

        private static void BuildShip(StartOfRound sor)
        {
            var ship = Make("HangarShip", null, ShipPosition);
            sor.elevatorTransform = ship.transform;
            sor.middleOfShipNode = Child(ship, "MiddleOfShip", Vector3.zero).transform;
            sor.playerSpawnPositions = Enumerable.Range(0, 4).Select(i => Child(ship, "SpawnPosition" + i, new Vector3(-3f + 2f * i, 0f, -1f)).transform).ToArray();
            sor.shipInnerRoomBounds = new Bounds(ShipPosition + new Vector3(0f, 2f, 0f), new Vector3(12f, 4f, 8f));
            var lights = Child(ship, "ShipLights", new Vector3(0f, 3.5f, 0f));
            sor.shipRoomLights = lights.AddComponent<ShipLights>();
            sor.shipRoomLights.lights = new[] { Child(lights, "LightA", Vector3.left * 3f).AddComponent<Light>(), Child(lights, "LightB", Vector3.right * 3f).AddComponent<Light>() };
            var doorGo = Child(ship, "HangarDoor", new Vector3(0f, 0f, 4f));
            var door = doorGo.AddComponent<HangarShipDoor>();
            door.shipDoorsAnimator = doorGo.AddComponent<Animator>();
            sor.shipDoorAudioSource = doorGo.AddComponent<AudioSource>();
            var blocker = Child(doorGo, "DoorBlocker", new Vector3(0f, 1.5f, 0f));
            blocker.layer = LayerMask.NameToLayer("Colliders");
            var box = blocker.AddComponent<BoxCollider>();
            box.size = new Vector3(4f, 3f, 0.2f);
            box.enabled = false;
            door.doorBlocker = box;
            Child(ship, "Terminal", new Vector3(5f, 0f, -3f)).AddComponent<Terminal>();
        }

        private static void BuildPlayers(StartOfRound sor)
        {
            var container = Make("PlayersContainer");
            sor.PlayersContainer = container.transform;
            var players = new PlayerControllerB[4];
            for (var i = 0; i < players.Length; i++)
            {
                var go = Child(container, i == 0 ? "Player" : "Player (" + i + ")", sor.playerSpawnPositions[i].position);
                go.layer = LayerMask.NameToLayer("Player");
                var p = go.AddComponent<PlayerControllerB>();
                p.playerClientId = p.actualClientId = (ulong)i;
                p.playerSteamId = FirstSteamId + (ulong)i;
                p.playerUsername = PlayerNames[i];
                p.thisController = go.AddComponent<CharacterController>();
                var cam = Child(go, "MainCamera", new Vector3(0f, 1.6f, 0f));
                cam.tag = "MainCamera";
                p.gameplayCamera = cam.AddComponent<Camera>();
                p.gameplayCamera.fieldOfView = 66f;
                p.gameplayCamera.enabled = false;
                p.helmetLight = Child(cam, "HelmetLight", Vector3.zero).AddComponent<Light>();
                p.helmetLight.enabled = false;
                p.movementAudio = Child(go, "MovementAudio", Vector3.zero).AddComponent<AudioSource>();
                var body = Child(go, "PlayerBody", new Vector3(0f, 1f, 0f));
                body.layer = go.layer;
                body.AddComponent<MeshRenderer>().sharedMaterial = s_Wall;
                p.quickMenuManager = Child(go, "QuickMenu", Vector3.zero).AddComponent<QuickMenuManager>();
                p.isInHangarShipRoom = p.isInElevator = true;
                players[i] = p;
            }
            players[0].isPlayerControlled = true;
            sor.allPlayerScripts = players;
            sor.allPlayerObjects = players.Select(p => p.gameObject).ToArray();
        }

        // ---- the moon's outside ----

        private static void LoadScene(SelectableLevel level)
        {
            UnloadScene();
            s_Scene = Make("Level (" + level.PlanetName + ")");
            var rm = RoundManager.Instance;
            rm.mapPropsContainer = Child(s_Scene, "MapPropsContainer", Vector3.zero);
            foreach (var x in new[] { -40f, -20f, 0f, 20f, 40f })
                foreach (var z in new[] { 12f, 30f, 48f })
                    Child(s_Scene, "OutsideAINode", new Vector3(x, 0f, z)).tag = "OutsideAINode";
            OutsideExit(0, MainEntranceOutside);
            for (var i = 0; i < FireExitsOutside.Length; i++) OutsideExit(i + 1, FireExitsOutside[i]);
        }

        // An exit in the building's face, which looks toward the ship (-z).
        private static void OutsideExit(int id, Vector3 at)
        {
            var go = Child(s_Scene, id == 0 ? "MainEntrance" : "FireExit" + id, at);
            go.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            InteriorBuilder.Exit(go, id, true, 1);
            var face = Child(s_Scene, "BuildingFace", at + new Vector3(0f, 4f, 0.3f));
            InteriorBuilder.Wall(face, new Vector3(14f, 8f, 0.6f));
        }

        /// <summary>The moon's outside goes (called when the ship is back in orbit).</summary>
        public static void UnloadScene()
        {
            if (s_Scene != null)
            {
                s_Owned.Remove(s_Scene);
                Object.DestroyImmediate(s_Scene);
            }
            s_Scene = null;
            var gen = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null ? RoundManager.Instance.dungeonGenerator.Generator : null;
            if (gen?.Root != null) Object.DestroyImmediate(gen.Root);
            if (gen != null) { gen.Root = null; gen.CurrentDungeon = null; }
        }
    }

    /// <summary>Builds the interior's pieces for DunGen's Generate, room by room.</summary>
    public sealed class InteriorBuilder
    {
        private readonly Transform _root;
        private readonly Vector3 _origin;
        private readonly float _size, _height;
        private readonly System.Random _rnd;

        public InteriorBuilder(Transform root, Vector3 origin, float roomSize, float roomHeight, System.Random rnd)
        {
            _root = root;
            _origin = origin;
            _size = roomSize;
            _height = roomHeight;
            _rnd = rnd;
        }

        private Vector3 Centre(int i, int j) => _origin + new Vector3((i + 0.5f) * _size, 0f, (j + 0.5f) * _size);

        private GameObject Piece(string name, Vector3 at) => Moon.Child(_root.gameObject, name, at - _root.position);

        /// <summary>A room with its light, AI nodes and the outer walls on the sides named.</summary>
        public DunGen.Tile Room(int i, int j, bool west, bool east, bool south, bool north)
        {
            var c = Centre(i, j);
            var go = Piece("Tile (" + i + "," + j + ")", c);
            var tile = go.AddComponent<DunGen.Tile>();
            tile.localBounds = new Bounds(new Vector3(0f, _height / 2f, 0f), new Vector3(_size, _height, _size));
            var light = Moon.Child(go, "PoweredLight", new Vector3(0f, _height - 0.5f, 0f));
            light.AddComponent<Light>();
            light.AddComponent<Animator>().SetBool("on", true);
            foreach (var (x, z) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                Moon.Child(go, "AINode", new Vector3(x * _size / 4f, 0f, z * _size / 4f)).tag = "AINode";
            var h = _size / 2f;
            if (west) Wall(Moon.Child(go, "Wall", new Vector3(-h - 0.3f, _height / 2f, 0f)), new Vector3(0.6f, _height, _size));
            if (east) Wall(Moon.Child(go, "Wall", new Vector3(h + 0.3f, _height / 2f, 0f)), new Vector3(0.6f, _height, _size));
            if (south) Wall(Moon.Child(go, "Wall", new Vector3(0f, _height / 2f, -h - 0.3f)), new Vector3(_size, _height, 0.6f));
            if (north) Wall(Moon.Child(go, "Wall", new Vector3(0f, _height / 2f, h + 0.3f)), new Vector3(_size, _height, 0.6f));
            return tile;
        }

        /// <summary>The wall between a room and its east (alongX) or north neighbour, with a door
        /// in the middle: an ordinary door, or a secure big door.</summary>
        public void Doorway(int i, int j, bool alongX, bool open, bool bigDoor)
        {
            var c = Centre(i, j);
            var at = alongX ? c + new Vector3(_size / 2f, 0f, 0f) : c + new Vector3(0f, 0f, _size / 2f);
            const float gap = 2.4f;
            var part = (_size - gap) / 2f;
            foreach (var side in new[] { -1f, 1f })
            {
                var off = (gap / 2f + part / 2f) * side;
                var w = Piece("Wall", at + (alongX ? new Vector3(0f, _height / 2f, off) : new Vector3(off, _height / 2f, 0f)));
                Wall(w, alongX ? new Vector3(0.4f, _height, part) : new Vector3(part, _height, 0.4f));
            }
            var go = Piece(bigDoor ? "BigDoor" : "Door", at);
            if (!alongX) go.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            go.AddComponent<NetworkObject>();
            var blockerGo = Moon.Child(go, "DoorBlocker", new Vector3(0f, 1.5f, 0f));
            blockerGo.layer = LayerMask.NameToLayer("Colliders");
            var blocker = blockerGo.AddComponent<BoxCollider>();
            blocker.size = new Vector3(0.2f, 3f, gap);
            if (bigDoor)
            {
                var big = go.AddComponent<TerminalAccessibleObject>();
                big.isBigDoor = true;
                big.objectCode = "b" + (char)('a' + _rnd.Next(26));
                big.doorBlocker = blocker;
                big.mapRadarAnimator = go.AddComponent<Animator>();
                big.SetDoorOpen(true);
                return;
            }
            var anim = go.AddComponent<AnimatedObjectTrigger>();
            anim.triggerAnimator = go.AddComponent<Animator>();
            anim.thisAudioSource = go.AddComponent<AudioSource>();
            anim.boolTrueAudio = StartOfRound.Instance.creakOpenDoorMetal.FirstOrDefault();
            anim.boolFalseAudio = Moon.Clip("DoorKnockShut", 0.6f);
            anim.boolValue = open;
            anim.triggerAnimator.SetBool(anim.animationString, open);
            var door = go.AddComponent<DoorLock>();
            door.doorTrigger = Moon.Child(go, "DoorTrigger", new Vector3(0f, 1f, 0f)).AddComponent<InteractTrigger>();
            door.doorTrigger.hoverTip = "Use door";
            door.doorBlocker = blocker;
            blocker.enabled = !open;
            Moon.Child(go, "DoorMesh", new Vector3(0f, 1.5f, 0f)).AddComponent<MeshRenderer>().sharedMaterial = Moon.WallMaterial;
        }

        /// <summary>An exit from the inside: main (id 0) in the first room's south wall, fire
        /// exits in a north wall.</summary>
        public void InsideExit(int id, int i, int j, bool north)
        {
            var c = Centre(i, j) + new Vector3(0f, 0f, (north ? 1f : -1f) * _size / 2f);
            var go = Piece(id == 0 ? "MainEntranceInside" : "FireExitInside" + id, c);
            go.transform.rotation = Quaternion.Euler(0f, north ? 180f : 0f, 0f);
            Exit(go, id, false, 0);
        }

        /// <summary>An exit door facing along its forward: where you come out, its trigger, its look.</summary>
        public static void Exit(GameObject go, int id, bool toBuilding, int reverbPreset)
        {
            go.AddComponent<NetworkObject>();
            var point = Moon.Child(go, "EntrancePoint", new Vector3(0f, 0f, 1.5f));
            var trigger = Moon.Child(go, "Trigger", new Vector3(0f, 1f, 0f));
            trigger.layer = LayerMask.NameToLayer("InteractableObject");
            trigger.AddComponent<InteractTrigger>().hoverTip = id == 0 ? "Enter: main" : "Enter: fire exit";
            var box = trigger.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1.5f, 2f, 0.5f);
            var mesh = Moon.Child(go, "DoorMesh", new Vector3(0f, 1.2f, 0f));
            mesh.AddComponent<MeshRenderer>().sharedMaterial = Moon.WallMaterial;
            var e = go.AddComponent<EntranceTeleport>();
            e.entranceId = id;
            e.isEntranceToBuilding = toBuilding;
            e.entrancePoint = point.transform;
            e.audioReverbPreset = reverbPreset;
        }

        /// <summary>A solid box that sight lines and probes hit, with a wall's look.</summary>
        public static void Wall(GameObject go, Vector3 size)
        {
            go.layer = LayerMask.NameToLayer("Room");
            go.AddComponent<BoxCollider>().size = size;
            var mesh = go.AddComponent<MeshFilter>();
            // The mesh gets only a name and bounds and no vertices, so the renderer draws nothing.
            // The BoxCollider on the Room layer is what stops sight lines and probes.
            mesh.sharedMesh = new Mesh { name = "WallBox", bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = Moon.WallMaterial;
        }

        public void Vent(int i, int j)
        {
            var c = Centre(i, j) + new Vector3(_size * 0.3f, 0f, _size * 0.3f);
            var go = Piece("EnemyVent", c + Vector3.up * (_height - 0.5f));
            var vent = go.AddComponent<EnemyVent>();
            vent.floorNode = Moon.Child(go, "FloorNode", Vector3.down * (_height - 0.5f)).transform;
            vent.ventAudio = go.AddComponent<AudioSource>();
            vent.ventCrawlSFX = Moon.Clip("VentCrawl", 2f);
        }

        public void Valve(int i, int j)
        {
            var go = Piece("SteamValve", Centre(i, j) + new Vector3(-_size / 2f + 0.5f, 1.5f, 0f));
            go.AddComponent<NetworkObject>();
            var v = go.AddComponent<SteamValveHazard>();
            v.valveAudio = go.AddComponent<AudioSource>();
            v.steamBlowSFX = Moon.Clip("SteamBlow", 2f);
            v.valveBurstSFX = Moon.Clip("ValveBurst", 1.5f);
            v.steamCloud = Moon.Child(go, "SteamCloud", Vector3.zero);
            v.steamCloud.SetActive(false);
        }

        public void Breaker(int i, int j)
        {
            var go = Piece("BreakerBox", Centre(i, j) + new Vector3(-_size / 2f + 0.3f, 1.5f, -_size / 4f));
            var b = go.AddComponent<BreakerBox>();
            b.thisAudioSource = go.AddComponent<AudioSource>();
            b.switchPowerSFX = Moon.Clip("BreakerSwitch", 0.5f);
        }

        public void Apparatus(int i, int j)
        {
            var item = StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(x => x.spawnPrefab.GetComponent<LungProp>() != null);
            if (item == null) return;
            var go = Object.Instantiate(item.spawnPrefab, Centre(i, j) + Vector3.up, Quaternion.identity);
            var no = go.GetComponent<NetworkObject>();
            if (no != null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) no.Spawn();
            var lung = go.GetComponent<LungProp>();
            lung.isInFactory = true;
            lung.SetScrapValue(item.maxValue * 2 / 5);
        }
    }
}
