// Stand-in for the game's facility parts: doors (DoorLock with its AnimatedObjectTrigger and
// InteractTrigger), secure big doors (TerminalAccessibleObject), the exits (EntranceTeleport, main
// id 0 and fire exits 1+, an outside and an inside door each), vents, the breaker box, and the
// hazards: turrets, landmines, spike traps, steam valves and quicksand. Each keeps its own state
// and acts on the players near it.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = "";
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public string animationString = "open";
    public bool boolValue;
    public AudioSource thisAudioSource;
    public AudioClip boolTrueAudio;
    public AudioClip boolFalseAudio;

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) => SetBool(!boolValue);

    /// <summary>Flips the bool, or with overrideBool sets it (false when setBoolFalse).</summary>
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
        => SetBool(overrideBool ? !setBoolFalse : !boolValue);

    private void SetBool(bool value)
    {
        boolValue = value;
        if (triggerAnimator != null) triggerAnimator.SetBool(animationString, value);
        if (thisAudioSource != null) thisAudioSource.PlayOneShot(value ? boolTrueAudio : boolFalseAudio);
    }
}

/// <summary>A door between rooms. A player who walks up to a closed, unlocked door opens it.</summary>
public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public float lockPickTimer;
    public InteractTrigger doorTrigger;
    /// <summary>What fills the doorway while the door is shut (blocks sight lines).</summary>
    public Collider doorBlocker;
    private bool isDoorOpened;
    private AnimatedObjectTrigger anim;

    private AnimatedObjectTrigger Anim => anim != null ? anim : anim = GetComponent<AnimatedObjectTrigger>();

    public void Update()
    {
        var a = Anim;
        if (a != null) isDoorOpened = a.boolValue;
        if (doorBlocker != null) doorBlocker.enabled = !isDoorOpened;
        if (isLocked || isDoorOpened || StartOfRound.Instance == null) return;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, transform.position) < 1.2f)
            {
                OpenOrCloseDoor(p);
                break;
            }
    }

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        if (isLocked) return;
        var a = Anim;
        if (a != null) { a.TriggerAnimation(playerWhoTriggered); isDoorOpened = a.boolValue; }
        else isDoorOpened = !isDoorOpened;
    }

    public void LockDoor(float timeToLockPick = 30f)
    {
        isLocked = true;
        lockPickTimer = timeToLockPick;
        if (doorTrigger != null) doorTrigger.hoverTip = "Locked";
    }

    public void UnlockDoor()
    {
        isLocked = false;
        if (doorTrigger != null) doorTrigger.hoverTip = "Use door";
    }

    /// <summary>
    /// Unlocks at once on the calling peer only, whereas in the game a ServerRpc is sent to the
    /// server and runs there.
    /// </summary>
    public void UnlockDoorServerRpc() => UnlockDoor();

    /// <summary>
    /// Closes the door at once on the calling peer only, whereas the game's ServerRpc runs on the
    /// server.
    /// </summary>
    public void CloseDoorNonPlayerServerRpc()
    {
        var a = Anim;
        if (a != null && a.boolValue) a.TriggerAnimationNonPlayer(false, true, true);
        isDoorOpened = false;
    }
}

/// <summary>A secure door the terminal opens and shuts.</summary>
public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;
    public bool isDoorOpen;
    public string objectCode;
    public Collider doorBlocker;
    public Animator mapRadarAnimator;

    /// <summary>
    /// Sets the door at once on the calling peer only, whereas the game's ServerRpc runs on the
    /// server.
    /// </summary>
    public void SetDoorOpenServerRpc(bool open) => SetDoorOpen(open);

    public void SetDoorOpen(bool open)
    {
        isDoorOpen = open;
        if (doorBlocker != null) doorBlocker.enabled = !open;
        if (mapRadarAnimator != null) mapRadarAnimator.SetBool("open", open);
    }
}

