/*
 * Builds and runs a scripted camera tour of a building interior, saving still JPEGs and
 * frame-by-frame clips into a timestamped folder under the mod's user data directory. StartTour
 * fills tourShots from a pending filmRole command, from queued QA shots, or from the club or
 * generic shot lists, then prepares reusable render targets and a hidden camera and resets every
 * counter. TourStep then advances the tour one step per call, passing clip entries to ClipStep,
 * and each capture takes two calls: one aims and enables the camera, the next reads the rendered
 * pixels back. AimTourShot picks camera poses, and FinishTour writes the report and sets tourIndex
 * to -1, which marks that no tour is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Combat;
using Rig = Il2CppScheduleOne.AvatarFramework.Animation.Animation;
using Il2CppScheduleOne;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// When non-null at StartTour, these shots go to the front of the tour and the field is
        /// cleared, so a queued set is used by exactly one tour.
        /// </summary>
        private List<TourShot> tourQaShots;
        private void StartTour(Building b)
        {
            // Clears the previous tour's shots and report; setting a StringBuilder's Length to 0
            // empties it.
            tourShots.Clear();
            tourReport.Length = 0;
            // Interior-local coordinates in the shot lists and film commands are turned into world
            // points through this transform.
            var origin = b.Interior.transform;
            // Full set + film replay for the Nightclub, generic per-building tour for others.
            if (filmRole != null && filmRole.StartsWith("shot "))
            {
                // Expects exactly seven tokens after "shot ": a name, then camera x y z and target
                // x y z in interior-local units, e.g. "shot bar 1 1.7 2 -3 1 5".
                var arg = filmRole.Substring(5).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var v = new float[6]; var ok = arg.Length == 7;
                // Invariant culture makes "1.5" parse the same under any system locale; the loop
                // stops at the first token that fails.
                for (int i = 0; ok && i < 6; i++) ok = float.TryParse(arg[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v[i]);
                if (ok) Shot(arg[0], origin, new Vector3(v[0], v[1], v[2]), new Vector3(v[3], v[4], v[5]));
                else LoggerInstance.Msg("TOUR: film shot <name> x y z tx ty tz - " + filmRole);
                // Clearing filmRole stops the next tour from repeating the command, and
                // tourFocusOnly adds "_focus_" to the folder name and keeps the full club stills
                // out.
                tourFocusOnly = true; filmRole = null;
            }
            else if (filmRole != null && filmRole.StartsWith("clip "))
            {
                var arg = filmRole.Substring(5).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // v[6] and v[7] keep these defaults when the optional frames and fps tokens are
                // left out.
                var v = new float[8]; v[6] = 150f; v[7] = 15f;  // defaults: 150f at 15 fps (10 s)
                // Seven tokens means position and target only, eight adds frames, nine adds frames
                // and fps; the loop parses Length-1 numbers into v in that order.
                var ok = arg.Length >= 7 && arg.Length <= 9;
                for (int i = 0; ok && i < arg.Length - 1; i++) ok = float.TryParse(arg[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v[i]);
                // Frames are clamped to 1..900 and fps to 1..30, and gap is the seconds between
                // frames, so fps 15 gives gap 1/15 and 150 frames last 10 s. With no follow,
                // AimTourShot uses these world points unchanged.
                if (ok) tourShots.Add(new TourShot { name = arg[0], clip = true, big = true, audio = true, frames = Mathf.Clamp((int)v[6], 1, 900), gap = 1f / Mathf.Clamp(v[7], 1f, 30f), pos = origin.TransformPoint(new Vector3(v[0], v[1], v[2])), look = origin.TransformPoint(new Vector3(v[3], v[4], v[5])) });
                else LoggerInstance.Msg("TOUR: film clip <name> x y z tx ty tz [frames] [fps] - " + filmRole);
                tourFocusOnly = true; filmRole = null;
            }
            else if (filmRole == "toilet")
            {
                ClubPerson first = null;
                // Takes the first toiletLine entry whose holder is active in the hierarchy and
                // whose ts is zero.
                foreach (var p in toiletLine) if (p.holder != null && p.holder.gameObject.activeInHierarchy && p.ts == 0) { first = p; break; }
                if (first != null)
                {
                    // Both camera positions are expressed relative to the holder's parent, not to
                    // the building interior.
                    var root = first.holder.parent;
                    // With aimOnly the camera stays at pos while look is recomputed each frame as
                    // the person's position plus look.y (1.1 m); look.x and look.z are ignored.
                    // 600 frames at 0.1 s give 60 s, and the hall take 30 s.
                    tourShots.Add(new TourShot { name = "film_toilet_room", clip = true, big = true, aimOnly = true, follow = first.holder, frames = 600, gap = 0.1f,
                        pos = root.TransformPoint(new Vector3(3.35f, 2.05f, 4.15f)), look = new Vector3(0f, 1.1f, 0f) });
                    tourShots.Add(new TourShot { name = "film_toilet_hall", clip = true, big = true, aimOnly = true, follow = first.holder, frames = 300, gap = 0.1f,
                        pos = root.TransformPoint(new Vector3(2.6f, 1.9f, 8.2f)), look = new Vector3(0f, 1.1f, 0f) });
                }
                else LoggerInstance.Msg("TOUR: nobody waiting in the toilet line");
                tourFocusOnly = true; filmRole = null;
            }
            else if (filmRole != null)
            {
                // Counts matching people; once two are found the rest are skipped, so a role
                // yields at most four clips.
                int n = 0;
                foreach (var p in clubPeople)
                {
                    if (p.role != filmRole || p.holder == null || !p.holder.gameObject.activeInHierarchy || n >= 2) continue;
                    n++;
                    // Two ways to look at the same person: from the front and from the side.
                    var c = p.holder.position; var f = p.holder.forward; var r = p.holder.right;
                    // Removes non-alphanumeric characters from sourceName, or uses "x" when it is
                    // null, so the tag can sit in a folder name, e.g. "Mr. T-1" becomes "MrT1".
                    var tag = new string((p.sourceName ?? "x").Where(char.IsLetterOrDigit).ToArray());
                    // The front camera stands 1.35 m ahead of the person, 0.30 m to their right
                    // and 1.5 m above their origin.
                    var front = c + f * 1.35f + r * 0.30f + Vector3.up * 1.5f;
                    tourShots.Add(new TourShot { name = $"film_{filmRole}_{tag}_front", clip = true, big = true, aimOnly = true, follow = p.holder, frames = 150, gap = 0.1f,
                        pos = front, look = new Vector3(0f, 1.2f, 0f) });
                    var side = c + r * 1.3f + f * 0.35f + Vector3.up * 1.4f;
                    // If any collider on any layer (triggers ignored) lies between chest height
                    // and the right-hand side point, the camera moves to the mirrored left point,
                    // which is not tested again.
                    if (Physics.Linecast(c + Vector3.up * 1.2f, side, ~0, QueryTriggerInteraction.Ignore))
                        side = c - r * 1.3f + f * 0.35f + Vector3.up * 1.4f;
                    tourShots.Add(new TourShot { name = $"film_{filmRole}_{tag}_side", clip = true, big = true, aimOnly = true, follow = p.holder, frames = 150, gap = 0.1f,
                        pos = side, look = new Vector3(0f, 1.1f, 0f) });
                }
                if (n == 0) LoggerInstance.Msg("TOUR: nobody with the role " + filmRole);
                tourFocusOnly = true; filmRole = null;
            }
            else if (b.GameName == "Nightclub" && tourFocusOnly) AddFocusClips(origin, tourShots);
            // Queued QA shots go first, and in that case neither the club list nor the generic
            // corners are added. Without QA shots, a building other than the Nightclub gets the
            // four generic corners even after a film command.
            bool qa = tourQaShots != null; if (qa) { tourShots.InsertRange(0, tourQaShots); tourQaShots = null; }
            else if (b.GameName == "Nightclub") { if (!tourFocusOnly) AddClubTourShots(origin); }
            else AddGenericTourShots(origin);
            // Folder name is the building name without spaces or apostrophes, "_focus_" or "_",
            // and the local time as yyyyMMdd_HHmmss.
            tourDir = Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "Tour",
                b.GameName.Replace(" ", "").Replace("'", "") + (tourFocusOnly ? "_focus_" : "_") + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tourDir);
            if (qa)
            {
                // Copies qa_latest.txt from the parent Tour folder into this tour as
                // qa_report.txt; any failure, such as the file not existing, is ignored.
                try { File.Copy(Path.Combine(Path.GetDirectoryName(tourDir), "qa_latest.txt"), Path.Combine(tourDir, "qa_report.txt"), true); }
                catch { }
            }
            // Render targets and textures are made once and reused across tours; each texture must
            // match its target's size because ReadPixels copies that full rectangle.
            if (tourRt == null) { tourRt = new RenderTexture(1280, 720, 24); tourRt.Create(); }
            if (tourTex == null) tourTex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            if (clipRt == null) { clipRt = new RenderTexture(640, 360, 24); clipRt.Create(); }
            if (clipTex == null) clipTex = new Texture2D(640, 360, TextureFormat.RGB24, false);
            if (clipRtBig == null) { clipRtBig = new RenderTexture(960, 540, 24); clipRtBig.Create(); }
            if (clipTexBig == null) clipTexBig = new Texture2D(960, 540, TextureFormat.RGB24, false);
            // The camera is created once and kept across scene loads.
            if (tourCam == null)
            {
                var go = new GameObject("MeldanixTourCamera");
                UnityEngine.Object.DontDestroyOnLoad(go);
                tourCam = go.AddComponent<Camera>();
            }
            var main = Camera.main;
            // Takes the main camera's settings first, so the overrides below must come after this
            // call.
            if (main != null) tourCam.CopyFrom(main);
            // Adds the "Invisible" layer to the culling mask; if no layer has that name,
            // NameToLayer returns -1 and Max turns it into layer 0.
            tourCam.cullingMask |= 1 << Mathf.Max(0, LayerMask.NameToLayer("Invisible"));
            tourCam.targetTexture = tourRt;
            tourCam.fieldOfView = 65f;
            tourCam.nearClipPlane = 0.05f;
            tourCam.farClipPlane = 80f;
            tourCam.depth = -20f;
            // The camera stays disabled and renders only for the single frame in which a step
            // enables it.
            tourCam.enabled = false;
            tourIndex = 0;
            tourFrame = 0;
            // The first step waits 0.2 s.
            tourNextAt = Time.time + 0.20f;
            tourFpsSum = 0f;
            tourFpsCount = 0;
            tourStartedAt = Time.realtimeSinceStartup;
            // -1 makes the first TourProgress call always log.
            tourLastPct = -1;
            tourReport.AppendLine($"SyroNor 0.8.4 - photo tour of {b.GameName}, {DateTime.Now}");
            if (b.GameName == "Nightclub") CheckClubPeople(tourReport);
            int clips = 0; float total = 0f;
            // Sums clip lengths for the log, e.g. 150 frames at gap 0.1 adds 15 s; stills are not
            // counted.
            foreach (var s in tourShots) if (s.clip) { clips++; total += s.frames * s.gap; }
            LoggerInstance.Msg($"TOUR: {tourShots.Count - clips} views x 3 frames + {clips} clips " +
                $"({total / 60f:0.0} min of video) -> {tourDir}");
        }

        // One step of the tour: a still view or one frame of a clip.
        private void TourStep()
        {
            // tourIndex must be a valid index here; FinishTour sets it to -1 once the last shot is
            // saved.
            var view = tourShots[tourIndex];
            if (view.clip) { ClipStep(view); return; }
            // Phase one aims and enables the camera and waits 0.05 s; the next call reads what it
            // rendered.
            if (!tourCam.enabled)
            {
                AimTourShot(view, out var pos, out var look);
                tourCam.transform.position = pos;
                tourCam.transform.rotation = Quaternion.LookRotation(look - pos);
                tourCam.enabled = true;
                tourNextAt = Time.time + 0.05f; // let the camera render this frame
                return;
            }
            // ReadPixels reads from RenderTexture.active, so the active target is swapped in and
            // then restored.
            var prev = RenderTexture.active;
            RenderTexture.active = tourRt;
            tourTex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
            tourTex.Apply();
            RenderTexture.active = prev;
            tourCam.enabled = false;
            // Files are named index, view name and a frame letter, e.g. "03_bar_stools_b.jpg" for
            // the second frame of view 3.
            SaveJpg(tourTex, Path.Combine(tourDir, $"{tourIndex:00}_{view.name}_{(char)('a' + tourFrame)}.jpg"), 85);
            tourFrame++;
            // After TourFrames frames the tour moves to the next view 0.1 s later; otherwise it
            // waits TourFrameGap and re-aims for the next frame of the same view.
            if (tourFrame >= TourFrames)
            {
                tourFrame = 0;
                tourIndex++;
                tourNextAt = Time.time + 0.10f;
            }
            else tourNextAt = Time.time + TourFrameGap;
            if (tourIndex >= tourShots.Count) FinishTour("done");
        }

        /// <summary>
        /// Encodes at the given quality, copies the encoded bytes one by one into a managed array
        /// and writes it, replacing any file at that path.
        /// </summary>
        private static void SaveJpg(Texture2D tex, string path, int quality)
        {
            var bytes = ImageConversion.EncodeToJPG(tex, quality);
            var buf = new byte[bytes.Length];
            for (int i = 0; i < buf.Length; i++) buf[i] = bytes[i];
            File.WriteAllBytes(path, buf);
        }

        // Records one frame of clip `s` per step, frames f000..f(frames-1) in a new
        // folder under the tour's clips folder.
        private void ClipStep(TourShot s)
        {
            // Runs only before the first frame of a clip, because tourFrame is above zero after
            // every saved frame until the clip ends.
            if (tourFrame == 0 && !tourCam.enabled)
            {
                clipDir = Path.Combine(tourDir, "clips", $"{tourIndex:00}_{s.name}");
                Directory.CreateDirectory(clipDir);
                // Big clips render at 960x540, others at 640x360.
                tourCam.targetTexture = s.big ? clipRtBig : clipRt;
                clipNextFrameAt = Time.time; // first frame right away
                if (s.audio) ClipAudioStart();
            }
            if (!tourCam.enabled)
            {
                // Waits for the frame's planned time; between frames the camera stays off.
                if (Time.time < clipNextFrameAt) return;
                AimTourShot(s, out var pos, out var look);
                tourCam.transform.position = pos;
                tourCam.transform.rotation = Quaternion.LookRotation(look - pos);
                tourCam.enabled = true;
                // Adding gap to the planned time keeps frame spacing steady; if that leaves the
                // schedule more than 0.5 s behind, it restarts from now instead of firing a burst
                // of late frames. E.g. gap 0.1, plan 10.0, now 10.8: 10.1 < 10.3, so the plan
                // becomes 10.8.
                clipNextFrameAt += s.gap;
                if (clipNextFrameAt < Time.time - 0.5f) clipNextFrameAt = Time.time;
                return;
            }
            var prev = RenderTexture.active;
            var rt = s.big ? clipRtBig : clipRt;
            var tex = s.big ? clipTexBig : clipTex;
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            tourCam.enabled = false;
            // Frames are numbered f000, f001 and so on in the clip's own folder.
            SaveJpg(tex, Path.Combine(clipDir, $"f{tourFrame:000}.jpg"), 82);
            if (s.audio) ClipAudioFrame(tourFrame);
            tourFrame++;
            if (tourFrame >= s.frames)
            {
                // Stops audio into the clip folder and returns the camera to the still-photo
                // target before the next shot.
                if (s.audio) ClipAudioStop(clipDir);
                tourFrame = 0;
                tourIndex++;
                tourNextAt = Time.time + 0.10f;
                tourCam.targetTexture = tourRt;
                if (tourIndex >= tourShots.Count) FinishTour("done");
            }
        }

        // How many visible people a straight line from cam to target crosses.
        private float PeopleInView(Vector3 target, Vector3 cam, Transform followed)
        {
            // Scores how much of the sight line from cam to target is covered by people: zero
            // means clear, and higher values mean more or closer obstruction.
            float n = 0f;
            var to = target - cam;
            var dist = to.magnitude;
            if (dist < 0.01f) return 0f;
            var dir = to / dist;
            foreach (var p in clubPeople) // ALL people, not only the toilet line
            {
                if (p.holder == null || p.holder == followed || !p.holder.gameObject.activeInHierarchy) continue;
                // Never count the person we are filming as "in the way".
                if (followed != null && followed.IsChildOf(p.holder)) continue;
                foreach (var t in new[] { p.head, p.chest, p.hips })
                {
                    if (t == null) continue;
                    var tt = Vector3.Dot(t.position - cam, dir);
                    // Ignores body points less than 0.1 m in front of the camera or within 0.3 m
                    // of the target.
                    if (tt < 0.1f || tt > dist - 0.3f) continue; // behind us or behind the target
                    // A body point within 0.25 m of the line adds 1 plus its share of the
                    // remaining distance, so blockers near the camera weigh up to 2. E.g. dist 2,
                    // tt 0.5 adds 1.75.
                    if ((cam + dir * tt - t.position).magnitude < 0.25f) n += 1f + (dist - tt) / dist;
                }
            }
            return n;
        }

        /// <summary>
        /// Three cases: with no follow the stored pos and look are used; with aimOnly the camera
        /// stays put and turns toward the person; otherwise the camera orbits the person to find a
        /// clear view.
        /// </summary>
        private void AimTourShot(TourShot s, out Vector3 pos, out Vector3 look)
        {
            pos = s.pos;
            look = s.look;
            if (s.aimOnly && s.follow != null)
            {
                look = s.follow.position + Vector3.up * s.look.y;
            }
            else if (s.follow != null)
            {
                var f = s.follow.forward;
                f.y = 0f;
                // A nearly vertical forward has no usable horizontal part, so world forward is
                // used instead.
                if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
                f.Normalize();
                var side = Vector3.Cross(Vector3.up, f); // horizontal, to the person's right
                var lookAt = s.follow.position + Vector3.up * 1.1f;
                // Default pose if every candidate is blocked by geometry: 2 m in front, at 1.5 m
                // height.
                pos = lookAt + f * 2.0f + Vector3.up * 0.4f;

                float bestN = float.MaxValue;
                // The candidates run front, front diagonals, sides, back diagonals, then back; a
                // tie keeps the earlier one because the test is strictly less.
                foreach (var r in new[] { f, (f + side).normalized, (f - side).normalized,
                        side, -side, (-f + side).normalized, -f, (-f - side).normalized })
                {
                    var cam = lookAt + r * 2.0f + Vector3.up * 0.4f;
                    // Skips candidates whose line from the target is cut by any collider.
                    if (Physics.Linecast(lookAt, cam, ~0, QueryTriggerInteraction.Ignore)) continue;
                    // count EVERY person our line of sight crosses, not only those in the
                    // toilet line
                    float n = PeopleInView(lookAt, cam, s.follow);
                    if (n < bestN) { bestN = n; pos = cam; }
                    // The first candidate with nobody in the way ends the search.
                    if (n <= 0) break;
                }
                look = lookAt;
                // The camera holds one pose through a clip: re-test that pose each frame and
                // only look again when it stops being a view.
                if (s.clip)
                {
                    // Keeps the stored pose only for the same shot and person, while the person
                    // stays within 1.5 m of where it was chosen and no geometry cuts the line.
                    bool reuse = aimFixedIndex == tourIndex && aimFixedFor == s.follow
                        && (lookAt - aimFixedC).magnitude < 1.5f
                        && !Physics.Linecast(lookAt, aimFixedPos, ~0, QueryTriggerInteraction.Ignore);
                    // A person walking BETWEEN the pose and the target cuts the shot.
                    bool blocked = reuse && PeopleInView(lookAt, aimFixedPos, s.follow) > 0f;
                    if (blocked)  // hold a few frames before giving up the pose
                    {
                        if (aimBlockedSince < 0f) aimBlockedSince = Time.time;
                    }
                    else aimBlockedSince = -1f;
                    // The pose is dropped only after people have blocked it for more than 0.6 s in
                    // a row; this frame then uses the freshly searched position.
                    if (reuse && aimBlockedSince > 0f && Time.time - aimBlockedSince > 0.6f) { reuse = false; aimBlockedSince = -1f; }
                    if (reuse) pos = aimFixedPos;
                    else { aimFixedIndex = tourIndex; aimFixedFor = s.follow; aimFixedPos = pos; aimFixedC = lookAt; }
                }
            }
        }

        /// <summary>
        /// Weight estimates seconds: clips take their length times 1.1 plus 0.3, e.g. 150 frames at
        /// 0.1 gives 16.8, and stills count 1.2.
        /// </summary>
        private static float TourWeight(TourShot s) => s.clip ? s.frames * s.gap * 1.1f + 0.3f : 1.2f;

        private void TourProgress()
        {
            // Does nothing when no tour is running, since tourIndex is -1 then.
            if (tourIndex < 0 || tourIndex >= tourShots.Count) return;
            float total = 0f, done = 0f;
            for (int i = 0; i < tourShots.Count; i++)
            {
                var w = TourWeight(tourShots[i]);
                total += w;
                if (i < tourIndex) done += w;
                else if (i == tourIndex) done += w * Mathf.Clamp01((float)tourFrame / (tourShots[i].clip ? tourShots[i].frames : TourFrames));
            }
            // Capped at 99 so only FinishTour prints 100%.
            int pct = Mathf.Clamp(Mathf.FloorToInt(100f * done / Mathf.Max(0.01f, total)), 0, 99);
            // Logs only when the percentage enters a new 5% band; 37 after 35 stays silent.
            if (pct / 5 == tourLastPct / 5 && tourLastPct >= 0) return;
            tourLastPct = pct;
            float elapsed = Time.realtimeSinceStartup - tourStartedAt;
            // Once more than 0.5 weight is done, remaining time is elapsed real time scaled by
            // remaining over done, e.g. 40 s for 25 of 100 gives 120 s, shown "2:00"; before that
            // the remaining weight is used as seconds.
            float left = done > 0.5f ? elapsed * (total - done) / done : (total - done);
            // Each # stands for 5%, in a 20-character bar.
            int width = pct / 5;
            string bar = new string('#', width) + new string('.', 20 - width);
            string phase = tourShots[tourIndex].clip ? "recording clips" : "taking photos";
            LoggerInstance.Msg($"TOUR: [{bar}] {pct,3}% - {phase} - about {(int)(left / 60f)}:{(int)(left % 60f):00} left");
        }

        private void FinishTour(string why)
        {
            if (tourCam != null)
            {
                tourCam.enabled = false;
                tourCam.targetTexture = tourRt;
            }
            // Stops clip audio whenever a clip folder has been set, including when the tour ends
            // mid-clip.
            if (clipDir != null) ClipAudioStop(clipDir);
            aimFixedIndex = -1; aimBlockedSince = -1f;
            if (tourFpsCount > 0) tourReport.AppendLine($"FPS during the tour: {tourFpsSum / tourFpsCount:F0}");
            tourReport.AppendLine($"Tour {why}.");
            // Errors writing the report are ignored.
            try { if (tourDir != null) File.WriteAllText(Path.Combine(tourDir, "report.txt"), tourReport.ToString()); }
            catch { }
            if (why == "done") LoggerInstance.Msg($"TOUR: [####################] 100% - done");
            LoggerInstance.Msg($"TOUR: {why} ({tourIndex} of {tourShots.Count} views) - report.txt in {tourDir}");
            // -1 marks that no tour is running.
            tourIndex = -1;
        }

        // interior-local point -> world
        private void Shot(string name, Transform root, Vector3 pos, Vector3 look)
        {
            // The points are converted when the shot is added; with no follow, AimTourShot uses
            // them unchanged.
            tourShots.Add(new TourShot { name = name, pos = root.TransformPoint(pos), look = root.TransformPoint(look) });
        }

        private void AddGenericTourShots(Transform root)
        {
            // generic: four framing views across the building's own renderers
            var bounds = new Bounds(root.position, Vector3.one);
            // Bounds start as a 1 m cube at the root and grow to cover every child renderer.
            foreach (var r in root.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(r.bounds);
            Vector3 c = bounds.center, e = bounds.extents * 0.8f;
            int i = 0;
            // Four corners at 80% of the extents, walked around in order, each at 1.7 m above the
            // bounds floor and aimed at the centre 1 m above the floor.
            foreach (var sgn in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                tourShots.Add(new TourShot
                {
                    name = $"corner{i++}",
                    pos = new Vector3(c.x + sgn.x * e.x, bounds.min.y + 1.7f, c.z + sgn.y * e.z),
                    look = new Vector3(c.x, bounds.min.y + 1f, c.z),
                });
        }

        private void AddClubTourShots(Transform root)
        {
            // ---- fixed views ----------------
            Shot("foyer_cloak", root, new Vector3(0.50f, 1.7f, 0.70f), new Vector3(-2.6f, 1.2f, 2.6f));
            // All club coordinates are interior-local and are converted through root by Shot.
            var hallCam = new Vector3(3.8f, 2.7f, 6.0f);
            Shot("hall_overview", root, hallCam, new Vector3(-3.0f, 1.0f, 13f));
            // along the back wall
            Shot("back_wall", root, new Vector3(-2.0f, 1.8f, 11.5f), new Vector3(-2.0f, 1.2f, 5.5f));
            Shot("bar_tenders", root, new Vector3(-7.5f, 1.75f, 7.2f), new Vector3(-10.4f, 1.2f, 11f));
            Shot("bar_stools", root, new Vector3(-6.8f, 1.6f, 13.8f), new Vector3(-8.75f, 0.9f, 10.5f));
            Shot("dj_view", root, new Vector3(-2.0f, 2.3f, 16.4f), new Vector3(-2.0f, 1.0f, 9.0f));
            Shot("dance_front", root, new Vector3(-2.0f, 1.7f, 9.3f), new Vector3(-2.0f, 1.3f, 15f));
            Shot("lounge", root, new Vector3(-7.8f, 1.7f, 15.4f), new Vector3(-11f, 0.7f, 19f));
            Shot("smoking_room", root, new Vector3(7.8f, 1.7f, 14.6f), new Vector3(10.5f, 1.0f, 17.5f));
            Shot("smoking_deco", root, new Vector3(6.2f, 1.7f, 15.0f), new Vector3(11f, 2.0f, 19.9f));
            Shot("ramp", root, new Vector3(4.2f, 2.1f, 7.2f), new Vector3(9.1f, 1.0f, 10f));
            // Side-on, at chest height.
            Shot("ramp_side", root, new Vector3(9.1f, 1.6f, 5.6f), new Vector3(9.1f, 0.8f, 8.5f));
            Shot("ramp_sitters", root, new Vector3(4.6f, 2.0f, 6.0f), new Vector3(6f, 1.4f, 7f));
            Shot("ramp_table_top", root, new Vector3(10f, 1.55f, 12.75f), new Vector3(9.3f, 1.05f, 12.1f));
            Shot("ramp_table_board", root, new Vector3(10.6f, 0.9f, 12.4f), new Vector3(9.65f, 0.45f, 12.10f));
            Shot("ramp_bin", root, new Vector3(11.4f, 1.3f, 12f), new Vector3(12.3f, 0.6f, 11.3f));
            Shot("smoking_pendant", root, new Vector3(8.4f, 1.3f, 17.4f), new Vector3(9.0f, 2.0f, 18.45f));
            Shot("lost_found", root, new Vector3(-1.9f, 1.75f, 3.2f), new Vector3(-3.05f, 1.1f, 3.5f));
            Shot("urinals", root, new Vector3(8.4f, 1.6f, 3.0f), new Vector3(10.8f, 0.9f, 2.9f));
            Shot("women_wc", root, new Vector3(5.2f, 1.75f, 4.6f), new Vector3(6.5f, 1f, 2.2f));
            Shot("women_stalls", root, new Vector3(6.6f, 1.8f, 4.5f), new Vector3(4.6f, 0.8f, 1f));
            Shot("men_wc", root, new Vector3(8.0f, 1.75f, 4.6f), new Vector3(10.2f, 1f, 1.2f));
            // ---- people + queue ----
            Shot("queue_door_inside", root, new Vector3(0f, 1.7f, 4.4f), new Vector3(0f, 1.3f, 0.3f));
            // One still per distinct tag: the role, plus the move for dancers and ts for waiters,
            // so only the first active person with a given tag is photographed.
            var done = new HashSet<string>();
            foreach (var p in clubPeople)
            {
                if (p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
                var tag = p.role + (p.role == "dancer" ? "_m" + p.move : "") + (p.role == "waiter" ? "_t" + p.ts : "");
                if (!done.Add(tag)) continue;
                // With follow set and aimOnly false, AimTourShot orbits this person to find a
                // clear view.
                tourShots.Add(new TourShot { name = "person_" + tag, follow = p.holder });
            }
            // Clips run after the stills.
            var clips = new List<TourShot>();
            // Focus clips come first among the clips.
            AddFocusClips(root, clips);
            // Only person stills have follow set; each one except skater and bar also becomes a
            // 36-frame clip of the same person.
            foreach (var sh in tourShots)
                if (sh.follow != null && sh.name != "person_skater" && sh.name != "person_bar")
                    clips.Add(new TourShot { name = sh.name.Replace("person_", "clip_"), follow = sh.follow, clip = true, frames = 36 });
            // ---- people-motion takes ----
            foreach (var (n, pos, look) in new[] {
                ("clip_bar", new Vector3(-7.5f, 1.75f, 9f), new Vector3(-10f, 1.1f, 10.5f)),
                ("clip_dj", new Vector3(-2f, 2f, 14.6f), new Vector3(-2f, 1.4f, 17.3f)),
                ("clip_dancefloor", new Vector3(2.5f, 2.2f, 8f), new Vector3(-2.5f, 1.0f, 12.5f)),
                ("clip_ramp", new Vector3(4.2f, 2.1f, 7.2f), new Vector3(9.1f, 1.0f, 9.5f)),
                ("clip_smoking", new Vector3(7.6f, 1.6f, 14.3f), new Vector3(9.4f, 1.3f, 15.8f)),
                ("clip_lounge", new Vector3(-7.8f, 1.7f, 15.4f), new Vector3(-11f, 0.7f, 19f)),
                })
                clips.Add(new TourShot { name = n, pos = root.TransformPoint(pos), look = root.TransformPoint(look), clip = true });
            // Appending the clips last makes every still run before any clip.
            tourShots.AddRange(clips);
        }
    }
}
