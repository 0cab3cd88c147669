// Stand-in for the game's items: item kinds, the objects players carry, a few particular items,
// landmine blasts and the dropship that brings orders. Plain behaviour.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public GameObject spawnPrefab;
    public bool isScrap;
    public bool twoHanded;
    public string[] toolTips;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool deactivated;
    public bool isInElevator;
    public int scrapValue;
    public PlayerControllerB playerHeldBy;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    // A held item goes where its holder goes.
    public virtual void LateUpdate()
    {
        if (isHeld && playerHeldBy != null)
        {
            // In this stub a held item sits one unit above its holder's position; the game's items
            // follow the holder's hand instead.
            transform.position = playerHeldBy.transform.position + Vector3.up;
        }
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual void EquipItem()
    {
        isPocketed = false;
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
    }

    public virtual void DiscardItem()
    {
        playerHeldBy = null;
        isHeld = false;
        isPocketed = false;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }
}

public class Shovel : GrabbableObject
{
    public AudioClip swing;
}

public class JetpackItem : GrabbableObject
{
    public ParticleSystem smokeTrailParticle;
}

public class WalkieTalkie : GrabbableObject
{
    public bool isBeingUsed;
    public AudioSource thisAudio;

    // Every switched-on walkie-talkie plays the sound too.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (var w in FindObjectsOfType<WalkieTalkie>())
        {
            if (w.isBeingUsed && w.thisAudio != null && w.thisAudio != audioSource)
            {
                w.thisAudio.PlayOneShot(clip);
            }
        }
    }
}

public class Landmine : NetworkBehaviour
{
    // Players inside killRange die, those inside damageRange take nonLethalDamage.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
        float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null,
        bool goThroughCar = false)
    {
        // This stub ignores spawnExplosionEffect, overridePrefab and goThroughCar and hurts only
        // players; the game's blast also shows its explosion effect and damages enemies.
        var round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }
        foreach (var p in round.allPlayerScripts)
        {
            if (p == null || p.isPlayerDead || !p.isPlayerControlled)
            {
                continue;
            }
            Vector3 away = p.transform.position - explosionPosition;
            float distance = away.magnitude;
            Vector3 push = distance > 0f ? away / distance * physicsForce : Vector3.zero;
            if (distance < killRange)
            {
                p.KillPlayer(push, true, CauseOfDeath.Blast);
            }
            else if (distance < damageRange)
            {
                p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast, 0, false, push);
            }
        }
    }
}

// Called by the host: comes down, stays a while with its doors openable, then flies off. A
// vehicle delivery lowers the vehicle and lets it go instead.
public class ItemDropship : NetworkBehaviour
{
    public bool deliveringOrder;
    public bool shipLanded;
    public bool shipDoorsOpened;
    public bool deliveringVehicle;
    public bool untetheredVehicle;
    public float shipTimer;
    public float descentTime = 10f;
    public float stayTime = 30f;

    public void Update()
    {
        if (!deliveringOrder)
        {
            return;
        }
        shipTimer += Time.deltaTime;
        if (shipTimer >= descentTime + stayTime)
        {
            FlyOff();
            return;
        }
        if (shipTimer >= descentTime)
        {
            if (deliveringVehicle)
            {
                untetheredVehicle = true;
            }
            else
            {
                shipLanded = true;
            }
        }
    }

    public void LandShipOnServer()
    {
        if (deliveringOrder)
        {
            return;
        }
        // This stub spawns no ordered items; the game's dropship brings the items ordered at the
        // terminal.
        deliveringOrder = true;
        shipTimer = 0f;
    }

    public void DeliverVehicleOnServer()
    {
        if (deliveringOrder)
        {
            return;
        }
        deliveringOrder = true;
        deliveringVehicle = true;
        shipTimer = 0f;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.orderedVehicleFromTerminal = -1;
        }
    }

    public void TryOpeningShip()
    {
        if (shipLanded && !shipDoorsOpened)
        {
            shipDoorsOpened = true;
        }
    }

    private void FlyOff()
    {
        deliveringOrder = false;
        shipLanded = false;
        shipDoorsOpened = false;
        deliveringVehicle = false;
        untetheredVehicle = false;
        shipTimer = 0f;
    }
}
