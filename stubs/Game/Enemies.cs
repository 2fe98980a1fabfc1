// Stand-in for the game's enemies: EnemyAI (the shared AI: every AI interval it drops a target it
// may no longer target, looks for a targetable player in sight, and walks toward its target or
// roams between AI nodes; it hurts the local player on contact and can hold a player in a grab)
// and the vanilla AI classes the mod names, each with its own sounds and a little behaviour.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public int currentBehaviourStateIndex;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public NetworkObject thisNetworkObject;
    public Transform eye;

    public bool isEnemyDead;
    public bool isOutside;
    public int enemyHP = 3;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public Vector3 destination;
    public Vector3 serverPosition;
    public float AIIntervalTime = 0.2f;
    public float updateDestinationTimer;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public float specialAnimationKillTime;
    public int attackDamage = 20;
    public float attackCooldown;
    /// <summary>Sight: half-angle in degrees, range, and how near a player is noticed whatever the angle.</summary>
    public float sightWidth = 60f;
    public int sightRange = 30;
    public int proximityAwareness = 8;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (thisNetworkObject == null) thisNetworkObject = GetComponent<NetworkObject>();
        isOutside = !GameStandIn.Moon.InsideFacility(transform.position);
        serverPosition = transform.position;
        destination = transform.position;
        var rm = RoundManager.Instance;
        if (rm != null && !rm.SpawnedEnemies.Contains(this)) rm.SpawnedEnemies.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (inSpecialAnimation)
        {
            HoldGrab();
            return;
        }
        if (!IsOwner) return;
        updateDestinationTimer -= Time.deltaTime;
        if (updateDestinationTimer <= 0f)
        {
            updateDestinationTimer = AIIntervalTime;
            DoAIInterval();
        }
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (agent == null || !agent.isStopped) MoveTowards(destination, Speed());
        serverPosition = transform.position;
        attackCooldown -= Time.deltaTime;
        if (targetPlayer != null && attackCooldown <= 0f && Vector3.Distance(transform.position, targetPlayer.transform.position) < 1.2f)
        {
            attackCooldown = 1f;
            OnCollideWithPlayer(targetPlayer);
        }
    }

    protected virtual float Speed() => agent != null ? agent.speed : 3.5f;

    protected void MoveTowards(Vector3 to, float speed)
    {
        var d = to - transform.position;
        if (d.sqrMagnitude < 0.0001f) return;
        var step = Vector3.MoveTowards(transform.position, to, speed * Time.deltaTime);
        var flat = new Vector3(d.x, 0f, d.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
        transform.position = step;
    }

    /// <summary>The periodic thinking: keep or drop the target, look for a player, roam.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DoAIInterval()
    {
        if (targetPlayer != null && !PlayerIsTargetable(targetPlayer))
        {
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
        }
        if (targetPlayer == null)
        {
            var seen = CheckLineOfSightForPlayer(sightWidth, sightRange, proximityAwareness);
            if (seen != null) SetMovingTowardsTargetPlayer(seen);
        }
        if (targetPlayer == null && Vector3.Distance(transform.position, destination) < 1f) Roam();
    }

    /// <summary>Picks a random AI node on its side of the doors to walk to.</summary>
    protected void Roam()
    {
        var rm = RoundManager.Instance;
        var nodes = rm == null ? null : isOutside ? rm.outsideAINodes : rm.insideAINodes;
        if (nodes == null || nodes.Length == 0) return;
        var n = nodes[Random.Range(0, nodes.Length)];
        if (n != null) destination = n.transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (playerScript.inAnimationWithEnemy != null && playerScript.inAnimationWithEnemy != this) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        return true;
    }

    /// <summary>The nearest targetable player in its view cone (or within proximityAwareness),
    /// with nothing solid in between.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        var sor = StartOfRound.Instance;
        if (sor == null) return null;
        var from = eye != null ? eye.position : transform.position + Vector3.up;
        PlayerControllerB best = null;
        var bestD = float.MaxValue;
        foreach (var p in sor.allPlayerScripts)
        {
            if (!PlayerIsTargetable(p)) continue;
            var to = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up;
            var d = Vector3.Distance(from, to);
            if (d > range) continue;
            if (d > proximityAwareness && Vector3.Angle(transform.forward, to - from) > width) continue;
            if (Physics.Linecast(from, to, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = playerScript != null;
    }

    public virtual void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        if (stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length)
        {
            var s = enemyBehaviourStates[stateIndex];
            if (creatureVoice != null && s.VoiceClip != null) creatureVoice.PlayOneShot(s.VoiceClip);
            if (creatureSFX != null && s.SFXClip != null) creatureSFX.PlayOneShot(s.SFXClip);
        }
    }

    /// <summary>Touching a player hurts them; damage is dealt on the PC whose player it is.</summary>
    public virtual void OnCollideWithPlayer(PlayerControllerB player)
    {
        if (player != null && player.IsLocalPlayer) player.DamagePlayer(attackDamage, true, true, CauseOfDeath.Mauling);
    }

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        if (thisNetworkObject != null && thisNetworkObject.IsSpawned && IsServer) thisNetworkObject.ChangeOwnership(newOwnerClientId);
    }

    /// <summary>
    /// Only stores the position in serverPosition on this peer and sends nothing to other clients,
    /// whereas the game's method sends the position over the network.
    /// </summary>
    public void SyncPositionToClients() => serverPosition = transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (playerWhoHit != null && PlayerIsTargetable(playerWhoHit)) SetMovingTowardsTargetPlayer(playerWhoHit);
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie) KillEnemy();
    }

    /// <summary>
    /// Runs KillEnemy at once on whichever peer calls it, whereas a Netcode ServerRpc in the game
    /// is sent to the server and runs there.
    /// </summary>
    public void KillEnemyServerRpc(bool destroy) => KillEnemy(destroy);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        if (inSpecialAnimationWithPlayer != null) CancelSpecialAnimationWithPlayer();
        isEnemyDead = true;
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        if (destroy && RoundManager.Instance != null && thisNetworkObject != null && thisNetworkObject.IsSpawned)
            RoundManager.Instance.DespawnEnemyOnServer(thisNetworkObject);
    }

    /// <summary>Takes hold of a player; unless let go, the grab kills them after killAfter seconds.</summary>
    public void GrabPlayer(PlayerControllerB player, float killAfter)
    {
        if (player == null || player.isPlayerDead) return;
        inSpecialAnimation = true;
        inSpecialAnimationWithPlayer = player;
        specialAnimationKillTime = Time.time + killAfter;
        player.inAnimationWithEnemy = this;
        player.inSpecialInteractAnimation = true;
        player.disableMoveInput = true;
        player.disableLookInput = true;
        if (player.thisController != null) player.thisController.enabled = false;
        player.transform.SetParent(transform, true);
        player.transform.position = transform.position + transform.forward * 0.6f;
    }

    private void HoldGrab()
    {
        var p = inSpecialAnimationWithPlayer;
        if (p == null || p.isPlayerDead || p.inAnimationWithEnemy != this)
        {
            CancelSpecialAnimationWithPlayer();
            return;
        }
        if (Time.time >= specialAnimationKillTime && p.IsLocalPlayer)
        {
            // A player who survives the kill (nothing in the game stops it) stays held: try again later.
            specialAnimationKillTime = Time.time + 1f;
            p.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation, 1);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CancelSpecialAnimationWithPlayer()
    {
        var p = inSpecialAnimationWithPlayer;
        inSpecialAnimation = false;
        inSpecialAnimationWithPlayer = null;
        if (p == null) return;
        if (p.inAnimationWithEnemy == this) p.inAnimationWithEnemy = null;
        p.inSpecialInteractAnimation = false;
        p.disableMoveInput = false;
        p.disableLookInput = false;
        if (p.thisController != null) p.thisController.enabled = true;
        if (p.transform.parent == transform) p.transform.SetParent(StartOfRound.Instance != null ? StartOfRound.Instance.PlayersContainer : null, true);
    }
}