/// <summary>A door between the outside and the facility: using it moves a player to the door with
/// the same id on the other side.</summary>
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;
    public int audioReverbPreset = -1;
    private InteractTrigger triggerScript;
    private bool gotExitPoint;
    private bool exitPointDoesntExist;

    public void Awake() => triggerScript = GetComponentInChildren<InteractTrigger>(true);

    /// <summary>Finds the door on the other side with the same id (looked up on every use).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindExitPoint()
    {
        exitScript = null;
        foreach (var e in FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding) { exitScript = e; break; }
        gotExitPoint = exitScript != null;
        exitPointDoesntExist = !gotExitPoint;
        return gotExitPoint;
    }

    /// <summary>The local player goes through this door.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (p != null) TeleportPlayerServerRpc((int)p.playerClientId);
    }

    /// <summary>
    /// Calls the ClientRpc straight away on this peer, so only this peer moves the player, whereas
    /// in the game the ServerRpc reaches the server, and a ClientRpc runs on every client.
    /// </summary>
    public void TeleportPlayerServerRpc(int playerObj) => TeleportPlayerClientRpc(playerObj);

    /// <summary>That player goes through this door.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerClientRpc(int playerObj)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (playerObj < 0 || playerObj >= players.Length) return;
        var p = players[playerObj];
        if (p == null || p.isPlayerDead || !FindExitPoint() || exitScript.entrancePoint == null) return;
        p.TeleportPlayer(exitScript.entrancePoint.position);
        // Which side they land on follows the door they came out of.
        var inside = !exitScript.isEntranceToBuilding;
        p.isInsideFactory = inside;
        p.isInElevator = false;
        p.isInHangarShipRoom = false;
        foreach (var item in p.ItemSlots) if (item != null) item.isInFactory = inside;
        SetAudioPreset(playerObj);
    }

    /// <summary>Sets the local player's lighting and weather for the side this door leads to.</summary>
    public void SetAudioPreset(int playerObj)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || playerObj < 0 || playerObj >= sor.allPlayerScripts.Length) return;
        if (sor.allPlayerScripts[playerObj] != sor.localPlayerController) return;
        var tod = TimeOfDay.Instance;
        if (tod == null) return;
        tod.insideLighting = isEntranceToBuilding;
        if (isEntranceToBuilding) tod.DisableAllWeather(false);
        else tod.EnableCurrentWeather();
    }
}

public class EnemyVent : NetworkBehaviour
{
    public Transform floorNode;
    public AudioClip ventCrawlSFX;
    public AudioSource ventAudio;
    public bool occupied;
    public EnemyType enemyType;
    public float spawnTime;
}

public class BreakerBox : NetworkBehaviour
{
    public AudioClip switchPowerSFX;
    public AudioSource thisAudioSource;
    public bool isPowerOn = true;
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

/// <summary>Sweeps its aim round; a player caught in it is charged at, then shot. Berserk, it
/// fires all round for a while.</summary>
public class Turret : NetworkBehaviour
{
    public TurretMode turretMode;
    public bool turretActive = true;
    public AudioClip chargingSFX;
    public AudioClip detectPlayerSFX;
    public AudioClip firingSFX;
    public AudioClip berserkSFX;
    public AudioSource mainAudio;
    public float rotationYaw;
    public PlayerControllerB targetPlayer;
    public int shotsFired;
    public float range = 20f;
    private float modeTimer, shotTimer, lostSight;

    public void Update()
    {
        if (!turretActive) return;
        var dt = Time.deltaTime;
        switch (turretMode)
        {
            case TurretMode.Detection:
                rotationYaw = (rotationYaw + 90f * dt) % 360f;
                targetPlayer = Seen(false);
                if (targetPlayer != null) { turretMode = TurretMode.Charging; modeTimer = 1.5f; Play(detectPlayerSFX); Play(chargingSFX); }
                break;
            case TurretMode.Charging:
                modeTimer -= dt;
                if (targetPlayer == null || !Sees(targetPlayer, true)) { turretMode = TurretMode.Detection; break; }
                if (modeTimer <= 0f) { turretMode = TurretMode.Firing; lostSight = 0f; }
                break;
            case TurretMode.Firing:
                lostSight = targetPlayer != null && Sees(targetPlayer, true) ? 0f : lostSight + dt;
                if (lostSight > 2f) { turretMode = TurretMode.Detection; targetPlayer = null; break; }
                if (targetPlayer != null) Aim(targetPlayer);
                Shoot(dt, false);
                break;
            case TurretMode.Berserk:
                rotationYaw = (rotationYaw + 360f * dt) % 360f;
                modeTimer -= dt;
                Shoot(dt, true);
                if (modeTimer <= 0f) turretMode = TurretMode.Detection;
                break;
        }
    }

