// Stand-in for the game's ship and screen pieces and the small managers: the ship's lights and
// door, the terminal, the HUD, the quick menu, the player settings (input), the network manager's
// game side, room culling, and the weathers the mod touches (storm, meteors, flood).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;
    public Light[] lights = new Light[0];

    /// <summary>
    /// No Netcode RPC attribute is on this method, so calling it runs the client method straight
    /// away on this instance alone and nothing reaches other peers; a Netcode ServerRpc is instead
    /// sent to the server and runs there.
    /// </summary>
    public void SetShipLightsServerRpc(bool setLightsOn) => SetShipLightsClientRpc(setLightsOn);

    public void SetShipLightsClientRpc(bool setLightsOn) => SetShipLightsBoolean(setLightsOn);

    public void SetShipLightsBoolean(bool setLightsOn)
    {
        areLightsOn = setLightsOn;
        foreach (var l in lights) if (l != null) l.enabled = setLightsOn;
    }
}

public class HangarShipDoor : NetworkBehaviour
{
    public Animator shipDoorsAnimator;
    public bool doorsClosed;
    /// <summary>What fills the door opening while it is shut.</summary>
    public Collider doorBlocker;

    public void PlayDoorAnimation(bool closed)
    {
        doorsClosed = closed;
        if (shipDoorsAnimator != null) shipDoorsAnimator.SetBool("Closed", closed);
        if (doorBlocker != null) doorBlocker.enabled = closed;
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits = 60;
    public int numberOfItemsInDropship;
    public bool terminalInUse;
    /// <summary>What the terminal screen shows.</summary>
    public string currentText = "";

    /// <summary>The local player starts using the terminal: the screen shows the welcome page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal()
    {
        var p = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (p == null || p.isPlayerDead) return;
        terminalInUse = true;
        p.inTerminalMenu = true;
        var level = StartOfRound.Instance.currentLevel;
        currentText = "Welcome to the ship terminal.\n\nCredits: $" + groupCredits
            + (level != null ? "\nRouted to: " + level.PlanetName : "") + "\n\n";
    }

    public void QuitTerminal()
    {
        terminalInUse = false;
        var p = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (p != null) p.inTerminalMenu = false;
    }

    /// <summary>
    /// This stub only sets the two fields on the calling instance, with nothing sent over the
    /// network; a Netcode ServerRpc would run on the server rather than where it was called.
    /// </summary>
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public UnityEngine.UI.Image shipLeavingEarlyIcon;

    public void Awake() => Instance = this;

    public void OnDestroy() { if (Instance == this) Instance = null; }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    public void OpenQuickMenu() => isMenuOpen = true;

    public void CloseQuickMenu() => isMenuOpen = false;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    public void Awake() => Instance = this;

    public void OnDestroy() { if (Instance == this) Instance = null; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool isHostingGame;

    public void Awake() => Instance = this;

    public void OnDestroy() { if (Instance == this) Instance = null; }

    public void Update()
    {
        var nm = NetworkManager.Singleton;
        isHostingGame = nm != null && nm.IsHost;
    }
}

/// <summary>Keeps track of the dungeon tile the local player stands in.</summary>
public class AdjacentRoomCullingModified : MonoBehaviour
{
    public DunGen.Tile currentTile;

    public void Update()
    {
        var p = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        var gen = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null ? RoundManager.Instance.dungeonGenerator.Generator : null;
        if (p == null || gen == null || gen.CurrentDungeon == null || !p.isInsideFactory) { currentTile = null; return; }
        if (currentTile != null && currentTile.Bounds.Contains(p.transform.position)) return;
        currentTile = null;
        foreach (var t in gen.CurrentDungeon.AllTiles)
            if (t != null && t.Bounds.Contains(p.transform.position)) { currentTile = t; break; }
    }
}

/// <summary>Lightning: strikes at random outside spots while the storm is on, or where told.</summary>
public class StormyWeather : MonoBehaviour
{
    public AudioClip[] strikeSFX = new AudioClip[0];
    public AudioSource thunderAudio;
    public int strikes;
    public Vector3 lastStrikePosition;
    private System.Random seed;
    private System.Random targetedThunderRandom;
    private float nextStrike;

    public void OnEnable()
    {
        var s = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        seed = new System.Random(s);
        targetedThunderRandom = new System.Random(s + 1);
        nextStrike = Time.time + 10f;
    }

    public void Update()
    {
        var tod = TimeOfDay.Instance;
        var rm = RoundManager.Instance;
        if (tod == null || tod.currentLevelWeather != LevelWeatherType.Stormy || rm == null || rm.outsideAINodes.Length == 0 || Time.time < nextStrike) return;
        nextStrike = Time.time + 10f + (float)seed.NextDouble() * 15f;
        var node = rm.outsideAINodes[seed.Next(rm.outsideAINodes.Length)];
        if (node != null) LightningStrike(node.transform.position, false);
    }

    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject)
    {
        var random = useTargetedObject ? targetedThunderRandom : seed;
        var clip = strikeSFX.Length > 0 ? strikeSFX[random.Next(strikeSFX.Length)] : null;
        strikes++;
        lastStrikePosition = strikePosition;
        if (thunderAudio != null && clip != null)
        {
            thunderAudio.transform.position = strikePosition;
            thunderAudio.PlayOneShot(clip);
        }
        var p = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (p != null && p.isPlayerControlled && !p.isInsideFactory && Vector3.Distance(p.transform.position, strikePosition) < 2f)
            p.KillPlayer(Vector3.up * 5f, true, CauseOfDeath.Electrocution);
    }
}

/// <summary>Once started, meteors land at random outside spots every couple of seconds.</summary>
public class MeteorShowers : MonoBehaviour
{
    public bool meteorsEnabled;
    public int meteorsLanded;
    public Vector3 lastImpact;
    private float nextMeteor;

    public void SetStartMeteorShower()
    {
        meteorsEnabled = true;
        nextMeteor = Time.time + 1f;
    }

    public void ResetMeteorWeather()
    {
        meteorsEnabled = false;
        meteorsLanded = 0;
    }

    public void Update()
    {
        var rm = RoundManager.Instance;
        if (!meteorsEnabled || rm == null || rm.outsideAINodes.Length == 0 || Time.time < nextMeteor) return;
        nextMeteor = Time.time + Random.Range(1.5f, 3f);
        var node = rm.outsideAINodes[Random.Range(0, rm.outsideAINodes.Length)];
        if (node == null) return;
        lastImpact = node.transform.position + new Vector3(Random.Range(-5f, 5f), 0f, Random.Range(-5f, 5f));
        meteorsLanded++;
        Landmine.SpawnExplosion(lastImpact, 2f, 5f, 40);
    }
}

/// <summary>Flood water: rises by TimeOfDay.currentWeatherVariable2 metres per game minute.</summary>
public class FloodWeather : MonoBehaviour
{
    public float waterLevel;

    public void OnEnable()
    {
        if (TimeOfDay.Instance != null) waterLevel = TimeOfDay.Instance.currentWeatherVariable;
    }

    public void Update()
    {
        var tod = TimeOfDay.Instance;
        if (tod == null || !tod.currentDayTimeStarted) return;
        waterLevel += tod.currentWeatherVariable2 / 60f * Time.deltaTime * tod.globalTimeSpeedMultiplier;
        transform.position = new Vector3(transform.position.x, waterLevel, transform.position.z);
    }
}
