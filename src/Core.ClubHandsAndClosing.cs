/*
 * Animates nightclub characters' arms and hand props, and runs the closing-time, quiet-bar and
 * door logic for the club. The pose methods (bar polishing, hand washing, DJ) work out world-space
 * target points and pass them to LimbIK, a two-bone solver, either directly or through BlendIK and
 * DjTouch. UpdateClubClosing, UpdateQuietBars and UpdateClubDoors step shared state kept on
 * ClubPerson and ClubDoor objects in clubPeople and clubDoors. Closing only starts once
 * clubClosingSince is non-negative. Other helpers classify roles, choose punk outfits from the
 * wear catalog, and deal random indices without repeats.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppRootMotion;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Properties;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// The first call for a person whose holder has a parent builds the rag rig and glass and
    /// strips their colliders. Every call then shows or hides both props from the weights (above
    /// 0.35 counts as on) and places them on the hand bones. Example: ragW 0.5 with a right hand
    /// shows the rag; ragW 0.3 hides it.
    /// </summary>
    private void BarProps(ClubPerson p, float ragW, float glassW)
    {
        if (p.rag == null && p.holder.parent != null)
        {
            Transform rig = new GameObject("BarRag").transform;
            rig.SetParent(p.holder.parent, false);
            Material cloth = Mat(Color.white, "club_bar_towel.png");
            // folded towel: base wad + half-off-the-edge top fold + the square corner showing
            Transform towel = new GameObject("RagFolded").transform;
            // RagFolded is created as the rig's first child and RagHanging as its second. The
            // GetChild(0) and GetChild(1) lookups below depend on this creation order.
            towel.SetParent(rig, false);
            Soft(towel, "RagFold", new Vector3(0f, 0f, 0f), new Vector3(0.16f, 0.012f, 0.12f), 0.005f, cloth, 0.002f, 0f, 8f);
            Soft(towel, "RagFoldTop", new Vector3(0.01f, 0.011f, -0.005f), new Vector3(0.13f, 0.012f, 0.1f), 0.005f, cloth, 0.003f, 0f, -6f, 3f);
            Soft(towel, "RagCorner", new Vector3(0.085f, 0.004f, 0.05f), new Vector3(0.05f, 0.004f, 0.04f), 0.002f, cloth, 0f, 0f, 35f, -4f);
            // hanging part of the towel, shown while polishing
            GameObject hang = new GameObject("RagHanging"); hang.layer = floorLayer; hang.transform.SetParent(rig, false);
            hang.AddComponent<MeshFilter>().sharedMesh = HangingTowelMesh();
            hang.AddComponent<MeshRenderer>().sharedMaterial = cloth;
            // The pinch is parented to the hanging part, so it shows and hides together with it.
            Soft(hang.transform, "RagPinch", new Vector3(0f, -0.01f, 0f), new Vector3(0.035f, 0.03f, 0.03f), 0.012f, cloth, 0.004f, 0f, 20f);
            p.rag = rig;
            // polishing glass: drinking-glass profile, turned in the hand
            GameObject glass = Lathe(p.holder.parent, "BarPolishGlass", Vector3.zero, new[] {
                new Vector2(0f, 0f), new Vector2(0.036f, 0f), new Vector2(0.038f, 0.008f),
                new Vector2(0.042f, 0.10f), new Vector2(0.039f, 0.10f), new Vector2(0.035f, 0.012f), new Vector2(0f, 0.012f) }, Glass(Rgb(220, 235, 240), 0.35f, 0.95f));
            p.glass = glass.transform;
            // The true argument also reaches inactive children, so no prop keeps any collider that
            // Soft or Lathe may have added.
            foreach (Collider c in p.rag.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (Collider c in p.glass.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
        }
        // If the holder had no parent, nothing was built and the props stay absent.
        if (p.rag == null || p.glass == null) return;
        bool activeNow = ragW > 0.35f && p.rHand != null;
        bool withGlass = glassW > 0.35f && p.lHand != null;
        // activeSelf is compared first so SetActive is only called when the state actually
        // changes.
        if (p.rag.gameObject.activeSelf != activeNow) p.rag.gameObject.SetActive(activeNow);
        if (p.glass.gameObject.activeSelf != withGlass) p.glass.gameObject.SetActive(withGlass);
        // The glass sits 5 cm below the left hand point, or the hand itself if there is no point,
        // and spins about world up at 40 degrees per second.
        if (withGlass) { Transform lh = p.lHandPoint != null ? p.lHandPoint : p.lHand; p.glass.position = lh.position - Vector3.up * 0.05f; p.glass.rotation = Quaternion.Euler(0f, Time.time * 40f, 0f); }
        if (activeNow)
        {
            Transform wad = p.rag.childCount > 0 ? p.rag.GetChild(0) : null;
            Transform strip = p.rag.childCount > 1 ? p.rag.GetChild(1) : null;
            // Polishing shows the hanging strip and hides the folded wad; resting does the
            // reverse. The wad is wrong whenever its active state equals withGlass.
            if (wad != null && wad.gameObject.activeSelf == withGlass) wad.gameObject.SetActive(!withGlass);
            if (strip != null && strip.gameObject.activeSelf != withGlass) strip.gameObject.SetActive(withGlass);
            Transform hp = p.handPoint != null ? p.handPoint : p.rHand;
            if (withGlass)
            {
                p.rag.position = hp.position + Vector3.up * Tune("bar.rag_up", 0.01f);
                if (strip != null) { float gw = Tune("bar.rag_w", 1.35f);
                    strip.localScale = new Vector3(gw, Tune("bar.rag_len", 0.5f), gw); }
                // Swing is plus or minus 6 degrees at 5 rad/s. It is added to a 30 degree yaw
                // offset from the holder, with smaller shares on pitch and roll.
                float swing = 6f * Mathf.Sin(Time.time * 5f);
                p.rag.rotation = Quaternion.Euler(swing * 0.5f, p.holder.eulerAngles.y + 30f + swing, swing * 0.3f);
            }
            else
            {
                // resting: the folded towel held just below the hand
                p.rag.position = hp.position - Vector3.up * Tune("bar.rag_down", 0.045f);
                // At rest the towel rocks up to 20 degrees either way around the holder's
                // rotation, at 2 rad/s.
                p.rag.rotation = p.holder.rotation * Quaternion.Euler(0f, 20f * Mathf.Sin(Time.time * 2f), 0f);
            }
        }

    }

    /// <summary>
    /// The basin point is 0.47 ahead of and 0.99 above the holder. The hands target 6 cm to either
    /// side of it. The rub offset traces a 2.5 cm circle at 9 rad/s and is added for the left hand
    /// and subtracted for the right, so the hands circle in opposite phase.
    /// </summary>
    private void WashHands(ClubPerson p, float t)
    {
        Vector3 fwd = p.holder.forward;
        Vector3 right = p.holder.right;
        Vector3 basin = p.holder.position + fwd * 0.47f + Vector3.up * 0.99f;
        Vector3 rub = (right * Mathf.Sin(t * 9f) + fwd * Mathf.Cos(t * 9f)) * 0.025f;
        if (p.spine != null) Turn(p.spine, right, 5f);
        if (p.chest != null) Turn(p.chest, right, 4f);
        LimbIK(p.lUp, p.lLow, p.lHand, basin - right * 0.06f + rub, -right * 0.6f - Vector3.up * 0.5f);
        LimbIK(p.rUp, p.rLow, p.rHand, basin + right * 0.06f - rub, right * 0.6f - Vector3.up * 0.5f);
        Turn(p.head, right, 12f);
        WaterOnNear(basin);
    }

    /// <summary>
    /// Runs a 24-second routine. From 13 to 16.5 s the left hand moves from the deck to the mixer.
    /// From 17 to 20.5 s the right hand is raised above the shoulder. A timed hands-up overlay is
    /// blended on top. Example: at t = 13.25, knob = SmoothStep of 0.25/0.5 = 0.5.
    /// </summary>
    private void DjHands(ClubPerson p, float beat, float t)
    {
        Transform booth = p.holder.parent;
        if (booth == null || p.rUp == null || p.lUp == null) return;
        Vector3 up = Vector3.up;
        Vector3 fwd = p.holder.forward;
        Vector3 right = p.holder.right;
        float loop = Mathf.Repeat(t, 24f);
        float knob = Bump(loop, 13f, 16.5f, 0.5f);
        float raise = Bump(loop, 17f, 20.5f, 0.6f);
        // This treats djHandsUpUntil as the end of a 6-second window that ramps in over its first
        // 0.6 s and out over its last 0.6 s. Example: with 0.3 s left, 0.3/0.6 gives 0.5; with 3 s
        // left, it clamps to 1. With more than 6 s left the value is negative and clamps to 0.
        float handsUp = djHandsUpUntil > Time.time ? Mathf.Clamp01(Mathf.Min(6f - (djHandsUpUntil - Time.time), djHandsUpUntil - Time.time) / 0.6f) : 0f;
        // Deck and mixer are fixed points in the booth's local space, so they follow the booth
        // wherever it is placed.
        Vector3 deck = booth.TransformPoint(new Vector3(-2f, 1.6f, 16.97f));
        Vector3 sway = right * (0.03f * Mathf.Sin(t * 1.3f)) + fwd * (0.02f * Mathf.Sin(t * 0.9f + 1f));
        Vector3 mixer = booth.TransformPoint(new Vector3(-1.38f, 1.6f, 16.9f)) + (right * Mathf.Sin(t * 5f) + fwd * Mathf.Cos(t * 5f)) * 0.025f;
        Vector3 leftTarget = Vector3.Lerp(deck - right * 0.11f + sway, mixer, knob);
        // The bob is a half-sine per beat: 0 on the beat and a 5 cm peak halfway through it.
        float bob = Mathf.Sin(Mathf.Repeat(beat, 1f) * Mathf.PI) * 0.05f;
        Vector3 raised = p.rUp.position + up * (0.6f + bob) + fwd * 0.22f + right * 0.1f;
        Vector3 rightTarget = Vector3.Lerp(deck + right * 0.11f - sway, raised, raise);
        if (p.chest != null) Turn(p.chest, right, 10f * (1f - raise));
        // The order matters. The hands first go to their targets, then DjTouch corrects their
        // height to the deck surface, and the hands-up blend runs last so it overrides both.
        BlendIK(p, false, leftTarget, -right * 0.6f - up * 0.4f, 1f);
        BlendIK(p, true, rightTarget, Vector3.Lerp(right * 0.6f - up * 0.4f, right * 0.5f - fwd * 0.4f, raise), 1f);
        float surface = booth.TransformPoint(new Vector3(0f, Tune("dj.surface", 1.64f), 0f)).y;
        DjTouch(p, false, surface, -right * 0.6f - up * 0.4f, 1f - handsUp);
        // The right hand's contact weight falls to zero while it is raised or while the hands are
        // up, so a lifted hand is not pulled back to the deck.
        DjTouch(p, true, surface, Vector3.Lerp(right * 0.6f - up * 0.4f, right * 0.5f - fwd * 0.4f, raise), (1f - raise) * (1f - handsUp));
        if (handsUp > 0.001f)
        {
            // both hands up over the head, bouncing on the beat
            float lift = Mathf.Sin(Mathf.Repeat(beat, 1f) * Mathf.PI) * 0.06f;
            BlendIK(p, false, p.lUp.position + up * (0.62f + lift) + fwd * 0.18f - right * 0.12f, -right * 0.5f - fwd * 0.4f, handsUp);
            BlendIK(p, true, p.rUp.position + up * (0.62f + lift) + fwd * 0.18f + right * 0.12f, right * 0.5f - fwd * 0.4f, handsUp);
        }
        // The nod is 1 on each beat and 0 halfway between beats. The head tilt grows further while
        // the right arm is raised.
        float nod = 0.5f + 0.5f * Mathf.Cos(Mathf.Repeat(beat, 1f) * Mathf.PI * 2f);
        Turn(p.head, right, 4f + 7f * nod + 6f * raise);
    }

    // lowers the hand until its lowest finger rests on the deck surface
    private void DjTouch(ClubPerson p, bool right, float surface, Vector3 bend, float w)
    {
        // The hand's whole Transform subtree, including the hand itself, is collected once per
        // side and cached on the person. Its lowest point minus the skin thickness is set to rest
        // touch above the surface. Example: surface 1.64, touch 0.002, lowest 1.70, skin 0.012
        // gives dy = 1.642 - 1.688 = -0.046, so the hand moves down 4.6 cm times w.
        if (w <= 0.001f) return;
        Transform upper = right ? p.rUp : p.lUp;
        Transform lower = right ? p.rLow : p.lLow;
        Transform hand = right ? p.rHand : p.lHand;
        if (upper == null || lower == null || hand == null) return;
        Transform[] tips = right ? p.djTipsR : p.djTipsL;
        if (tips == null)
        {
            tips = (Transform[])hand.GetComponentsInChildren<Transform>(true);
            if (right) p.djTipsR = tips; else p.djTipsL = tips;
        }
        float lowest = float.MaxValue;
        foreach (Transform tip in tips) if (tip != null) lowest = Mathf.Min(lowest, tip.position.y);
        // This happens if every cached transform has been destroyed.
        if (lowest == float.MaxValue) return;
        float skin = Tune("dj.skin", 0.012f);
        float dy = surface + Tune("dj.touch", 0.002f) - (lowest - skin);
        // Corrections under 2 mm are skipped to avoid jitter-sized IK passes.
        if (Mathf.Abs(dy) < 0.002f) return;
        // LimbIK rotates the parent bones, which swings the hand. The hand's world rotation is
        // saved here and restored afterwards so only its position changes.
        Quaternion keep = hand.rotation;
        LimbIK(upper, lower, hand, hand.position + Vector3.up * dy * w, bend);
        hand.rotation = keep;
    }

    /// <summary>
    /// Returns a plateau envelope. It is 0 outside (start, end), eases up with SmoothStep over ramp
    /// seconds after start and down over the last ramp seconds, and is 1 in between. A window
    /// shorter than 2 * ramp never reaches 1.
    /// </summary>
    private static float Bump(float x, float start, float end, float ramp)
    {
        if (x <= start || x >= end) return 0f;
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(x - start, end - x) / ramp));
    }

    private static void BlendIK(ClubPerson p, bool right, Vector3 target, Vector3 bend, float w)
    {
        if (w <= 0.001f) return;
        Transform upper = right ? p.rUp : p.lUp;
        Transform lower = right ? p.rLow : p.lLow;
        Transform hand = right ? p.rHand : p.lHand;
        if (upper == null || lower == null || hand == null) return;
        // w blends from the hand's current position, so w 0.5 goes halfway. Calls build on
        // whatever pose earlier calls this frame left.
        LimbIK(upper, lower, hand, Vector3.Lerp(hand.position, target, w), bend);
    }

    // two-bone IK: the elbow bends toward the bend direction
    private static void LimbIK(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 bend)
    {
        // Uses the law of cosines. along is the elbow's distance from the shoulder along the aim
        // line, and side is its offset toward the pole. Example: upper 0.3, lower 0.3, reach 0.4
        // gives along = 0.16/0.8 = 0.2 and side = sqrt(0.09 - 0.04) = 0.224.
        if (upper == null || lower == null || end == null) return;
        Vector3 root = upper.position;
        Vector3 joint = lower.position;
        Vector3 tip = end.position;
        float upperLen = (joint - root).magnitude;
        float lowerLen = (tip - joint).magnitude;
        Vector3 toTarget = target - root;
        // The upper limit, 2 mm short of full length, keeps along no larger than upperLen so side
        // stays real. The 5 cm lower limit keeps the division by reach finite. An out-of-reach
        // target leaves the hand short along the same line.
        float reach = Mathf.Clamp(toTarget.magnitude, 0.05f, upperLen + lowerLen - 0.002f);
        Vector3 dir = toTarget.normalized;
        Vector3 pole = Vector3.ProjectOnPlane(bend, dir);
        // If bend is parallel to the aim line its projection vanishes, so straight down is used as
        // the pole instead.
        if (pole.sqrMagnitude < 1e-6f) pole = Vector3.ProjectOnPlane(Vector3.down, dir);
        pole.Normalize();
        float along = (upperLen * upperLen - lowerLen * lowerLen + reach * reach) / (2f * reach);
        float side = Mathf.Sqrt(Mathf.Max(0f, upperLen * upperLen - along * along));
        Vector3 elbow = root + dir * along + pole * side;
        upper.rotation = Quaternion.FromToRotation(joint - root, elbow - root) * upper.rotation;
        // Rotating the upper bone moved the lower joint and the end, so their positions are read
        // again before the second rotation.
        joint = lower.position;
        tip = end.position;
        lower.rotation = Quaternion.FromToRotation(tip - joint, root + dir * reach - joint) * lower.rotation;
    }

    // shuffled deck per key; a fresh deck never starts with the last one played
    private int SmokeDeck(string key, int count)
    {
        if (!smokeDecks.TryGetValue(key, out List<int> deck) || deck.Count == 0)
        {
            deck = new List<int>();
            for (int i = 0; i < count; i++) deck.Add(i);
            for (int i = deck.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int tmp = deck[i];
                deck[i] = deck[j];
                deck[j] = tmp;
            }
            // Example: count 3, last played 2, shuffled [2,0,1] becomes [0,1,2]. A one-card deck
            // cannot avoid the repeat and is left as it is.
            if (deck.Count > 1 && smokeLastPlayed.TryGetValue(key, out int last) && deck[0] == last)
            {
                deck.RemoveAt(0);
                deck.Add(last);
            }
            smokeDecks[key] = deck;
        }
        int pick = deck[0];
        deck.RemoveAt(0);
        smokeLastPlayed[key] = pick;
        return pick;
    }

    // After closing time: guests due to leave walk back to the entrance and disappear there.
    private void UpdateClubClosing()
    {
        // A negative clubClosingSince means closing has not begun.
        if (clubClosingSince < 0f) return;
        float dt = Time.deltaTime;
        foreach (ClubPerson p in clubPeople)
        {
            if (p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
            if (p.role == "leaving")
            {
                // While the path still has points, the person keeps walking. Once it is empty, the
                // person and any drink are hidden. An inactive holder is then skipped by the check
                // above on later frames.
                if (p.path.Count > 0) { WalkAlong(p, dt); continue; }
                p.holder.gameObject.SetActive(false);
                if (p.drink != null) p.drink.gameObject.SetActive(false);
                continue;
            }
            if (!(p.leaveAt >= 0f && Time.time >= p.leaveAt && !IsClubStaff(p) && p.path.Count == 0)) continue; // not due to leave yet
            if (p == mensVisitor) continue;
            string gr = p.role ?? "";
            // Only guests standing below local height 0.1 in one of these four roles are sent
            // home. Others wait until this holds on a later frame.
            bool cleared = p.holder.localPosition.y < 0.1f &&
                           (gr == "dancer" || gr == "drinker" || gr == "watcher" || gr == "arrival");
            if (!cleared) continue;
            // out, but not through a wall - walk back to the entrance
            p.role = "leaving"; p.pmKind = 0; p.move = 0; p.ts = 0; p.alt = null; p.speed = 1f; p.arrival = false;
            p.clip = ClubClip("MaleIdle");
            Vector3 pos = p.holder.localPosition;
            // The waypoints use the same local coordinates as holder.localPosition. Anyone deeper
            // than z 6.2 first steps to z 6.1 with x clamped to plus or minus 3, then follows the
            // fixed route to (0, 0, 0.5).
            if (pos.z > 6.2f) p.path.Add(new Vector3(Mathf.Clamp(pos.x, -3f, 3f), 0f, 6.1f)); // level with the doors first
            p.path.Add(new Vector3(0f, 0f, 6f)); p.path.Add(new Vector3(-0.5f, 0f, 4.3f)); p.path.Add(new Vector3(-0.6f, 0f, 1.5f)); p.path.Add(new Vector3(0f, 0f, 0.5f));
        }
    }

    private void ClubClosingCall()
    {
        LoggerInstance.Msg("Nightclub: closing time - the guests go home");
        // Each active bar person with a speech component takes the next closing line in turn. With
        // three lines and four bartenders, the fourth repeats the first.
        int call = 0;
        foreach (ClubPerson p in clubPeople)
            if (p.role == "bar" && p.speech != null && p.holder != null && p.holder.gameObject.activeInHierarchy)
                Say(p.speech, ClosingLines[call++ % ClosingLines.Length], 8f);
    }

    // late hours: from 2AM until 6AM game time
    private static bool ClubLateHours()
    {
        // The tuning value can force late hours regardless of the clock. ClockTime is compared as
        // an HHMM number, so 130 is outside and 230 is inside the window.
        if (Tune("club.force_late", 0f) > 0.5f) return true;
        int t = ClockTime;
        return t >= 200 && t < 600;
    }

    private static bool IsClubStaff(ClubPerson p)
    {
        string r = p.role ?? "";
        // A waiter counts as staff only while ts is non-zero.
        return r == "bouncer" || r == "cloak" || r == "bar" || r == "dj" || (r == "waiter" && p.ts != 0);
    }

    // drunk, lying down, drugged - or under 25% anyway
    private bool IsWasted(ClubPerson p)
    {
        // && binds tighter than ||, so highOn only counts when lateHigh is false.
        if (p.highOn != null && !p.lateHigh || p.stoned || p.tripping || p.pmKind == 4 || p.drink != null || p.waitingDrink) return true;
        string gr = p.role ?? "";
        if (gr == "smoker" || gr == "sleeper" || gr == "drinker" || gr == "barsitter" || p.move == 10) return true;
        // The final test uses the hash of sourceName, which gives a fixed yes or no per name. A
        // missing name hashes "x".
        return Math.Abs((p.sourceName ?? "x").GetHashCode()) % 100 < 25;
    }

    private bool SeenByPlayer(ClubPerson p)
    {
        Camera cam = Camera.main;
        if (cam == null || p.holder == null) return false;
        // The aim is 1 m above the holder. The check only tests distance (up to 18 m) and a view
        // cone where the cosine exceeds 0.35, about 69.5 degrees off forward; walls are not
        // considered.
        Vector3 to = p.holder.position + Vector3.up - cam.transform.position;
        if (to.magnitude > 18f) return false;
        return Vector3.Dot(to.normalized, cam.transform.forward) > 0.35f;
    }

    private void UpdateQuietBars()
    {
        // The bar index is the beat count divided by four, floored. The body below only runs when
        // the quiet state flips.
        bool quiet = TechnoTrack.IsQuietBar(clubTrack, Mathf.FloorToInt(ClubBeat() / 4f)) && Tune("dance.pause_quiet", 1f) > 0.5f;
        if (quiet == clubQuiet) return;
        clubQuiet = quiet;
        LoggerInstance.Msg(quiet ? "Nightclub: QUIET bars - the dancers pause" : "Nightclub: the kick is back - dancing again");
        foreach (ClubPerson p in clubPeople)
        {
            if (p.role != "dancer" || p.holder == null) continue;
            // A dancer still walking a path is not paused. Because quietNow stays false, that
            // dancer is also skipped when the music returns.
            if (quiet && !p.quietNow && p.path.Count == 0)
            {
                p.quietNow = true;
                // move, clip and alt are saved before being replaced, and restored from here on
                // the way back. pmCurFile is cleared on both transitions.
                p.qMove = p.move; p.qClip = p.clip; p.qAlt = p.alt;
                p.move = 2; p.clip = ClubClip("MaleIdle") ?? p.clip; p.alt = null; p.pmCurFile = null;
            }
            else if (!quiet && p.quietNow)
            {
                p.quietNow = false;
                p.move = p.qMove; p.clip = p.qClip ?? p.clip; p.alt = p.qAlt; p.pmCurFile = null;
            }
        }
    }

    private static bool IsGuestRole(string role)
    {
        // This list of guest roles does not include "arrival", which the closing logic does treat
        // as a guest.
        return role == "dancer" || role == "drinker" || role == "barsitter" || role == "talker"
            || role == "watcher" || role == "sitter" || role == "walltalker" || role == "rampsitter";
    }

    private static bool HasMohawk(GameObject clone)
    {
        // Inactive children are searched, but a mohawk only counts if it is active in the
        // hierarchy.
        foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            if (BaseName(t.name) == "Mohawk" && t.gameObject.activeInHierarchy) return true;
        return false;
    }

    private GameWear WearNamed(params string[] names)
    {
        BuildWearCatalog();
        foreach (string n in names)
        {
            GameWear w = wearCatalog.Find(x => x.prefab != null && x.name == n);
            if (w != null) return w;
        }
        return null;
    }

    private void PunkKit(GameObject clone, SkinnedMeshRenderer body, bool neonHair, System.Random rnd, Color[] palette)
    {
        bool mohawk = HasMohawk(clone);
        // Mohawk wearers always get the kit. Neon hair qualifies only at the tuned share. Because
        // each later draw is short-circuited behind a null check, a missing catalog item changes
        // which rnd values the following garments use.
        if (!mohawk && !(neonHair && rnd.NextDouble() < Tune("club.punk_neon_share", 0.5f))) return; // mohawks always, neon hair only at the share
        List<string> added = new List<string>();
        Color[] blacks = { new Color(0.06f, 0.06f, 0.07f), new Color(0.22f, 0.12f, 0.07f), new Color(0.30f, 0.05f, 0.07f) };
        GameWear jacketW = rnd.NextDouble() < 0.5 ? WearNamed("Leather Jacket", "Biker Jacket") : WearNamed("Biker Jacket", "Leather Jacket");
        if (jacketW != null && AddGarment(clone, body, new ClubGarment { path = jacketW.path, chance = 1f, recolor = jacketW.colorable }, blacks[rnd.Next(blacks.Length)], jacketW.prefab))
            added.Add(jacketW.name);
        GameWear bootsW = WearNamed("Combat Boots");
        if (bootsW != null && rnd.NextDouble() < 0.7 && AddGarment(clone, body, new ClubGarment { path = bootsW.path, chance = 1f, recolor = bootsW.colorable }, new Color(0.07f, 0.07f, 0.08f), bootsW.prefab))
            added.Add(bootsW.name);
        GameWear chainW = WearNamed("Silver Chain");
        if (chainW != null && rnd.NextDouble() < 0.5
            && AddGarment(clone, body, new ClubGarment { path = chainW.path, chance = 1f, recolor = chainW.colorable }, new Color(0.75f, 0.75f, 0.80f), chainW.prefab)) added.Add(chainW.name);
        // The helmet is offered only without a mohawk. If it blocks hair, the hair is hidden under
        // it.
        if (!mohawk && rnd.NextDouble() < Tune("club.punk_helmet_share", 0.4f))
        {
            GameWear helmetW = WearNamed("Panzer Helmet");
            if (helmetW != null && AddGarment(clone, body, new ClubGarment { path = helmetW.path, chance = 1f, head = true, recolor = helmetW.colorable },
                palette[rnd.Next(palette.Length)], helmetW.prefab)) { added.Add(helmetW.name); if (helmetW.blockHair) HideHairUnderHat(clone); }
        }
        if (added.Count > 0) LoggerInstance.Msg("Nightclub: punk look (" + (mohawk ? "mohawk" : "neon hair") + "): " + string.Join(", ", added.ToArray()));
    }

    private ClubDoor MakeClubDoor(Transform hinge, Collider leaf, float openYaw, float closedYaw, Vector3 zonePos, Vector3 zoneSize)
    {
        // The door starts fully open, with cur and target both set to the open yaw.
        ClubDoor door = new ClubDoor { hinge = hinge, leaf = leaf, open = openYaw, closed = closedYaw, cur = openYaw, target = openYaw };
        building.DontMerge.Add(hinge); // keep the hinge out of the merged building mesh so it can swing
        if (leaf != null) leaf.enabled = false; // starts open
        clubDoors.Add(door);
        // The lambdas capture this door object, so the toggle and the label both read its current
        // target. The second callback reports Occupied! whenever door.user is set.
        ClickZone(hinge, "DoorZone", zonePos, zoneSize, "Close door",
            () => { door.target = door.target == door.closed ? door.open : door.closed; },
            () => door.user != null ? "Occupied!" : null, 2.5f, false,
            () => door.target == door.closed ? "Open door" : "Close door");
        return door;
    }

    private void UpdateClubDoors()
    {
        // Doors turn at 240 degrees per second, so a 90 degree swing takes 0.375 s.
        float step = 240f * Time.deltaTime;
        foreach (ClubDoor d in clubDoors)
        {
            if (d.hinge == null || Mathf.Approximately(d.cur, d.target)) continue;
            d.cur = Mathf.MoveTowards(d.cur, d.target, step);
            d.hinge.localRotation = Quaternion.Euler(0f, d.cur, 0f);
            // The leaf collider is on only within 8 degrees of the closed yaw, so it blocks as the
            // door nears shut and not before.
            if (d.leaf != null) d.leaf.enabled = Mathf.Abs(d.cur - d.closed) < 8f; // blocked while closed, walked through while open
        }
    }
}
