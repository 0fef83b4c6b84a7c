/*
 * Poses the player's held drink each frame, tints drinkers' skin with a fading flush, and runs a
 * cash-bet darts game of three darts each against a bar regular. PlaceHeldDrink tries its
 * placement paths in a fixed order: first-person on the camera, the left-hand point, the
 * clip-driven PlayerDrinkMixamo, and finally arm IK, which runs only when the clip path returns
 * false. The flushes list is shared: AddDrunk fills it, UpdateDrunk decays it, and AimWobble reads
 * the player's entry so drink widens the dart aim drift. The darts flow runs OpenDarts (Bet
 * phase), then StartDartsGame (stake and camera), then UpdateDarts and UpdateFlyingDart cycling
 * phases until FinishDarts settles the bet, and EndDarts tears down.
 */
using System;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2InventoryItems = Il2CppScheduleOne.ItemFramework.ItemInstance;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using AvatarEffects = Il2CppScheduleOne.AvatarFramework.AvatarEffects;
using ColorSmoother = Il2CppScheduleOne.Tools.ColorSmoother;
using Il2CppSystem.Reflection;

namespace SyroNor;

public partial class Core : MelonMod
{
    // ---------- darts ----------
    float dartsTimer;

    // ---------- in hand ----------
    void PlaceHeldDrink()
    {
        if (held == null) return;
        // A destroyed glass clears the reference and releases the arm, so later frames return at
        // the first check.
        if (held.go == null) { held = null; EndDrinkArm(); return; }
        var glass = held.go.transform;
        bool hidden = openUi == "spray";
        // The glass is hidden while the spray UI is open; SetActive is only called when the state
        // actually changes.
        if (held.go.activeSelf == hidden) held.go.SetActive(!hidden);
        float sip = SipWeight();
        float h = GlassHeight(held.def.glass);
        bool viewing = false;
        if (PlayerCamera.InstanceExists)
        {
            var pc = PlayerCamera.Instance;
            viewing = pc.ViewingAvatar || pc.FreeCamEnabled;
        }
        bool seated = sitting || kneeling;
        // The camera-space path is used only when the player's own body can't be seen: not seated
        // or kneeling and the camera is not showing the avatar.
        if (!seated && !viewing)
        {
            // first person: the glass rides the camera and lifts toward the lips while sipping
            EndDrinkArm();
            var cam = Camera.main;
            if (cam == null) return;
            // Parented without keeping world pose, so the localPosition below is in camera space.
            if (glass.parent != cam.transform) glass.SetParent(cam.transform, false);
            // With h = 0.2, rest sits at y = -0.34 and the lips target at y = -0.174, z = 0.28; at
            // sip 0.5 the glass is halfway between them and pitched -32.5 degrees.
            var rest = new Vector3(DrinkInLeftHand() ? -0.23f : 0.23f, -0.24f - h * 0.5f, 0.5f);
            var lips = new Vector3(0f, -0.09f - 0.42f * h, 0.1f + 0.9f * h);
            glass.localPosition = Vector3.Lerp(rest, lips, sip);
            glass.localRotation = Quaternion.Euler(-65f * sip, 0f, 0f);
            FirstPersonHand(glass, h, false);
            return;
        }
        FirstPersonHand(glass, h, false);
        if (DrinkInLeftHand())
        {
            var lh = PlayerLeftHandPoint();
            if (lh != null)
            {
                EndDrinkArm();
                // In the Nightclub the glass hangs under clubBarRoot, elsewhere under budRoot;
                // world pose is kept so only the hierarchy changes.
                var barParent = current != null && current.GameName == "Nightclub" && clubBarRoot != null ? clubBarRoot : budRoot;
                if (barParent != null && glass.parent != barParent) glass.SetParent(barParent, true);
                glass.rotation = lh.rotation;
                glass.position = lh.position + glass.rotation * new Vector3(-0.017f, -h * 0.45f, 0.03f);
                return;
            }
        }
        // When the clip path is enabled and succeeds it owns the pose; it returns false without a
        // clip, a humanoid animator, a hand alignment point or a bound clip, and the IK fallback
        // below runs instead.
        if (Tune("drink.mixamo", 1f) > .5f && PlayerDrinkMixamo(glass, h)) return;
        // Releases the hold trigger that the clip path may have left on.
        if (playerHoldOn) PlayerHold(false);
        var parent = current != null && current.GameName == "Nightclub" && clubBarRoot != null ? clubBarRoot : budRoot;
        if (parent != null) { if (glass.parent != parent) glass.SetParent(parent, true); }
        else if (glass.parent != null) glass.SetParent(null, true);
        var pl = Player.Local;
        var av = pl != null ? pl.Avatar : null;
        var anim = av != null ? av.GetComponentInChildren<Animator>(true) : null;
        if (anim == null || !anim.isHuman) return;
        var hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
        var head = anim.GetBoneTransform(HumanBodyBones.Head);
        var index = anim.GetBoneTransform(HumanBodyBones.RightIndexProximal);
        var rArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
        var lArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        if (hand == null || head == null || rArm == null || lArm == null) return;
        var up = Vector3.up;
        // The side axis runs from the left to the right shoulder, flattened to horizontal; if the
        // shoulders coincide the avatar's right vector is used, so Normalize never sees a zero
        // vector.
        var side = rArm.position - lArm.position; side.y = 0f;
        if (side.sqrMagnitude < 0.0001f) side = av.transform.right;
        side.Normalize();
        var fwd = Vector3.Cross(side, up).normalized;
        var eyes = av.Eyes != null ? av.Eyes.transform.position : head.position + up * 0.1f;
        // The mouth is 0.1 below the eyes and 0.1 forward; with h = 0.2, lip lies a further 0.084
        // down and 0.18 forward, and grip is 0.08 above lip, 0.05 outward and 0.03 back.
        var mouth = eyes - up * 0.1f + fwd * 0.1f;
        var lip = mouth - up * (0.42f * h) + fwd * (0.9f * h);
        var grip = lip + up * (h * 0.4f) + side * 0.05f - fwd * 0.03f;
        EndDrinkArm();
        var upper = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
        var lower = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
        // Standing, the arm is always IK-posed; seated, it is left to the animation until a sip
        // starts.
        if (upper != null && lower != null && (!seated || sip > 0.001f))
        {
            // Standing rest puts the hand 0.38 below and 0.24 in front of the shoulder; seated
            // rest is wherever the animation already placed the hand.
            var rest = seated ? hand.position : rArm.position - up * 0.38f + fwd * 0.24f - side * 0.03f;
            var target = Vector3.Lerp(rest, grip, sip);
            // The elbow hint swings from down-back-outward at rest to outward-and-down at full
            // sip.
            var hint = Vector3.Lerp((side * 0.35f - up - fwd * 0.3f).normalized, (side * 0.8f - up * 0.6f).normalized, sip);
            LimbIK(upper, lower, hand, target, hint);
        }
        // The palm point is 60 percent of the way from the wrist to the index knuckle.
        var palm = index != null ? Vector3.Lerp(hand.position, index.position, 0.6f) : hand.position;
        var tilt = Quaternion.AngleAxis(-65f * sip, side);
        glass.rotation = tilt * Quaternion.LookRotation(fwd);
        // The tilt turns about the side axis, up to 65 degrees at full sip, and the glass hangs
        // 0.45h below the palm so it sits in the grip.
        glass.position = palm - side * 0.022f + tilt * (-up * (h * 0.45f));
    }

