// Stand-in for the game (Il2CppScheduleOne.UI): the HUD, notifications, the compass and the handover (deal) screen, for running the mod outside the game.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    /// <summary>The game's on-screen overlay; hidden by switching its canvas off.</summary>
    public class HUD : Singleton<HUD>
    {
        public Canvas canvas;
    }

    /// <summary>The pop-up notifications; each one sent is kept, newest last, and printed as it is sent.</summary>
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public class Notification
        {
            public string Title;
            public string Subtitle;
            public Sprite Icon;
            public float Duration;
        }

        public readonly List<Notification> Sent = new List<Notification>();

        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            Sent.Add(new Notification { Title = title, Subtitle = subtitle, Icon = icon, Duration = duration });
            System.Console.WriteLine("  (game) notification: " + title + " | " + subtitle);
        }
    }
}

namespace Il2CppScheduleOne.UI.Compass
{
    public class CompassManager : Singleton<CompassManager>
    {
        public Canvas Canvas;
    }
}

namespace Il2CppScheduleOne.UI.Handover
{
    /// <summary>
    /// The deal screen: the player puts items on it and names a price; the customer's callback
    /// decides. Items on the screen are out of the player's inventory until returned.
    /// </summary>
    public class HandoverScreen : Singleton<HandoverScreen>
    {
        readonly List<ItemInstance> customerItems = new List<ItemInstance>();
        Il2CppSystem.Action<Il2CppSystem.Collections.Generic.List<ItemInstance>, float> onSubmit;
        Il2CppSystem.Action onCancel;
        Il2CppSystem.Func<Il2CppSystem.Collections.Generic.List<ItemInstance>, float, float> successChance;

        public bool IsOpen { get; private set; }

        /// <summary>The customer the open offer is for.</summary>
        public Il2CppScheduleOne.Economy.Customer CurrentCustomer { get; private set; }

        public string Title { get; private set; }

        public string Instruction { get; private set; }

        public string Warning { get; private set; }

        public void SetTitle(string title) => Title = title;

        public void SetInstruction(string instruction) => Instruction = instruction;

        public void SetWarning(string warning) => Warning = warning;

        /// <summary>The items on the screen now.</summary>
        public Il2CppSystem.Collections.Generic.List<ItemInstance> GetHandoverItems()
        {
            var list = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
            foreach (ItemInstance item in customerItems) list.Add(item);
            return list;
        }

        /// <summary>The items on the screen are given away.</summary>
        public void DestroyCustomerItems() => customerItems.Clear();

        /// <summary>The items on the screen go back into the player's inventory.</summary>
        public void ReturnCustomerItems()
        {
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                foreach (ItemInstance item in customerItems) PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(item);
            customerItems.Clear();
        }

        /// <summary>Opens the screen for an offer to customer: onSubmit gets the items and the price, successChance tells the odds.</summary>
        public void Open_Offer(Il2CppScheduleOne.Economy.Customer customer,
            Il2CppSystem.Action<Il2CppSystem.Collections.Generic.List<ItemInstance>, float> onSubmit,
            Il2CppSystem.Action onCancel,
            Il2CppSystem.Func<Il2CppSystem.Collections.Generic.List<ItemInstance>, float, float> successChance)
        {
            customerItems.Clear();
            CurrentCustomer = customer;
            this.onSubmit = onSubmit;
            this.onCancel = onCancel;
            this.successChance = successChance;
            Title = Instruction = Warning = null;
            IsOpen = true;
        }

        // ---- the player's side (driven by the host) ----

        /// <summary>The player puts an item (already taken out of the inventory) on the screen.</summary>
        public void AddItem(ItemInstance item)
        {
            if (IsOpen && item != null) customerItems.Add(item);
        }

        /// <summary>The chance of success the screen shows for this price.</summary>
        public float GetSuccessChance(float price) => successChance != null ? successChance.Invoke(GetHandoverItems(), price) : 0f;

        /// <summary>The player offers the items for price; what the customer leaves on the screen goes back to the player.</summary>
        public void Submit(float price)
        {
            if (!IsOpen) return;
            var submit = onSubmit;
            IsOpen = false;
            submit?.Invoke(GetHandoverItems(), price);
            ReturnCustomerItems();
        }

        /// <summary>The player closes the screen: the items go back, the customer hears of it.</summary>
        public void Cancel()
        {
            if (!IsOpen) return;
            IsOpen = false;
            ReturnCustomerItems();
            onCancel?.Invoke();
        }
    }
}
