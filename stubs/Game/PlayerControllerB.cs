// Stand-in for the game's GameNetcodeStuff.PlayerControllerB (the player) and the CauseOfDeath enum: the fields
// the plug-in reads and the methods it patches, each doing the game's part on the local player and the HUD.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped, Scratching }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled = true, isInsideFactory, isInHangarShipRoom = true, isUnderwater;
        public bool isSprinting, isExhausted, isTypingChat, inTerminalMenu, inSpecialMenu, speakingToWalkieTalkie, twoHanded;
        public float sprintMeter = 1f, carryWeight = 1f, insanityLevel, maxInsanityLevel = 50f, fallValueUncapped;
        public Vector2 moveInputVector;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer, pocketedFlashlight;
        public int currentItemSlot;
        public Camera gameplayCamera;
        public Transform localVisor, localVisorTargetPoint;
        public Light helmetLight;
        public CharacterController thisController;
        public Image cursorIcon, sprintMeterUI;
        public TextMeshProUGUI cursorTip;
        public Sprite grabItemIcon;
        public InteractTrigger hoveringOverTrigger;
        public QuickMenuManager quickMenuManager;
        public PlayerControllerB spectatedPlayerScript;

        /// <summary>Builds the player's camera, visor (its helmet mesh the first child) and helmet light, as the player prefab holds them.</summary>
        void Awake()
        {
            gameplayCamera = Child("MainCamera").AddComponent<Camera>();
            localVisor = Child("ScavengerHelmet").transform;
            new GameObject("ScavengerHelmetGlass").AddComponent<MeshRenderer>().transform.SetParent(localVisor, false);
            localVisorTargetPoint = Child("VisorTargetPoint").transform;
            helmetLight = Child("HelmetLight").AddComponent<Light>();
            helmetLight.enabled = false;
            thisController = gameObject.AddComponent<CharacterController>();
            quickMenuManager = Child("QuickMenu").AddComponent<QuickMenuManager>();
            grabItemIcon = HUDManager.Icon("GrabItemIcon");
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == null)
                GameNetworkManager.Instance.localPlayerController = this;
            // Ownership is set by whether a local player is already registered. Only the first
            // player built while a StartOfRound exists owns itself, and every player does when
            // none exists. In Netcode for GameObjects, IsOwner is read-only and follows the
            // object's network owner.
            IsOwner = StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController == null;
            if (HUDManager.Instance != null) HUDManager.Instance.LinkPlayer(this);
        }

        GameObject Child(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            return child;
        }

        /// <summary>Takes damage: health drops, the HUD shows it, and at zero the player dies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(causeOfDeath);
        }

        /// <summary>Another player's hit, as the network delivers it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, int playerWhoHit) => DamagePlayer(damageAmount, CauseOfDeath.Bludgeoning);

        /// <summary>Dies: drops the held items, leaves control and shows the spectator HUD.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            // The items are only removed from the slots: they are not moved, unparented or marked
            // as no longer held. The game instead drops them to the floor on death.
            for (int i = 0; i < ItemSlots.Length; i++) ItemSlots[i] = null;
            currentlyHeldObjectServer = null;
            carryWeight = 1f;
            if (HUDManager.Instance != null) HUDManager.Instance.HideHUD(true);
        }

        /// <summary>Switches the held slot (and fills it with an item picked up); the held item's drop tip shows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            HUDManager hud = HUDManager.Instance;
            if (fillSlotWithItem != null)
            {
                ItemSlots[slot] = fillSlotWithItem;
                fillSlotWithItem.isHeld = true;
                carryWeight += fillSlotWithItem.itemProperties != null ? fillSlotWithItem.itemProperties.weight - 1f : 0f;
                if (hud != null) hud.PlayerInfo.canvasGroup.GetComponent<Animator>().SetTrigger("GetItem");
            }
            currentlyHeldObjectServer = ItemSlots[slot];
            twoHanded = currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties != null && currentlyHeldObjectServer.itemProperties.twoHanded;
            if (hud == null) return;
            if (currentlyHeldObjectServer != null) hud.ChangeControlTipMultiple(new string[0], true, currentlyHeldObjectServer.itemProperties);
            else hud.ClearControlTips();
            hud.holdingTwoHandedItem.enabled = twoHanded;
            for (int i = 0; i < hud.itemSlotIconFrames.Length; i++)
            {
                hud.itemSlotIconFrames[i].GetComponent<Animator>().SetBool("selectedSlot", i == slot);
                GrabbableObject item = i < ItemSlots.Length ? ItemSlots[i] : null;
                hud.itemSlotIcons[i].enabled = item != null;
                hud.itemSlotIcons[i].sprite = item != null && item.itemProperties != null ? item.itemProperties.itemIcon : null;
            }
        }

        /// <summary>Drops an item: it leaves its slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            RemoveFromSlots(dropObject);
            dropObject.transform.position = targetFloorPosition;
        }

        /// <summary>Places an item on a surface: it leaves its slot and goes under the surface.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            RemoveFromSlots(placeObject);
            placeObject.transform.SetParent(parentObject, false);
            placeObject.transform.localPosition = positionOffset;
        }

        /// <summary>Destroys the item in a slot (used up or sold).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyItemInSlot(int itemSlot)
        {
            GrabbableObject item = ItemSlots[itemSlot];
            if (item == null) return;
            RemoveFromSlots(item);
            Destroy(item.gameObject);
        }

        void RemoveFromSlots(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != item) continue;
                ItemSlots[i] = null;
                if (HUDManager.Instance != null) HUDManager.Instance.itemSlotIcons[i].enabled = false;
            }
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                if (HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
            }
            twoHanded = false;
            if (HUDManager.Instance != null) HUDManager.Instance.holdingTwoHandedItem.enabled = false;
            item.isHeld = false;
            carryWeight = Mathf.Max(1f, carryWeight - (item.itemProperties != null ? item.itemProperties.weight - 1f : 0f));
        }

        /// <summary>Shows the cursor icon and tip of the trigger the player looks at.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            bool hovering = hoveringOverTrigger != null && !isPlayerDead;
            cursorIcon.enabled = hovering;
            cursorIcon.sprite = hovering ? hoveringOverTrigger.hoverIcon : null;
            cursorTip.text = hovering ? hoveringOverTrigger.hoverTip : "";
        }

        /// <summary>Landing after a fall: a hard landing hurts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerHitGroundEffects()
        {
            if (fallValueUncapped < -38f) DamagePlayer(fallValueUncapped < -48f ? 100 : 40, CauseOfDeath.Gravity);
            fallValueUncapped = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (!IsOwner || isPlayerDead || sprintMeterUI == null) return;
            sprintMeterUI.fillAmount = sprintMeter;
            SetHoverTipAndCurrentInteractTrigger();
        }
    }
}