// ---- inside ----

public class FlowermanAI : EnemyAI
{
    public AudioClip angerSFX;
    public AudioClip growlSFX;
    public AudioClip crackNeckSFX;
    public bool isInAngerMode;
    public float angerMeter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (!isInAngerMode) return;
        angerMeter -= Time.deltaTime;
        if (angerMeter <= 0f) { isInAngerMode = false; SwitchToBehaviourState(0); }
    }

    protected override float Speed() => base.Speed() * (isInAngerMode ? 2.5f : 1f);

    /// <summary>
    /// Applies anger mode at once on the calling peer only, whereas the game's ServerRpc of this
    /// name runs on the server.
    /// </summary>
    public void EnterAngerModeServerRpc(float angerTime)
    {
        isInAngerMode = true;
        angerMeter = angerTime;
        SwitchToBehaviourState(2);
        if (creatureVoice != null) creatureVoice.PlayOneShot(angerSFX);
    }
}

public class CrawlerAI : EnemyAI
{
    public AudioClip longRoarSFX;
    public AudioClip shortRoar;
    public AudioClip[] hitWallSFX = new AudioClip[0];
    public bool hasEnteredChaseMode;

    protected override float Speed() => base.Speed() * (hasEnteredChaseMode ? 2f : 1f);

    /// <summary>
    /// Starts the chase at once on the calling peer only, whereas the game's ServerRpc of this name
    /// runs on the server.
    /// </summary>
    public void BeginChasingPlayerServerRpc(int playerObjectId)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (playerObjectId < 0 || playerObjectId >= players.Length) return;
        hasEnteredChaseMode = true;
        SwitchToBehaviourState(1);
        SetMovingTowardsTargetPlayer(players[playerObjectId]);
        if (creatureVoice != null) creatureVoice.PlayOneShot(shortRoar);
    }
}

