using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        // Your own dance. The first-person view is hidden, so a mocap clip plays
        // on your playermodel, with a camera that swings around you instead of
        // from behind. Toggled only, no joystick.
        private void StartPlayerDance()
        {
            Player lp = Player.Local;
            if (lp == null || lp.Avatar == null) return;
            if (!PlayerSingleton<PlayerCamera>.InstanceExists) return;

            PlayerMovement pm = PlayerSingleton<PlayerMovement>.Instance;

            playerDancing  = true;
            playerDanceKeyAt = Time.time + 0.4f;   // ignore the keypress that got us up
            playerDanceT0  = Time.time;
            playerDanceClip = null;
            playerDanceFloorY = current.Origin.y;  // the club floor — feet stay here
            pm.CanMove = false;
            lp.SetThirdPersonMeshesVisibility(true);   // shows the playermodel
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(false);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = false;

            // Spin around YOU, not around the world's origin.
            Vector3 feet = new Vector3(pm.transform.position.x, playerDanceFloorY, pm.transform.position.z);
            Vector3 fwd = pm.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);

            danceOrbitCenter = feet + Vector3.up * 0.9f;           // around the chest
            // The camera sits 2.4 m in front, 1 m to the side and 0.5 m above the chest point, so
            // it is sqrt(5.76 + 1 + 0.25) ≈ 2.65 m away at a pitch of about asin(0.5 / 2.65) ≈
            // 11°.
            Vector3 camPos = danceOrbitCenter + fwd * 2.4f + side * 1.0f + Vector3.up * 0.5f;
            PlayerSingleton<PlayerCamera>.Instance.OverrideTransform(
                camPos, Quaternion.LookRotation(danceOrbitCenter - camPos), 0.6f, true);

            Vector3 from = ((camPos - danceOrbitCenter)).normalized;
            camDistance = Vector3.Distance(camPos, danceOrbitCenter);
            // Float error can push a normalized y slightly past ±1, and Asin would then return
            // NaN. The clamp keeps it in range.
            camPitch = Mathf.Asin(Mathf.Clamp(from.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Yaw and pitch are chosen so that Quaternion.Euler(camPitch, camYaw, 0) *
            // Vector3.back equals `from`, which is how OrbitCamera rebuilds the position. A camera
            // straight in front along +Z gives from = (0,0,1), so yaw = atan2(0,-1) = 180°.
            camYaw   = Mathf.Atan2(-from.x, -from.z) * Mathf.Rad2Deg;
            // OrbitCamera ignores input and leaves the camera alone until this time.
            orbitFrom = Time.time + 0.65f;

            LoggerInstance.Msg("Player dances (" + PlayerDanceClips[playerDanceIdx] + ").");
        }

        // Putting you back means undoing four different features at once.
        private void StopPlayerDance()
        {
            if (!playerDancing) return;
            playerDancing = false;
            // -1 turns the orbit off, but only when no other mode that uses it is still active.
            if (!sitting && !kneeling && !playerWashing) orbitFrom = -1f;

            Player lp = Player.Local;
            if (lp != null) lp.SetThirdPersonMeshesVisibility(false);

            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(true);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = true;

            if (PlayerSingleton<PlayerCamera>.InstanceExists)
                PlayerSingleton<PlayerCamera>.Instance.StopTransformOverride(0.5f, true, true);
            if (PlayerSingleton<PlayerMovement>.InstanceExists)
                PlayerSingleton<PlayerMovement>.Instance.CanMove = true;

            LoggerInstance.Msg("Player stopped dancing.");
        }

        // The pose runs on the playermodel the whole time.
        private void ApplyPlayerDance()
        {
            if (!playerDancing) return;

            Player lp = Player.Local;
            Animator an = null;
            if (lp != null && lp.Avatar != null)
                an = lp.Avatar.GetComponentInChildren<Animator>(true);
            if (an == null) return;

            // The binding is made against this Animator's transform, so a new avatar needs a fresh
            // bind. A null clip, as set by RemoteDance, forces the current playerDanceIdx to
            // reload.
            if (playerDanceClip == null || playerDanceAn != an)
            {
                playerDanceClip = LoadMxClip(PlayerDanceClips[playerDanceIdx]);
                playerDanceBind = playerDanceClip != null
                    ? BindMx(playerDanceClip, an.transform) : null;
                playerDanceAn = an;
            }

            // Fade-in over 0.4 s. At 0.1 s, f = 0.25 and fade ≈ 0.16. At 0.2 s, fade = 0.5.
            float f = Mathf.Clamp01((Time.time - playerDanceT0) / 0.4f);
            float fade = f * f * (3f - 2f * f);   // smoothstep

            // bboy clips sit lower than the other dances.
            float seat = PlayerDanceClips[playerDanceIdx].Contains("bboy") ? 0.7f : 0.5f;
            ApplyMxLoop(playerDanceClip, playerDanceBind, Time.time - playerDanceT0, fade, null, true, playerDanceFloorY, seat);
        }

        // Remote command: `off` stops the dance, a number picks the clip, and
        // in the nightclub you're brought to the dance floor and start dancing.
        private void RemoteDance(string arg)
        {
            if (arg == "off") { StopPlayerDance(); return; }

            int n;
            // A number outside the list is clamped, so 99 picks the last clip and -3 the first.
            // Text that isn't a number keeps the current index.
            if (int.TryParse(arg, out n))
                playerDanceIdx = Mathf.Clamp(n, 0, PlayerDanceClips.Length - 1);

            // Outside the nightclub only the index changes. `off` was handled above and works
            // anywhere.
            if (current == null || current.GameName != "Nightclub") return;
            if (!PlayerSingleton<PlayerMovement>.InstanceExists) return;

            // Already dancing, so this only switches the clip. Clearing it reloads in
            // ApplyPlayerDance, and the new T0 restarts the clip and its 0.4 s fade-in.
            if (playerDancing)      { playerDanceClip = null; playerDanceT0 = Time.time; }
            else
            {
                // Only brought to the floor when not already on it.
                if (!OnClubDanceFloor())
                    PlayerSingleton<PlayerMovement>.Instance.Teleport(
                        current.Origin + new Vector3(-2f, 1.1f, 9.6f),
                        Quaternion.Euler(0f, 180f, 0f), false);
                StartPlayerDance();
            }
        }

        // Key hint for dancing, shown in the nightclub while no UI is open.
        private void DrawDanceHint()
        {
            if (current == null || current.GameName != "Nightclub") return;
            if (openUi != null) return;

            string tip = playerDancing     ? "LMB - next dance    G - stop"
                       : OnClubDanceFloor() && !sitting && !kneeling && !micHeld ? "G - dance"
                       : null;
            if (tip == null) return;

            // Built lazily, since GUI.skin can only be read inside OnGUI.
            if (danceHintStyle == null)
            {
                danceHintStyle = new GUIStyle(GUI.skin.label);
                danceHintStyle.fontSize = 20;
                danceHintStyle.alignment = TextAnchor.MiddleCenter;
                danceHintStyle.fontStyle = FontStyle.Bold;
                danceHintStyle.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            }
            // A 30 px band centred at 79% of the screen height. At 1080 px that is 853 px, so the
            // top is at 838 px.
            GUI.Label(new Rect(0f, Screen.height * 0.79f - 15f, Screen.width, 30f), tip, danceHintStyle);
        }

        private void StartPlayerWash(Vector3 basinWorld)
        {
            if (playerWashing || kneeling || sitting || micHeld) return;
            Player lp = Player.Local;
            if (lp == null || lp.Avatar == null) return;
            if (!PlayerSingleton<PlayerCamera>.InstanceExists) return;

            // Step up to the sink first if you're too far from it.
            if (PlayerSingleton<PlayerMovement>.InstanceExists)
            {
                PlayerMovement pm = PlayerSingleton<PlayerMovement>.Instance;
                Vector3 flat = pm.transform.position - basinWorld; flat.y = 0f;
                // Only when more than 0.7 m away horizontally. The new spot is 0.55 m from the
                // basin on your side, facing it.
                if (flat.magnitude > 0.7f)
                {
                    // The basin is recessed into the wall, so facing it puts you
                    // half IN the wall. Step away from it first — toward where you
                    // were standing — and face it from there.
                    Vector3 spot = basinWorld + flat.normalized * 0.55f;
                    RaycastHit fh;
                    // The floor height under the player is tested at the spot. If the ray finds
                    // nothing within 3 m, 1 m below the player's position is used.
                    spot.y = Physics.Raycast(pm.transform.position + Vector3.up * 0.2f, Vector3.down, out fh, 3f, ~0, QueryTriggerInteraction.Ignore)
                           ? fh.point.y : pm.transform.position.y - 1f;
                    // If the spot is taken, washing goes on from where you stand.
                    if (StandSpotFree(spot))
                        pm.Teleport(new Vector3(spot.x, pm.transform.position.y, spot.z),
                                    Quaternion.LookRotation(-flat.normalized), false);
                }
            }

            playerWashing = true;
            washStart = Time.time;
            // UpdatePlayerWash ends the wash 4.5 s from now.
            washEnd   = Time.time + 4.5f;
            washBasin = basinWorld;
            if (PlayerSingleton<PlayerMovement>.InstanceExists)
                PlayerSingleton<PlayerMovement>.Instance.CanMove = false;

            lp.SetThirdPersonMeshesVisibility(true);
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(false);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = false;

            // Over the shoulder — not over the head. You're ducked right over the
            // bowl, so behind-the-head would put the camera in the sink.
            Vector3 fromHead = Camera.main != null ? Camera.main.transform.position
                                                   : lp.transform.position + Vector3.up * 1.7f;
            Vector3 outAway = basinWorld - fromHead; outAway.y = 0f;
            // A head straight over the basin gives no horizontal direction, so the player's
            // forward is used instead.
            if (outAway.sqrMagnitude < 0.0001f) outAway = lp.transform.forward;
            outAway.Normalize();
            Vector3 ShoulderSide = Vector3.Cross(Vector3.up, outAway);

            Vector3 focus   = basinWorld + Vector3.up * 0.15f;   // bowl + headroom over it
            Vector3 standAt = fromHead   + Vector3.up * 0.1f;    // never below the head
            // Try a few spots over either shoulder and take the first one with a
            // clear line from the head; otherwise the farthest one that can be reached.
            int eye = ~((1 << LayerMask.NameToLayer("Player")) |
                        (1 << LayerMask.NameToLayer("Invisible")) | 4);
            // The ray mask skips the Player and Invisible layers and layer 2 (value 4), Unity's
            // Ignore Raycast. Candidates are tried wide-right, wide-left, near-right, near-left,
            // because Cross(up, outAway) points right.
            foreach (Vector3 o in new[] { -outAway * 0.75f + ShoulderSide * 0.6f,
                                          -outAway * 0.75f - ShoulderSide * 0.6f,
                                          -outAway * 0.6f  + ShoulderSide * 0.3f,
                                          -outAway * 0.6f  - ShoulderSide * 0.3f })
            {
                Vector3 cand = fromHead + Vector3.up * 0.15f + o;
                RaycastHit lk;
                if (!Physics.Linecast(fromHead, cand, out lk, eye, QueryTriggerInteraction.Ignore))
                { standAt = cand; break; }
                // Otherwise sit on the nearest point it hits, just in front of it.
                Vector3 inFront = fromHead + (cand - fromHead).normalized
                                * Mathf.Max(0.1f, lk.distance - 0.15f);
                if ((inFront - fromHead).magnitude > (standAt - fromHead).magnitude)
                    standAt = inFront;
            }
            PlayerSingleton<PlayerCamera>.Instance.OverrideTransform(
                standAt, Quaternion.LookRotation(focus - standAt), 0.45f, true);

            // Orbit around the point between you and the bowl, so rotating keeps
            // the sink in view instead of swinging off behind you.
            washOrbitCenter = Vector3.Lerp(focus, fromHead, 0.35f);
            Vector3 from = (standAt - washOrbitCenter).normalized;
            // Never closer than 0.6 m to the orbit centre.
            camDistance = Mathf.Max(0.6f, Vector3.Distance(standAt, washOrbitCenter));
            camPitch = Mathf.Asin(Mathf.Clamp(from.y, -1f, 1f)) * Mathf.Rad2Deg;
            camYaw   = Mathf.Atan2(-from.x, -from.z) * Mathf.Rad2Deg;
            orbitFrom = Time.time + 0.5f;

            LoggerInstance.Msg("Player washes hands.");
        }

        private void StopPlayerWash()
        {
            if (!playerWashing) return;
            playerWashing = false;
            if (!sitting && !kneeling) orbitFrom = -1f;

            Player lp = Player.Local;
            if (lp != null) lp.SetThirdPersonMeshesVisibility(false);

            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(true);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = true;

            if (PlayerSingleton<PlayerCamera>.InstanceExists)
                PlayerSingleton<PlayerCamera>.Instance.StopTransformOverride(0.45f, true, true);
            if (PlayerSingleton<PlayerMovement>.InstanceExists)
                PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
        }

        // Hands rubbing together over the basin on your own playermodel while
        // the water runs, until the wash time is up.
        private void UpdatePlayerWash()
        {
            if (!playerWashing) return;
            // Also ends if the local player is gone.
            if (Time.time > washEnd || Player.Local == null) { StopPlayerWash(); return; }

            WaterOnNear(washBasin);

            Animator an = PlayerAnimator();
            if (an == null || !an.isHuman) return;

            Transform arm  = an.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Transform fore = an.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            Transform hand = an.GetBoneTransform(HumanBodyBones.LeftHand);
            Transform arm2  = an.GetBoneTransform(HumanBodyBones.RightUpperArm);
            Transform fore2 = an.GetBoneTransform(HumanBodyBones.RightLowerArm);
            Transform hand2 = an.GetBoneTransform(HumanBodyBones.RightHand);
            Transform spine = an.GetBoneTransform(HumanBodyBones.Spine);
            Transform chest = an.GetBoneTransform(HumanBodyBones.Chest);
            Transform head  = an.GetBoneTransform(HumanBodyBones.Head);
            if (arm == null || arm2 == null) return;

            Vector3 across = arm2.position - arm.position; across.y = 0f;
            // Shoulders lined up vertically give no direction, so this frame is skipped.
            if (across.sqrMagnitude < 0.0001f) return;
            across.Normalize();
            Vector3 side = Vector3.Cross(across, Vector3.up).normalized;

            float tw = Time.time - washStart;
            // Ease in — and back OUT at the end, so the elbows aren't still poking
            // into the bowl while the camera's already pulling away.
            float ws = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(tw / 0.45f))
                     * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((washEnd - Time.time) / 0.45f));
            Vector3 bowl  = washBasin + Vector3.up * 0.09f;   // just above the basin
            // The stir is a 0.025 m circle at 9 rad/s, one turn about every 0.7 s. The two hands
            // get opposite signs so they move against each other.
            Vector3 stir = (across * Mathf.Sin(tw * 9f) + side * Mathf.Cos(tw * 9f)) * 0.025f;
            // Spine, chest and head bend along with the arms.
            if (spine != null) Turn(spine, across, 5f * ws);
            if (chest != null) Turn(chest, across, 4f * ws);
            // The torso is bent before the IK so the hand targets are solved against the
            // already-turned chest. Lerping from the animated hand position by ws means ws = 0
            // leaves the pose untouched. The hands aim 0.06 m either side of the bowl point.
            if (hand  != null) LimbIK(arm,  fore,  hand,  Vector3.Lerp(hand.position,  bowl - across * 0.06f + stir, ws), -across * 0.6f - Vector3.up * 0.5f);
            if (hand2 != null) LimbIK(arm2, fore2, hand2, Vector3.Lerp(hand2.position, bowl + across * 0.06f - stir, ws),  across * 0.6f - Vector3.up * 0.5f);
            if (head  != null) Turn(head, across, 12f * ws);
        }

        // ---------------- Prayer ----------------

        private void PrayAtAltar() { Kneel(KneelAltar, 0f, AltarPrayers); }

        private void PrayInChapel() { Kneel(KneelChapel, -90f, ChapelPrayers); }

        // One kneel-facing-a-wall routine for both places.
        private void Kneel(Vector3 localSpot, float rotY, string[] texts) { KneelAt(church.Origin + localSpot, rotY, texts); }

        private void KneelAt(Vector3 worldSpot, float rotY, string[] texts)
        {
            if (kneeling) return;
            Player lp = Player.Local;
            if (lp == null) return;

            kneeling = true;
            // prayerEnd is only the time before Space or E can end the prayer. Kneeling has no
            // time limit.
            prayerEnd = Time.time + 0.4f;   // ignore the keypress that started it
            message = texts[UnityEngine.Random.Range(0, texts.Length)];
            messageUntil = float.MaxValue;  // stays up until you get up

            Quaternion rot = Quaternion.Euler(0f, rotY, 0f);
            kneelPoint = worldSpot;
            kneelForward = rot * Vector3.forward;

            PlayerMovement pm = PlayerSingleton<PlayerMovement>.Instance;
            pm.Teleport(kneelPoint + new Vector3(0f, 1.1f, 0f), rot, false);
            pm.CanMove = false;

            // Look down along the wall, at chest height. That's the whole prayer.
            Vector3 side = Vector3.Cross(Vector3.up, kneelForward);
            // Offset from OrbitCenter is 0.5 m up, 0.7 m forward and 1.7 m sideways, so sqrt(0.25
            // + 0.49 + 2.89) ≈ 1.9 m away at about 15° pitch.
            Vector3 camPos = kneelPoint + Vector3.up * 1.25f + kneelForward * 0.7f + side * 1.7f;
            Vector3 focus  = kneelPoint + Vector3.up * 0.65f;
            PlayerSingleton<PlayerCamera>.Instance.OverrideTransform(
                camPos, Quaternion.LookRotation(focus - camPos), 1f, true);

            Vector3 from = (camPos - OrbitCenter()).normalized;
            camDistance = Vector3.Distance(camPos, OrbitCenter());
            camPitch = Mathf.Asin(from.y) * Mathf.Rad2Deg;
            camYaw   = Mathf.Atan2(-from.x, -from.z) * Mathf.Rad2Deg;
            orbitFrom = Time.time + 1.05f;

            lp.SetThirdPersonMeshesVisibility(true);
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(false);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = false;

            playerPose = new PrayerPose(lp.Avatar, kneelPoint, kneelForward, LoggerInstance);
            LoggerInstance.Msg("Player is praying.");
        }

        // Where the camera swings around while we're kneeling — chest height at
        // the kneel point, so you orbit YOURSELF instead of the floor at your feet.
        private Vector3 OrbitCenter() { return kneelPoint + Vector3.up * 0.75f; }

        // The camera while kneeling, sitting, washing or dancing: drag rotates
        // around you, scroll-wheel pushes in and out, collision keeps it off the
        // floor and the walls.
        private void OrbitCamera()
        {
            if (!(kneeling || sitting || playerWashing || playerDancing)
                || orbitFrom < 0f || Time.time < orbitFrom) return;
            if (!PlayerSingleton<PlayerCamera>.InstanceExists) return;

            Vector2 drag = openUi != null ? Vector2.zero : MouseInput.MouseDelta();

            // Sitting first person: the camera rides your own head, so there's
            // no spin/pull-back.
            if (sitting && sitFirstPerson)
            {
                fpYaw += drag.x * 2.5f;
                float baseYaw = seatRotation.eulerAngles.y;
                // DeltaAngle handles the 0/360 wrap. With the seat at 350° and fpYaw at 100°, the
                // delta is 110°, which is within ±120°, giving 460°, which is the same heading.
                fpYaw = baseYaw + Mathf.Clamp(Mathf.DeltaAngle(baseYaw, fpYaw), -120f, 120f);
                fpPitch = Mathf.Clamp(fpPitch - drag.y * 2.5f, -60f, 65f);
                Transform fpt = PlayerSingleton<PlayerCamera>.Instance.transform;
                // The playermodel's eyes when there are any; otherwise a bit above
                // the seat's orbit centre.
                Player lp = Player.Local;
                Vector3 eyes = (lp != null && lp.Avatar != null && lp.Avatar.Eyes != null)
                    ? lp.Avatar.Eyes.transform.position
                    : sitOrbitCenter + Vector3.up * 0.25f;
                // 0.06 m ahead of the eyes along the seat's facing.
                fpt.position = eyes + seatRotation * Vector3.forward * 0.06f;
                fpt.rotation = Quaternion.Euler(fpPitch, fpYaw, 0f);
                return;
            }

            camYaw += drag.x * 2.5f;
            camPitch = Mathf.Clamp(camPitch - drag.y * 2.5f, -10f, 70f);
            if (openUi == null)
                camDistance = Mathf.Clamp(camDistance - MouseInput.ScrollWheel() * 0.5f, 1.2f, 4f);

            // When several modes are on, kneeling wins, then washing, then dancing, then sitting.
            Vector3 center = kneeling ? OrbitCenter()
                           : playerWashing ? washOrbitCenter
                           : playerDancing ? danceOrbitCenter
                           : sitOrbitCenter;
            Vector3 outward = Quaternion.Euler(camPitch, camYaw, 0f) * Vector3.back;
            float dist = camDistance;

            int mask = ~((1 << LayerMask.NameToLayer("Player")) |
                         (1 << LayerMask.NameToLayer("Invisible")) | 4);
            RaycastHit hit;
            // The camera is pulled 0.15 m short of whatever it hits, but never nearer than 0.3 m
            // to the centre.
            if (Physics.Raycast(center, outward, out hit, dist, mask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.3f, hit.distance - 0.15f);

            Transform ct = PlayerSingleton<PlayerCamera>.Instance.transform;
            ct.position = center + outward * dist;
            ct.rotation = Quaternion.LookRotation(center - ct.position);
        }

        private void StopPraying()
        {
            if (!kneeling) return;
            kneeling = false;
            orbitFrom = -1f;
            // The prayer text stays 1.5 s after getting up.
            messageUntil = Time.time + 1.5f;
            if (playerPose != null) { playerPose.End(); playerPose = null; }
            AfterPlayerThrowUp();

            Player lp = Player.Local;
            if (lp != null) lp.SetThirdPersonMeshesVisibility(false);

            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                PlayerSingleton<PlayerInventory>.Instance.SetViewmodelVisible(true);
            if (Singleton<HUD>.InstanceExists) Singleton<HUD>.Instance.canvas.enabled = true;

            if (PlayerSingleton<PlayerCamera>.InstanceExists)
                PlayerSingleton<PlayerCamera>.Instance.StopTransformOverride(0.8f, true, true);
            if (PlayerSingleton<PlayerMovement>.InstanceExists)
                PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
        }

        private void UpdatePrayer()
        {
            if (!kneeling) return;

            // Only Space or E, after the 0.4 s guard, ends kneeling.
            if (Time.time > prayerEnd && (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.E)))
            {
                StopPraying();
                return;
            }
            if (playerPose != null) playerPose.Update(kneelPoint, kneelForward);
        }

        // ================= Progress save =================
        // Mod state that should come along with the game instead of resetting on
        // every load. It goes in a small key=value text file under MelonLoader's
        // UserData folder, one file per save folder.

        private static string ProgressFolder
            => System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, UiName);

        // The progress file for the save that's loaded now — or nothing when no
        // game is loaded.
        private string CurrentProgressFile()
        {
            if (!Singleton<LoadManager>.InstanceExists) return null;
            LoadManager lm = Singleton<LoadManager>.Instance;
            if (!lm.IsGameLoaded || string.IsNullOrEmpty(lm.LoadedGameFolderPath)) return null;

            // Trimming stops a trailing separator from making GetFileName return an empty name.
            // For example, a folder ending in "SaveGame_2\" gives "SaveGame_2.txt".
            string name = System.IO.Path.GetFileName(lm.LoadedGameFolderPath.TrimEnd('/', '\\'));
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return System.IO.Path.Combine(ProgressFolder, name + ".txt");
        }

        private void UpdateProgress()
        {
            string path = CurrentProgressFile();
            // Values are reloaded only when the save changes. A null path, meaning no game, also
            // clears them, so values from one save never carry into another.
            if (path != progFile)
            {
                progFile = path;
                prog.Clear();
                if (path != null)
                {
                    try
                    {
                        if (System.IO.File.Exists(path))
                            foreach (string line in System.IO.File.ReadAllLines(path))
                            {
                                int eq = line.IndexOf('=');
                                // Lines without '=' or with an empty key are skipped. The split is
                                // at the first '=', so values may contain '='. A repeated key
                                // keeps its last value.
                                if (eq > 0) prog[line.Substring(0, eq)] = line.Substring(eq + 1);
                            }
                        LoggerInstance.Msg($"Progress loaded: {System.IO.Path.GetFileName(path)} ({prog.Count} values).");
                    }
                    catch (Exception e) { LoggerInstance.Warning("Couldn't read the progress file: " + e.Message); }
                }
            }

            // Also write the file whenever the game saves.
            if (Singleton<SaveManager>.InstanceExists)
            {
                SaveManager sm = Singleton<SaveManager>.Instance;
                int hooked = sm.GetInstanceID();
                // One listener per SaveManager instance. A new instance with a different ID gets
                // hooked again.
                if (hooked != saveHookedTo)
                {
                    saveHookedTo = hooked;
                    sm.onSaveComplete.AddListener(Compat.ToUnityAction(WriteProgress));
                }
            }
        }

        private void WriteProgress()
        {
            // With no game loaded there is nothing to write to.
            if (progFile == null) return;
            try
            {
                System.IO.Directory.CreateDirectory(ProgressFolder);
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in prog)
                    lines.Add(kv.Key + "=" + kv.Value);
                // The whole file is rewritten from the dictionary each time.
                System.IO.File.WriteAllLines(progFile, lines.ToArray());
            }
            catch (Exception e) { LoggerInstance.Warning("Couldn't write the progress file: " + e.Message); }
        }

        private bool HasProgress => progFile != null;
        private string PStr(string key, string def = "") { string s; return prog.TryGetValue(key, out s) ? s : def; }
        /// <summary>
        /// A missing or unparsable value gives the default.
        /// </summary>
        private int PInt(string key, int def = 0) { int i; return int.TryParse(PStr(key, ""), out i) ? i : def; }
        /// <summary>
        /// Floats are read with the invariant culture, so "1.5" parses regardless of the system
        /// locale.
        /// </summary>
        private float PFloat(string key, float def = 0f) { float f; return float.TryParse(PStr(key, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : def; }
        /// <summary>
        /// Null is stored as an empty string.
        /// </summary>
        private void PSet(string key, string value) { prog[key] = value ?? ""; }
        private void PSet(string key, int value) { prog[key] = value.ToString(); }
    }
}
