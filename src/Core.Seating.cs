using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppFishNet.Object.Synchronizing;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Clothing;
using Il2CppScheduleOne.AvatarFramework.Customization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.DrugTrade;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Music;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SyroNor
{
    public partial class Core : MelonLoader.MelonMod
    {
        // The lowest point of the body's baked meshes below the hips: from..to along
        // forward, at most maxSide across, between 45 cm under and 10 cm over the hips
        static float LowestUnderSeat(Transform root, Vector3 hips, Vector3 forward, float from = -0.15f, float to = 0.25f, float maxSide = 0.18f)
        {
            // Only the horizontal heading counts. A forward pointing straight up or down has none,
            // so nothing is measured.
            forward.y = 0;
            if (forward.sqrMagnitude < 0.0001f) return float.NaN;
            forward.Normalize();
            // This is a horizontal perpendicular to forward. Only its absolute dot product is
            // used, so its sign does not matter.
            Vector3 left = new Vector3(forward.z, 0, -forward.x);
            // One shared mesh is baked into for every renderer and every call, so no mesh is
            // created per measurement.
            if (seatFitMesh == null) seatFitMesh = new Mesh();
            float lowest = float.PositiveInfinity;
            foreach (var skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (skin == null || !skin.enabled || skin.sharedMesh == null) continue;
                // BakeMesh reads the pose that is rendered right now
                try { skin.BakeMesh(seatFitMesh); }
                catch { continue; }
                // This matrix places the baked vertices by position and rotation only. The debug
                // line prints lossyScale so the two can be compared.
                Matrix4x4 matrix = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                Il2CppStructArray<Vector3> verts = seatFitMesh.vertices;
                if (seatFitDebug != null) // the body's span, to see that it is there at all
                {
                    Vector3 nearV = Vector3.positiveInfinity, farV = Vector3.negativeInfinity;
                    foreach (Vector3 v in verts)
                    {
                        Vector3 w = matrix.MultiplyPoint3x4(v);
                        nearV = Vector3.Min(nearV, w);
                        farV = Vector3.Max(farV, w);
                    }
                    seatFitDebug.Append($" [{skin.name}: {verts.Length} v, scale {skin.transform.lossyScale.x:F2}, x {nearV.x - hips.x:F2}..{farV.x - hips.x:F2} y {nearV.y - hips.y:F2}..{farV.y - hips.y:F2} z {nearV.z - hips.z:F2}..{farV.z - hips.z:F2}]");
                }
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 p = matrix.MultiplyPoint3x4(verts[i]);
                    // Only vertices between 45 cm under and 10 cm over the hips count. Anything
                    // else is legs hanging down or the upper body.
                    if (p.y > hips.y + 0.10f || p.y < hips.y - 0.45f) continue;
                    Vector3 d = p - hips;
                    d.y = 0;
                    float along = Vector3.Dot(d, forward);
                    if (along < from || along > to || Mathf.Abs(Vector3.Dot(d, left)) > maxSide) continue;
                    if (p.y < lowest) lowest = p.y;
                }
            }
            // NaN when no vertex fell in the window. All callers check for it.
            return float.IsInfinity(lowest) ? float.NaN : lowest;
        }

        // How far the body is above the seat: under the hips against the top and,
        // where the seat has a front edge, under the thighs against that edge
        static float SeatGap(Transform root, Vector3 hips, Vector3 forward, float top, float edgeTop)
        {
            // Without a front edge, one window from 15 cm behind to 25 cm ahead of the hips is
            // measured against the top.
            if (float.IsNaN(edgeTop))
            {
                float lowest = LowestUnderSeat(root, hips, forward, -0.15f);
                return float.IsNaN(lowest) ? float.NaN : lowest - top;
            }
            // Under the hips against the top, in front of them against the edge
            float under = LowestUnderSeat(root, hips, forward, -0.15f, 0.07f);
            float front = LowestUnderSeat(root, hips, forward, 0.07f, 0.2f);
            if (float.IsNaN(under) && float.IsNaN(front)) return float.NaN;
            // A window with no vertices counts as float.MaxValue, so the other one decides. With
            // the hips 3 cm over the top and the thighs 1 cm over the edge, the gap is 1 cm. A
            // negative gap means the body sinks into the seat.
            return Mathf.Min(float.IsNaN(under) ? float.MaxValue : under - top, float.IsNaN(front) ? float.MaxValue : front - edgeTop);
        }

        // Settles a seated body onto its seat: once the animation has settled, the gap
        // is measured and the hips target moved, then it is checked once more
        void FitSeat(ClubPerson p)
        {
            // seatFit counts the passes: 0 is the correction, 1 is the check, 2 means done.
            // seatFitAt 0 means no pass is scheduled yet.
            if (float.IsNaN(p.seatTop) || p.seatFit >= 2 || !p.anchorHips || p.hips == null || p.holder.parent == null) return;
            if (p.seatFitAt == 0)
            {
                p.seatFitAt = Time.time + 2f; // give the animation a moment to settle in
                return;
            }
            if (Time.time < p.seatFitAt) return;
            // LowestUnderSeat appends to this static builder, so it must be set before measuring
            // and cleared after logging.
            seatFitDebug = Tune("seat.debug", 0) > 0 ? new StringBuilder() : null;
            // A sleeper is measured along its length, from 1 m behind to 95 cm ahead,
            // up to 0.35 to either side
            float gap = p.role == "sleeper"
                ? LowestUnderSeat(p.holder, p.hips.position, p.holder.parent.TransformDirection(Vector3.left),
                    -1f, 0.95f, 0.35f) - p.holder.parent.TransformPoint(new Vector3(0, p.seatTop, 0)).y
                : SeatGap(p.holder, p.hips.position, p.holder.forward,
                    p.holder.parent.TransformPoint(new Vector3(0, p.seatTop, 0)).y,
                    float.IsNaN(p.seatEdgeTop) ? float.NaN : p.holder.parent.TransformPoint(new Vector3(0, p.seatEdgeTop, 0)).y);
            if (seatFitDebug != null)
            {
                LoggerInstance.Msg($"Nightclub: seat fit {p.sourceName} meshes (relative to the hips, forward {p.holder.forward.x:F2},{p.holder.forward.z:F2}):{seatFitDebug}");
                seatFitDebug = null;
            }
            // When no body is found under the hips, this person is never tried again.
            if (float.IsNaN(gap))
            {
                p.seatFit = 2;
                LoggerInstance.Msg($"Nightclub: seat fit {p.sourceName} - no body found under the hips");
                return;
            }
            if (p.seatFit == 0)
            {
                // The hips move by the wanted clearance minus the measured gap. A gap of 3 cm with
                // the default 0.005 lowers them 2.5 cm. The move is never more than 8 cm down, and
                // never more up than 0.2.
                float delta = Mathf.Clamp(Tune("seat.clear", 0.005f) - gap, -0.08f, 0.2f);
                p.hipsTarget.y += delta;
                LoggerInstance.Msg($"Nightclub: seat fit {p.sourceName} ({p.role}) - the body was {gap * 100f:F1} cm off the surface, hips moved {delta * 100f:F1} cm");
            }
            else LoggerInstance.Msg($"Nightclub: seat fit {p.sourceName} ({p.role}) - check: {gap * 100f:F1} cm over the surface");
            // The second pass only logs. The next pass finds seatFit at 2 and stops.
            p.seatFit++;
            p.seatFitAt = Time.time + 2f;
        }
        static string AutoStartFile => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, UiName, "autostart.txt");

        // Restarting is not available in the public build
        void RestartGame(string then)
        {
            LoggerInstance.Msg("RESTART: not in the public build");
        }

        // The developer's own: load the last play at game start, go into the nightclub,
        // with no menu stood in the way. A stale autostart.txt (> 10 min) is removed
        void UpdateAutoStart()
        {
            if (!DevMode) return;
            // Checked at most once a second. unscaledTime keeps the checks going while the game is
            // paused.
            if (Time.unscaledTime < autoCheckAt) return;
            autoCheckAt = Time.unscaledTime + 1f;
            try
            {
                if (!File.Exists(AutoStartFile)) { autoStage = 0; return; }
                // Age is only checked while idle, so a run that is already under way is not
                // deleted halfway.
                if (autoStage == 0 && (DateTime.UtcNow - File.GetLastWriteTimeUtc(AutoStartFile)).TotalMinutes > 10)
                {
                    LoggerInstance.Msg("AUTO START: an old autostart.txt was ignored and removed.");
                    File.Delete(AutoStartFile);
                    return;
                }
                // autoStage: 0 idle, 1 load requested, 2 waiting in the save, 3 in the club
                // waiting to run the mode.
                if (!Singleton<LoadManager>.InstanceExists) return;
                var load = Singleton<LoadManager>.Instance;
                bool inGame = load.IsGameLoaded && PlayerSingleton<PlayerMovement>.InstanceExists;
                if (!inGame)
                {
                    // a few seconds for the game to come up
                    if (autoStage == 0 && !load.IsLoading && Time.realtimeSinceStartup > 15 && LoadManager.LastPlayedGame != null)
                    {
                        autoStage = 1;
                        LoggerInstance.Msg("AUTO START: continuing the last played save...");
                        load.StartGame(LoadManager.LastPlayedGame, false, true);
                    }
                    return;
                }
                // in the save: a little for the scene and the doors to be up
                if (autoStage < 2)
                {
                    autoStage = 2;
                    autoAt = Time.time + 12f;
                    return;
                }
                // Entering waits 12 s and also for doorsFound, since the club is found through the
                // building list.
                if (autoStage == 2 && Time.time > autoAt && doorsFound)
                {
                    var club = buildings.Find(b => b.GameName == "Nightclub");
                    if (club == null)
                    {
                        LoggerInstance.Warning("AUTO START: no nightclub.");
                        File.Delete(AutoStartFile);
                        return;
                    }
                    if (current != club) Enter(club);
                    autoStage = 3;
                    autoAt = Time.time + 25f;
                    LoggerInstance.Msg("AUTO START: in the nightclub.");
                    return;
                }
                if (autoStage == 3 && Time.time > autoAt)
                {
                    // The file is read for its mode and deleted before the mode runs, so one file
                    // starts one run.
                    string mode = File.ReadAllText(AutoStartFile).Trim().ToLowerInvariant();
                    File.Delete(AutoStartFile);
                    autoStage = 0;
                    LoggerInstance.Msg("AUTO START: ready (" + mode + ").");
                    if (mode == "qa") StartQa();
                    else if ((mode == "focus" || mode == "full") && current != null) { tourFocusOnly = mode == "focus"; StartTour(current); }
                    else if (mode.StartsWith("film ") && current != null) { filmRole = mode.Substring(5).Trim(); StartTour(current); }
                    else if (mode == "follow" || mode.StartsWith("follow ")) StartFollow(mode.Substring(6));
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("AUTO START: " + ex.Message);
                // After a failure the next check waits 10 s instead of 1.
                autoCheckAt = Time.unscaledTime + 10f;
            }
        }

        public override void OnApplicationQuit()
        {
        }

        // === Seats =====================================================
        // There is no animation for sitting anywhere, so the player is pinned: a spot
        // on a sofa, a row of chairs or the VIP sofa, pose locked to the seat while
        // there. The camera orbits the seat; Space gets up

        void AddSeat(Transform group, Vector3 localCenter, float range, Vector3 zoneSize, params Vector3[] exits)
        {
            AddSeatAt(building != null ? building.SeatHipHeight : 0.58f, group, localCenter, range, zoneSize, exits);
        }

        SeatSpot AddSeatAt(float hipHeight, Transform group, Vector3 localCenter, float range, Vector3 zoneSize, params Vector3[] exits)
        {
            var spot = new SeatSpot { range = range, exits = exits, hipHeight = hipHeight };
            var origin = new GameObject("SitPoint").transform;
            origin.SetParent(group, false);
            origin.localPosition = localCenter;
            spot.seat = origin;
            // Every collider of the group, inactive ones included, is turned off while seated so
            // the capsule can settle onto the seat. The sit zone is added too, so it gives no
            // prompt while seated.
            foreach (var c in group.GetComponentsInChildren<Collider>(true)) spot.colliders.Add(c); // off while sat on
            var sit = Zone(group, "SitZone", localCenter + new Vector3(0, hipHeight - 0.08f, 0), zoneSize, "Sit", () => SitDown(spot), 2.5f);
            spot.colliders.Add(sit.GetComponent<Collider>());
            return spot;
        }

        void SitDown(SeatSpot s)
        {
            if (sitting || kneeling) return;
            var player = PlayerSingleton<PlayerMovement>.Instance;
            Vector3 local = s.seat.InverseTransformPoint(player.transform.position);
            // The seat spot follows the player's position along the row, kept within range of the
            // centre.
            float sx = Mathf.Clamp(local.x, -s.range, s.range);
            if (SeatTaken(s.seat.TransformPoint(new Vector3(sx, 0, 0))))
            {
                // a body is on that seat - take the nearest free spot along the row
                float free = float.NaN;
                // The search steps outward in 5 cm steps on both sides at once, up to the full row
                // length plus one step; with a range of 0.6 that is up to 1.25 m. The break only
                // leaves the inner pair, and the loop condition ends the outer loop once a spot is
                // found.
                for (float o = 0.05f; o <= 2f * s.range + 0.05f && float.IsNaN(free); o += 0.05f)
                    foreach (float t in new[] { sx + o, sx - o })
                        if (t >= -s.range && t <= s.range && !SeatTaken(s.seat.TransformPoint(new Vector3(t, 0, 0))))
                        {
                            free = t;
                            break;
                        }
                // A full row does nothing. The player stays standing.
                if (float.IsNaN(free)) return;
                sx = free;
            }
            Vector3 sat = s.seat.TransformPoint(new Vector3(sx, 0, 0));
            Quaternion rot = Quaternion.LookRotation(s.seat.forward);
            foreach (var c in s.colliders) if (c != null) c.enabled = false;
            player.Teleport(sat + Vector3.up * 1.1f, rot, false); // capsule controller: settles onto the seat
            player.CanMove = false;
            // Fixed framing: orbit around the seat rather than following the moving
            // avatar; orbit control starts after a short settle
            sitOrbitCenter = sat + Vector3.up * (s.hipHeight + 0.35f);
            Vector3 camDir = Vector3.Cross(Vector3.up, s.seat.forward);
            Vector3 sitCam = sitOrbitCenter - s.seat.forward * 1.7f + camDir * 0.6f + Vector3.up * 0.55f;
            PlayerSingleton<PlayerCamera>.Instance.OverrideTransform(sitCam, Quaternion.LookRotation(sitOrbitCenter - sitCam), 0.6f, true);
            Vector3 fromOrbit = (sitCam - sitOrbitCenter).normalized;
            camDistance = Vector3.Distance(sitCam, sitOrbitCenter);
            // Pitch and yaw are taken from where the override put the camera, so orbiting starts
            // from that view. Orbit control starts 0.65 s later.
            camPitch = Mathf.Asin(fromOrbit.y) * Mathf.Rad2Deg;
            camYaw = Mathf.Atan2(-fromOrbit.x, -fromOrbit.z) * Mathf.Rad2Deg;
            orbitFrom = Time.time + 0.65f;
            sitting = true;
            currentSeat = s;
            seatHipY = sat.y + s.hipHeight;
            // Seats without surfaceUp are never fitted.
            sitFitStage = float.IsNaN(s.surfaceUp) ? 2 : 0;
            sitFitAt = Time.time + 1f; // let the pose and its clothes settle first
            seatPoint = sat;
            seatRotation = rot;
            var localPlayer = Player.Local;
            if (localPlayer != null && localPlayer.Avatar != null)
            {
                // The avatar's local pose is saved here and put back in StandUp.
                savedAvatarPos = localPlayer.Avatar.transform.localPosition;
                savedAvatarRot = localPlayer.Avatar.transform.localRotation;
                SetSittingPose(true);
            }
            // show the body to the orbit camera
            if (localPlayer != null) localPlayer.SetThirdPersonMeshesVisibility(true);
            if (PlayerSingleton<PlayerInventory>.InstanceExists) PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(false);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = false;
            sitInputFrom = Time.time + 0.4f; // don't treat the sit key as stand
        }

        void StandUp()
        {
            if (!sitting) return;
            sitting = false;
            sitFirstPerson = false;
            var s = currentSeat;
            currentSeat = null;
            // -1 cancels any pending look-enable and orbit start.
            enableLookAt = orbitFrom = -1;
            if (Player.Local != null) Player.Local.SetThirdPersonMeshesVisibility(false);
            if (PlayerSingleton<PlayerInventory>.InstanceExists) PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(true);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = true;
            PlayerSingleton<PlayerCamera>.Instance.StopTransformOverride(0.4f, true, true);
            var player = PlayerSingleton<PlayerMovement>.Instance;
            SetSittingPose(false);
            if (Player.Local != null && Player.Local.Avatar != null)
            {
                Player.Local.Avatar.transform.localPosition = savedAvatarPos;
                Player.Local.Avatar.transform.localRotation = savedAvatarRot;
            }
            // The seat's colliders come back before the exit search, so the seat itself is not
            // taken for a free spot.
            if (s != null) foreach (var c in s.colliders) if (c != null) c.enabled = true;
            // The nearest exit spot may be occupied or off the map (sofa against a
            // wall) - take an exit at a standable, free spot instead, so the player never
            // lands in the floor or on a body
            if (s != null && s.exits != null && s.exits.Length > 0)
            {
                // First the exit closest to the player is taken. The fallback search runs only
                // when that one is blocked.
                Vector3 spot = s.seat.TransformPoint(s.exits[0]);
                foreach (Vector3 e in s.exits)
                {
                    Vector3 w = s.seat.TransformPoint(e);
                    if (Vector3.Distance(w, player.transform.position) < Vector3.Distance(spot, player.transform.position)) spot = w;
                }
                if (!StandSpotFree(spot))
                {
                    Vector3 exit = s.exits[0];
                    float ex = s.seat.InverseTransformPoint(player.transform.position).x;
                    bool found = false;
                    // The exit depth is tried at full, 0.6 and 1.4. If nothing is free, the
                    // nearest exit is used anyway.
                    foreach (float depth in new[] { 1f, 0.6f, 1.4f })
                    {
                        // search outward from straight ahead, alternating sides
                        for (int k = 0; k <= 16 && !found; k++)
                        {
                            // The offset runs 0, -0.4, +0.4, -0.8, +0.8 and so on up to +3.2 m at
                            // k = 16, so spots straight ahead are tried before those further along
                            // the seat.
                            float off = (k + 1) / 2 * 0.4f * ((k % 2 == 0) ? 1f : -1f);
                            Vector3 cand = s.seat.TransformPoint(new Vector3(ex + off, exit.y, exit.z * depth));
                            if (StandSpotFree(cand)) { spot = cand; found = true; }
                        }
                        if (found) break;
                    }
                }
                player.Teleport(spot + Vector3.up * 1.1f, player.transform.rotation, false);
            }
            player.CanMove = true;
        }

        // Ground to stand on after getting up: a floor has to be there (not over a
        // ledge or off the map), not clipped into furniture or the wall,
        // clear of bodies, and at the player's level
        static bool StandSpotFree(Vector3 p)
        {
            // The ray finds floor from 0.9 m above to 0.7 m below the spot, on all layers,
            // ignoring triggers.
            if (!Physics.Raycast(p + Vector3.up * 0.9f, Vector3.down, out RaycastHit hit, 1.6f, ~0, QueryTriggerInteraction.Ignore)) return false;
            if (Mathf.Abs(hit.point.y - p.y) > 0.3f) return false;
            // The capsule's lowest point is 16 cm over the floor, so the floor itself is not
            // counted as a hit.
            return !Physics.CheckCapsule(hit.point + Vector3.up * 0.48f, hit.point + Vector3.up * 1.5f, 0.32f, ~0, QueryTriggerInteraction.Ignore);
        }

        void SetSittingPose(bool sit)
        {
            var inst = Player.Local;
            if (inst == null || inst.Avatar == null) return;
            var anim = inst.Avatar.GetComponentInChildren<Animator>(true);
            if (anim != null) anim.SetBool(AvatarAnimationId.SITTING, sit);
            // ApplySittingPose calls this every frame, so the pin is applied again each frame.
            if (sit) PinSitter(inst.Avatar, seatPoint, seatRotation, seatHipY);
        }

        // Keeps the pose pinned while sitting and, once it has settled, fits the
        // hips onto the seat: one correction, then one check
        void ApplySittingPose()
        {
            if (!sitting) return;
            SetSittingPose(true);
            var player = Player.Local;
            // The same correction and check as FitSeat, 1 s apart. The surface offsets are
            // relative to seatPoint.y.
            if (sitFitStage < 2 && Time.time > sitFitAt && currentSeat != null && player != null && player.Avatar != null && player.Avatar.HipBone != null)
            {
                float top = seatPoint.y;
                float gap = SeatGap(player.Avatar.transform, player.Avatar.HipBone.position,
                    seatRotation * Vector3.forward, top + currentSeat.surfaceUp,
                    float.IsNaN(currentSeat.edgeUp) ? float.NaN : top + currentSeat.edgeUp);
                if (float.IsNaN(gap)) sitFitStage = 2;
                else if (sitFitStage == 0)
                {
                    float delta = Mathf.Clamp(Tune("seat.clear", 0.005f) - gap, -0.08f, 0.2f);
                    seatHipY += delta;
                    LoggerInstance.Msg($"Seat fit (player): the body was {gap * 100f:F1} cm off the surface, hips moved {delta * 100f:F1} cm");
                    sitFitStage = 1;
                }
                else
                {
                    LoggerInstance.Msg($"Seat fit (player): check - {gap * 100f:F1} cm over the surface");
                    sitFitStage = 2;
                }
                sitFitAt = Time.time + 1f;
            }
        }

        void UpdateSitting()
        {
            if (!sitting) return;
            if (enableLookAt > 0 && Time.time > enableLookAt)
            {
                enableLookAt = -1;
                PlayerSingleton<PlayerCamera>.Instance.SetCanLook(true);
            }
            // Hovering within the last 0.25 s counts as being in the sit UI, so E is not taken as
            // a view toggle then. Space is checked first and wins.
            bool inSitUi = Time.time - lastSitHover < 0.25f || openUi != null;
            if (Time.time > sitInputFrom && openUi == null && Input.GetKeyDown(KeyCode.Space)) StandUp();
            else if (Time.time > sitInputFrom && openUi == null && Input.GetKeyDown(KeyCode.E) && !inSitUi) SetSitFirstPerson(!sitFirstPerson);
        }

        void SetSitFirstPerson(bool on)
        {
            sitFirstPerson = on;
            var player = Player.Local;
            if (on)
            {
                fpYaw = seatRotation.eulerAngles.y;
                fpPitch = 4f;
                orbitFrom = Time.time; // update right away instead of waiting
                if (player != null) player.SetThirdPersonMeshesVisibility(false);
            }
            else if (player != null) player.SetThirdPersonMeshesVisibility(true);
        }
        // ================= Soft boxes ==================================
        // Sample positions along one axis of a box of half-size h: a quarter-circle
        // arc of radius r at each end, evenly spaced points between, duplicates dropped
        static List<float> SoftSamples(float h, float r, int arc = 4, int mid = 2)
        {
            var s = new List<float>();
            // Example h 0.5, r 0.1, arc 4, mid 2: -0.5, -0.492, -0.471, -0.438, -0.4, -0.133,
            // 0.133, 0.4, then the mirror up to 0.5.
            for (int k = 0; k <= arc; k++) s.Add(-h + r * (1f - Mathf.Cos(Mathf.PI / 2 * k / arc)));
            if (h - r > 0.0001f) for (int k = 1; k <= mid; k++) s.Add(-(h - r) + 2f * (h - r) * k / (mid + 1));
            for (int k = arc; k >= 0; k--) s.Add(h - r * (1f - Mathf.Cos(Mathf.PI / 2 * k / arc)));
            var plateau = new List<float>();
            // The values rise in order, so comparing with the last kept one is enough. This drops
            // the point where both arcs meet when r is almost h.
            foreach (var v in s) if (plateau.Count == 0 || Mathf.Abs(v - plateau[plateau.Count - 1]) > 0.00001f) plateau.Add(v);
            return plateau;
        }

        // A box, rounded at the corners and with gently curved faces. bulge bows every
        // face outward by that many metres across its middle, 0 stays flat. The meshes
        // are cached by size, radius, bulge and sample counts
        static Mesh SoftBoxMesh(Vector3 size, float radius, float bulge, int arcOverride = 0)
        {
            // Three decimals in the key mean sizes that differ by less than a millimetre share one
            // mesh.
            string key = size.x.ToString("0.000") + "|" + size.y.ToString("0.000") + "|" + size.z.ToString("0.000") + "|" + radius.ToString("0.000") + "|" + bulge.ToString("0.000");
            Vector3 h = size * 0.5f;
            // r stays just under the smallest half-size, so the inner box never shrinks to zero
            // along an axis.
            float r = Mathf.Min(radius, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.999f);
            // In low-poly mode small boxes get fewer samples
            float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            bool lowpoly = Tune("perf.lowpoly", 1f) > 0.5f;
            int arc = lowpoly && longest < 0.25f ? (longest >= 0.08f ? 3 : 2) : 4;
            int mid = lowpoly && longest < 0.25f ? (longest >= 0.08f ? 1 : 0) : 2;
            if (arcOverride > 0) { arc = arcOverride; mid = 0; } // a fixed arc count, no middle samples
            key += "|" + arc + mid;
            // A destroyed mesh compares equal to null in Unity, so it is built again.
            if (softMeshes.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            var axes = new List<float>[] { SoftSamples(h.x, r, arc, mid), SoftSamples(h.y, r, arc, mid), SoftSamples(h.z, r, arc, mid) };
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var indices = new List<int>();
            var uv = new List<Vector2>();
            for (int axis = 0; axis < 3; axis++)
                for (int sign = 0; sign < 2; sign++)
                {
                    float s = sign == 0 ? -1f : 1f;
                    // the other two axes, spanning this face
                    int u = axis == 0 ? 1 : (axis == 1 ? 2 : 0);
                    int w = axis == 0 ? 2 : (axis == 1 ? 0 : 1);
                    // swapped on the negative face
                    if (s < 0) { int t = u; u = w; w = t; }
                    var au = axes[u];
                    var aw = axes[w];
                    int start = vertices.Count;
                    Vector3 flatNrm = Vector3.zero; flatNrm[axis] = s;
                    foreach (float wv in aw)
                        foreach (float uvx in au)
                        {
                            Vector3 flat = Vector3.zero; flat[axis] = s * h[axis]; flat[u] = uvx; flat[w] = wv;
                            // the nearest point of the inner box, shrunk by the radius
                            Vector3 c = new Vector3(Mathf.Clamp(flat.x, -(h.x - r), h.x - r), Mathf.Clamp(flat.y, -(h.y - r), h.y - r), Mathf.Clamp(flat.z, -(h.z - r), h.z - r));
                            Vector3 radial = (flat - c);
                            // where that is a single point, the face's own direction
                            Vector3 nrm = radial.sqrMagnitude > 1e-12f ? radial.normalized : flatNrm;
                            Vector3 p = c + nrm * r;
                            // the bow: 0 at the corners of this face, max in its middle, quadratic
                            // in both directions along the face
                            float fu = uvx / h[u], fw = wv / h[w];
                            p += flatNrm * (bulge * (1f - fu * fu) * (1f - fw * fw));
                            // the normal tilted by the bow slopes along the face
                            float slopeU = bulge * (-2f * fu / h[u]) * (1f - fw * fw);
                            float slopeW = bulge * (-2f * fw / h[w]) * (1f - fu * fu);
                            Vector3 tU = Vector3.zero; tU[u] = 1f;
                            Vector3 tW = Vector3.zero; tW[w] = 1f;
                            // The tilt is scaled by how far the normal points along the face, so
                            // it is full on the flat part and fades out over the rounded edges.
                            Vector3 nOut = (nrm - (slopeU * tU + slopeW * tW) * Vector3.Dot(nrm, flatNrm)).normalized;
                            vertices.Add(p);
                            normals.Add(nOut);
                            // UVs are planar from the position, one tile every 0.6 m.
                            uv.Add(new Vector2(p[u], p[w]) / 0.6f);
                        }
                    int cols = au.Count;
                    for (int row = 0; row < aw.Count - 1; row++)
                        for (int col = 0; col < cols - 1; col++)
                        {
                            // The vertices form rows of cols. Each cell becomes two triangles.
                            int a = start + row * cols + col;
                            indices.Add(a); indices.Add(a + 1); indices.Add(a + cols);
                            indices.Add(a + 1); indices.Add(a + cols + 1); indices.Add(a + cols);
                        }
                }
            FixWinding(vertices, normals, indices);
            var mesh = new Mesh();
            mesh.name = "Soft_" + key;
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = indices.ToArray();
            mesh.RecalculateBounds();
            softMeshes[key] = mesh;
            return mesh;
        }
    }
}
