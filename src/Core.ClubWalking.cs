using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        // Next in line slips away to a stall, whoever gets there first.
        // Runs every Update, not every beat.
        void UpdateToiletLine()
        {
            float dt = Time.deltaTime;

            ClubPerson pick = null;
            foreach (var p in toiletLine)
                if (p.holder != null && p.holder.gameObject.activeSelf && p.ts == 0)
                { pick = p; break; }

            // Only the first waiting person is tried, and only once his path is empty; with no
            // stall free he is tried again next frame.
            if (pick != null && pick.path.Count == 0)              // standing in line, on to a free stall
                foreach (var s in clubStalls)
                    if (s.women && s.user == null && s.door != null && s.door.user == null)
                    {
                        // Claiming the stall in the same frame keeps the next pick from choosing
                        // it while this one is still walking there.
                        s.user = pick; pick.stall = s;             // log the claim before walking
                        pick.ts = 1;
                        s.door.target = s.door.open;
                        pick.path.Clear();
                        pick.path.Add(WomenDoorIn);                // round the wall, through the open entry
                        pick.path.Add(s.front);                    // the corridor, level with the stall
                        pick.path.Add(s.entry);                    // turn into the stall
                        pick.path.Add(s.inside);
                        toiletLine.Remove(pick);
                        if (pick.speech != null && UnityEngine.Random.value < 0.6f)
                            Say(pick.speech, ToiletInLines[UnityEngine.Random.Range(0, ToiletInLines.Length)], 3f);
                        break;
                    }

            // Close up the line: each one still waiting walks to his slot.
            int n = 0;
            foreach (var p in toiletLine)
            {
                if (p.holder == null || !p.holder.gameObject.activeSelf || p.ts != 0) continue;
                // n counts only active people who are waiting, so the slots close up over gaps
                // left by those gone or hidden.
                Vector3 slot = ToiletSlot(n++);
                // A squared distance of 0.01 means he walks back only when more than 0.1 m off his
                // slot.
                if (p.path.Count == 0 && (p.holder.localPosition - slot).sqrMagnitude > 0.01f)
                    p.path.Add(slot);
            }

            // Everyone in line, anyone holding a stall, and waiters from ts 3 on are driven here,
            // each once; from ts 3 a person keeps moving only if his role is "waiter".
            var movers = new List<ClubPerson>(toiletLine);
            foreach (var s in clubStalls)
                if (s.user is ClubPerson inStall && !movers.Contains(inStall))
                    movers.Add(inStall);
            foreach (var p in clubPeople)
                if (p.role == "waiter" && p.ts >= 3 && !movers.Contains(p))
                    movers.Add(p);
            foreach (var p in movers)
            {
                if (p.holder == null || !p.holder.gameObject.activeSelf) continue;
                // With no path left, ArrivedAtToilet runs every frame, so the timed states return
                // early until tsUntil and state 0 acts only while the walk clip is still set.
                if (p.path.Count > 0) WalkAlong(p, dt);
                else { TurnToFace(p, dt); ArrivedAtToilet(p); }
            }
        }

        // Step along the path towards its next point.
        void WalkAlong(ClubPerson p, float dt)
        {
            crumbPerson = p.sourceName + " (" + p.role + ", walking, ts " + p.ts + ")";
            Vector3 pos = p.holder.localPosition;
            Vector3 goal = p.path[0];
            Vector3 to = goal - pos; to.y = 0f;
            float left = to.magnitude;
            // A point within 0.04 m is dropped and, if more remain, he heads for the next in the
            // same frame; the recursion is never deeper than the path.
            if (left < 0.04f)
            {
                p.path.RemoveAt(0);
                if (p.path.Count == 0) { p.walkV = 0f; p.waitPlayer = false; }
                else WalkAlong(p, dt);
                return;
            }
            // Not while waiting for the player, or the idle clip set then would be overwritten.
            if (p.clip != WalkClip() && !p.waitPlayer) // any clip he'd set is stale now
            {
                p.clip = WalkClip(); p.alt = null; p.anchorHips = false; p.walkV = 0f;
            }
            if (p.useAnim && p.an != null && p.an.enabled &&
                !p.an.GetCurrentAnimatorStateInfo(0).IsName("Standing")) return;
              // Still rising from his last seat; the walk begins when he's standing.

            float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float turn = Mathf.Abs(Mathf.DeltaAngle(p.yawNow, want));

            // Full speed up to 40° of turn and none from 120°: at 80° the speed is halved.
            float target = ClubWalkSpeed * Mathf.Clamp01(1f - (turn - 40f) / 80f);
            // On the last leg the ceiling falls with the square root of the distance left, so he
            // eases in rather than braking at the point.
            if (p.path.Count == 1) // the final stretch ramps down
                target = Mathf.Min(target, Mathf.Sqrt(3.2f * left));

            // left is at least 0.04 here, so this never divides by zero.
            Vector3 steerDir = to / left;

            // The player standing in his way in the east passage: slow down, stop
            // short of him, and say excuse me when close.
            bool stopped = false;
            Vector3 local;
            bool westOfWall = pos.x > 3f && pos.z < 5.4f; // the east passage, between the two walls
            // After 5 s stopped, the player check is skipped for 4 s so he moves on past.
            bool curfewing = p.waitPlayer && Time.time - p.waitSince > 5f; // waited long enough: pass regardless for a while
            if (curfewing) p.passUntil = Time.time + 4f;
            else if (westOfWall && Time.time >= p.passUntil
                 && PlayerLocal(p, out local))
            {
                Vector3 rel = local - pos; rel.y = 0f;
                float ahead = Vector3.Dot(rel, steerDir);
                // Cross product with the unit steer direction: the player's sideways distance from
                // the walking line.
                float side = Mathf.Abs(rel.x * steerDir.z - rel.z * steerDir.x);
                if (ahead > 0f && ahead < 1.3f && side < Tune("walk.player_width", 0.42f))
                {
                    // The cap falls 2 per metre of closing and reaches zero at 0.55 m: at 1.0 m
                    // ahead it is 0.9.
                    target = Mathf.Min(target, Mathf.Max(0f, ahead - 0.55f) * 2f);
                    stopped = target <= 0.01f;
                    // Said within 0.75 m, at most once every 8 s.
                    if (ahead < 0.75f && Time.time > p.excuseAt && p.speech != null)
                    {
                        Say(p.speech, ExcuseLines[UnityEngine.Random.Range(0, ExcuseLines.Length)], 2.5f);
                        p.excuseAt = Time.time + 8f;
                    }
                }
            }

            p.walkV = Mathf.MoveTowards(p.walkV, target,
                (target > p.walkV ? 1.8f : 3f) * dt);
            // The 0.12 floor keeps him moving when the target is tiny, except when stopped for the
            // player; the min with left stops overshoot, and a turn over 100° gives no step, so he
            // turns in place.
            float step = Mathf.Min(left, (stopped ? p.walkV : Mathf.Max(0.12f, p.walkV)) * dt
                * (turn > 100f ? 0f : 1f)); // turn on the spot, don't reverse course
            if (stopped && p.walkV < 0.05f)
            {
                // The idle clip and waitSince are set only when he first stops, so the 5 s wait
                // counts from then.
                if (!p.waitPlayer) { p.waitPlayer = true; p.waitSince = Time.time; p.clip = ClubClip("MaleIdle"); }
                return;
            }
            if (p.waitPlayer) { p.waitPlayer = false; p.clip = WalkClip(); }
            // The push is scaled by the same step and clamped to length 1, so the sideways drift
            // per frame is at most one step.
            p.holder.localPosition = pos + steerDir * step + Avoid(p, pos, steerDir, left) * step;
            p.yawNow = Mathf.MoveTowardsAngle(p.yawNow, want, 220f * dt);
            // Walking drops any pending facing target.
            p.faceYaw = float.NaN;
            p.holder.localRotation = Quaternion.Euler(0f, p.yawNow, 0f);
            // The feet keep cycling at 35% or more even when he is nearly still.
            p.walkTime += dt * WalkClipRate(p) * Mathf.Max(0.35f, p.walkV / ClubWalkSpeed);
        }

        // Others close ahead on the same floor: edge sideways away from them.
        // Skaters are left out.
        Vector3 Avoid(ClubPerson p, Vector3 pos, Vector3 dir, float distLeft)
        {
            // No avoidance in the last 0.5 m of the final leg, so he still lands on the point.
            if (p.holder.parent == null || (p.path.Count == 1 && distLeft < 0.5f))
                return Vector3.zero;
            Vector3 left = new Vector3(dir.z, 0f, -dir.x);
            Vector3 push = Vector3.zero;
            float range = Tune("walk.avoid_range", 0.7f);
            foreach (var q in clubPeople)
            {
                if (q == p || q.holder == null || q.holder.parent != p.holder.parent
                    || !q.holder.gameObject.activeInHierarchy) continue;
                Vector3 d = q.holder.localPosition - pos;
                if (Mathf.Abs(d.y) > 0.5f || q.role == "skater") continue; // other floors, and the skaters clear
                d.y = 0f;
                float ahead = Vector3.Dot(d, dir);
                float dist = d.magnitude;
                // Only people within range and no more than 0.1 m behind him count.
                if (dist > range || ahead < -0.1f) continue;
                float side = Vector3.Dot(d, left) >= 0f ? -1f : 1f;
                // Pushed to the side away from the other, harder the closer: with a range of 0.7,
                // someone 0.35 m off gives half the push.
                push += left * side * Tune("walk.avoid_push", 1.2f) * (1f - dist / range);
            }
            // Several neighbours add up before the clamp.
            return Vector3.ClampMagnitude(push, 1f);
        }

        // Where the player stands, in the club's own space; false when he's off this floor.
        // A tuning switch puts a stand-in player at a fixed spot instead.
        bool PlayerLocal(ClubPerson p, out Vector3 local)
        {
            local = Vector3.zero;
            if (Tune("walk.fake_player", 0f) > 0f)
            {
                local = new Vector3(Tune("walk.fake_x", 5.1f), 0f, Tune("walk.fake_z", 4.75f));
                return true;
            }
            var cam = Camera.main;
            if (cam == null || p.holder.parent == null) return false;
            local = p.holder.parent.InverseTransformPoint(cam.transform.position);
            // From 1 m below to 3.5 m above the parent's origin counts as this floor.
            if (local.y < -1f || local.y > 3.5f) return false;
            local.y = 0f;
            return true;
        }

        // Arrived: turn on the spot toward the yaw he was asked to face, then let it go.
        void TurnToFace(ClubPerson p, float dt)
        {
            // NaN means there is nothing left to face.
            if (float.IsNaN(p.faceYaw)) return;
            p.yawNow = Mathf.MoveTowardsAngle(p.yawNow, p.faceYaw, 240f * dt);
            p.holder.localRotation = Quaternion.Euler(0f, p.yawNow, 0f);
            if (Mathf.Abs(Mathf.DeltaAngle(p.yawNow, p.faceYaw)) < 0.5f) p.faceYaw = float.NaN;
        }

        // Speed the walk clip at the man's real pace, so the feet match the ground.
        float WalkClipRate(ClubPerson p)
        {
            if (walkRate > 0f) return walkRate;
            // Set to 1 before trying, so a failure is cached and neither the probe nor the warning
            // repeats each frame.
            walkRate = 1f;
            try
            {
                var clip = WalkClip();
                // Measured once, with the first caller's humanScale standing for everybody.
                float cps = clip != null ? clip.averageSpeed.magnitude * (p.an != null ? p.an.humanScale : 1f) : 0f;
                // For example, a clip covering 2 m/s against a walk speed of 1 m/s plays at x0.5,
                // kept between 0.4 and 1.4.
                if (cps > 0.2f) walkRate = Mathf.Clamp(ClubWalkSpeed / cps, 0.4f, 1.4f);
                LoggerInstance.Msg($"Nightclub: the walk clip moves {cps:F2} m/s - played at x{walkRate:F2}");
            }
            catch (Exception e) { LoggerInstance.Warning("Nightclub: walk speed unknown (" + e.Message + ")"); }
            return walkRate;
        }

        /// <summary>
        /// Face turns him gradually through TurnToFace; FaceNow snaps and clears any pending
        /// target.
        /// </summary>
        void Face(ClubPerson p, float yaw)
        {
            p.faceYaw = yaw;
        }

        void FaceNow(ClubPerson p, float yaw)
        {
            p.yawNow = yaw;
            p.faceYaw = float.NaN;
            p.holder.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        void ArrivedAtToilet(ClubPerson p)
        {
            var s = p.stall;
            switch (p.ts)
            {
                case 0: // reached his place in line: back on his feet, facing the dancefloor
                    // Only while the walk clip is still on, so this runs once per arrival.
                    if (p.clip == WalkClip())
                    {
                        p.clip = ClubClip("MaleIdle");
                        Face(p, 180f);
                    }
                    break;
                case 1: // reached the stall: close the door behind him, settle on the seat
                    p.ts = 2;
                    p.tsUntil = Time.time + UnityEngine.Random.Range(9f, 15f);
                    if (s != null)
                    {
                        s.door.target = s.door.closed;
                        s.door.user = p;
                    }
                    bool idle = UnityEngine.Random.value < 0.35f; // sick over the bowl, rather than a seat
                    if (idle)
                    {
                        // Each missing clip falls through to the next name.
                        p.clip = ClubClip("Vomiting") ?? ClubClip("NewVomiting") ?? ClubClip("MaleIdle");
                        Face(p, 180f);
                    }
                    else if (s != null)
                    {
                        p.clip = ClubClip("Sitting Idle");
                        Face(p, 0f);
                        p.hipsTarget = s.seat;
                        p.anchorHips = true;
                    }
                    p.phase = 0f;
                    break;
                case 2: // done his business: out of the stall and off to a basin
                    if (Time.time < p.tsUntil) return;
                    p.ts = 3;
                    p.anchorHips = false;
                    if (s != null)
                    {
                        s.door.target = s.door.open;
                        s.door.user = null;
                        s.user = null;
                        // Path out is entry, front, then a basin; with none free he heads for a
                        // fixed point by the basins and waits in state 3.
                        p.path.Add(s.entry);                  // re-emerge the way he went in,
                        p.path.Add(s.front);                  // out of the stall,
                    }
                    p.stall = null;
                    p.sink = FreeSink(p);
                    p.path.Add(p.sink >= 0 ? WomenSinks[p.sink] : new Vector3(5.6f, 0f, 3.05f));  // back along the corridor to the basins
                    p.phase = UnityEngine.Random.value * 5f;
                    break;
                case 3: // at the basins: wait for one if none was free, else wash
                    // FreeSink is retried each frame here; once one is found he walks to it and
                    // arrives again in state 3, now with sink set.
                    if (p.sink < 0)
                    {
                        p.clip = ClubClip("MaleIdle");
                        Face(p, 90f);
                        p.sink = FreeSink(p);
                        if (p.sink >= 0) p.path.Add(WomenSinks[p.sink]);
                        break;
                    }
                    p.ts = 4;
                    p.tsUntil = Time.time + UnityEngine.Random.Range(10f, 14f);
                    p.clip = ClubClip("MaleIdle");
                    Face(p, 90f); // east, into the sink bowl
                    if (p.speech != null && UnityEngine.Random.value < 0.5f)
                        Say(p.speech, ToiletOutLines[UnityEngine.Random.Range(0, ToiletOutLines.Length)], 3f);
                    break;
                case 4: // done: out across the corridor, let the door swing shut, and hang just outside
                    if (Time.time < p.tsUntil) return;
                    p.ts = 5;
                    p.sink = -1;
                    p.path.Add(WomenDoorOut);    // past the centre of the opening, so the door swings shut
                    p.path.Add(WomenDoorOutside);// just onto the strip beyond the door frame
                    p.path.Add(WomenExitStep);   // out past the exterior door, onto the street
                    p.spot = FreeHangoutSpot(p);
                    // No free hangout spot: states 5 and 6 are skipped and he goes straight to the
                    // end of the line.
                    if (p.spot < 0) { p.ts = 7; p.path.Add(LineEndFromWest()); }
                    else p.path.Add(HangoutSpots[p.spot]);
                    break;
                case 5: // at his spot outside: stand about, with a gesture now and then
                    p.ts = 6;
                    p.tsUntil = Time.time + UnityEngine.Random.Range(20f, 35f);
                    p.clip = ClubClip("MaleIdle");
                    p.alt = ClubClip("ConversationGesture1");
                    p.altEvery = 6f;
                    Face(p, -90f);
                    break;
                case 6: // done outside: back into the line
                    if (Time.time < p.tsUntil) return;
                    p.ts = 7;
                    p.alt = null;
                    p.spot = -1;
                    p.path.Add(LineEndFromWest());
                    break;
                case 7: // back in the toilet line
                    p.ts = 0;
                    // The Contains check keeps him from being queued twice.
                    if (!toiletLine.Contains(p)) toiletLine.Add(p);
                    p.clip = ClubClip("MaleIdle");
                    break;
            }
        }

        void ClubExtras(ClubPerson p, float beat, float t, Vector3 cam)
        {
            if (p.faza) FazaExtras(p, t, cam);

            switch (p.role)
            {
                case "bouncer": // stands there, scanning the room
                    LookToward(p, cam, 6f, 70f);
                    break;
                case "sleeper":
                    FitSeat(p);
                    if (p.chest != null && p.useAnim) Turn(p.chest, p.holder.right, 1.5f * Mathf.Sin(t * 1.3f));
                    break;
                case "cloak":
                    LookToward(p, cam, 4f, 60f);
                    break;
                case "barsitter":
                    FitSeat(p);
                    if (p.sipStart < 0f) LookToward(p, cam, 3.5f, 70f); // the sip's own turn would fight this
                    break;
                case "rampsitter": // watches the skater most of the time, otherwise his mate
                    FitSeat(p);
                    // Smoking for 70% of each cycle, and always while skState is 1 or 2.
                    bool smoking = Mathf.Repeat(t * 0.07f + p.phase, 1f) < 0.7f || skState == 1 || skState == 2;
                    ClubPerson mate = null;
                    // The mate is the first other rampsitter found.
                    foreach (var q in clubPeople)
                        if (q != p && q.role == "rampsitter") { mate = q; break; }
                    if (smoking && skaterBoard != null)
                        LookToward(p, skaterBoard.position + Vector3.up * 1.2f, 15f, 100f);
                    else if (mate != null && mate.head != null)
                        LookToward(p, mate.head.position, 3f, 100f);
                    break;
                case "bar":
                    Vector3 fwd = p.holder.forward, side = p.holder.right, up = Vector3.up;
                    Vector3 ctop = p.holder.position + fwd * Tune("bar.counter_fwd", 0.35f)
                        + up * Tune("bar.counter_up", 1.19f);
                    // the far bar's timer runs half a minute out of phase with the other's, so the two never wipe or drink together
                    float stepIn = Tune("bar.step_in", 0f);
                    // A 60 s cycle: wipe from 10 to 24 s, drink from 41 to 56 s.
                    float bt = Mathf.Repeat(t + (p.holder.localPosition.z > 11f ? 30f : 0f), 60f);
                    int task = 0; float blend = 0f;
                    // With an override, task stays 0, so the hand IK and props blend out.
                    if (p.overrideClip == null) // an override owns his body for its clip's whole run - no beat act switches in
                    {
                        // The blend ramps over 0.8 s at each edge: at bt 10.4 it is 0.5 before
                        // easing.
                        if (bt >= 10f && bt < 24f) { task = 1; blend = Mathf.Min(bt - 10f, 24f - bt) / 0.8f; }
                        else if (bt >= 41f && bt < 56f) { task = 3; blend = Mathf.Min(bt - 41f, 56f - bt) / 0.8f; }
                        blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blend)); // ease in and out rather than snap
                    }
                    if (task == 1) // wipe it: damp cloth over the counter, glass in the other
                    {
                        if (stepIn != 0f) p.look.position += fwd * stepIn * blend; // step in toward the counter
                        if (p.spine != null) Turn(p.spine, side, Tune("bar.wipe_spine2", 12f) * blend);
                        if (p.chest != null) Turn(p.chest, side, Tune("bar.wipe_chest2", 5f) * blend);
                        Vector3 wr = ctop + fwd * 0.08f + side * (0.08f + 0.1f * Mathf.Sin(t * 2.6f))
                            + fwd * (0.07f * Mathf.Cos(t * 2.6f));
                        BlendIK(p, true, wr, side * 0.5f - up * 0.5f, blend);
                        BlendIK(p, false, ctop - side * 0.24f, -side * 0.5f - up * 0.5f, blend);
                        Turn(p.head, side, 18f * blend);
                    }
                    else if (task == 2) // leaning: both hands on the bit in front, and a nod
                    {
                        float nod = Mathf.Sin(beat * Mathf.PI) * 0.03f;
                        if (stepIn != 0f) p.look.position += fwd * stepIn * blend;
                        if (p.spine != null) Turn(p.spine, side, Tune("bar.lean_spine2", 9f) * blend);
                        if (p.chest != null) Turn(p.chest, side, Tune("bar.lean_chest2", 4f) * blend);
                        float hands_apart = Tune("bar.lean_hands_apart", 0.24f), hands_back = Tune("bar.lean_hands_back", 0.04f);
                        BlendIK(p, true, ctop + side * (hands_apart + nod) - fwd * hands_back,
                            side * 0.8f - up * 0.2f - fwd * 0.2f, blend);
                        BlendIK(p, false, ctop - side * (hands_apart - nod) - fwd * hands_back,
                            -side * 0.8f - up * 0.2f - fwd * 0.2f, blend);
                    }
                    else if (task == 3) // drink: off the counter, at his mouth and back
                    {
                        Vector3 at = p.holder.position + fwd * Tune("bar.glass_fwd", 0.3f) + up * Tune("bar.glass_up", 1.12f);
                        Vector3 shake = (side * Mathf.Sin(t * 5f) + up * Mathf.Cos(t * 5f)) * 0.025f;
                        BlendIK(p, false, at - side * 0.03f - up * 0.04f, -side * 0.6f - up * 0.6f, blend);
                        BlendIK(p, true, at + side * 0.03f + up * 0.09f + shake, side * 0.6f - up * 0.6f, blend);
                        Turn(p.head, side, 16f * blend); // a glance along the bar with it
                    }
                    BarProps(p, task == 1 || task == 3 ? blend : 0f, task == 3 ? blend : 0f);
                    LookToward(p, cam, 4f, 60f);
                    break;
                case "dj":
                    DjHands(p, beat, t);
                    break;
                case "talker": case "smoker":
                    LookAtGroup(p);
                    break;
                case "watcher": // keeps his eyes on the skater
                    if (skaterBoard != null)
                        LookToward(p, skaterBoard.position + Vector3.up * 1.2f, 15f, 80f);
                    break;
                case "skater": // skState 0, 1, 5, 6 and 7 pose the body on the board; 2 lays him flat after a fall.
                    if (skState == 0 || skState == 1 || skState == 5 || skState == 6 || skState == 7)
                        SkaterBody(p, t);
                    else if (skState == 2)
                    {
                        // Fully flat until overrideStart, then fading out over 0.5 s; it also
                        // ramps in as skT grows to 0.45.
                        float lr = Time.time < p.overrideStart ? 1f
                            : 1f - Mathf.Clamp01((Time.time - p.overrideStart) / 0.5f);
                        FlattenLying(p, Tune("skater.lying_deg", 3f), lr * Mathf.Clamp01(skT / 0.45f));
                    }
                    break;
                case "waiter":
                    if (p.ts == 4) WashHands(p, t);                 // at the basin: lather, rinse, shake off
                    else if (p.ts == 0) Turn(p.head, p.holder.up, 25f * Mathf.Sin(t * 0.4f + p.phase)); // in line: looking about
                    else if (p.ts == 6) Turn(p.head, p.holder.right, 2f + 5f * (.5f + .5f * Mathf.Cos(Mathf.Repeat(beat + p.phase, 1f) * Mathf.PI * 2f)));
                    break;
                case "menswc":
                    if (p.ts == 43) WashHands(p, t);
                    break;
                case "dancer":
                    if (p.move == 2) // a nod and a foot tap on the beat
                    {
                        float bhit = Mathf.Repeat(beat + p.phase, 1f);
                        // b is zero on the downbeat and peaks mid-beat, so the foot lifts between
                        // beats.
                        float b = Mathf.Sin(bhit * Mathf.PI); b *= b;          // settle on the downbeat
                        // rbh is 1 on the downbeat and 0 mid-beat: the head tips 9° then 3°.
                        float rbh = .5f + .5f * Mathf.Cos(bhit * Mathf.PI * 2f); // fast, hard head snap
                        float s = Mathf.Sin((beat + p.phase) * Mathf.PI);
                        Turn(p.rFoot, p.holder.right, -13f * b);
                        Turn(p.head, p.holder.right, 3f + 6f * rbh);
                        if (p.chest != null) Turn(p.chest, p.holder.forward, 3f * s);
                        if (p.spine != null) Turn(p.spine, p.holder.up, 4f * s);
                        if (p.tripping) TripperExtras(p, t);
                    }
                    else if (p.move == 10)
                    {
                        // Hips and chest counter-twist over two beats; the head nods each beat and
                        // rolls over four.
                        float ph = (beat + p.phase) * Mathf.PI;
                        if (p.hips != null) { Turn(p.hips, p.holder.up, 16f * Mathf.Sin(ph)); Turn(p.hips, p.holder.forward, 7f * Mathf.Cos(ph)); }
                        if (p.chest != null) Turn(p.chest, p.holder.up, -13f * Mathf.Sin(ph));
                        if (p.head != null) { Turn(p.head, p.holder.forward, 8f * Mathf.Sin(ph * .5f)); Turn(p.head, p.holder.right, 6f * (.5f + .5f * Mathf.Cos(ph * 2f))); }
                    }
                    break;
            }
        }

        // Put back the rest pose on bones still holding the rotation we wrote last,
        // so nothing of ours lingers where the animator hasn't written since.
        static void ResetPose(ClubPerson p)
        {
            if (p.bones == null) return;
            for (int i = 0; i < p.bones.Length; i++)
            {
                var t = p.bones[i];
                if (t == null) continue;
                // A bone that turned by more than 0.05° since RememberPose was written by the
                // animator in between, and keeps that rotation.
                if (Quaternion.Angle(t.localRotation, p.written[i]) < 0.05f) t.localRotation = p.rest[i];
            }
            // The look target goes back to rest on each call, so offsets added to it, such as the
            // bar step-in, don't stack.
            if (p.look != null) p.look.localPosition = p.lookRest;
        }

        // Note the rotations we leave behind, so ResetPose can tell them apart.
        static void RememberPose(ClubPerson p)
        {
            if (p.bones == null) return;
            // The comparison in ResetPose needs these to be the rotations left after every pose
            // write of the frame.
            for (int i = 0; i < p.bones.Length; i++) if (p.bones[i] != null) p.written[i] = p.bones[i].localRotation;
        }
    }
}
