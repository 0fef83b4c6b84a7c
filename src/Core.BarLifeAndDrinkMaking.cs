/*
 * Builds rumor lines about police and customers, and runs Bud's Bar while the player is inside it:
 * entry bookkeeping, last call and closing, happy hour, crowd reactions, tips, a cash bonus on
 * deals with bar visitors, and the bartender's drink-making. UpdateBarLife is the per-update entry
 * point; it detects entering, hooks deal events every two seconds and announces stage changes.
 * Player and NPC orders both go through StartDrinkJob, which bumps budJob and starts MakeDrink.
 * The animation loops check JobAlive, so CancelBudJob, which bumps budJob again, stops stale
 * coroutines and resets Bud, the taps and the shaker. Temporary objects are kept in budTemp so a
 * cancel can destroy them, and the prep coroutine hands the finished glass to Serve through the
 * madeDrink field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using TMPro;

namespace SyroNor;

public partial class Core : MelonMod
{
    // "The cops say..." - a random fact about the heat right now.
    string CopsRumor()
    {
        // Counts are keyed by Region.ToString(), so they only line up with the borough names
        // listed below when those strings match exactly.
        var perBorough = new Dictionary<string, int>();
        int on = 0;
        var officers = Il2CppScheduleOne.Police.PoliceOfficer.Officers;
        if (officers == null) return null;
        for (int i = 0; i < officers.Count; i++)
        {
            var o = officers[i];
            // Only officers out on the street count: null, inactive, unconscious or indoor
            // officers are skipped.
            if (o == null || !o.gameObject.activeInHierarchy || !o.IsConscious || o.isInBuilding) continue;
            string r = o.Region.ToString();
            perBorough[r] = perBorough.TryGetValue(r, out int c) ? c + 1 : 1;
            on++;
        }
        // With nobody on the street, a fixed line is returned, which also keeps heavy from staying
        // null in the message below.
        if (on == 0) return "My cousin at the station says they're all inside eating donuts right now. Good time to... jog.";
        string heavy = null; int hv = 0;
        // The strict > keeps the first borough enumerated among ties, so with two boroughs at 2
        // officers each, whichever comes first wins.
        foreach (var kv in perBorough) if (kv.Value > hv) { heavy = kv.Key; hv = kv.Value; }
        string[] all = { "Northtown", "Westville", "Downtown", "Docks", "Suburbia", "Uptown" };
        var quiet = new List<string>();
        // A borough with no officer on the street is quiet; a region string not in this list is
        // never offered as quiet.
        foreach (string b in all) if (!perBorough.ContainsKey(b)) quiet.Add(b);
        // The int Random.Range excludes its upper bound, so any quiet borough can be picked; with
        // none, the suffix is empty.
        string safer = quiet.Count > 0 ? $" {quiet[UnityEngine.Random.Range(0, quiet.Count)]} is quiet." : "";
        return $"Word is the cops are all over {heavy} right now. {hv} of 'em on the street.{safer}";
    }

    // Someone, somewhere, is craving what you're making.
    string CravingRumor()
    {
        // Returns null, meaning no rumor, when there are no unlocked customers.
        var all = Il2CppScheduleOne.Economy.Customer.UnlockedCustomers;
        if (all == null || all.Count == 0) return null;
        // Most addicted known customer = someone going without.
        Il2CppScheduleOne.Economy.Customer crav = null;
        for (int i = 0; i < all.Count; i++)
        {
            var c = all[i];
            if (c == null || c.NPC == null) continue;
            // The strict > keeps the first customer among equal addiction, so when everyone is at
            // 0 the first non-null customer is chosen.
            if (crav == null || c.CurrentAddiction > crav.CurrentAddiction) crav = c;
        }
        if (crav == null) return null;
        // A null first name concatenates as empty, leaving a leading space that the Trim below
        // removes.
        string who = SafeFirstName(crav.NPC) + " " + crav.NPC.LastName;
        string wants = "";
        // Any exception while reading preferences leaves wants empty, so the rumor is still
        // returned without it.
        try
        {
            var prefs = crav.CustomerData.PreferredProperties;
            // Names at most the first two preferred properties, e.g. " Wants something A or B."
            if (prefs != null && prefs.Count > 0) { wants = " Wants something " + prefs[0].Name; if (prefs.Count > 1) wants += " or " + prefs[1].Name; wants += "."; }
        }
        catch { }
        return $"{who.Trim()} over in {crav.NPC.Region} is climbing the walls. Hasn't had anything good in days.{wants}";
    }

    string NewCustomerRumor()
    {
        var locked = Il2CppScheduleOne.Economy.Customer.LockedCustomers;
        if (locked == null || locked.Count == 0) return null;
        // A single random pick; a null pick returns null instead of trying another customer.
        var c = locked[UnityEngine.Random.Range(0, locked.Count)];
        if (c == null || c.NPC == null) return null;
        return $"{(SafeFirstName(c.NPC) + " " + c.NPC.LastName).Trim()} in {c.NPC.Region} has been asking around for a new... supplier. A free sample goes a long way.";
    }

    // ===== The bar's own nightlife =====================================================

    // ---------- Bartender bonus on some NPC deals ----------
    // CustomerData exposes no buy price, so we hook the customer's own completion event
    // (Customer.onDealCompleted - a UnityEvent) and pay a slice of the contract's amount.

    void HookBarDeals()
    {
        // Throttled to one scan every 2 s, and only while the player is in Bud's Bar.
        if (Time.time < nextDealHook || current == null || current.GameName != "Bud's Bar") return;
        nextDealHook = Time.time + 2f;
        foreach (var v in visitors.Values)
        {
            var npc = v.npc;
            if (npc == null) continue;
            string id = npc.ID;
            // dealHooked stops a second listener from being added for the same NPC ID on later
            // scans; nothing here removes IDs or listeners.
            if (string.IsNullOrEmpty(id) || dealHooked.Contains(id)) continue;
            var cust = npc.GetComponent<Il2CppScheduleOne.Economy.Customer>();
            if (cust == null || cust.onDealCompleted == null) continue;
            // The ID is recorded before AddListener, so an exception while adding still counts the
            // customer as hooked and it is not retried.
            dealHooked.Add(id);
            // The closure captures this customer and its ID, so every completion event for it
            // calls OnDealCompleted with both.
            cust.onDealCompleted.AddListener(Compat.ToUnityAction(new Action(() => OnDealCompleted(cust, id))));
        }
    }

    void OnDealCompleted(Il2CppScheduleOne.Economy.Customer customer, string npcId)
    {
        try
        {
            // Listeners stay attached after the player leaves, so deals completed while the player
            // is elsewhere are ignored here.
            if (current == null || current.GameName != "Bud's Bar") return;
            Visitor v = null;
            foreach (var vv in visitors.Values)
                if (vv.npc != null && vv.npc.ID == npcId && vv.b != null && vv.b.GameName == "Bud's Bar") { v = vv; break; }
            if (v == null) return;   // only bar customers count
            // The deal is counted before the payment checks, so at BudStage 2 a deal with no
            // contract payment still counts.
            if (BudStage == 2) PSet("bud.deals", PInt("bud.deals", 0) + 1);
            float pay = (customer.CurrentContract != null) ? customer.CurrentContract.Payment : 0f;
            if (pay <= 0f) return;
            // Payment 130 gives 130 × 0.25 = 32.5, which Mathf.Round takes to 32 (halves go to
            // even); at happy hour it is 130 × 0.40 = 52.
            float bonus = Mathf.Round(pay * (IsHappyHour ? 0.40f : 0.25f));
            // Tiny deals pay nothing: a payment of 1 gives 0.25, which rounds to 0 and is skipped.
            if (bonus < 1f || !NetworkSingleton<MoneyManager>.InstanceExists) return;
            NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(bonus, true, true);
            Notify("Bud's Bar", $"+${bonus:N0} bar bonus - {SafeFirstName(customer.NPC)} paid extra");
        }
        catch (Exception ex) { LoggerInstance.Warning("Bar deal bonus failed: " + ex.Message); }
    }

    void UpdateBarLife()
    {
        bool inBar = current != null && current.GameName == "Bud's Bar";
        // Rising edge only: OnEnterBar runs once per entry, not on every update inside.
        if (inBar && !wasInBar) OnEnterBar();
        wasInBar = inBar;
        if (!inBar) return;
        HookBarDeals();

        // Bud's closing ritual: last call 15 min out, lockout at close.
        int now = ClockTime;
        // 2 when the bar is closed at the current clock value, 1 inside the window from 145 up to
        // but not including 200, otherwise 0.
        int stage = !current.IsOpenAt(now) ? 2 : now >= 145 && now < 200 ? 1 : 0;
        // barCallStage is -1 just after entry, so the first update inside only records the stage.
        // Only increases are announced, so entering after close is silent, and so is a return to
        // 0.
        if (barCallStage >= 0 && stage > barCallStage)
        {
            LoggerInstance.Msg("Bud's Bar: " + (stage == 1 ? "last call" : "closing time") + " at " + now);
            if (stage == 1) BudSays("LAST CALL! Fifteen minutes, then I'm turning the lights on.", 7f);
            else BudSays("That's it, we're closed! Finish up and go home, you beautiful idiots.", 8f);
        }
        barCallStage = stage;

        bool hh = IsHappyHour;
        // wasHappyHour is primed in OnEnterBar, so entering during happy hour lights the sign
        // without Bud announcing it as news.
        if (hh != wasHappyHour)
        {
            wasHappyHour = hh;
            SetHappyHourSign(hh);
            if (hh) BudSays("HAPPY HOUR! Everything's half price for two hours. Don't get used to it.", 7f);
            else BudSays("Happy hour's over. Back to full price, you animals.", 5f);
        }
    }

    void OnEnterBar()
    {
        // Resets the last-call tracking so a stage that was passed during an earlier visit is not
        // announced on this one.
        barCallStage = -1;
        wasHappyHour = IsHappyHour;
        SetHappyHourSign(wasHappyHour);
        // Without progress, the loyalty count, daily request and greeting are all skipped.
        if (!HasProgress) return;
        // Counts distinct game days with a visit; the regular notice fires only when the count
        // reaches exactly 5.
        if (PInt("loyal.lastday", -1) != GameDay)
        {
            PSet("loyal.lastday", GameDay);
            int days = PInt("loyal.days", 0) + 1;
            PSet("loyal.days", days);
            if (days == 5) Notify("Bud's Bar", "You're a regular now: bottles 10% cheaper");
        }
        EnsureTodaysRequest();
        var d = BottleDeals[DailyDealIndex];
        // Priority order: karaoke night, then darts tournament, then happy hour, then the daily
        // bottle deal with its price.
        string news =
            IsKaraokeNight ? "It's karaoke night! Grab the mic, I dare you." :
            IsDartsTournament ? "Darts tournament today - triple winnings!" :
            IsHappyHour ? "Happy hour, drinks half price." :
            $"Today's deal: {d.name}, ${BottlePrice(d):N0}.";
        // Pushes bartenderNextLine 3 s out, past the 2.5 s greeting delay, so the greeting is
        // Bud's next line.
        bartenderNextLine = Time.time + 3f;
        MelonCoroutines.Start(GreetLater(news));
    }

    IEnumerator GreetLater(string news)
    {
        // Waits by polling Time.time each frame until the deadline, then speaks once.
        float until = Time.time + 2.5f;
        while (Time.time < until) yield return null;
        BudSays(news, 6f);
    }

    // Bottom of a speech bubble: floats above the head, tethered to it, tilting with the head.
    // The anchor is parented to the NPC's head bone (found via its humanoid Animator), so the
    // bubble follows the head through every walk cycle, sit pose and nod.
    static Transform HeadOf(NPC npc)
    {
        if (npc == null || npc.Avatar == null) return null;
        var anim = npc.Avatar.GetComponentInChildren<Animator>(true);
        // A non-humanoid rig or a missing head bone falls back to the avatar root, which gets no
        // anchor child.
        Transform head = (anim != null && anim.isHuman) ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
        if (head == null) return npc.Avatar.transform;
        // Looks up the anchor by name first, so repeated calls reuse one child instead of adding
        // another each time.
        var anchor = head.Find("MeldanixBubbleAnchor");
        if (anchor == null) { anchor = new GameObject("MeldanixBubbleAnchor").transform; anchor.SetParent(head, false); }
        // Re-placed 0.45 above the head in world up on every call; between calls it moves and
        // tilts with the head bone it is parented to.
        anchor.position = head.position + Vector3.up * 0.45f;
        return anchor;
    }

    void CrowdReactsToSong()
    {
        // Allows at most one tip per song, even if several listeners would qualify.
        bool tipped = false;
        foreach (var v in visitors.Values)
        {
            // Only seated visitors react, each with about a 45% chance, since values above 0.45
            // are skipped.
            if (v.npc == null || v.state != VisitorState.Sitting || UnityEngine.Random.value > 0.45f) continue;
            var head = HeadOf(v.npc);
            if (head == null) continue;
            string name = SafeFirstName(v.npc) ?? "Someone";
            // About 65% of those who react like the song.
            bool like = UnityEngine.Random.value < 0.65f;
            // A listener who likes the song tips with a 30% chance, and only when progress exists.
            if (like && !tipped && UnityEngine.Random.value < 0.30f && HasProgress)
            {
                // The tip counter starts over on the first tip check of each new game day.
                if (PInt("tips.day", -1) != GameDay) { PSet("tips.day", GameDay); PSet("tips.count", 0); }
                int tips = PInt("tips.count", 0);
                // Caps tips at 3 per game day; past the cap, the listener just says a like line.
                if (tips < 3 && NetworkSingleton<MoneyManager>.InstanceExists)
                {
                    // The int overload excludes 7, so tips are $2 to $6.
                    int amt = UnityEngine.Random.Range(2, 7);
                    NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(amt, true, true);
                    PSet("tips.count", tips + 1);
                    Say(head, $"{name}: \"Good taste! Here's ${amt}.\"", 5f);
                    tipped = true;
                    // The tipper's only line is the tip, so the loop skips the like/hate line for
                    // them.
                    continue;
                }
            }
            Say(head, name + ": \"" + (like
                ? SongLikes[UnityEngine.Random.Range(0, SongLikes.Length)]
                : SongHates[UnityEngine.Random.Range(0, SongHates.Length)]) + "\"", 5f);
        }
    }

    // ---------- Bud, the bartender: arm IK on his cloned model ----------

    void SetupBudService(Transform r, GameObject clone)
    {
        budRoot = r;
        budBusy = false;
        // The first NPC order comes 30 to 60 s after setup; later gaps are set in UpdateNpcOrders.
        nextNpcOrder = Time.time + UnityEngine.Random.Range(30f, 60f); // NPCs order drinks too

        budAnimator = clone != null ? clone.GetComponentInChildren<Animator>(true) : null;
        budRight = budLeft = null;
        // Arms are only built for a humanoid rig; otherwise both stay null, and the IK steps below
        // check for null before using them.
        if (budAnimator != null && budAnimator.isHuman)
        {
            budRight = MakeArm(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, 1f);
            budLeft = MakeArm(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, -1f);
        }
        LoggerInstance.Msg("Bud's Bar: bartender arms " + (budRight != null ? "found" : "NOT found (no arm animation)") + ".");

        // The last lambda returns "Bud is busy" while a drink job is running and null otherwise.
        ClickZone(r, "TalkToBud", BudHome + new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 1.8f, 0.7f),
            "Talk to Bud", OpenBudMenu, () => budBusy ? "Bud is busy" : null, 4f, true, null);
    }

    ArmIK MakeArm(HumanBodyBones u, HumanBodyBones l, HumanBodyBones h, float side)
    {
        // budAnimator must be non-null here; it is only called after the humanoid check above.
        var a = new ArmIK { upper = budAnimator.GetBoneTransform(u), lower = budAnimator.GetBoneTransform(l), hand = budAnimator.GetBoneTransform(h), side = side };
        // If any of the three bones is missing, the arm is treated as absent.
        if (a.upper == null || a.lower == null || a.hand == null) return null;
        // Keeps the bones' rest rotations alongside the arm's transforms.
        a.restUpper = a.upper.localRotation; a.restLower = a.lower.localRotation; a.restHand = a.hand.localRotation;
        return a;
    }

    // ---------- Bud's menu ----------

    void OpenBudMenu()
    {
        if (budBusy || bartender == null) return;
        // Passes the main camera's position, or Bud's own position when there is no main camera.
        OpenUi("bud",
            UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform.position : bartender.position);
    }

    int PlayerSlot()
    {
        // Falls back to slot 1 when there is no player or no bar root yet.
        if (!PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.InstanceExists || budRoot == null) return 1;
        // The player's depth along the bar, in the bar root's local space, is compared with the
        // stool depths below.
        float pz = budRoot.InverseTransformPoint(PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance.transform.position).z;
        int best = 0;
        // Picks the stool whose z is closest to the player's; on a tie, the lower index wins.
        for (int s = 1; s < StoolZ.Length; s++) if (Mathf.Abs(StoolZ[s] - pz) < Mathf.Abs(StoolZ[best] - pz)) best = s;
        return best;
    }

    void OrderForPlayer(int drink)
    {
        // An out-of-range drink index or a busy bartender makes the order do nothing.
        if (drink < 0 || drink >= Drinks.Length || budBusy) return;
        var d = Drinks[drink];
        var money = NetworkSingleton<MoneyManager>.InstanceExists ? NetworkSingleton<MoneyManager>.Instance : null;
        // 10th drink on your card is on the house
        bool free = HasProgress && PInt("loyal.stamps", 0) >= 9;
        float price = free ? 0f : DrinkPrice(d);
        // Refuses the order when no MoneyManager exists, even for a free drink.
        if (money == null || money.cashBalance < price)
        {
            Say(bartenderSpeech, "Bud: \"No cash, no drink. This ain't a charity.\"", 5f);
            return;
        }
        if (price > 0f) money.ChangeCashBalance(-price, true, true);
        if (HasProgress)
            PSet("loyal.stamps", free ? 0 : PInt("loyal.stamps", 0) + 1);
        StartDrinkJob(d, PlayerSlot(), true);
        // The free-drink remark comes 3.5 s later, after Bud's "coming up" line.
        if (free) MelonCoroutines.Start(FreeDrinkLine());
    }

    IEnumerator FreeDrinkLine()
    {
        float until = Time.time + 3.5f;
        while (Time.time < until) yield return null;
        Say(bartenderSpeech, "Bud: \"Tenth one's on the house. Loyalty card, baby.\"", 4f);
    }

    // ---------- NPCs order from the bartender: he runs the bar by himself ----------

    void UpdateNpcOrders()
    {
        // No NPC orders while Bud is busy, any UI is open, or the player is outside the bar.
        if (bartender == null || budBusy || openUi != null || current == null || current.GameName != "Bud's Bar") return;
        if (Time.time < nextNpcOrder) return;
        // Whether or not anyone orders now, the next chance comes in a minute or so.
        nextNpcOrder = Time.time + UnityEngine.Random.Range(45f, 90f);

        var at = new List<Visitor>();
        foreach (var kv in visitors)
        {
            var v = kv.Value;
            // Only real stool sitters - never someone walking past or sitting at a table.
            if (v.state != VisitorState.Sitting || v.seat == null) continue;
            // A seat counts only if its instance ID maps to a stool slot; table seats are left
            // out.
            if (!stoolSlotBySeat.ContainsKey(v.seat.GetInstanceID())) continue;
            at.Add(v);
        }
        if (at.Count == 0) return;
        var pick = at[UnityEngine.Random.Range(0, at.Count)];
        int slot = stoolSlotBySeat[pick.seat.GetInstanceID()];
        // A negative slot in the map means that seat is not served.
        if (slot < 0) return;
        // Uses separate random draws: the last drink with chance NpcShotChance, else the first
        // drink 60% of the time, else a random drink between them, since the int Range excludes
        // Length - 1.
        var d = UnityEngine.Random.value < NpcShotChance ? Drinks[Drinks.Length - 1]
            : UnityEngine.Random.value < 0.6f ? Drinks[0] : Drinks[UnityEngine.Random.Range(1, Drinks.Length - 1)];
        string who = SafeFirstName(pick.npc) ?? "pal";

        Say(bartenderSpeech, "Bud: \"Another one, " + who + "? Yeah, yeah, I know.\"", 4f);
        StartDrinkJob(d, slot, false);
        // The NPC's drunkenness rises when Bud takes the order, not when the glass arrives.
        if (pick.npc != null) AddDrunk(pick.npc.Avatar, d.alcohol, 35f);
        NpcOrdered(pick, d);
    }

    void StartDrinkJob(DrinkDef d, int slot, bool forPlayer)
    {
        // budBusy is set before the coroutine starts, so a second order in the same frame is
        // already refused.
        budBusy = true;
        // Each job gets a new ID; coroutines holding an older ID fail JobAlive and stop.
        int job = ++budJob;
        MelonCoroutines.Start(MakeDrink(job, d, slot, forPlayer));
    }

    void CancelBudJob()
    {
        // Bumping the counter invalidates the running job's ID, so its coroutines exit at their
        // next JobAlive check.
        budJob++;
        budBusy = false;
        // Destroys streams and temp bottles; entries that were already destroyed compare as null
        // and are skipped.
        foreach (var t in budTemp) if (t != null) UnityEngine.Object.Destroy(t);
        budTemp.Clear();
        // Zero weight leaves both arms to their normal animation.
        if (budRight != null) budRight.weight = 0f;
        if (budLeft != null) budLeft.weight = 0f;
        // Never leave him frozen mid-pour - put him back at his post.
        if (bartender != null)
        {
            bartender.localPosition = BudHome;
            bartender.localRotation = Quaternion.Euler(0f, BudHomeYaw, 0f);
        }
        if (budAnimator != null) budAnimator.SetFloat("Direction", 0f);
        // Returns every tap handle to upright, in case a cancel came mid-pull.
        foreach (var h in tapHandles) if (h != null) h.localRotation = Quaternion.identity;
        if (shaker != null) { shaker.localPosition = shakerHome; shaker.localRotation = Quaternion.identity; }
    }

    bool JobAlive(int job)
    {
        // A stale job just stops without resetting anything, because a newer job now owns Bud's
        // state.
        if (job != budJob) return false;
        // Losing the bartender or leaving the bar cancels the job and resets Bud.
        if (bartender == null || current == null || current.GameName != "Bud's Bar") { CancelBudJob(); return false; }
        return true;
    }

    IEnumerator MakeDrink(int job, DrinkDef d, int slot, bool forPlayer)
    {
        if (forPlayer)
            Say(bartenderSpeech, "Bud: \"" + (d.prep == Prep.Beer ? "One cold one, coming up."
                : d.prep == Prep.Shaker ? "A cocktail? Fancy. Give me a second." : "Coming right up.") + "\"", 3f);

        // The prep enumerator is stepped by hand, and each value it yields is passed on to the
        // coroutine runner.
        IEnumerator make = d.prep == Prep.Beer ? PourBeer(job, d)
            : d.prep == Prep.Shaker ? ShakeCocktail(job, d)
            : PourFromBottle(job, d);
        while (make.MoveNext()) yield return make.Current;
        // A job that died during prep ends here and never serves.
        if (!JobAlive(job)) yield break;
        var glass = madeDrink;
        // No glass means prep gave up, as ShakeCocktail does when there is no shaker, so busy is
        // cleared here.
        if (glass == null) { budBusy = false; yield break; }

        // Only player orders get the drink's line; NPC orders are served without one.
        IEnumerator serve = Serve(job, glass, d, slot, forPlayer, forPlayer ? d.line : null);
        while (serve.MoveNext()) yield return serve.Current;
    }

    IEnumerator PourBeer(int job, DrinkDef d)
    {
        // Cleared first so an aborted pour cannot leave a previous drink's glass to be served.
        madeDrink = null;
        // Uses the second tap handle; with fewer handles, a fixed bar-local point stands in and no
        // handle moves.
        var tap = tapHandles.Count > 1 ? tapHandles[1] : null;
        var tapLocal = tap != null ? budRoot.InverseTransformPoint(tap.position) : new Vector3(1.59f, 1.465f, 3.35f);

        // Walk to the tap and set a mug under it.
        {
            // Walks to x 2.05 at the tap's depth and keeps facing his home direction.
            IEnumerator step = BudWalk(job, new Vector3(2.05f, 0f, tapLocal.z), BudHomeYaw, null, default(Vector3), default(Vector3));
            while (step.MoveNext()) yield return step.Current;
        }
        if (!JobAlive(job)) yield break;
        var level = default(Transform);
        var garnish = default(GameObject);
        var mug = BuildServedDrink(d, new Vector3(tapLocal.x, 1.105f, tapLocal.z), out level, out garnish);
        float mugFloor = 1.125f;
        // The beer level starts almost empty (y scale 0.02) and grows to full height during the
        // pour.
        level.localScale = new Vector3(1f, 0.02f, 1f);

        // Handle down, fill, swing back.
        {
            // The target lambda is re-evaluated, so the hand follows the tap tip even if the tap
            // moves.
            IEnumerator step = ReachTo(job, budRight, () => tap != null ? tap.TransformPoint(0f, 0.19f, 0f) : budRoot.TransformPoint(tapLocal + new Vector3(0f, 0.19f, 0f)), 0.5f);
            while (step.MoveNext()) yield return step.Current;
        }
        // Adding deltaTime / 0.35 each frame runs the handle pull for about 0.35 s, down to -35°
        // about z.
        for (float t = 0; t < 1f; t += Time.deltaTime / 0.35f)
        {
            if (!JobAlive(job)) yield break;
            if (tap != null) tap.localRotation = Quaternion.Euler(0f, 0f, -35f * t);
            if (budRight != null && tap != null) budRight.target = tap.TransformPoint(0f, 0.19f, 0f);
            yield return null;
        }
        // The spout sits 0.06 below the tap point; with the fallback point, spoutY is 1.465 - 0.06
        // = 1.405.
        float spoutY = tapLocal.y - 0.06f;
        // The cylinder is centred between spout and mug floor, with y scale set to half the gap,
        // so it spans both ends. With the fallback point, the centre is (1.405 + 1.125) / 2 =
        // 1.265 and the y scale 0.14.
        var stream = Decor(budRoot, "BeerStream", new Vector3(tapLocal.x, (spoutY + mugFloor) / 2f, tapLocal.z),
            new Vector3(0.008f, (spoutY - mugFloor) / 2f, 0.008f), Glass(Rgb(235, 160, 40), 0.8f, 0.9f, 0.4f), PrimitiveType.Cylinder, 0f, 0f, 0f);
        // Kept in budTemp so a cancel mid-pour still removes the stream.
        budTemp.Add(stream);
        // The beer level rises linearly over about 3 s and is then set to exactly full.
        for (float t = 0; t < 1f; t += Time.deltaTime / 3f)   // real pours take a few seconds
        {
            if (!JobAlive(job)) yield break;
            level.localScale = new Vector3(1f, Mathf.Max(0.02f, t), 1f);
            if (budRight != null && tap != null) budRight.target = tap.TransformPoint(0f, 0.19f, 0f);
            yield return null;
        }
        level.localScale = Vector3.one;
        if (garnish != null) garnish.SetActive(true);
        UnityEngine.Object.Destroy(stream);

        // The handle swings back from -35° to 0 over about 0.3 s, then snaps upright.
        for (float t = 1f; t > 0f; t -= Time.deltaTime / 0.3f)
        {
            if (!JobAlive(job)) yield break;
            if (tap != null) tap.localRotation = Quaternion.Euler(0f, 0f, -35f * t);
            if (budRight != null && tap != null) budRight.target = tap.TransformPoint(0f, 0.19f, 0f);
            yield return null;
        }
        if (tap != null) tap.localRotation = Quaternion.identity;
        // Published only after a complete pour; MakeDrink reads it once this enumerator finishes.
        madeDrink = mug;
    }

    Transform TempBottle(int kind, Vector3 local)
    {
        // Registered in budTemp right away, so a cancel destroys it wherever it is.
        var bo = Group(budRoot, "TempBottle", local, 0f);
        budTemp.Add(bo.gameObject);
        // Kind 10 copies an existing game model and falls back to a generic liquor bottle if the
        // copy returns null.
        if (kind == 10)
        {
            // Real Old Man Jimmy's model
            if (CopyGameModel(bo, "decoration/oldmanjimmys/oldmanjimmys_", Vector3.zero, -90f, 0.29f) == null)
                LiquorBottle(bo, Vector3.zero, 0);
        }
        else if (kind == 11)
        {
            // Sake tokkuri: pure white ceramic so it reads all the way across the bar
            var white = Mat(Rgb(244, 240, 232), null, 1f, 1f, 0f, null, 0.7f);
            // The profile tops out at 0.21, the mouth height that PourFromBottle uses for kind 11.
            Lathe(bo, "Tokkuri", Vector3.zero, new[] {
                new Vector2(0f, 0f), new Vector2(0.035f, 0f), new Vector2(0.05f, 0.06f),
                new Vector2(0.045f, 0.1f), new Vector2(0.02f, 0.15f), new Vector2(0.014f, 0.2f),
                new Vector2(0.02f, 0.21f), new Vector2(0f, 0.21f) }, white, 1f, 20);
            Decor(bo, "TokkuriBand", new Vector3(0, 0.075f, 0), new Vector3(0.1f, 0.012f, 0.1f),
                Mat(Rgb(40, 60, 130), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cylinder, 0f, 0f, 0f);
        }
        else LabeledBottle(bo, Vector3.zero, Mathf.Clamp(kind, 0, 5), -90f);
        return bo;
    }

    // Tilt the bottle over the mixing glass and watch the level rise.
    IEnumerator PourInto(int job, Transform bottle, Quaternion unused, Vector3 grip, float mouth, DrinkDef d, Transform level, bool tall)
    {
        var from = bottle.position;
        var rotFrom = bottle.rotation;
        // Swing the mouth over the glass, hand following the grip point on the bottle.
        var glassWorld = budRoot.TransformPoint(MixGlass);
        // The pouring pose is the bar root's rotation tilted 120° about z, so the vessel's up axis
        // points down and outward.
        var pourRot = budRoot.rotation * Quaternion.Euler(0f, 0f, 120f);
        var mouthDir = pourRot * Vector3.up;
        // Places the vessel so its mouth, mouth units along the tilted up axis, ends 0.22 above
        // the glass.
        var pourPos = glassWorld + new Vector3(0f, 0.22f, 0f) - mouthDir * mouth;

        for (float t = 0; t < 1f; t += Time.deltaTime / 0.5f)
        {
            if (!JobAlive(job)) yield break;
            bottle.position = Vector3.Lerp(from, pourPos, t);
            bottle.rotation = Quaternion.Slerp(rotFrom, pourRot, t);
            // The right hand locks fully onto the grip point while the vessel swings, over about
            // 0.5 s.
            if (budRight != null) { budRight.target = bottle.TransformPoint(grip); budRight.weight = 1f; }
            yield return null;
        }
        var stream = Decor(budRoot, "PourStream", MixGlass + new Vector3(0f, 0.12f, 0f), new Vector3(0.006f, 0.1f, 0.006f),
            Glass(d.liquid, Mathf.Max(0.6f, d.alpha), 0.9f, 0.2f), PrimitiveType.Cylinder, 0f, 0f, 0f);
        budTemp.Add(stream);
        // Pours for about 1.6 s; highballs fill by height from 0.02, other glasses scale uniformly
        // from 0.05.
        for (float t = 0; t < 1f; t += Time.deltaTime / 1.6f)
        {
            if (!JobAlive(job)) yield break;
            level.localScale = tall ? new Vector3(1f, Mathf.Max(0.02f, t), 1f) : Vector3.one * Mathf.Max(0.05f, t);
            if (budRight != null) budRight.target = bottle.TransformPoint(grip);
            yield return null;
        }
        UnityEngine.Object.Destroy(stream);
        level.localScale = Vector3.one;
    }

    // The shaker comes off the back bar, is shaken at the mixing spot, strained into the glass and
    // goes back home.
    IEnumerator ShakeCocktail(int job, DrinkDef d)
    {
        madeDrink = null;
        // Without a shaker, madeDrink stays null and MakeDrink clears budBusy.
        if (shaker == null) yield break;
        // Held by the body; the cap top is 0.22 up.
        yield return MixAndPour(job, d, shaker, shakerHome, new Vector3(0.042f, 0.08f, 0f), 0.22f, true);
    }

    // A bottle of the drink's kind stands in on the shelf, is poured from and put back, and goes
    // once the drink is made.
    IEnumerator PourFromBottle(int job, DrinkDef d)
    {
        madeDrink = null;
        // The temp bottle is created on BottleShelf and is tracked in budTemp until it is
        // destroyed below.
        var bottle = TempBottle(d.bottle, BottleShelf);
        // The tokkuri's mouth is 0.21 up, the bottles' about 0.3.
        yield return MixAndPour(job, d, bottle, BottleShelf, new Vector3(0.04f, 0.1f, 0f), d.bottle == 11 ? 0.21f : 0.3f, false);
        // A dead job has already destroyed it with the rest of budTemp.
        if (!JobAlive(job)) yield break;
        // After a finished job the bottle is removed from budTemp and destroyed, so budTemp does
        // not keep a destroyed entry.
        budTemp.Remove(bottle.gameObject);
        UnityEngine.Object.Destroy(bottle.gameObject);
    }

    // Fetch from the back bar at home (local to its parent), carry it to MixSpot, pour into a new
    // glass at MixGlass, set it back at home and return to MixSpot. The glass ends in madeDrink.
    IEnumerator MixAndPour(int job, DrinkDef d, Transform vessel, Vector3 home, Vector3 grip, float mouth, bool shake)
    {
        // The carry point is in the bartender's local space, so the vessel stays in front of him
        // as he walks.
        var carry = new Vector3(0.12f, 1.12f, 0.35f);
        // The back bar is behind him, so he turns round to face it.
        var fetch = new Vector3(MixSpot.x, 0f, home.z);
        yield return BudWalk(job, fetch, BudHomeYaw + 180f);
        yield return ReachTo(job, budRight, () => vessel.TransformPoint(grip), 0.4f);
        // Lifts the vessel from the shelf to the carry point over 0.35 s with the right hand on
        // the grip.
        yield return MoveObject(job, vessel, () => bartender.TransformPoint(carry), 0.35f, budRight, grip);
        yield return BudWalk(job, MixSpot, BudHomeYaw, vessel, carry, grip);
        // The glass is only built after the walk, so a job that died on the way leaves no glass
        // behind.
        if (!JobAlive(job)) yield break;

        var glass = BuildServedDrink(d, MixGlass, out var level, out var garnish);
        bool tall = d.glass == GlassType.Highball;
        // The level starts low: 0.02 tall for a highball, otherwise 0.05 uniform scale.
        level.localScale = tall ? new Vector3(1f, 0.02f, 1f) : Vector3.one * 0.05f;
        if (shake)
        {
            // Shaken up and down for 1.5 s, the left hand coming over to hold the cap on.
            for (float t = 0f; t < 1.5f; t += Time.deltaTime)
            {
                if (!JobAlive(job)) yield break;
                vessel.position = bartender.TransformPoint(carry + new Vector3(0f, Mathf.Sin(t * 25f) * 0.06f, 0f));
                if (budRight != null) budRight.target = vessel.TransformPoint(grip);
                // The left hand's weight ramps from 0 to 1 over the first 0.25 s (t × 4), holding
                // the cap 0.2 up.
                if (budLeft != null) { budLeft.target = vessel.TransformPoint(0f, 0.2f, 0f); budLeft.weight = Mathf.Min(1f, t * 4f); }
                yield return null;
            }
            // The left arm is released in a separate coroutine while the pour starts.
            MelonCoroutines.Start(Release(budLeft, 0.3f));
        }
        yield return PourInto(job, vessel, vessel.rotation, grip, mouth, d, level, tall);
        if (!JobAlive(job)) yield break;
        if (garnish != null) garnish.SetActive(true);

        // Upright in the hand again, back to the back bar and set down where it came from.
        yield return MoveObject(job, vessel, () => bartender.TransformPoint(carry), 0.35f, budRight, grip);
        yield return BudWalk(job, fetch, BudHomeYaw + 180f, vessel, carry, grip);
        // Sets the vessel down at its home point in the parent's space, matching the parent's
        // rotation.
        yield return MoveObject(job, vessel, () => vessel.parent.TransformPoint(home), 0.35f, budRight, grip, vessel.parent.rotation);
        if (!JobAlive(job)) yield break;
        // Snaps to the exact home pose, so the next job starts from the same place.
        vessel.localPosition = home;
        vessel.localRotation = Quaternion.identity;
        yield return Release(budRight, 0.3f);
        yield return BudWalk(job, MixSpot, BudHomeYaw);
        if (!JobAlive(job)) yield break;
        // The glass is handed over only after Bud is back at MixSpot, so Serve starts from there.
        madeDrink = glass;
    }
}