public class JesterAI : EnemyAI
{
    public AudioClip popGoesTheWeaselTheme;
    public AudioClip screamingSFX;
    public AudioClip popUpSFX;
    /// <summary>Seconds of winding left before it pops (behaviour state 1).</summary>
    public float popUpTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || currentBehaviourStateIndex != 1) return;
        popUpTimer -= Time.deltaTime;
        if (popUpTimer <= 0f) SwitchToBehaviourState(2);
    }

    public override void SwitchToBehaviourState(int stateIndex)
    {
        if (stateIndex == 1 && currentBehaviourStateIndex != 1) popUpTimer = Random.Range(15f, 30f);
        base.SwitchToBehaviourState(stateIndex);
    }

    // The box sits still while it winds; once popped it runs.
    protected override float Speed() => currentBehaviourStateIndex == 1 ? 0f : base.Speed() * (currentBehaviourStateIndex == 2 ? 3f : 1f);
}

public class SpringManAI : EnemyAI
{
    public AudioClip[] springNoises = new AudioClip[0];
    public AudioClip[] footstepSFX = new AudioClip[0];
    public bool stoppingMovement;

    // It can't move while any living player looks at it.
    protected override float Speed()
    {
        stoppingMovement = false;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.gameplayCamera == null) continue;
            var cam = p.gameplayCamera.transform;
            var to = transform.position + Vector3.up - cam.position;
            if (to.magnitude < 40f && Vector3.Angle(cam.forward, to) < 50f) { stoppingMovement = true; break; }
        }
        return stoppingMovement ? 0f : base.Speed() * 2f;
    }
}

public class NutcrackerEnemyAI : EnemyAI
{
    public AudioClip reloadSFX;
    public AudioClip[] torsoFinishTurningClips = new AudioClip[0];
    public AudioClip kickSFX;
    private Vector3 lastSeenPlayerPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (targetPlayer != null) lastSeenPlayerPos = targetPlayer.transform.position;
        // Hunting (state 2) with no one in sight: walk to where a player was last seen.
        else if (currentBehaviourStateIndex == 2 && lastSeenPlayerPos != Vector3.zero) destination = lastSeenPlayerPos;
    }
}

public class DressGirlAI : EnemyAI
{
    public AudioClip breathingSFX;
    public AudioClip[] giggleSFX = new AudioClip[0];
    public AudioClip skipWalkSFX;
}

// ---- outside, night ----

public class MouthDogAI : EnemyAI
{
    public AudioClip screamSFX;
    public AudioClip breathingSFX;
}

public class ForestGiantAI : EnemyAI
{
    public AudioClip[] stompSFX = new AudioClip[0];
    public AudioClip farWideSFX;
}

// ---- outside, daytime ----

/// <summary>A hive with its swarm: they keep near the hive and go for anyone who comes close.</summary>
public class RedLocustBees : EnemyAI
{
    public AudioClip angryBuzz;
    public Vector3 hivePosition;

    public override void Start()
    {
        base.Start();
        hivePosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (targetPlayer != null && Vector3.Distance(targetPlayer.transform.position, hivePosition) > 12f) SetMovingTowardsTargetPlayer(null);
        if (targetPlayer == null) destination = hivePosition;
    }
}

public class DoublewingAI : EnemyAI
{
    public AudioClip[] birdScreechSFX = new AudioClip[0];

    // Harmless birds: they only roam.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        if (Vector3.Distance(transform.position, destination) < 1f) Roam();
    }

    public override void OnCollideWithPlayer(PlayerControllerB player) { }
}
