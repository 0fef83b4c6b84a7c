// Stand-in for the game: the host's controls over the stand-in game (load a scene, set the clock,
// day and cash, give items, move the player, look at and use prompts, offer on the deal screen,
// complete a deal, move NPCs in and out, turn, save, report the state), for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Handover;
using UnityEngine;

namespace StubHost
{
    /// <summary>
    /// What the game does around the mod, driven by the host: scenes, clock, money, inventory,
    /// the player's place, the interaction prompts in reach, the deal screen and saving. The
    /// player's side only: everything the mod reads back is what the game or the mod put there.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Loads a scene: the old scene's objects are destroyed (all but those kept by
        /// DontDestroyOnLoad), then scene "Main" builds the town.
        /// </summary>
        public static void LoadScene(string name)
        {
            UnityEngine.Object.DestroyScene();
            Engine.ActiveSceneName = name;
            Town.Clear();
            if (name == "Main") Town.Build();
        }

        /// <summary>Sets the game clock to HHMM (e.g. 1400).</summary>
        public static void SetTime(int hhmm) => Clock().SetTime_Server(hhmm);

        /// <summary>Moves the days elapsed on to the next day (or today) that is this weekday.</summary>
        public static void SetDay(string name)
        {
            var day = (EDay)Enum.Parse(typeof(EDay), name, true);
            TimeManager clock = Clock();
            int ahead = ((int)day - (int)clock.CurrentDay + 7) % 7;
            clock.ElapsedDays += ahead;
        }

        /// <summary>Sets the cash in the player's pocket.</summary>
        public static void SetCash(float amount)
        {
            MoneyManager money = Money();
            money.ChangeCashBalance(amount - money.cashBalance, false, false);
        }

        /// <summary>Puts n of the item (by registry ID) into the player's inventory; what doesn't fit is reported.</summary>
        public static void Give(string itemId, int n)
        {
            ItemDefinition def = Registry.GetItem(itemId);
            if (def == null) { Console.WriteLine("  (game) no item \"" + itemId + "\" in the registry"); return; }
            PlayerInventory inv = Inventory();
            ItemInstance item = def.GetDefaultInstance(n);
            if (!inv.CanItemFitInInventory(item, n)) Console.WriteLine("  (game) not all of " + n + " x " + itemId + " fit in the inventory");
            inv.AddItemToInventory(item);
        }

        /// <summary>
        /// Puts the player just outside the door of the game building with this name, facing the
        /// door, within reach of its prompt.
        /// </summary>
        public static void GoToDoor(string buildingName)
        {
            NPCEnterableBuilding building = Building(buildingName);
            if (building == null) { Console.WriteLine("  (game) no building \"" + buildingName + "\""); return; }
            StaticDoor door = building.Doors == null ? null : building.Doors.FirstOrDefault(d => d != null && d.IntObj != null);
            if (door == null) { Console.WriteLine("  (game) \"" + buildingName + "\" has no door"); return; }
            Vector3 target = door.IntObj.transform.position;
            Vector3 stand = door.AccessPoint != null ? door.AccessPoint.position : door.transform.position - door.transform.forward * 1.2f;
            Vector3 look = target - stand;
            look.y = 0f;
            Quaternion facing = look.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(look.normalized) : door.transform.rotation;
            Movement().Teleport(stand + Vector3.up * PlayerMovement.CentreHeight, facing, false);
            PlayerCamera cam = PlayerSingleton<PlayerCamera>.InstanceExists ? PlayerSingleton<PlayerCamera>.Instance : null;
            if (cam != null) cam.transform.localRotation = Quaternion.identity;
        }

        /// <summary>Puts the player's feet at this point (the capsule's centre above it), keeping the facing.</summary>
        public static void Teleport(Vector3 position)
        {
            PlayerMovement move = Movement();
            move.Teleport(position + Vector3.up * PlayerMovement.CentreHeight, move.transform.rotation, false);
        }

        /// <summary>
        /// Every interaction prompt in reach, nearest first, as the game shows it on hover: each
        /// one is hovered (its onHovered fires), then shown unless its state hides it. One that
        /// can't be used now is marked "[not usable]", a plain label "[label]".
        /// </summary>
        public static IEnumerable<string> Prompts()
        {
            var shown = new List<string>();
            foreach (InteractableObject io in InReach())
            {
                io.Hovered();
                string text = Shown(io);
                if (text != null) shown.Add(text);
            }
            return shown;
        }