    /// <summary>
    /// Switches to berserk at once on the calling peer only, whereas the game's ServerRpc runs on
    /// the server.
    /// </summary>
    public void EnterBerserkModeServerRpc(int playerWhoTriggered)
    {
        turretMode = TurretMode.Berserk;
        modeTimer = 9f;
        Play(berserkSFX);
    }

    private Vector3 Eye => transform.position + Vector3.up * 1.4f;
    private Vector3 Forward => Quaternion.Euler(0f, rotationYaw, 0f) * Vector3.forward;

    private void Aim(PlayerControllerB p)
    {
        var d = p.transform.position - transform.position;
        if (new Vector3(d.x, 0f, d.z).sqrMagnitude > 0.01f) rotationYaw = Quaternion.LookRotation(new Vector3(d.x, 0f, d.z)).eulerAngles.y;
    }

    private bool Sees(PlayerControllerB p, bool anyAngle)
    {
        if (p == null || !p.isPlayerControlled || p.isPlayerDead) return false;
        var to = p.transform.position + Vector3.up - Eye;
        if (to.magnitude > range || (!anyAngle && Vector3.Angle(Forward, to) > 30f)) return false;
        var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        return !Physics.Linecast(Eye, p.transform.position + Vector3.up, mask, QueryTriggerInteraction.Ignore);
    }

    private PlayerControllerB Seen(bool anyAngle)
    {
        if (StartOfRound.Instance == null) return null;
        foreach (var p in StartOfRound.Instance.allPlayerScripts) if (Sees(p, anyAngle)) return p;
        return null;
    }

    // Five shots a second; each hits a player in the line of fire (damage lands on that player's PC).
    private void Shoot(float dt, bool berserk)
    {
        shotTimer -= dt;
        if (shotTimer > 0f) return;
        shotTimer = 0.2f;
        shotsFired++;
        Play(firingSFX);
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (p != null && p.IsLocalPlayer && Sees(p, berserk) && Vector3.Angle(Forward, p.transform.position + Vector3.up - Eye) < (berserk ? 25f : 10f))
                p.DamagePlayer(berserk ? 20 : 10, true, true, CauseOfDeath.Gunshots);
    }

    private void Play(AudioClip c) { if (mainAudio != null && c != null) mainAudio.PlayOneShot(c); }
}

/// <summary>Beeps when stepped on and goes off when stepped off.</summary>
public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public bool mineActivated = true;
    public AudioClip mineTrigger;
    public AudioClip minePress;
    public AudioClip mineDetonate;
    public AudioSource mineAudio;
    private PlayerControllerB steppedOnBy;

    public void Update()
    {
        if (hasExploded || !mineActivated || StartOfRound.Instance == null) return;
        PlayerControllerB on = null;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, transform.position) < 0.7f) { on = p; break; }
        if (on != null && steppedOnBy == null) { steppedOnBy = on; Play(minePress); }
        else if (on == null && steppedOnBy != null) { steppedOnBy = null; Play(mineTrigger); Detonate(); }
    }

    /// <summary>
    /// Detonates at once on the calling peer only, whereas the game's ServerRpc runs on the server.
    /// </summary>
    public void ExplodeMineServerRpc() => Detonate();

    public void Detonate()
    {
        if (hasExploded) return;
        hasExploded = true;
        Play(mineDetonate);
        SpawnExplosion(transform.position + Vector3.up * 0.3f, 3f, 6f);
    }

    /// <summary>Kills the local player within killRange, hurts them within damageRange, and hits
    /// enemies within killRange (on the server).</summary>
    public static void SpawnExplosion(Vector3 at, float killRange, float damageRange, int nonLethalDamage = 50)
    {
        var sor = StartOfRound.Instance;
        if (sor != null && sor.localPlayerController != null)
        {
            var p = sor.localPlayerController;
            var d = Vector3.Distance(p.transform.position + Vector3.up, at);
            if (d < killRange) p.KillPlayer(Vector3.up * 20f, true, CauseOfDeath.Blast);
            else if (d < damageRange) p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
        var rm = RoundManager.Instance;
        if (rm != null && rm.IsServer)
            foreach (var e in rm.SpawnedEnemies.ToArray())
                if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, at) < killRange) e.HitEnemy(6);
    }

    private void Play(AudioClip c) { if (mineAudio != null && c != null) mineAudio.PlayOneShot(c); }
}

