// Stand-in for the game's items: GrabbableObject and its kinds (ShotgunItem, StunGrenadeItem,
// RagdollGrabbableObject), the Item properties asset, Battery, the InteractTrigger a player hovers, the dead body
// (DeadBodyInfo) and the company desk (DepositItemsDesk) that sells items.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : Object
{
    public string itemName = "Item";
    public int itemId;
    public bool isScrap, twoHanded, requiresBattery;
    public float weight = 1f;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public class Battery
{
    public bool empty;
    public float charge = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public bool isHeld;
    public int scrapValue;
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
}

public class StunGrenadeItem : GrabbableObject
{
    /// <summary>The grenade goes off: players near the blast are stunned and hurt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime)
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && Vector3.Distance(local.transform.position, explosionPosition) < 5f) local.DamagePlayer(20, CauseOfDeath.Blast);
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
}

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = "Interact : [E]";
    public Sprite hoverIcon;
}

public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();

    void Awake() => IsServer = true;

    /// <summary>The company takes the items on the desk a moment after the sale, pays for them and shows the earnings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator delayedAcceptanceOfItems(int newGroupCredits, GrabbableObject[] objectsOnDesk)
    {
        yield return new WaitForSeconds(1f);
        float rate = StartOfRound.Instance != null ? StartOfRound.Instance.companyBuyingRate : 1f;
        int earned = 0;
        foreach (GrabbableObject item in objectsOnDesk) earned += (int)(item.scrapValue * rate);
        if (HUDManager.Instance != null) HUDManager.Instance.DisplayCreditsEarning(earned, objectsOnDesk, newGroupCredits + earned);
        foreach (GrabbableObject item in objectsOnDesk) Destroy(item.gameObject);
        itemsOnCounter.Clear();
    }
}
