/*
 * Builds the bar's set dressing and interactive props under a root transform: a happy-hour sign
 * with lit and unlit materials, an events poster, a karaoke mic stand with a click zone, ashtray
 * and cigarette details, a shot tray with pickles, and a dartboard cabinet with darts and a click
 * zone. Every piece is a primitive or lathed shape placed by local offset and scale under the root
 * or under a Group. The built objects are kept in shared fields for later use: the sign's renderer
 * and its two materials, the mic transforms, and dartCenter. The dartboard and chalkboard textures
 * are generated procedurally once and cached in the static textures dictionary.
 */
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SyroNor;

public partial class Core : MelonMod
{
    // ----------------------------------------------------------------- bar life

    private void BuildBarEvents(Transform r)
    {
        // happy-hour sign on the storefront wedge, on a plate that mounts it
        float glassX = 2.95f;
        // The lit and unlit materials share one texture and differ in tint, in the fifth argument
        // (2.2 against 0) and in the second texture name; SetHappyHourSign swaps between them.
        happyHourOn = Mat(Color.white, "budsbar_happyhour.png", 1f, 1f, 2.2f,
            "budsbar_happyhour.png", 0.30f);
        happyHourOff = Mat(Rgb(110, 110, 110), "budsbar_happyhour.png", 1f, 1f, 0f, null, 0.30f);
        // The plate is centred at glassX - 0.025 and is 0.02 thick, so its outer face is at 2.915;
        // the sign below sits at 2.913, 0.002 in front of that face so the two surfaces don't
        // overlap.
        Decor(r, "HappyHourPlate",
            new Vector3(glassX - 0.025f, 2.98f, 7.45f), new Vector3(0.02f, 0.34f, 0.86f),
            bBlack, PrimitiveType.Cube);
        // The sign starts with the unlit material until SetHappyHourSign(true) is called.
        GameObject sign = Decor(r, "HappyHourSign",
            new Vector3(glassX - 0.037f, 2.98f, 7.45f), new Vector3(0.84f, 0.32f, 1f),
            happyHourOff, PrimitiveType.Quad, 90f);
        // The sign is registered in building.DontMerge, as the mic is below, and its Renderer is
        // then kept so its material can be swapped after the build.
        building.DontMerge.Add(sign.transform);
        happyHourSign = sign.GetComponent<Renderer>();

        // events poster in a thin frame
        Picture(r, "EventsPoster", new Vector3(1.005f, 1.5f, 1.43f), 90f,
            0.42f, 0.58f,
            Mat(Color.white, "budsbar_events.jpg", 1f, 1f, 0f, null, 0.10f),
            bBlack, 0.012f);

        // ------------------------------------------------------ karaoke rig
        Vector3 ko = new Vector3(1.62f, 0f, 7.75f);
        // Every part of the stand is placed relative to this group, so moving ko moves the whole
        // rig.
        Transform ks = Group(r, "MicStand", ko, 0f);
        // The base is 0.02 tall at y 0.01. Unity's cylinder is 2 units tall, so the pole's 0.74
        // y-scale gives 1.48, running from 0.01 to 1.49, just under the clip at 1.50.
        Decor(ks, "MicBase", new Vector3(0f, 0.010f, 0f), new Vector3(0.26f, 0.010f, 0.26f),
            bBlack, PrimitiveType.Cylinder);
        Decor(ks, "MicPole", new Vector3(0f, 0.75f, 0f), new Vector3(0.022f, 0.74f, 0.022f),
            bChrome, PrimitiveType.Cylinder);
        Decor(ks, "MicClip", new Vector3(0f, 1.50f, -0.03f), new Vector3(0.03f, 0.03f, 0.06f),
            bBlack);
        Decor(ks, "MicCable", new Vector3(0.02f, 0.75f, 0.02f), new Vector3(0.008f, 0.74f, 0.008f),
            Mat(Rgb(20, 20, 20), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cylinder);
        // the mic resting in the stand's clip
        micOnStand = Group(ks, "MicOnStand", new Vector3(0f, 1.53f, -0.09f));
        // The 70° pitch leans the resting mic forward out of the clip, which sits 0.06 behind it
        // at z -0.03.
        micOnStand.localRotation = Quaternion.Euler(70f, 0f, 0f);
        // The resting mic is kept out of merging, like the happy-hour sign.
        building.DontMerge.Add(micOnStand);
        MicModel(micOnStand);
        // This is an empty anchor 2.15 above the stand's base. It is parented to the stand group,
        // not micOnStand, so it doesn't take the mic's 70° tilt.
        micSpeech = new GameObject("MicSpeech").transform;
        micSpeech.SetParent(ks, false);
        micSpeech.localPosition = new Vector3(0f, 2.15f, 0f);
        // the stand's zone toggles the mic between the stand and the hand
        ClickZone(ks, "KaraokeZone", new Vector3(0f, 0.9f, 0f), new Vector3(0.4f, 1.8f, 0.4f),
            "Pick up the mic", ToggleMic,
            MicBlocked, 2.5f, false,
            () => micHeld ? "Put the mic back" : "Pick up the mic");

        // The rest of the karaoke setup is built after the stand, under the same root.
        BuildKaraoke(r);
    }

    private void SetHappyHourSign(bool on)
    {
        // The guard makes a call before BuildBarEvents has run do nothing. Assigning
        // sharedMaterial swaps the asset directly rather than creating a per-renderer copy.
        if (happyHourSign != null) happyHourSign.sharedMaterial = on ? happyHourOn : happyHourOff;
    }

    // an NPC mugshot, hung off its frame's front face
    private void AddMugshot(Transform frame, NPC npc, float x, float y, float size)
    {
        // A missing frame or NPC leaves the frame bare.
        if (frame == null || npc == null) return;
        Sprite shot = null;
        // Any exception from reading the sprite is swallowed and leaves shot null, so the material
        // check below decides whether anything is drawn.
        try { shot = npc.MugshotSprite; } catch { }
        Material mat = SpriteMaterial(shot);
        if (mat == null) return;
        // The quad is placed 0.031 toward local -Z, in front of the frame's face. Its height
        // follows the sprite's rect aspect, e.g. size 0.2 with a 256×512 rect gives a 0.2 × 0.4
        // quad.
        GameObject pic = Decor(frame, "Mugshot", new Vector3(x, y, -0.031f),
            new Vector3(size, size * shot.textureRect.height / shot.textureRect.width, 1f),
            mat, PrimitiveType.Quad);
        pic.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
    }

    private void Ashtray(Transform r, Vector3 p)
    {
        // The profile climbs the outer wall to a rim 0.030 high at radius 0.066, then drops inside
        // to a floor at 0.012 and closes at the axis.
        Lathe(r, "Ashtray", p, new[]
        {
            new Vector2(0f, 0f), new Vector2(0.062f, 0f), new Vector2(0.066f, 0.010f),
            new Vector2(0.066f, 0.030f), new Vector2(0.050f, 0.030f),
            new Vector2(0.045f, 0.012f), new Vector2(0f, 0.012f),
        }, Glass(Rgb(170, 120, 60), 0.6f, 0.95f, 0.05f), 1f, 20);
        // cigarette rests around the rim
        Material leg = Mat(Rgb(60, 40, 20), null, 1f, 1f, 0f, null, 0.6f);
        // Three rests sit 120° apart at radius 0.058, just above the rim. For i = 1 the rest lands
        // at x ≈ -0.029, z ≈ 0.050. The yaw is negated because a positive Unity yaw turns +X
        // toward -Z, the opposite way to the cos/sin angle in XZ.
        for (int i = 0; i < 3; i++)
        {
            float a = i * 120f * Mathf.Deg2Rad;
            Decor(r, "AshtrayRest", p + new Vector3(Mathf.Cos(a) * 0.058f, 0.031f, Mathf.Sin(a) * 0.058f),
                new Vector3(0.018f, 0.006f, 0.012f), leg, PrimitiveType.Cube, -i * 120f);
        }
        // Five ash flecks sit at radius 0.018, 0.002 above the inner floor. Steps of 2.1 rad
        // (about 120°) scatter them around the centre without landing on the same spots.
        Material ash = Mat(Rgb(120, 118, 115), null, 1f, 1f, 0f, null, 0.05f);
        for (int i = 0; i < 5; i++)
            Decor(r, "Ash", p + new Vector3(Mathf.Cos(i * 2.1f) * 0.018f, 0.014f, Mathf.Sin(i * 2.1f) * 0.018f),
                new Vector3(0.016f, 0.005f, 0.012f), ash, PrimitiveType.Sphere, i * 50f);

        // one that's been left
        Cigarette(r, p + new Vector3(-0.020f, 0.017f, 0.010f), new Vector3(1f, 0.15f, 0.4f), 0.012f, false);
        // a stub
        Cigarette(r, p + new Vector3(0.010f, 0.017f, -0.020f), new Vector3(-0.5f, 0.2f, 1f), 0.008f, false);
        // one still being smoked, off to the rim
        Cigarette(r, p + new Vector3(-0.045f, 0.033f, 0f), new Vector3(1f, -0.12f, 0f), 0.050f, true);
    }

    // filter, ring and paper along the local Z axis, then ash and ember or a burnt tip
    private void Cigarette(Transform r, Vector3 start, Vector3 direction, float paperLength,
        bool lit)
    {
        // LookRotation points the group's local +Z along the normalized direction, so every
        // segment below is laid out along that axis from start.
        Transform cig = Group(r, "Cigarette", start);
        cig.localRotation = Quaternion.LookRotation(direction.normalized);

        // The 90° X rotation lays each cylinder's height axis along local Z. The filter is centred
        // at 0.011 with half-length 0.011, so it runs from 0 to 0.022.
        Decor(cig, "CigFilter", new Vector3(0f, 0f, 0.011f),
            new Vector3(0.0078f, 0.011f, 0.0078f),
            Mat(Rgb(215, 140, 60), null, 1f, 1f, 0f, null, 0.2f), PrimitiveType.Cylinder, 0f, 90f);
        Decor(cig, "CigFilterRing", new Vector3(0f, 0f, CigFilterLen),
            new Vector3(0.008f, 0.0008f, 0.008f),
            Mat(Rgb(200, 170, 70), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder, 0f, 90f);
        // The paper is centred half its length past the filter ring. Because the cylinder is 2
        // units tall, a y-scale of paperLength / 2 makes it span exactly CigFilterLen to
        // CigFilterLen + paperLength.
        Decor(cig, "CigPaper", new Vector3(0f, 0f, CigFilterLen + paperLength / 2f),
            new Vector3(0.0076f, paperLength / 2f, 0.0076f),
            Mat(Rgb(245, 244, 238), null, 1f, 1f, 0f, null, 0.1f), PrimitiveType.Cylinder, 0f, 90f);

        // burnStart is the paper's far end, where the lit or burnt tip is attached.
        float burnStart = CigFilterLen + paperLength;
        if (lit)
        {
            // For a lit cigarette, the ash is a 0.016-long cylinder from burnStart to burnStart +
            // 0.016. A flattened, strongly emissive sphere at burnStart + 0.001 shows through as
            // the ember.
            Decor(cig, "CigAsh", new Vector3(0f, 0f, burnStart + 0.008f),
                new Vector3(0.0075f, 0.008f, 0.0075f),
                Mat(Rgb(150, 148, 142), null, 1f, 1f, 0f, null, 0.05f), PrimitiveType.Cylinder, 0f, 90f);
            Decor(cig, "CigEmber", new Vector3(0f, 0f, burnStart + 0.001f),
                new Vector3(0.008f, 0.008f, 0.004f),
                Mat(Rgb(255, 90, 20), null, 1f, 1f, 3f, null, 0.15f), PrimitiveType.Sphere);
        }
        else
            Decor(cig, "CigBurnt", new Vector3(0f, 0f, burnStart + 0.002f),
                new Vector3(0.0085f, 0.006f, 0.0085f),
                Mat(Rgb(40, 35, 30), null, 1f, 1f, 0f, null, 0.05f), PrimitiveType.Sphere);
    }

    // an open pack and a lighter
    private void CigarettePack(Transform r, Vector3 p, float yaw)
    {
        // Everything in the pack set is placed in this group's local frame, so yaw turns the pack,
        // the pulled cigarette and the lighter together.
        Transform pack = Group(r, "CigarettePack", p, yaw);
        // The pack is 0.022 tall and centred at 0.011, so it rests on the surface at p; the lid
        // sits on top, tilted -35° near the +Z end.
        Decor(pack, "Pack", new Vector3(0f, 0.011f, 0f), new Vector3(0.055f, 0.022f, 0.087f),
            Mat(Color.white, "budsbar_cigpack.png", 1f, 1f, 0f, null, 0.30f), PrimitiveType.Cube);
        // lifted flap
        Decor(pack, "PackLid", new Vector3(0f, 0.024f, 0.036f), new Vector3(0.055f, 0.004f, 0.020f),
            Mat(Rgb(28, 60, 120), null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Cube, 0f, -35f);
        // the one pulled out
        Cigarette(pack, new Vector3(0.010f, 0.012f, 0.030f), new Vector3(0f, 0f, 1f), 0.035f, false);

        // The lighter's body, top and wheel share x = 0.07, beside the pack. The top sits at the
        // body's +Z end, and the wheel is turned 90° on Z to lie sideways across it.
        Decor(pack, "Lighter", new Vector3(0.07f, 0.007f, -0.010f),
            new Vector3(0.024f, 0.014f, 0.062f), Mat(Rgb(200, 30, 35), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cube);
        Decor(pack, "LighterTop", new Vector3(0.07f, 0.007f, 0.027f),
            new Vector3(0.024f, 0.014f, 0.014f), bChrome, PrimitiveType.Cube);
        Decor(pack, "LighterWheel", new Vector3(0.07f, 0.012f, 0.030f),
            new Vector3(0.010f, 0.004f, 0.010f),
            Mat(Rgb(90, 90, 95), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cylinder, 0f, 0f, 90f);
    }

    /// <summary>
    /// Everything is placed by world offset from p at table level; nothing is grouped, so there is
    /// no shared rotation.
    /// </summary>
    private void ShotRound(Transform r, Vector3 p)
    {
        // tray
        Decor(r, "Tray", p + new Vector3(0f, 0.008f, 0f), new Vector3(0.30f, 0.016f, 0.22f), bWood);
        // s = -1 and 1 place rims on opposite sides. The long rims sit at z ±0.11 and the short
        // ones at x ±0.15, half the tray's 0.22 depth and 0.30 width.
        foreach (float s in new[] { -1f, 1f })
        {
            Decor(r, "TrayRimLong", p + new Vector3(0f, 0.020f, s * 0.11f), new Vector3(0.30f, 0.020f, 0.012f), bDarkWood);
            Decor(r, "TrayRimShort", p + new Vector3(s * 0.15f, 0.020f, 0f), new Vector3(0.012f, 0.020f, 0.22f), bDarkWood);
        }

        // shot glasses 2x3
        for (int row = 0; row < 2; row++)
        {
            // The glasses form a 2×3 grid: columns at x -0.085, 0 and 0.085, rows at z -0.05 and
            // 0.05, standing on the tray top at 0.016.
            for (int col = 0; col < 3; col++)
                ShotGlass(r, p + new Vector3(-0.085f + col * 0.085f, 0.016f, -0.05f + row * 0.10f), Rgb(240, 245, 235));
        }

        // a closed bottle beside the tray
        LabeledBottle(r, p + new Vector3(-0.08f, 0f, -0.20f), 0, -60f);

        // little plate of pickles and dill
        Vector3 pl = p + new Vector3(0.12f, 0f, -0.22f);
        // The plate profile runs from the foot out to a lip 0.012 high at radius 0.075, then back
        // to a shallow well at 0.005.
        Lathe(r, "Plate", pl, new[]
        {
            new Vector2(0f, 0f), new Vector2(0.050f, 0f), new Vector2(0.075f, 0.012f),
            new Vector2(0.072f, 0.014f), new Vector2(0.048f, 0.005f), new Vector2(0f, 0.005f),
        }, Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.7f), 1f, 20);

        // pickles
        Pickle(r, pl + new Vector3(-0.02f, 0.016f, -0.01f), 20f);
        // The third pickle is raised to 0.025 so it rests on the other two.
        Pickle(r, pl + new Vector3(+0.015f, 0.017f, 0.02f), 75f);
        Pickle(r, pl + new Vector3(+0.02f, 0.025f, -0.02f), 140f);
        PickleSlice(r, pl + new Vector3(-0.035f, 0.009f, 0.030f), 10f);
        PickleSlice(r, pl + new Vector3(-0.012f, 0.009f, 0.045f), 15f);
        PickleSlice(r, pl + new Vector3(-0.048f, 0.011f, 0.005f), 25f);

        // dill stem and a few leaves
        Material dill = Mat(Rgb(70, 120, 40), null, 1f, 1f, 0f, null, 0.2f);
        // The stem is yawed 40°, and the leaves below are spread along it.
        Decor(r, "DillStem", pl + new Vector3(0.035f, 0.012f, 0.035f), new Vector3(0.003f, 0.002f, 0.060f), dill, PrimitiveType.Cube, 40f);
        // (i - 2.5) runs from -2.5 to 2.5 across the six leaves, centring them on the stem. Their
        // yaw alternates between 90° and -10°, i.e. 50° either side of the stem.
        for (int i = 0; i < 6; i++)
            Decor(r, "DillLeaf", pl + new Vector3(0.035f + (i - 2.5f) * 0.0065f, 0.013f, 0.035f + (i - 2.5f) * 0.0055f),
                new Vector3(0.0015f, 0.0015f, 0.016f), dill, PrimitiveType.Cube, 40f + (i % 2 == 0 ? 50f : -50f));
    }

    private void BuildDartboard(Transform r, Vector3 center)
    {
        // The board faces -Z, toward the shooter. The oche is placed 2.37 m out along -Z from this
        // centre, the standard darts throwing distance.
        dartCenter = center;

        // cabinet
        Decor(r, "DartCabinet", center + new Vector3(0f, 0f, 0f), new Vector3(0.62f, 0.62f, 0.04f), bDarkWood);
        Decor(r, "DartCabinetTop", center + new Vector3(0f, 0.32f, -0.05f), new Vector3(0.66f, 0.03f, 0.12f), bDarkWood);
        Decor(r, "DartCabinetBottom", center + new Vector3(0f, -0.32f, -0.05f), new Vector3(0.66f, 0.03f, 0.12f), bDarkWood);

        // One cached chalkboard material is shared by both doors.
        Material chalk = MatTex("chalkboard", Color.white, ChalkboardTexture(), 1f, 1f, 0.05f);
        // open doors, a chalk score board on each
        foreach (float s in new[] { -1f, 1f })
        {
            // Each hinge sits at the cabinet's edge (±0.31, half its width). The door group is
            // yawed ±25° there, and the panel is offset half its own width, so the door swings
            // open about the hinge.
            Vector3 h = center + new Vector3(s * 0.31f, 0f, -0.06f);
            Transform door = Group(r, "DartDoor", h, s * 25f);
            Decor(door, "DartDoorPanel", new Vector3(s * 0.155f, 0f, 0f), new Vector3(0.31f, 0.62f, 0.025f), bDarkWood);
            Decor(door, "DartChalk", new Vector3(s * 0.155f, 0f, -0.014f), new Vector3(0.25f, 0.50f, 1f), chalk, PrimitiveType.Quad);
        }

        // steel ring around the board
        Decor(r, "DartboardRim", center + new Vector3(0f, 0f, -0.025f), new Vector3(0.48f, 0.015f, 0.48f), bBlack, PrimitiveType.Cylinder, 0f, 90f);
        // the baked face: a quad facing the shooter
        Decor(r, "Dartboard", center + new Vector3(0f, 0f, -0.042f), new Vector3(0.45f, 0.45f, 1f),
            MatTex("dartboard", Color.white, DartboardTexture(), 1f, 1f, 0.10f), PrimitiveType.Quad);

        // three darts stuck in the board
        Vector3[] heads = { new Vector3(0.020f, 0.030f, 0f), new Vector3(-0.070f, -0.050f, 0f), new Vector3(0.090f, 0.110f, 0f) };
        // Each dart's colour pairs with the head offset at the same index.
        Color[] cols = { Rgb(220, 30, 30), Rgb(30, 160, 60), Rgb(240, 200, 30) };
        // Dart tips sit at -0.045, 0.003 in front of the board face at -0.042.
        for (int i = 0; i < 3; i++)
            Dart(r, center + heads[i] + new Vector3(0f, 0f, -0.045f), cols[i]);

        // the oche, the throwing line on the floor
        Decor(r, "Oche", new Vector3(center.x, 0.004f, center.z - 2.37f), new Vector3(0.70f, 0.065f, 1f),
            Mat(Color.white, "budsbar_oche.jpg", 1f, 1f, 0f, null, 0.35f), PrimitiveType.Quad, 0f, 90f);

        // The callback returns an empty string while openUi is set and null otherwise; the karaoke
        // zone fills the same slot with MicBlocked.
        ClickZone(r, "DartsZone", center + new Vector3(0f, 0f, -0.08f), new Vector3(0.75f, 0.75f, 0.12f),
            "Play darts (bet)", OpenDarts, () => openUi != null ? "" : null, 3.6f, false);
    }

    private void Dart(Transform r, Vector3 tip, Color flightColor)
    {
        // barrel + steel point, axis along -Z towards the board
        Decor(r, "DartBarrel", tip + new Vector3(0f, 0f, -0.035f), new Vector3(0.008f, 0.025f, 0.008f), bChrome, PrimitiveType.Cylinder, 0f, 90f);
        // shaft
        Decor(r, "DartShaft", tip + new Vector3(0f, 0f, -0.085f), new Vector3(0.004f, 0.030f, 0.004f), bBlack, PrimitiveType.Cylinder, 0f, 90f);
        // flights, cross set on the shaft end
        Material flight = Mat(flightColor, null, 1f, 1f, 0f, null, 0.3f);
        // The flights are two thin crossed cubes at the shaft's far end (-0.115). The shaft spans
        // -0.055 to -0.115 and the barrel spans -0.01 to -0.06 from the tip.
        Decor(r, "DartFlightA", tip + new Vector3(0f, 0f, -0.115f), new Vector3(0.035f, 0.002f, 0.035f), flight);
        Decor(r, "DartFlightB", tip + new Vector3(0f, 0f, -0.115f), new Vector3(0.002f, 0.035f, 0.035f), flight);
    }

    private static Texture2D DartboardTexture()
    {
        // The null check also catches a cached texture that Unity has since destroyed, which is
        // then rebuilt.
        if (textures.TryGetValue("dartboard", out Texture2D cached) && cached != null) return cached;
        // 20 sectors of 18 degrees in alternating colours, with double and
        // treble rings, a bull and a dark surround
        const int res = 256;
        Color32[] px = new Color32[res * res];
        Color32 blk = new Color32(25, 25, 25, 255), cream = new Color32(235, 220, 180, 255);
        Color32 red = new Color32(200, 30, 35, 255), green = new Color32(25, 130, 60, 255);
        Color32 wire = new Color32(190, 190, 195, 255), gap = new Color32(60, 38, 25, 255);
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                // Pixel centres are mapped into [-1, 1] on both axes, so rad is the distance from
                // the board centre in units of half the texture width.
                float nx = (x + 0.5f) / res * 2f - 1f, ny = (y + 0.5f) / res * 2f - 1f;
                float rad = Mathf.Sqrt(nx * nx + ny * ny);
                // Adding 9° centres sector 0 on the +X axis, and adding 360 keeps the value
                // positive before the modulo. A pixel at -5° gives (−5 + 369) % 360 = 4, so seg 0
                // and inSeg 4.
                float angle = (Mathf.Atan2(ny, nx) * Mathf.Rad2Deg + 360f + 9f) % 360f;
                int seg = (int)(angle / 18f);
                float inSeg = angle - seg * 18f;
                // Even sectors take red and black, odd ones green and cream, giving the
                // alternating pattern.
                bool teal = seg % 2 == 0;
                Color32 c;
                // Wires are 0.006-wide circles at every ring boundary, plus radial lines within
                // 0.35° of a sector edge between the bull and the double.
                bool wireHere = (Mathf.Abs(rad - 0.80f) < 0.006f || Mathf.Abs(rad - 0.74f) < 0.006f
                    || Mathf.Abs(rad - 0.47f) < 0.006f || Mathf.Abs(rad - 0.42f) < 0.006f
                    || Mathf.Abs(rad - 0.085f) < 0.006f)
                    // spider wires between the bull and the double
                    || (rad > 0.085f && rad < 0.80f && (inSeg < 0.35f || inSeg > 17.65f));
                // The rings, from the outside in: the corners and anything past 0.98 get the gap
                // colour; 0.80–0.98 is the dark surround; 0.74–0.80 is the double; 0.42–0.47 is
                // the treble; the singles lie either side of the treble; 0.04–0.085 is the outer
                // bull; the red bull is inside that.
                if (rad > 0.98f) c = gap;
                else if (rad > 0.80f) c = blk;
                else if (rad > 0.74f) c = teal ? red : green;
                else if (rad > 0.47f) c = teal ? blk : cream;
                else if (rad > 0.42f) c = teal ? red : green;
                else if (rad > 0.085f) c = teal ? blk : cream;
                else if (rad > 0.04f) c = green;
                else c = red;
                // Wires are drawn only inside the double's outer edge, so they never cross the
                // surround.
                if (rad < 0.80f && wireHere) c = wire;
                // These cream marks are centred in each sector (inSeg 9 ± 1.6) within the surround
                // band.
                if (rad > 0.85f && rad < 0.93f && Mathf.Abs(inSeg - 9f) < 1.6f) c = cream; // number marks in the surround
                px[y * res + x] = c;
            }
        }
        // The texture is created with mipmaps. Apply uploads the pixels, and DontDestroyOnLoad
        // keeps it alive across scene loads so the cache entry stays valid.
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, true);
        tex.SetPixels32(px);
        tex.Apply();
        tex.filterMode = FilterMode.Trilinear;
        Object.DontDestroyOnLoad(tex);
        textures["dartboard"] = tex;
        return tex;
    }

    private static Texture2D ChalkboardTexture()
    {
        if (textures.TryGetValue("chalkboard", out Texture2D cached) && cached != null) return cached;
        // dark slate with the score columns: two columns of vertical chalk
        // strokes, like tallies scratched up by hand
        int w = 64, h = 128;
        Color32[] px = new Color32[w * h];
        // The fixed seed gives the same slate noise and tally counts on every build.
        System.Random rng = new System.Random(3);
        for (int i = 0; i < px.Length; i++)
        {
            // Each slate pixel draws a grey from 30 to 37, with green raised by 12 for a greenish
            // tint.
            byte g = (byte)(30 + rng.Next(8));
            px[i] = new Color32(g, (byte)(g + 12), g, 255);
        }
        Color32 chalk = new Color32(220, 220, 210, 255);
        // divider down the middle
        for (int y = 8; y < 120; y++)
        {
            // The divider is two pixels wide, at x 31–32, running from row 8 to 119.
            px[y * w + 31] = chalk;
            px[y * w + 32] = chalk;
        }
        // each leg gets one to five strokes per column
        for (int leg = 0; leg < 8; leg++)
        {
            for (int col = 0; col < 2; col++)
            {
                // rng.Next(5) returns 0–4, so each column gets 1 to 5 strokes.
                int strokes = 1 + rng.Next(5);
                for (int s = 0; s < strokes; s++)
                {
                    // Strokes are 4 px apart starting at x 6 in the left column and x 38 in the
                    // right. The farthest, at x 54, stays inside the 64-px width.
                    int sx = 6 + col * 32 + s * 4;
                    // Each leg is a 9-px-tall band stepping down 13 px: leg 0 covers rows 104–112
                    // and leg 7 covers rows 13–21.
                    int y0 = 112 - leg * 13;
                    for (int dy = y0; dy > y0 - 9; dy--)
                    {
                        if (sx >= w || dy < 0) continue;
                        px[dy * w + sx] = chalk;
                    }
                }
            }
        }
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.SetPixels32(px);
        tex.Apply();
        Object.DontDestroyOnLoad(tex);
        textures["chalkboard"] = tex;
        return tex;
    }
}
