/*
 * Dresses the area beside a ramp with two props and provides a reusable skateboard builder.
 * RampLeftSide hangs a pedestal table and a sticker-covered bin as groups under the given
 * transform. It places every part in its group's local space through the shared helpers Lathe,
 * Decor, Soft, Group, SolidBox and CrumpledPaper, and the shared cChrome and cBlack materials.
 * Skateboard fills whatever transform it receives with a deck and two trucks; RampLeftSide calls
 * it once, for the spare board leaning on the table. Heights are stacked by hand, so most offsets
 * depend on the size of the part beneath.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using MelonLoader;
using Object = UnityEngine.Object;

namespace SyroNor;

public partial class Core : MelonMod {
    /// <summary>
    /// Everything it creates ends up under r: table parts under the RampWatchTable group and bin
    /// parts under StickerBin, so moving either group moves all its pieces together.
    /// </summary>
    void RampLeftSide(Transform r) {
        // Round pedestal table left of the kicker: lathed foot with a
        // rubber sole and bolt heads, chrome column with collars, a dark
        // lathed top dressed with a rider's clutter.
        Material tableWood = Mat(Rgb(34, 34, 38), null, 1f, 1f, 0f, null, 0.45f);
        Material footRubber = Mat(Rgb(12, 12, 12), null, 1f, 1f, 0f, null, 0.15f);
        Material topFinish = Mat(Rgb(24, 23, 26), null, 1f, 1f, 0f, null, 0.62f);
        // The group origin is the floor point under the table's axis, and every table part below,
        // including the spare board group, is positioned relative to it.
        Transform wt = Group(r, "RampWatchTable", new Vector3(9.3f, 0f, 12.1f));
        // Foot: a wide lathed base ring, a rubber sole showing underneath,
        // and four bolt heads round the collar.
        Lathe(wt, "TableFoot", Vector3.zero,
              new[] { new Vector2(0f, 0f), new Vector2(0.27f, 0f),
                      new Vector2(0.285f, 0.012f), new Vector2(0.275f, 0.032f),
                      new Vector2(0.20f, 0.05f), new Vector2(0.07f, 0.065f),
                      new Vector2(0.05f, 0.09f), new Vector2(0f, 0.09f) },
              tableWood, 1f, 32);
        // The 0.575 diameter is just wider than twice the foot profile's widest radius of 0.285,
        // so the thin sole shows past the foot's edge.
        Decor(wt, "FootRubber", new Vector3(0f, 0.003f, 0f),
              new Vector3(0.575f, 0.003f, 0.575f), footRubber, PrimitiveType.Cylinder);
        for (int b = 0; b < 4; b++) {
            // Angles 45, 135, 225 and 315 degrees set the bolts between the axes; b = 0 gives
            // (0.106, 0.058, 0.106) at radius 0.15.
            float ba = (45f + b * 90f) * Mathf.Deg2Rad;
            Decor(wt, "FootBolt", new Vector3(Mathf.Cos(ba) * 0.15f, 0.058f, Mathf.Sin(ba) * 0.15f),
                  new Vector3(0.022f, 0.012f, 0.022f), cChrome, PrimitiveType.Sphere);
        }
        // Column: chrome shaft with a collar at each end.
        Decor(wt, "Column", new Vector3(0f, 0.56f, 0f), new Vector3(0.07f, 0.47f, 0.07f),
              cChrome, PrimitiveType.Cylinder);
        // The column spans 0.09 to 1.03 (centre 0.56, half-height 0.47). The low collar starts at
        // 0.09, where the foot profile ends, and the high collar ends at 1.02, just under the top.
        Lathe(wt, "CollarLow", new Vector3(0f, 0.09f, 0f),
              new[] { new Vector2(0f, 0f), new Vector2(0.055f, 0f),
                      new Vector2(0.045f, 0.04f), new Vector2(0f, 0.04f) }, cChrome, 1f, 24);
        Lathe(wt, "CollarHigh", new Vector3(0f, 0.98f, 0f),
              new[] { new Vector2(0f, 0f), new Vector2(0.045f, 0f),
                      new Vector2(0.060f, 0.04f), new Vector2(0f, 0.04f) }, cChrome, 1f, 24);
        // Twenty straight cylinder pieces approximate a circle of radius 0.22 at height 0.30. Each
        // piece spans the 18 degrees between consecutive angles a and an.
        int max = 20; // segmented chrome ring around the foot
        for (int t = 0; t < max; t++) {
            float a = t * Mathf.PI * 2f / max, an = (t + 1) * Mathf.PI * 2f / max;
            Vector3 p0 = new Vector3(Mathf.Cos(a) * 0.22f, 0.30f, Mathf.Sin(a) * 0.22f);
            Vector3 p1 = new Vector3(Mathf.Cos(an) * 0.22f, 0.30f, Mathf.Sin(an) * 0.22f);
            // The piece sits at the chord midpoint, and its height scale is half the chord plus
            // 0.002. The chord is 2 × 0.22 × sin 9° ≈ 0.0688, so the scale is about 0.0364, a
            // small overlap that closes gaps between neighbours.
            var rg = Decor(wt, "FootRing", (p0 + p1) / 2f, new Vector3(0.022f, (p1 - p0).magnitude / 2f + 0.002f, 0.022f), cChrome, PrimitiveType.Cylinder);
            // This is set after Decor returns, so it replaces any rotation Decor applied and turns
            // the piece's up axis onto the chord direction.
            rg.transform.localRotation = Quaternion.FromToRotation(Vector3.up, (p1 - p0).normalized);
        }
        // Spokes from the column out to the ring.
        for (int fd = 0; fd < 4; fd++) {
            float fa = fd * 90f;
            // Rotating (0.11, 0.30, 0) by the yaw puts the spoke centre halfway out, and the 0.11
            // half-length makes it reach from the axis to the ring's 0.22 radius.
            var fb = Decor(wt, "FootSpoke", Quaternion.Euler(0f, fa, 0f) * new Vector3(0.11f, 0.30f, 0f),
                           new Vector3(0.016f, 0.11f, 0.016f), cChrome, PrimitiveType.Cylinder);
            // The 90-degree roll lays the cylinder horizontal, and yaw fa swings it onto the same
            // radial line as its position, so the spokes lie at 0, 90, 180 and 270 degrees,
            // between the foot bolts.
            fb.transform.localRotation = Quaternion.Euler(0f, fa, 90f);
        }
        // Top: spider arms under a broad lathed top with a chrome band.
        for (int fe = 0; fe < 4; fe++)
            Decor(wt, "TopSpider", Quaternion.Euler(0f, 45f + fe * 90f, 0f) * new Vector3(0.11f, 1.03f, 0f),
                  new Vector3(0.22f, 0.012f, 0.03f), tableWood, PrimitiveType.Cube, 45f + fe * 90f, 0f, 0f);
        // A profile height of 0.040 on a base of 1.04 puts the tabletop surface at 1.08, the value
        // used below as topY. The rounded edge bulges to radius 0.352 at mid-height.
        Lathe(wt, "Top", new Vector3(0f, 1.04f, 0f),
              new[] { new Vector2(0f, 0f), new Vector2(0.33f, 0f), new Vector2(0.347f, 0.008f),
                      new Vector2(0.352f, 0.020f), new Vector2(0.347f, 0.032f), new Vector2(0.333f, 0.040f),
                      new Vector2(0f, 0.040f) }, topFinish, 1f, 40);
        // At y 1.060, the edge's mid-height, a diameter of 0.708 (radius 0.354) puts the band just
        // outside the 0.352 bulge.
        Decor(wt, "TopBand", new Vector3(0f, 1.060f, 0f), new Vector3(0.708f, 0.006f, 0.708f), cChrome, PrimitiveType.Cylinder);
        // Club stickers dressing the top.
        Decor(wt, "TopSticker", new Vector3(0.20f, 1.0805f, -0.14f), new Vector3(0.16f, 0.056f, 1f),
              Mat(Color.white, "club_sticker_8.png", 1f, 1f, 0f, null, 0.4f), PrimitiveType.Quad, 30f, 90f, 0f);
        // Both stickers sit at 1.0805, half a millimetre above the 1.08 surface, so they lie on
        // the top rather than inside it.
        Decor(wt, "TopSticker", new Vector3(-0.22f, 1.0805f, 0.12f), new Vector3(0.09f, 0.09f, 1f),
              Mat(Color.white, "club_sticker_5.png", 1f, 1f, 0f, null, 0.4f), PrimitiveType.Quad, -20f, 90f, 0f);
        // The box runs from the floor to 1.1, 0.02 above the tabletop, over a 0.6 square.
        SolidBox(wt, new Vector3(0f, 0.55f, 0f), new Vector3(0.6f, 1.1f, 0.6f));

        // Drinks on the top: two beer mats, a capped bottle, a glass of
        // water with ice and a lemon wheel, and an opened can.
        float topY = 1.08f;
        // One material serves both mats; the loop's angle argument mp.x × 300 gives them -48 and
        // -12 degrees.
        Material beerMat = Mat(Color.white, "budsbar_beermat.png", 1f, 1f, 0f, null, 0.1f);
        foreach (Vector3 mp in new[] { new Vector3(-0.16f, 0f, 0.02f), new Vector3(-0.04f, 0f, -0.19f) })
            Decor(wt, "BeerMat", mp + new Vector3(0f, topY + 0.002f, 0f), new Vector3(0.1f, 0.1f, 1f),
                  beerMat, PrimitiveType.Quad, mp.x * 300f, 90f, 0f);
        // The bottle shares the first mat's x and z and stands 0.003 above the top, just over the
        // mat laid at +0.002; the tumbler below does the same on the second mat.
        Vector3 bottle = new Vector3(-0.16f, topY + 0.003f, 0.02f);
        Lathe(wt, "BeerBottle", bottle,
              new[] { new Vector2(0f, 0f), new Vector2(0.03f, 0f), new Vector2(0.032f, 0.005f),
                      new Vector2(0.032f, 0.13f), new Vector2(0.026f, 0.155f), new Vector2(0.014f, 0.18f),
                      new Vector2(0.013f, 0.215f), new Vector2(0.015f, 0.22f), new Vector2(0.0135f, 0.226f),
                      new Vector2(0f, 0.226f) },
              Glass(Rgb(110, 55, 15), 0.85f, 0.95f, 0f), 1f, 24);
        // The label's 0.0328 radius is slightly larger than the body's 0.032, so the band wraps
        // the straight part of the bottle from height 0.04 to 0.10.
        Lathe(wt, "BeerLabel", bottle + new Vector3(0f, 0.04f, 0f),
              new[] { new Vector2(0f, 0f), new Vector2(0.0328f, 0f),
                      new Vector2(0.0328f, 0.06f), new Vector2(0f, 0.06f) },
              Mat(Color.white, "budsbar_label_vodka.png", 1f, 1f, 0f, null, 0.3f), 1f, 24);
        // The cap centre is 0.003 above the bottle's 0.226 rim.
        Decor(wt, "BeerCap", bottle + new Vector3(0f, 0.229f, 0f), new Vector3(0.031f, 0.005f, 0.031f),
              Mat(Rgb(215, 170, 60), null, 1f, 1f, 0f, null, 0.85f), PrimitiveType.Cylinder);
        for (int cc = 0; cc < 10; cc++) {
            // Ten crimps, 36 degrees apart, ring the cap at radius 0.0155 and at the rim height of
            // 0.226.
            float ca = cc * 36f * Mathf.Deg2Rad;
            Decor(wt, "CapCrimp", bottle + new Vector3(Mathf.Cos(ca) * 0.0155f, 0.226f, Mathf.Sin(ca) * 0.0155f),
                  new Vector3(0.005f, 0.006f, 0.005f),
                  Mat(Rgb(215, 170, 60), null, 1f, 1f, 0f, null, 0.85f), PrimitiveType.Cube);
        }
        Vector3 tumbler = new Vector3(-0.04f, topY + 0.003f, -0.19f);
        // The profile climbs the outside from radius 0.036 to 0.042, comes back down the inner
        // wall to 0.033, and closes at height 0.008, leaving a base 0.008 thick.
        Lathe(wt, "Tumbler", tumbler,
              new[] { new Vector2(0f, 0f), new Vector2(0.036f, 0f), new Vector2(0.042f, 0.1f),
                      new Vector2(0.039f, 0.1f), new Vector2(0.033f, 0.008f), new Vector2(0f, 0.008f) },
              Glass(Rgb(225, 240, 245), 0.25f, 0.95f, 0f), 1f, 24);
        // The water starts on that inner base at +0.008 and widens from 0.033 to 0.038 over 0.07,
        // staying inside the inner wall.
        Lathe(wt, "TumblerWater", tumbler + new Vector3(0f, 0.008f, 0f),
              new[] { new Vector2(0f, 0f), new Vector2(0.033f, 0f),
                      new Vector2(0.038f, 0.07f), new Vector2(0f, 0.07f) },
              Glass(Rgb(190, 225, 245), 0.35f, 0.98f, 0.1f), 1f, 20);
        // One ice material is shared by the three cubes, which differ only in position, size and
        // angles.
        Material ice = Glass(Rgb(235, 245, 255), 0.55f, 0.98f, 0.15f);
        Decor(wt, "Ice", tumbler + new Vector3(0.01f, 0.075f, 0.005f), Vector3.one * 0.024f, ice,
              PrimitiveType.Cube, 20f, 10f, 5f);
        Decor(wt, "Ice", tumbler + new Vector3(-0.012f, 0.072f, -0.008f), Vector3.one * 0.022f, ice,
              PrimitiveType.Cube, -35f, 15f, 20f);
        Decor(wt, "Ice", tumbler + new Vector3(0.002f, 0.06f, 0.014f), Vector3.one * 0.02f, ice,
              PrimitiveType.Cube, 50f, -10f, 30f);
        // The wheel sits at x 0.038, near the tumbler's 0.042 rim, at height 0.09. The paler,
        // smaller pith disc beside it uses the same height and the same 75, so the two sit
        // together.
        Decor(wt, "LemonWheel", tumbler + new Vector3(0.038f, 0.09f, 0f), new Vector3(0.05f, 0.004f, 0.05f),
              Mat(Rgb(250, 220, 60), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder, 0f, 0f, 75f);
        Decor(wt, "LemonPith", tumbler + new Vector3(0.0395f, 0.09f, 0f), new Vector3(0.04f, 0.0045f, 0.04f),
              Mat(Rgb(250, 245, 215), null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Cylinder, 0f, 0f, 75f);
        Vector3 can = new Vector3(-0.24f, topY + 0.003f, -0.1f);
        // The radius steps from 0.025 at the base out to 0.0315, then narrows to 0.026 at the
        // 0.124 top.
        Lathe(wt, "Can", can,
              new[] { new Vector2(0f, 0f), new Vector2(0.025f, 0f), new Vector2(0.0315f, 0.008f),
                      new Vector2(0.0315f, 0.112f), new Vector2(0.026f, 0.124f), new Vector2(0f, 0.124f) },
              Mat(Rgb(180, 182, 188), null, 1f, 1f, 0f, null, 0.9f), 1f, 24);
        // The label's 0.0645 diameter just exceeds the body's 0.063, and the lid at 0.1245 sits
        // just over the 0.124 top; the pull and opening at 0.127 and 0.1258 rest on the lid.
        Decor(wt, "CanLabel", can + new Vector3(0f, 0.06f, 0f), new Vector3(0.0645f, 0.048f, 0.0645f),
              Mat(Color.white, "club_sticker_3.png", 1f, 1f, 0f, null, 0.75f), PrimitiveType.Cylinder);
        Decor(wt, "CanLid", can + new Vector3(0f, 0.1245f, 0f), new Vector3(0.05f, 0.001f, 0.05f),
              Mat(Rgb(205, 207, 212), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Cylinder);
        Decor(wt, "CanPull", can + new Vector3(0.006f, 0.127f, 0f), new Vector3(0.022f, 0.002f, 0.011f),
              cChrome, PrimitiveType.Cube, 20f, 0f, 0f);
        Decor(wt, "CanOpening", can + new Vector3(-0.012f, 0.1258f, 0.004f), new Vector3(0.014f, 0.001f, 0.009f),
              cBlack, PrimitiveType.Cube, 20f, 0f, 0f);

        // Helmet lying open on the top: red shell, dark liner and rim,
        // vents, a sticker and loose chin straps with a buckle.
        Vector3 helmet = new Vector3(0.12f, topY, 0.07f);
        Material shell = Mat(Rgb(200, 45, 35), null, 1f, 1f, 0f, null, 0.82f);
        Material liner = Mat(Rgb(25, 25, 28), null, 1f, 1f, 0f, null, 0.1f);
        // Lathe returns the created object, which lets its scale be changed afterwards.
        GameObject helmetShell = Lathe(wt, "HelmetShell", helmet,
              new[] { new Vector2(0f, 0.002f), new Vector2(0.115f, 0.002f), new Vector2(0.118f, 0.04f),
                      new Vector2(0.11f, 0.08f), new Vector2(0.09f, 0.12f), new Vector2(0.055f, 0.148f),
                      new Vector2(0f, 0.158f) }, shell, 1f, 32);
        // Stretching depth by 1.18 makes the shell oval. The liner and rim keep about the same
        // ratio (0.266/0.226 and 0.282/0.24), so the liner stays inside the 0.236 shell edge and
        // the rim just outside it.
        helmetShell.transform.localScale = new Vector3(1f, 1f, 1.18f);
        Decor(wt, "HelmetLiner", helmet + new Vector3(0f, 0.012f, 0f), new Vector3(0.226f, 0.01f, 0.266f),
              liner, PrimitiveType.Cylinder);
        Decor(wt, "HelmetRim", helmet + new Vector3(0f, 0.004f, 0f), new Vector3(0.24f, 0.004f, 0.282f),
              liner, PrimitiveType.Cylinder);
        for (int hv = 0; hv < 4; hv++) {
            // For hv 0 to 3, vz is -0.06, -0.02, 0.02 and 0.06, and vy is 0.126 at the ends and
            // 0.142 in the middle, under the 0.158 crown. x alternates ±0.025 and the yaw vz × 200
            // runs from -12 to 12 degrees.
            float vz = -0.06f + hv * 0.04f;
            float vy = 0.15f - Mathf.Abs(vz) * 0.4f;
            Decor(wt, "HelmetVent", helmet + new Vector3(hv % 2 == 0 ? 0.025f : -0.025f, vy, vz),
                  new Vector3(0.016f, 0.012f, 0.03f), liner, PrimitiveType.Cube, 0f, vz * 200f, 0f);
        }
        // At x 0.121, just past the shell's widest 0.118 radius (only depth was stretched), the
        // sticker sits on the shell's side.
        Decor(wt, "HelmetSticker", helmet + new Vector3(0.121f, 0.06f, 0f), new Vector3(0.1f, 0.033f, 1f),
              Mat(Color.white, "club_sticker_6.png", 1f, 1f, 0f, null, 0.5f), PrimitiveType.Quad, -90f, 0f, -12f);
        Material strap = Mat(Rgb(18, 18, 20), null, 1f, 1f, 0f, null, 0.2f);
        Decor(wt, "HelmetStrap", helmet + new Vector3(-0.06f, 0.0035f, -0.1f), new Vector3(0.018f, 0.002f, 0.13f),
              strap, PrimitiveType.Cube, 25f, 0f, 0f);
        Decor(wt, "HelmetStrap", helmet + new Vector3(0.05f, 0.0035f, -0.11f), new Vector3(0.018f, 0.002f, 0.12f),
              strap, PrimitiveType.Cube, -20f, 0f, 0f);
        Decor(wt, "StrapBuckle", helmet + new Vector3(-0.01f, 0.006f, -0.17f), new Vector3(0.03f, 0.008f, 0.02f),
              Mat(Rgb(60, 60, 64), null, 1f, 1f, 0f, null, 0.4f), PrimitiveType.Cube, 5f, 0f, 0f);

        // Phone in a blue case with a sticker, and a lighter.
        Vector3 phone = new Vector3(0.2f, topY + 0.006f, -0.18f);
        Soft(wt, "PhoneCase", phone, new Vector3(0.078f, 0.011f, 0.16f), 0.006f,
             Mat(Rgb(40, 140, 200), null, 1f, 1f, 0f, null, 0.3f), 0f, 0f, 35f, 0f, 0);
        // Rotating the local offset by the same 35 degrees given to the case keeps the camera at
        // the same spot on the case.
        Decor(wt, "PhoneCamera", phone + Quaternion.Euler(0f, 35f, 0f) * new Vector3(-0.02f, 0.006f, 0.055f),
              new Vector3(0.028f, 0.003f, 0.028f), cBlack, PrimitiveType.Cylinder);
        Decor(wt, "PhoneSticker", phone + new Vector3(0.002f, 0.0062f, -0.01f), new Vector3(0.05f, 0.05f, 1f),
              Mat(Color.white, "club_sticker_7.png", 1f, 1f, 0f, null, 0.4f), PrimitiveType.Quad, 35f, 90f, 0f);
        Vector3 lighter = new Vector3(0.27f, topY + 0.012f, 0.13f);
        Decor(wt, "Lighter", lighter, new Vector3(0.022f, 0.06f, 0.012f),
              Mat(Rgb(230, 200, 40), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cube, 60f, 90f, 0f);
        // The hood offset is rotated 60 degrees about y, matching the 60 given to the lighter, and
        // sits 0.033 from its centre, just beyond the lighter's 0.03 half-height.
        Decor(wt, "LighterHood", lighter + Quaternion.Euler(0f, 60f, 0f) * new Vector3(0f, 0f, 0.033f),
              new Vector3(0.022f, 0.012f, 0.008f), cChrome, PrimitiveType.Cube, 60f, 90f, 0f);

        // Spare board leaning against the table, a loose wheel and
        // crumpled paper on the floor.
        Transform spare = Group(wt, "SpareBoard", new Vector3(0.415f, 0f, 0.02f));
        // Rolling 108 degrees about z turns the group's x axis to (-0.31, 0.95, 0). The board,
        // which Skateboard builds along that axis, then rises almost upright and leans back toward
        // the table's axis.
        spare.localRotation = Quaternion.Euler(0f, 0f, 108f);
        Skateboard(spare);
        // The core is 0.0225 thick against the wheel's 0.022, so it shows on both faces.
        Decor(wt, "SpareWheel", new Vector3(-0.12f, 0.027f, 0.17f), new Vector3(0.055f, 0.022f, 0.055f),
              Mat(Rgb(235, 225, 190), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder, 0f, 90f, 0f);
        Decor(wt, "SpareWheelCore", new Vector3(-0.12f, 0.027f, 0.17f), new Vector3(0.025f, 0.0225f, 0.025f),
              Mat(Rgb(90, 90, 96), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cylinder, 0f, 90f, 0f);
        CrumpledPaper(wt, new Vector3(0.18f, 0.03f, -0.2f), 0.06f, 21);
        CrumpledPaper(wt, new Vector3(-0.25f, 0.03f, -0.05f), 0.05f, 22);

        // Sticker-covered bin: lathed body with a band, a black bag folded
        // over the rim with creases and a knot, rubbish on top.
        Transform bin = Group(r, "StickerBin", new Vector3(12.3f, 0f, 11.3f));
        Material binPaint = Mat(Rgb(55, 66, 58), null, 1f, 1f, 0f, null, 0.35f);
        Material bag = Mat(Rgb(14, 14, 16), null, 1f, 1f, 0f, null, 0.75f);
        // The wall flares from 0.215 at height 0.02 to 0.235 at 0.78, and the lip bulges to 0.245
        // at 0.8. The profile then closes flat across the top at 0.8.
        Lathe(bin, "BinBody", Vector3.zero,
              new[] { new Vector2(0f, 0f), new Vector2(0.2f, 0f), new Vector2(0.215f, 0.02f),
                      new Vector2(0.235f, 0.78f), new Vector2(0.245f, 0.8f), new Vector2(0.235f, 0.815f),
                      new Vector2(0.22f, 0.8f), new Vector2(0f, 0.8f) }, binPaint, 1f, 32);
        Decor(bin, "BinBand", new Vector3(0f, 0.12f, 0f), new Vector3(0.44f, 0.012f, 0.44f),
              Mat(Rgb(170, 170, 60), null, 1f, 1f, 0f, null, 0.4f), PrimitiveType.Cylinder);
        // Unlike the other profiles, this one starts off the axis at radius 0.249, outside the
        // lip. It forms an open skirt that climbs over the rim to 0.822 and sags to 0.755 at the
        // centre, below the 0.8 bin top.
        Lathe(bin, "BagSkin", Vector3.zero,
              new[] { new Vector2(0.249f, 0.712f), new Vector2(0.262f, 0.718f), new Vector2(0.259f, 0.77f),
                      new Vector2(0.253f, 0.812f), new Vector2(0.24f, 0.822f), new Vector2(0.222f, 0.81f),
                      new Vector2(0.15f, 0.77f), new Vector2(0f, 0.755f) }, bag, 1f, 36);
        for (int cr = 0; cr < 11; cr++) {
            // Angles step 32.7 degrees plus 0, 7 or 14 from cr % 3, so cr 0 to 3 give 0, 39.7,
            // 79.4 and 98.1 degrees.
            float ang = (cr * 32.7f + cr % 3 * 7f) * Mathf.Deg2Rad;
            // Length cycles through 0.05, 0.062, 0.074 and 0.086; centring at 0.8 - len/2 hangs
            // each crease down from height 0.8.
            float len = 0.05f + cr % 4 * 0.012f;
            // Radius 0.2615 lands on the bag's outer surface (0.259 to 0.262). The same ang, in
            // degrees, is passed as the first angle, and the last angle alternates between 4 and
            // -5.
            Decor(bin, "BagCrease", new Vector3(Mathf.Sin(ang) * 0.2615f, 0.8f - len / 2f, Mathf.Cos(ang) * 0.2615f),
                  new Vector3(0.01f, len, 0.003f), Mat(Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.85f),
                  PrimitiveType.Cube, ang * Mathf.Rad2Deg, 0f, cr % 2 == 0 ? 4f : -5f);
        }
        // The knot and its two ears cluster near x 0.2, z 0.12, about 0.233 from the axis, on the
        // skirt over the rim.
        Decor(bin, "BagKnot", new Vector3(0.2f, 0.825f, 0.12f), new Vector3(0.05f, 0.032f, 0.04f), bag,
              PrimitiveType.Sphere, 30f, 0f, 0f);
        Decor(bin, "BagEar", new Vector3(0.222f, 0.84f, 0.135f), new Vector3(0.03f, 0.045f, 0.016f), bag,
              PrimitiveType.Sphere, 30f, 15f, -25f);
        Decor(bin, "BagEar", new Vector3(0.178f, 0.84f, 0.15f), new Vector3(0.026f, 0.04f, 0.014f), bag,
              PrimitiveType.Sphere, 30f, -10f, 25f);
        CrumpledPaper(bin, new Vector3(0.05f, 0.785f, 0.03f), 0.06f, 23);
        Decor(bin, "BinCan", new Vector3(-0.06f, 0.78f, -0.04f), new Vector3(0.06f, 0.03f, 0.06f),
              Mat(Rgb(200, 30, 35), null, 1f, 1f, 0f, null, 0.8f), PrimitiveType.Cylinder, 15f, 70f, 10f);
        // Each id picks the texture file by name. The loop reads exactly five entries, one per
        // array element.
        int[] binStickers = { 3, 8, 1, 5, 7 };
        for (int st = 0; st < 5; st++) {
            // Angles 200, 238, 276, 314 and 352 degrees spread the stickers over about 150 degrees
            // of the side, and st % 2 alternates their height between 0.32 and 0.57.
            float sa = (200f + st * 38f) * Mathf.Deg2Rad;
            int id = binStickers[st];
            // Ids 3 and 5 get a height of 0.16 and the others 0.07; the width is 0.16 for all.
            float sh = (id == 3 || id == 5) ? 0.16f : 0.07f;
            // Atan2 of sin and cos returns sa wrapped into -180 to 180, so 200 degrees becomes
            // -160 and, with 180 added, a first angle of 20. The last angle, st × 7 - 12, runs
            // from -12 to 16.
            Decor(bin, "BinSticker",
                  new Vector3(Mathf.Sin(sa) * 0.236f, 0.32f + st % 2 * 0.25f, Mathf.Cos(sa) * 0.236f),
                  new Vector3(0.16f, sh, 1f),
                  Mat(Color.white, "club_sticker_" + id + ".png", 1f, 1f, 0f, null, 0.15f),
                  PrimitiveType.Quad, Mathf.Atan2(Mathf.Sin(sa), Mathf.Cos(sa)) * Mathf.Rad2Deg + 180f, 0f, st * 7f - 12f);
        }
        // The box spans the floor to the 0.8 top over a 0.48 square.
        SolidBox(bin, new Vector3(0f, 0.4f, 0f), new Vector3(0.48f, 0.8f, 0.48f));
    }

    // Skateboard: maple deck with kicked-up nose and tail, grip tape, a
    // printed underside, and two trucks with bushings and wheels.
    void Skateboard(Transform g) {
        Material ply = Mat(Rgb(210, 175, 120), null, 1f, 1f, 0f, null, 0.3f);
        Material grip = Mat(Rgb(20, 20, 22), null, 1f, 1f, 0f, null, 0.05f);
        Material print = Mat(Color.white, "club_board_graphic.png", 1f, 1f, 0f, null, 0.45f);
        Material metal = Mat(Rgb(175, 178, 184), null, 1f, 1f, 0f, null, 0.8f);
        Material urethane = Mat(Rgb(240, 236, 210), null, 1f, 1f, 0f, null, 0.5f);
        Material bushingMat = Mat(Rgb(220, 60, 40), null, 1f, 1f, 0f, null, 0.3f);
        // deckY lifts the deck so that, with wheel centres 0.051 below it and a 0.027 radius, the
        // wheel bottoms sit at 0.007.
        float deckY = 0.085f;
        // kick is π/10, i.e. 18 degrees, the same angle the loop applies as tilt = seg × 18 to the
        // nose and tail.
        float kick = Mathf.PI / 10f;
        Transform board = Group(g, "Board", new Vector3(0.4f, deckY, 0f));
        // seg 0 is the flat centre, -1 the tail and 1 the nose.
        foreach (int seg in new[] { 0, -1, 1 }) {
            // A kick segment's centre lies half its 0.12 length up the 18-degree slope from the
            // centre piece's end at 0.28: x = 0.28 + cos 18° × 0.06 ≈ 0.337 and y = sin 18° × 0.06
            // ≈ 0.019.
            Vector3 o = seg == 0 ? Vector3.zero
                : new Vector3(seg * (0.28f + Mathf.Cos(kick) * 0.12f / 2f), Mathf.Sin(kick) * 0.12f / 2f, 0f);
            float len = seg == 0 ? 0.56f : 0.12f;
            float tilt = seg * 18f;
            // The ply is 0.01 longer than its segment, so neighbouring pieces overlap at the
            // bends.
            Soft(board, "DeckPly", o, new Vector3(len + 0.01f, 0.012f, 0.205f), 0.004f, ply, 0f, 0f, 0f, tilt, 0);
            // The 0.0066 grip offset, just above half the 0.012 ply thickness, is rotated by the
            // tilt so the tape follows the kicked surface.
            Decor(board, "GripTape", o + Quaternion.Euler(0f, 0f, tilt) * new Vector3(0f, 0.0066f, 0f),
                  new Vector3(len, 0.001f, 0.193f), grip, PrimitiveType.Cube, 0f, 0f, tilt);
            // Only the flat centre carries the underside print, placed 0.0068 below its middle.
            if (seg == 0)
                Decor(board, "Print", o - new Vector3(0f, 0.0068f, 0f), new Vector3(len, 0.195f, 1f), print,
                      PrimitiveType.Quad, 0f, -90f, 0f);
        }
        // End discs sit at the full 0.12 along each kick, x ≈ 0.394 and y ≈ 0.037. Their 0.205
        // diameter matches the deck width and rounds the nose and tail.
        foreach (int e in new[] { -1, 1 })
            Decor(board, "DeckEnd", new Vector3(e * (0.28f + Mathf.Cos(kick) * 0.12f), Mathf.Sin(kick) * 0.12f, 0f),
                  new Vector3(0.205f, 0.006f, 0.205f), ply, PrimitiveType.Cylinder, 0f, 0f, e * 18f);
        // Trucks sit at x ±0.21 under the flat centre and stack downward: baseplate at -0.012,
        // bushing and kingpin at -0.026, hanger at -0.044 and axle at -0.051.
        foreach (int side in new[] { -1, 1 }) {
            float tx = side * 0.21f;
            Decor(board, "Baseplate", new Vector3(tx, -0.012f, 0f), new Vector3(0.065f, 0.01f, 0.055f),
                  metal, PrimitiveType.Cube);
            // tx - side × 0.012 shifts the bushing and kingpin 0.012 toward the board's middle on
            // both trucks.
            Decor(board, "Bushing", new Vector3(tx - side * 0.012f, -0.026f, 0f), new Vector3(0.026f, 0.012f, 0.026f),
                  bushingMat, PrimitiveType.Cylinder);
            Decor(board, "Kingpin", new Vector3(tx - side * 0.012f, -0.026f, 0f), new Vector3(0.008f, 0.022f, 0.008f),
                  metal, PrimitiveType.Cylinder);
            Decor(board, "Hanger", new Vector3(tx, -0.044f, 0f), new Vector3(0.03f, 0.022f, 0.15f),
                  metal, PrimitiveType.Cube);
            Decor(board, "Axle", new Vector3(tx, -0.051f, 0f), new Vector3(0.008f, 0.11f, 0.008f),
                  metal, PrimitiveType.Cylinder, 0f, 90f, 0f);
            // Wheels sit at z ±0.092, with bearings further out at ±0.101.
            foreach (int w in new[] { -1, 1 }) {
                Decor(board, "Wheel", new Vector3(tx, -0.051f, w * 0.092f), new Vector3(0.054f, 0.017f, 0.054f),
                      urethane, PrimitiveType.Cylinder, 0f, 90f, 0f);
                Decor(board, "Bearing", new Vector3(tx, -0.051f, w * 0.101f), new Vector3(0.022f, 0.002f, 0.022f),
                      metal, PrimitiveType.Cylinder, 0f, 90f, 0f);
            }
        }
    }
}