    /// <summary>
    /// Uses the same visibility test as PlaceHeldDrink: true when seated or kneeling, or when the
    /// camera is showing the avatar.
    /// </summary>
    bool PlayerBodySeen()
    {
        if (sitting || kneeling) return true;
        if (!PlayerCamera.InstanceExists) return false;
        var pc = PlayerCamera.Instance;
        return pc.ViewingAvatar || pc.FreeCamEnabled;
    }

    void PlayerHold(bool on)
    {
        var pl = Player.Local;
        // The flag is recorded even without a local player, so callers toggling on it stay
        // consistent; trigger exceptions are swallowed.
        playerHoldOn = on;
        if (pl == null) return;
        try { if (on) { pl.ResetAnimationTrigger("EndAction"); pl.SetAnimationTrigger("RightArm_Hold_OpenHand"); } else pl.SetAnimationTrigger("EndAction"); } catch { }
    }

    bool PlayerDrinkMixamo(Transform glass, float h)
    {
        var clip = DrinkClip();
        var pl = Player.Local;
        var av = pl != null ? pl.Avatar : null;
        var anim = av != null ? av.GetComponentInChildren<Animator>(true) : null;
        var pm = av != null ? av.RightHandAlignmentPoint : null;
        if (clip == null || anim == null || !anim.isHuman || pm == null) return false;
        // The clip is rebound only when the animator changes; a failed bind leaves playerMx null
        // and the method reports failure every frame until the animator changes.
        if (playerMxAn != anim) { playerMxAn = anim; playerMx = BindMx(clip, anim.transform); }
        if (playerMx == null) return false;
        EndDrinkArm();
        if (!playerHoldOn) PlayerHold(true);
        var parent = current != null && current.GameName == "Nightclub" && clubBarRoot != null ? clubBarRoot : budRoot;
        if (parent != null && glass.parent != parent) glass.SetParent(parent, true);
        var apRot = Quaternion.Euler(Tune("drink.pap2_rx", 0f), Tune("drink.pap2_ry", 0f), Tune("drink.pap2_rz", 0f));
        // The glass hangs 0.45h below the hand alignment point, matching the IK path, with tunable
        // extra offsets and rotation.
        var apOff = new Vector3(Tune("drink.pap_x", 0.017f), Tune("drink.pap_y", 0f) - h * .45f, Tune("drink.pap_z", 0.03f));
        var mouthAnchor = pm.rotation * apRot;

        if (clip.local)
        {
            float blend = 0f;
            // A negative sipStart means no sip is playing, so blend stays 0 and only the static
            // hand pose is applied.
            if (sipStart >= 0f)
            {
                // Playback rate is never below 0.2.
                float src = (Time.time - sipStart) * Mathf.Max(0.2f, Tune("drink.mx_player_speed", 1f));
                float lenS = clip.Length, blendS = Mathf.Max(0.05f, Tune("drink.mx_blend", 0.5f));
                // Smoothstep fade in and out over blendS seconds at each end of the clip; with
                // length 3 and blend 0.5, src 0.25 gives 0.5, src 1.5 gives 1, and src 2.9 gives w
                // 0.2 and weight 0.104.
                float w = Mathf.Clamp01(Mathf.Min(src, lenS - src) / blendS); blend = w * w * (3 - 2 * w);
                ApplyMx(clip, playerMx, src, blend, MxDrinkArmHead);
            }

            // Places the glass on the hand alignment point with the tuned offset; the same
            // function is handed to LandDrinkOnMouth.
            void ApPose() { glass.rotation = pm.rotation * apRot; glass.position = pm.position + glass.rotation * apOff; }
            // The left arm is lowered only while the clip has weight, the tunable allows it, and
            // no cigarette is in the left hand.
            if (blend > .01f && Tune("arm.down", 1f) > .5f && !CigInLeftHand())
                ArmDown(anim.GetBoneTransform(HumanBodyBones.LeftUpperArm), anim.GetBoneTransform(HumanBodyBones.LeftLowerArm),
                        anim.GetBoneTransform(HumanBodyBones.LeftHand), anim.GetBoneTransform(HumanBodyBones.RightUpperArm));
            ApPose();
            LandDrinkOnMouth(anim.transform, anim.GetBoneTransform(HumanBodyBones.Head), anim.GetBoneTransform(HumanBodyBones.RightUpperArm),
                anim.GetBoneTransform(HumanBodyBones.RightLowerArm), anim.GetBoneTransform(HumanBodyBones.RightHand), glass, h,
                sipStart >= 0f, blend, ref playerMouthLocal, ref playerMouthOk, ApPose, 0f);
            return true;
        }
        // Non-local clips take this branch; with no sip playing, the glass simply follows the hand
        // anchor at the end.
        if (sipStart >= 0f)
        {
            // Upper body only: the clip drives the torso and arm, then the hand is pulled toward the mouth.
            float speed = Mathf.Max(0.2f, Tune("drink.mx_player_speed", 1f));
            float src2 = (Time.time - sipStart) * speed;
            float len = clip.Length, blend = Mathf.Max(0.05f, Tune("drink.mx_blend", 0.5f));
            // Same smoothstep envelope as the local branch, computed in place on wcap.
            float wcap = Mathf.Clamp01(Mathf.Min(src2, len - src2) / blend); wcap *= wcap * (3 - 2 * wcap);
            ApplyMx(clip, playerMx, src2, wcap, MxUpperBody);
            var bHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
            var bUpper = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            var bLower = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
            var bLeft = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            if (bHand != null && bUpper != null && bLower != null && bLeft != null)
            {
                // Here fwd runs from the left to the right shoulder, and rt is its horizontal
                // perpendicular; the face point and the glass tip both use rt.
                var fwd = bUpper.position - bLeft.position; fwd.y = 0; fwd.Normalize();
                var rt = Vector3.Cross(fwd, Vector3.up).normalized;
                // Without eyes the hand position stands in, which puts the face target near the
                // hand and keeps the pull small.
                var eyesP = av.Eyes != null ? av.Eyes.transform.position : bHand.position;
                var face = eyesP - Vector3.up * Tune("drink.pmouth_down", .10f) + rt * Tune("drink.pmouth_fwd", .08f);
                var curPos = pm.position + mouthAnchor * apOff + mouthAnchor * Vector3.up * h;
                // The pull is 0 at 0.40 m or more from the face and 1 at 0.18 m or less, then
                // scaled by the clip weight; for example, 0.29 m gives 0.5 before scaling.
                float pull = Mathf.InverseLerp(Tune("drink.mx_far", .40f), Tune("drink.mx_near", .18f), Vector3.Distance(curPos, face)) * wcap;
                float tipA = Tune("drink.tip_glass", 55f) * Mathf.Deg2Rad;
                var upL = (Vector3.up * Mathf.Cos(tipA) - rt * Mathf.Sin(tipA)).normalized;
                // The glass's up axis is tipped 55 degrees away from rt, and the anchor is slerped
                // from upright toward that tipped frame as the pull grows.
                var fixUp = Quaternion.LookRotation(Vector3.ProjectOnPlane(rt, upL).normalized, upL);
                var upRight = Quaternion.LookRotation(Vector3.ProjectOnPlane(rt, Vector3.up).normalized, Vector3.up);
                mouthAnchor = Quaternion.Slerp(mouthAnchor, Quaternion.Slerp(upRight, fixUp, pull), wcap);
                var curPos2 = pm.position + mouthAnchor * apOff + mouthAnchor * Vector3.up * h;
                if (pull > .001f)
                {
                    var bHandR = bHand.rotation; // keep the hand's clip rotation through the IK
                    // The hand is moved a pull fraction of the remaining gap toward the face
                    // before IK.
                    LimbIK(bUpper, bLower, bHand, bHand.position + (face - curPos2) * pull, (fwd * .8f - Vector3.up * .6f).normalized);
                    bHand.rotation = bHandR;
                }
            }
        }
        // When no sip is playing, mouthAnchor is still the hand rotation combined with the tuned
        // rotation.
        glass.rotation = mouthAnchor; glass.position = pm.position + mouthAnchor * apOff;
        return true;
    }

