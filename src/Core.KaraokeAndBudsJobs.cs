/*
 * Runs karaoke at the bar plus the bar's prices, the jobs, the daily request and paid rumours.
 * Holding the mic makes the per-frame updates step through lyric lines on the screen labels, play
 * random pitched clips and make seated visitors cheer, while PlaceHeldMic sets the mic in the
 * right hand and raises it to the mouth. It does that either with a recorded clip pose or with an
 * arm pose, each faded in by its own weight. The flags micHeld and singing and the objects
 * heldMic, micHand and drinkArm are shared across these methods and must be torn down together.
 * Progress, paydays and requests live in PInt/PSet keys checked against GameDay, so each pays at
 * most once per game day.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.VoiceOver;
using Il2CppTMPro;

namespace SyroNor
{
    /// <summary>
    /// Bud's karaoke night, the bar's prices and deals, Bud's jobs, the daily requests
    /// and the rumours he sells.
    /// </summary>
    public partial class Core : MelonMod
    {
        /// <summary>
        /// "off" hangs the mic back and stops there. Any other value first takes the mic if it is
        /// not held, through ToggleMic then CloseUi. After that, "sing" starts the first song and
        /// "low" stops singing without pay.
        /// </summary>
        private void RemoteKaraoke(string how)
        {
            if (how == "off")
            {
                if (micHeld) PutMicBack();
                return;
            }
            if (!micHeld)
            {
                ToggleMic();
                CloseUi();
            }
            // StartSong returns at once unless micHeld is true, so this only sings if ToggleMic
            // left the mic held.
            if (how == "sing" && !singing) StartSong(0);
            if (how == "low" && singing) StopSong(false);
            // Where the local player is standing, relative to the bar.
            Player lp = Player.Local;
            if (lp != null && budRoot != null)
            {
                // Converting into budRoot's local space makes the logged position and facing
                // relative to the bar rather than to the world.
                Vector3 rp = budRoot.InverseTransformPoint(lp.transform.position);
                Vector3 rf = budRoot.InverseTransformDirection(lp.transform.forward);
                LoggerInstance.Msg($"KARAOKE: mic {(micHeld ? "held" : "not held")}, singing {singing}; player at room {rp.x:F2} {rp.y:F2} {rp.z:F2}, facing {rf.x:F2} {rf.z:F2}");
            }
        }

        /// <summary>Hang the microphone back on the stand: any song stops, the held mic
        /// is removed and the player's arm is released.</summary>
        private void PutMicBack()
        {
            // StopSong(false) runs first so a song in progress ends without pay. When nothing is
            // playing it returns at once.
            StopSong(false);
            micHeld = false;
            // The reference is cleared after Destroy so PlaceHeldMic sees no held mic on the next
            // frame.
            if (heldMic != null) UnityEngine.Object.Destroy(heldMic);
            heldMic = null;
            // MicAnimEnd drops the sing mode to 0 and clears micHand. The later call releases the
            // arm pose.
            MicAnimEnd();
            EndDrinkArm();
            if (micOnStand != null) micOnStand.gameObject.SetActive(true);
        }

        private void OpenSongList()
        {
            // OpenUi is given the camera position, so without a main camera no list opens.
            if (Camera.main == null) return;
            OpenUi("songs", Camera.main.transform.position);
        }

        private void DrawSongWindow()
        {
            float rowH = 46f;
            // The height is an 80 header, plus 52 for each song row (46 tall and a 6 gap), plus 70
            // for the cancel button. Five songs give 80 + 260 + 70 = 410.
            float pw = 760f, ph = 80f + Songs.Length * (rowH + 6f) + 70f;
            Rect r = Centered(pw, ph);
            Panel(r);
            GUI.Label(new Rect(r.x, r.y + 10f, r.width, 40f), "Meldanix Karaoke - pick a song", uiTitle);
            // Rows start 62 below the panel top, under the title drawn 40 high at +10.
            float y = r.y + 62f;
            GUIStyle row = new GUIStyle(uiRow) { padding = new RectOffset(14, 10, 2, 2), fontSize = 18, richText = true };
            for (int i = 0; i < Songs.Length; i++)
            {
                if (GUI.Button(new Rect(r.x + 20f, y, r.width - 40f, rowH),
                    (i + 1) + ".  <b>" + Songs[i].title + "</b>", row))
                {
                    // The UI is closed before the song starts, and the early return skips the rest
                    // of this draw once the window is gone.
                    CloseUi();
                    StartSong(i);
                    return;
                }
                y += rowH + 6f;
            }
            GUIStyle cancel = new GUIStyle(uiRow) { alignment = TextAnchor.MiddleCenter,
                                                    padding = new RectOffset(4, 4, 4, 4) };
            // The cancel button is 240 wide and sits centred at x = centre − 120, 8 below the last
            // row.
            if (GUI.Button(new Rect(r.x + r.width / 2f - 120f, y + 8f, 240f, 48f), "Not now", cancel)) CloseUi();
        }

        private void StartSong(int i)
        {
            // A song only starts while the mic is held.
            if (!micHeld) return;
            songIndex = i;
            songLine = -1;
            songLineStart = Time.time;
            singing = true;
            // Clips also need songLine ≥ 0, so in practice the first clip waits for the first
            // lyric line, not just these 2.5 s.
            nextVoice = Time.time + 2.5f;
            // The first cheer comes 5–9 seconds in.
            nextCheer = Time.time + UnityEngine.Random.Range(5f, 9f);
            KaraokeSong s = Songs[i];
            SetScreen(Wrap(s.title.ToUpperInvariant(), 30), new string[0]);
            // This creates the voice source and looks up the clip database if either is still
            // missing.
            EnsureSingVoice();
        }

        /// <summary>Wind the sing down. A song that plays to its last line on karaoke
        /// night pays once per game day: ten plus a tip from every seated visitor.</summary>
        private void StopSong(bool finished)
        {
            // If singing is already false, this returns at once, so repeated calls and calls after
            // a teardown do nothing.
            if (!singing) return;
            singing = false;
            if (singVoice != null) singVoice.Stop();
            ShowIdleScreen();
            // A song that did not reach the end stops here, with no remark and no pay.
            if (!finished) return;
            // Every seated visitor with an NPC counts, whatever place they are in.
            int crowd = 0;
            foreach (Visitor v in visitors.Values)
                if (v.npc != null && v.state == VisitorState.Sitting) crowd++;
            // "karaoke.day" holds the last paid game day. The default −1 means it has never paid,
            // and a second finish on the same day takes the remark branch instead.
            if (IsKaraokeNight && HasProgress && PInt("karaoke.day", -1) != GameDay)
            {
                PSet("karaoke.day", GameDay);
                int pay = 10;
                // Random.Range on ints excludes the upper bound, so each seated visitor adds 5 to
                // 15. Three seated visitors give between 25 and 55.
                for (int i = 0; i < crowd; i++) pay += UnityEngine.Random.Range(5, 16);
                if (NetworkSingleton<MoneyManager>.InstanceExists)
                    NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(pay, true, true);
                BudSays(crowd > 0 ? $"The crowd loved it. Well, they threw ${pay} at you. Same thing."
                                  : $"Nobody's here, but I'll give you ${pay} to never do that again.", 7f);
            }
            else BudSays(UnityEngine.Random.value < 0.5f ? "Beautiful. Truly. My ears are bleeding, but beautiful."
                                                         : "Next time, warn me first.", 5f);
        }

        private void UpdateKaraoke()
        {
            // Whether the player is in the bar depends only on current's GameName.
            bool inBar = current != null && current.GameName == "Bud's Bar";
            if (inBar && screenTitle != null) LabelText(screenTitle, screenTitle.text);
            if (!inBar)
            {
                // Left the bar with the mic: put everything back.
                if (micHeld || drinkArm != null)
                {
                    // This is the same teardown as PutMicBack, done inline. StopSong is never
                    // called, so leaving mid-song never pays, singBlend is zeroed and the idle
                    // screen is always restored.
                    micHeld = false;
                    singing = false;
                    singBlend = 0f;
                    if (singVoice != null) singVoice.Stop();
                    if (heldMic != null) UnityEngine.Object.Destroy(heldMic);
                    heldMic = null;
                    MicAnimEnd();
                    EndDrinkArm();
                    if (micOnStand != null) micOnStand.gameObject.SetActive(true);
                    ShowIdleScreen();
                }
                // Outside the bar, nothing else in karaoke runs.
                return;
            }
            // A right click toggles between stopping the song and opening the list. It is ignored
            // while any UI is open or the player is typing.
            if (micHeld && openUi == null && !GameInput.IsTyping && Input.GetMouseButtonDown(1))
            {
                if (singing) StopSong(false);
                else OpenSongList();
            }
            if (!singing) return;
            KaraokeSong song = Songs[songIndex];
            float elapsed = Time.time - songLineStart;
            // The title stays up for 3 seconds. Each later line lasts SongLineSeconds.
            if (elapsed > (songLine < 0 ? 3f : SongLineSeconds))
            {
                songLine++;
                songLineStart = Time.time;
                elapsed = 0f;
                // Moving past the last line counts as finishing, so StopSong(true) can pay.
                if (songLine >= song.lines.Length)
                {
                    StopSong(true);
                    return;
                }
            }
            // The highlight sweeps across the line over 3.23 s. At 1.615 s, progress is 0.5, and
            // Clamp01 holds the line fully sung after that.
            if (songLine >= 0) ShowLyrics(song, songLine, Mathf.Clamp01(elapsed / 3.23f));
            if (songLine >= 0 && Time.time >= nextVoice && singVoice != null && singDatabase != null)
            {
                // The next clip time is set before the attempt, so a failing lookup is not retried
                // every frame.
                nextVoice = Time.time + UnityEngine.Random.Range(0.28f, 0.6f);
                // Errors from the clip lookup or playback are swallowed so the song keeps
                // advancing.
                try
                {
                    AudioClip clip = singDatabase.GetRandomClip(SingSounds[UnityEngine.Random.Range(0, SingSounds.Length)]);
                    if (clip != null)
                    {
                        // Each clip gets a random pitch from 0.85 to 1.45.
                        singVoice.pitch = UnityEngine.Random.Range(0.85f, 1.45f);
                        singVoice.clip = clip;
                        singVoice.Play();
                    }
                }
                catch
                {
                }
            }
            if (Time.time >= nextCheer)
            {
                // After the first cheer, cheers come every 4 to 8 seconds.
                nextCheer = Time.time + UnityEngine.Random.Range(4f, 8f);
                foreach (Visitor v in visitors.Values)
                {
                    // Each seated visitor cheers with chance 0.35.
                    if (v.npc == null || v.state != VisitorState.Sitting || UnityEngine.Random.value >= 0.35f) continue;
                    // Visitors with no head transform are skipped silently.
                    Transform head = HeadOf(v.npc);
                    if (head != null) Say(head, Cheers[UnityEngine.Random.Range(0, Cheers.Length)], 3f);
                }
            }
        }

        private void ShowLyrics(KaraokeSong s, int line, float progress)
        {
            // The title is cleared once lyrics start.
            if (screenTitle != null && screenTitle.text != "") LabelText(screenTitle, "");
            int first = line / screenLines.Length * screenLines.Length;
            for (int i = 0; i < screenLines.Length; i++)
            {
                TextMeshPro label = screenLines[i];
                if (label == null) continue;
                int idx = first + i;
                // Labels past the song's last line are blanked.
                if (idx >= s.lines.Length)
                {
                    LabelText(label, "");
                    continue;
                }
                string text = s.lines[idx];
                // Earlier lines are dimmed, later lines are plain, and the current line is split
                // in two by the highlight.
                if (idx < line) LabelText(label, "<color=#7F8FC8>" + text + "</color>");
                else if (idx > line) LabelText(label, text);
                else
                {
                    // Sung characters are round(length × progress), clamped to the text. A
                    // 20-character line at 0.5 gets its first 10 characters in yellow.
                    int sung = Mathf.Clamp(Mathf.RoundToInt(text.Length * progress), 0, text.Length);
                    LabelText(label, "<color=#FFD54A>" + text.Substring(0, sung) + "</color>" + text.Substring(sung));
                }
            }
        }

        private void EnsureSingVoice()
        {
            // The source is made once as a child of budRoot. A spatialBlend of 0 plays it 2D, at
            // the same level wherever the listener stands.
            if (singVoice == null && budRoot != null)
            {
                GameObject go = new GameObject("KaraokeVoice");
                go.transform.SetParent(budRoot, false);
                singVoice = go.AddComponent<AudioSource>();
                singVoice.spatialBlend = 0f;
                singVoice.volume = 0.9f;
                singVoice.playOnAwake = false;
            }
            // The database is searched on each call until one is found.
            if (singDatabase != null) return;
            try
            {
                NPC bartender = FindNpcLook(BartenderLooks, null);
                VOEmitter emitter = bartender != null ? bartender.VoiceOverEmitter : null;
                if (emitter == null) return;
                VODatabase db;
                // The emitter's current database is tried first, then its default. Both are read
                // through Compat.TryGet by field name.
                if (Compat.TryGet<VODatabase>(emitter, "_currentDatabase", out db) && db != null) singDatabase = db;
                else if (Compat.TryGet<VODatabase>(emitter, "_defaultVODatabase", out db) && db != null) singDatabase = db;
            }
            catch (Exception ex)
            {
                // On failure singDatabase stays null, and UpdateKaraoke then plays no clips.
                LoggerInstance.Warning("Karaoke voice: " + ex.Message);
            }
        }

        private void MicAnimStart(Player pl)
        {
            if (pl == null) return;
            try
            {
                // Any pending EndAction trigger is cleared before the closed-hand hold trigger is
                // set.
                pl.ResetAnimationTrigger("EndAction");
                pl.SetAnimationTrigger("RightArm_Hold_ClosedHand");
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Karaoke: hold animation - " + ex.Message);
            }
        }

        /// <summary>0 = plain hold, 1 = drinking lift, 2 = phone-raised arm.</summary>
        private void SetMicSingAnim(Player pl, int want)
        {
            // micSingAnim records the mode in effect, so a repeat request does nothing.
            if (pl == null || want == micSingAnim) return;
            try
            {
                // Leaving the drinking lift turns off Drinking. When returning to the plain hold
                // with the mic in hand, the closed-hand hold is triggered again.
                if (micSingAnim == 1)
                {
                    pl.SetAnimationBool("Drinking", false);
                    if (want == 0 && micHand != null)
                    {
                        pl.ResetAnimationTrigger("EndAction");
                        pl.SetAnimationTrigger("RightArm_Hold_ClosedHand");
                    }
                }
                // Leaving the raised-arm mode clears both phone bools.
                if (micSingAnim == 2)
                {
                    pl.SetAnimationBool("RightArm_HoldPhone_Raised", false);
                    pl.SetAnimationBool("RightArm_HoldPhone_Lowered", false);
                }
                if (want == 1)
                {
                    pl.ResetAnimationTrigger("EndAction");
                    pl.SetAnimationTrigger("RightArm_Hold_OpenHand");
                    pl.SetAnimationBool("Drinking", true);
                }
                if (want == 2)
                {
                    pl.SetAnimationBool("RightArm_HoldPhone_Lowered", true);
                    pl.SetAnimationBool("RightArm_HoldPhone_Raised", true);
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Karaoke: sing animation - " + ex.Message);
            }
            // The mode is recorded even when an animator call threw, so the same failing request
            // is not retried every frame.
            micSingAnim = want;
        }

        private void MicAnimEnd()
        {
            Player pl = Player.Local;
            // The sing mode drops back to plain hold before the hold itself ends.
            SetMicSingAnim(pl, 0);
            // EndAction fires only if the mic had been attached to a hand.
            if (pl != null && micHand != null)
            {
                try
                {
                    pl.SetAnimationTrigger("EndAction");
                }
                catch
                {
                }
            }
            // Clearing micHand makes PlaceHeldMic re-parent the mic and restart the hold animation
            // next time.
            micHand = null;
        }

        private void PlaceHeldMic()
        {
            // With no mic in hand, any leftover hand or animation state is undone, then the method
            // returns.
            if (!micHeld || heldMic == null)
            {
                if (micHand != null || micSingAnim != 0) MicAnimEnd();
                return;
            }
            Transform mic = heldMic.transform;
            Player pl = Player.Local;
            Il2CppScheduleOne.AvatarFramework.Avatar avatar = pl != null ? pl.Avatar : null;
            Transform alignPoint = avatar != null ? avatar.RightHandAlignmentPoint : null;
            Transform handContainer = avatar != null ? avatar.RightHandContainer : null;
            // Without both hand points the mic is left where it is. The warning is logged once,
            // guarded by micBonesLogged.
            if (alignPoint == null || handContainer == null)
            {
                if (!micBonesLogged)
                {
                    micBonesLogged = true;
                    LoggerInstance.Warning("Karaoke: the avatar has no RightHandAlignmentPoint / RightHandContainer");
                }
                return;
            }
            // Re-parenting and the hold trigger happen only when the hand container changes, as on
            // the first frame or with a new avatar.
            if (micHand != handContainer)
            {
                mic.SetParent(handContainer, false);
                micHand = handContainer;
                MicAnimStart(pl);
            }
            // These are tunable offsets, read through Tune with defaults, of the mic's grip point
            // in the mic's own space. The default is 0.046 up.
            Vector3 apPos = new Vector3(Tune("mic.ap_x", 0f), Tune("mic.ap_y", 0.046f), Tune("mic.ap_z", 0f));
            Quaternion apRot = Quaternion.Euler(Tune("mic.ap_rx", 0f), Tune("mic.ap_ry", 0f), Tune("mic.ap_rz", 0f));
            Vector3 handScale = handContainer.lossyScale;
            // The inverse of the hand's world scale keeps the mic near world size 1. A hand scale
            // of 0.5 gives a local scale of 2, and the 0.0001 floor avoids dividing by zero.
            mic.localScale = new Vector3(1f / Mathf.Max(0.0001f, handScale.x), 1f / Mathf.Max(0.0001f, handScale.y), 1f / Mathf.Max(0.0001f, handScale.z));
            // This rotation makes mic.rotation × apRot equal the align point's rotation.
            mic.rotation = alignPoint.rotation * Quaternion.Inverse(apRot);
            // This places the mic so its grip offset lands exactly on the align point.
            mic.position = alignPoint.position - mic.rotation * apPos;
            // When the clip-driven pose applies, it does the rest of the placement for this frame.
            if (PlayerSingHy(pl, avatar, mic, handContainer, alignPoint, apPos)) return;

            // Mode 3, the default, keeps the plain hold animation and uses the arm pose below.
            // Modes 1 and 2 use animator poses, and not singing means 0.
            int mode = singing ? Mathf.RoundToInt(Tune("mic.sing_anim", 3f)) : 0;
            SetMicSingAnim(pl, mode == 3 ? 0 : mode);
            // The blend moves at 2.5 per second, from 0 to 1 in 0.4 s, and rises only in mode 3.
            singBlend = Mathf.MoveTowards(singBlend, mode == 3 ? 1f : 0f, Time.deltaTime * 2.5f);
            // This smoothstep eases the ends: 0.25 becomes 0.15625 and 0.5 stays 0.5.
            float weight = singBlend * singBlend * (3f - 2f * singBlend);
            // Once the weight is near zero the arm pose is released.
            if (weight <= 0.001f)
            {
                EndDrinkArm();
                return;
            }
            Transform rightShoulder = avatar.RightShoulder;
            Transform leftShoulder = avatar.LeftShoulder;
            if (rightShoulder == null || leftShoulder == null) return;
            Vector3 up = Vector3.up;
            // The shoulder line is flattened to horizontal. If the shoulders coincide
            // horizontally, the avatar's right axis is used instead.
            Vector3 side = rightShoulder.position - leftShoulder.position;
            side.y = 0f;
            if (side.sqrMagnitude < 0.0001f) side = avatar.transform.right;
            side.Normalize();
            // In Unity, Cross(right, up) is forward, so fwd points where the body faces.
            Vector3 fwd = Vector3.Cross(side, up).normalized;
            // Without eyes, a point 0.25 above the right shoulder stands in for them.
            Vector3 eyes = avatar.Eyes != null ? avatar.Eyes.transform.position : rightShoulder.position + up * 0.25f;
            Vector3 mouth = eyes - up * 0.09f + fwd * 0.07f;
            // When the camera is within 0.35 of the eyes, the mic top sits lower and
            // further forward than in the other case.
            Vector3 micTop = (Camera.main != null && Vector3.Distance(Camera.main.transform.position, eyes) < 0.35f
                                 ? mouth - up * 0.1f + fwd * 0.14f
                                 : mouth + fwd * 0.05f) + up * Tune("mic.sing_up", 0.13f);
            // The mic axis leans back toward the face and out to the side by the tuned amounts,
            // 0.15 and 0.12 by default.
            Vector3 micUp = (up - fwd * Tune("mic.sing_back", 0.15f) + side * Tune("mic.sing_out", 0.12f)).normalized;
            Quaternion micRot = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, micUp).normalized, micUp);
            // The mic's rotation and the align point are expressed in hand space. From these, the
            // hand rotation that gives the mic micRot follows.
            Quaternion micInHand = Quaternion.Inverse(handContainer.rotation) * mic.rotation;
            Vector3 alignInHand = Quaternion.Inverse(handContainer.rotation) * (alignPoint.position - handContainer.position);
            Quaternion handRot = micRot * Quaternion.Inverse(micInHand);
            // The align point goes 0.162 − apPos.y below the mic top along the mic axis. That is
            // 0.116 with the default offset.
            Vector3 alignPos = micTop - micUp * (0.162f - apPos.y);
            // This hand position puts the align point at alignPos once handRot is applied.
            Vector3 handPos = alignPos - handRot * alignInHand;
            // The arm pose is built once and only used while Ok.
            if (drinkArm == null) drinkArm = new DrinkArmPose(avatar);
            if (drinkArm.Ok)
            {
                drinkArm.target.position = handPos;
                drinkArm.target.rotation = handRot;
                // The elbow hint sits 0.28 outward, 0.32 down and 0.12 forward from the right
                // shoulder.
                drinkArm.elbow.position = rightShoulder.position + side * 0.28f - up * 0.32f + fwd * 0.12f;
                drinkArm.SetWeight(weight);
                drinkArm.SetRotationWeight(weight);
            }
        }

        /// <summary>Drives the player's upper body from the recorded singing clip while
        /// singing and seen, and keeps the mic at the mouth. False when it does not apply.</summary>
        private bool PlayerSingHy(Player player, Il2CppScheduleOne.AvatarFramework.Avatar avatar, Transform t, Transform hc, Transform hap, Vector3 apPos)
        {
            // This applies only while singing, with the "mic.sing_hy" tune above 0.5, and while
            // PlayerBodySeen is true.
            bool want = singing && Tune("mic.sing_hy", 1f) > 0.5f && PlayerBodySeen();
            // When the pose is unwanted and fully faded, it reports false so PlaceHeldMic uses the
            // other path. The start time is also reset.
            if (!want && singHyW <= 0f)
            {
                singHyT0 = -1f;
                return false;
            }
            Animator anim = avatar.GetComponentInChildren<Animator>(true);
            MxClip clip = LoadMxClip("anim_sing_mx.txt");
            // A humanoid Animator and a loaded clip are required, or this path does not apply.
            if (anim == null || !anim.isHuman || clip == null) return false;
            // The clip binding is rebuilt only when the animator changes.
            if (playerSingAn != anim)
            {
                playerSingAn = anim;
                playerSingBind = BindMx(clip, anim.transform);
            }
            if (playerSingBind == null) return false;
            // This path replaces both the arm pose and the animator sing modes, so both are reset
            // here.
            EndDrinkArm();
            SetMicSingAnim(player, 0);
            singBlend = 0f;
            // The start time is stamped once per run, so the loop plays from its beginning.
            if (singHyT0 < 0f) singHyT0 = Time.time;
            // The weight fades at 2 per second and keeps running during the fade-out after want
            // turns false.
            singHyW = Mathf.MoveTowards(singHyW, want ? 1f : 0f, Time.deltaTime * 2f);
            float weight = singHyW * singHyW * (3f - 2f * singHyW);
            ApplyMxLoop(clip, playerSingBind, Time.time - singHyT0, weight, MxUpperBodyNoFingers, false, 0f, 0.5f);
            // snapMic redoes the same grip alignment as PlaceHeldMic. It runs now and is also
            // passed to LandDrinkOnMouth.
            Action snapMic = () =>
            {
                t.rotation = hap.rotation * Quaternion.Inverse(Quaternion.Euler(Tune("mic.ap_rx", 0f), Tune("mic.ap_ry", 0f), Tune("mic.ap_rz", 0f)));
                t.position = hap.position - t.rotation * apPos;
            };
            snapMic();
            // micMouthLocal and micMouthOk are passed by ref so their values persist between
            // frames.
            LandDrinkOnMouth(anim.transform, anim.GetBoneTransform(HumanBodyBones.Head), anim.GetBoneTransform(HumanBodyBones.RightUpperArm),
                             anim.GetBoneTransform(HumanBodyBones.RightLowerArm), anim.GetBoneTransform(HumanBodyBones.RightHand),
                             t, 0.162f, weight > 0.01f, weight, ref micMouthLocal, ref micMouthOk, snapMic, Tune("mic.hy_fwd", 0.045f));
            // After a full fade-out the state resets, so the next song starts the loop afresh.
            if (!want && singHyW <= 0f)
            {
                singHyT0 = -1f;
                micMouthOk = false;
            }
            // It returns true during the fade-out too, so the arm path stays off until the weight
            // reaches zero.
            return true;
        }

        /// <summary>
        /// ClockTime from 1800 up to, but not including, 2000.
        /// </summary>
        private bool IsHappyHour => ClockTime >= 1800 && ClockTime < 2000;

        /// <summary>
        /// This is the only time a finished song pays.
        /// </summary>
        private bool IsKaraokeNight => WeekDay == EDay.Friday && ClockTime >= 2000;

        private bool IsDartsTournament => WeekDay == EDay.Saturday;

        private bool IsRegular => PInt("loyal.days", 0) >= 5;

        /// <summary>
        /// The double modulo keeps the index valid even for negative days. With 3 deals, day 7
        /// gives 1 and day −1 gives 2.
        /// </summary>
        private int DailyDealIndex => (GameDay % BottleDeals.Length + BottleDeals.Length) % BottleDeals.Length;

        /// <summary>
        /// Happy hour halves the price and rounds up, so 5 becomes 3.
        /// </summary>
        private float DrinkPrice(DrinkDef d) => IsHappyHour ? Mathf.Ceil(d.price * 0.5f) : d.price;

        /// <summary>
        /// The discounts multiply, then round. A 40 bottle for a regular on its deal day gives 40 ×
        /// 0.9 × 0.85 = 30.6, shown as 31.
        /// </summary>
        private float BottlePrice(BottleDeal deal)
        {
            float price = deal.price;
            if (IsRegular) price *= 0.9f;
            // Matching is by itemId, so any deal for today's item gets the cut.
            if (BottleDeals[DailyDealIndex].itemId == deal.itemId) price *= 0.85f;
            return Mathf.Round(price);
        }

        /// <summary>
        /// 0 means the jobs are not yet accepted. TurnInQuest raises it by one up to 6, and
        /// AcceptLaunderingDeal writes LaunderUnlocked.
        /// </summary>
        private int BudStage => PInt("bud.quest", 0);

        private bool QuestReady(int stage)
        {
            switch (stage)
            {
                case 1: return ItemCount("cuke") >= 6;
                case 2: return PInt("bud.deals", 0) >= 3;
                case 3: return PInt("bud.darts", 0) > 0;
                case 4: return PInt("bud.pool", 0) > 0;
                case 5: return CountProductPacks() >= 5;
                default: return false;
            }
        }

        /// <summary>
        /// Counts are capped at the target, so progress never reads above it.
        /// </summary>
        private string QuestProgress(int stage)
        {
            switch (stage)
            {
                case 1: return $"Cuke: {Mathf.Min(6, ItemCount("cuke"))}/6";
                case 2: return $"Deals in the bar: {Mathf.Min(3, PInt("bud.deals", 0))}/3";
                case 3: return PInt("bud.darts", 0) > 0 ? "Won!" : "Not yet";
                case 4: return PInt("bud.pool", 0) > 0 ? "Won!" : "Not yet";
                case 5: return $"Packs of product: {Mathf.Min(5, CountProductPacks())}/5";
                default: return "";
            }
        }

        private void AcceptBudJobs()
        {
            PSet("bud.quest", 1);
            BudSays(BudQuests[0].ask, 9f);
        }

        private void TurnInQuest()
        {
            int stage = BudStage;
            // Only stages 1–5 can be turned in, and only when their condition holds.
            if (stage < 1 || stage > 5 || !QuestReady(stage)) return;
            // Only the first and fifth jobs take items away.
            if (stage == 1) RemoveItem("cuke", 6);
            if (stage == 5) RemoveProductPacks(5);
            // BudQuests is indexed stage − 1, so BudQuests[stage] below is the next job's ask.
            BudQuest q = BudQuests[stage - 1];
            if (q.reward > 0f && NetworkSingleton<MoneyManager>.InstanceExists)
                NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(q.reward, true, true);
            PSet("bud.quest", stage + 1);
            string next = stage < 5 ? "  ...Oh, and one more thing: " + BudQuests[stage].ask : "";
            BudSays(q.done + next, stage < 5 ? 12f : 8f);
            Notify("Bud's Bar", stage < 5 ? "Job done: " + q.title + (q.reward > 0f ? $" (+${q.reward:N0})" : "") : "All of Bud's jobs done!");
        }

        private void AcceptLaunderingDeal()
        {
            PSet("bud.quest", LaunderUnlocked);
            // The cut is shown as a whole percent, so 0.15 reads "15%".
            BudSays($"Deal. Bring your cash to my register, I run it through the books. {BudsFront.cut * 100f:0}% for me, the rest lands in your bank by tomorrow.", 10f);
            Notify("Bud's Bar", "Money laundering unlocked (cash register)");
        }

        private void BudSays(string line, float seconds = 6f)
        {
            if (bartenderSpeech == null) return;
            Say(bartenderSpeech, "Bud: \"" + line + "\"", seconds);
            // The next ambient line is held back until 6 s after this one ends.
            bartenderNextLine = Time.time + seconds + 6f;
        }

        private static PlayerInventory Inventory =>
            PlayerSingleton<PlayerInventory>.InstanceExists ? PlayerSingleton<PlayerInventory>.Instance : null;

        private static int ItemCount(string id)
        {
            PlayerInventory inv = Inventory;
            if (inv == null) return 0;
            try
            {
                // Any exception from the lookup counts as having none.
                return (int)inv.GetAmountOfItem(id);
            }
            catch
            {
                return 0;
            }
        }

        private static void RemoveItem(string id, int amount)
        {
            PlayerInventory inv = Inventory;
            if (inv != null) inv.RemoveAmountOfItem(id, (uint)amount);
        }

        /// <summary>
        /// This sums quantities over hotbar slots whose item Compat.As turns into a
        /// ProductItemInstance. Other slots are ignored.
        /// </summary>
        private static int CountProductPacks()
        {
            PlayerInventory inv = Inventory;
            if (inv == null || inv.hotbarSlots == null) return 0;
            int total = 0;
            for (int i = 0; i < inv.hotbarSlots.Count; i++)
            {
                HotbarSlot slot = inv.hotbarSlots[i];
                if (slot != null && slot.ItemInstance != null && Compat.As<ProductItemInstance>(slot.ItemInstance) != null)
                    total += slot.Quantity;
            }
            return total;
        }

        private static void RemoveProductPacks(int count)
        {
            PlayerInventory inv = Inventory;
            if (inv == null || inv.hotbarSlots == null) return;
            // Slots are drained in order until the count is met. Asking for 5 from slots of 3 and
            // 4 takes 3, then 2.
            for (int i = 0; i < inv.hotbarSlots.Count && count > 0; i++)
            {
                HotbarSlot slot = inv.hotbarSlots[i];
                if (slot == null || slot.ItemInstance == null || Compat.As<ProductItemInstance>(slot.ItemInstance) == null) continue;
                int take = Mathf.Min(count, slot.Quantity);
                slot.ChangeQuantity(-take, false);
                count -= take;
            }
        }

        private List<string> NamesInBar()
        {
            List<string> names = new List<string>();
            foreach (Visitor v in visitors.Values)
            {
                // Only visitors placed in the bar count, and empty first names are dropped.
                if (v.npc == null || v.b == null || v.b.GameName != "Bud's Bar") continue;
                string first = SafeFirstName(v.npc);
                if (!string.IsNullOrEmpty(first)) names.Add(first);
            }
            return names;
        }

        private string SomeRegular()
        {
            List<string> names = NamesInBar();
            // If anyone is in the bar, a present name is chosen 70% of the time. Otherwise a name
            // comes from RegularNames.
            return names.Count > 0 && UnityEngine.Random.value < 0.7f
                ? names[UnityEngine.Random.Range(0, names.Count)]
                : RegularNames[UnityEngine.Random.Range(0, RegularNames.Length)];
        }

        private void EnsureTodaysRequest()
        {
            // The request is picked once per game day: who asks, which request, and a cleared done
            // flag.
            if (!HasProgress || PInt("req.day", -1) == GameDay) return;
            PSet("req.day", GameDay);
            PSet("req.who", SomeRegular());
            PSet("req.idx", UnityEngine.Random.Range(0, RequestDefs.Length));
            PSet("req.done", 0);
        }

        /// <summary>
        /// The stored index is clamped, so a stale value still gives a valid request.
        /// </summary>
        private RequestDef TodaysRequest => RequestDefs[Mathf.Clamp(PInt("req.idx", 0), 0, RequestDefs.Length - 1)];

        /// <summary>
        /// A unit price of 4 and quantity 5 give 4 × 5 × 3 + 15 = 75.
        /// </summary>
        private float RequestReward(RequestDef r) => Mathf.Round(r.unitPrice * r.qty * 3f + 15f);

        private void DeliverRequest()
        {
            RequestDef req = TodaysRequest;
            // Each day's request pays once, and only when the full quantity is in the inventory.
            if (PInt("req.done", 0) != 0 || ItemCount(req.item) < req.qty) return;
            RemoveItem(req.item, req.qty);
            float reward = RequestReward(req);
            if (NetworkSingleton<MoneyManager>.InstanceExists)
                NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(reward, true, true);
            PSet("req.done", 1);
            BudSays($"I'll give it to {PStr("req.who", "")}. They left you ${reward:N0}. Don't spend it all here. ...Actually, do.", 7f);
        }

        /// <summary>Ten dollars for a rumour; refunded if none of the three kinds has anything.</summary>
        private void BuyRumor()
        {
            MoneyManager money = NetworkSingleton<MoneyManager>.InstanceExists ? NetworkSingleton<MoneyManager>.Instance : null;
            // The ten is taken up front from cash, not from the bank.
            if (money == null || money.cashBalance < 10f) return;
            money.ChangeCashBalance(-10f, true, true);
            // The hour is recorded at purchase and set back to −1 if the money is refunded.
            PSet("rumor.hour", GameMinutes / 60);
            string rumor = null;
            // The kind starts at random and each try moves to the next, so all three are tried.
            // Start 2 tries 2, 0, 1, and an exception counts as no rumour.
            int kind = UnityEngine.Random.Range(0, 3);
            for (int tries = 0; tries < 3 && rumor == null; tries++)
            {
                try
                {
                    switch (kind)
                    {
                        case 0: rumor = CopsRumor(); break;
                        case 1: rumor = CravingRumor(); break;
                        default: rumor = NewCustomerRumor(); break;
                    }
                }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("Rumor failed: " + ex.Message);
                }
                kind = (kind + 1) % 3;
            }
            if (rumor == null)
            {
                money.ChangeCashBalance(10f, true, true);
                PSet("rumor.hour", -1);
            }
            BudSays(rumor ?? "Quiet day. Nobody tells me nothing. Keep the ten bucks, I'll remember you owe me a story.", 12f);
        }
    }
}
