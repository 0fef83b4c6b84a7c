	/*
	 * Handles two nightclub jobs: a buyer's handover offer and the drinks held by club NPCs. For
	 * an offer, OnClubOfferSubmit runs CheckClubItems and ClubOfferChance on the same items, rolls
	 * against the chance, then pays out or returns the items; every path ends in FinishClubOffer.
	 * For drinks, GiveDrink builds a glass or bottle from lathed and primitive parts and seeds the
	 * sip timers on the ClubPerson. NpcDrink then positions the glass each time it is called:
	 * first through NpcDrinkMixamo, then through a finger-grip IK pose, and through NpcDrinkOld
	 * when the grip bones are missing. The sip state is shared by all three paths: sipStart is
	 * negative while resting and holds the start time while sipping, and sipNext is the earliest
	 * time of the next sip.
	 */
	using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Handover;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Validates the offered items against clubBuyer.want and totals their value at the
        /// player's own prices. problem stays null only when every item passes and the size limit
        /// holds. normal sums Price × units per package × quantity; for example, three single
        /// baggies priced 20 give normal 60, drug 3 and baggies 3.
        /// </summary>
        private void CheckClubItems(Il2CppSystem.Collections.Generic.List<ItemInstance> items, out string problem, out float normal)
        {
            problem = null; normal = 0f;
            // With no items or no buyer, this returns with problem null and normal 0.
            // ClubOfferChance then turns that zero into no chance at all.
            var t = clubBuyer; if (items == null || t == null) return;
            int drug = 0, baggies = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i]; if (item == null) continue;
                var pi = Compat.As<ProductItemInstance>(item);
                var def = pi != null ? Compat.As<ProductDefinition>(pi.Definition) : null;
                // The loop keeps going after a bad item, so a later item's message can overwrite
                // this one; only the last message found is shown.
                if (def == null) { problem = "They only want " + DrugWord(t.want) + "."; continue; }
                if (def.DrugType != t.want) { problem = "That's not " + DrugWord(t.want) + "."; continue; }
                // A package amount below 1 is counted as one unit, so drug and normal never take a
                // zero or negative count.
                int amount = Mathf.Max(1, pi.Amount);
                drug += amount * item.Quantity;
                // Only single-unit packages count toward baggies. Multi-unit packages are refused
                // for hard drugs, but for soft drugs they still add their units to drug.
                if (amount == 1) baggies += item.Quantity; else if (!SoftDrug(t.want)) problem = "Baggies only - nobody walks around a club with a jar of " + DrugWord(t.want) + ".";
                normal += def.Price * amount * item.Quantity;
            }
            // Size limits are checked only once every item has passed the type checks, so a type
            // problem always wins over "Too much!".
            if (problem != null) return;
            // Soft drugs are capped by total units (drug), while other drugs are capped by the
            // number of single baggies.
            if (SoftDrug(t.want) && drug > ClubMaxSoftUnits) problem = "Too much! One jar at most.";
            else if (!SoftDrug(t.want) && baggies > ClubMaxBaggies) problem = "Too much! " + ClubMaxBaggies.ToString() + " baggies at most.";
        }

        // how likely the club kid is to buy: good odds up to twice their price, fading past that, nothing beyond 3.6x
        private float ClubOfferChance(Il2CppSystem.Collections.Generic.List<ItemInstance> items, float price)
        {
            try
            {
                // A normal value of 0 or less covers an empty list or zero-priced products and
                // avoids dividing by zero below.
                CheckClubItems(items, out string problem, out float normal);
                if (problem != null || normal <= 0f) return 0f;
                float ratio = price / normal;
                // ratio is the asked price over the player's own price, so asking 150 for goods
                // priced 100 gives 1.5.
                if (ratio <= ClubEasyMultiplier) return 0.95f;
                // Mathf.Lerp clamps its third argument to 0..1, so odds fall from 0.95 to 0.45
                // over one unit of ratio. For example, a ratio half a unit past ClubEasyMultiplier
                // (still within ClubMaxMultiplier) gives 0.70.
                if (ratio <= ClubMaxMultiplier) return Mathf.Lerp(0.95f, 0.45f, ratio - ClubEasyMultiplier);
                // Past ClubMaxMultiplier the odds fall linearly to zero over the next 0.6 of
                // ratio. For example, 0.3 past the maximum gives 0.225.
                return Mathf.Lerp(0.45f, 0f, Mathf.Clamp01((ratio - ClubMaxMultiplier) / 0.6f));
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Resolves the offer. CheckClubItems runs here only to get the message and the normal
        /// value for the log; the odds come from ClubOfferChance.
        /// </summary>
        private void OnClubOfferSubmit(Il2CppSystem.Collections.Generic.List<ItemInstance> items, float price)
        {
            var t = clubBuyer;
            // The handover screen may be missing. Each use of it below is guarded so the deal can
            // still settle without it.
            var screen = Singleton<HandoverScreen>.InstanceExists ? Singleton<HandoverScreen>.Instance : null;
            try
            {
                CheckClubItems(items, out string problem, out float normal);
                float chance = ClubOfferChance(items, price);
                // The comparison is strict, so a chance of 0 can never succeed.
                if (t != null && problem == null && UnityEngine.Random.value < chance)
                {
                    // The items are destroyed before the cash is credited. If the credit throws,
                    // the catch below tries to return items that are already gone.
                    if (screen != null) screen.DestroyCustomerItems();
                    if (NetworkSingleton<MoneyManager>.InstanceExists) NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(price, true, true);
                    LoggerInstance.Msg("Nightclub: sold " + DrugWord(t.want) + " to " + t.p.sourceName + " for $" + price.ToString("0") + " (your price $" + normal.ToString("0") + ")");
                    // The buyer is high from 12 s up to 20 seconds from now.
                    t.p.highAt = Time.time + UnityEngine.Random.Range(12f, 20f); t.p.highDrug = (int)t.want;
                    // The thank-you line is picked at random from BuyerThanks and needs the buyer
                    // to have a speech target.
                    if (t.p.speech != null) Say(t.p.speech, BuyerThanks[UnityEngine.Random.Range(0, BuyerThanks.Length)], 3.5f);
                    // The GrabItem clip overrides the buyer's animation for exactly its own
                    // length, starting now.
                    var grab = ClubClip("GrabItem"); if (grab != null) { t.p.overrideClip = grab; t.p.overrideStart = Time.time; t.p.overrideUntil = Time.time + grab.length; }
                    // A successful sale ends the buyer with no parting line; a refusal passes its
                    // line to EndClubBuyer instead.
                    EndClubBuyer(null);
                }
                else
                {
                    if (screen != null) screen.ReturnCustomerItems();
                    // A concrete item problem is shown in preference to a random "too pricey"
                    // line, so the player learns what to change.
                    string line = problem ?? BuyerTooPricey[UnityEngine.Random.Range(0, BuyerTooPricey.Length)];
                    if (t != null) EndClubBuyer(line);
                }
            }
            catch (Exception e) { LoggerInstance.Warning("Nightclub: the deal failed: " + e.Message); try { if (screen != null) screen.ReturnCustomerItems(); } catch { } }
            // This runs after a sale, a refusal or an exception, so the offer is always closed.
            FinishClubOffer();
        }

        /// <summary>
        /// On cancel, the buyer speaks only if it and its speech target exist; the offer is closed
        /// either way.
        /// </summary>
        private void OnClubOfferCancel()
        {
            if (clubBuyer != null && clubBuyer.p != null && clubBuyer.p.speech != null)
                Say(clubBuyer.p.speech, BuyerCancel[UnityEngine.Random.Range(0, BuyerCancel.Length)], 3f);
            FinishClubOffer();
        }

        // --- drinks: held glasses moved to the hand, then the raise-and-sip clip ---
        private void GiveDrink(ClubPerson p, int kind)
        {
            // Only one drink is held at a time, and it needs a holder with a parent. The glass is
            // parented to the holder's parent, not to the holder itself.
            if (p == null || p.holder == null || p.holder.parent == null || p.drink != null) return;
            var here = new GameObject("NpcDrink_" + kind.ToString()).transform;
            here.SetParent(p.holder.parent, false);
            if (building != null) building.DontMerge.Add(here);
            // cy becomes drinkH, the height of the vessel. It is used later to find the lip, and
            // it sits just above the top point of each profile.
            float cy;
            if (kind == 0)   // a bottle of beer
            {
                cy = 0.235f;
                Lathe(here, "NpcBeerGlass", Vector3.zero, new[] { new Vector2(0f, 0f), new Vector2(0.03f, 0f), new Vector2(0.031f, 0.005f), new Vector2(0.031f, 0.145f), new Vector2(0.026f, 0.172f), new Vector2(0.0125f, 0.198f), new Vector2(0.0115f, 0.226f), new Vector2(0.013f, 0.23f), new Vector2(0f, 0.231f) }, Glass(Rgb(95, 55, 20), 0.86f, 0.95f, 0f), 1f, 24);
                Lathe(here, "NpcBeerLabel", new Vector3(0f, 0.045f, 0f), new[] { new Vector2(0.0315f, 0f), new Vector2(0.0315f, 0.07f) }, Mat(Rgb(236, 226, 196), null, 1f, 1f, 0f, null, 0.25f), 1f, 24);
                Lathe(here, "NpcBeerLabelBand", new Vector3(0f, 0.074f, 0f), new[] { new Vector2(0.0318f, 0f), new Vector2(0.0318f, 0.013f) }, Mat(Rgb(170, 30, 35), null, 1f, 1f, 0f, null, 0.3f), 1f, 24);
                Lathe(here, "NpcBeerFoil", new Vector3(0f, 0.198f, 0f), new[] { new Vector2(0.0125f, 0f), new Vector2(0.012f, 0.026f) }, Mat(Rgb(200, 160, 60), null, 1f, 1f, 0f, null, 0.75f), 1f, 18);
                Lathe(here, "NpcBeerCap", new Vector3(0f, 0.226f, 0f), new[] { new Vector2(0f, 0.007f), new Vector2(0.0135f, 0.007f), new Vector2(0.0145f, 0.002f), new Vector2(0.0135f, 0f), new Vector2(0f, 0f) }, Mat(Rgb(190, 150, 55), null, 1f, 1f, 0f, null, 0.7f), 1f, 18);
            }
            else if (kind == 1)   // a highball with ice, straw and lime
            {
                cy = 0.15f;
                // A 50/50 roll picks a pink or blue drink, which also sets the object's name
                // suffix.
                bool pink = UnityEngine.Random.value < 0.5f;
                Lathe(here, "NpcHighball", Vector3.zero, new[] { new Vector2(0f, 0f), new Vector2(0.034f, 0f), new Vector2(0.036f, 0.15f), new Vector2(0.033f, 0.15f), new Vector2(0.031f, 0.014f), new Vector2(0f, 0.014f) }, Glass(Rgb(230, 240, 245), 0.2f, 0.95f, 0f), 1f, 24);
                Lathe(here, "NpcHighballDrink" + (pink ? "P" : "B"), new Vector3(0f, 0.014f, 0f), new[] { new Vector2(0f, 0f), new Vector2(0.0305f, 0f), new Vector2(0.032f, 0.11f), new Vector2(0f, 0.11f) }, Glass(pink ? Rgb(240, 80, 150) : Rgb(60, 170, 240), 0.6f, 0.95f, 0.1f), 1f, 20);
                // This places three ice cubes. i=0,1,2 gives x at -0.012, 0 and 0.012, y at 0.1,
                // 0.116 and 0.1, and z at -0.008, 0 and 0.008, each turned differently.
                for (int i = 0; i < 3; i++) Decor(here, "NpcIce", new Vector3(-0.012f + i * 0.012f, 0.1f + (i % 2) * 0.016f, (i - 1) * 0.008f), new Vector3(0.017f, 0.017f, 0.017f), Glass(Rgb(235, 245, 250), 0.5f, 0.95f, 0f), PrimitiveType.Cube, i * 31f, i * 17f, 0f);
                Decor(here, "NpcStraw", new Vector3(0.012f, 0.14f, 0f), new Vector3(0.006f, 0.09f, 0.006f), Mat(Rgb(20, 20, 22), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder, 0f, 0f, -12f);
                Decor(here, "NpcLime", new Vector3(-0.034f, 0.145f, 0f), new Vector3(0.04f, 0.003f, 0.04f), Mat(Rgb(130, 200, 60), null, 1f, 1f, 0f, null, 0.4f), PrimitiveType.Cylinder, 0f, 0f, 80f);
            }
            else   // a whisky on the rocks
            {
                cy = 0.09f;
                Lathe(here, "NpcRocks", Vector3.zero, new[] { new Vector2(0f, 0f), new Vector2(0.04f, 0f), new Vector2(0.041f, 0.09f), new Vector2(0.037f, 0.09f), new Vector2(0.036f, 0.02f), new Vector2(0f, 0.02f) }, Glass(Rgb(230, 240, 245), 0.22f, 0.95f, 0f), 1f, 24);
                Lathe(here, "NpcWhisky", new Vector3(0f, 0.02f, 0f), new[] { new Vector2(0f, 0f), new Vector2(0.0355f, 0f), new Vector2(0.036f, 0.035f), new Vector2(0f, 0.035f) }, Glass(Rgb(200, 120, 40), 0.75f, 0.95f, 0f), 1f, 20);
                Decor(here, "NpcBigIce", new Vector3(0f, 0.05f, 0f), new Vector3(0.042f, 0.042f, 0.042f), Glass(Rgb(235, 245, 250), 0.45f, 0.95f, 0f), PrimitiveType.Cube, 20f, 8f, 0f);
            }
            // Shadows are turned off on every renderer under the drink, including inactive ones.
            foreach (var r in here.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.drink = here; p.drinkH = cy; p.drinkKind = kind;
            // drinkR is close to the widest radius of each glass profile. It sets the grip gap and
            // how tightly the fingers curl.
            p.drinkR = kind == 0 ? 0.031f : kind == 1 ? 0.035f : 0.0405f;
            p.gripLooked = false;
            // -1 means not sipping. The first sip comes 2 to 12 seconds after the drink is given.
            p.sipStart = -1f; p.sipNext = Time.time + UnityEngine.Random.Range(2f, 12f);
            // Only the index bone is taken here. PrepareGrip fetches the others later, because
            // gripLooked is false.
            if (p.an != null && p.an.isHuman) p.rFinger = p.an.GetBoneTransform(HumanBodyBones.RightIndexProximal); // the rest of the grip is looked up lazily
        }

        private void RemoveDrink(ClubPerson p)
        {
            // The sip is cleared as well, so NpcSipWeight reads 0 until a new drink starts a new
            // cycle.
            if (p.drink != null) UnityEngine.Object.Destroy(p.drink.gameObject);
            p.drink = null; p.sipStart = -1f;
        }

        // plays the drink clip on the kid's rig and keeps the glass in the hand; false when there is no clip to play
        private bool NpcDrinkMixamo(ClubPerson p)
        {
            var clip = DrinkClip();
            if (clip == null || p.an == null || p.handPoint == null) return false;
            // mxBound makes the bind attempt happen only once. If BindMx gives null, every later
            // call returns false at once and the caller falls back.
            if (!p.mxBound) { p.mxBound = true; p.mxBind = BindMx(clip, p.an.transform); }
            if (p.mxBind == null) return false;
            // The hold trigger is set once per person, and any animator error is swallowed.
            if (!p.mxHold) { p.mxHold = true; try { p.an.ResetTrigger("EndAction"); p.an.SetTrigger("RightArm_Hold_OpenHand"); } catch { } }
            // While the person has a path to walk, the next sip is kept at least 3 seconds away.
            if (p.path.Count > 0 && p.sipStart < 0f) p.sipNext = Mathf.Max(p.sipNext, Time.time + 3f); // no sip while walking
            if (p.sipStart < 0f && Time.time > p.sipNext) p.sipStart = Time.time;
            float MxLen = clip.Length;
            // When the clip finishes, the sip ends and the next one is scheduled 10 to 22 seconds
            // later.
            if (p.sipStart >= 0f && Time.time - p.sipStart > MxLen) { p.sipStart = -1f; p.sipNext = Time.time + UnityEngine.Random.Range(10f, 22f); }
            // need is the fraction of the drink's height that sits below the hand point. For a
            // beer, 0.235 × 0.38 lowers the offset by about 0.089 when ap_y is 0.
            float need = p.drinkKind == 0 ? 0.38f : p.drinkKind == 1 ? 0.45f : 0.5f;
            var ap2Rot = Quaternion.Euler(Tune("drink.ap2_rx", 0f), Tune("drink.ap2_ry", 0f), Tune("drink.ap2_rz", 0f));
            var apOff = new Vector3(Tune("drink.ap_x", 0.017f), Tune("drink.ap_y", 0f) - p.drinkH * need, Tune("drink.ap_z", 0.03f));
            var apRot = p.handPoint.rotation * ap2Rot;
            if (clip.local)
            {
                if (p.sipStart >= 0f && Time.time - p.sipStart > MxLen) { p.sipStart = -1f; p.sipNext = Time.time + Tune("drink.loop_every", 30f) * UnityEngine.Random.Range(0.85f, 1.15f); }
                float local = p.sipStart >= 0f ? Time.time - p.sipStart : 0f;
                // At rest, local time stays at 0, which holds the clip's first pose on the arm
                // only; during a sip the head is animated too.
                ApplyMx(clip, p.mxBind, local, 1f, p.sipStart >= 0f ? (System.Func<string, bool>)MxDrinkArmHead : (System.Func<string, bool>)MxDrinkArm);
                // lift re-seats the drink on the hand point. It is handed to LandDrinkOnMouth so
                // the glass can follow the arm again after that call moves it.
                Action lift = () => { var r = p.handPoint.rotation * ap2Rot; p.drink.rotation = r; p.drink.position = p.handPoint.position + r * apOff; };
                lift();
                if (Tune("arm.down", 1f) > 0.5f) ArmDown(p.lUp, p.lLow, p.lHand, p.rUp);
                float d = LandDrinkOnMouth(p.an.transform, p.head, p.rUp, p.rLow, p.rHand, p.drink, p.drinkH, p.sipStart >= 0f, 1f, ref p.mouthLocal, ref p.mouthOk, lift, 0f);
                if (p.sipStart >= 0f)
                {
                    // landMiss starts at 9 so that the first real distance always replaces it.
                    // Together with landMax, it is reported once when the sip ends.
                    if (!p.sipLogged) { p.sipLogged = true; p.landMax = 0f; p.landMiss = 9f; LoggerInstance.Msg("Drink sip start: " + p.sourceName + " (" + p.role + ")"); }
                    p.landMax = Mathf.Max(p.landMax, d);
                    if (p.mouthOk && p.head != null) p.landMiss = Mathf.Min(p.landMiss, Vector3.Distance(p.drink.position + p.drink.up * p.drinkH, p.head.TransformPoint(p.mouthLocal)));
                }
                else if (p.sipLogged) { p.sipLogged = false; LoggerInstance.Msg("Drink sip end: " + p.sourceName + " - mouth pull max " + p.landMax.ToString("F2") + ", closest top-to-mouth " + (p.landMiss * 100f).ToString("F1") + " cm"); }
                return true;
            }
            // clips that are not local: upper body only, with the hand pulled towards the mouth during a sip
            if (p.sipStart >= 0f && p.rUp != null && p.rLow != null && p.rHand != null && p.head != null && p.lUp != null)
            {
                float t = Time.time - p.sipStart, bw = Mathf.Max(0.05f, Tune("drink.mx_blend", 0.5f));
                // leash ramps from 0 to 1 over bw seconds at the start of the clip and back down
                // at the end, smoothed with smoothstep. With bw 0.5 and a 3 s clip, t=0.25 gives
                // 0.5 and t=1.5 gives 1.
                float leash = Mathf.Clamp01(Mathf.Min(t, MxLen - t) / bw); leash = leash * leash * (3f - 2f * leash);
                ApplyMx(clip, p.mxBind, t, leash, MxUpperBody);
                Vector3 fwd = p.rUp.position - p.lUp.position; fwd.y = 0f; fwd.Normalize();
                Vector3 rt = Vector3.Cross(fwd, Vector3.up).normalized;
                // The mouth target is offset from the head along world up and along rt, a
                // direction taken across the shoulder line.
                Vector3 mouth = p.head.position + Vector3.up * Tune("drink.mouth_up", -0.07f) + rt * Tune("drink.mouth_fwd", 0.1f);
                Vector3 top = p.handPoint.position + apRot * apOff + apRot * Vector3.up * p.drinkH;
                // tilt is 0 when the glass top is 0.4 or more from the mouth and 1 at 0.18, scaled
                // by leash.
                float tilt = Mathf.InverseLerp(Tune("drink.mx_far", 0.4f), Tune("drink.mx_near", 0.18f), Vector3.Distance(top, mouth)) * leash;
                float a = (p.drinkKind == 0 ? Tune("drink.tip_bottle", 75f) : Tune("drink.tip_glass", 55f)) * Mathf.Deg2Rad;
                var axLazy = (Vector3.up * Mathf.Cos(a) - rt * Mathf.Sin(a)).normalized;
                // refHeld is the rest frame tipped by angle a about the shoulder direction. The
                // drink's rotation blends toward it as the glass nears the mouth.
                var refHeld = Quaternion.LookRotation(Vector3.ProjectOnPlane(rt, axLazy).normalized, axLazy);
                var refRest = Quaternion.LookRotation(Vector3.ProjectOnPlane(rt, Vector3.up).normalized, Vector3.up);
                apRot = Quaternion.Slerp(apRot, Quaternion.Slerp(refRest, refHeld, tilt), leash);
                var handAt = p.handPoint.position + apRot * apOff + apRot * Vector3.up * p.drinkH;
                // The hand is pulled a tilt fraction of the way to the mouth. Its rotation is
                // saved and put back so the IK call leaves it as it was.
                if (tilt > 0.001f) { var keep = p.rHand.rotation; LimbIK(p.rUp, p.rLow, p.rHand, p.rHand.position + (mouth - handAt) * tilt, (fwd * 0.8f - Vector3.up * 0.6f).normalized); p.rHand.rotation = keep; }
            }
            // This logs the hand point's orientation once per person, a second before the first
            // sip is due.
            if (p.sipStart < 0f && !p.mxLogged && Time.time > p.sipNext - 1f)
            { p.mxLogged = true; var t = p.handPoint; LoggerInstance.Msg("Mixamo drink " + p.sourceName + " (" + p.role + ") at rest: handPoint up.y " + Vector3.Dot(t.up, Vector3.up).ToString("F2") + ", right.y " + Vector3.Dot(t.right, Vector3.up).ToString("F2") + ", fwd.y " + Vector3.Dot(t.forward, Vector3.up).ToString("F2")); }
            p.drink.rotation = apRot; p.drink.position = p.handPoint.position + apRot * apOff;
            return true;
        }

        // how strongly a kid holds their glass up to their mouth right now: 0 when resting, easing in and out over a sip
        private static float NpcSipWeight(ClubPerson p)
        {
            // Example: halfway through the ramp (t=0.15) w is 0.5 and the weight is 0.5. The
            // weight holds at 1 from 0.3 to 0.72 of NpcSipSeconds.
            if (p.sipStart < 0f) return 0f;
            float t = Mathf.Clamp01((Time.time - p.sipStart) / NpcSipSeconds);
            float w = t < 0.3f ? t / 0.3f : t > 0.72f ? (1f - t) / 0.28f : 1f;
            return w * w * (3f - 2f * w);
        }

        // the glass held in the right hand, its lip brought to the mouth during a sip, the fingers curled round it
        private void NpcDrink(ClubPerson p)
        {
            if (p.drink == null) return;
            // The drink's active state follows the holder, so hiding the person also hides the
            // glass.
            bool live = p.holder.gameObject.activeInHierarchy;
            if (p.drink.gameObject.activeSelf != live) p.drink.gameObject.SetActive(live);
            if (!live || p.rUp == null || p.rLow == null || p.rHand == null || p.lUp == null || p.head == null) return;
            // A true result means the Mixamo path has already placed the drink for this call.
            if (Tune("drink.mixamo", 1f) > 0.5f && NpcDrinkMixamo(p)) return;  // each kid's own take when their rig has one, the old recipe below when there are no clips at all
            if (p.path.Count > 0 && p.sipStart < 0f) p.sipNext = Mathf.Max(p.sipNext, Time.time + 3f); // no sip while walking
            if (p.sipStart < 0f && Time.time > p.sipNext) p.sipStart = Time.time;
            if (p.sipStart >= 0f && Time.time - p.sipStart > NpcSipSeconds) { p.sipStart = -1f; p.sipNext = Time.time + UnityEngine.Random.Range(8f, 18f); }
            float s = NpcSipWeight(p);
            float cy = p.drinkH; bool hips = p.anchorHips;
            Vector3 baseUp = Vector3.up;
            Vector3 fwdN = p.rUp.position - p.lUp.position; fwdN.y = 0f;
            // If both shoulders share a horizontal position, the holder's right axis is used
            // instead; the Normalize runs in both cases.
            if (fwdN.sqrMagnitude < 0.0001f) fwdN = p.holder.right; fwdN.Normalize();
            Vector3 rtN = Vector3.Cross(fwdN, baseUp).normalized;
            if (!p.gripLooked) PrepareGrip(p);
            // If any of the three knuckle bones is missing, or grip is tuned off, the older pose
            // recipe is used.
            if (p.rLittle == null || p.rMiddle == null || p.rFinger == null || Tune("drink.grip", 1f) < 0.5f) { NpcDrinkOld(p, s, cy, hips, baseUp, fwdN, rtN); return; }
            Vector3 hp = p.rHand.position, full = (p.rFinger.position - p.rLittle.position).normalized; // knuckle line, little to index
            Vector3 across = Vector3.ProjectOnPlane(p.rMiddle.position - hp, full).normalized; // palm to middle knuckle
            Vector3 thumbSide = Vector3.Cross(across, full).normalized;
            Quaternion handAxes = Quaternion.LookRotation(across, full);
            // marker is the glass centre in the hand. It lies partway from the wrist to the
            // knuckle midpoint, pushed to the thumb side by the glass radius plus a gap.
            Vector3 marker = Vector3.Lerp(hp, (p.rFinger.position + p.rLittle.position) * 0.5f, Tune("drink.grip_along", 0.8f)) + thumbSide * (p.drinkR + Tune("drink.grip_gap", 0.012f));
            // The tip angle scales with the sip weight. A bottle at s=0.5 tips 40 degrees with the
            // default 80.
            float tip = (p.drinkKind == 0 ? Tune("drink.tip_bottle", 80f) : Tune("drink.tip_glass", 58f)) * s * Mathf.Deg2Rad;
            // At rest (s=0) a small sideways and backward lean is added; it disappears as s
            // reaches 1.
            Vector3 glassAxis = (baseUp * Mathf.Cos(tip) - rtN * Mathf.Sin(tip) + (1f - s) * (rtN * 0.06f - fwdN * 0.04f)).normalized;
            Vector3 capDir = (-fwdN * 0.9f + rtN * Mathf.Lerp(0.25f, -0.15f, s)).normalized;
            Vector3 gY = Vector3.Cross(glassAxis, capDir).normalized;
            Quaternion glassIdeal = Quaternion.LookRotation(gY, glassAxis);
            // wrist is the rotation that carries the hand's current frame onto the glass's ideal
            // frame.
            Quaternion wrist = glassIdeal * Quaternion.Inverse(handAxes);   // the turn that seats it as found
            Quaternion handTurned = wrist * p.rHand.rotation;
            var lipFrac = p.drinkKind == 0 ? 0.38f : p.drinkKind == 1 ? 0.45f : 0.5f;
            Vector3 mouthTarget = p.head.position + baseUp * Tune("drink.mouth_up", -0.07f) + rtN * Tune("drink.mouth_fwd", 0.1f);
            // The glass top sits cy × (1 - lipFrac) above the marker along the glass axis.
            // Subtracting that and the hand-to-marker offset gives the hand position that puts the
            // top on the mouth. For a beer that is 0.235 × 0.62, about 0.146.
            Vector3 seatMarker = mouthTarget - glassAxis * (cy * (1f - lipFrac)) - wrist * (marker - hp); // hand target that puts the lip on the mouth
            // The rest target depends on anchorHips: lifted from the current hand position, or
            // placed below and beside the right shoulder.
            var arm = hips ? hp + baseUp * Tune("drink.seat_lift", 0.12f) + rtN * 0.03f - fwdN * 0.02f
                           : p.rUp.position - baseUp * 0.36f + rtN * 0.24f - fwdN * 0.03f; // chest height, on the nearer side
            var bentTarget = Vector3.Lerp((fwdN * 0.35f - baseUp - rtN * 0.3f).normalized, (fwdN * 0.8f - baseUp * 0.6f).normalized, s);
            // The arm target and the elbow hint both blend from rest to the sip pose by s.
            LimbIK(p.rUp, p.rLow, p.rHand, Vector3.Lerp(arm, seatMarker, s), bentTarget);
            p.rHand.rotation = handTurned;
            // the fingers curled round the glass, tighter for a thinner one, the thumb less
            float fill = Mathf.InverseLerp(0.045f, 0.028f, p.drinkR);
            for (int i = 0; i < p.gripBones.Length; i++)
            {
                if (p.gripBones[i] == null) continue;
                // Indices 12 and up get the thumb curl. Among the others, those where i%3 is 2
                // bend to 70% of the finger curl.
                float bend = i >= 12 ? Tune("drink.curl_thumb", 22f) : Mathf.Lerp(Tune("drink.curl_wide", 40f), Tune("drink.curl_tight", 52f), fill) * (i % 3 == 2 ? 0.7f : 1f);
                p.gripBones[i].localRotation = p.gripRest[i] * Quaternion.AngleAxis(bend, p.gripAxis[i]);
            }
            // The centre is worked out again from where IK actually left the hand, because the
            // hand may not reach the seat target.
            Vector3 center = p.rHand.position + wrist * (marker - hp);
            // The drink's origin goes lipFrac of its height below that centre along the glass
            // axis.
            p.drink.rotation = glassIdeal; p.drink.position = center - glassAxis * (cy * lipFrac);
        }
        private void PrepareGrip(ClubPerson p)
        {
            // This returns without setting gripLooked while the animator is not ready, so the
            // lookup is tried again on the next call.
            if (p.an == null || !p.an.isHuman || (!p.animStarted && p.useAnim)) return;
            p.gripLooked = true;
            p.rLittle = p.an.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            p.rMiddle = p.an.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            if (p.rFinger == null) p.rFinger = p.an.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            // gripLooked is already true here, so missing knuckle bones are not looked up again
            // and NpcDrink keeps using NpcDrinkOld.
            if (p.rLittle == null || p.rMiddle == null || p.rFinger == null) return;
            Vector3 along = (p.rFinger.position - p.rLittle.position).normalized;
            Vector3 across = Vector3.ProjectOnPlane(p.rMiddle.position - p.rHand.position, along).normalized;
            Vector3 thumbSide = Vector3.Cross(across, along).normalized;
            p.gripBones = new Transform[RightGripBones.Length]; p.gripRest = new Quaternion[RightGripBones.Length];
            p.gripAxis = new Vector3[RightGripBones.Length];
            for (int i = 0; i < RightGripBones.Length; i++)
            {
                var b = p.an.GetBoneTransform(RightGripBones[i]);
                p.gripBones[i] = b; if (b == null) continue;
                p.gripRest[i] = b.localRotation;
                // Fingers curl back toward the wrist. Thumb bones work out their own direction
                // from their child segment.
                Vector3 curlTowards = -along;            // back towards the wrist
                if (i >= 12)
                {
                    var seg = b.childCount > 0 ? b.GetChild(0) : null;
                    Vector3 ax = seg != null ? (seg.position - b.position).normalized : (along + across).normalized;
                    curlTowards = Vector3.Cross(ax, thumbSide).normalized;
                    if (curlTowards.sqrMagnitude < 0.5f) curlTowards = across;
                }
                // The curl axis is stored in the bone's local space so it stays valid as the hand
                // moves.
                p.gripAxis[i] = b.InverseTransformDirection(curlTowards).normalized;
            }
        }
    }
}