    void EndDrinkArm()
    {
        // Safe to call repeatedly; the arm controller is ended once and then dropped.
        if (drinkArm == null) return; drinkArm.End(); drinkArm = null;
    }

    // ---------- drunken skin ----------
    static ColorSmoother SkinSmoother(AvatarEffects fx)
    {
        if (fx == null) return null;
        return fx.SkinColorSmoother;
    }
    void AddDrunk(Avatar avatar, float amount, float delay)
    {
        // Each effects object has one Flush entry; repeat drinks raise its level, capped at 6, and
        // keep the first entry's start time, so delay only matters for the first drink.
        if (avatar == null || amount <= 0) return;
        try
        {
            var fx = avatar.Effects;
            if (fx == null) return;
            foreach (var f in flushes) if (f.fx == fx) { f.level = Mathf.Min(6f, f.level + amount); return; }
            var skin = SkinSmoother(fx);
            if (skin == null) return;
            flushes.Add(new Flush { fx = fx, skin = skin, level = amount, startAt = Time.time + delay });
        }
        catch (Exception e) { LoggerInstance.Warning("Drunk effect failed: " + e.Message); }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries; any entry whose effects or smoother is
    /// gone, or that throws, is dropped.
    /// </summary>
    void UpdateDrunk()
    {
        for (int i = flushes.Count - 1; i >= 0; i--)
        {
            var f = flushes[i];
            try
            {
                if (f.fx == null || f.skin == null) { flushes.RemoveAt(i); continue; }
                if (Time.time < f.startAt) continue;
                // The level decays by 1 every 150 seconds, so a capped level of 6 clears after 900
                // seconds, and the override is then removed by label.
                f.level -= Time.deltaTime / 150f;
                if (f.level <= 0f) { f.skin.RemoveOverride(FlushLabel); flushes.RemoveAt(i); continue; }
                // Intensity saturates at level 3, so the tint stays at its maximum until the level
                // falls below 3.
                float t = Mathf.Clamp01(f.level / 3f);
                // The override is only re-added when intensity moves by at least 0.02.
                if (Mathf.Abs(t - f.applied) < 0.02f) continue;
                f.applied = t;
                var c = f.skin.Default;
                var tint = new Color(Mathf.Min(1f, c.r * 1.12f + .07f), c.g * .6f, c.b * .58f, c.a);
                // Red is boosted while green and blue are cut; the mix runs from 22 percent toward
                // the tint at t = 0 up to 82 percent at t = 1, so level 1.5 gives 52 percent.
                f.skin.AddOverride(Color.Lerp(c, tint, .22f + .60f * t), 5, FlushLabel);
            }
            catch { flushes.RemoveAt(i); }
        }
    }

    // ---------- money ----------
    void PayOut(float amount) { if (amount > 0 && NetworkSingleton<MoneyManager>.InstanceExists) NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(amount, true, true); }
    /// <summary>
    /// Fails without a money manager or when cash is below the bet; on success the stake is
    /// deducted at once and kept in gameBet for FinishDarts.
    /// </summary>
    bool TakeBet(float bet)
    {
        var mm = NetworkSingleton<MoneyManager>.InstanceExists ? NetworkSingleton<MoneyManager>.Instance : null;
        if (mm == null || mm.cashBalance < bet) return false;
        mm.ChangeCashBalance(-bet, true, true);
        gameBet = bet;
        return true;
    }

    /// <summary>
    /// Expects a PlayerCamera instance; the transform blends over 0.5 s and the FOV over 0.4 s, and
    /// the held viewmodel is hidden.
    /// </summary>
    void GameCamera(Vector3 worldPos, Quaternion rot, float fov)
    {
        var pc = PlayerCamera.Instance;
        pc.OverrideTransform(worldPos, rot, .5f, true);
        pc.OverrideFOV(fov, .4f);
        if (PlayerInventory.InstanceExists) PlayerInventory.Instance.SetViewmodelVisible(false);
    }
    void EndGameCamera()
    {
        if (!PlayerCamera.InstanceExists) return;
        var pc = PlayerCamera.Instance;
        pc.StopTransformOverride(.4f, true, true); pc.StopFOVOverride(.4f);
        if (PlayerInventory.InstanceExists) PlayerInventory.Instance.SetViewmodelVisible(true);
        // The cursor is forced visible because UpdateDarts hides it during the player's throws.
        Cursor.visible = true;
    }

    void OpenDarts()
    {
        if (Camera.main == null || budRoot == null) return;
        // The opponent is chosen here, but no money moves until StartDartsGame accepts a bet.
        opponent = SomeRegular();
        dartsPhase = DartsPhase.Bet;
        OpenUi("darts", Camera.main.transform.position);
    }

    void StartDartsGame(float bet)
    {
        // If the stake can't be paid, nothing changes and the game stays in the Bet phase.
        if (!TakeBet(bet)) return;
        ClearDarts();
        dartsThrown = 0; playerDarts = 0; oppDarts = 0; playerHits.Clear(); oppHits.Clear();
        dartsPhase = DartsPhase.Player;
        var aim = budRoot.TransformPoint(dartCenter + new Vector3(0, 0, -0.042f));
        var pos = budRoot.TransformPoint(dartCenter + new Vector3(0f, -.12f, -2.37f)); // ~2.4m off the board, bull near screen centre
        uiAnchor = pos;
        // A narrow 17 degree FOV aimed at a point just in front of the board centre makes the
        // board fill the view.
        GameCamera(pos, Quaternion.LookRotation(aim - pos), 17f);
        // Random offsets into the Perlin field give each game a different drift path.
        aimNoise = new Vector2(UnityEngine.Random.value * 100, UnityEngine.Random.value * 100);
    }

    void ClearDarts()
    {
        foreach (var d in thrownDarts) if (d != null) UnityEngine.Object.Destroy(d);
        thrownDarts.Clear();
        if (flyingDart != null) UnityEngine.Object.Destroy(flyingDart);
        flyingDart = null;
    }

    // Aim drift grows with the player's drunk level.
    float AimWobble()
    {
        float lev = 0f;
        foreach (var f in flushes)
            if (Player.Local != null && Player.Local.Avatar != null && f.fx == Player.Local.Avatar.Effects) lev = f.level;
        // The drunk level counts up to 4, adding 2% of screen height per level. Level 4 therefore
        // wobbles by 0.012 + 0.08 of the screen height.
        return Screen.height * (0.012f + .02f * Mathf.Min(lev, 4f));
    }

    Vector2 AimPoint()
    {
        float wob = AimWobble();
        float tt = Time.time * .9f;
        // Each noise sample is recentred to about -0.5..0.5 and doubled, so the drift stays
        // roughly within plus or minus wob on each axis.
        var drift = new Vector2(Mathf.PerlinNoise(aimNoise.x + tt, .3f) - .5f, Mathf.PerlinNoise(.7f, aimNoise.y + tt) - .5f) * 2f * wob;
        return (Vector2)Input.mousePosition + drift;
    }

    static int DartScore(Vector2 p, out string label)
    {
        // p is the hit in board-local units relative to the centre; d is normalised so 1 equals
        // DartboardRadius, and anything past 0.8 scores nothing.
        float d = p.magnitude / DartboardRadius;
        if (d > 0.8f) { label = "miss"; return 0; }
        if (d <= 0.040f) { label = "BULL"; return 50; }
        if (d <= 0.085f) { label = "25"; return 25; }
        float ang = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg; // +x is 3 o'clock
        // Sectors are 18 degrees wide and counted clockwise from 12 o'clock: straight up gives
        // index 0, 3 o'clock gives 5, 6 o'clock gives 10, and 9 o'clock gives (-5 % 20 + 20) % 20
        // = 15.
        int idx = (Mathf.RoundToInt((90f - ang) / 18f) % 20 + 20) % 20;
        int n = DartNumbers[idx];
        // The double ring is (0.74, 0.8], the treble ring (0.42, 0.47], and everything else
        // between the bulls and the double ring is a single.
        if (d > 0.74f) { label = "D" + n; return n * 2; }
        if (d > 0.42f && d <= 0.47f) { label = "T" + n; return n * 3; }
        label = n.ToString(); return n;
    }

    void UpdateDarts()
    {
        if (openUi != "darts" || budRoot == null) return;
        // The OS cursor is hidden only while the player aims, since the aim point is drifted away
        // from the mouse.
        Cursor.visible = dartsPhase != DartsPhase.Player;
        switch (dartsPhase)
        {
            case DartsPhase.Player:
                // Clicks in the top 90 pixels are ignored, because mouse y counts up from the
                // bottom of the screen.
                if (Input.GetMouseButtonDown(0) && Input.mousePosition.y < Screen.height - 90f && Camera.main != null)
                {
                    var ray = Camera.main.ScreenPointToRay(AimPoint());
                    var boardPoint = budRoot.TransformPoint(dartCenter + new Vector3(0, 0, -0.045f));
                    var plane = new Plane(-budRoot.forward, boardPoint);
                    // The ray is cast onto a plane 0.045 in front of the board centre; a ray
                    // parallel to it throws nothing.
                    if (!plane.Raycast(ray, out float dist)) break;
                    var local = budRoot.InverseTransformPoint(ray.GetPoint(dist)) - dartCenter;
                    // Adds up to 0.01 of random scatter on top of the wobble.
                    var hit = new Vector2(local.x, local.y) + UnityEngine.Random.insideUnitCircle * 0.010f;
                    ThrowDart(hit, true);
                }
                break;
            case DartsPhase.Flying: UpdateFlyingDart(); break;
            case DartsPhase.Opponent:
            {
                if (Time.time < dartsTimer) break;
                // 0.445 of the radius falls inside the treble band (0.42 to 0.47), straight up
                // from the centre.
                Vector2 centre = UnityEngine.Random.value < 0.75f ? new Vector2(0f, DartboardRadius * .445f) : Vector2.zero; // treble 20 or bull
                // Gaussian scatter with a standard deviation of 0.035 on each axis.
                var hit = centre + new Vector2(Gauss(), Gauss()) * 0.035f;
                ThrowDart(hit, false);
                break;
            }
        }
    }

    static float Gauss()
    {
        // Box–Muller transform; u is floored above zero so the log stays finite.
        float u = Mathf.Max(0.00001f, UnityEngine.Random.value), v = UnityEngine.Random.value;
        return Mathf.Sqrt(-2f * Mathf.Log(u)) * Mathf.Cos(2f * Mathf.PI * v);
    }

    void ThrowDart(Vector2 p, bool byPlayer)
    {
        // The score is settled now but only added to a total when the dart lands in
        // UpdateFlyingDart.
        flyScore = DartScore(p, out flyLabel);
        // Beyond 0.36 from the centre the dart counts as hitting the wall, which replaces the miss
        // label.
        if (p.magnitude > 0.036f * 10) { flyScore = 0; flyLabel = "wall!"; }
        flyTo = budRoot.TransformPoint(dartCenter + new Vector3(p.x, p.y, -0.045f));
        flyFrom = Camera.main != null
            ? Camera.main.transform.position + Camera.main.transform.right * (byPlayer ? 0.15f : -0.4f) - Vector3.up * 0.1f
            : flyTo - budRoot.forward * 2f;
        flyingDart = MakeDart(byPlayer ? Rgb(40, 120, 220) : Rgb(220, 60, 40));
        flyingDart.transform.position = flyFrom;
        dartsTimer = Time.time;
        dartsPhase = DartsPhase.Flying;
        flyByPlayer = byPlayer;
    }

    void UpdateFlyingDart()
    {
        // Flight lasts 0.28 s and arcs up to 0.08 above the straight line at its midpoint.
        float t = (Time.time - dartsTimer) / 0.28f;
        if (flyingDart == null) return;
        var pos = Vector3.Lerp(flyFrom, flyTo, Mathf.Clamp01(t)) + Vector3.up * (Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI) * 0.08f);
        flyingDart.transform.position = pos;
        flyingDart.transform.rotation = Quaternion.LookRotation(budRoot.forward);
        if (t < 1f) return;
        flyingDart.transform.position = flyTo;
        thrownDarts.Add(flyingDart);
        flyingDart = null;
        if (flyByPlayer) { playerDarts += flyScore; playerHits.Add(flyLabel); }
        else { oppDarts += flyScore; oppHits.Add(flyLabel); }
        // dartsThrown counts landed darts: landings 1 to 3 return to the player, 4 to 6 pass to
        // the opponent, and the sixth ends the game.
        dartsThrown++;
        if (dartsThrown < 3) dartsPhase = DartsPhase.Player;
        else if (dartsThrown < 6) { dartsPhase = DartsPhase.Opponent; dartsTimer = Time.time + (dartsThrown == 3 ? 1.6f : 0.9f); }
        else FinishDarts();
    }

