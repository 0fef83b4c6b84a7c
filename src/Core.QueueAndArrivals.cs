/*
 * Runs the nightclub's outdoor queue, the walk of queue people into the club, regular men's-room
 * trips, a brass-and-velvet rope line, and a debug "follow" recorder. UpdateQueueFlow moves the
 * line on a timer. A front man marked ts 50 walks to the door, and OnQueueArrived turns him into a
 * PendingArrival in clubPending. UpdateClubArrivals then spawns pending people inside, where
 * ArrivalStep walks them through states 20–22 until BecomeCrowd gives them an ordinary crowd role.
 * These steps share clubQueue, clubPeople, clubPending, clubEntered and clubUsedSources, and
 * spawns briefly swap the building field. Integer ts codes mark each person's state: 50 is
 * door-bound, 20–22 is an arrival, and 40–44 is a urinal visit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// When true, a priest reaching the door is not added to clubPending, and SpawnArrival
        /// refuses any priest.
        /// </summary>
        bool priestInside;

        /// <summary>
        /// Poses the right arm with LimbIK and places the drink transform. w is a drinking blend
        /// from 0 to 1, and h scales the head-relative offsets, so w=0 means the arm rests and w=1
        /// means the mug is raised and tilted 65°.
        /// </summary>
        void NpcDrinkOld(ClubPerson p, float w, float h, bool seated, Vector3 up, Vector3 right, Vector3 fwd)
        {
            Vector3 pl = p.head.position + up * (0.10f);                                       // planted on the head
            // pn sits 10 cm below and 10 cm in front of the head point; the mug point pm and the
            // hand target ph are derived from it.
            Vector3 pn = pl - up * (0.100f) + fwd * (0.100f);
            Vector3 pm = pn - up * (0.42f * h) + fwd * (0.9f * h);                       // mug: below the lips
            Vector3 ph = pm + up * (h * 0.40f) + right * (0.050f) - fwd * (0.030f);
            // A seated person at w≈0 keeps the hand where it already is; a standing person is
            // always posed, starting from a hanging-arm point below the upper arm.
            if (!seated || w > 0.001f) {
                Vector3 start = seated ? p.rHand.position : (p.rUp.position - up * 0.38f + fwd * 0.24f - right * 0.030f);
                Vector3 target = Vector3.Lerp(start, ph, w);
                // The elbow bend hint swings from down-and-back toward out-to-the-side as w grows,
                // so the elbow lifts while drinking.
                Vector3 bend = Vector3.Lerp((right * 0.35f - up - fwd * 0.30f).normalized, (right * 0.80f - up * 0.6f).normalized, w);
                LimbIK(p.rUp, p.rLow, p.rHand, target, bend);
            }
            // The grip is 60% of the way from hand to finger bone, or the hand itself when no
            // finger bone exists.
            Vector3 grip = p.rFinger != null ? Vector3.Lerp(p.rHand.position, p.rFinger.position, 0.6f) : p.rHand.position;
            Quaternion tilt = Quaternion.AngleAxis(-65f * w, right);   // drinking: only the last bit
            p.drink.rotation = tilt * Quaternion.LookRotation(fwd);
            // The mug hangs 0.45·h below the grip along the tilted down axis, so the tilt swings
            // it around the grip instead of spinning it in place.
            p.drink.position = grip - right * (0.022f) + tilt * (-up * (h * 0.45f));
        }

        /// <summary>
        /// Drops queue entries whose NPC already has a copy among clubPeople, and counts them as
        /// entered so they are not queued again.
        /// </summary>
        void ClubFlowRemoveInsideDuplicates()
        {
            // With an empty queue or empty club there is nothing to compare.
            if (clubQueue.Count == 0 || clubPeople.Count == 0) return;
            // the inside copy of a man stays; the queue's copy is the one thrown away
            HashSet<NPC> inside = new HashSet<NPC>();
            // Builds a set of source NPCs that are inside; a null source is never matched.
            foreach (var p in clubPeople) if (p.source != null) inside.Add(p.source);
            // Iterates a copy because RemoveFromQueue removes from clubQueue.
            foreach (var q in clubQueue.ToArray())
            {
                // Entries already gone, without a source, not inside, or without a spawned holder
                // are left alone.
                if (q.gone || q.source == null || !inside.Contains(q.source) || q.holder == null) continue;
                clubEntered.Add(q.sourceName);
                LoggerInstance.Msg("Nightclub: " + q.sourceName + " is already inside - not in the queue any more.");
                RemoveFromQueue(q);
            }
        }

        /// <summary>
        /// Per-frame queue driver. Below a level of 0.6, or with no queue root or slots, the queue
        /// neither advances nor walks.
        /// </summary>
        void UpdateQueueFlow(float level)
        {
            if (clubQueueRoot == null || queueSlots.Count == 0 || level < 0.6f) return;
            // a first call: let a while pass before the first person arrives from outside
            if (nextQueueAdvance < 0f) nextQueueAdvance = Time.time + 30f;
            // The queue only moves while the player is in the Nightclub location or the main
            // camera is within 120 m of the door (14400 = 120²).
            bool onStage = current != null && current.GameName == "Nightclub";
            if (!onStage && Camera.main != null)
                onStage = (Camera.main.transform.position - clubQueueRoot.TransformPoint(queueDoorPoint)).sqrMagnitude < 14400f;
            // While away, the next advance is kept at least 5 s into the future, so the line does
            // not jump on return.
            if (!onStage) { nextQueueAdvance = Mathf.Max(nextQueueAdvance, Time.time + 5f); return; }
            if (Time.time > nextQueueAdvance)
            {
                // The timer is reset before AdvanceQueue, so a throwing advance waits a full
                // interval instead of retrying every frame. With QueueEvery = 20 the gap is 16–25
                // s.
                nextQueueAdvance = Time.time + QueueEvery * UnityEngine.Random.Range(0.8f, 1.25f);
                try { AdvanceQueue(); } catch (Exception e) { LoggerInstance.Warning("Nightclub: the queue didn't move: " + e.Message); }
            }
            // every queue man walks from his slot to his next one (no teleports)
            float dt = Time.deltaTime;
            // Iterates a copy because OnQueueArrived can remove the person from clubQueue.
            foreach (var q in clubQueue.ToArray())
            {
                if (q.gone || q.holder == null) continue;
                if (q.path.Count > 0)
                {
                    WalkAlong(q, dt);
                    // OnQueueArrived fires on the exact frame the last waypoint is consumed.
                    if (q.path.Count == 0) OnQueueArrived(q);
                }
                else TurnToFace(q, dt);
            }
        }

        /// <summary>
        /// Sends the first idle, not-yet-door-bound person to the door, re-slots the rest in list
        /// order, and fills the next free slot with a newcomer.
        /// </summary>
        void AdvanceQueue()
        {
            // The front is the first entry that is not gone, not already heading in (ts 50), and
            // not walking.
            ClubPerson front = null;
            foreach (var q in clubQueue)
                if (!q.gone && q.ts != 50 && q.path.Count == 0) { front = q; break; }
            // Two waypoints lead him in: a point offset 0.35 m sideways and 0.45 m forward of the
            // door, then the door itself.
            if (front != null) { front.ts = 50; front.yawNow = front.holder.localEulerAngles.y; front.path.Add(queueDoorPoint + new Vector3(0.35f, 0f, 0.45f)); front.path.Add(queueDoorPoint); }
            // every man with a real distance to his slot walks there; a man already at
            // his slot is left be (a fake 0.8 m "advance" only shuffled the line)
            int i = 0;
            // i counts only the remaining waiting people, so slot indices close up behind the one
            // who left.
            foreach (var q in clubQueue)
            {
                if (q.gone || q.ts == 50) continue;
                // With more people than slots, the extra people all share the last slot.
                Vector3 slot = queueSlots[Mathf.Min(i, queueSlots.Count - 1)]; i++;
                // A move is only started when the person is more than about 14 cm (√0.020) from
                // his slot.
                if ((q.holder.localPosition - slot).sqrMagnitude > 0.020f)
                {
                    q.yawNow = q.holder.localEulerAngles.y;
                    q.path.Clear();
                    q.path.Add(slot);
                }
            }
            // A newcomer is only spawned when a slot is still unused; for example, with 6 slots
            // and 5 waiting he walks to slot index 5.
            if (i < queueSlots.Count) SpawnQueueNewcomer(queueSlots[i]);
        }

        /// <summary>
        /// Handles reaching the end of a queue path: either the door (ts 50) or an ordinary slot.
        /// </summary>
        void OnQueueArrived(ClubPerson q)
        {
            if (q.ts == 50) // reached the door: turn to the club, go into the nightclub next
            {
                clubEntered.Add(q.sourceName);
                // A priest is not queued for entry while priestInside is set; he is still removed
                // from the line.
                if (q.source != null && !(q.style == "priest" && priestInside))
                    clubPending.Add(new PendingArrival { src = q.source, style = q.style, weight = q.weight });
                // clubPending is capped at 8, and the oldest entry is dropped first.
                if (clubPending.Count > 8) clubPending.RemoveAt(0);
                RemoveFromQueue(q);
                return;
            }
            // At an ordinary slot he idles facing roughly 180°, with ±25° of random spread.
            q.clip = ClubClip("MaleIdle");
            Face(q, 180f + UnityEngine.Random.Range(-25f, 25f));
        }

        /// <summary>
        /// Marks the person gone before removal, so loops over copied arrays skip him, then
        /// destroys his GameObject.
        /// </summary>
        void RemoveFromQueue(ClubPerson q)
        {
            q.gone = true;
            q.path.Clear();
            clubQueue.Remove(q);
            if (q.source != null) clubUsedSources.Remove(q.source);   // free him to go back in
            if (q.holder != null) UnityEngine.Object.Destroy(q.holder.gameObject);
        }

        /// <summary>
        /// Spawns a random outsider at a point beyond the line and gives him a single waypoint to
        /// his slot end.
        /// </summary>
        void SpawnQueueNewcomer(Vector3 end)
        {
            if (queueOutsideBuilding == null) return;
            Vector3 p = end + new Vector3(0.6f, 0f, 7f);      // just outside the far edge of the line: he walks to his slot
            p.y = end.y;
            // AddClubPerson runs against queueOutsideBuilding; the finally block restores the
            // previous building even on an early return or exception.
            Building saved = building;
            building = queueOutsideBuilding;
            try
            {
                // The style is one of three at random, and the weight is random in 0–0.6.
                string[] qst = { "rave", "alt", "elegant" };
                ClubPerson q = AddClubPerson(clubQueueRoot, "queue", p, 180f, 0f,
                    qst[UnityEngine.Random.Range(0, qst.Length)], UnityEngine.Random.value * 0.6f, 1f, null, 0);
                if (q == null) return;
                // The queue loop, not the inside crowd logic, drives this person, so he is kept
                // out of clubPeople and assignQueue.
                clubPeople.Remove(q);        // not an inside dancer/drinker any more
                assignQueue.Remove(q);
                // phase is randomized in 0–10, presumably so idle motion does not sync across the
                // line.
                q.outside = true; q.phase = UnityEngine.Random.value * 10f;
                q.clip = ClubClip("MaleIdle");
                q.yawNow = 180f;
                q.path.Add(end);
                clubQueue.Add(q);
            }
            finally { building = saved; }
        }

        /// <summary>
        /// Spawns at most one pending arrival every 6 s, then walks and steps every person still in
        /// the arrival role.
        /// </summary>
        void UpdateClubArrivals()
        {
            if (clubInsideRoot == null) return;
            // Counts the arrivals already inside, to respect MaxArrivalsInside.
            int n = 0; foreach (var q in clubPeople) if (q.arrival) n++;
            if (clubPending.Count > 0 && Time.time > nextArrivalSpawn && n < MaxArrivalsInside)
            {
                nextArrivalSpawn = Time.time + 6f;
                // The arrival is dequeued before spawning, so one that throws is dropped rather
                // than retried forever.
                var a = clubPending[0]; clubPending.RemoveAt(0);
                try { SpawnArrival(a); }
                catch (Exception e) { LoggerInstance.Warning("Nightclub: an arrival failed: " + e.Message); }
            }
            float dt = Time.deltaTime;
            foreach (var q in clubPeople)
            {
                // Once BecomeCrowd changes the role away from "arrival", the person is no longer
                // handled here.
                if (!q.arrival || q.role != "arrival" || q.holder == null || !q.holder.gameObject.activeInHierarchy) continue;
                // Walking takes the frame; ArrivalStep only runs once the path is empty.
                if (q.path.Count > 0) { WalkAlong(q, dt); continue; }
                TurnToFace(q, dt);
                ArrivalStep(q);
            }
        }

        /// <summary>
        /// Places a queue person inside the club as an arrival that walks to the coat spot and
        /// starts in state 20.
        /// </summary>
        void SpawnArrival(PendingArrival a)
        {
            // Only one priest may be inside, whether through the flag or a spawned priest among
            // clubPeople.
            if (a.style == "priest" && (priestInside || clubPeople.Exists(q => q.style == "priest" && q.holder != null)))
            { LoggerInstance.Msg("Nightclub: the priest is already inside - no second priest from the queue."); return; }
            // in the inner club, walking in to the bud table
            Building saved = building; building = clubBuilding ?? current;
            try
            {
                ClubPerson q = AddClubPerson(clubInsideRoot, "arrival", new Vector3(0f, 0f, 0.6f), 0f, 0f, a.style, a.weight, 1f, a.src, 0);
                if (q == null) return;
                assignQueue.Remove(q);
                q.arrival = true;
                q.clip = ClubClip("MaleIdle");
                q.yawNow = 0f;
                q.path.Add(new Vector3(-0.6f, 0f, 1.5f));
                q.path.Add(new Vector3(-2.35f, 0f, 2.5f));              // by the bud table
                // ts 20 makes ArrivalStep start with the coat step once he reaches the last
                // waypoint.
                q.ts = 20;
                LoggerInstance.Msg("Nightclub: " + q.sourceName + " came in from the queue.");
            }
            finally { building = saved; }
        }

        /// <summary>
        /// Arrival state machine, called only when the person is not walking: 20 hangs the coat, 21
        /// waits then walks to a destination, 22 joins the crowd.
        /// </summary>
        void ArrivalStep(ClubPerson p)
        {
            switch (p.ts)
            {
                case 20:   // hang the coat (one short move of the arm)
                    p.clip = ClubClip("MaleIdle");
                    Face(p, -90f);
                    // The coat stop lasts 3.5–6 s.
                    p.tsUntil = Time.time + UnityEngine.Random.Range(3.5f, 6f);
                    p.overrideClip = ClubClip("GrabItem");
                    // The GrabItem override plays once for its own clip length; it is skipped when
                    // the clip is not found.
                    if (p.overrideClip != null) { p.overrideStart = Time.time; p.overrideUntil = p.overrideStart + p.overrideClip.length; }
                    if (UnityEngine.Random.value < 0.5f)   // reach it, hang it
                        ClubStaffSays("cloak", ArrivalCloakLines[UnityEngine.Random.Range(0, ArrivalCloakLines.Length)], 3.5f);
                    p.ts = 21;
                    break;
                // After the wait he picks a destination and walks two fixed waypoints, plus one
                // more on the way to the ramp, before his target.
                case 21:
                    if (Time.time < p.tsUntil) return;
                    PickArrivalDestination(p);
                    p.path.Add(new Vector3(-0.5f, 0f, 4.3f));
                    p.path.Add(new Vector3(0f, 0f, 6f));
                    if (p.dest == "ramp") p.path.Add(new Vector3(4.7f, 0f, 11.3f));
                    p.path.Add(p.hipsTarget);
                    // While in state 22 his hipsTarget counts as taken in SpotIsFree, so later
                    // arrivals do not pick the same spot.
                    p.ts = 22;
                    break;
                case 22:   // at his destination: become an ordinary crowd habit
                    BecomeCrowd(p);
                    break;
            }
        }

        /// <summary>
        /// Picks a destination kind and a free spot for it, and sets the yaw he should face there.
        /// </summary>
        void PickArrivalDestination(ClubPerson p)
        {
            float r = UnityEngine.Random.value;
            // The split is 45% dance, 20% bar, 15% ramp and 20% toilet; for example, r = 0.7 gives
            // "ramp".
            p.dest = r < 0.45f ? "dance" : r < 0.65f ? "bar" : r < 0.80f ? "ramp" : "toilet";
            // A toilet line of 3 or more sends him to dance instead.
            if (p.dest == "toilet" && toiletLine.Count >= 3) p.dest = "dance";
            if (p.dest == "ramp")   // four places on the ramp in all: watchers and those headed there
            {
                int onRamp = 0;
                foreach (var c in clubPeople)
                    if (c != p && (c.role == "watcher" || c.dest == "ramp") && c.holder != null && c.holder.gameObject.activeSelf) onRamp++;
                if (onRamp >= 4) p.dest = "dance";
            }
            Vector3 spot = Vector3.zero;
            // every pick checks the crowd: a spot someone already has is skipped
            int tbi = 0;
            // There are up to 40 tries; if none is free, the last spot picked is used anyway.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                switch (p.dest)
                {
                    case "dance": spot = new Vector3(UnityEngine.Random.Range(-6.4f, 2.4f), 0f, UnityEngine.Random.Range(7.6f, 10.6f)); break;
                    case "bar":   spot = new Vector3(-8.25f, 0f, BarStandZ[UnityEngine.Random.Range(0, BarStandZ.Length)] + UnityEngine.Random.Range(-0.080f, 0.080f)); break;
                    case "ramp":  // a spare table beside the ramp
                        // Ramp picks start at index 2, so the first two RampTableSpots are never
                        // chosen here.
                        tbi = UnityEngine.Random.Range(2, RampTableSpots.Length);
                        spot = RampTableSpots[tbi]; break;
                    default:      spot = LineJoin; break;   // join the toilet line
                }
                // The toilet always takes LineJoin. The free radius is 0.5 m on the ramp, 0.8 m at
                // the bar and 0.85 m when dancing.
                if (p.dest == "toilet" || SpotIsFree(spot, p, p.dest == "ramp" ? 0.50f : (p.dest == "bar" ? 0.8f : 0.85f))) break;
                // After 21 failed bar tries the kind switches to dance, and the remaining tries
                // draw dance spots.
                if (p.dest == "bar" && attempt > 20) { p.dest = "dance"; }   // the bar is full - dance
                if (p.dest == "ramp" && attempt > 12) { p.dest = "dance"; }  // ramp is full - dance
            }
            p.hipsTarget = spot;
            // The yaw points at (-2, 17.6). For spot (2, 9.6), atan2(-4, 8)·57.29578 ≈ -26.6°; for
            // (-2, 9.6) it is 0°.
            if (p.dest == "dance") p.destYaw = Mathf.Atan2(-2f - spot.x, 17.6f - spot.z) * 57.29578f;   // toward DJ
            else if (p.dest == "bar") p.destYaw = -90f;                                            // toward the bar
            else if (p.dest == "ramp") p.destYaw = RampTableYaw[tbi];                                    // the table's own facing
            else p.destYaw = 180f;                                                               // toward the jukebox
        }

        /// <summary>
        /// A spot is free when no other active person stands, or is walking to a target, within
        /// radius on the horizontal plane.
        /// </summary>
        bool SpotIsFree(Vector3 spot, ClubPerson me, float radius)
        {
            foreach (var c in clubPeople)
            {
                if (c == me || c.holder == null || !c.holder.gameObject.activeSelf) continue;
                Vector3 d = c.holder.localPosition - spot; d.y = 0f;
                if (d.sqrMagnitude < radius * radius) return false;
                // Arrivals in state 22 reserve their target, not just their current position.
                if (c.arrival && c.role == "arrival" && c.ts == 22)   // an arrival still walking to his spot
                {
                    Vector3 dd = c.hipsTarget - spot; dd.y = 0f;
                    if (dd.sqrMagnitude < radius * radius) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns a settled arrival into an ordinary crowd role that matches his destination.
        /// </summary>
        void BecomeCrowd(ClubPerson p)
        {
            // The seed depends only on his index in clubPeople, so the same index always gives the
            // same move and clip choices.
            var dr = new System.Random(clubPeople.IndexOf(p) * 13 + 5);
            p.hipsTarget = Vector3.zero;     // not a seat: sway in place instead of the bar seat math
            switch (p.dest)
            {
                // Dancers get move 0, 1 or 3; move 2 is never chosen here.
                case "dance": p.role = "dancer"; int[] w = { 0, 1, 3 }; p.move = w[dr.Next(3)]; break;
                case "bar":   p.role = "drinker"; GiveDrink(p, UnityEngine.Random.value < 0.6f ? 0 : 1); break;
                case "ramp":  p.role = "watcher"; break;                       // watch the gods
                // Toilet goers become "waiter" with ts 7 and return early, without clip assignment
                // or facing.
                default:      p.role = "waiter"; p.ts = 7; return;             // the toilet queue
            }
            p.ts = 0; p.speed = 1f; AssignClubClip(p, dr); Face(p, p.destYaw);
        }

        /// <summary>
        /// Caches gender in p.male: -1 means not yet checked, 1 male, 0 not male; the avatar's
        /// Gender value below 0.5 counts as male.
        /// </summary>
        bool IsMale(ClubPerson p)
        {
            if (p.male < 0)
            {
                // Set to 0 before the lookup, so a failure or missing data counts as not male and
                // is never retried.
                p.male = 0;
                try
                {
                    if (p.source != null && p.source.Avatar != null &&
                        Compat.TryGet<object>(p.source.Avatar, "Appearance", out var ap) && ap != null &&
                        Compat.TryGet<float>(ap, "Gender", out var g)) p.male = g < 0.5f ? 1 : 0;
                }
                catch { }
            }
            return p.male == 1;
        }

        /// <summary>about once a minute, one man (IsMale, taken from the avatar)
        /// walks the whole way to a urinal, stands there for 14-20 s, washes at the
        /// sink and goes back.</summary>
        void UpdateMensRoom()
        {
            // The first visit comes 15–25 s after the first call.
            if (nextMensVisit < 0f) nextMensVisit = Time.time + UnityEngine.Random.Range(15f, 25f);
            if (mensVisitor == null && Time.time > nextMensVisit)
            {
                // The next visit is scheduled 55–70 s out even when no candidate is found.
                nextMensVisit = Time.time + UnityEngine.Random.Range(55f, 70f);
                var cand = new List<ClubPerson>();
                foreach (var q in clubPeople)
                {
                    // Skips people who are inactive or already walking.
                    if (q.holder == null || !q.holder.gameObject.activeInHierarchy || q.path.Count > 0) continue;
                    if (!IsMale(q)) continue;   // only a man
                    // Candidates are dancers with move 0, 1 or 3 in front of z 12.5, plus drinkers
                    // and watchers, all standing at floor level (y < 0.1).
                    bool habit = (q.role == "dancer" && (q.move == 0 || q.move == 1 || q.move == 3) && q.holder.localPosition.z < 12.5f)
                        || q.role == "drinker" || q.role == "watcher";
                    if (habit && q.holder.localPosition.y < 0.1f) cand.Add(q);
                }
                if (cand.Count > 0)
                {
                    var w = cand[UnityEngine.Random.Range(0, cand.Count)];
                    // His position, yaw, role and move are saved so state 44 can put him back
                    // exactly.
                    w.homePos = w.holder.localPosition; w.homeYaw = w.holder.localEulerAngles.y;
                    w.homeRole = w.role; w.homeMove = w.move;
                    w.role = "menswc"; w.ts = 40; w.alt = null; w.speed = 1f;
                    w.yawNow = w.homeYaw;
                    w.urinal = UnityEngine.Random.Range(0, UrinalZ.Length);
                    // The route runs to z 6.15 at his own x, through MenOutside and MenInside,
                    // then to his urinal at x 10.35.
                    w.path.Add(new Vector3(w.homePos.x, 0f, 6.15f));
                    w.path.Add(MenOutside); w.path.Add(MenInside);
                    w.path.Add(new Vector3(10.35f, 0f, UrinalZ[w.urinal]));
                    mensVisitor = w;
                }
            }
            var v = mensVisitor;
            if (v == null) return;
            // A destroyed holder ends the visit, so a new visitor can be picked.
            if (v.holder == null) { mensVisitor = null; return; }
            float dt = Time.deltaTime;
            // States only advance once the current path has been walked.
            if (v.path.Count > 0) { WalkAlong(v, dt); return; }
            TurnToFace(v, dt);
            switch (v.ts)
            {
                case 40:   // at the urinal: standing there between 14 and 20 s
                    // Falls back through the clip names, ending at MaleIdle.
                    v.clip = ClubClip("Pissing") ?? ClubClip("NewPissing") ?? ClubClip("MaleIdle");
                    Face(v, 90f);                                 // the wall: into the stainless bowl
                    v.tsUntil = Time.time + UnityEngine.Random.Range(14f, 20f);
                    v.ts = 41; break;
                case 41:   // done: back into the club corner
                    if (Time.time < v.tsUntil) return;
                    v.clip = ClubClip("MaleIdle");
                    v.path.Add(MenSink);                           // around the bend in the covered passage
                    v.ts = 42; break;
                case 42:   // washing hands before leaving: a short wait at the bowl, then back
                    Face(v, -90f);
                    v.tsUntil = Time.time + UnityEngine.Random.Range(6f, 9f);
                    v.ts = 43; break;
                // The return route is the way in reversed, ending at his saved home position.
                case 43:
                    if (Time.time < v.tsUntil) return;
                    v.path.Add(MenInside); v.path.Add(MenOutside);
                    v.path.Add(new Vector3(v.homePos.x, 0f, 6.15f));
                    v.path.Add(v.homePos);
                    v.ts = 44; break;
                // Restores his saved role and move, gives him a fresh random clip and his old yaw,
                // and frees the slot for the next visit.
                case 44:
                    v.role = v.homeRole; v.move = v.homeMove; v.ts = 0;
                    AssignClubClip(v, new System.Random(UnityEngine.Random.Range(0, 9999)));
                    Face(v, v.homeYaw);
                    mensVisitor = null;
                    break;
            }
        }

        /// <summary>velvet rope stretched between brass posts, one end at the
        /// open inner doorway (gap 2.1 m: the foyer crowd is at x>0)</summary>
        void ClubRopes(Transform root, float wallX, float ground)
        {
            Material brass = Mat(Rgb(205, 205, 212), null, 1f, 1f, 0f, null, 0.92f);
            Material vel = Mat(Rgb(120, 14, 40), null, 1f, 1f, 0f, null, 0.25f);
            // The rope line runs parallel to the wall, 2.1 m out from it.
            float x = wallX + 2.1f;
            // Seven posts 1.1 m apart span z 157.85 to 164.45, with 8 cylinder segments per gap.
            int nPost = 7, nSeg = 8;
            List<Vector3> posts = new List<Vector3>();
            for (int i = 0; i < nPost; i++)
            {
                Vector3 bp = new Vector3(x, 0f, 157.85f + i * 1.1f);
                // Each post base follows the ground height at its own x, z.
                bp.y = Ground(bp);
                Decor(root, "RopePostBase", bp + new Vector3(0f, 0.02f, 0f), new Vector3(0.32f, 0.020f, 0.32f), brass);
                Decor(root, "RopePostFoot", bp + new Vector3(0f, 0.060f, 0f), new Vector3(0.12f, 0.030f, 0.12f), brass);
                Block(root, "RopePost", bp + new Vector3(0f, 0.5f, 0f), new Vector3(0.05f, 0.47f, 0.05f), brass);
                Decor(root, "RopePostTop", bp + new Vector3(0f, 0.98f, 0f), new Vector3(0.09f, 0.030f, 0.09f), brass);
                Decor(root, "RopePostBall", bp + new Vector3(0f, 1.03f, 0f), new Vector3(0.08f, 0.08f, 0.08f), brass,
                    PrimitiveType.Sphere);
                // The rope attaches 0.93 m above each post base.
                posts.Add(bp + new Vector3(0f, 0.93f, 0f));
            }
            // velvet strand along the polyline sagging between posts
            for (int k = 0; k + 1 < posts.Count; k++)
            {
                Vector3 a = posts[k], b = posts[k + 1];
                Vector3 last = a;
                for (int s = 1; s <= nSeg; s++)
                {
                    float tt = s / (float)nSeg;
                    // Sag is 0.88·t·(1−t), which is 0 at the posts and 0.22 m at mid-span (t =
                    // 0.5).
                    Vector3 pt = Vector3.Lerp(a, b, tt) - Vector3.up * (0.88f * tt * (1f - tt));
                    Vector3 mid = (last + pt) / 2f;
                    Vector3 d = pt - last;
                    // A Unity cylinder is 2 units tall, so a y-scale of half the segment length
                    // fits it; the extra 0.006 overlaps segments to hide gaps.
                    var seg = Decor(root, "VelvetRope", mid, new Vector3(0.035f, d.magnitude / 2f + 0.006f, 0.035f), vel,
                        PrimitiveType.Cylinder);
                    // Aligns the cylinder's up axis with the segment direction.
                    seg.transform.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
                    last = pt;
                }
                // A hook sphere sits 5 cm in from each post along the span.
                Decor(root, "RopeHook", a + (b - a).normalized * 0.05f, new Vector3(0.04f, 0.04f, 0.04f), brass, PrimitiveType.Sphere);
                Decor(root, "RopeHook", b - (b - a).normalized * 0.05f, new Vector3(0.04f, 0.04f, 0.04f), brass, PrimitiveType.Sphere);
            }
        }

        /// <summary>
        /// Starts recording one person inside the nightclub. arg is "mode [seconds]", and the mode
        /// is arrival, toilet, or a role or name fragment.
        /// </summary>
        void StartFollow(string arg)
        {
            if (followActive) { LoggerInstance.Msg("FOLLOW: already following " + followWho); return; }
            if (current == null || current.GameName != "Nightclub" || clubInsideRoot == null)
            { LoggerInstance.Msg("FOLLOW: only inside the nightclub."); return; }
            // An empty or null argument means "arrival".
            arg = (arg ?? "").Trim(); if (arg == "") arg = "arrival";
            string[] parts = arg.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            followMode = parts[0];
            float dur = 40f;
            // The duration (default 40 s) only applies to role/name mode and is clamped to 5–180 s
            // there; for example, "dancer 300" runs 180 s.
            if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, Inv, out float d)) dur = d;
            // Clears the per-run follow state before choosing a person.
            followP = null; followWaitArrival = false; followLeftLine = false; followSettledAt = -1f; followTsMax = 0;
            if (followMode == "arrival")
            {
                // a real ONE-man case: take the next queue man, or make the next arrival
                // rather than let the game's own delayed queue give random answers
                followP = ForceArrival();
                if (followP == null) { LoggerInstance.Msg("FOLLOW: nobody in the queue to walk in."); return; }
                followUntil = Time.time + 150f;
            }
            else if (followMode == "toilet")
            {
                // Takes the first active person in the toilet line with ts 0.
                foreach (var p in toiletLine)
                    if (p.holder != null && p.holder.gameObject.activeInHierarchy && p.ts == 0) { followP = p; break; }
                if (followP == null) { LoggerInstance.Msg("FOLLOW: nobody in the toilet line."); return; }
                followUntil = Time.time + 150f;
            }
            else
            {
                string want = followMode.ToLowerInvariant();
                // Matches either the exact role or a case-insensitive substring of the person's
                // name.
                foreach (var p in clubPeople)
                    if (p.holder != null && p.holder.gameObject.activeInHierarchy && (p.role == want || (p.sourceName ?? "").ToLowerInvariant().Contains(want))) { followP = p; break; }
                if (followP == null) { LoggerInstance.Msg("FOLLOW: nobody called / with the role " + followMode); return; }
                followUntil = Time.time + Mathf.Clamp(dur, 5f, 180f);
            }
            followWho = followP.sourceName ?? "someone";
            // Spaces, then invalid file-name characters, are stripped so the name can be used in
            // the folder path.
            string safeDir = new string(followWho.ToCharArray()).Replace(" ", "");
            foreach (char c in Path.GetInvalidFileNameChars()) safeDir = safeDir.Replace(c.ToString(), "");
            followDir = Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "Tour", "Follow_" + followMode + "_" + safeDir + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(followDir);
            // The 960×540 render target and readback texture are created once and reused across
            // runs.
            if (followRt == null) { followRt = new RenderTexture(960, 540, 24); followRt.Create(); }
            if (followTex == null) followTex = new Texture2D(960, 540, TextureFormat.RGB24, false);
            if (followCam == null)
            {
                var go = new GameObject("MeldanixFollowCamera"); UnityEngine.Object.DontDestroyOnLoad(go);
                followCam = go.AddComponent<Camera>();
            }
            // The camera copies the main camera's settings, then overrides them; it stays
            // disabled, so it only renders when triggered.
            Camera main = Camera.main; if (main != null) followCam.CopyFrom(main);
            followCam.targetTexture = followRt; followCam.fieldOfView = 62f; followCam.nearClipPlane = 0.05f;
            followCam.farClipPlane = 80f; followCam.depth = -21f; followCam.enabled = false;
            followSamples.Clear(); followEvents.Length = 0; followLastEvent.Clear(); followEventCount.Clear();
            followHasLast = false; followCamInit = false; followStillSince = -1f;
            followLastState = null; followStateChanges = 0; followRestarts = 0;
            // followAbortAt is a hard 200 s stop, whatever the mode.
            followFrame = 0; followStart = Time.time; followNextShot = Time.time; followAbortAt = Time.time + 200f;
            followActive = true;
            LoggerInstance.Msg($"FOLLOW: following {followWho} ({followP.role}, mode {followMode}) -> {followDir}");
        }

        /// <summary>
        /// Pulls the first non-priest queue person (or else the oldest pending arrival) straight
        /// inside, and returns the new arrival or null.
        /// </summary>
        ClubPerson ForceArrival()
        {
            // 1. someone waiting in the queue already walks now - out of the line
            ClubPerson q = null;
            foreach (var p in clubQueue)
                if (!p.gone && p.source != null && p.style != "priest" && p.holder != null) { q = p; break; }
            PendingArrival a;
            if (q != null)
            {
                a = new PendingArrival { src = q.source, style = q.style, weight = q.weight };
                clubEntered.Add(q.sourceName);
                RemoveFromQueue(q);
            }
            else if (clubPending.Count > 0)
            {
                // With nobody in the line, the oldest pending arrival is used instead.
                a = clubPending[0]; clubPending.RemoveAt(0);
            }
            else return null;
            // If clubPeople grew, the new arrival is taken to be its last entry.
            int before = clubPeople.Count;
            SpawnArrival(a);
            return clubPeople.Count > before ? clubPeople[clubPeople.Count - 1] : null;
        }

        /// <summary>
        /// Per-frame follow driver: measures, moves the camera, and decides when to stop.
        /// </summary>
        void UpdateFollow()
        {
            if (!followActive) return;
            try
            {
                // Ends the run if the person or his holder is gone, or the current location is not
                // the Nightclub.
                if (followP == null || followP.holder == null || !(current != null && !(current.GameName != "Nightclub")))
                { FinishFollow("the person / the club is gone"); return; }
                FollowMeasure();
                bool stop = Time.time > followUntil || Time.time > followAbortAt;
                // In arrival mode it logs the moment he leaves the arrival role, and stops once he
                // has stood still for 10 s after that.
                if (followMode == "arrival" && followP.role != "arrival")
                {
                    if (followSettledAt < 0f) { followSettledAt = Time.time; FollowEvent("info", "became a " + followP.role + " (dest " + followP.dest + ")"); }
                    if (followP.path.Count == 0 && Time.time - followSettledAt > 10f) stop = true;
                }
                // In toilet mode it tracks the highest ts reached, then stops 8 s after he stands
                // still in ts 6, or back in ts 0 after reaching 4 or more.
                if (followMode == "toilet")
                {
                    followTsMax = Mathf.Max(followTsMax, followP.ts);
                    if (followP.ts != 0) followLeftLine = true;
                    if (followLeftLine && (followP.ts == 6 || (followP.ts == 0 && followTsMax >= 4)) && followP.path.Count == 0)
                    { if (followSettledAt < 0f) followSettledAt = Time.time; if (Time.time - followSettledAt > 8f) stop = true; }
                }
                // The camera updates before the stop check, so the last frame is still captured.
                FollowCamera(); if (stop) FinishFollow("done");
            }
            catch (Exception e) { LoggerInstance.Warning("FOLLOW: " + e.Message); FinishFollow("error " + e.Message); }
        }

        /// <summary>
        /// Logs a timed event line, keeping a count per kind.
        /// </summary>
        void FollowEvent(string kind, string what)
        {
            followEventCount.TryGetValue(kind, out int cnt); followEventCount[kind] = cnt + 1;
            // Every call is counted, but each kind writes at most one line per 0.6 s.
            if (followLastEvent.TryGetValue(kind, out float last) && Time.time - last < 0.6f) return;
            followLastEvent[kind] = Time.time;
            Vector3 w = (followP != null && followP.holder != null) ? followP.holder.localPosition : Vector3.zero;
            // Each line holds elapsed seconds, frame number, padded kind, the person's local x,z,
            // and the text.
            followEvents.AppendLine(string.Format(Inv,
                "{0,6:F2}s  frame {1,4}  {2,-14} at {3:F2},{4:F2}  {5}", Time.time - followStart, followFrame, kind, w.x, w.z, what));
        }
    }
}
