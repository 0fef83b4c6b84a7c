// Stand-in for the game (Il2CppScheduleOne.Economy, .Quests, .Properties): customers, what they like, and their contracts, for running the mod outside the game.
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Economy
{
    /// <summary>An NPC who buys product. It sits on the NPC's object.</summary>
    public class Customer : MonoBehaviour
    {
        /// <summary>Customers the player has met; the host adds them.</summary>
        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers = new Il2CppSystem.Collections.Generic.List<Customer>();
        /// <summary>Customers the player has not met yet; the host adds them.</summary>
        public static Il2CppSystem.Collections.Generic.List<Customer> LockedCustomers = new Il2CppSystem.Collections.Generic.List<Customer>();

        public CustomerData CustomerData;
        /// <summary>How hooked the customer is, 0 to 1.</summary>
        public float CurrentAddiction;
        /// <summary>The deal agreed with the player, or null.</summary>
        public Contract CurrentContract;
        /// <summary>Fired when a deal with this customer is completed.</summary>
        public UnityEvent onDealCompleted = new UnityEvent();

        /// <summary>The NPC this customer is.</summary>
        public NPC NPC => GetComponent<NPC>();
    }

    /// <summary>What a customer likes.</summary>
    public class CustomerData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Properties.Property> PreferredProperties = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Properties.Property>();
    }
}

namespace Il2CppScheduleOne.Quests
{
    /// <summary>A deal agreed with a customer.</summary>
    public class Contract : MonoBehaviour
    {
        public float Payment;
    }
}

namespace Il2CppScheduleOne.Properties
{
    /// <summary>An effect a product can have (what customers prefer).</summary>
    public class Property : ScriptableObject
    {
        public string Name;
    }
}
