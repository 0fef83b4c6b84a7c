// Stand-in for the game (Il2CppScheduleOne.ItemFramework, Product, Clothing, Registry): item definitions, item instances, slots and the item registry, for running the mod outside the game.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition of the game by ID; the host adds them.</summary>
    public static class Registry
    {
        static readonly Dictionary<string, ItemDefinition> items = new Dictionary<string, ItemDefinition>();

        public static void AddToRegistry(ItemDefinition item)
        {
            if (item != null && !string.IsNullOrEmpty(item.ID)) items[item.ID.ToLowerInvariant()] = item;
        }

        /// <summary>The definition with this ID (any case), or null.</summary>
        public static ItemDefinition GetItem(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return items.TryGetValue(id.ToLowerInvariant(), out ItemDefinition d) && d != null ? d : null;
        }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    /// <summary>What an item is: ID, name and how many stack in one slot.</summary>
    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public int StackLimit = 10;

        /// <summary>A new instance of this item, quantity of them in one stack.</summary>
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    /// <summary>Some of one item: a definition and a count.</summary>
    public class ItemInstance : Il2CppObjectBase
    {
        public ItemDefinition Definition;
        public int Quantity;

        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public string ID => Definition != null ? Definition.ID : null;

        public string Name => Definition != null ? Definition.Name : null;

        public int StackLimit => Definition != null ? Definition.StackLimit : 1;

        public virtual bool CanStackWith(ItemInstance other) => other != null && other.GetType() == GetType() && other.ID == ID;

        /// <summary>The same item, in another count.</summary>
        public virtual ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (ItemInstance)MemberwiseClone();
            if (overrideQuantity >= 0) copy.Quantity = overrideQuantity;
            return copy;
        }
    }

    /// <summary>A place for one stack of items.</summary>
    public class ItemSlot : Il2CppObjectBase
    {
        public ItemInstance ItemInstance { get; private set; }

        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        public void SetStoredItem(ItemInstance instance)
        {
            ItemInstance = instance != null && instance.Quantity > 0 ? instance : null;
        }

        public void ClearStoredInstance() => ItemInstance = null;

        /// <summary>Adds to (or takes from) the stack; an empty stack leaves the slot.</summary>
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }

        /// <summary>How many of item this slot can still take.</summary>
        public int RoomFor(ItemInstance item)
        {
            if (item == null) return 0;
            if (ItemInstance == null) return item.StackLimit;
            return ItemInstance.CanStackWith(item) ? System.Math.Max(0, ItemInstance.StackLimit - ItemInstance.Quantity) : 0;
        }
    }

    public class HotbarSlot : ItemSlot
    {
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType
    {
        Marijuana = 0,
        Methamphetamine = 1,
        Cocaine = 2,
        Shrooms = 3,
    }

    /// <summary>A drug product: its kind and its asking price per unit.</summary>
    public class ProductDefinition : ItemDefinition
    {
        public EDrugType DrugType;
        public float Price;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity);
    }

    /// <summary>Mushrooms, with the eyeball material the game gives someone high on them.</summary>
    public class ShroomDefinition : ProductDefinition
    {
        public Material EyeballMaterial;
    }

    /// <summary>A stack of packs of a product; Amount is the units in each pack (1 for a baggie).</summary>
    public class ProductItemInstance : ItemInstance
    {
        public int Amount = 1;

        public ProductItemInstance(ItemDefinition definition, int quantity, int amount = 1) : base(definition, quantity)
        {
            Amount = amount;
        }

        public override bool CanStackWith(ItemInstance other) =>
            base.CanStackWith(other) && ((ProductItemInstance)other).Amount == Amount;
    }
}

namespace Il2CppScheduleOne.Clothing
{
    public enum EClothingSlot
    {
        Head = 0,
        Top = 1,
        Bottom = 2,
        Feet = 3,
        Outerwear = 4,
    }

    /// <summary>A piece of clothing: where it goes, whether it takes a colour, and the avatar object it puts on.</summary>
    public class ClothingDefinition : ItemDefinition
    {
        public EClothingSlot Slot;
        public bool Colorable;
        /// <summary>What the avatar wears for it (read by name by the mod).</summary>
        public Object ClothingAvatarObject;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ClothingInstance(this, quantity);
    }

    public class ClothingInstance : ItemInstance
    {
        public ClothingInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }

        /// <summary>The piece as the avatar takes it: the avatar object of its definition.</summary>
        public Il2CppScheduleOne.Core.Avatar.SerializedAvatarObject GetSerializedAvatarObject() =>
            new Il2CppScheduleOne.Core.Avatar.SerializedAvatarObject((Definition as ClothingDefinition)?.ClothingAvatarObject);
    }
}

namespace Il2CppScheduleOne.Core.Avatar
{
    /// <summary>One thing an avatar wears, as handed to the avatar's appearance.</summary>
    public class SerializedAvatarObject : Il2CppObjectBase
    {
        public UnityEngine.Object AvatarObject;

        public SerializedAvatarObject(UnityEngine.Object avatarObject) { AvatarObject = avatarObject; }
    }
}
