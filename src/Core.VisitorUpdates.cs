/*
 * Drives the NPCs that the mod takes over inside the current building, plus two helpers for a
 * camera tour. Every 0.5 s, UpdateVisitors matches the building's game occupants against the
 * visitors dictionary, keyed by avatar instance ID. Newcomers go through Admit, which saves the
 * NPC's look, aim, umbrella, talk point and transform settings. Leavers go through StartLeaving,
 * and Release restores those saved settings. Each frame, UpdateVisitors sets the animation for
 * each visitor's state, and UpdateVisitorMovement moves walkers along their routes. When a walker
 * reaches the end of its route, it sits, kneels or is released. AddFocusClips and CheckClubPeople
 * build camera shots and a pose report for the people in clubPeople.
 */
using Il2CppInterop.Runtime;
using MelonLoader;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppRootMotion;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Debug = UnityEngine.Debug;
using Money = Il2CppScheduleOne.Money;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Adds camera shots aimed at club people to list. Fixed positions are given in root's
        /// local space and converted with TransformPoint. Shots with aimOnly and follow set keep a
        /// small look vector that is not converted through root. The focus-only branch uses
        /// different frame counts and also adds the sleeper and toilet shots.
        /// </summary>
        private void AddFocusClips(Transform root, List<Core.TourShot> list)
        {
            if (tourFocusOnly)
            {
                // Skater: from the top of the bowl, then a close look at the feet.
                Core.ClubPerson sk = null;
                // The last active skater in clubPeople wins. Both skater shots also need
                // skaterBoard, because the feet shot follows it.
                foreach (Core.ClubPerson p in clubPeople)
                    if (p.role == "skater" && p.holder != null && p.holder.gameObject.activeInHierarchy) sk = p;
                if (sk != null && skaterBoard != null)
                {
                    list.Add(new Core.TourShot
                    {
                        name = "focus_skater_whole_ramp", clip = true, big = true, frames = 240, gap = 1f / 8f,
                        pos = root.TransformPoint(new Vector3(RampX, 2.7f, 13.3f)), look = root.TransformPoint(new Vector3(RampX, 0.75f, RampZ))
                    });
                    list.Add(new Core.TourShot
                    {
                        name = "focus_skater_feet", clip = true, big = true, aimOnly = true, follow = skaterBoard, frames = 240, gap = ClipFrameGap,
                        pos = root.TransformPoint(new Vector3(RampX, 0.8f, 11.05f)), look = new Vector3(0f, 0.55f, 0f)
                    });
                }
                // Sleeper: looking down at the body.
                Core.ClubPerson sl = null;
                foreach (Core.ClubPerson p in clubPeople)
                    if (p.role == "sleeper" && p.holder != null && p.holder.gameObject.activeInHierarchy) sl = p;
                // The sleeper shot is added only when an active sleeper exists; the two toilet
                // shots below are always added in this branch.
                if (sl != null) list.Add(new Core.TourShot
                {
                    name = "focus_sleeper", clip = true, big = true, frames = 30, gap = 0.2f,
                    pos = root.TransformPoint(new Vector3(-11f, 1.45f, 17.4f)), look = root.TransformPoint(new Vector3(-11.2f, 0.6f, 19.6f))
                });
                // Toilet guys hanging out.
                list.Add(new Core.TourShot
                {
                    name = "focus_toilet_hangout", clip = true, big = true, frames = 200, gap = 0.2f,
                    pos = root.TransformPoint(new Vector3(1.6f, 2.3f, 10f)), look = root.TransformPoint(new Vector3(4.4f, 0.9f, 10f))
                });
                // Toilet line: looking down the row.
                list.Add(new Core.TourShot
                {
                    name = "focus_toilet_line", clip = true, big = true, frames = 150, gap = 0.2f,
                    pos = root.TransformPoint(new Vector3(2.6f, 2f, 9f)), look = root.TransformPoint(new Vector3(4.9f, 0.9f, 5.6f))
                });
            }
            else
            {
                Core.ClubPerson sk = null;
                var bars = new List<Core.ClubPerson>();
                // A single pass skips inactive holders, then keeps the last skater and every bar
                // person in clubPeople order.
                foreach (Core.ClubPerson p in clubPeople)
                {
                    if (p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
                    if (p.role == "skater") sk = p;
                    if (p.role == "bar") bars.Add(p);
                }
                if (sk != null && skaterBoard != null)
                {
                    list.Add(new Core.TourShot
                    {
                        name = "focus_skater_whole_ramp", clip = true, big = true, frames = 400, gap = 1f / 8f,
                        pos = root.TransformPoint(new Vector3(RampX, 2.7f, 13.3f)), look = root.TransformPoint(new Vector3(RampX, 0.75f, RampZ))
                    });
                    list.Add(new Core.TourShot
                    {
                        name = "focus_skater_feet", clip = true, big = true, aimOnly = true, follow = skaterBoard, frames = 300, gap = ClipFrameGap,
                        pos = root.TransformPoint(new Vector3(RampX, 0.8f, 11.05f)), look = new Vector3(0f, 0.55f, 0f)
                    });
                }
                // Only the first two bar people get shots, and the second one's offsets are
                // mirrored. For the first, the side camera sits 1.9 m to the right, 0.35 m ahead
                // and 1.45 m up, and the front camera sits 1.1 m to the left.
                for (int i = 0; i < bars.Count && i < 2; i++)
                {
                    Core.ClubPerson b = bars[i];
                    Transform t = b.holder;
                    Vector3 pos = t.position;
                    Vector3 fwd = t.forward;
                    Vector3 right = t.right;
                    Vector3 side = pos + right * (i == 0 ? 1.9f : -1.9f) + fwd * 0.35f + Vector3.up * 1.45f;
                    // Casts a line from 1.2 m above the bartender to the side camera; if anything
                    // solid blocks it, the camera moves to the mirror side so the view isn't
                    // inside a wall.
                    if (Physics.Linecast(pos + Vector3.up * 1.2f, side, -1, QueryTriggerInteraction.Ignore))
                        side = pos - right * (i == 0 ? 1.9f : -1.9f) + fwd * 0.35f + Vector3.up * 1.45f;
                    list.Add(new Core.TourShot
                    {
                        name = "focus_bartender" + (i + 1) + "_side", clip = true, big = true, frames = 300, gap = 0.2f,
                        pos = side, look = pos + fwd * 0.3f + Vector3.up * 1.1f
                    });
                    list.Add(new Core.TourShot
                    {
                        name = "focus_bartender" + (i + 1) + "_front", clip = true, big = true, aimOnly = true, follow = b.holder, frames = 150, gap = 0.2f,
                        pos = pos + fwd * 1.7f + right * (i == 0 ? -1.1f : 1.1f) + Vector3.up * 2.05f, look = new Vector3(0f, 1.1f, 0f)
                    });
                }
            }
        }

        /// <summary>
        /// Appends one PROBLEM line to rep for each active person with an an whose pose fails a
        /// check. It also appends a summary line and logs that summary. The count labelled as
        /// checked is clubPeople.Count, which includes people skipped by the first test.
        /// </summary>
        private void CheckClubPeople(System.Text.StringBuilder rep)
        {
            int bad = 0;
            foreach (Core.ClubPerson c in clubPeople)
            {
                if (c.holder == null || !c.holder.gameObject.activeInHierarchy || c.an == null) continue;
                string line = c.sourceName + " (" + c.role + (c.role == "dancer" ? " move " + c.move : "") + ") at " + c.holder.localPosition.x.ToString("F1") + "," + c.holder.localPosition.z.ToString("F1");
                var prob = new List<string>();
                float floorY = c.holder.position.y;
                // Seated roles, and anyone with anchorHips, get the hip test instead of the feet
                // test; waiters with anchorHips get neither.
                bool sits = c.anchorHips || c.role == "sitter" || c.role == "barsitter" || c.role == "sleeper" || c.role == "rampsitter";
                if (sits && c.hips != null && c.role != "waiter")
                {
                    // Straight down from the hips.
                    Vector3 from = c.hips.position + Vector3.up * 0.05f;
                    // Casts from 5 cm above the hips down 0.45 m. A hit within that distance
                    // counts as resting on a seat, so hips 0.5 m above any surface are reported.
                    if (!Physics.Raycast(from, Vector3.down, out RaycastHit h, 0.45f, -1, QueryTriggerInteraction.Ignore))
                        prob.Add("sits on nothing");
                }
                // Static people must stand with both feet ON the floor, not hovering or sunk in it.
                var au = c.an.GetBoneTransform(HumanBodyBones.LeftFoot);
                var ad = c.an.GetBoneTransform(HumanBodyBones.RightFoot);
                if (!sits && c.role != "skater" && au != null && ad != null)
                {
                    // Uses the lower foot relative to the holder's height. For example, feet at
                    // 10.25 with the holder at 10.0 give 0.25, which is over 0.20 and is reported
                    // as hovering; a value of -0.08 is past -0.06 and is reported as sunk.
                    float footMin = Mathf.Min(au.position.y, ad.position.y) - floorY;
                    if (footMin > 0.20f) prob.Add("feet " + footMin.ToString("F2") + " m above the floor");
                    if (footMin < -0.06f) prob.Add("feet " + (-footMin).ToString("F2") + " m in the floor (hips at " + (c.hips != null ? c.hips.position.y - floorY : 0f).ToString("F2") + " m)");
                }
                // Dancers, skaters and sleepers are deliberately off like this.
                if (c.role != "dancer" && c.role != "skater" && c.role != "sleeper")
                {
                    var arms = new[] { new[] { c.lUp, c.lLow }, new[] { c.rUp, c.rLow } };
                    foreach (var arm in arms)
                    {
                        if (arm[0] == null || arm[1] == null) continue;
                        Vector3 d = (arm[1].position - arm[0].position).normalized;
                        float a = Vector3.Angle(d, Vector3.down);
                        // An arm is flagged when the upper-to-lower direction is more than 80
                        // degrees from straight down and not mostly forward. A dot product of 0.5
                        // or more with the holder's forward, meaning within 60 degrees of forward,
                        // counts as reaching ahead and passes.
                        if (a > 80f && Vector3.Dot(d, c.holder.forward) < 0.5f) prob.Add("an arm sticks out sideways (" + a.ToString("F0") + " deg)");
                    }
                }
                // The beer must stay in the hand.
                if (c.glass != null && c.glass.gameObject.activeSelf && c.lHandPoint != null && Vector3.Distance(c.glass.position + Vector3.up * 0.05f, c.lHandPoint.position) > 0.08f)
                    prob.Add("the glass is away from the hand");
                // bad counts people, not problems, so one person with three problems adds one.
                if (prob.Count > 0) { bad++; rep.AppendLine("PROBLEM " + line + ": " + string.Join(", ", prob.ToArray())); }
            }
            rep.AppendLine(clubPeople.Count + " people checked, " + bad + " with problems.");
            LoggerInstance.Msg("TOUR: " + clubPeople.Count + " people checked, " + bad + " with problems (details in report.txt)");
        }

        // ===== Visitors =====

        private void UpdateVisitors()
        {
            // Per-frame pass: keeps the avatar active and visible, records the time of any
            // conversation, and re-applies the overrides from EnforceSettings. It then sets the
            // animation for the visitor's state.
            foreach (Visitor w in visitors.Values)
            {
                NPC npc = w.npc;
                if (npc == null || npc.Avatar == null) continue;
                if (!npc.Avatar.gameObject.activeSelf) npc.Avatar.gameObject.SetActive(true);
                Visibility.Enforce(npc.Avatar);
                if (IsTalking(npc)) w.lastTalk = Time.time;
                EnforceSettings(w);
                switch (w.state)
                {
                    case VisitorState.Sitting:
                        // Re-seats the avatar if something has moved it off its assigned seat.
                        if (npc.Avatar.Animation.CurrentSeat != w.seat) npc.Avatar.Animation.SetSeat(w.seat, null, 0.3f);
                        // Maybe go and pray for a while, then head back for a (possibly different) pew.
                        if (w.b.IsChurch && Time.time > w.nextPrayer && Time.time - w.lastTalk > 15f)
                        {
                            // More likely to kneel than to linger.
                            if (UnityEngine.Random.value < 0.6f) StartGoingToKneel(w);
                            else w.nextPrayer = Time.time + UnityEngine.Random.Range(15f, 35f);
                        }
                        break;
                    // Zero motion holds a kneeler still, and the pose is updated every frame until
                    // prayerEnd.
                    case VisitorState.Kneeling:
                        npc.Avatar.Animation.SetMotion(Vector3.zero, false);
                        if (w.pose != null) w.pose.Update(w.knees, w.forward);
                        if (Time.time > w.prayerEnd) StandUpAndReturn(w);
                        break;
                    default:
                        // Walking states feed the current speed to the animator, so the stride
                        // matches how far UpdateVisitorMovement moves the avatar.
                        npc.Avatar.Animation.SetMotion(new Vector3(0f, 0f, w.speed), false);
                        break;
                }
            }

            Measure("Update");
            // Everything below runs at most every 0.5 s.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;

            Building cur = current;
            var occupantIds = new Dictionary<int, NPC>();
            // Lists conscious occupants of the current game building, keyed by avatar instance ID,
            // the same key the visitors dictionary uses.
            if (cur != null && cur.GameBuilding != null)
                foreach (NPC n in cur.GameBuilding.GetOccupants())
                    if (n != null && n.IsConscious && n.Avatar != null) occupantIds[n.Avatar.GetInstanceID()] = n;

            // Keys are collected first and released after the loop, because Release removes
            // entries from visitors while it is being enumerated.
            var gone = new List<int>();
            foreach (var kv in visitors)
            {
                Visitor w = kv.Value;
                // Visitors tied to another building, or whose NPC or avatar is gone, are released
                // straight away without walking out.
                if (w.npc == null || w.npc.Avatar == null || w.b != cur) { gone.Add(kv.Key); continue; }
                if (w.state == VisitorState.Leaving) continue;
                if (BelongsInBuilding(w, occupantIds.ContainsKey(kv.Key))) continue;
                StartLeaving(w);
            }
            foreach (int id in gone) Release(id);

            if (cur == null) return;
            foreach (var kv in occupantIds)
            {
                if (visitors.ContainsKey(kv.Key)) continue;
                // Free seats are those the game doesn't mark occupied and no visitor has claimed.
                // Admission stops once none are left, so extra occupants stay untouched.
                var spots = cur.Seats.FindAll(m => m != null && !m.IsOccupied && !SeatTaken(m));
                if (spots.Count == 0) break;
                // On the first check after the building becomes current, people who are already
                // inside are seated at once; later arrivals walk in from outside.
                Admit(kv.Value, cur, spots[UnityEngine.Random.Range(0, spots.Count)], firstCheck);
            }
            firstCheck = false;
        }

        // Still in this building and not yet gone home for the day?
        private bool BelongsInBuilding(Visitor w, bool onGameList)
        {
            // A visitor stays while any of these holds: the game lists it as an occupant, it
            // talked within the last 10 s, or its schedule's active action is staying in this very
            // building. Being inside a different building sends it out.
            if (onGameList) return true;
            if (Time.time - w.lastTalk < 10f) return true;
            NPC npc = w.npc;
            NPCEnterableBuilding building = w.b.GameBuilding;
            if (building == null) return false;
            if (npc.CurrentBuilding != null && npc.CurrentBuilding != building) return false;
            if (npc.Behaviour == null || npc.Behaviour.ScheduleManager == null) return false;
            NPCEvent_StayInBuilding stay = Compat.As<NPCEvent_StayInBuilding>(npc.Behaviour.ScheduleManager.ActiveAction);
            return stay != null && stay.Building == building;
        }

        // Talking to the player or handing over an item.
        private static bool IsTalking(NPC npc)
        {
            if (npc.DialogueHandler != null && npc.DialogueHandler.IsDialogueInProgress) return true;
            if (npc.Behaviour != null &&
                npc.Behaviour.GenericDialogueBehaviour != null &&
                npc.Behaviour.GenericDialogueBehaviour.Active) return true;
            // An open handover screen counts as talking for every visitor, not only the one being
            // handed to.
            return HandoverScreen.InstanceExists && HandoverScreen.Instance.IsOpen;
        }

        private bool SeatTaken(AvatarSeat m)
        {
            // A linear scan, so a seat can be claimed by at most one visitor.
            foreach (Visitor w in visitors.Values)
                if (w.seat == m) return true;
            return false;
        }

        // The eyes, or else a point above the hips.
        private static Vector3 HeadPosition(Avatar a)
        {
            if (a.Eyes != null) return a.Eyes.transform.position;
            // Without eyes, the head is taken as 0.75 m above the hip bone, or above the avatar
            // root when there is no hip bone.
            return (a.HipBone != null ? a.HipBone.position : a.transform.position) + Vector3.up * 0.75f;
        }

        /// <summary>
        /// Runs every frame because the game can switch these back on. The original values were
        /// saved in Admit and are put back in Release.
        /// </summary>
        private void EnforceSettings(Visitor w)
        {
            NPC npc = w.npc;
            AvatarLookController look = w.lookController;
            if (look != null && look.enabled)
            {
                look.enabled = false;
            }

            if (w.aim != null && w.aim.enabled)
            {
                w.aim.enabled = false;
            }

            // The private _canUseUmbrella field is read first, so SetCanUseUmbrella(false) is only
            // called when umbrellas are currently allowed.
            if (npc.Actions != null &&
                Compat.TryGet<bool>(npc.Actions, "_canUseUmbrella", out bool wasAllowed) &&
                wasAllowed)
            {
                npc.Actions.SetCanUseUmbrella(false);
            }

            // Keep talking points synced to where they are now.
            if (w.talkPoint != null)
            {
                w.talkPoint.position = HeadPosition(npc.Avatar);
            }
        }

        // ===== Walking =====

        // Speed, acceleration and slow facing turns.
        private void UpdateVisitorMovement()
        {
            // Moves walkers toward their next waypoint, pins sitters and kneelers in place, and
            // opens the doors while anyone is near them. State changes for visitors who have
            // finished their routes are applied after the loop.
            Measure("Late-before");
            bool near = false;
            var arrived = new List<Visitor>();
            foreach (Visitor w in visitors.Values)
            {
                if (w.npc == null || w.npc.Avatar == null) continue;
                Transform t = w.npc.Avatar.transform;
                if (w.state == VisitorState.Sitting)
                {
                    // Sitters are pinned with the hips 2 cm below the seat transform.
                    PinSitter(w.npc.Avatar, w.seat.transform.position, w.seat.transform.rotation, w.seat.transform.position.y - 0.02f);
                    continue;
                }
                if (w.state == VisitorState.Kneeling)
                {
                    t.position = w.point;
                    t.rotation = w.facing;
                    continue;
                }
                // A visitor past the last waypoint is queued in arrived, because SitDown and
                // Release change state or the dictionary.
                if (w.step >= w.route.Count) { arrived.Add(w); continue; }
                Vector3 target = w.route[w.step];
                bool last = w.step == w.route.Count - 1;
                Vector3 toTarget = target - w.point;
                toTarget.y = 0f;
                // The turn is measured only when the target is more than 2 cm away horizontally
                // (0.0004 = 0.02 squared); otherwise no slowdown is applied.
                float need = toTarget.sqrMagnitude > 0.0004f ? Quaternion.Angle(w.facing, Quaternion.LookRotation(toTarget)) : 0f;
                // Turns of up to 25 degrees keep full pace, and every further 80 degrees takes the
                // whole pace away, floored at 0.2. For example, a 65 degree turn gives
                // 1 - 40/80 = 0.5, so 0.65 m/s.
                float factor = Mathf.Clamp(1f - (need - 25f) / 80f, 0.2f, 1f);
                float want = WalkSpeed * factor;
                // Near the final waypoint, the speed is capped at 2.2 times the remaining distance
                // but never below 0.45. For example, 0.1 m out gives 0.22, so 0.45 applies.
                if (last) want = Mathf.Min(want, Mathf.Max(0.45f, toTarget.magnitude * 2.2f));
                if (Time.time < w.holdUntil) want = 0f;
                // Speed rises by 2.2 per second and falls by 4 per second, so stopping is quicker
                // than starting.
                float rate = (want > w.speed ? 2.2f : 4f) * Time.deltaTime;
                w.speed = Mathf.MoveTowards(w.speed, want, rate);
                w.point = Vector3.MoveTowards(w.point, target, w.speed * Time.deltaTime);
                if (toTarget.sqrMagnitude > 0.0004f)
                    w.facing = Quaternion.RotateTowards(w.facing, Quaternion.LookRotation(toTarget), 240f * Time.deltaTime);
                t.position = w.point;
                t.rotation = w.facing;
                // Intermediate waypoints count as reached within 0.25 m so corners are cut
                // smoothly; the last one needs 0.02 m so the final position is exact.
                if (Vector3.Distance(w.point, target) < (last ? 0.02f : 0.25f)) w.step++;
                // Any walker within 2.3 m of the inside door keeps the doors animating open.
                if (Vector3.Distance(w.point, w.b.L(w.b.InsideDoor)) < 2.3f) near = true;
            }
            if (current != null) current.AnimateDoors(near);
            Measure("Late-after");
            foreach (Visitor w in arrived)
            {
                switch (w.state)
                {
                    case VisitorState.Entering:
                    case VisitorState.Returning:
                        SitDown(w);
                        break;
                    case VisitorState.GoingToKneel:
                        if (w.kneelSpot == "toilet") KneelAtToilet(w); else Kneel(w);
                        break;
                    case VisitorState.Leaving:
                        // A leaver that reaches the kerb point is released, which hands the NPC
                        // back to the game.
                        if (w.npc != null && w.npc.Avatar != null) Release(w.npc.Avatar.GetInstanceID());
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the seat's rotation and horizontal position, then shifts the avatar vertically so
        /// the hip bone lands at hipY. For example, hips at 0.90 with hipY 0.48 move the avatar
        /// down 0.42.
        /// </summary>
        private void PinSitter(Avatar a, Vector3 seatPoint, Quaternion rotation, float hipY)
        {
            Transform t = a.transform;
            t.rotation = rotation;
            t.position = new Vector3(seatPoint.x, t.position.y, seatPoint.z);
            if (a.HipBone != null)
                t.position += Vector3.up * (hipY - a.HipBone.position.y);
        }

        // A point 0.45 m in front of the chair, on the floor.
        private Vector3 InFrontOfSeat(Building b, AvatarSeat m)
        {
            Vector3 p = m.transform.position + m.transform.forward * 0.45f;
            // The height is replaced with the building's Origin.y so walkers stay on the floor.
            return new Vector3(p.x, b.Origin.y, p.z);
        }

        // From the chair out past the door, on the kerb.
        private List<Vector3> RouteToDoor(Building b, AvatarSeat m)
        {
            Vector3 door = b.L(b.InsideDoor);
            // A building's own Route delegate, if set, replaces the default of seat front, 0.6 m
            // from the door along world +Z, and then the door.
            List<Vector3> route = b.Route != null ? b.Route(b, m) : new List<Vector3>
            {
                InFrontOfSeat(b, m),
                door + Vector3.forward * 0.6f,
                door
            };
            // The two outside points use world axes, not the door's facing: 1.1 m along -Z, then
            // another 0.3 m back and 1.4 m along +X.
            route.Add(door + new Vector3(0f, 0f, -1.1f));
            route.Add(door + new Vector3(1.4f, 0f, -1.4f));
            return route;
        }

        /// <summary>
        /// Takes over npc and records every setting it changes in a new Visitor, so Release can
        /// undo them. It then either seats the NPC at once or starts its walk in from outside.
        /// </summary>
        private void Admit(NPC npc, Building b, AvatarSeat seat, bool seatImmediately)
        {
            if (npc.Avatar == null) return;
            var w = new Visitor { npc = npc, b = b, seat = seat, localPos = npc.Avatar.transform.localPosition, rotation = npc.Avatar.transform.localRotation, npcAnimation = npc.GetComponentInChildren<NPCAnimation>(true) };
            npc.Avatar.gameObject.SetActive(true);
            // Shown until back in the real world.
            w.savedVisibility = Visibility.Show(npc.Avatar);
            if (w.npcAnimation != null) w.npcAnimation.enabled = false;
            npc.Avatar.SetEquippable(string.Empty);
            AvatarLookController look = npc.Avatar.LookController;
            if (look != null)
            {
                w.lookController = look;
                w.lookWasOn = look.enabled;
                if (look.Aim != null)
                {
                    w.aim = look.Aim;
                    w.aimWasOn = look.Aim.enabled;
                }
            }
            // Umbrella use is saved and turned off only when the private field can be read.
            if (npc.Actions != null && Compat.TryGet<bool>(npc.Actions, "_canUseUmbrella", out bool allowed))
            {
                w.umbrellaWasAllowed = allowed;
                npc.Actions.SetCanUseUmbrella(false);
            }
            if (npc.DialogueHandler != null)
            {
                w.savedTalkPoint = npc.DialogueHandler.LookPosition;
                // A new transform replaces the dialogue look target, so conversations aim at the
                // head wherever the visitor moves. EnforceSettings keeps it in place.
                w.talkPoint = new GameObject("SyroNor_TalkPoint_" + npc.FirstName).transform;
                w.talkPoint.position = HeadPosition(npc.Avatar);
                npc.DialogueHandler.LookPosition = w.talkPoint;
            }
            visitors[npc.Avatar.GetInstanceID()] = w;
            // Called after all the original values are recorded, so the saved values are the
            // game's own and not the overridden ones.
            EnforceSettings(w);
            if (seatImmediately)
            {
                SitDown(w);
                // Overwrites the 20 to 45 s prayer delay that SitDown sets, so people seated at
                // once may pray sooner.
                w.nextPrayer = Time.time + UnityEngine.Random.Range(5f, 30f);
            }
            else
            {
                w.state = VisitorState.Entering;
                // The leaving route is reversed to enter. With the default route, the walk starts
                // at the outer kerb point and ends in front of the seat.
                w.route = RouteToDoor(b, seat);
                w.route.Reverse();
                w.point = w.route[0];
                Vector3 dir = w.route[1] - w.route[0];
                dir.y = 0f;
                w.facing = Quaternion.LookRotation(dir.sqrMagnitude > 0.001f ? dir : Vector3.forward);
                w.speed = 0f;
                w.holdUntil = Time.time + 0.7f;
                // Starts at the first waypoint, so the target is index 1. The 0.7 s hold keeps the
                // walker standing before it sets off.
                w.step = 1;
                LoggerInstance.Msg(npc.FullName + " is coming into " + b.GameName + ".");
            }
        }

        private void SitDown(Visitor w)
        {
            w.state = VisitorState.Sitting;
            w.npc.Avatar.Animation.SetMotion(UnityEngine.Vector3.zero, false);
            w.npc.Avatar.Animation.SetSeat(w.seat, null, 0.5f);
            // Only buildings that serve drinks give sitters the beer; StartLeaving and Release
            // clear it again.
            if (w.b.ServesDrinks) w.npc.Avatar.SetEquippable(BeerEquippable);
            w.nextPrayer = Time.time + UnityEngine.Random.Range(20f, 45f);
        }

        private void LeaveSeat(Visitor w)
        {
            w.npc.Avatar.Animation.SetSeat(null, null, 0.3f);
            Vector3 at = w.seat.transform.position;
            // Walking resumes from the seat's position at floor height, facing the way the seat
            // faces.
            w.point = new Vector3(at.x, w.b.Origin.y, at.z);
            w.facing = w.seat.transform.rotation;
        }

        /// <summary>
        /// Switches any visitor to walking out. Kneelers have their pose ended and spot freed
        /// first. The new route starts in front of the assigned seat, so a kneeler first walks back
        /// toward it from the kneeling point.
        /// </summary>
        private void StartLeaving(Visitor w)
        {
            if (w.b.ServesDrinks && w.npc != null && w.npc.Avatar != null) w.npc.Avatar.SetEquippable(string.Empty);
            // A kneeler's pose is ended first.
            if (w.pose != null) { w.pose.End(); w.pose = null; }
            // Free the kneeling spot for the next one.
            if (w.kneelSpot != null) takenKneelSpots.Remove(w.kneelSpot);
            w.kneelSpot = null;
            w.words = null;
            if (w.state == VisitorState.Sitting) LeaveSeat(w);
            w.route = RouteToDoor(w.b, w.seat);
            w.step = 0;
            w.speed = 0f;
            w.state = VisitorState.Leaving;
            LoggerInstance.Msg(w.npc.FullName + " is leaving " + w.b.GameName + ".");
        }

        /// <summary>
        /// Removes the visitor first, then undoes each override from Admit. Components held
        /// directly by the Visitor are restored and the talk point destroyed even if the NPC or
        /// avatar is gone; the rest needs the avatar.
        /// </summary>
        private void Release(int id)
        {
            Visitor w;
            if (!visitors.TryGetValue(id, out w)) return;
            visitors.Remove(id);
            if (w.pose != null) w.pose.End();
            if (w.kneelSpot != null) takenKneelSpots.Remove(w.kneelSpot);
            if (w.npcAnimation != null) w.npcAnimation.enabled = true;
            if (w.lookController != null) w.lookController.enabled = w.lookWasOn;
            if (w.aim != null) w.aim.enabled = w.aimWasOn;
            if (w.talkPoint != null) UnityEngine.Object.Destroy(w.talkPoint.gameObject);
            NPC npc = w.npc;
            if (npc == null || npc.Avatar == null) return;
            if (npc.DialogueHandler != null && w.savedTalkPoint != null)
            {
                npc.DialogueHandler.LookPosition = w.savedTalkPoint;
            }
            if (npc.Actions != null)
            {
                npc.Actions.SetCanUseUmbrella(w.umbrellaWasAllowed);
            }
            if (w.b.ServesDrinks) npc.Avatar.SetEquippable(string.Empty);
            // A short 0.05 s blend frees the seat almost at once, before the saved local position
            // and rotation are put back.
            if (npc.Avatar.Animation.CurrentSeat != null) npc.Avatar.Animation.SetSeat(null, null, 0.05f);
            npc.Avatar.transform.localPosition = w.localPos;
            npc.Avatar.transform.localRotation = w.rotation;
            Visibility.Restore(npc.Avatar, w.savedVisibility);
            // Re-hides the avatar when the NPC is inside a building, reversing the SetActive(true)
            // calls from Admit and UpdateVisitors.
            if (npc.isInBuilding) npc.Avatar.gameObject.SetActive(false);
        }

        /// <summary>
        /// Arms a 40-frame measurement: clears the log and starts a coroutine that adds one
        /// end-of-frame sample per frame.
        /// </summary>
        private void StartMotionMeasurement()
        {
            motionFramesLeft = 40;
            motionLog.Length = 0;
            motionLog.AppendLine("===== MOTION MEASUREMENT (F7) =====");
            MelonCoroutines.Start(MeasureEndOfFrame());
        }

        /// <summary>
        /// Adds an EndOfFrame sample after each of the remaining frames, alongside the samples from
        /// the update methods. The log is printed once, when the counter reaches zero.
        /// </summary>
        private IEnumerator<WaitForEndOfFrame> MeasureEndOfFrame()
        {
            while (motionFramesLeft > 0)
            {
                yield return new WaitForEndOfFrame();
                Measure("EndOfFrame");
                motionFramesLeft--;
                if (motionFramesLeft == 0) LoggerInstance.Msg(motionLog.ToString());
            }
        }
    }
}
