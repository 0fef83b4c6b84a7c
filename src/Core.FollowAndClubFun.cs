/*
 * Records how one followed club person moves each game frame, films them from a chase camera and
 * builds the club's small decorations. FollowMeasure builds a FollowSample per frame and compares
 * it with the followLast* fields left by the previous call, sending anomalies to FollowEvent.
 * FollowCamera enables followCam for one frame every 0.1 s, then on the next call reads followRt
 * into a JPEG and flags the latest sample as captured. FinishFollow turns followSamples,
 * followEvents and followEventCount into telemetry.csv and report.txt and clears followP, so both
 * per-frame methods need followP set and must stop after it. BuildClubFun places fixed props and
 * seeded random litter under r.
 */
using System;
using System.IO;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        // Measures the followed person once per game frame and logs anything that looks wrong.
        private void FollowMeasure()
        {
            // followP and its holder are read with no null check, so they must be set before this
            // runs.
            var p = followP;
            // Scaled delta time drives the speed maths; the unscaled delta in the sample is only
            // used for frame-time limits.
            float dt = Time.deltaTime;
            Vector3 pos = p.holder.position;
            // The sample stores the local position, while all movement checks below use the world
            // position held in pos.
            var s = new FollowSample
            {
                t = Time.time - followStart,
                dt = Time.unscaledDeltaTime,
                frame = followFrame,
                pos = p.holder.localPosition,
                yaw = p.holder.eulerAngles.y,
                role = p.role,
                ts = p.ts,
                path = p.path.Count,
                walking = p.path.Count > 0,
                clip = p.clip != null ? p.clip.name : "-"
            };
            // "?" stays when there is no enabled animator or the lookup throws.
            s.state = "?";
            try
            {
                if (p.an != null && p.an.enabled)
                {
                    var info = p.an.GetCurrentAnimatorStateInfo(0);
                    // Names are tested in this order and the first match wins; an unlisted state
                    // is stored as "#" plus its hash.
                    foreach (var k in new[] { "Standing", "Sitting", "Sitting Idle", "Dancing", "Shuffling", "House Dancing", "Pissing", "FreeHandPissing", "Vomiting", "Skate Idle", "Get Up (Back)" })
                        if (info.IsName(k)) { s.state = k; break; }
                    if (s.state == "?") s.state = "#" + info.shortNameHash;
                    s.stateT = info.normalizedTime;
                }
            }
            catch { }
            // hipsLocal is in the holder's own space, so walking does not change it and only pose
            // changes show up in the POSE POP check.
            if (p.hips != null)
            {
                s.hipsH = p.hips.position.y - pos.y;
                s.hipsLocal = p.holder.InverseTransformPoint(p.hips.position);
            }
            // On the first frame, or a frame with almost no time, every check is skipped and speed
            // stays 0, but the baseline below is still stored.
            if (dt > 0.0001f && followHasLast)
            {
                // Only horizontal motion counts; for example 0.02 m in a 16 ms frame gives 1.25
                // m/s.
                var move = pos - followLastPos;
                move.y = 0f;
                s.speed = move.magnitude / dt;
                var prev = followSamples.Count > 0 ? followSamples[followSamples.Count - 1] : null;
                if (move.magnitude > 0.25f)
                    FollowEvent("TELEPORT", $"moved {move.magnitude:F2} m in one frame ({dt * 1000f:F0} ms)");
                // Fires only while walking in both frames and on frames under 50 ms, e.g. a drop
                // from 1.2 to 0.2 m/s.
                if (prev != null && s.walking && prev.walking && Time.unscaledDeltaTime < 0.05f && Mathf.Abs(s.speed - prev.speed) > 0.9f)
                    FollowEvent("STUTTER", $"speed {prev.speed:F2} -> {s.speed:F2} m/s");
                // followStillSince uses -1 as "not still"; the first still frame stamps the time
                // and STUCK repeats every frame once 0.5 s have passed.
                if (s.walking && s.speed < 0.05f && !p.waitPlayer)
                {
                    if (followStillSince < 0f) followStillSince = Time.time;
                    else if (Time.time - followStillSince > 0.5f)
                        FollowEvent("STUCK", $"walking ({p.path.Count} points left) but not moving for {Time.time - followStillSince:F1} s, state {s.state}, turning {Mathf.DeltaAngle(p.yawNow, p.holder.eulerAngles.y):F0}");
                }
                else followStillSince = -1f;
                if (s.speed > 0.35f && (s.state == "Sitting" || s.state == "Sitting Idle" || s.state == "Dancing" || s.state == "Vomiting" || s.state == "Pissing"))
                    FollowEvent("SLIDES", $"the body moves {s.speed:F2} m/s in the state {s.state}");
                if (p.lFoot != null && p.rFoot != null)
                {
                    Vector3 left = p.lFoot.position, right = p.rFoot.position;
                    // The lower foot is taken as the one on the floor, and its horizontal travel
                    // since the last frame gives the slide.
                    var slide = left.y < right.y ? left - followLastL : right - followLastR;
                    slide.y = 0f;
                    s.footSlide = slide.magnitude / dt;
                    // Both limits must hold: with the body at 1.0 m/s, a foot at 0.6 m/s fires,
                    // but 0.5 m/s does not.
                    if (s.walking && s.speed > 0.4f && s.footSlide > 0.55f * s.speed && s.footSlide > 0.35f)
                        FollowEvent("FOOT SLIDE", $"the foot on the floor slides {s.footSlide:F2} m/s (body {s.speed:F2} m/s)");
                    // The holder's origin is treated as floor level, so low is how far the lowest
                    // foot sits above or below it.
                    float low = Mathf.Min(left.y, right.y) - pos.y;
                    if (!p.anchorHips && low < -0.07f) FollowEvent("FEET IN FLOOR", $"{-low:F2} m");
                    if (!p.anchorHips && low > 0.22f && p.role != "skater") FollowEvent("FLOATING", $"feet {low:F2} m above the floor");
                }
                // Frames over 100 ms are ignored so a hitch does not show as a pose pop.
                if (p.hips != null && (s.hipsLocal - followLastHips).magnitude > 0.12f && Time.unscaledDeltaTime < 0.1f)
                    FollowEvent("POSE POP", $"the hips jumped {(s.hipsLocal - followLastHips).magnitude:F2} m against the body (state {s.state})");
                // The linecast runs 0.5 m above the floor and only when the body moved over 2 cm,
                // since 0.0004 is 0.02 squared.
                var wall = move.sqrMagnitude > 0.0004f ? QaLinecast(followLastPos + Vector3.up * 0.5f, pos + Vector3.up * 0.5f) : null;
                if (wall != null) FollowEvent("THROUGH WALL", "walked through " + ColName(wall));
                // Only the first collider that is neither ignored nor part of the body is looked
                // at; the loop breaks even when no event is logged.
                foreach (var c in Physics.OverlapCapsule(pos + Vector3.up * 0.45f, pos + Vector3.up * 1.5f, 0.17f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (QaIgnore(c) || c.transform.IsChildOf(p.holder)) continue;
                    if (!p.anchorHips && s.state != "Sitting" && s.state != "Sitting Idle")
                        FollowEvent("TOUCHES", "the body is in / against " + ColName(c));
                    break;
                }
                string inside;
                // inside is assigned inside the condition so the name that Inside returns can be
                // logged.
                if (p.head != null && (inside = Inside(p.head.position + Vector3.up * 0.06f, 0.09f)) != null)
                    FollowEvent("HEAD INSIDE", inside);
                // Skips self, inactive people, skaters and anyone without hips; only the first
                // person within 0.6 m of height and 0.33 m across is reported.
                foreach (var other in clubPeople)
                {
                    if (other == p || other.holder == null || !other.holder.gameObject.activeInHierarchy || other.role == "skater" || other.hips == null || p.hips == null)
                        continue;
                    var gap = other.hips.position - p.hips.position;
                    if (Mathf.Abs(gap.y) > 0.6f) continue;
                    gap.y = 0f;
                    if (gap.magnitude < 0.33f)
                    {
                        FollowEvent("INSIDE PERSON", $"{other.sourceName} ({other.role}) {gap.magnitude:F2} m");
                        break;
                    }
                }
                // The turn rate is degrees per second, so 10 degrees in 16 ms is about 625 and
                // fires.
                if (prev != null && Mathf.Abs(Mathf.DeltaAngle(prev.yaw, s.yaw)) / dt > 400f)
                    FollowEvent("SNAP TURN", $"{Mathf.DeltaAngle(prev.yaw, s.yaw):F0} deg in one frame");
                // followLastState is null before the first measured frame, so no change is logged
                // then.
                if (s.state != followLastState && followLastState != null)
                {
                    followStateChanges++;
                    FollowEvent("state", followLastState + " -> " + s.state);
                }
                else if (s.state == followLastState && s.stateT < followLastStateT - 0.2f)
                {
                    followRestarts++;
                    FollowEvent("ANIM RESTART", $"{s.state} jumped back {followLastStateT:F2} -> {s.stateT:F2}");
                }
                // Lower-case event names are kept out of the problem counts in the report, which
                // only lists upper-case keys.
                if (prev != null && prev.clip != s.clip) FollowEvent("clip", prev.clip + " -> " + s.clip);
                if (prev != null && prev.ts != s.ts) FollowEvent("step", $"ts {prev.ts} -> {s.ts} ({s.role})");
                if (Time.unscaledDeltaTime > 0.08f)
                    FollowEvent("GAME HITCH", $"frame took {Time.unscaledDeltaTime * 1000f:F0} ms");
            }
            // The baseline is refreshed every frame, including frames whose checks were skipped.
            followLastPos = pos;
            followHasLast = true;
            if (p.lFoot != null) followLastL = p.lFoot.position;
            if (p.rFoot != null) followLastR = p.rFoot.position;
            followLastHips = s.hipsLocal;
            followLastState = s.state;
            followLastStateT = s.stateT;
            // The sample is added last, so during the checks prev is still the previous frame's
            // sample.
            followSamples.Add(s);
        }

        /// <summary>
        /// Gives "parent/name" when there is a parent, e.g. "Bar/Counter", otherwise just the name.
        /// </summary>
        private static string ColName(Collider c)
        {
            var t = c.transform;
            return t.parent != null ? t.parent.name + "/" + t.name : t.name;
        }

        // Keeps the camera behind the person's shoulder, clear of walls, and saves a picture every 0.1 s.
        private void FollowCamera()
        {
            var p = followP;
            // Without a chest bone, a point 1.2 m above the holder is used.
            Vector3 chest = p.chest != null ? p.chest.position : p.holder.position + Vector3.up * 1.2f;
            Vector3 fwd = p.holder.forward;
            fwd.y = 0f;
            // If the body faces straight up or down, a flat forward of zero length would break
            // Normalize, so world forward is used.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Crossing up with forward gives the body's right side.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // The goal is 2.3 m behind, 1.1 m to the right and 0.75 m above the chest.
            Vector3 want = chest - fwd * 2.3f + side * 1.1f + Vector3.up * 0.75f;
            RaycastHit hit;
            // If the right shoulder view is blocked, the left one is tried; if that is blocked
            // too, the camera sits 0.25 m in front of the first hit, toward the chest.
            if (Physics.Linecast(chest, want, out hit, -1, QueryTriggerInteraction.Ignore) && !QaIgnore(hit.collider))
            {
                Vector3 otherSide = chest - fwd * 2.3f - side * 1.1f + Vector3.up * 0.75f;
                RaycastHit otherHit;
                if (!Physics.Linecast(chest, otherSide, out otherHit, -1, QueryTriggerInteraction.Ignore) || QaIgnore(otherHit.collider))
                    want = otherSide;
                else
                    want = hit.point + (chest - hit.point).normalized * 0.25f;
            }
            // The first call jumps straight to the goal instead of sliding in from the origin.
            if (!followCamInit)
            {
                followCamPos = want;
                followCamInit = true;
            }
            // Smoothing that does not depend on frame rate: at 60 fps each frame moves about 5.7 %
            // of the way.
            followCamPos = Vector3.Lerp(followCamPos, want, 1f - Mathf.Exp(-3.5f * Time.deltaTime));
            // If the smoothed point has drifted behind a wall, it jumps to the goal.
            if (Physics.Linecast(chest, followCamPos, out hit, -1, QueryTriggerInteraction.Ignore) && !QaIgnore(hit.collider))
                followCamPos = want;
            // The camera was switched on by the shot block during an earlier call; its picture is
            // read back now and the camera is switched off again so it renders only for one frame
            // per shot.
            if (followCam.enabled)
            {
                // The active render texture is restored so other rendering is not left pointing at
                // followRt.
                var prevActive = RenderTexture.active;
                RenderTexture.active = followRt;
                followTex.ReadPixels(new Rect(0f, 0f, 960f, 540f), 0, 0);
                followTex.Apply();
                RenderTexture.active = prevActive;
                followCam.enabled = false;
                SaveJpg(followTex, Path.Combine(followDir, $"f{followFrame:0000}.jpg"), 80);
                if (followSamples.Count > 0) followSamples[followSamples.Count - 1].cap = true;
                followFrame++;
            }
            // Shots move in fixed 0.1 s steps, so a late frame does not shift the rhythm, e.g. 5.0
            // at time 5.03 becomes 5.1.
            if (Time.time >= followNextShot)
            {
                followNextShot += 0.1f;
                // If more than 0.5 s behind, the schedule restarts at now instead of firing a
                // burst of catch-up shots.
                if (followNextShot < Time.time - 0.5f) followNextShot = Time.time;
                followCam.transform.position = followCamPos;
                // The camera aims 0.15 m below the chest.
                followCam.transform.rotation = Quaternion.LookRotation(chest - Vector3.up * 0.15f - followCamPos);
                followCam.enabled = true;
            }
        }

        private void FinishFollow(string why)
        {
            followActive = false;
            if (followCam != null) followCam.enabled = false;
            try
            {
                // Rows follow this header's column order and are formatted with Inv.
                var csv = new StringBuilder(
                    "t,dt_ms,frame,x,z,yaw,speed,foot_slide,hips_h,hips_lx,hips_lz,state,state_t,clip,role,ts,path\n");
                foreach (var s in followSamples)
                    csv.AppendLine(string.Format(Inv,
                        "{0:F3},{1:F1},{2},{3:F3},{4:F3},{5:F1},{6:F3},{7:F3},{8:F3},{9:F3},{10:F3},{11},{12:F3},{13},{14},{15},{16}",
                        s.t, s.dt * 1000f, s.frame, s.pos.x, s.pos.z, s.yaw, s.speed, s.footSlide,
                        s.hipsH, s.hipsLocal.x, s.hipsLocal.z, s.state, s.stateT, s.clip, s.role, s.ts, s.path));
                File.WriteAllText(Path.Combine(followDir, "telemetry.csv"), csv.ToString());

                var txt = new StringBuilder();
                txt.AppendLine($"SyroNor 0.8.4 - follow cam: {followWho}, mode {followMode}, {DateTime.Now}");
                txt.AppendLine($"{followSamples.Count} game frames measured, {followFrame} pictures (10 fps), " +
                    $"{(followSamples.Count > 0 ? followSamples[followSamples.Count - 1].t : 0f):F1} s. Ended: {why}.");
                // wt is time spent walking and walk is distance, the sum of speed times frame
                // time.
                float wt = 0f, walk = 0f, worst = 0f, total = 0f;
                foreach (var s in followSamples)
                {
                    total += s.dt; worst = Mathf.Max(worst, s.dt);
                    if (s.walking) { wt += s.dt; walk += s.speed * s.dt; }
                }
                if (followSamples.Count > 0)
                    txt.AppendLine(string.Format(Inv,
                        "game FPS: average {0:F0}, worst frame {1:F0} ms; walking {2:F1} s, {3:F1} m, average {4:F2} m/s",
                        followSamples.Count / Mathf.Max(0.01f, total), worst * 1000f, wt, walk, walk / Mathf.Max(0.01f, wt)));
                txt.AppendLine($"animator state changes: {followStateChanges}, restarts: {followRestarts}; club.root_motion = {Tune("club.root_motion", 0f)}");
                txt.AppendLine();
                txt.AppendLine("PROBLEM COUNTS (game frames):");
                // A key equal to its upper-case form is a problem event, so "state", "clip" and
                // "step" are left out.
                foreach (var kv in followEventCount) if (kv.Key.ToUpperInvariant() == kv.Key)
                    txt.AppendLine($"  {kv.Key}: {kv.Value}");
                txt.AppendLine();
                txt.AppendLine("TIMELINE (UPPER CASE = a problem; frame = the picture f####.jpg):");
                txt.Append(followEvents.ToString());
                File.WriteAllText(Path.Combine(followDir, "report.txt"), txt.ToString());
            }
            catch (Exception e) { LoggerInstance.Warning("FOLLOW: report failed: " + e.Message); }
            // This message is logged even when writing the report failed.
            LoggerInstance.Msg($"FOLLOW: {why} - {followWho}, {followFrame} pictures -> {followDir}");
            // followP is cleared last, because the report code above still reads state set during
            // following.
            followP = null;
        }

        private void BuildClubFun(Transform r)
        {
            // A fixed seed gives the same litter every build; adding or reordering rnd calls moves
            // every later item.
            var rnd = new System.Random(77);

            // The wire down from the ceiling and the motor of the mirror ball.
            var bp = new Vector3(-2f, 3.75f, 11.25f);
            // The wire is centred halfway between the ball and the ceiling height CH, and its y
            // scale is half the gap because the cylinder primitive is two units tall.
            Decor(r, "BallWire", bp + new Vector3(0, (CH - bp.y) / 2f + 0.15f, 0), new Vector3(0.01f, (CH - bp.y) / 2f, 0.01f), cBlack, PrimitiveType.Cylinder, 0, 0, 0);
            Decor(r, "BallMotor", bp + new Vector3(0, 0.34f, 0), new Vector3(0.1f, 0.06f, 0.1f), cChrome, PrimitiveType.Cylinder, 0, 0, 0);

            // The mirror ball itself, kept out of mesh merging.
            mirrorBall = Group(r, "MirrorBall", bp, 0);
            // The ball group is kept out of merging so it stays its own object.
            building.DontMerge.Add(mirrorBall);
            Decor(mirrorBall, "Ball", Vector3.zero, Vector3.one * 0.6f, Mat(Color.white, "club_mirrorball.png", 4f, 2, 0.35f, "club_mirrorball.png", 0.95f), PrimitiveType.Sphere, 0, 0, 0);
            // Spot beams from the ball.
            var beam = new[] { Color.white, Rgb(255, 120, 220), Color.white, Rgb(120, 230, 255), Color.white, Rgb(255, 220, 140) };
            // Six narrow spot lights, turned 60 degrees apart, with pitches 20, 45 and 70 degrees
            // repeating.
            for (int k = 0; k < beam.Length; k++)
            {
                var bg = new GameObject("BallSpot");
                bg.transform.SetParent(mirrorBall, false);
                bg.transform.localRotation = Quaternion.Euler(20 + k % 3 * 25f, k * 60f, 0);
                var l = bg.AddComponent<Light>();
                l.type = LightType.Spot; l.spotAngle = 7f; l.range = 14f; l.intensity = 6f;
                l.color = beam[k]; l.shadows = LightShadows.None;
            }
            PointLight(r, bp + new Vector3(0, -0.6f, 0), new Color(1f, 1f, 1f), 1.4f, 1.2f);

            // The hanging "no requests" sign.
            var sp = new Vector3(-2.7f, 3.85f, 14.62f);
            // One wire at each end of the sign, 0.6 m either side of its centre.
            foreach (float x in new[] { -0.6f, 0.6f })
                Decor(r, "SignWire", sp + new Vector3(x, 0.38f, 0), new Vector3(0.008f, 0.2f, 0.008f), cBlack, PrimitiveType.Cylinder, 0, 0, 0);
            // The black back panel sits 0.012 m behind the sign face and is slightly larger, so it
            // shows as a border.
            Decor(r, "SignNoRequestsBack", sp + new Vector3(0, 0, 0.012f), new Vector3(1.48f, 0.4f, 0.02f), cBlack, PrimitiveType.Cube, 0, 0, 0);
            Decor(r, "SignNoRequests", sp, new Vector3(1.44f, 0.36f, 1f), Mat(Color.white, "club_norequests.png", 1f, 1f, 1.1f, "club_norequests.png", 0.15f), PrimitiveType.Quad, 0, 0, 0);

            Picture(r, "SignNoSleeping", new Vector3(-11.2f, 1.75f, 19.98f), 0, 0.9f, 0.3f,
                Mat(Color.white, "club_sleepy.png", 1f, 1f, 0.7f, "club_sleepy.png", 0.15f), cBlack, 0.02f);

            // The lost-and-found sign and the box under it.
            Decor(r, "SignLostFound", new Vector3(-2.915f, 1.55f, 4.5f), new Vector3(0.84f, 0.315f, 1f),
                Mat(Color.white, "club_lostfound.png", 1f, 1f, 0.6f, "club_lostfound.png", 0.15f), PrimitiveType.Quad, -90f, 0, 0);

            LostAndFoundBox(r, new Vector3(-3.05f, 1.06f, 3.5f));

            // Confetti uses all six colours; glow sticks take only the first five, so never white.
            Color[] ball = { Rgb(255, 40, 170), Rgb(40, 230, 255), Rgb(255, 230, 40), Rgb(170, 90, 255), Rgb(120, 255, 90), Color.white };
            // 140 scraps spread over x from -8.5 to 4.5 and z from 6 to 15.8, each raised by up to
            // an extra 1 mm.
            for (int i = 0; i < 140; i++)
            {
                // Confetti scraps on the floor.
                var pos = new Vector3(-8.5f + (float)rnd.NextDouble() * 13f, 0.0135f + (float)rnd.NextDouble() * 0.001f, 6.0f + (float)rnd.NextDouble() * 9.8f);
                Decor(r, "Confetti", pos, new Vector3(0.035f, 0.001f, 0.022f), Mat(ball[rnd.Next(ball.Length)]), PrimitiveType.Cube, (float)rnd.NextDouble() * 180f, (float)rnd.NextDouble() * 10f, 0);
            }
            for (int i = 0; i < 9; i++)
            {
                var pos = new Vector3(-8.2f + (float)rnd.NextDouble() * 12.5f, 0.02f, 6.3f + (float)rnd.NextDouble() * 9.4f);
                var col = ball[rnd.Next(5)];
                Decor(r, "GlowStick", pos, new Vector3(0.014f, 0.08f, 0.014f), Mat(col, emission: 2.2f, smoothness: 0.15f), PrimitiveType.Capsule, (float)rnd.NextDouble() * 180f, 90f, 0);
            }

            // Wall art, sized by the picture's aspect.
            float wallArtScale; var wallArtMat = CustomArtMaterial("club_wall_art", "club_wall_art.jpg", out wallArtScale);
            const float wallArtSize = 0.85f;
            // Width follows the picture's aspect and is clamped, e.g. scale 1.5 gives 1.275 m,
            // while scale 3 would give 2.55 m and is cut to 1.6 m.
            float wallArtW = Mathf.Clamp(wallArtSize * wallArtScale, 0.4f, 1.6f);
            Picture(r, "WallArt", new Vector3(-8.4f, 1.95f, 19.98f), 0, wallArtW, wallArtSize,
                wallArtMat, Mat(Rgb(20, 20, 22), smoothness: 0.6f), 0.035f);
            // Litter: a sneaker and a crushed cup.
            Sneaker(r, new Vector3(3.6f, 0.012f, 6.4f), -35f, 0, Rgb(240, 240, 240));
            Decor(r, "CrushedCup", new Vector3(-7.7f, 0.03f, 15.2f), new Vector3(0.09f, 0.03f, 0.06f),
                Mat(Rgb(230, 30, 40), smoothness: 0.4f), PrimitiveType.Cylinder, 40, 80, 0);
        }
    }
}
