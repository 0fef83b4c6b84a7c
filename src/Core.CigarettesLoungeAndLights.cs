/*
 * Builds and runs the Nightclub basement's atmosphere: the lounge, DJ props, sconces and lights,
 * the per-frame beat effects, and a cigarette the player can get from a club guest. The cigarette
 * runs through shared fields: AskForSmoke sets cigGiveAt for a later hand-over, MakeCigarette
 * builds the cig root and either the game's model (cigModel, cigAlign, cigLayers) or a fallback
 * prop (cigPaper, cigEmber, cigAsh), and DropCigarette clears all of it. SetCigFirstPerson and
 * SetCigThirdPerson move the game's model between the cig root and the avatar's hand.
 * UpdateClubEffects works from ClubBeat each frame and drives the materials and lights that the
 * builders put in ledFloor, ledWall, beamPivots, laserPivots and danceLights.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppScheduleOne.PlayerScripts;

// Atmosphere for the Nightclub basement: props, lights, beat effects and the cigarette.

namespace SyroNor;

public partial class Core : MelonMod
{
    /// A click zone on a club guest: ask them for a cigarette.
    private void AddSmokeAsk(ClubPerson s)
    {
        // A guest without a holder gets no zone, since the zone is attached to the holder.
        if (s == null || s.holder == null) return;
        // The second callback returns a refusal text while a hand-over is pending (cigGiveAt above
        // zero) or the mic is held, and null when neither applies.
        ClickZone(s.holder, "SmokeAskZone", new Vector3(0f, 1f, 0f), new Vector3(0.7f, 1.9f, 0.7f), "Got a smoke to spare?",
            () => AskForSmoke(s),
            () => cigGiveAt > 0f ? "Wait a second..." : micHeld ? "Your hands are full" : null,
            2.4f, true, null);
    }

    /// The guest answers, plays the grab animation, and the cigarette is handed over shortly after.
    private void AskForSmoke(ClubPerson s)
    {
        // The same conditions as the zone's refusal text, plus an item already in hand, so a call
        // that reaches here anyway still does nothing.
        if (cigGiveAt > 0f || held != null || micHeld) return;
        // Only one cigarette exists at a time: an old one is torn down before the new hand-over
        // starts.
        if (cig != null) DropCigarette();
        if (s.speech != null) Say(s.speech, SmokeGive[UnityEngine.Random.Range(0, SmokeGive.Length)], 3.5f);
        s.talkUntil = Time.time + 3.5f;
        s.nextLine = Time.time + 20f;
        AnimationClip grab = ClubClip("GrabItem");
        // Without the GrabItem clip the guest skips the animation, but the hand-over below is
        // still scheduled.
        if (grab != null)
        {
            s.overrideClip = grab;
            s.overrideStart = Time.time;
            s.overrideUntil = Time.time + grab.length;
        }
        // A positive cigGiveAt marks a pending hand-over 0.7 s from now; DropCigarette sets it
        // back to -1, which is how the guard above and the zone's text know nothing is pending.
        cigGiveAt = Time.time + 0.7f;
    }

    /// The club's inside root while the Nightclub is loaded, else null.
    private Transform CigRoot()
    {
        return (current != null && current.GameName == "Nightclub" && clubInsideRoot != null) ? clubInsideRoot : null;
    }

    // The cigarette: the game's own third-person cigarette model (copied and stripped of scripts and
    // colliders) when it loads, else a small prop of our own.
    private void MakeCigarette()
    {
        cig = new GameObject("SyroNor_Cigarette");
        // Records whether an item was already held when this cigarette was made.
        cigLeft = (held != null);
        cigPuffsLeft = CigPuffs;
        cigPuffStart = -1f;
        cigModel = null;
        cigAlign = null;
        cigTp = false;
        GameObject asset = null;
        // A failed or throwing load leaves asset null, which sends creation down the fallback
        // branch.
        try { asset = UnityEngine.Resources.Load<GameObject>("equippables/cigarette/cigarette_tp"); }
        catch { }
        if (asset != null)
        {
            GameObject model = UnityEngine.Object.Instantiate(asset);
            model.name = "GameCigarette";
            StripScripts(model);
            foreach (var c in model.GetComponentsInChildren<Collider>(true))
                if (c != null) UnityEngine.Object.Destroy(c);   // the game's colliders would bump the body
            foreach (var rr in model.GetComponentsInChildren<Renderer>(true))
                if (rr != null) rr.shadowCastingMode = ShadowCastingMode.Off;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == "Alignment Point" || t.name == "Alignment") { cigAlign = t; break; }
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == "Smoke") { cigEmber = t; break; }
            // Snapshot of every part's original layer, which SetCigFirstPerson writes back each
            // time the model returns to first person.
            cigLayers.Clear();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                cigLayers[t] = t.gameObject.layer;
            cigModel = model.transform;
            SetCigFirstPerson();
        }
        else
        {
            // Fallback: a small prop of our own, for when the game's cigarette isn't loaded.
            LoggerInstance.Warning("Nightclub: the game's cigarette (equippables/cigarette/cigarette_tp) not found - using our own.");
            Transform root = cig.transform;
            Material filter = Mat(Rgb(205, 140, 70), null, 1f, 1f, 0f, null, 0.2f);
            Material paper = Mat(Rgb(240, 238, 232), null, 1f, 1f, 0f, null, 0.2f);
            Material ash = Mat(Rgb(120, 118, 115), null, 1, 1, 0f, null, 0.05f);
            // A separate Material instance, so changes made through cigEmberMat stay on this
            // ember.
            cigEmberMat = new Material(Mat(Rgb(255, 110, 30), null, 1, 1, 2f, null, 0.15f));
            // A Unity cylinder is two units tall, so a Y scale of half the length gives the full
            // length, and the centre at half the length makes the filter start at the root.
            Decor(root, "Filter", new Vector3(0f, 0f, CigFilterLen / 2), new Vector3(0.0096f, CigFilterLen / 2, 0.0096f),
                filter, PrimitiveType.Cylinder, 0f, 90f, 0f);
            // The paper hangs from a pivot at the filter's end, so scaling the pivot's Z in
            // UpdateCigLength shortens the paper from the burning end while the filter side stays
            // put.
            var pivot = new GameObject("PaperPivot").transform;
            pivot.SetParent(root, false); pivot.localPosition = new Vector3(0f, 0f, CigFilterLen);
            cigPaper = pivot;
            Decor(pivot, "Paper", new Vector3(0f, 0f, CigPaperLen / 2), new Vector3(0.0096f, CigPaperLen / 2, 0.0096f),
                paper, PrimitiveType.Cylinder, 0f, 90f, 0f);
            cigEmber = Decor(root, "Ember", Vector3.zero, new Vector3(0.00984f, 0.0016f, 0.00984f),
                cigEmberMat, PrimitiveType.Cylinder, 0f, 90f, 0f).transform;
            cigAsh = Decor(root, "Ash", Vector3.zero, new Vector3(0.00912f, 0.003f, 0.00912f),
                ash, PrimitiveType.Cylinder, 0f, 90f, 0f).transform;
            foreach (var rr in cig.GetComponentsInChildren<Renderer>(true))
                rr.shadowCastingMode = ShadowCastingMode.Off;
            cigPuffsLeft = CigPuffs;
            cigPuffStart = -1f;
            // Puts the ember and ash at the full-length paper end before the first frame.
            UpdateCigLength();
        }
    }

    /// <summary>
    /// Only the fallback prop has cigPaper, so the game's model never resizes here. The paper keeps
    /// between 18% and 100% of its length: with 2 puffs left, left = 0.5, f = 0.18 + 0.82 × 0.5 =
    /// 0.59. Ember and ash are then set just past the new paper end, so they follow the burn.
    /// </summary>
    private void UpdateCigLength()
    {
        if (cig == null || cigPaper == null) return;
        float left = cigPuffsLeft / 4f;
        // Lerp clamps its input to 0..1, so counts above 4 still give full length and zero or
        // fewer give 18%.
        float f = Mathf.Lerp(0.18f, 1f, left);
        cigPaper.localScale = new Vector3(1f, 1f, f);
        float paperEnd = CigFilterLen + CigPaperLen * f;
        cigEmber.localPosition = new Vector3(0f, 0f, paperEnd + 0.0016f);
        cigAsh.localPosition = new Vector3(0f, 0f, paperEnd + 0.0045f);
    }

    /// First-person placement for the game's cigarette model: parented under our cigarette root.
    private void SetCigFirstPerson()
    {
        if (cigModel == null) return;
        cigTp = false;
        // Parenting with worldPositionStays false lets the local pose below be set relative to the
        // cig root.
        cigModel.SetParent(cig.transform, false);
        // Give each part of the model back its own layer.
        foreach (var kv in cigLayers)
            if (kv.Key != null) kv.Key.gameObject.layer = kv.Value;
        // Turned 90° about up and set 4 cm forward along the root's Z.
        cigModel.localRotation = Quaternion.AngleAxis(90f, Vector3.up);
        cigModel.localPosition = new Vector3(0f, 0f, 0.040f);
        cigModel.localScale = Vector3.one;
    }

    /// Held in the avatar's hand: the model's Alignment Point is placed on the hand's alignment point.
    /// Returns false when there's no hand point yet, so a fresh spawn can't jump to the wrong place.
    private bool SetCigThirdPerson()
    {
        if (cigModel == null) return false;
        var hand = CigInLeftHand() ? PlayerLeftHandPoint() : PlayerHandPoint();
        if (hand == null) return false;
        cigTp = true;
        // Unparented in place, then reset to identity at the origin, so cigAlign's rotation and
        // position read next are its offset within the model alone.
        cigModel.SetParent(null, true);
        cigModel.localScale = Vector3.one;
        cigModel.rotation = Quaternion.identity;
        cigModel.position = Vector3.zero;
        if (cigAlign != null)
        {
            // Rotation goes first: hand rotation times the inverse of the alignment point's offset
            // rotation turns the model so that point matches the hand. The position step reads
            // cigAlign.position after that turn, so the offset it subtracts is already rotated;
            // swapping the two lines would misplace the cigarette.
            cigModel.rotation = hand.rotation * Quaternion.Inverse(cigAlign.rotation) * cigModel.rotation;
            cigModel.position = hand.position - cigAlign.position + cigModel.position;
        }
        else cigModel.position = hand.position;
        // worldPositionStays true keeps the pose just computed, so the cigarette then follows the
        // hand.
        cigModel.SetParent(hand, true);
        return true;
    }

    /// <summary>
    /// Finds the local player's right-hand attachment point, returning null when there's no player,
    /// avatar or usable hand.
    /// </summary>
    private Transform PlayerHandPoint()
    {
        var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
        var avatar = (p != null) ? p.Avatar : null;
        if (avatar == null) return null;
        Transform t;
        // The game's own hand marker first.
        if (Compat.TryGet(avatar, "RightHandAlignmentPoint", out t) && t != null) return t;
        var animator = avatar.GetComponentInChildren<Animator>(true);
        // A non-humanoid rig yields null here, and SetCigThirdPerson then reports failure instead
        // of placing the model.
        return (animator != null && animator.isHuman) ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
    }

    /// The player's avatar animator - the thing holding the "Smoking" parameter.
    private Animator PlayerAnimator()
    {
        var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
        var avatar = (p != null) ? p.Avatar : null;
        return (avatar != null) ? avatar.GetComponentInChildren<Animator>(true) : null;
    }

    /// Hold the player in the smoking stance via the "Smoking" animator parameter.
    private void SetPlayerSmoking(bool on)
    {
        // Any exception from the lookup or SetBool is swallowed, so a missing player or animator
        // can't stop a drop or pickup.
        try { var anim = PlayerAnimator(); if (anim != null) anim.SetBool("Smoking", on); } catch { }
    }

    /// <summary>
    /// Tears the cigarette down completely and cancels any pending hand-over.
    /// </summary>
    private void DropCigarette()
    {
        SetPlayerSmoking(false);
        // Destroyed separately because in third person cigModel is parented to the hand, not under
        // cig, and destroying cig alone would leave it in the hand.
        if (cigModel != null) UnityEngine.Object.Destroy(cigModel.gameObject);
        cigModel = null;
        cigAlign = null;
        cigTp = false;
        cigPaper = null;
        cigEmber = null;
        if (cig != null) UnityEngine.Object.Destroy(cig);
        cig = null;
        cigPuffStart = -1f;
        // Set to -1 so a scheduled hand-over is cancelled; AskForSmoke calls this before it sets a
        // new time, so its own hand-over survives.
        cigGiveAt = -1f;
        EndDrinkArm();
    }

    // The lounge: two sofas around low black tables, candles, a floor lamp, a poster and a pink light.
    private void BuildLounge(Transform r)
    {
        Material blue = Mat(Rgb(48, 14, 40), null, 1f, 1f, 0f, null, 0.25f), indigo = Mat(Rgb(70, 20, 58), null, 1f, 1f, 0f, null, 0.2f);
        Sofa(r, new Vector3(-10f, 0f, 19.55f), 180f, 5.4f, blue, indigo, true);
        Sofa(r, new Vector3(-12.55f, 0f, 16.9f), 90f, 3.6f, blue, indigo, true);
        Material black = Mat(Rgb(18, 18, 20), null, 1f, 1f, 0f, null, 0.85f);
        // Each table is set just in front of its sofa: 1.1 m in Z from the first, 1 m in X from
        // the second.
        LowTable(r, new Vector3(-10f, 0f, 18.45f), new Vector2(2.4f, 0.6f), black);
        LowTable(r, new Vector3(-11.55f, 0f, 16.9f), new Vector2(0.6f, 1.6f), black);
        Material flame = Mat(Rgb(255, 170, 80), null, 1f, 1f, 3f, null, 0.15f);
        // Two candles on the long table and one on the short one, all at the same 0.42 m height.
        foreach (Vector3 c in new[] { new Vector3(-10.6f, 0.42f, 18.45f), new Vector3(-9.4f, 0.42f, 18.45f),
                                      new Vector3(-11.55f, 0.42f, 16.9f) })
        {
            Lathe(r, "CandleGlass", c,
                new[] { new Vector2(0f, 0f), new Vector2(0.04f, 0f), new Vector2(0.042f, 0.08f),
                        new Vector2(0.038f, 0.08f), new Vector2(0f, 0.01f) },
                Glass(Rgb(255, 120, 200), 0.5f, 0.95f, 0f), 1f, 14);
            Decor(r, "CandleFlame", c + new Vector3(0f, 0.05f, 0f), new Vector3(0.012f, 0.025f, 0.012f),
                flame, PrimitiveType.Sphere, 0f, 0f, 0f);
        }
        FloorLamp(r, new Vector3(-7f, 0f, 19.65f));
        // The poster: a picture on the far end wall.
        Picture(r, "LoungePoster", new Vector3(-12.98f, 2.0f, 16.9f),
            -90f, 0.9f, 1.27f, Mat(Color.white, "club_poster_a.jpg", 1f, 1f, 0f, null, 0.2f), cBlack, 0.020f);
        // A pink point light above, between the two sofas.
        PointLight(r, new Vector3(-10.7f, 2.4f, 17.7f), new Color(1f, 0.3f, 0.6f), 4.5f, 0.8f);
    }

    /// The DJ's laptop on its stand, with a lit screen, a waveform strip, a playhead and a logo sticker.
    private void Laptop(Transform g)
    {
        Material body = Mat(Rgb(170, 172, 178), null, 1f, 1f, 0f, null, 0.7f);
        foreach (float side in new[] { -1f, 1f })
            Decor(g, "LaptopStandLeg", new Vector3(side * 0.12f, 0.06f, 0f), new Vector3(0.015f, 0.12f, 0.2f),
                body, PrimitiveType.Cube, 0f, -18f, 0f);
        Decor(g, "LaptopBase", new Vector3(0f, 0.13f, 0f), new Vector3(0.32f, 0.012f, 0.22f), body, PrimitiveType.Cube, 0f, -12f, 0f);
        Decor(g, "LaptopKeys", new Vector3(0f, 0.138f, 0.01f), new Vector3(0.28f, 0.002f, 0.1f),
            Mat(Rgb(25, 25, 28), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, 0f, -12f, 0f);
        Decor(g, "LaptopPad", new Vector3(0f, 0.132f, -0.07f), new Vector3(0.09f, 0.002f, 0.05f),
            Mat(Rgb(150, 152, 158), null, 1f, 1f, 0f, null, 0.8f), PrimitiveType.Cube, 0f, -12f, 0f);
        Decor(g, "LaptopLid", new Vector3(0f, 0.24f, 0.13f), new Vector3(0.32f, 0.2f, 0.008f), body, PrimitiveType.Cube, 0f, 12f, 0f);
        Decor(g, "LaptopScreen", new Vector3(0f, 0.24f, 0.125f), new Vector3(0.3f, 0.185f, 1f),
            Mat(Color.white, "club_laptop_screen.png", 1f, 1f, 1.3f, "club_laptop_screen.png", 0.15f), PrimitiveType.Quad, 0f, 12f, 0f);
        // The waveform and playhead sit on the tilted lid, just in front of the screen.
        float tilt = 12f * Mathf.Deg2Rad;
        float cos = Mathf.Cos(tilt), sin = Mathf.Sin(tilt);
        // Kept in the laptopWave field, so this material can still be reached after building.
        laptopWave = Mat(Color.white, "club_laptop_wave.png", 0.35f, 1f, 1.5f, "club_laptop_wave.png", 0.15f);
        // Worked numbers: cos ≈ 0.978 and sin ≈ 0.208, so the waveform sits at about y = 0.288 and
        // z = 0.134, 1.5 mm in front of the lid plane.
        Decor(g, "LaptopWave", new Vector3(0f, 0.24f + 0.049f * cos + 0.0015f * sin, 0.125f + 0.049f * sin - 0.0015f * cos),
            new Vector3(0.29f, 0.084f, 1f), laptopWave, PrimitiveType.Quad, 0f, 12f, 0f);
        // The playhead sits 2.5 mm out, 1 mm in front of the waveform, so the two quads don't
        // share a depth and fight.
        Decor(g, "LaptopPlayhead", new Vector3(0f, 0.24f + 0.049f * cos + 0.0025f * sin, 0.125f + 0.049f * sin - 0.0025f * cos),
            new Vector3(0.0015f, 0.084f, 1f), Mat(Color.white, null, 1f, 1f, 2f, null, 0.15f), PrimitiveType.Quad, 0f, 12f, 0f);
        Decor(g, "LaptopSticker", new Vector3(0.05f, 0.25f, 0.1355f), new Vector3(0.12f, 0.04f, 1f),
            NeonMat("club_logo.png", 0.6f), PrimitiveType.Quad, 180f, 12f, 0f);
    }

    /// A pair of DJ headphones lying flat: two cups with pads and LEDs, a curved band and a cable.
    private void Headphones(Transform g)
    {
        Material shell = Mat(Rgb(20, 20, 24), null, 1f, 1f, 0f, null, 0.5f);
        Material pad = Mat(Rgb(40, 40, 44), null, 1f, 1f, 0f, null, 0.15f);
        foreach (float side in new[] { -1f, 1f })
        {
            Decor(g, "HeadphoneCup", new Vector3(side * 0.085f, 0.022f, 0f), new Vector3(0.075f, 0.022f, 0.085f),
                shell, PrimitiveType.Cylinder, 0f, 0f, 0f);
            Decor(g, "HeadphonePad", new Vector3(side * 0.085f, 0.046f, 0f), new Vector3(0.07f, 0.008f, 0.08f),
                pad, PrimitiveType.Cylinder, 0f, 0f, 0f);
            Decor(g, "HeadphoneLed", new Vector3(side * 0.085f, 0.0005f, 0.044f), new Vector3(0.03f, 0.001f, 0.003f),
                Mat(Rgb(40, 200, 255), null, 1f, 1f, 1.5f, null, 0.15f), PrimitiveType.Cube, 0f, 0f, 0f);
        }
        // Seven cubes on a half ellipse: angle runs 0 to π, X from -0.085 to 0.085 to meet both
        // cups, and Z bulges to -0.13 at the middle (i = 3). Each cube is pitched by its angle to
        // follow the curve.
        for (int i = 0; i <= 6; i++)
        {
            float angle = Mathf.PI * i / 6f;
            Decor(g, "HeadphoneBand", new Vector3(-Mathf.Cos(angle) * 0.085f, 0.03f, -0.06f - Mathf.Sin(angle) * 0.07f),
                new Vector3(0.03f, 0.012f, 0.03f), pad, PrimitiveType.Cube, angle * Mathf.Rad2Deg, 0f, 0f);
        }
        Decor(g, "HeadphoneCable", new Vector3(0.12f, 0.004f, 0.1f), new Vector3(0.005f, 0.09f, 0.005f),
            shell, PrimitiveType.Cylinder, 30f, 90f, 0f);
    }

    /// A brass wall sconce with a glass shade and a warm bulb, mounted at wallPoint facing along yaw.
    private void Sconce(Transform r, Vector3 wallPoint, float yaw)
    {
        // Every part below is placed in this group's local space, so the sconce's pose depends
        // only on wallPoint and yaw.
        Transform s = Group(r, "Sconce", wallPoint, -yaw);
        Material brass = Mat(Rgb(180, 140, 70), null, 1f, 1f, 0f, null, 0.8f);
        Decor(s, "SconcePlate", new Vector3(0f, 0f, -0.012f), new Vector3(0.09f, 0.012f, 0.09f), brass, PrimitiveType.Cylinder, 0f, 90f, 0f);
        Decor(s, "SconcePlateRim", new Vector3(0f, 0f, -0.02f), new Vector3(0.07f, 0.006f, 0.07f), brass, PrimitiveType.Cylinder, 0f, 90f, 0f);
        Decor(s, "SconceArm", new Vector3(0f, -0.02f, -0.06f), new Vector3(0.014f, 0.04f, 0.014f), brass, PrimitiveType.Cylinder, 0f, 90f, 0f);
        Decor(s, "SconceCup", new Vector3(0f, -0.04f, -0.11f), new Vector3(0.05f, 0.012f, 0.05f), brass, PrimitiveType.Cylinder, 0f, 0f, 0f);
        Lathe(s, "SconceShade", new Vector3(0f, -0.035f, -0.11f),
            new[] { new Vector2(0f, 0f), new Vector2(0.035f, 0f), new Vector2(0.05f, 0.05f), new Vector2(0.055f, 0.13f),
                    new Vector2(0.05f, 0.135f), new Vector2(0.03f, 0.008f), new Vector2(0f, 0.008f) },
            Glass(Rgb(255, 225, 190), 0.75f, 0.4f, 1.6f), 1f, 16);
        Decor(s, "SconceBulb", new Vector3(0f, 0.03f, -0.11f), new Vector3(0.04f, 0.05f, 0.04f),
            Mat(Rgb(255, 190, 120), null, 1f, 1f, 3f, null, 0.15f), PrimitiveType.Sphere, 0f, 0f, 0f);
        Decor(s, "SconceTopRing", new Vector3(0f, 0.1f, -0.11f), new Vector3(0.112f, 0.004f, 0.112f), brass, PrimitiveType.Cylinder, 0f, 0f, 0f);
    }

    /// Three coloured dance lights over the floor (recoloured on the beat), plus two fixed fill lights.
    private void BuildClubLights(Transform r)
    {
        // Only these three go into danceLights, which UpdateClubEffects recolours and pulses; the
        // two lights after them stay fixed.
        danceLights.Add(PointLight(r, new Vector3(-4.5f, 3.8f, 9.5f), new Color(1f, 0.2f, 0.7f), 7.5f, 2f));
        danceLights.Add(PointLight(r, new Vector3(0.5f, 3.8f, 9.5f), new Color(0.2f, 0.9f, 1f), 7.5f, 2f));
        danceLights.Add(PointLight(r, new Vector3(-2f, 3.8f, 13.5f), new Color(0.6f, 0.3f, 1f), 7.5f, 2f));
        PointLight(r, new Vector3(-2f, 3f, 18.5f), new Color(1f, 0.3f, 0.7f), 5f, 1.2f);
        PointLight(r, new Vector3(8.5f, 3.5f, 8.5f), new Color(0.5f, 0.9f, 1f), 7f, 0.9f);
    }

    /// A glowing cut-out material for a neon texture, cached per texture and intensity.
    private Material NeonMat(string texture, float intensity)
    {
        // The key includes both texture and intensity, so the same texture at two intensities gets
        // two materials; callers share the cached object, so changes to it reach every user.
        string key = "neon|" + texture + "|" + intensity.ToString();
        // A cached entry that has become null is rebuilt rather than returned.
        if (materials.TryGetValue(key, out Material m) && m != null) return m;
        m = CutoutMat(texture, 0.2f);
        // Shaders without _EmissionColor get the plain cut-out material with no glow.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", LoadTexture(texture));
            m.SetColor("_EmissionColor", Color.white * intensity);
        }
        materials[key] = m;
        return m;
    }

    /// <summary>
    /// Builds a new material on every call, with no caching; properties the shader lacks are
    /// skipped.
    /// </summary>
    private Material EmissiveMat(Color c, float emission, float smoothness)
    {
        Material m = new Material(shader);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * emission);
        }
        return m;
    }

    /// Per frame in the Nightclub: LED floor/wall chase on the beat, swinging beams, lasers every
    /// other eight bars, and dance lights flashing on each beat.
    private void UpdateClubEffects()
    {
        if (current == null || current.GameName != "Nightclub" || clubRoot == null) return;
        float beat = ClubBeat();
        // Four beats to a bar: beat 9.5 gives bar 2.
        int bar = Mathf.FloorToInt(beat / 4f);
        float time = Time.time;
        UpdateClubFun();
        UpdateDjWall(beat);
        for (int i = 0; i < 4; i++)
        {
            // The chase peak steps to the next panel every quarter beat. At beat 2.25, beat × 4 =
            // 9: panel 1 gets phase 0 and full chase, panel 0 gets phase 0.25 and chase (0.75)³ ≈
            // 0.42.
            float phase = Mathf.Repeat(beat * 4f - i, 4f) / 4f;
            float chase = Mathf.Pow(1f - phase, 3f);
            // The colour shifts along the palette once per bar, offset by panel index.
            Color floorColor = ClubPalette[(bar + i) % ClubPalette.Length];
            // Kick is 1 at the start of each beat and fades as (1 − fraction)⁴.
            float kick = Mathf.Pow(1f - Mathf.Repeat(beat, 1f), 4f);
            bool hard = TechnoTrack.IsHard(clubTrack);
            if (ledFloor[i] != null)
            {
                // On a hard track the floor goes unlit with a near-black base; otherwise emission
                // ranges from 0.35 up to 3.55 when chase and kick both peak.
                ledFloor[i].SetColor("_EmissionColor", hard ? Color.black : floorColor * (0.35f + 2.6f * chase + 0.6f * kick));
                Color baseColor = hard ? new Color(0.012f, 0.012f, 0.014f) : new Color(40f / 255f, 40f / 255f, 50f / 255f);
                if (ledFloor[i].HasProperty("_BaseColor")) ledFloor[i].SetColor("_BaseColor", baseColor);
                else ledFloor[i].color = baseColor;
            }
            // The wall takes a colour two palette steps ahead of the floor panel with the same
            // index.
            Color wallColor = ClubPalette[(bar + i + 2) % ClubPalette.Length];
            if (ledWall[i] != null)
                ledWall[i].SetColor("_EmissionColor", wallColor * (0.2f + 3.2f * Mathf.Pow(1f - Mathf.Repeat(beat - i * 0.25f, 1f), 2f)));
        }
        for (int i = 0; i < beamPivots.Count; i++)
        {
            if (beamPivots[i] == null) continue;
            // Different sine speeds and per-index phase offsets keep the beams from swinging
            // together.
            float roll = Mathf.Sin(time * 0.7f + i * 1.3f) * 35f;
            float pitch = Mathf.Sin(time * 0.9f + i * 2.1f) * 30f;
            beamPivots[i].localRotation = Quaternion.Euler(pitch, 0f, roll);
        }
        if (laserGroup != null)
        {
            // The lasers are off for bars 0–7 and on for bars 8–15 of every 16-bar cycle.
            bool on = bar % 16 >= 8;
            // SetActive is called only when the state changes, not every frame.
            if (laserGroup.gameObject.activeSelf != on) laserGroup.gameObject.SetActive(on);
            if (on)
            {
                for (int i = 0; i < laserPivots.Count; i++)
                    if (laserPivots[i] != null)
                        laserPivots[i].localRotation = Quaternion.Euler(-8f - 6f * Mathf.Sin(time * 1.7f),
                            -36f + i * 12f + Mathf.Sin(time * 1.1f) * 18f, 0f);
            }
        }
        // Intensity runs from 3.1 at each beat down toward 0.9 before the next, following a cubic
        // fall.
        float pulse = Mathf.Pow(1f - Mathf.Repeat(beat, 1f), 3f);
        for (int i = 0; i < danceLights.Count; i++)
        {
            if (danceLights[i] == null) continue;
            // Each light takes a palette colour two steps apart from its neighbour, and the
            // colours advance once per bar.
            danceLights[i].color = ClubPalette[(bar + i * 2) % ClubPalette.Length];
            danceLights[i].intensity = 0.9f + 2.2f * pulse;
        }
    }
}