/// <summary>Slams down on whoever stands under it, then rises again.</summary>
public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive = true;
    public int timesSlammed;
    public float lastSlamTime = -100f;
    public float slamCooldown = 3f;
    public Animator spikeTrapAnimator;
    public AudioClip spikeTrapSlamSFX;
    public AudioSource spikeTrapAudio;

    public void Update()
    {
        if (!trapActive || StartOfRound.Instance == null || Time.time - lastSlamTime < slamCooldown) return;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && Under(p)) { Slam(); break; }
    }

    /// <summary>
    /// Slams at once on the calling peer only, whereas the game's ServerRpc runs on the server.
    /// </summary>
    public void SpikeTrapSlamServerRpc(int playerObj) => Slam();

    private bool Under(PlayerControllerB p)
    {
        var d = p.transform.position - transform.position;
        return new Vector3(d.x, 0f, d.z).magnitude < 1.3f && d.y <= 0.5f && d.y > -4f;
    }

    private void Slam()
    {
        timesSlammed++;
        lastSlamTime = Time.time;
        if (spikeTrapAnimator != null) spikeTrapAnimator.SetTrigger("Slam");
        if (spikeTrapAudio != null && spikeTrapSlamSFX != null) spikeTrapAudio.PlayOneShot(spikeTrapSlamSFX);
        var local = StartOfRound.Instance?.localPlayerController;
        if (local != null && local.isPlayerControlled && Under(local)) local.KillPlayer(Vector3.down * 10f, true, CauseOfDeath.Crushing);
    }
}

/// <summary>A pipe valve that cracks (hissing) and later bursts, filling the spot with steam.</summary>
public class SteamValveHazard : NetworkBehaviour
{
    public AudioClip steamBlowSFX;
    public AudioClip valveBurstSFX;
    public AudioSource valveAudio;
    public GameObject steamCloud;
    public float valveCrackTime;
    public float valveBurstTime;
    private bool valveHasCracked;
    private bool valveHasBurst;

    public void Start()
    {
        valveCrackTime = Time.time + Random.Range(120f, 400f);
        valveBurstTime = valveCrackTime + Random.Range(10f, 40f);
    }

    public void Update()
    {
        if (!valveHasCracked && Time.time >= valveCrackTime) CrackValve();
        if (valveHasCracked && !valveHasBurst && Time.time >= valveBurstTime) BurstValve();
    }

    private void CrackValve()
    {
        valveHasCracked = true;
        if (valveAudio != null) valveAudio.PlayOneShot(steamBlowSFX);
    }

    private void BurstValve()
    {
        valveHasBurst = true;
        if (valveAudio != null) valveAudio.PlayOneShot(valveBurstSFX);
        if (steamCloud != null) steamCloud.SetActive(true);
    }
}

/// <summary>Sand that swallows the local player who stands in it for too long.</summary>
public class QuicksandTrigger : MonoBehaviour
{
    public float radius = 2f;
    public float sinkingValue;
    public float sinkTime = 8f;

    public void Update()
    {
        var p = StartOfRound.Instance?.localPlayerController;
        if (p == null || !p.isPlayerControlled || p.isPlayerDead) return;
        var d = p.transform.position - transform.position;
        if (new Vector3(d.x, 0f, d.z).magnitude > radius || Mathf.Abs(d.y) > 2f) { sinkingValue = 0f; return; }
        sinkingValue += Time.deltaTime / sinkTime;
        if (sinkingValue >= 1f) p.KillPlayer(Vector3.zero, false, CauseOfDeath.Unknown);
    }
}
