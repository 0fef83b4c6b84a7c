/*
 * Animates a skater swinging across a half-pipe ramp, makes club people turn and sway their heads
 * and bodies, and builds a shared towel mesh. On each call, UpdateSkater advances a state machine
 * by Time.deltaTime; its state lives in sk-prefixed fields on the partial Core class. Each state
 * places the board and rider through PlaceBoard and PlaceRider, PlaceAtTop or StartSkaterFall, and
 * queues speech through Say and the SayLater coroutine. Riding is a sine swing, x =
 * skA·sin(skTheta). Its amplitude changes only as the rider crosses the centre, and stalls and
 * deck visits begin only at the turning points. The look and sway helpers rotate bones in world
 * space through Turn, and LookToward smooths each person's gaze target across frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// States of skState: 0 rides back and forth, 1 runs a trick, 2 lies fallen while the board
    /// coasts, 4 glides the board back under the rider, 5 is a short hop toward the ramp top and
    /// back, 7 hops up onto the deck, and 6 stays there. Every branch may set crouchT, and skCrouch
    /// eases toward it at the end of the call.
    /// </summary>
    void UpdateSkater()
    {
        bool haveBoard = skaterBoard != null && skaterBoard.gameObject.activeInHierarchy
                      && skater != null && skater.holder != null;
        // Nothing moves while the board is inactive or the skater has no holder transform.
        if (!haveBoard || skater.holder == null) return;
        float dt = Time.deltaTime;
        // A negative skNextAsk means the timers are unset. The first kickflip request then comes
        // 10–16 s from now and the first shove 18–26 s from now.
        if (skNextAsk < 0f)
        {
            skNextAsk = Time.time + UnityEngine.Random.Range(10f, 16f);
            skNextShove = Time.time + UnityEngine.Random.Range(18f, 26f);
        }
        // Only the first active watcher is used. It may stay null, so every watcher use below
        // checks for null.
        ClubPerson watcher = null;
        foreach (var p in clubPeople)
            if (p.role == "watcher" && p.holder != null
                && p.holder.gameObject.activeInHierarchy) { watcher = p; break; }

        // Requests are made only while riding with no trick pending. skTrick 0 is the kickflip
        // asked for here, and 1 is the shove scheduled below. Because this branch is tested first,
        // it wins when both timers have run out.
        if (skState == 0 && skTrickAt < 0f && Time.time > skNextAsk)
        {
            if (watcher != null && watcher.speech != null)
                Say(watcher.speech,
                    UnityEngine.Random.value < 0.7f ? "Do a kickflip!" : "Kickflip! Come on!",
                    3f);
            // The trick fires no sooner than 1.2 s after the request, and only once the rider is
            // near the centre (see the check further down).
            skTrickAt = Time.time + 1.2f;
            skTrick = 0;
            if (skater.speech != null)
                MelonCoroutines.Start(SayLater(skater.speech,
                    SkaterReady[UnityEngine.Random.Range(0, SkaterReady.Length)], 1f));
        }
        else if (skState == 0 && skTrickAt < 0f && Time.time > skNextShove)
        {
            // The shove is due at once. Setting skTrickAt blocks both branches until the trick has
            // been consumed.
            skTrickAt = Time.time;
            skTrick = 1;
            skNextShove = Time.time + UnityEngine.Random.Range(18f, 30f);
        }
        // All board placement is in the local space of the board's parent.
        Transform board = skaterBoard.parent;
        // Fallback crouch target for branches that don't set their own.
        float crouchT = 0.06f;
        switch (skState)
        {
            // Deck stay. skT starts between -1.5 and 0, so the rider stays up for 2.6–4.1 s.
            // keepUp then falls from 1 to 0 over 0.5 s, sliding the rider from the deck back to
            // the ramp end.
            case 6:
                skT += dt;
                float keepUp = skT < 2.6f ? 1f : 1f - Mathf.Clamp01((skT - 2.6f) / 0.5f);
                crouchT = skT < 2.3f ? 0.02f : 0.12f;
                // Example: at skT 2.85, keepUp is 0.5, so the smoothstep puts the rider halfway
                // between the deck spot and the ramp end.
                PlaceAtTop(skStallSide, Mathf.SmoothStep(0f, 1f, keepUp));
                if (keepUp <= 0f)
                {
                    // The rider restarts at deck amplitude with skTheta at ±π/2, so x =
                    // skStallSide·skA is exactly the ramp end. skNextA brings the swing back to
                    // normal after the next centre crossing.
                    skState = 0; skA = SkateDeckA;
                    skNextA = SkateNormA; SkFromTop(); skTheta = skStallSide > 0f ? Mathf.PI/2f : -Mathf.PI/2f;
                }
                break;
            // Hop onto the deck. prep goes from 0 to 1 in 0.6 s, and the 0.32 hop makes a
            // sin-shaped arc that is zero at both ends.
            case 7:
                skT += dt;
                float prep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(skT / 0.6f));
                crouchT = skT < 0.15f ? 0.16f
                        : skT < 0.45f ? 0.1f : 0.05f;
                PlaceAtTop(skStallSide, prep, hop: 0.32f);
                if (skT >= 0.6f)
                {
                    // A negative start for skT lengthens the stay in state 6 by a random amount.
                    skState = 6; skT = UnityEngine.Random.Range(-1.5f, 0f);
                    if (skater.speech != null
                        && UnityEngine.Random.value < 0.4f)
                        Say(skater.speech, SkaterDeckLines[UnityEngine.Random.Range(0, SkaterDeckLines.Length)], 2.5f);
                }
                break;
            case 5:
                skT += dt;
                // hopW rises from 0 to 1 over 0.35, holds for 1 s, then falls. Clamp01
                // below keeps a negative hopW from pushing the board past the start point.
                float hopW = skT < 0.35f ? skT / 0.35f
                           : skT < (0.35f + 1f)
                             ? 1f
                             : 1f - (skT - (0.35f + 1f)) / 0.35f;
                // Stand tall while the hop is near its peak, and crouch otherwise.
                crouchT = hopW > 0.9f ? 0.03f : 0.12f;
                // The board only gets 45% of the way toward the deck spot before returning.
                PlaceAtTop(skStallSide,
                    0.45f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(hopW)));
                // The hop ends at 1.7 s, when hopW has fallen back to 0.
                if (skT >= 0.35f + 1.35f) { skState = 0; SkFromTop(); }
                break;
            case 0:
            case 1:
                // Previous phase and position, used to detect the centre crossing and the
                // turnaround below.
                float tPrev = skTheta;
                float xPrev = skA * Mathf.Sin(skTheta);
                // The phase advances by 2π per SkatePeriod seconds, one full back-and-forth.
                skTheta += dt * 2f * Mathf.PI / SkatePeriod;
                float x = skA * Mathf.Sin(skTheta);
                // A sign change in x means the rider has just crossed the centre. The amplitude
                // switches only here, where x is small, so the position jumps very little. xPrev
                // != 0 skips a start exactly at centre.
                if (xPrev != 0 && Mathf.Sign(x) != Mathf.Sign(xPrev))
                {
                    skA = skNextA;
                    // x is recomputed so this frame already uses the new amplitude.
                    x = skA * Mathf.Sin(skTheta);
                    // After a bail or descent the swing is shorter than normal, and it grows by
                    // 0.45 per half swing. Example: 0.5, then 0.95, and so on up to SkateNormA.
                    if (skA < SkateNormA - 0.01f)
                        skNextA = Mathf.Min(SkateNormA, skA + 0.45f);
                    else if (skTrickAt < 0f && Time.time > skNextDeck)
                    {
                        // A deck visit is planned for the next half swing, and the next one is
                        // scheduled about 30–45 s later at the default tuning.
                        skNextA = SkateDeckA; skGoDeck = true;
                        skNextDeck = Time.time
                                   + Tune("skater.deck_every", 35f) * UnityEngine.Random.Range(0.85f, 1.3f);
                    }
                    else skNextA = UnityEngine.Random.value < 0.3f
                        ? RampFlat + RampR * Tune("skater.high2", 0.86f)
                        : SkateNormA * UnityEngine.Random.Range(0.92f, 1f);
                    SkPickSlope(skA);
                }
                // cos(skTheta) changes sign at π/2 + kπ, the turning points where x stops and
                // reverses.
                bool justTurned = Mathf.Sign(Mathf.Cos(tPrev))
                                  != Mathf.Sign(Mathf.Cos(skTheta));
                // If the deck end is blocked, the planned visit is dropped and retried no sooner
                // than 8 s later.
                if (skState == 0 && skGoDeck && justTurned
                    && skA >= SkateDeckA - 0.001f
                    && !SkEndClear(Mathf.Sign(Mathf.Sin(skTheta)),
                                   SkZ(Mathf.Sign(Mathf.Sin(skTheta)) * skA),
                                   SkBlockers(true)))
                { skGoDeck = false; skNextDeck = Time.time + 8f; }
                if (skState == 0 && skGoDeck && justTurned && skA >= SkateDeckA - 0.001f)
                {
                    // Snaps the phase to the nearest turning point so sin is exactly ±1. Example:
                    // 1.62 rounds to (1.62 − 1.571)/π ≈ 0, which gives π/2.
                    skTheta = Mathf.Round((skTheta - Mathf.PI / 2f) / Mathf.PI)
                            * Mathf.PI + Mathf.PI / 2f;
                    skStallSide = Mathf.Sign(Mathf.Sin(skTheta));
                    // The lane z is fixed for the whole stay so PlaceAtTop keeps a constant depth.
                    skZTop = SkZ(skStallSide * skA);
                    skState = 7; skT = 0f; skGoDeck = false;
                    // The pose is placed at q = 0 in the same frame, so the rider starts exactly
                    // at the ramp end.
                    PlaceAtTop(skStallSide, 0f);
                }
                else if (skState == 0 && skA >= SkateTopA - 0.001f && justTurned
                    && SkEndClear(Mathf.Sign(Mathf.Sin(skTheta)),
                                   SkZ(Mathf.Sign(Mathf.Sin(skTheta)) * skA),
                                   SkBlockers(true)))
                {
                    // Same snap as for the deck, but for the short hop at the top. It needs at
                    // least SkateTopA amplitude and a clear end.
                    skTheta = Mathf.Round((skTheta - Mathf.PI / 2f) / Mathf.PI)
                            * Mathf.PI + Mathf.PI / 2f;
                    skStallSide = Mathf.Sign(Mathf.Sin(skTheta));
                    skZTop = SkZ(skStallSide * skA);
                    skState = 5; skT = 0f;
                    PlaceAtTop(skStallSide, 0f);
                }
                else
                {
                    // Both stay zero outside a trick, so the board rides flat.
                    float flip = 0f, flipY = 0f;
                    // The crouch is deepest at the centre and shallowest at the ends. Example: x =
                    // 0 gives 0.15, |x| = skA/2 gives 0.0675, and |x| = skA gives 0.04.
                    crouchT = 0.04f + 0.11f * Mathf.Pow(
                        Mathf.Clamp01(1f - Mathf.Abs(x) / Mathf.Max(0.1f, skA)), 2f);
                    // A pending trick only starts once the rider is within 0.35 of the
                    // centre. Resetting skTrickAt to -1 marks the trick as consumed.
                    if (skState == 0 && skTrickAt > 0f && Time.time > skTrickAt
                        && Mathf.Abs(x) < 0.35f)
                    {
                        // skTrickAt = -1 marks the trick as consumed. skAttempts counts both
                        // landings and bails.
                        skState = 1; skT = 0f; skTrickAt = -1f; skAttempts++;
                        // A kickflip lands 85% of the time and a shove 97%. Both outcomes are
                        // decided at takeoff.
                        skLands = skTrick == 0 ? UnityEngine.Random.value < 0.85f
                                               : UnityEngine.Random.value < 0.97f;
                        // The skater.force_bail tuning value forces a failure and re-asks 6 s
                        // later.
                        if (Tune("skater.force_bail", 0f) > 0.5f)
                        { skLands = false; skNextAsk = Time.time + 6f; }
                    }
                    if (skState == 1)
                    {
                        // Dividing by 0.72 makes skT run from 0 to 1 over 0.72 s.
                        skT += dt / 0.72f;
                        float p = Mathf.Clamp01(skT);
                        // The lift follows one sine hump, peaking mid-trick at 0.4 for a kickflip
                        // or 0.3 for a shove.
                        flip = Mathf.Sin(p * Mathf.PI) * (skTrick == 0 ? 0.4f : 0.3f);
                        // The spin runs from p 0.1 to 0.72, reaching a full 360° flip or a 180°
                        // shove.
                        flipY = Mathf.SmoothStep(0f, skTrick == 0 ? 360f : 180f,
                                                 Mathf.Clamp01((p - 0.1f) / 0.62f));
                        crouchT = p < 0.12f ? 0.16f
                                : p > 0.85f ? 0.13f : 0.09f;
                        // A failed trick bails past 55%. The break leaves the switch before
                        // PlaceBoard, because StartSkaterFall has already placed board and rider
                        // and set state 2.
                        if (!skLands && p > 0.55f)
                        {
                            StartSkaterFall(x, watcher);
                            break;
                        }
                        if (skT >= 1f)
                        {
                            skState = 0;
                            // Max(1, …) keeps the divisor at least 1 when the tuning value is 0.
                            // Because bails also count, a cheer can land on a non-multiple landing
                            // count.
                            if (skAttempts % UnityEngine.Mathf.Max(1,
                                    UnityEngine.Mathf.RoundToInt(Tune("skater.cheer_every", 3f))) == 0)
                                CheerSkater(watcher);
                            // Only landed kickflips trigger lines and push back the next request.
                            // Shove landings are silent.
                            if (skTrick == 0)
                            {
                                if (skater.speech != null)
                                    Say(skater.speech, SkaterLanded[UnityEngine.Random.Range(0, SkaterLanded.Length)], 2.5f);
                                if (watcher != null && watcher.speech != null)
                                    MelonCoroutines.Start(SayLater(watcher.speech, WatcherLanded[UnityEngine.Random.Range(0, WatcherLanded.Length)], 0.8f));
                                skNextAsk = Time.time + UnityEngine.Random.Range(16f, 26f);
                            }
                        }
                    }
                    // PlaceBoard must run first, because it sets the skYaw that PlaceRider reads.
                    PlaceBoard(x, flip * 0.9f, flipY, shove: skTrick == 1);
                    // After a remount, state 4 resets skStepT to 0, so the rider starts 0.11 lower
                    // and rises over 0.3 s.
                    skStepT = Mathf.Min(1f, skStepT + dt / 0.3f);
                    PlaceRider(x, flip - 0.11f * (1f - skStepT));
                }
                break;
            case 2:
                skT += dt;
                // The board slows by 1.6 per second squared, so the 2.2 start speed stops in about
                // 1.4 s.
                skBoardV = Mathf.MoveTowards(skBoardV, 0f, 1.6f * dt);
                Vector3 fp = skaterBoard.localPosition
                           + new Vector3(skBoardV * dt, 0, 0);
                // The board stays within the flat section and follows its height.
                float uu = Mathf.Clamp(fp.x - RampX, -RampFlat, RampFlat);
                skaterBoard.localPosition = new Vector3(RampX + uu,
                    RampHeight(uu) + RampLift, skZc);
                // Recovery begins 0.2 s after the get-up override ends, or after 9 s in any case.
                if (Time.time > skater.overrideUntil + 0.2f || skT > 9f)
                {
                    skater.overrideClip = null; skater.blendDur = 0.35f;
                    skState = 4; skT = 0f; skBoardFrom = skaterBoard.localPosition;
                }
                crouchT = 0f;
                break;
            case 4:
                skT += dt / 0.9f;
                // The landing point is the rider's current x in board-parent space, clamped to the
                // flat section, so the board returns under them.
                float landU = Mathf.Clamp(
                    board.InverseTransformPoint(skater.holder.position).x - RampX,
                    -RampFlat, RampFlat);
                Vector3 target = new Vector3(RampX + landU, RampLift, skZc);
                skaterBoard.localPosition = Vector3.Lerp(skBoardFrom, target,
                                              Mathf.SmoothStep(0f, 1f, skT));
                // Each frame slerps from the current rotation, with the factor reaching 1 at half
                // time, so the board is upright halfway through.
                skaterBoard.localRotation = Quaternion.Slerp(skaterBoard.localRotation,
                                              Quaternion.identity, Mathf.Clamp01(skT * 2f));
                if (skT >= 1f)
                {
                    skState = 0; skStepT = 0f;
                    // skA stays just above |landU| so the Asin argument is valid. skTheta is
                    // chosen so skA·sin(skTheta) equals landU. Example: landU 0.6 gives skA 0.62
                    // and skTheta ≈ 1.32; cos is then non-negative, so x heads toward positive.
                    skA = Mathf.Max(0.35f, Mathf.Abs(landU) + 0.02f);
                    skNextA = Mathf.Min(SkateNormA, skA + 0.45f);
                    skTheta = Mathf.Asin(Mathf.Clamp(landU / skA, -1f, 1f));
                    skater.holder.rotation = board.rotation * SkaterStance;
                }
                crouchT = 0f;
                break;
        }
        // The crouch changes by at most 0.6 per second, so crouchT jumps between states still
        // blend.
        skCrouch = Mathf.MoveTowards(skCrouch, crouchT, dt * 0.6f);
        // Lane motion runs only while riding or doing a trick.
        SkLaneUpdate(dt, skState == 0 || skState == 1);
    }

    /// <summary>
    /// Places the board at ramp position u, tilted by the ramp slope around z, yawed by skYaw and
    /// lifted along the slope normal. A shove spins about the up axis, and a flip turns about the
    /// board's length axis (right).
    /// </summary>
    void PlaceBoard(float u, float lift, float flip, bool shove)
    {
        float slope = RampSlope(u);
        var slopeRot = Quaternion.Euler(0f, 0f, slope);
        skYaw = SkYawAt(u);
        skaterBoard.localPosition = new Vector3(RampX + u, RampHeight(u) + RampLift, SkZ(u))
                                  + slopeRot * Vector3.up * lift;
        skaterBoard.localRotation = slopeRot * Quaternion.Euler(0f, skYaw, 0f)
                                  * (shove ? Quaternion.AngleAxis(flip, Vector3.up)
                                           : Quaternion.AngleAxis(flip, Vector3.right));
    }

    /// <summary>
    /// Puts the rider 0.11 plus lift above the ramp point along the slope normal. The point is
    /// recomputed from u rather than read from the board, so the trick lift has to be passed in.
    /// Lean scales the slope by skater.ramp_lean.
    /// </summary>
    void PlaceRider(float u, float lift)
    {
        Transform board = skaterBoard.parent;
        var slopeRot = Quaternion.Euler(0f, 0f, RampSlope(u));
        float lean = RampSlope(u) * Tune("skater.ramp_lean", 1f);
        skater.holder.rotation = board.rotation * Quaternion.Euler(0f, 0f, lean)
                               * Quaternion.Euler(0f, skYaw, 0f) * SkaterStance;
        Vector3 boardWorld = board.TransformPoint(
            new Vector3(RampX + u, RampHeight(u) + RampLift, SkZ(u)));
        skater.holder.position = boardWorld + board.rotation * slopeRot * Vector3.up * (0.11f + lift);
    }

    /// <summary>
    /// q 0 is the ramp end at deck amplitude, and q 1 is the standing spot RampFlat + 1.56 out at
    /// height 1.3. The tilt is gone by q 0.625; at q 0.45 about 19% of the end slope remains.
    /// </summary>
    void PlaceAtTop(float side, float q, float hop = 0.06f)
    {
        Transform board = skaterBoard.parent;
        float endU = side * SkateDeckA;
        float standX = side * (RampFlat + 1.56f);
        float slope = Mathf.Lerp(RampSlope(endU), 0f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(q * 1.6f)));
        Vector3 startLocal = new Vector3(RampX + endU, RampHeight(endU) + RampLift, skZTop);
        Vector3 standLocal = new Vector3(RampX + standX, 1.3f + RampLift, skZTop);
        // sin(q·π) is zero at both ends, so the hop never offsets the start or the standing pose.
        Vector3 lo = Vector3.Lerp(startLocal, standLocal, q)
                   + Vector3.up * (hop * Mathf.Sin(q * Mathf.PI));
        Quaternion slopeRot = Quaternion.Euler(0f, 0f, slope);
        skaterBoard.localPosition = lo;
        skaterBoard.localRotation = slopeRot * Quaternion.Euler(0f, skYaw, 0f);
        skater.holder.rotation = board.rotation * slopeRot
                               * Quaternion.Euler(0f, skYaw, 0f) * SkaterStance;
        skater.holder.position = board.TransformPoint(lo)
                               + board.rotation * slopeRot * Vector3.up * 0.11f;
    }

    /// <summary>
    /// Sets state 2, sends the board sliding 2.2 per second in the current travel direction (the
    /// sign of cos), flips it upside down, and drops the rider on the flat section.
    /// </summary>
    void StartSkaterFall(float u, ClubPerson watcher)
    {
        skState = 2; skT = 0f;
        float dirSign = Mathf.Cos(skTheta) >= 0f ? 1f : -1f;
        skBoardV = dirSign * 2.2f;
        Transform board = skaterBoard.parent;
        // The rider is clamped to ±1.1, while the lane z uses the unclamped u.
        float su = Mathf.Clamp(u, -1.1f, 1.1f);
        skZc = SkZ(u);
        skD = 0f;
        skater.holder.rotation = board.rotation
            * Quaternion.Euler(0f, UnityEngine.Random.value < 0.5f ? 0f : 180f, 0f);
        skater.holder.position = board.TransformPoint(
            new Vector3(RampX + su, RampLift, skZc));
        var getUp = GetUpClip();
        skater.blendDur = 0.45f; skater.overrideClip = getUp;
        // The get-up animation starts 2 s after the bail and lasts the clip's length, or 1.5 s
        // without a clip. State 2 waits on overrideUntil.
        skater.overrideStart = Time.time + 2f;
        skater.overrideUntil = skater.overrideStart
            + (getUp != null ? getUp.length : 1.5f);
        skCrouch = 0f;
        skaterBoard.localRotation = Quaternion.Euler(180f, 0f, 0f);

        if (skater.speech != null)
            MelonCoroutines.Start(SayLater(skater.speech,
                SkaterFell[UnityEngine.Random.Range(0, SkaterFell.Length)], 0.6f));
        if (watcher != null && watcher.speech != null)
            MelonCoroutines.Start(SayLater(watcher.speech,
                WatcherFell[UnityEngine.Random.Range(0, WatcherFell.Length)], 1.4f));
        skNextAsk = Time.time + (Tune("skater.force_bail", 0f) > 0.5f ? 8f : UnityEngine.Random.Range(16f, 26f));
        LoggerInstance.Msg($"Nightclub: skater bail at u {su:F2} (flat +/-{RampFlat:F1})");
    }

    /// <summary>
    /// Prefers the exact clip name, and otherwise returns the first clubClips entry, in enumeration
    /// order, that starts with either prefix. Returns null when nothing matches.
    /// </summary>
    AnimationClip GetUpClip()
    {
        var clip = ClubClip("Stand up from back");
        if (clip != null) return clip;
        foreach (var entry in clubClips)
            if (entry.Key.StartsWith("Stand up from") || entry.Key.StartsWith("Get Up"))
                return entry.Value;
        return null;
    }

    /// <summary>
    /// A coroutine that waits whole frames until the delay has passed, then speaks for 3 s unless
    /// the anchor is null or destroyed by then.
    /// </summary>
    IEnumerator SayLater(Transform anchor, string text, float delay)
    {
        float until = Time.time + delay;
        while (Time.time < until) yield return null;
        if (anchor != null) Say(anchor, text, 3f);
    }

    void FazaExtras(ClubPerson p, float t, Vector3 cam)
    {
        // Tries again every 5 s until ShroomEyesOf gives a true result.
        if (!p.shroomEyes && t > p.shroomTryAt)
        {
            p.shroomTryAt = t + 5f;
            p.shroomEyes = ShroomEyesOf(p.look);
        }
        float sway = t * 0.6f + 1.3f;
        // Looks at the camera only when it is within 4 m, no sip has started, and the first 10 s
        // of each 20 s cycle is running. Otherwise the head sways.
        if (p.sipStart < 0f && Vector3.Distance(cam, p.holder.position) < 4f
            && Mathf.Repeat(t * 0.05f, 1f) < 0.5f)
            LookToward(p, cam, 5f, 70f);
        else if (p.head != null)
        {
            Turn(p.head, p.holder.forward, 9f * Mathf.Sin(sway));
            Turn(p.head, p.holder.right, -4f * Mathf.Cos(sway * 0.7f));
        }
    }

    void TripperExtras(ClubPerson p, float t)
    {
        // phase offsets the sway so trippers don't move in step.
        float sway = t * 0.9f + p.phase * 3f;
        if (p.head != null)
        {
            Turn(p.head, p.holder.forward, 14f * Mathf.Sin(sway));
            // The nod swings between -14° and -2°, so the head stays tipped.
            Turn(p.head, p.holder.right, -8f + 6f * Mathf.Cos(sway * 0.7f));
        }
        if (p.chest != null)
            Turn(p.chest, p.holder.forward, 6f * Mathf.Sin(sway * 0.5f + 1f));
        if (!p.shroomEyes && t > p.shroomTryAt)
        {
            p.shroomTryAt = t + 5f;
            p.shroomEyes = ShroomEyesOf(p.look);
        }
    }

    /// <summary>
    /// Rotates the spine so the hips-to-head pitch moves toward wantDeg by fraction w. Example: a
    /// pitch of 30°, wantDeg 0 and w 0.5 lowers the head 15°.
    /// </summary>
    void FlattenLying(ClubPerson p, float wantDeg, float w)
    {
        if (p.spine == null || p.head == null || p.hips == null || w <= 0f) return;
        Vector3 body = p.head.position - p.hips.position;
        Vector3 flat = new Vector3(body.x, 0f, body.z);
        // A nearly vertical body has no usable horizontal direction for the axis.
        if (flat.magnitude < 0.15f) return;
        float pitch = Mathf.Atan2(body.y, flat.magnitude) * Mathf.Rad2Deg;
        Vector3 axis = Vector3.Cross(Vector3.up, flat.normalized);
        p.spine.rotation = Quaternion.AngleAxis((pitch - wantDeg) * w, axis) * p.spine.rotation;
    }

    /// <summary>
    /// Rotates a bone in world space about the given axis, and skips turns under 0.01°.
    /// </summary>
    void Turn(Transform bone, Vector3 axis, float degrees)
    {
        if (bone != null && Mathf.Abs(degrees) > 0.01f)
            bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
    }

    void LookToward(ClubPerson p, Vector3 target, float maxDistance, float maxAngle)
    {
        if (p.head == null) return;
        int frame = Time.frameCount;
        // The smoothed target resets to the raw target on the first call or after 30 frames
        // without one. A second call in the same frame leaves it unchanged.
        if (p.lookSmoothFrame < 0 || frame - p.lookSmoothFrame > 30)
            p.lookSmooth = target;
        else if (frame != p.lookSmoothFrame)
            p.lookSmooth = Vector3.Lerp(p.lookSmooth, target,
                1f - Mathf.Exp(-Time.deltaTime * Tune("look.speed", 7f)));
        p.lookSmoothFrame = frame;
        target = p.lookSmooth;
        if ((target - p.head.position).sqrMagnitude < maxDistance * maxDistance)
            SetCloneGaze(p.look, target);
        Vector3 toTarget = target - p.head.position;
        if (toTarget.magnitude > maxDistance) return;
        // The yaw is measured in the holder's horizontal plane, and near-vertical targets are
        // skipped.
        Vector3 flat = Vector3.ProjectOnPlane(toTarget, p.holder.up);
        if (flat.sqrMagnitude < 0.01f) return;
        float yaw = Mathf.Clamp(Vector3.SignedAngle(p.holder.forward, flat, p.holder.up),
                                -maxAngle, maxAngle);
        // The head takes 80% of the clamped yaw and the chest 20%.
        Turn(p.head, p.holder.up, yaw * 0.8f);
        if (p.chest != null) Turn(p.chest, p.holder.up, yaw * 0.2f);
    }

    void LookAtGroup(ClubPerson p)
    {
        if (p.lookAt == null) return;
        Vector3 target = p.lookAt.position;
        // If another member of the same group is talking, the first one found becomes the target.
        foreach (var other in clubPeople)
            if (other != p && other.lookAt == p.lookAt && other.head != null
                && Time.time < other.talkUntil)
            {
                target = other.head.position;
                break;
            }
        Camera cam = Camera.main;
        // People who are stoned or talking ignore the camera. Within 1.4 m they always look at it;
        // within 3 m they look for 40% of each cycle of about 11 s, offset by phase.
        if (cam != null && !p.stoned && Time.time > p.talkUntil && p.head != null)
        {
            float dist = Vector3.Distance(cam.transform.position, p.head.position);
            if (dist < 1.4f
                || (dist < 3f && Mathf.Repeat(Time.time * 0.09f + p.phase * 0.37f, 1f) < 0.4f))
                target = cam.transform.position;
        }
        LookToward(p, target, 5f, 75f);
    }

    /// <summary>
    /// Builds the mesh once and caches it in a static field for all callers.
    /// </summary>
    static Mesh HangingTowelMesh()
    {
        if (hangingTowelMesh != null) return hangingTowelMesh;
        const int n = 12;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        // A 13 × 13 vertex grid, warped into a drooping, lobed shape. ang = 4·atan2(v, u) sweeps 0
        // to 2π, and y drops to about -0.289 at the far corner.
        for (int row = 0; row <= n; row++)
        {
            for (int col = 0; col <= n; col++)
            {
                float u = col / (float)n;
                float v = row / (float)n;
                float r = Mathf.Sqrt(u * u + v * v) / Mathf.Sqrt(2f);
                float ang = Mathf.Atan2(v, u) * 4f;
                float rad = 0.1088f * Mathf.Pow(r, 0.8f) * (1f + 0.28f * Mathf.Sin(5f * ang) * r);
                float y = -0.289f * r + 0.03f * r * r * Mathf.Cos(3f * ang);
                verts.Add(new Vector3(Mathf.Cos(ang) * rad, y, Mathf.Sin(ang) * rad * 0.7f));
                uvs.Add(new Vector2(u, v));
            }
        }
        for (int row = 0; row < n; row++)
        {
            for (int col = 0; col < n; col++)
            {
                int i = row * (n + 1) + col;
                // Two triangles per quad over 12 × 12 quads: 288 triangles in total.
                tris.AddRange(new[] { i, i + n + 1, i + 1, i + 1, i + n + 1, i + n + 2 });
            }
        }
        int vertCount = verts.Count;
        int triCount = tris.Count;
        // Duplicated vertices with reversed winding give a separate back face, so the cloth shows
        // from both sides with correct normals: 338 vertices and 576 triangles.
        for (int i = 0; i < vertCount; i++)
        {
            verts.Add(verts[i]);
            uvs.Add(uvs[i]);
        }
        for (int i = 0; i < triCount; i += 3)
            tris.AddRange(new[] { tris[i] + vertCount, tris[i + 2] + vertCount, tris[i + 1] + vertCount });
        var mesh = new Mesh();
        mesh.name = "HangingTowel";
        hangingTowelMesh = mesh;
        hangingTowelMesh.vertices = verts.ToArray();
        hangingTowelMesh.uv = uvs.ToArray();
        hangingTowelMesh.triangles = tris.ToArray();
        hangingTowelMesh.RecalculateNormals();
        hangingTowelMesh.RecalculateBounds();
        return hangingTowelMesh;
    }
}
