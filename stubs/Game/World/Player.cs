// Stand-in for the game (Il2CppScheduleOne.PlayerScripts): the local player, its camera, movement, inventory and clothing, for running the mod outside the game.
using System.Collections.Generic;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    /// <summary>
    /// The player character. The first one made while none is alive is the local player (the game
    /// does this when the player spawns).
    /// </summary>
    public class Player : MonoBehaviour
    {
        static Player local;

        public Player() { if (local == null) local = this; }

        public static Player Local => local == null ? null : local;

        /// <summary>The player's body; the host puts it under the player.</summary>
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;

        /// <summary>What the player wears, slot by slot.</summary>
        public PlayerClothing Clothing;

        /// <summary>Whether the player's own body is shown to the camera (hidden in first person).</summary>
        public bool ThirdPersonMeshesVisible { get; private set; }

        public void SetThirdPersonMeshesVisibility(bool visible) => ThirdPersonMeshesVisible = visible;

        // The player's arm and body animations run on the avatar's animator.
        Animator BodyAnimator => Avatar != null ? Avatar.GetComponentInChildren<Animator>(true) : null;

        public void SetAnimationTrigger(string trigger)
        {
            Animator a = BodyAnimator;
            if (a != null) a.SetTrigger(trigger);
        }

        public void ResetAnimationTrigger(string trigger)
        {
            Animator a = BodyAnimator;
            if (a != null) a.ResetTrigger(trigger);
        }

        public void SetAnimationBool(string name, bool value)
        {
            Animator a = BodyAnimator;
            if (a != null) a.SetBool(name, value);
        }
    }

    /// <summary>The player's clothing slots; each holds a clothing item or nothing.</summary>
    public class PlayerClothing : MonoBehaviour
    {
        Dictionary<EClothingSlot, ItemSlot> bySlot = new Dictionary<EClothingSlot, ItemSlot>();

        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; private set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        /// <summary>The slot for a body place; made empty on first use.</summary>
        public ItemSlot GetClothingSlot(EClothingSlot slot)
        {
            if (!bySlot.TryGetValue(slot, out ItemSlot s))
            {
                s = new ItemSlot();
                bySlot[slot] = s;
                ItemSlots.Add(s);
            }
            return s;
        }

        protected override Component CloneComponent()
        {
            var copy = (PlayerClothing)base.CloneComponent();
            // A clone starts with empty slots of its own.
            copy.ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            copy.bySlot = new Dictionary<EClothingSlot, ItemSlot>();
            return copy;
        }
    }

    /// <summary>
    /// The player's view. Overrides put the camera at a given pose until stopped; the pose before
    /// the first override comes back on stop. Nothing is drawn.
    /// </summary>
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        readonly List<string> activeUIElements = new List<string>();
        bool transformOverridden;
        Vector3 savedLocalPosition;
        Quaternion savedLocalRotation;
        bool fovOverridden;
        float savedFov;
        bool canLook = true;

        /// <summary>True while the camera looks at the player's own avatar (the game's avatar view).</summary>
        public bool ViewingAvatar { get; set; }

        /// <summary>True while the game's free camera is on.</summary>
        public bool FreeCamEnabled { get; set; }

        public bool CanLook => canLook;

        public void SetCanLook(bool c) => canLook = c;

        public void FreeMouse(bool forceVisible = false) => Cursor.visible = true;

        public void LockMouse(bool forceHidden = false) => Cursor.visible = false;

        public void AddActiveUIElement(string name)
        {
            if (!activeUIElements.Contains(name)) activeUIElements.Add(name);
        }

        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);

        public bool IsUIElementActive(string name) => activeUIElements.Contains(name);

        public void OverrideTransform(Vector3 worldPos, Quaternion rot, float lerpTime, bool keepParented = false)
        {
            if (!transformOverridden)
            {
                savedLocalPosition = transform.localPosition;
                savedLocalRotation = transform.localRotation;
                transformOverridden = true;
            }
            transform.position = worldPos;
            transform.rotation = rot;
        }

        /// <summary>Where the player's eyes are: the camera's own place on the player, also while an override has moved it.</summary>
        internal Vector3 EyePosition =>
            transformOverridden && transform.parent != null ? transform.parent.TransformPoint(savedLocalPosition) : transform.position;

        public void StopTransformOverride(float lerpTime, bool reenableCameraLook = true, bool returnToOriginalRotation = true)
        {
            if (transformOverridden)
            {
                transform.localPosition = savedLocalPosition;
                if (returnToOriginalRotation) transform.localRotation = savedLocalRotation;
                transformOverridden = false;
            }
            if (reenableCameraLook) canLook = true;
        }

        Camera Cam => GetComponentInChildren<Camera>(true);

        public void OverrideFOV(float fov, float lerpTime)
        {
            Camera cam = Cam;
            if (cam == null) return;
            if (!fovOverridden) { savedFov = cam.fieldOfView; fovOverridden = true; }
            cam.fieldOfView = fov;
        }

        public void StopFOVOverride(float lerpTime)
        {
            Camera cam = Cam;
            if (fovOverridden && cam != null) cam.fieldOfView = savedFov;
            fovOverridden = false;
        }
    }

    /// <summary>
    /// The player's walking: the game's capsule controller. The position is the capsule's centre,
    /// CentreHeight above the feet. Teleport puts the capsule at a pose at once; each frame the
    /// capsule settles onto the first collider below it, and stays where it is over nothing.
    /// </summary>
    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        /// <summary>Height of the capsule's centre above the feet.</summary>
        internal const float CentreHeight = 1f;

        public bool CanMove { get; set; } = true;

        /// <summary>Puts the capsule's centre at this point.</summary>
        public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity = false)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        /// <summary>
        /// The controller's step, run each frame: straight down from the centre onto the first
        /// solid collider (the player's own body and triggers left out), the centre CentreHeight
        /// above it.
        /// </summary>
        internal static void Settle()
        {
            if (!InstanceExists) return;
            PlayerMovement m = Instance;
            if (!m.isActiveAndEnabled) return;
            Transform t = m.transform;
            Vector3 c = t.position;
            if (Physics.Nearest(c, Vector3.down, float.PositiveInfinity, ~0, QueryTriggerInteraction.Ignore, t, out RaycastHit hit))
                t.position = new Vector3(c.x, hit.point.y + CentreHeight, c.z);
        }
    }

    /// <summary>The player's hotbar: eight slots, one of which may be in the hand.</summary>
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int HotbarSlotCount = 8;

        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = NewSlots();

        /// <summary>The slot in the player's hand, or null.</summary>
        public HotbarSlot equippedSlot;

        public bool isAnythingEquipped => equippedSlot != null && equippedSlot.ItemInstance != null;

        /// <summary>Whether the item in hand is drawn in first person.</summary>
        public bool ViewmodelVisible { get; private set; } = true;

        static Il2CppSystem.Collections.Generic.List<HotbarSlot> NewSlots()
        {
            var slots = new Il2CppSystem.Collections.Generic.List<HotbarSlot>();
            for (int i = 0; i < HotbarSlotCount; i++) slots.Add(new HotbarSlot());
            return slots;
        }

        protected override Component CloneComponent()
        {
            var copy = (PlayerInventory)base.CloneComponent();
            copy.hotbarSlots = NewSlots();
            copy.equippedSlot = null;
            return copy;
        }

        public void SetViewmodelVisible(bool visible) => ViewmodelVisible = visible;

        /// <summary>The game's hotbar keys: 1-8 take that slot in hand, the same key again puts it away.</summary>
        internal static void TakeHotbarKeys()
        {
            if (!InstanceExists) return;
            PlayerInventory inv = Instance;
            for (int i = 0; i < HotbarSlotCount; i++)
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Alpha1 + i))
                    inv.equippedSlot = inv.equippedSlot == inv.hotbarSlots[i] ? null : inv.hotbarSlots[i];
        }

        public uint GetAmountOfItem(string id)
        {
            uint n = 0;
            foreach (HotbarSlot s in hotbarSlots)
                if (s.ItemInstance != null && s.ItemInstance.ID == id) n += (uint)s.Quantity;
            return n;
        }

        public void RemoveAmountOfItem(string id, uint amount = 1)
        {
            foreach (HotbarSlot s in hotbarSlots)
            {
                if (amount == 0) return;
                if (s.ItemInstance == null || s.ItemInstance.ID != id) continue;
                int take = (int)System.Math.Min(amount, (uint)s.Quantity);
                s.ChangeQuantity(-take);
                amount -= (uint)take;
            }
        }

        /// <summary>True when quantity more of the item fit: onto stacks of the same item and into empty slots.</summary>
        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            if (item == null) return false;
            int room = 0;
            foreach (HotbarSlot s in hotbarSlots) room += s.RoomFor(item);
            return room >= quantity;
        }

        /// <summary>Stacks the item onto slots holding the same item, then fills empty slots; what does not fit is dropped.</summary>
        public void AddItemToInventory(ItemInstance item)
        {
            if (item == null) return;
            int left = item.Quantity;
            foreach (HotbarSlot s in hotbarSlots)
            {
                if (left <= 0) return;
                if (s.ItemInstance == null || !s.ItemInstance.CanStackWith(item)) continue;
                int put = System.Math.Min(left, s.RoomFor(item));
                s.ChangeQuantity(put);
                left -= put;
            }
            foreach (HotbarSlot s in hotbarSlots)
            {
                if (left <= 0) return;
                if (s.ItemInstance != null) continue;
                int put = System.Math.Min(left, item.StackLimit);
                s.SetStoredItem(item.GetCopy(put));
                left -= put;
            }
        }
    }
}
