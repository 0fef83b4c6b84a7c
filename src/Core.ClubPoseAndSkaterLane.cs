/*
 * Poses the club's people each frame and plans the skater's path on the ramp. PoseClubPerson picks
 * a pose from each person's role, driven by a beat phase and by time. SkaterBody fits the skater's
 * legs, arms, spine and head to the board's transform. The lane state (skZc, skD, skDA, skYaw) is
 * shared: SkPickSlope sets the curve that SkZ and SkYawAt read, SkLaneUpdate moves its centre, and
 * SkBlockers supplies the people that SkLaneTarget and SkEndClear keep clear of. RampGap and
 * RampSlope measure against the ramp profile that RampHeight gives.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        private void PoseClubPerson(ClubPerson p, float beat, float t, Vector3 cam)
        {
            Transform hh = p.holder;
            Vector3 up = hh.up, fwd = hh.forward, right = hh.right;
            // ph is the beat plus a per-person offset, so people in the crowd are out of step; pu
            // is its fraction within the beat, in [0,1).
            float ph = beat + p.phase, pu = ph - Mathf.Floor(ph);
            // A cubic decay that is 1 on the beat and falls fast, e.g. pu=0.5 gives 0.125.
            float bob = Mathf.Pow(1f - pu, 3f);
            // Has a period of two beats, so the sign flips each beat: ph=0.5 gives +1 and ph=1.5
            // gives -1, which makes left/right moves alternate.
            float side = Mathf.Sin(ph * Mathf.PI);
            // Rises from 0 to 1 at mid-beat and back to 0 (pu=0.5 gives 1), so knee dips peak
            // between beats.
            float step = 0.5f - 0.5f * Mathf.Cos(pu * Mathf.PI * 2f);
            Vector3 r; // looping temps (assigned in whichever switch branch needs them)
            switch (p.role)
            {
                case "dancer":
                    switch (p.move)
                    {
                        case 9: // techno hands-up: both arms up and waving
                            Knees(p, 0.7f * step, 0.7f * step);
                            Turn(p.spine, right, 10f + 14f * bob);
                            Turn(p.chest, right, 6f + 12f * bob);
                            Turn(p.chest, up, 12f * side); // weight across the body in time
                            Turn(p.head, right, 28f * bob - 6f);
                            r = p.chest.position;
                            LimbIK(p.rUp, p.rLow, p.rHand, r + right * (0.25f + 0.15f * side) + up * (0.45f + 0.1f * bob) + fwd * 0.2f, right * 0.5f + fwd * 0.1f);
                            LimbIK(p.lUp, p.lLow, p.lHand, r - right * (0.25f - 0.15f * side) + up * (0.45f + 0.1f * bob) + fwd * 0.2f, -right * 0.5f + fwd * 0.1f);
                            break;
                        case 0: // hands up + sway
                            Knees(p, step, step);
                            Turn(p.hips, up, 8f * side);
                            Turn(p.chest, up, -10f * side);
                            Turn(p.head, right, 10f * bob);
                            r = p.chest.position;
                            // Max(0, side) raises only the right hand on beats where side is
                            // positive, and the left line below mirrors it, so the hands go up in
                            // turn.
                            LimbIK(p.rUp, p.rLow, p.rHand, r + right * 0.22f + fwd * 0.26f + up * (0f + 0.3f * Mathf.Max(0f, side)), right * 0.45f - up * 0.35f);
                            LimbIK(p.lUp, p.lLow, p.lHand, r - right * 0.22f + fwd * 0.26f + up * (0f + 0.3f * Mathf.Max(0f, -side)), -right * 0.45f - up * 0.35f);
                            break;
                        case 1: // chest roll to the beat
                            // A quarter of the beat's speed, so one full roll takes four beats.
                            float roll = Mathf.Sin(ph * Mathf.PI * 0.5f);
                            Knees(p, 0.35f * step, 0.35f * step);
                            Turn(p.hips, fwd, 5f * roll);
                            Turn(p.spine, fwd, -4f * roll);
                            Turn(p.head, fwd, 5f * roll);
                            Turn(p.head, right, 4f * bob);
                            Turn(p.rUp, right, -7f * roll);
                            Turn(p.lUp, right, 7f * roll);
                            break;
                        case 2: // dance spin while grooving
                            // The foot twist grows as bob decays within each beat and snaps back
                            // on the next beat.
                            Turn(p.rFoot, right, -16f * (1f - bob));
                            Knees(p, 0.15f * step, 0f);
                            Turn(p.head, right, 8f * bob);
                            Turn(p.chest, right, 3f * bob);
                            break;
                        default: // bob and throw the hands up
                            Knees(p, Mathf.Max(0f, side), Mathf.Max(0f, -side));
                            Turn(p.hips, fwd, 4f * side);
                            Turn(p.head, right, 6f * bob);
                            r = p.chest.position;
                            LimbIK(p.rUp, p.rLow, p.rHand, r + right * 0.2f - up * 0.15f + fwd * 0.3f + up * 0.05f * bob, right * 0.45f - up * 0.4f);
                            LimbIK(p.lUp, p.lLow, p.lHand, r - right * 0.2f - up * 0.15f + fwd * 0.3f + up * 0.05f * bob, -right * 0.45f - up * 0.4f);
                            break;
                    }
                    break;
                case "bouncer":
                    LookToward(p, cam, 6f, 70f);
                    break;
                case "dj":
                    Turn(p.head, right, 9f * bob);
                    Vector3 xpos = p.head.position;
                    LimbIK(p.lUp, p.lLow, p.lHand, xpos - right * 0.12f, -right * 0.5f - up * 0.3f);
                    float me = Mathf.Sin(t * 0.8f) * 0.12f;
                    LimbIK(p.rUp, p.rLow, p.rHand, hh.position + up * 1.12f + fwd * 0.45f + right * (0.05f + me), right * 0.4f - up * 0.4f);
                    break;
                case "bar":
                    // A 12-second cycle offset per person; the hand wipes in small circles only
                    // for the first 4 seconds of each cycle.
                    float bt = Mathf.Repeat(t + p.phase * 10f, 12f);
                    if (bt < 4f) LimbIK(p.rUp, p.rLow, p.rHand, hh.position + up * 1.15f + fwd * 0.5f + right * (0.15f * Mathf.Sin(t * 4f)) + fwd * (0.05f * Mathf.Cos(t * 4f)), right * 0.4f - up * 0.4f);
                    LookToward(p, cam, 4f, 60f);
                    break;
                case "cloak":
                    LookToward(p, cam, 4f, 70f);
                    break;
                case "smoker":
                    float st = Mathf.Repeat(t + p.phase, 7f);
                    // Over a 7-second cycle: the hand rises during 0–1 s, holds at the mouth until
                    // 2.6 s, lowers by 3.4 s and then rests; e.g. st=3.0 gives 1 - 0.4/0.8 = 0.5.
                    float lift = (st < 1f) ? st : (st < 2.6f) ? 1f : ((st < 3.4f) ? 1f - (st - 2.6f) / 0.8f : 0f);
                    lift = Mathf.SmoothStep(0f, 1f, lift);
                    r = p.chest.position;
                    Vector3 mouth = p.head.position + fwd * 0.12f - up * 0.06f; // up by the mouth
                    Vector3 waist = r + right * 0.2f - up * 0.25f + fwd * 0.22f; // hand down at the waist
                    LimbIK(p.rUp, p.rLow, p.rHand, Vector3.Lerp(waist, mouth, lift), right * 0.5f - up * 0.4f);
                    LookAtGroup(p);
                    break;
                case "talker":
                    r = p.chest.position;
                    // Uses Time.time, not t, because talkUntil is set from Time.time (as
                    // CheerSkater does); the gesture runs only while a line is being spoken.
                    if (Time.time < p.talkUntil)
                    {
                        LimbIK(p.rUp, p.rLow, p.rHand, r + right * 0.22f + fwd * 0.3f + up * (0.02f + 0.06f * Mathf.Sin(t * 5f + p.phase)), right * 0.5f - up * 0.4f);
                        // gesture when talking
                    }
                    LookAtGroup(p);
                    break;
                case "drinker": // drink with the right hand
                    float dt = Mathf.Repeat(t + p.phase * 7f, 9f);
                    // The same ramp, hold and lower shape as the smoker, on a 9-second cycle: up
                    // by 0.8 s, held until 2.2 s, down by 3.0 s.
                    float drink = dt < 0.8f ? dt / 0.8f : (dt < 2.2f ? 1f : (dt < 3f ? 1f - (dt - 2.2f) / 0.8f : 0f));
                    r = p.chest.position;
                    Vector3 wmouth = p.head.position + fwd * 0.12f - up * 0.04f;
                    Vector3 rest = r + right * 0.2f - up * 0.15f + fwd * 0.25f;
                    LimbIK(p.rUp, p.rLow, p.rHand, Vector3.Lerp(rest, wmouth, Mathf.SmoothStep(0f, 1f, drink)), right * 0.5f - up * 0.4f);
                    Turn(p.head, right, 5f * bob);
                    break;
                case "waiter":
                    Turn(p.hips, fwd, 3f * Mathf.Sin(t * 0.9f + p.phase * 5f));
                    Turn(p.head, up, 30f * Mathf.Sin(t * 0.4f + p.phase * 3f));
                    r = p.chest.position;
                    LimbIK(p.lUp, p.lLow, p.lHand, r - right * 0.05f + fwd * 0.25f - up * 0.3f, -right * 0.5f - up * 0.4f);
                    LimbIK(p.rUp, p.rLow, p.rHand, r + right * 0.05f + fwd * 0.25f - up * 0.3f, right * 0.5f - up * 0.4f);
                    break;
                case "watcher":
                    if (skaterBoard != null) LookToward(p, skaterBoard.position + Vector3.up * 1.2f, 15f, 80f);
                    Turn(p.head, right, 5f * bob);
                    break;
                case "skater":
                    Knees(p, 0.6f, 0.6f);
                    r = p.chest.position;
                    LimbIK(p.rUp, p.rLow, p.rHand, r + right * 0.5f - up * 0.2f + fwd * 0.05f, right * 0.3f + up * 0.2f);
                    LimbIK(p.lUp, p.lLow, p.lHand, r - right * 0.5f - up * 0.25f - fwd * 0.05f, -right * 0.3f + up * 0.2f);
                    break;
            }
        }
        private void SkaterBody(ClubPerson p, float t)
        {
            // Every leg bone and the board are needed for the IK below. Arm bones are checked one
            // by one later, and chest, spine and head are null-checked where they are used.
            if (skaterBoard == null || p.lThigh == null || p.rThigh == null || p.lFoot == null || p.rFoot == null) return;
            // the body follows the board: feet on the trucks while riding, flat on the deck in the air
            Transform deck = skaterBoard.parent; // the ramp's space
            Vector3 dup = skaterBoard.up, drt = skaterBoard.right;
            // Counts as airborne only in state 1 and inside the middle of skT (0.08–0.88), so the
            // feet stay on the trucks for take-off and landing.
            bool air = skState == 1 && skT > 0.08f && skT < 0.88f;
            float crouch = Tune("skater.crouch", 0.17f) + skCrouch * Tune("skater.pump", 1f);
            // The shift is taken from look's current position, so it depends on something
            // resetting look each frame (as Knees does from lookRest); without that reset it would
            // build up.
            p.look.position -= dup * crouch;
            Vector3 deckOrigin = skaterBoard.position + dup * Tune("skater.deck_top", 0.10f); // board center + deck-top offset
            Vector3 fwdInDeck = Vector3.ProjectOnPlane(p.holder.forward, drt).normalized;  // heading
            // If the holder faces along the board's right axis, the projection is near zero, so
            // the heading falls back to the direction across dup and drt.
            if (fwdInDeck.sqrMagnitude < 0.01f) fwdInDeck = Vector3.ProjectOnPlane(Vector3.Cross(drt, dup), drt).normalized;
            if (!air || skTrick == 1) // on the ground: each foot over the truck on its own side
                foreach (Transform[] leg in new[] { new[] { p.lThigh, p.lCalf, p.lFoot }, new[] { p.rThigh, p.rCalf, p.rFoot } })
                {
                    // The sign of the thigh's offset along the board's right axis decides which
                    // end this foot goes to; the 0.22 stance then fixes the distance.
                    float side = Vector3.Dot(leg[0].position - deckOrigin, drt);
                    side = (side >= 0f ? 1f : -1f) * Tune("skater.stance", 0.22f);
                    Vector3 truck = deckOrigin + drt * side + dup * Tune("skater.foot_up", 0.07f);
                    LimbIK(leg[0], leg[1], leg[2], truck, (fwdInDeck + dup * 0.2f).normalized);
                }
            else // air (tricks): feet on the deck
                foreach (Transform[] leg in new[] { new[] { p.lThigh, p.lCalf, p.lFoot }, new[] { p.rThigh, p.rCalf, p.rFoot } })
                {
                    float side = Vector3.Dot(leg[0].position - deckOrigin, drt);
                    side = (side >= 0f ? 1f : -1f) * 0.18f;
                    LimbIK(leg[0], leg[1], leg[2], deckOrigin + drt * side + dup * 0.18f, fwdInDeck);
                }
            // lean forward, deeper the more he crouches
            if (p.spine != null)
                Turn(p.spine, Vector3.Cross(dup, fwdInDeck), Tune("skater.lean", 10f) + Tune("skater.lean_crouch", 30f) * crouch);
            if (p.chest != null)
            {
                // On the ground this swings between 0.1 and 0.3; in the air it is 1, which spreads
                // the arms wider and lifts them.
                float arms = air ? 1f : Tune("skater.arms_ground", 0.2f) + 0.1f * Mathf.Sin(t * 2.1f); // low on the ground, up in the air
                foreach (Transform[] arm in new[] { new[] { p.lUp, p.lLow, p.lHand }, new[] { p.rUp, p.rLow, p.rHand } })
                {
                    if (arm[0] == null || arm[1] == null || arm[2] == null) continue;
                    float side = Vector3.Dot(arm[0].position - p.chest.position, drt) >= 0f ? 1f : -1f;
                    // The target is placed from the shoulder. In the air (arms=1) with the
                    // defaults it sits 0.38 out, 0.22 down and 0.12 forward; on the ground at
                    // arms=0.2 it sits 0.268 out and 0.396 down.
                    Vector3 target = arm[0].position + drt * side * (Tune("skater.arm_out", 0.24f) + Tune("skater.arm_out_air", 0.14f) * arms)
                                                     - dup * (Tune("skater.arm_down", 0.44f) - Tune("skater.arm_down_air", 0.22f) * arms) + fwdInDeck * Tune("skater.arm_fwd", 0.12f);
                    // keep the hands clear of the ramp surface
                    float clear = Tune("skater.hand_clear", 0.2f), gap = RampGap(deck.InverseTransformPoint(target));
                    // Lifts the target along the board's up axis by the shortfall, e.g. a gap of
                    // 0.05 raises it by 0.15; a negative gap (under the surface) raises it
                    // further.
                    if (gap < clear) target += dup * (clear - gap);
                    LimbIK(arm[0], arm[1], arm[2], target, (-dup + fwdInDeck * 0.3f).normalized);
                }
            }
            // Twists the chest toward the ride's current direction, with the same cos(skTheta)
            // sign that the head uses.
            if (p.chest != null) Turn(p.chest, dup, 6f * Mathf.Cos(skTheta));
            // the head turns to look down the ride, easing across when the direction flips
            if (p.head != null)
            {
                // Only in states 0 and 1 does the head pick a side from the direction of travel;
                // in any other state it settles to 0, looking ahead.
                float lookTarget = skState == 0 || skState == 1 ? (Mathf.Cos(skTheta) >= 0f ? 1f : -1f) : 0f;
                // At the default 4.5 per second, a full swing from -1 to 1 takes about 0.44 s, so
                // the head eases across instead of snapping.
                skLookSide = Mathf.MoveTowards(skLookSide, lookTarget, Time.deltaTime * Tune("skater.head_speed", 4.5f));
                float mix = Mathf.SmoothStep(-1f, 1f, (skLookSide + 1f) * 0.5f);
                // At mix ±1 the gaze points fully sideways along the board; at 0 it points along
                // the heading, scaled by 0.8.
                Vector3 lineOfSight = drt * mix + fwdInDeck * (1f - Mathf.Abs(mix)) * 0.8f;
                LookToward(p, p.head.position + lineOfSight * 2f - dup * 0.4f, 10f, 70f);
            }
        }
        // knees/ankles turn about the holder's right axis - at 0 the legs are straight
        private void Knees(ClubPerson p, float left, float right)
        {
            Vector3 ax = p.holder.right;
            // The three angles per leg sum to zero (-14 + 28 - 14), so at full bend (1) the calf
            // folds 28 degrees while the thigh and foot take it back.
            Turn(p.lThigh, ax, -14f * left); Turn(p.lCalf, ax, 28f * left); Turn(p.lFoot, ax, -14f * left);
            Turn(p.rThigh, ax, -14f * right); Turn(p.rCalf, ax, 28f * right); Turn(p.rFoot, ax, -14f * right);
            // lower the eye point as the knees bend
            if (p.look != null) p.look.localPosition = p.lookRest - new Vector3(0f, 0.035f * Mathf.Max(left, right), 0f);
        }
        // the lane along the ride: a parabola around the lane centre, and its heading
        private float SkZ(float u) { float t = u / skDA; return skZc + skD * t * t; }
        /// <summary>
        /// The heading is the parabola's slope, 2*skD*u/skDA². E.g. skD=0.3, skDA=1, u=1 gives a
        /// slope of 0.6, about -31 degrees.
        /// </summary>
        private float SkYawAt(float u) { return -Mathf.Atan(2f * skD * u / (skDA * skDA)) * Mathf.Rad2Deg; }
        // people sitting on the ramp's edges (and, with deckToo, watchers) as (side, z) - the lane keeps clear of them
        private List<Vector2> SkBlockers(bool deckToo)
        {
            var list = new List<Vector2>();
            foreach (ClubPerson p in clubPeople)
            {
                if (p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
                if (p.role != "rampsitter" && !(deckToo && p.role == "watcher")) continue;
                // Measured in the holder's parent space, so it can be compared with RampX and
                // RampZ.
                Vector3 local = p.holder.parent != null ? p.holder.parent.InverseTransformPoint(p.holder.position) : p.holder.localPosition;
                // Skips anyone within 2.2 of RampX (on the ramp itself) and anyone more than 2
                // from RampZ along z; only people at the edges beside the ramp block the lane.
                if (Mathf.Abs(local.x - RampX) < 2.1999998f || Mathf.Abs(local.z - RampZ) > 2f) continue;
                list.Add(new Vector2(Mathf.Sign(local.x - RampX), local.z));
            }
            // The seated player also counts as a blocker, but only when the seat has a valid
            // edgeUp, i.e. it is not NaN.
            if (sitting && currentSeat != null && !float.IsNaN(currentSeat.edgeUp) && skaterBoard != null)
            {
                Vector3 sl = skaterBoard.parent.InverseTransformPoint(seatPoint);
                if (Mathf.Abs(sl.x - RampX) > 2.1999998f && Mathf.Abs(sl.z - RampZ) < 2f) list.Add(new Vector2(Mathf.Sign(sl.x - RampX), sl.z));
            }
            return list;
        }
        // the lane: the z with the most room from the blockers, nearest the ramp's middle
        private float SkLaneTarget(List<Vector2> blockers)
        {
            float best = RampZ; float bestScore = float.MinValue;
            // Scans the lane's range in 0.05 steps, from SkLaneLo to 0.5 past RampZ.
            for (float z = SkLaneLo; z <= RampZ + 0.5f + 0.001f; z += 0.05f)
            {
                // The cap of 10 is what every z gets when there are no blockers, so the ramp's
                // middle then wins.
                float clear = 10f;
                foreach (Vector2 b in blockers) clear = Mathf.Min(clear, Mathf.Abs(z - b.y));
                // A fully clear z scores 100 minus its distance from RampZ, so any clear z beats
                // any partly clear one. Among partly clear ones, each 0.1 of room is worth 1. Ties
                // keep the first z in the scan, which is the lower one.
                float s = (clear >= SkClear ? 100f : clear * 10f) - Mathf.Abs(z - RampZ); // keep-clear bubble
                if (s > bestScore) { bestScore = s; best = z; }
            }
            return best;
        }
        private bool SkEndClear(float side, float z, List<Vector2> blockers)
        {
            if (z < SkLaneLo - 0.001f || z > RampZ + 0.5f + 0.001f) return false;
            // Unlike SkLaneTarget, this counts only blockers on the given side.
            foreach (Vector2 b in blockers) if (b.x == side && Mathf.Abs(z - b.y) < SkClear) return false;
            return true;
        }
        private void SkPickSlope(float amp)
        {
            List<Vector2> blockers = SkBlockers(false);
            // A floor of 0.3 on skDA keeps SkYawAt's divisor away from zero for small amplitudes.
            skD = 0f; skDA = Mathf.Max(0.3f, amp);
            // With the default 0.4, about 60% of rides return here with skD = 0 (a straight lane).
            if (Random.value > Tune("skater.diag_chance", 0.4f)) return; // most rides stay straight
            float side = Random.value < 0.5f ? -1f : 1f; // pick a side, try the other if it's blocked
            for (int tried = 0; tried < 2; tried++, side = -side)
            {
                // the deepest lean, up to 0.45m, that keeps both ends of the ramp clear
                float maxLean = 0f;
                for (float u = 0.15f; u <= 0.45f + 0.001f; u += 0.05f)
                {
                    // Stops at the first lean where either side's end would come within SkClear of
                    // a blocker, so maxLean is the largest lean with every smaller step also
                    // clear.
                    if (!SkEndClear(1f, skZc + side * u, blockers) || !SkEndClear(-1f, skZc + side * u, blockers)) break;
                    maxLean = u;
                }
                // If even 0.15 is blocked on both sides, the loop ends and skD stays 0.
                if (maxLean >= 0.15f) { skD = side * Random.Range(0.15f, maxLean); return; }
            }
        }
        // the lane drifts only while riding; otherwise the yaw settles back
        private void SkLaneUpdate(float dt, bool riding)
        {
            if (riding)
            {
                float target = SkLaneTarget(SkBlockers(false));
                // The lane centre moves at most 0.3 per second toward the best z, so blockers that
                // come or go don't make it jump.
                skZc = Mathf.MoveTowards(skZc, target, Tune("skater.lane_speed", 0.3f) * dt);
            }
            // E.g. a 50-degree yaw takes 2 s to return to 0 at 25 degrees per second.
            if (!riding) skYaw = Mathf.MoveTowardsAngle(skYaw, 0f, 25f * dt);
        }
        /// <summary>
        /// Puts the lane back at its top position with no curve or yaw.
        /// </summary>
        private void SkFromTop() { skZc = skZTop; skD = 0f; skYaw = 0f; }
        // a watcher or ramp sitter who can speak and isn't talking already cheers the skater on
        private void CheerSkater(ClubPerson asker)
        {
            var pool = new List<ClubPerson>();
            foreach (ClubPerson p in clubPeople)
                if ((p.role == "watcher" || p.role == "rampsitter") && p != asker && p.speech != null && p.holder != null && p.holder.gameObject.activeInHierarchy && Time.time > p.talkUntil)
                    pool.Add(p);
            if (pool.Count == 0) return; // nobody's around
            ClubPerson owner = pool[Random.Range(0, pool.Count)];
            // a random cheer line, sometimes just his name
            string msg = CheerLines[Random.Range(0, CheerLines.Length)];
            // 30% of the time, if the skater has a name, a name cheer replaces the random line.
            if (skater != null && !string.IsNullOrEmpty(skater.sourceName) && Random.value < 0.3f) msg = "Go " + skater.sourceName + "!";
            MelonCoroutines.Start(SayLater(owner.speech, msg, 0.4f));
            LoggerInstance.Msg($"Nightclub: {owner.sourceName} ({owner.role}) cheers the skater: \"{msg}\" (attempt {skAttempts})");
            // Marking the owner as talking for 3 s keeps them out of the pool for that time.
            owner.talkUntil = Time.time + 3f;
            AnimationClip cheer = ClubClip("Thumbs Up"); // watchers also give a thumbs up
            if (cheer != null && owner.role == "watcher")
            {
                owner.overrideClip = cheer; owner.overrideStart = Time.time; owner.overrideUntil = Time.time + cheer.length;
            }
        }
        private static float SkateNormA => 2.466f;
        private static float SkateTopA => 2.6849997f;
        private static float SkateDeckA => 2.5180001f;
        // signed gap from a point (model local space) to the ramp surface: negative if under it
        private static float RampGap(Vector3 local)
        {
            // Searches 25 sample points of the profile, spaced 0.06 apart, within ±0.72 of the
            // point along x, and keeps the smallest squared distance; the result is an estimate of
            // the nearest-surface distance.
            float dx = local.x - RampX, best = float.MaxValue;
            for (int k = -12; k <= 12; k++)
            {
                // Samples are clamped to the ramp's half-width of about 2.7, so points past an
                // edge measure to the edge.
                float cx = Mathf.Clamp(dx + k * 0.06f, -2.6999998f, 2.6999998f);
                float ex = dx - cx, ey = local.y - (RampHeight(cx) + RampLift);
                best = Mathf.Min(best, ex * ex + ey * ey);
            }
            float g = Mathf.Sqrt(best);
            // The sign comes from whether the point is below the surface height directly beneath
            // it; e.g. a point 0.1 above a flat stretch returns about +0.1.
            return local.y < RampHeight(Mathf.Clamp(dx, -2.6999998f, 2.6999998f)) + RampLift ? -g : g;
        }
        /// <summary>
        /// The slope comes from a central difference over ±0.015; e.g. a height change of 0.03
        /// across that span gives atan(1) = 45 degrees.
        /// </summary>
        private static float RampSlope(float u) => Mathf.Atan((RampHeight(u + 0.015f) - RampHeight(u - 0.015f)) / 0.03f) * Mathf.Rad2Deg;
    }
}
