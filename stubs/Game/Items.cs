// Stand-in for the game's items: GrabbableObject (an item in the world or in a player's slots,
// following its holder), the battery, and the item kinds the mod names: the flashlight (its bulb
// drains the battery while on), the walkie-talkie and the apparatus (LungProp).
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isPocketed;
    public bool isInFactory;
    public bool isBeingUsed;
    public bool hasHitGround = true;
    public int scrapValue;
    public PlayerControllerB playerHeldBy;
    public Battery insertedBattery = new Battery(false, 1f);

    // Battery state is per item, not shared with the prefab it was copied from.
    public virtual void Awake() => insertedBattery = new Battery(insertedBattery.empty, insertedBattery.charge);

    public virtual void Update()
    {
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && !insertedBattery.empty)
        {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / Mathf.Max(1f, itemProperties.batteryUsage));
            if (insertedBattery.charge <= 0f)
            {
                insertedBattery.empty = true;
                UseUpBatteries();
            }
        }
    }

    public virtual void LateUpdate()
    {
        if (playerHeldBy == null || (!isHeld && !isPocketed)) return;
        transform.position = playerHeldBy.transform.position + Vector3.up * 1.1f + playerHeldBy.transform.forward * 0.4f;
        isInFactory = playerHeldBy.isInsideFactory;
    }

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    /// <summary>The battery's charge as 0-100.</summary>
    public void SyncBatteryServerRpc(int charge)
    {
        insertedBattery = new Battery(charge <= 0, Mathf.Clamp01(charge / 100f));
    }

    public virtual void UseUpBatteries() => isBeingUsed = false;

    public virtual void GrabItem(PlayerControllerB by)
    {
        playerHeldBy = by;
        // Carried things go with the player, not with the level they lay in.
        transform.SetParent(null, true);
        isHeld = true;
        isPocketed = false;
        hasHitGround = false;
        EnableItemMeshes(true);
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        isHeld = false;
        EnableItemMeshes(false);
    }

    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        playerHeldBy = null;
        hasHitGround = true;
        EnableItemMeshes(true);
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
    public bool usingPlayerHelmetLight;

    public void SwitchFlashlight(bool on)
    {
        if (on && insertedBattery.empty) on = false;
        isBeingUsed = on;
        if (flashlightBulb != null) flashlightBulb.enabled = on;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = on;
        if (usingPlayerHelmetLight && playerHeldBy != null && playerHeldBy.helmetLight != null) playerHeldBy.helmetLight.enabled = on;
    }

    public override void UseUpBatteries() => SwitchFlashlight(false);

    // A pocketed flashlight shines through the helmet light instead of its own bulb.
    public override void PocketItem()
    {
        base.PocketItem();
        usingPlayerHelmetLight = isBeingUsed;
        SwitchFlashlight(isBeingUsed);
        if (flashlightBulb != null) flashlightBulb.enabled = false;
    }
}

public class WalkieTalkie : GrabbableObject
{
    public AudioSource thisAudio;
    public AudioClip[] startTransmissionSFX = new AudioClip[0];
    public AudioClip talkingOnWalkieTalkieNotHeldSFX;
    public AudioClip switchWalkieTalkiePowerOn;

    public void SwitchWalkieTalkieOn(bool on)
    {
        if (on && insertedBattery.empty) on = false;
        isBeingUsed = on;
        if (on && thisAudio != null) thisAudio.PlayOneShot(switchWalkieTalkiePowerOn);
    }

    public override void UseUpBatteries() => SwitchWalkieTalkieOn(false);
}

/// <summary>The apparatus: docked in its machine, it keeps the facility powered.</summary>
public class LungProp : GrabbableObject
{
    public AudioClip removeFromMachineSFX;
    public AudioClip disconnectSFX;
    public bool isLungDocked = true;

    public override void GrabItem(PlayerControllerB by)
    {
        base.GrabItem(by);
        if (!isLungDocked) return;
        isLungDocked = false;
        var audio = GetComponent<AudioSource>();
        if (audio != null) audio.PlayOneShot(removeFromMachineSFX);
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.powerOffPermanently = true;
            RoundManager.Instance.SwitchPower(false);
        }
    }
}
