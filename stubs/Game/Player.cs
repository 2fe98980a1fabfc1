// Stand-in for the game's player controller (PlayerControllerB): one per player slot. The local
// player walks by the "Move" input action, sprints on "Sprint" (the sprint meter drains while
// sprinting and refills otherwise), crouches on "Crouch"; every slot takes damage, dies, carries
// items in four slots and knows whether it is inside the facility or in the ship room.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    /// <summary>
    /// Each frame, Update refreshes the ship-room and elevator flags for every slot, then, for a
    /// living, controlled player, fades drunkness, moves only the local player from its input, and
    /// updates the sprint meter, with exhaustion clearing only once the meter passes 0.2.
    /// DamagePlayer passes any hit that would bring health to zero or below to KillPlayer instead
    /// of subtracting it. KillPlayer drops every filled slot by setting currentItemSlot and
    /// currentlyHeldObjectServer before each DiscardHeldObject call, since that method only drops
    /// the held item, and then reports the death to StartOfRound. GrabObject pockets the held item
    /// and takes the current slot if it is empty, otherwise the first free slot, and fails when all
    /// four are full.
    /// </summary>
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername;

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public int health = 100;
        public CauseOfDeath causeOfDeath;

        public Camera gameplayCamera;
        public AudioSource movementAudio;
        public Light helmetLight;
        public CharacterController thisController;
        public QuickMenuManager quickMenuManager;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool isGrabbingObjectAnimation;

        public float movementSpeed = 4.6f;
        public float sprintTime = 11f;
        public float sprintMeter = 1f;
        public bool isSprinting;
        public bool isExhausted;
        public bool isCrouching;
        public float drunkness;
        public float drunknessInertia;

        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool snapToServerPosition;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool inTerminalMenu;
        public bool isTypingChat;

        public Vector3 serverPlayerPosition;

        /// <summary>True on the PC whose player this is.</summary>
        public bool IsLocalPlayer => StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController == this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var sor = StartOfRound.Instance;
            if (sor != null)
            {
                isInHangarShipRoom = !isPlayerDead && sor.shipInnerRoomBounds.Contains(transform.position);
                isInElevator = isInHangarShipRoom;
            }
            if (!isPlayerControlled || isPlayerDead) { isSprinting = false; return; }

            drunkness = Mathf.Max(0f, drunkness - Time.deltaTime * 0.25f);
            drunknessInertia = Mathf.Max(0f, drunknessInertia - Time.deltaTime * 0.25f);

            var moving = false;
            if (IsLocalPlayer)
            {
                var actions = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
                    ? IngamePlayerSettings.Instance.playerInput.actions : null;
                var blocked = disableMoveInput || inTerminalMenu || isTypingChat || inSpecialInteractAnimation
                              || (quickMenuManager != null && quickMenuManager.isMenuOpen);
                var crouch = actions?.FindAction("Crouch");
                if (!blocked && crouch != null && crouch.WasPressedThisFrame()) Crouch(!isCrouching);
                var move = blocked || actions == null ? Vector2.zero : actions.FindAction("Move").ReadValue<Vector2>();
                var sprint = actions?.FindAction("Sprint");
                moving = move.sqrMagnitude > 0.01f;
                isSprinting = moving && !isExhausted && !isCrouching && sprint != null && sprint.IsPressed();
                if (moving)
                {
                    var dir = transform.right * move.x + transform.forward * move.y;
                    dir.y = 0f;
                    // Drink makes the walk wander off to one side.
                    if (drunkness > 0f) dir = Quaternion.Euler(0f, Mathf.Sin(Time.time * 2f) * 35f * drunkness, 0f) * dir;
                    var speed = movementSpeed * (isSprinting ? 2.25f : isCrouching ? 0.5f : 1f);
                    transform.position += Vector3.ClampMagnitude(dir, 1f) * speed * Time.deltaTime;
                }
            }
            if (isSprinting) sprintMeter = Mathf.Clamp01(sprintMeter - Time.deltaTime / sprintTime);
            else sprintMeter = Mathf.Clamp01(sprintMeter + Time.deltaTime / (sprintTime + (moving ? 9f : 4f)));
            if (sprintMeter <= 0f) isExhausted = true;
            else if (isExhausted && sprintMeter > 0.2f) isExhausted = false;
            serverPlayerPosition = transform.position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
            if (gameplayCamera != null) gameplayCamera.transform.localPosition = new Vector3(0f, crouch ? 1.0f : 1.6f, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            if (health - damageNumber <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            health -= damageNumber;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            if (inAnimationWithEnemy != null) inAnimationWithEnemy.CancelSpecialAnimationWithPlayer();
            for (var i = 0; i < ItemSlots.Length; i++)
            {
                currentItemSlot = i;
                if (ItemSlots[i] != null) { currentlyHeldObjectServer = ItemSlots[i]; DiscardHeldObject(); }
            }
            currentItemSlot = 0;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            isPlayerDead = true;
            isPlayerControlled = false;
            isSprinting = false;
            inTerminalMenu = false;
            StartOfRound.Instance?.PlayerDied(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            if (enableController && thisController != null) thisController.enabled = true;
            serverPlayerPosition = pos;
        }

        /// <summary>Drops the item in the current slot at the player's feet.</summary>
        public void DiscardHeldObject(bool placeObject = false, Unity.Netcode.NetworkObject parentObjectTo = null,
            Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            for (var i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == item) ItemSlots[i] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            item.DiscardItem();
            item.transform.position = placeObject ? placePosition : transform.position + transform.forward * 0.5f;
            item.isInFactory = isInsideFactory;
        }

        /// <summary>Puts an item in the first free slot (or the current one) and holds it.</summary>
        public bool GrabObject(GrabbableObject item)
        {
            if (item == null || isPlayerDead) return false;
            var slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0) return false;
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.PocketItem();
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.GrabItem(this);
            return true;
        }
    }
}