    GameObject MakeDart(Color flight)
    {
        // Built under budRoot so ClearDarts can destroy it with the rest.
        var d = Group(budRoot, "ThrownDart", Vector3.zero, 0f);
        Decor(d, "DartBarrel", new Vector3(0, 0, -0.03f), new Vector3(0.008f, 0.025f, 0.008f), bChrome, PrimitiveType.Cylinder, 0, 90, 0);
        Decor(d, "DartShaft", new Vector3(0, 0, -0.08f), new Vector3(0.004f, 0.03f, 0.004f), bBlack, PrimitiveType.Cylinder, 0, 90, 0);
        var flMat = Mat(flight, null, 1f, 1f, 0f, null, .3f);
        Decor(d, "DartFlightA", new Vector3(0, 0, -0.11f), new Vector3(0.035f, 0.002f, 0.035f), flMat, PrimitiveType.Cube, 0, 0, 0);
        Decor(d, "DartFlightB", new Vector3(0, 0, -0.11f), new Vector3(0.002f, 0.035f, 0.035f), flMat, PrimitiveType.Cube, 0, 0, 0);
        foreach (var c in d.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c); // a dart can't nudge the player
        return d.gameObject;
    }

    void FinishDarts()
    {
        dartsPhase = DartsPhase.Result;
        // The payout includes the stake already taken by TakeBet: a 100 bet wins 200 in a normal
        // game (net +100) or 300 in a tournament, a tie refunds 100, and a loss pays nothing.
        float mult = IsDartsTournament ? 3f : 2f;
        if (playerDarts > oppDarts)
        {
            dartsWon = gameBet * mult;
            PayOut(dartsWon);
            // A win at BudStage 3 records the darts progress flag.
            if (BudStage == 3) PSet("bud.darts", 1);
            BudSays("Ha! " + opponent + " just lost to you. He'll never live this down.", 5);
        }
        else if (playerDarts == oppDarts) { dartsWon = gameBet; PayOut(gameBet); }
        else { dartsWon = 0f; BudSays(opponent + " takes it. Buy him a drink, loser.", 5); }
    }

    /// <summary>
    /// Removes every dart and hands the camera, viewmodel and cursor back to the player.
    /// </summary>
    void EndDarts() { ClearDarts(); EndGameCamera(); }

}