        /// <summary>
        /// Hovers the prompts in reach, nearest first, until one shows text containing this text
        /// (any case); presses interact on it if it can be used. False when there is none.
        /// </summary>
        public static bool Use(string text)
        {
            foreach (InteractableObject io in InReach())
            {
                io.Hovered();
                if (io.interactionState == InteractableObject.EInteractableState.Disabled) continue;
                if (io.message == null || io.message.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (io.interactionState == InteractableObject.EInteractableState.Default) io.StartInteract();
                else Console.WriteLine("  (game) \"" + io.message + "\" can't be used now");
                return true;
            }
            return false;
        }

        /// <summary>
        /// On the open deal screen: takes n of the item out of the inventory, puts them on the
        /// screen and offers them for the price (the screen's submit: the mod's callback decides,
        /// what it leaves on the screen comes back).
        /// </summary>
        public static void Offer(string itemId, int n, float price)
        {
            HandoverScreen screen = Singleton<HandoverScreen>.InstanceExists ? Singleton<HandoverScreen>.Instance : null;
            if (screen == null || !screen.IsOpen) { Console.WriteLine("  (game) no deal screen open"); return; }
            PlayerInventory inv = Inventory();
            int left = n;
            foreach (HotbarSlot slot in inv.hotbarSlots)
            {
                if (left <= 0) break;
                if (slot.ItemInstance == null || !string.Equals(slot.ItemInstance.ID, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                int take = Math.Min(left, slot.Quantity);
                ItemInstance part = slot.ItemInstance.GetCopy(take);
                slot.ChangeQuantity(-take);
                screen.AddItem(part);
                left -= take;
            }
            if (left > 0) Console.WriteLine("  (game) only " + (n - left) + " x " + itemId + " in the inventory");
            Console.WriteLine("  (game) success chance shown: " + (screen.GetSuccessChance(price) * 100f).ToString("0", CultureInfo.InvariantCulture) + "%");
            screen.Submit(price);
        }

        /// <summary>
        /// The game completes a deal with the customer of this first name for this payment: the
        /// customer's contract carries the payment and its deal-completed event fires.
        /// </summary>
        public static void Deal(string firstName, float payment)
        {
            NPC npc = Person(firstName);
            Customer customer = npc == null ? null : npc.GetComponent<Customer>();
            if (customer == null) { Console.WriteLine("  (game) no customer \"" + firstName + "\""); return; }
            if (customer.CurrentContract == null) customer.CurrentContract = new GameObject("Contract").AddComponent<Contract>();
            customer.CurrentContract.Payment = payment;
            customer.onDealCompleted.Invoke();
        }

        /// <summary>
        /// The schedule moves an NPC into the game building of this name (null: out of the one it
        /// is in); its stay there is its active schedule entry.
        /// </summary>
        public static void MoveNpc(string firstName, string buildingName)
        {
            NPC npc = Person(firstName);
            if (npc == null) { Console.WriteLine("  (game) no NPC \"" + firstName + "\""); return; }
            NPCScheduleManager schedule = npc.Behaviour.ScheduleManager;
            if (buildingName == null) { schedule.ActiveAction = null; npc.ExitBuilding(); return; }
            NPCEnterableBuilding building = Building(buildingName);
            if (building == null) { Console.WriteLine("  (game) no building \"" + buildingName + "\""); return; }
            Town.Stay(npc, building);
        }

        /// <summary>Turns the player right by deg (left when negative) and the camera up by pitch (down when negative).</summary>
        public static void Turn(float deg, float pitch)
        {
            Transform body = Movement().transform;
            body.rotation = Quaternion.Euler(0f, deg, 0f) * body.rotation;
            PlayerCamera cam = PlayerSingleton<PlayerCamera>.InstanceExists ? PlayerSingleton<PlayerCamera>.Instance : null;
            if (cam != null) cam.transform.localRotation = cam.transform.localRotation * Quaternion.Euler(-pitch, 0f, 0f);
        }

        /// <summary>The game saves: the save manager's save-complete event fires.</summary>
        public static void Save()
        {
            if (!Singleton<SaveManager>.InstanceExists) { Console.WriteLine("  (game) no save manager"); return; }
            Singleton<SaveManager>.Instance.Save();
        }

        /// <summary>One line: position, cash, clock and weekday, inventory.</summary>
        public static string State()
        {
            var sb = new StringBuilder();
            if (PlayerSingleton<PlayerMovement>.InstanceExists)
            {
                // The feet (below the capsule's centre) and the height of the eyes (the camera's own
                // place on the player, also while an override has moved the camera) above them.
                Vector3 p = PlayerSingleton<PlayerMovement>.Instance.transform.position - Vector3.up * PlayerMovement.CentreHeight;
                Vector3 eyes = PlayerSingleton<PlayerCamera>.InstanceExists ? PlayerSingleton<PlayerCamera>.Instance.EyePosition : Eye();
                sb.Append("at (").Append(F(p.x)).Append(", ").Append(F(p.y)).Append(", ").Append(F(p.z)).Append(')')
                  .Append(" eyes ").Append(F(eyes.y - p.y)).Append(" m up");
            }
            else sb.Append("no player");
            if (NetworkSingleton<MoneyManager>.InstanceExists)
                sb.Append(" | cash $").Append(NetworkSingleton<MoneyManager>.Instance.cashBalance.ToString("0.##", CultureInfo.InvariantCulture))
                  .Append(" | bank $").Append(NetworkSingleton<MoneyManager>.Instance.onlineBalance.ToString("0.##", CultureInfo.InvariantCulture));
            if (NetworkSingleton<TimeManager>.InstanceExists)
            {
                TimeManager t = NetworkSingleton<TimeManager>.Instance;
                sb.Append(" | ").Append((t.CurrentTime / 100).ToString("00")).Append(':').Append((t.CurrentTime % 100).ToString("00"))
                  .Append(' ').Append(t.CurrentDay).Append(" (day ").Append(t.ElapsedDays).Append(')');
            }
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
            {
                var items = new List<string>();
                foreach (HotbarSlot s in PlayerSingleton<PlayerInventory>.Instance.hotbarSlots)
                    if (s.ItemInstance != null) items.Add(s.ItemInstance.ID + " x " + s.Quantity);
                sb.Append(" | inventory: ").Append(items.Count == 0 ? "empty" : string.Join(", ", items));
            }
            if (Singleton<HUD>.InstanceExists) sb.Append(" | HUD ").Append(Singleton<HUD>.Instance.canvas.enabled ? "shown" : "hidden");
            ParticleSystemRenderer rain = UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>().FirstOrDefault(r => r.name == "Rain");
            if (rain != null) sb.Append(" | rain ").Append(rain.enabled ? "shown" : "hidden");
            return sb.ToString();
        }

        // ---- helpers ----

        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Where the player looks from: the main camera, else the player's eyes.</summary>
        static Vector3 Eye()
        {
            Camera cam = Camera.main;
            if (cam != null) return cam.transform.position;
            return Movement().transform.position + Vector3.up * (Town.EyeHeight - PlayerMovement.CentreHeight);
        }

        /// <summary>Live, active interactables within their own reach of the eye, nearest first.</summary>
        static List<InteractableObject> InReach()
        {
            Vector3 eye = Eye();
            return UnityEngine.Object.FindObjectsOfType<InteractableObject>()
                .Where(io => io != null && io.isActiveAndEnabled)
                .Select(io => (io, d: Vector3.Distance(eye, io.transform.position)))
                .Where(x => x.d <= x.io.MaxInteractionRange)
                .OrderBy(x => x.d)
                .Select(x => x.io)
                .ToList();
        }

        /// <summary>The prompt as the game shows it after hovering, or null when hidden.</summary>
        static string Shown(InteractableObject io)
        {
            switch (io.interactionState)
            {
                case InteractableObject.EInteractableState.Disabled: return null;
                case InteractableObject.EInteractableState.Invalid: return io.message + " [not usable]";
                case InteractableObject.EInteractableState.Label: return io.message + " [label]";
                default: return io.message;
            }
        }

        /// <summary>The live game building of this name (any case), or null.</summary>
        internal static NPCEnterableBuilding Building(string name) => UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>()
            .FirstOrDefault(b => b != null && string.Equals(b.BuildingName, name, StringComparison.OrdinalIgnoreCase));

        static NPC Person(string firstName) => UnityEngine.Object.FindObjectsOfType<NPC>()
            .FirstOrDefault(n => string.Equals(n.FirstName, firstName, StringComparison.OrdinalIgnoreCase));

        static TimeManager Clock() => NetworkSingleton<TimeManager>.Instance ?? throw new InvalidOperationException("no TimeManager: load scene \"Main\" first");

        static MoneyManager Money() => NetworkSingleton<MoneyManager>.Instance ?? throw new InvalidOperationException("no MoneyManager: load scene \"Main\" first");

        static PlayerInventory Inventory() => PlayerSingleton<PlayerInventory>.Instance ?? throw new InvalidOperationException("no player: load scene \"Main\" first");

        static PlayerMovement Movement() => PlayerSingleton<PlayerMovement>.Instance ?? throw new InvalidOperationException("no player: load scene \"Main\" first");
    }
}
