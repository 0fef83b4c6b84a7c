/*
 * Poses each nightclub person every frame, either by driving the game's own Animator through its
 * parameters and states or by sampling AnimationClips straight onto the rig and mixing muscle
 * arrays through a HumanPoseHandler. SampleClubPerson chooses between the two paths, drops a
 * person to the sampled path for good if the animator throws, and always finishes with
 * PlaceClubBody to pin the hips to their anchor. The sampled path relies on per-clip muscle masks
 * cached by clip name (MaskFor) and on a relaxed pose averaged from the walk cycle (RestMuscles).
 * The shared poseMixBroken flag switches mixing off for everyone after any failure. The remaining
 * helpers check seats, pick hangout spots, sinks and toilet-queue places, find the walk clip and
 * test avatar materials.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.NPCs;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Chooses the clip and the time within it for time t in a fixed order: the base clip, then
        /// the alternate cycle, then a timed override that beats both, then the walk clip's own
        /// walkTime. It then snapshots the pose on a clip switch, writes the new pose, blends it in
        /// and places the body.
        /// </summary>
        private void SampleClubPerson(ClubPerson p, float t)
        {
            if (p.useAnim && p.an != null && p.an.enabled)
            {
                // If the animator path throws, useAnim and the animator are both switched off, so
                // every later call takes the sampled path below. This frame still gets placed.
                try { DriveAnimator(p, t); }
                catch (Exception ex) { LoggerInstance.Warning($"Nightclub: animator of {p.sourceName} failed ({ex.Message}) - sampled clips instead"); p.useAnim = false; p.an.enabled = false; }
                PlaceClubBody(p);
                return;
            }
            // The clip, and where in it the NPC is: gestures layer over the pose they're in as an upper-body
            // mask (skipped for whole-body clips) and the movement clips blend in smoothly.
            UnityEngine.AnimationClip clip = p.clip;
            // phase shifts where this person is in the cycle and speed scales it, so people
            // sharing a clip don't move in step.
            float clipTime = (t + p.phase) * p.speed;
            if (p.alt != null && p.altEvery > 0f)
            {
                bool isPurpose = p.alt.name.Contains("Danc") || p.alt.name == "Shuffling";
                if (isPurpose)
                {
                    // Dance and shuffle alternates run on a fixed timer. Example: altEvery 8 and
                    // an alt 4 s long give a 12 s cycle. With r in [0,4) the alt plays from r, and
                    // with r in [4,12) the base clip plays.
                    float r = Mathf.Repeat(t + p.phase, p.altEvery + p.alt.length);
                    if (r < p.alt.length) { clip = p.alt; clipTime = r; }
                }
                else
                {
                    // Other alternates are talk gestures tied to talkUntil. A new talkUntil value
                    // restarts talkStart, and the gesture's clock runs on Time.time, not on t.
                    if (p.talkUntil != p.lastTalkUntil) { p.lastTalkUntil = p.talkUntil; p.talkStart = Time.time; }  // each said line plays once
                    float lt = Time.time - p.talkStart;
                    if (Time.time < p.talkUntil && lt < p.alt.length) { clip = p.alt; clipTime = lt; } // the gesture ends when the line does
                }
            }
            if (p.overrideClip != null)  // a timed one-off (stand-up) takes precedence over the idle/talk cycle
            {
                // Clamping holds a one-off on its first frame before overrideStart and on its last
                // frame once it has run through, instead of looping. Example: with length 2 and t
                // - overrideStart = 3, clipTime is 1.99. The 0.01 floor covers a zero-length clip.
                if (t < p.overrideUntil) { clip = p.overrideClip; clipTime = Mathf.Min(Mathf.Max(0f, t - p.overrideStart), Mathf.Max(0.01f, clip.length - 0.01f)); }
                else p.overrideClip = null;     // expired: back to the normal cycle below (which transitions smoothly)
            }
            // The walk clip is timed by p.walkTime, not by the clock, so the stride follows the
            // movement.
            if (clip != null && clip == walkClip) clipTime = p.walkTime;
            if (clip != p.lastClip)
            {
                // On a clip switch, non-dancers snapshot their current muscles, body position and
                // rotation into blendFrom, and blendStart marks when the smoothstep below begins.
                // If the snapshot throws, blendStart is set back to -10 instead.
                if (p.lastClip != null && p.role != "dancer" && p.poseHandler != null && !poseMixBroken)
                {
                    try
                    {
                        p.poseHandler.GetHumanPose(ref p.poseC);
                        // blendFrom is only reallocated when the muscle count changes. The values
                        // are copied because poseC is read again during the blend.
                        if (p.blendFrom == null || p.blendFrom.Length != p.poseC.muscles.Length) p.blendFrom = new float[p.poseC.muscles.Length];
                        for (int i = 0; i < p.blendFrom.Length; i++) p.blendFrom[i] = p.poseC.muscles[i];
                        p.blendBodyPos = p.poseC.bodyPosition; p.blendBodyRot = p.poseC.bodyRotation;
                        p.blendStart = t;
                    }
                    catch { p.blendStart = -10f; }
                }
                // lastClip is updated even when no snapshot was taken, so a blend can only start
                // at the moment of the switch.
                p.lastClip = clip;
            }
            // A negative clubSampleState, a missing animator or no clip clears p.clip and returns
            // before anything is sampled or placed.
            if (clubSampleState < 0 || p.an == null || clip == null) { p.clip = null; return; }
            // Every clip loops on its own length, with a 0.05 s floor. Example: clipTime 7.5 on a
            // 3 s clip becomes 1.5.
            float len = Mathf.Max(0.05f, clip.length);
            clipTime = Mathf.Repeat(clipTime, len);   // every clip loops in place (no root-motion drift)

            // most clips are upper-body-only: mix them over a relaxed pose (arms hanging down), so the NPC is
            // standing/sitting FIRST and the gesture is what's on top, instead of whichever mode an animator
            // layer happens to be in when it's sampled.
            float[] rest = IsFullBodyClip(clip) ? null : RestMuscles(p);
            // rest is null for whole-body clips and whenever no relaxed pose has been measured,
            // and both cases fall through to plain sampling.
            if (rest != null && p.poseHandler != null && !poseMixBroken)
            {
                try
                {
                    bool[] mask = MaskFor(p, clip);
                    // The base pose is MaleIdle sampled at this person's own phase. Its muscles
                    // outside MaleIdle's mask are replaced with the relaxed values, and every
                    // muscle takes the relaxed value if MaleIdle isn't found. Masks carry one
                    // extra final entry for body height, hence Length - 1.
                    UnityEngine.AnimationClip stanceClip = ClubClip("MaleIdle");
                    bool[] stanceMask = stanceClip != null ? MaskFor(p, stanceClip) : null;
                    if (stanceClip != null) stanceClip.SampleAnimation(p.an.gameObject, Mathf.Repeat(t + p.phase, Mathf.Max(0.05f, stanceClip.length)));
                    p.poseHandler.GetHumanPose(ref p.poseA);
                    int n = Mathf.Min(p.poseA.muscles.Length, rest.Length);
                    for (int i = 0; i < n; i++)
                        if (stanceClip == null || stanceMask != null && i < stanceMask.Length - 1 && !stanceMask[i]) p.poseA.muscles[i] = rest[i];
                    if (clip == stanceClip)
                        p.poseHandler.SetHumanPose(ref p.poseA); // the base already IS the pose: no double-sample
                    else
                    {
                        // poseB gets a fresh HumanPose when its muscle array is unset or is the
                        // same array as poseA's, so that writing into poseB can't alter the base.
                        if (p.poseB.muscles == null || p.poseB.muscles == p.poseA.muscles) p.poseB = new HumanPose();
                        clip.SampleAnimation(p.an.gameObject, clipTime);
                        p.poseHandler.GetHumanPose(ref p.poseB);
                        // A null mask means the clip moves everything, so it is used as sampled.
                        // Otherwise, muscles the clip doesn't move take the base values, and the
                        // final mask entry decides whether body position and rotation come from
                        // the clip or the base.
                        if (mask != null)
                        {
                            int m = Mathf.Min(p.poseA.muscles.Length, p.poseB.muscles.Length);
                            for (int i = 0; i < m && i < mask.Length - 1; i++)
                                if (!mask[i]) p.poseB.muscles[i] = p.poseA.muscles[i];
                            if (!mask[mask.Length - 1]) { p.poseB.bodyPosition = p.poseA.bodyPosition; p.poseB.bodyRotation = p.poseA.bodyRotation; }
                        }
                        p.poseHandler.SetHumanPose(ref p.poseB);
                    }
                }
                catch (Exception ex)
                {
                    // The flag is shared, so after one failure MaskFor returns null for everyone
                    // and mixing stops for all people. This frame plays the raw clip.
                    poseMixBroken = true;
                    LoggerInstance.Warning("Nightclub: mixing poses failed (" + ex.Message + ") - gestures play alone");
                    clip.SampleAnimation(p.an.gameObject, clipTime);
                }
            }
            else clip.SampleAnimation(p.an.gameObject, clipTime);
            // Smoothstep from the pose at the moment the clip was switched in.
            float u = (t - p.blendStart) / Mathf.Max(0.05f, p.blendDur);
            // u is in [0,1) only during the blendDur after a switch. Example: blendDur 0.3 with a
            // switch at t=10 gives u=0.5 at t=10.15, and smoothstep 0.5 puts the pose halfway
            // between the snapshot and the new one.
            if (u >= 0f && u < 1f && p.blendFrom != null && p.poseHandler != null)
            {
                try
                {
                    u = Mathf.SmoothStep(0f, 1f, u);
                    // Reads the pose that was just sampled or mixed, then eases each muscle, the
                    // body position and the rotation from the snapshot toward it.
                    p.poseHandler.GetHumanPose(ref p.poseC);
                    int m2 = Mathf.Min(p.blendFrom.Length, p.poseC.muscles.Length);
                    for (int i = 0; i < m2; i++) p.poseC.muscles[i] = Mathf.Lerp(p.blendFrom[i], p.poseC.muscles[i], u);
                    p.poseC.bodyPosition = Vector3.Lerp(p.blendBodyPos, p.poseC.bodyPosition, u);
                    p.poseC.bodyRotation = Quaternion.Slerp(p.blendBodyRot, p.poseC.bodyRotation, u);
                    p.poseHandler.SetHumanPose(ref p.poseC);
                }
                catch { p.blendStart = -10f; }
            }
            PlaceClubBody(p);   // feet on the anchor/the body on the seat, and the tune's head corrections
        }

        /// <summary>
        /// Resets the animator's local transform to its rest pose every call, so offsets from root
        /// motion or sampling don't build up. It then moves p.look so the hips bone lands on
        /// hipsTarget, which lives in the holder parent's space. A change of anchorHips starts a
        /// 0.6 s smoothstep weight w.
        /// </summary>
        private void PlaceClubBody(ClubPerson p)
        {
            // Root motion follows the tune value, which defaults to 1 (on), and is only written
            // when it differs.
            bool rootMotion = Tune("club.root_motion", 1f) > 0.5f;
            if (p.an.applyRootMotion != rootMotion) p.an.applyRootMotion = rootMotion;
            p.an.transform.localPosition = p.anRestPos;
            p.an.transform.localRotation = p.anRestRot;
            if (p.role == "sleeper")
            {
                // On the first call a sleeper's look rotation is recorded, and later calls restore
                // it first, because the lean below rotates look on top of it every call.
                if (!p.lookRotKnown) { p.lookRestRot = p.look.localRotation; p.lookRotKnown = true; }
                p.look.localRotation = p.lookRestRot;
            }
            // Example: the anchor is released at Time.time 20. At 20.3, w = SmoothStep of 0.5 =
            // 0.5, so look is pulled half of the remaining hips offset toward the old target. From
            // 20.6 on, w is 1 and look sits at lookRest.
            if (p.anchorHips != p.anchorWas) { p.anchorWas = p.anchorHips; p.anchorAt = Time.time; }
            float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - p.anchorAt) / 0.6f));
            if (!p.anchorHips && w < 1f && p.hips != null)
            {
                // Starting from lookRest makes the pull relative to the rest placement, not to
                // last frame's.
                p.look.localPosition = p.lookRest;
                Vector3 to = p.holder.parent != null ? p.holder.parent.TransformPoint(p.hipsTarget) : p.hipsTarget;
                p.look.position += (to - p.hips.position) * (1f - w); // let go of the seat/place gradually
            }
            if (p.anchorHips && p.hips != null)
            {
                Vector3 hipsWorld = p.holder.parent != null ? p.holder.parent.TransformPoint(p.hipsTarget) : p.hipsTarget;
                // A negative anchorAt applies the whole hips offset at once. Otherwise the pull
                // eases in by w after anchoring starts.
                p.look.position += (hipsWorld - p.hips.position) * (p.anchorAt < 0f ? 1f : w);
                if (p.role == "sleeper" && p.holder.parent != null && p.head != null)
                {
                    // The sleeper lean builds a rotation that carries the body's current frame
                    // (facing along the holder, spine from hips to head) onto a target frame. In
                    // that frame the spine points along the holder parent's left, raised by
                    // head_up degrees (default 7, so upNow is about 0.993 left plus 0.122 up), and
                    // the facing is world up projected off that spine.
                    Vector3 toRot = p.holder.parent.TransformDirection(Vector3.left);         // the leaned-off shoulder
                    Vector3 bodyUp = p.head.position - p.hips.position;                       // the body's own spine
                    Vector3 fwd = Vector3.ProjectOnPlane(p.holder.forward, bodyUp);           // the body's own facing
                    // The lean is skipped when the spine or the facing is near zero length, since
                    // LookRotation would have no defined frame.
                    if (bodyUp.sqrMagnitude > 0.01f && fwd.sqrMagnitude > 0.01f)
                    {
                        float tilt = Tune("sleeper.head_up", 7f) * Mathf.Deg2Rad;
                        Vector3 upNow = toRot * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt);
                        Vector3 wantFwd = Vector3.ProjectOnPlane(Vector3.up, upNow);              // the head then faces above horizontal
                        Quaternion delta = Quaternion.LookRotation(wantFwd, upNow) * Quaternion.Inverse(Quaternion.LookRotation(fwd, bodyUp));
                        // Rotating look about the hips keeps the hips on their target while the
                        // rest of the body turns.
                        Vector3 pivot = p.hips.position;
                        p.look.position = pivot + delta * (p.look.position - pivot);
                        p.look.rotation = delta * p.look.rotation;
                    }
                }
            }
            else if (w >= 1f || p.hips == null) p.look.localPosition = p.lookRest;
        }

        /// <summary>
        /// Returns true only for a humanoid Animator with a controller that has a parameter named
        /// IsDancing1. Any exception counts as false.
        /// </summary>
        private static bool HasGameAnimator(Animator a)
        {
            try
            {
                if (a == null || a.runtimeAnimatorController == null || !a.isHuman) return false;
                var ps = a.parameters; // "IsDancing1" only exists on a real NPC controller
                for (int i = 0; i < ps.Length; i++) if (ps[i].name == "IsDancing1") return true;
            }
            catch { /* no/odd animator */ }
            return false;
        }
        /// <summary>
        /// Makes the same clip choice as SampleClubPerson and shares its talkStart and
        /// lastTalkUntil bookkeeping and its override expiry, but expresses the choice as Animator
        /// bools, triggers, state plays and speed instead of sampling. cn falls back to "MaleIdle"
        /// when there is no base clip.
        /// </summary>
        private void DriveAnimator(ClubPerson p, float t)
        {
            Animator a = p.an;
            string cn = p.clip != null ? p.clip.name : "MaleIdle", alt = null;
            if (p.alt != null && p.altEvery > 0f)
            {
                bool isPurpose = p.alt.name.Contains("Danc") || p.alt.name == "Shuffling";
                if (isPurpose)
                {
                    float r = Mathf.Repeat(t + p.phase, p.altEvery + p.alt.length);
                    if (r < p.alt.length) alt = p.alt.name;
                }
                else
                {
                    if (p.talkUntil != p.lastTalkUntil) { p.lastTalkUntil = p.talkUntil; p.talkStart = Time.time; }
                    if (Time.time < p.talkUntil && Time.time - p.talkStart < p.alt.length) alt = p.alt.name;
                }
            }
            string ov = null;
            if (p.overrideClip != null)
            {
                if (t < p.overrideUntil) ov = p.overrideClip.name;
                else p.overrideClip = null;
            }
            bool walking = p.clip != null && p.clip == walkClip;
            bool purposeAlt = alt != null && (alt.Contains("Danc") || alt == "Shuffling");
            // Precedence for the body state: an override whose name starts with "Stand up" becomes
            // GetUp, then a dance or shuffle alternate, then the base clip name. Sleepers and
            // board-less skaters are forced to MaleIdle after that.
            string body = ov != null && ov.StartsWith("Stand up") ? "GetUp" : purposeAlt ? alt : cn;
            if (p.role == "sleeper") body = "MaleIdle";           // flat on the bench - a half-sitting body can never lie on it
            if (p.role == "skater" && body.StartsWith("Skateboard")) body = "MaleIdle"; // no board
            bool casual = p.casualSit && p.role == "sitter";
            // Counts frames outside a transition where layer 0 isn't in Sitting Idle, and the
            // count resets whenever it is. After more than 90 such frames, relaxed sitting is
            // given up for this person for good.
            if (casual && p.animStarted && !a.IsInTransition(0))
            {
                if (a.GetCurrentAnimatorStateInfo(0).IsName("Sitting Idle")) p.casualMiss = 0;
                else if (++p.casualMiss > 90)
                { p.casualSit = false; casual = false; p.casualMiss = 0; LoggerInstance.Msg($"Nightclub: {p.sourceName} didn't stay in the relaxed sitting pose - sits normally."); }
            }
            else if (!casual && body.StartsWith("Sitting") && p.animStarted && !a.IsInTransition(0))
            {
                if (a.GetCurrentAnimatorStateInfo(0).IsName("Sitting")) p.casualMiss = 0;
                else if (++p.casualMiss > 90) // ~1.5s: it is NOT going to, this hitch is final
                {
                    p.casualMiss = 0;
                    // Jumps into Sitting at a random normalized time. sitForced only keeps the log
                    // message from repeating, and the jump can happen again after another 90
                    // missed frames.
                    a.Play("Sitting", 0, UnityEngine.Random.value);
                    if (!p.sitForced) { p.sitForced = true; LoggerInstance.Msg($"Nightclub: {p.sourceName} ({p.role}) wasn't sitting - put into the game's Sitting state."); }
                }
            }
            // These bools are rewritten every call from body and cn. Sitting and IsCasualSitting
            // are set so that at most one of them is true.
            a.SetBool("IsDancing1", body == "Silly Dancing");
            a.SetBool("IsDancing2", body == "Shuffling");
            a.SetBool("IsDancing3", body == "House Dancing");
            a.SetBool("IsCasualSitting", body.StartsWith("Sitting") && casual);
            a.SetBool("Sitting", body.StartsWith("Sitting") && !casual);
            a.SetBool("SkateIdle", body.StartsWith("Skateboard"));
            a.SetBool("IsPissing", body.StartsWith("Pissing") || body == "NewPissing");
            a.SetBool("IsVomiting", body.Contains("Vomit"));
            a.SetBool("Smoking", cn == "Smoke");
            // Once layer 1 has reached Smoke, it is restarted at a random point, once per person,
            // so smokers don't puff together.
            if (cn == "Smoke" && !p.smokeDesynced && a.layerCount > 1 && !a.IsInTransition(1)
                && a.GetCurrentAnimatorStateInfo(1).IsName("Smoke")) { a.Play("Smoke", 1, UnityEngine.Random.value); p.smokeDesynced = true; }
            a.SetBool("Drinking", cn == "Drink" || alt == "Drink");
            a.SetBool("IsTyping", cn == "Typing");
            a.SetBool("PourItem", cn == "PourItem" || alt == "PourItem" || ov == "PourItem");
            // Triggers fire only when the alternate's name changes to one listed in
            // GestureTriggers, so each gesture fires once when it starts, not every frame.
            if (alt != p.lastAltName)
            {
                if (alt != null && GestureTriggers.TryGetValue(alt, out string ts)) a.SetTrigger(ts); // Greet etc. are one-shot in the game
                p.lastAltName = alt;
            }
            if (ov != p.lastOvName)
            {
                if (ov != null && GestureTriggers.TryGetValue(ov, out string ts)) a.SetTrigger(ts);
                p.lastOvName = ov;
            }
            // The locomotion blend: the walking clip in 'Direction' so it eases into and out of his speed rather than flipping
            // on the instant he moves.
            float dir = walking ? Mathf.Clamp01(p.walkV / ClubWalkSpeed) : 0f;
            // Example: walkV at half of ClubWalkSpeed gives dir 0.5.
            if (walking && p.walkV < 0.05f && p.path.Count > 0) dir = 0.35f; // a dawdling frame keeps the stride moving
            // Direction moves toward dir by at most 4 per second, so going from 0 to 1 takes 0.25
            // s.
            a.SetFloat("Direction", Mathf.MoveTowards(a.GetFloat("Direction"), dir, Time.deltaTime * 4f)); // eased
            a.SetFloat("Strafe", 0f);
            // Runs on the first call only, and bodies without a listed state leave the controller
            // where it starts.
            if (!p.animStarted)   // start the state the body needs rather than whatever the controller starts in
            {
                p.animStarted = true;
                string startState = body == "Silly Dancing" ? "Dancing" : body == "Shuffling" ? "Shuffling" : body == "House Dancing" ? "House Dancing"
                    : body.StartsWith("Sitting") ? (casual ? "Sitting Idle" : "Sitting") : body.StartsWith("Skateboard") ? "Skate Idle" : body.StartsWith("Pissing") ? "Pissing" : null;
                if (startState != null) a.Play(startState, 0, UnityEngine.Random.value);
            }
            // Lying holds Get Up (Back) on its first frame at speed 0. animHold makes the Play
            // happen only once.
            if (body == "Lying")
            {
                if (!p.animHold) { a.Play("Get Up (Back)", 0, 0f); p.animHold = true; }
                a.speed = 0f;
                p.animBody = body;
            }
            else
            {
                // GetUp stays frozen on that first frame until overrideStart, then plays at speed
                // 1 and clears animHold. Any other body uses its clip speed with a 0.05 floor.
                // When walking, speed blends from 1 toward WalkClipRate. Example: dir 0.4 gives a
                // factor of 0.6, and from dir 0.67 up the full walk rate applies.
                if (body == "GetUp")
                {
                    if (!p.animHold && t < p.overrideStart) { a.Play("Get Up (Back)", 0, 0f); p.animHold = true; }
                    a.speed = t < p.overrideStart ? 0f : 1f;
                    if (t >= p.overrideStart) p.animHold = false;
                }
                // Walking: Speed follows the walk's real speed rather than a fixed value, so the stride plants
                // instead of sliding. Everything else just runs at its own speed.
                else a.speed = walking ? Mathf.Lerp(1f, WalkClipRate(p), Mathf.Clamp01(dir * 1.5f)) : Mathf.Max(0.05f, p.speed);
                p.animBody = body;
            }
        }
        /// <summary>
        /// Decides by clip name alone. These clips skip the relaxed-pose mix and are sampled whole.
        /// </summary>
        private static bool IsFullBodyClip(UnityEngine.AnimationClip c)
        {
            string n = c.name;
            return n.Contains("Danc") || n == "Shuffling" || n.StartsWith("Sitting") || n.StartsWith("Skateboard") || n.StartsWith("Stand up") || n.Contains("Walk") || n.StartsWith("Guitar");
        }
        /// <summary>
        /// Averages the muscles of 12 walk frames evenly spaced over the clip to get a relaxed
        /// pose, sampling onto this person's own rig, and the caller then samples over it. If the
        /// walk clip is missing, null is returned without caching, so it is tried again later. A
        /// failure stores an empty array, so it isn't retried and null is returned from then on.
        /// </summary>
        private float[] RestMuscles(ClubPerson p)
        {
            if (restMuscles != null) return restMuscles;               // cached per session
            UnityEngine.AnimationClip walk = ClubClip("BasicMotions@Walk01 - Forwards");
            if (walk == null || p.poseHandler == null || p.an == null) return null;  // not measured yet - the mix is skipped, the gesture plays as before
            try
            {
                float[] sum = new float[UnityEngine.HumanTrait.MuscleCount];
                for (int i = 0; i < 12; i++)
                {
                    walk.SampleAnimation(p.an.gameObject, walk.length * i / 12f);
                    p.poseHandler.GetHumanPose(ref p.poseB);
                    for (int j = 0; j < sum.Length && j < p.poseB.muscles.Length; j++) sum[j] += p.poseB.muscles[j] / 12f;
                }
                restMuscles = sum;
                LoggerInstance.Msg("Nightclub: relaxed arms taken from the walk cycle.");
            }
            catch (Exception ex) { LoggerInstance.Warning("Nightclub: no relaxed pose (" + ex.Message + ")"); restMuscles = new float[0]; }
            return restMuscles.Length > 0 ? restMuscles : null;
        }
        /// <summary>
        /// Builds and caches, by clip name and for all people, a mask of MuscleCount + 1 entries:
        /// one per muscle the clip moves, plus a last entry that is true if any sampled frame lifts
        /// the body above 0.2. It also creates the pose handler when missing. It returns null for a
        /// cached whole-body clip, after poseMixBroken is set, or when there is no avatar.
        /// </summary>
        private bool[] MaskFor(ClubPerson p, UnityEngine.AnimationClip c)
        {
            bool[] cached;
            if (clipMasks.TryGetValue(c.name, out cached)) return cached;
            if (poseMixBroken || p.an == null || p.an.avatar == null) return null;
            try
            {
                if (p.poseHandler == null) p.poseHandler = new UnityEngine.HumanPoseHandler(p.an.avatar, p.an.transform);
                int n = UnityEngine.HumanTrait.MuscleCount;
                bool[] keep = new bool[n + 1];
                float[] lo = new float[n], hi = new float[n], sum = new float[n];
                for (int i = 0; i < n; i++) { lo[i] = 99f; hi[i] = -99f; }
                for (int f = 0; f < 8; f++) // a spread of frames across the clip
                {
                    // The f/7 spacing over 8 frames samples both the start and the end of the
                    // clip.
                    c.SampleAnimation(p.an.gameObject, c.length * f / 7f);
                    p.poseHandler.GetHumanPose(ref p.poseB);
                    for (int i = 0; i < n && i < p.poseB.muscles.Length; i++)
                    {
                        float v = p.poseB.muscles[i];
                        lo[i] = Mathf.Min(lo[i], v); hi[i] = Mathf.Max(hi[i], v); sum[i] += v;
                    }
                    if (p.poseB.bodyPosition.y > 0.2f) keep[n] = true;
                }
                // A muscle counts as moving if it swings by more than 0.03 over the sampled
                // frames, or if its mean sits past 0.08.
                for (int i = 0; i < n; i++) keep[i] = (hi[i] - lo[i]) > 0.03f || Mathf.Abs(sum[i] / 8f) > 0.08f;
                var mn = UnityEngine.HumanTrait.MuscleName;
                // These clips keep both arms whatever the arms do in them.
                bool inPlace = c.name.StartsWith("Pissing") || c.name.Contains("Vomit") || c.name == "Typing";
                for (int side = 0; side < 2; side++)
                {
                    string layer = side == 0 ? "Left " : "Right ", finger = side == 0 ? "LeftHand." : "RightHand.";
                    float arm = 0f;
                    for (int i = 0; i < n && i < mn.Length; i++)
                        if (mn[i].StartsWith(layer + "Arm") || mn[i].StartsWith(layer + "Forearm")
                            || mn[i].StartsWith(layer + "Hand") || mn[i].StartsWith(layer + "Shoulder"))
                            arm = Mathf.Max(arm, hi[i] - lo[i]);
                    // Each arm side, fingers included, is kept or dropped as one unit: it is kept
                    // only if some arm, forearm, hand or shoulder muscle on that side ranges more
                    // than 0.06. Example: a left-arm range of 0.05 drops the whole left arm, even
                    // though 0.05 passed the 0.03 test above.
                    bool act = inPlace || arm > 0.06f;
                    for (int i = 0; i < n && i < mn.Length; i++)
                        if (mn[i].StartsWith(layer + "Arm") || mn[i].StartsWith(layer + "Forearm")
                            || mn[i].StartsWith(layer + "Hand") || mn[i].StartsWith(layer + "Shoulder")
                            || mn[i].StartsWith(finger)) keep[i] = act;
                }
                // Without body height, the leg, foot and toe muscles are dropped so the legs come
                // from the base pose.
                if (!keep[n])
                    for (int i = 0; i < n && i < mn.Length; i++)
                        if (mn[i].Contains("Upper Leg") || mn[i].Contains("Lower Leg")
                            || mn[i].Contains("Foot") || mn[i].Contains("Toes")) keep[i] = false;
                // moved includes the height entry, so the mask becomes null only when every muscle
                // and the height flag are all set.
                int moved = 0; foreach (bool k in keep) if (k) moved++;
                if (moved == keep.Length) keep = null; // everything moves: treat it as a whole-body clip, don't mix
                clipMasks[c.name] = keep;
                LoggerInstance.Msg($"Nightclub: clip '{c.name}' moves {moved - (keep != null && keep[n] ? 1 : 0)}/{n} muscles" + (keep == null ? " (full body)" : keep[n] ? "" : ", not the body height"));
                return keep;
            }
            catch (Exception ex) { poseMixBroken = true; LoggerInstance.Warning("Nightclub: reading the pose failed (" + ex.Message + ")"); return null; }
        }
        /// <summary>
        /// For seated people (ts 0 and not waiters), casts down from 5 cm above the hips target
        /// over 0.45 m through all layers, ignoring triggers. A hit 2 to 38 cm below the target
        /// that isn't part of the person's own holder counts as a seat. Example: target y 0.5 with
        /// a hit at 0.2 is a drop of 0.3, which counts as a seat. A hit at 0.49 is only 0.01 down
        /// and is rejected.
        /// </summary>
        private void CheckSeat(ClubPerson p)
        {
            if (p.ts != 0 || p.role == "waiter") { p.seatChecked = true; return; }   // waiters aren't seated
            Vector3 place = p.holder.parent != null ? p.holder.parent.TransformPoint(p.hipsTarget) : p.hipsTarget; // where the hips are meant to be
            bool grounded = false;
            var all = UnityEngine.Physics.RaycastAll(place + Vector3.up * 0.05f, Vector3.down, 0.45f, -1, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in all)   // every solid chair under him, not just the nearest
            {
                float drop = place.y - h.point.y;
                if (drop > 0.02f && drop < 0.38f && !h.collider.transform.IsChildOf(p.holder)) { grounded = true; break; }
            }
            p.seatChecked = true;
            if (grounded) return;
            LoggerInstance.Warning($"Nightclub: {p.role} at {(p.holder.parent != null ? p.holder.parent.InverseTransformPoint(place) : place)} had no seat under them - standing instead.");
            p.anchorHips = false;
            // Without a seat the person is unanchored and stands in MaleIdle with a conversation
            // gesture every 8 s.
            p.clip = ClubClip("MaleIdle"); p.alt = ClubClip("ConversationGesture1"); p.altEvery = 8f;
        }
        /// <summary>
        /// True when a Face-named material and at least one other material, among those with
        /// _Layer_1_Color, have a texture set in one of layer slots 0 to 9. Results are cached by
        /// instance id, but only a cached true is returned directly, and a cached false is worked
        /// out again.
        /// </summary>
        private static bool IsPainted(Il2CppScheduleOne.AvatarFramework.Avatar avatar)
        {
            int id = avatar.GetInstanceID();
            bool yes;
            if (paintedCache.TryGetValue(id, out yes) && yes) return true; // "painted" only ever goes one way here
            bool face = false, body = false;
            foreach (UnityEngine.Renderer r in avatar.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                UnityEngine.Material m = r != null ? r.sharedMaterial : null;
                if (m == null || !m.HasProperty("_Layer_1_Color")) continue;
                bool layered = false;
                for (int c = 0; c <= 9 && !layered; c++)
                    if (m.HasProperty("_Layer_" + c + "_Texture") && m.GetTexture("_Layer_" + c + "_Texture") != null) layered = true;
                if ((m.name ?? "").StartsWith("Face")) face |= layered; else body |= layered;
            }
            yes = face && body;
            paintedCache[id] = yes;
            return yes;
        }
        private Il2CppScheduleOne.NPCs.NPC PriestLook()
        {
            // Returns the NPC that FindNpcLook finds for the single name given, or null after a
            // warning.
            NPC priest = FindNpcLook(new string[] { "Walter" }, null);
            if (priest == null) LoggerInstance.Warning("Nightclub: the priest (Walter) wasn't found - nobody in a cassock tonight.");
            return priest;
        }

        /// <summary>
        /// For each spot, d is the flat XZ distance to the nearest other active person, measured at
        /// the end of their path if they are walking, or zero if someone has claimed that spot. The
        /// first spot with d over 0.6 is returned, and -1 when every spot has someone within that
        /// range. With no other active people, d stays at MaxValue and spot 0 is returned.
        /// </summary>
        private int FreeHangoutSpot(ClubPerson me)
        {
            int best = 0; float bestDist = -1f;
            for (int i = 0; i < HangoutSpots.Length; i++)
            {
                float d = float.MaxValue;
                foreach (ClubPerson o in clubPeople)
                {
                    if (o == me || o.holder == null || !o.holder.gameObject.activeInHierarchy) continue;
                    if (o.spot == i) { d = 0; break; }                       // someone's already claimed it
                    // where he's going counts as much as where he is, so two don't settle on the same spot at once
                    Vector3 at = o.path.Count > 0 ? o.path[o.path.Count - 1] : o.holder.localPosition;
                    Vector3 delta = at - HangoutSpots[i]; delta.y = 0f;
                    d = Mathf.Min(d, delta.magnitude);
                }
                if (d > 0.6f) return i;                                   // a free one
                if (d > bestDist) { bestDist = d; best = i; }
            }
            return -1; // the floor's full.
        }
        /// <summary>
        /// Queue places step 0.68 along z and 0.02 along x. Example: slot 0 is at (4.82, 0, 5.75)
        /// and slot 2 at (4.86, 0, 7.11).
        /// </summary>
        private static UnityEngine.Vector3 ToiletSlot(int i) { return new UnityEngine.Vector3(4.82f + 0.02f * i, 0f, 5.75f + 0.68f * i); }

        // Where the next person in the men's queue stands
        private UnityEngine.Vector3 LineEndFromWest() { UnityEngine.Vector3 before = ToiletSlot(toiletLine.Count); return new UnityEngine.Vector3(before.x - 0.45f, 0f, before.z); }

        /// <summary>
        /// Returns the lowest sink index that no other person holds, or -1 when all are taken. Sink
        /// values outside the array are ignored.
        /// </summary>
        private int FreeSink(ClubPerson me)
        {
            bool[] taken = new bool[WomenSinks.Length];
            foreach (ClubPerson o in clubPeople) if (o != me && o.sink >= 0 && o.sink < taken.Length) taken[o.sink] = true;
            for (int i = 0; i < taken.Length; i++) if (!taken[i]) return i;
            return -1;
        }
        /// <summary>
        /// The first call tries the names in order and keeps the first clip found in walkClip,
        /// which the other methods compare against, and the lookup is never repeated even if
        /// nothing was found. The MaleIdle fallback is returned but not stored, so walkClip stays
        /// null in that case.
        /// </summary>
        private UnityEngine.AnimationClip WalkClip()
        {
            if (!walkClipLooked)
            {
                walkClipLooked = true;
                foreach (string name in new[] { "BasicMotions@Walk01 - Forwards", "Walk01", "Walking", "Walk" })
                    if ((walkClip = ClubClip(name)) != null) break;
                LoggerInstance.Msg("Nightclub: walking animation: " + (walkClip != null ? walkClip.name : "none found (they glide)"));
            }
            return walkClip ?? ClubClip("MaleIdle");
        }
    }
}
