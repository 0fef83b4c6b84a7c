using UnityEngine;
using MelonLoader;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        void BuildFoyer(Transform r)
        {
            // Partition: the long right wall
            Box(r, "FoyerWallRight", new Vector3(2.925f, 0f, 0f), new Vector3(WcWomenX0, LowCeil, FrontZ), cWall);

            // Burgundy carpet runner
            Decor(r, "Carpet", new Vector3(0f, 0.006f, 2.6f), new Vector3(1.4f, 0.012f, 4.6f), Mat(Rgb(110, 14, 30), null, 1f, 1f, 0f, null, 0.05f));

            for (int i = 0; i < 3; i++)
            {
                // Posts stand at z 0.9, 2.0 and 3.1.
                Vector3 post = new Vector3(0.95f, 0f, 0.9f + i * 1.1f);
                // chrome floor stanchion with a weighted, beveled base
                Lathe(r, "RopePostBase", post, new[] { new Vector2(0f, 0f), new Vector2(0.14f, 0f), new Vector2(0.12f, 0.03f), new Vector2(0.025f, 0.05f), new Vector2(0f, 0.05f) }, cChrome, 1f, 20);
                Block(r, "RopePost", post + new Vector3(0f, 0.48f, 0f), new Vector3(0.05f, 0.48f, 0.05f), cChrome, PrimitiveType.Cylinder); // ~1m post, slim 5cm
                Decor(r, "RopePostTop", post + new Vector3(0f, 0.98f, 0f), Vector3.one * 0.08f, cChrome, PrimitiveType.Sphere);
                // Three posts give only two spans, so the last post gets no rope.
                if (i < 2)
                {
                    // Velvet rope sagging in a gentle curve between the posts
                    for (int k = 0; k < 6; k++)
                    {
                        // Each span is cut into six straight segments. The height dips by
                        // sin(t·π)·0.15, so both ends sit at 0.92 on the posts and the middle sags
                        // to 0.77.
                        float t0 = k / 6f, t1 = (k + 1) / 6f;
                        float y0 = 0.92f - Mathf.Sin(t0 * Mathf.PI) * 0.15f, y1 = 0.92f - Mathf.Sin(t1 * Mathf.PI) * 0.15f;
                        // The 1.1 here must match the post spacing set above, or the rope ends
                        // miss the next post.
                        Vector3 a = post + new Vector3(0f, y0, t0 * 1.1f), b2 = post + new Vector3(0f, y1, t1 * 1.1f);
                        Vector3 mid = (a + b2) / 2f, dir = b2 - a;
                        // Unity's cylinder is two units tall, so a y scale of half the segment
                        // length covers it exactly, as the 0.48-scaled post spans 0 to 0.96. The
                        // extra 0.005 overlaps neighbouring segments so no gaps show at the bends.
                        GameObject seg = Decor(r, "Rope", mid, new Vector3(0.035f, dir.magnitude / 2f + 0.005f, 0.035f), cVelvet, PrimitiveType.Cylinder);
                        // The cylinder's long axis is local up, so it is turned to point along the
                        // segment.
                        seg.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);
                    }
                }
            }

            // House rules picture on the right wall, in a black frame
            Picture(r, "HouseRules", new Vector3(2.85f, 1.6f, 3.6f), 90f, 0.5f, 0.71f, Mat(Color.white, "club_rules.png", 1f, 1f, 0f, null, 0.2f), cBlack, 0.015f);
            // glowing club logo over the far opening
            Decor(r, "FoyerLogo", new Vector3(0f, 2.95f, 4.91f), new Vector3(1.8f, 0.45f, 1f), NeonMat("club_logo.png", 2.2f), PrimitiveType.Quad);
            PointLight(r, new Vector3(0f, 2.7f, 2.4f), new Color(1f, 0.35f, 0.65f), 5f, 0.9f);

            // Bouncer's podium by the right wall
            Transform pod = Group(r, "BouncerPodium", new Vector3(2.45f, 0f, 1.6f), -90f);
            Block(pod, "PodiumBody", new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 1f, 0.35f), cBlack, PrimitiveType.Cube);
            // Dark glossy top with a chrome front edge
            Decor(pod, "PodiumTop", new Vector3(0f, 1.03f, 0.02f), new Vector3(0.56f, 0.04f, 0.42f), Mat(Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.8f));
            // The top is centred at z 0.02 and 0.42 deep, so its front face is at 0.23. This 6 mm
            // edge straddles that face.
            Decor(pod, "PodiumTopEdge", new Vector3(0f, 1.03f, 0.232f), new Vector3(0.56f, 0.04f, 0.006f), cChrome);
            Decor(pod, "PodiumLed", new Vector3(0f, 0.05f, 0.176f), new Vector3(0.48f, 0.015f, 0.01f), cNeonPink); // neon LED strip on the front panel
            // glowing club logo on the front panel
            Decor(pod, "PodiumLogo", new Vector3(0f, 0.6f, 0.177f), new Vector3(0.44f, 0.22f, 1f), NeonMat("club_logo.png", 1.4f), PrimitiveType.Quad, 180f);
            Decor(pod, "PodiumShelf", new Vector3(0f, 0.75f, -0.18f), new Vector3(0.46f, 0.02f, 0.06f), Mat(Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.6f));
            Decor(pod, "PodiumWaterCup", new Vector3(0.15f, 0.83f, -0.18f), new Vector3(0.05f, 0.07f, 0.05f), Mat(Rgb(240, 240, 240), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cylinder);
            Material tabletBlk = Mat(Rgb(20, 20, 22), null, 1f, 1f, 0f, null, 0.45f);
            Material tabletSilver = Mat(Rgb(70, 72, 78), null, 1f, 1f, 0f, null, 0.4f);
            // The podium top's upper face is at 1.05 (1.03 + 0.02), so this 0.008-thick base rests
            // on it.
            Decor(pod, "TabletStandBase", new Vector3(-0.05f, 1.0539999f, -0.01f), new Vector3(0.15f, 0.008f, 0.11f), tabletSilver);
            Decor(pod, "TabletStandLeg", new Vector3(-0.05f, 1.12f, -0.05f), new Vector3(0.04f, 0.14f, 0.008f), tabletSilver, PrimitiveType.Cube, 0f, -22f);
            // Guest-list tablet tilted back on its stand
            Vector3 tabC = new Vector3(-0.05f, 1.15f, 0f);
            Decor(pod, "TabletCase", tabC, new Vector3(0.26f, 0.185f, 0.014f), tabletBlk, PrimitiveType.Cube, 180f, 20f);
            Decor(pod, "TabletScreen", tabC + new Vector3(0f, 0.0027f, 0.0076f), new Vector3(0.235f, 0.163f, 1f), Mat(Color.white, "club_guestlist.png", 1f, 1f, 1.1f, "club_guestlist.png", 0.15f), PrimitiveType.Quad, 180f, 20f);
            // The offset is 0.087 along a face leaning 20°: 0.087·cos20° ≈ 0.082 up (plus 0.002)
            // and 0.087·sin20° ≈ 0.030 back. This puts the camera near the top edge of the
            // 0.185-tall case.
            Decor(pod, "TabletCamera", tabC + new Vector3(0f, 0.087f * Mathf.Cos(20f * Mathf.Deg2Rad) + 0.002f, 0.0075f - 0.087f * Mathf.Sin(20f * Mathf.Deg2Rad)), new Vector3(0.006f, 0.006f, 0.002f), Mat(Rgb(40, 40, 60), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Sphere);
            // Chrome buzzer unit beside the tablet: a lit window and a push button
            Vector3 deck = new Vector3(0.17f, 1.102f, 0.11f);
            Decor(pod, "CounterBody", deck, new Vector3(0.065f, 0.013f, 0.065f), cChrome, PrimitiveType.Cylinder, 0f, 90f); // short, nearly flat disc
            Decor(pod, "CounterWindow", deck + new Vector3(0f, 0.008f, 0.0135f), new Vector3(0.04f, 0.016f, 1f), Mat(Color.white, "club_counter.png", 1f, 1f, 0.3f, "club_counter.png", 0.15f), PrimitiveType.Quad, 180f);
            Decor(pod, "CounterButtonStem", deck + new Vector3(0f, 0.038f, 0f), new Vector3(0.01f, 0.008f, 0.01f), cChrome, PrimitiveType.Cylinder);
            Decor(pod, "CounterButton", deck + new Vector3(0f, 0.048f, 0f), new Vector3(0.022f, 0.004f, 0.022f), cChrome, PrimitiveType.Cylinder);
            Decor(pod, "CounterKnob", deck + new Vector3(0.034f, 0.008f, 0f), new Vector3(0.012f, 0.006f, 0.012f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 90f);
            // Chrome ring turned from a small circular profile, laid flat under the unit
            Vector2[] ring = new Vector2[13];
            // Thirteen points over twelve steps make the last point repeat the first (2π), closing
            // the tube profile. It is a 0.003 circle centred 0.016 from the axis.
            for (int tt = 0; tt < 13; tt++) { float ang = tt * Mathf.PI * 2f / 12f; ring[tt] = new Vector2(0.016f + Mathf.Cos(ang) * 0.003f, Mathf.Sin(ang) * 0.003f); }
            var talkRing = Lathe(pod, "CounterRing", deck + new Vector3(0f, -0.032f, 0f), ring, cChrome, 1f, 16);
            talkRing.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Charging dock with a green LED, and the walkie-talkie standing on it
            Vector3 ch = new Vector3(0.18f, 1.05f, -0.09f);
            Decor(pod, "ChargerBase", ch + new Vector3(0f, 0.017f, 0f), new Vector3(0.075f, 0.034f, 0.065f), tabletSilver);
            Decor(pod, "ChargerLed", ch + new Vector3(0.022f, 0.022f, 0.0326f), new Vector3(0.008f, 0.004f, 0.002f), Mat(Rgb(40, 255, 90), null, 1f, 1f, 3f, null, 0.15f));
            Vector3 wt = ch + new Vector3(0f, 0.1f, 0f);
            Decor(pod, "WalkieBody", wt, new Vector3(0.056f, 0.14f, 0.032f), tabletBlk);
            Decor(pod, "WalkieScreen", wt + new Vector3(0f, 0.035f, 0.0165f), new Vector3(0.032f, 0.016f, 0.002f), Mat(Rgb(140, 200, 120), null, 1f, 1f, 0.8f, null, 0.15f)); // little lit channel display
            for (int gi = 0; gi < 5; gi++) Decor(pod, "WalkieGrille", wt + new Vector3(0f, -0.005f - gi * 0.009f, 0.0165f), new Vector3(0.036f, 0.003f, 0.002f), Mat(Rgb(55, 55, 60), null, 1f, 1f, 0f, null, 0.15f)); // speaker grille
            Decor(pod, "WalkieAntenna", wt + new Vector3(-0.016f, 0.1f, 0f), new Vector3(0.01f, 0.03f, 0.01f), tabletBlk, PrimitiveType.Cylinder); // antenna on top of the unit
            Decor(pod, "WalkieAntennaTip", wt + new Vector3(-0.016f, 0.132f, 0f), Vector3.one * 0.012f, tabletBlk, PrimitiveType.Sphere);
            Decor(pod, "WalkieKnob", wt + new Vector3(0.014f, 0.078f, 0f), new Vector3(0.014f, 0.008f, 0.014f), Mat(Rgb(200, 40, 40), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder);
            Decor(pod, "WalkiePtt", wt + new Vector3(-0.0295f, 0.02f, 0f), new Vector3(0.004f, 0.03f, 0.014f), tabletSilver); // push-to-talk on the left body side
            // Takeout coffee cup: a tapered cup with a cardboard sleeve and a lid
            Vector3 cup = new Vector3(-0.22f, 1.05f, 0.11f);
            Lathe(pod, "CoffeeCup", cup, new[] { new Vector2(0f, 0f), new Vector2(0.026f, 0f), new Vector2(0.036f, 0.11f), new Vector2(0f, 0.11f) }, Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.3f), 1f, 18);
            Lathe(pod, "CoffeeSleeve", cup + new Vector3(0f, 0.03f, 0f), new[] { new Vector2(0f, 0f), new Vector2(0.0305f, 0f), new Vector2(0.0345f, 0.045f), new Vector2(0f, 0.045f) }, Mat(Rgb(150, 105, 60), null, 1f, 1f, 0f, null, 0.1f), 1f, 18); // slightly proud of the cup wall, cardboard brown
            Decor(pod, "CoffeeLid", cup + new Vector3(0f, 0.116f, 0f), new Vector3(0.078f, 0.007f, 0.078f), tabletBlk, PrimitiveType.Cylinder); // black lid disc on the rim
            Decor(pod, "CoffeeLidTop", cup + new Vector3(0f, 0.124f, 0f), new Vector3(0.06f, 0.004f, 0.06f), tabletBlk, PrimitiveType.Cylinder); // smaller raised top over the drinking hole
            // a little dark slit in the lid near its front edge for drinking
            Decor(pod, "CoffeeSipHole", cup + new Vector3(0f, 0.1285f, 0.02f), new Vector3(0.012f, 0.001f, 0.006f), Mat(Rgb(5, 5, 5), null, 1f, 1f, 0f, null, 0.15f));

            // wall sconces on both sides of the entrance area, each with a warm point light
            foreach (float px in new[] { -2.92f, 2.88f })
                foreach (float pz in px < 0 ? new float[] { 0.55f, 4.5f } : new float[] { 1.3f, 3.6f })
                {
                    // The left wall is at negative x, so its sconces face +90° and the right
                    // wall's face -90°.
                    float inward = px < 0 ? 0.04f : -0.04f;
                    Sconce(r, new Vector3(px, 2.2f, pz), inward > 0 ? 90f : -90f);
                    // The light sits six times the inward offset (0.24 m) off the wall: x -2.68 on
                    // the left, 2.64 on the right.
                    PointLight(r, new Vector3(px + inward * 6f, 2.2f, pz), new Color(1f, 0.65f, 0.4f), 2.5f, 0.7f);
                }
        }

        // Counter bell: a dark base with a chrome band, small feet, a brass plate, and a chrome dome
        // with a push button on top
        void CloakBell(Transform r, Vector3 p)
        {
            Material blk = Mat(Rgb(22, 22, 25), null, 1f, 1f, 0f, null, 0.55f);
            Material goth = Mat(Rgb(15, 15, 15), null, 1f, 1f, 0f, null, 0.1f);
            Material chrome = Mat(Rgb(215, 218, 225), null, 1f, 1f, 0f, null, 0.95f);
            Material brass = Mat(Rgb(196, 152, 70), null, 1f, 1f, 0f, null, 0.8f);
            // The profile starts at 0.003 to leave room for the feet, which are 0.003 tall.
            Lathe(r, "BellBase", p, new[] { new Vector2(0f, 0.003f), new Vector2(0.041f, 0.003f), new Vector2(0.045f, 0.007f), new Vector2(0.045f, 0.014f), new Vector2(0.041f, 0.019f), new Vector2(0.012f, 0.020f), new Vector2(0f, 0.020f) }, blk, 1f, 28);
            Lathe(r, "BellBand", p + new Vector3(0f, 0.0085f, 0f), new[] { new Vector2(0.0455f, 0f), new Vector2(0.0462f, 0.0005f), new Vector2(0.0462f, 0.0035f), new Vector2(0.0455f, 0.004f) }, chrome, 1f, 28); // beveled chrome band around the base
            // Three feet, 120° apart, sit on a 0.032 radius circle.
            for (int i = 0; i < 3; i++) { float ang = i * 120 * Mathf.Deg2Rad; Decor(r, "BellFoot", p + new Vector3(Mathf.Cos(ang) * 0.032f, 0.0015f, Mathf.Sin(ang) * 0.032f), new Vector3(0.012f, 0.0015f, 0.012f), goth, PrimitiveType.Cylinder); } // low feet under the base
            Decor(r, "BellPlate", p + new Vector3(0.0455f, 0.011f, 0f), new Vector3(0.002f, 0.007f, 0.026f), brass);
            Decor(r, "BellPost", p + new Vector3(0f, 0.024f, 0f), new Vector3(0.008f, 0.004f, 0.008f), chrome, PrimitiveType.Cylinder);
            // The chrome dome, with a faint ring on top, a brass ring around the plunger and the push button
            Lathe(r, "BellDome", p + new Vector3(0f, 0.026f, 0f), new[] { new Vector2(0.037f, 0f), new Vector2(0.0385f, 0.002f), new Vector2(0.036f, 0.006f), new Vector2(0.033f, 0.017f), new Vector2(0.026f, 0.031f), new Vector2(0.016f, 0.039f), new Vector2(0.006f, 0.0415f), new Vector2(0f, 0.042f) }, chrome, 1f, 32);
            // The dome's crown is at 0.068 (0.026 + 0.042), so this thin ring and the brass ring
            // sit just on it.
            Lathe(r, "BellFingerprints", p + new Vector3(0f, 0.0675f, 0f), new[] { new Vector2(0.0085f, 0f), new Vector2(0.013f, 0f), new Vector2(0.013f, 0.0004f), new Vector2(0.0085f, 0.0004f) }, Mat(Rgb(170, 172, 178), null, 1f, 1f, 0f, null, 0.5f), 1f, 24);
            Lathe(r, "BellRing", p + new Vector3(0f, 0.067f, 0f), new[] { new Vector2(0.0045f, 0f), new Vector2(0.0075f, 0f), new Vector2(0.0075f, 0.002f), new Vector2(0.0045f, 0.002f) }, brass, 1f, 20);
            Decor(r, "BellPlunger", p + new Vector3(0f, 0.0745f, 0f), new Vector3(0.0055f, 0.0055f, 0.0055f), chrome, PrimitiveType.Cylinder);
            Lathe(r, "BellButton", p + new Vector3(0f, 0.08f, 0f), new[] { new Vector2(0f, 0f), new Vector2(0.0075f, 0f), new Vector2(0.008f, 0.0015f), new Vector2(0.0075f, 0.0035f), new Vector2(0f, 0.004f) }, chrome, 1f, 20); // chrome push button on the dome's crown
        }

        // The cloakroom: the wall with the counter window, the counter with its bell and tickets, three
        // coat rails full of hanging coats, a lost & found shelf, and the coat-check prompt.
        void BuildCloakroom(Transform r)
        {
            // Cloakroom wall either side of the counter window
            Box(r, "CloakWallA", new Vector3(-3.075f, 0f, 0f), new Vector3(-2.925f, LowCeil, 1f), cWall);
            Box(r, "CloakWallB", new Vector3(-3.075f, 0f, 4f), new Vector3(-2.925f, LowCeil, FrontZ), cWall);
            // Together with CloakOverWindow and the two side walls, this leaves the window open
            // from height 1 to 2.4 between z 1 and 4.
            Box(r, "CloakCounterBody", new Vector3(-3.075f, 0f, 1f), new Vector3(-2.925f, 1f, 4f), cBlack); // the 1m of wall beneath the window
            Box(r, "CloakOverWindow", new Vector3(-3.075f, 2.4f, 1f), new Vector3(-2.925f, LowCeil, 4f), cWall); // the wall left above the counter's window opening

            // counter top, LED strip, sign and bell
            Decor(r, "CloakCounterTop", new Vector3(-3f, 1.03f, 2.5f), new Vector3(0.6f, 0.06f, 3.1f), cWoodDark);
            // The counter top is 0.6 wide centred on -3, so its front is at -2.7 and its underside
            // at 1.0. The strip sits 1 cm proud and just below.
            Decor(r, "CloakCounterLed", new Vector3(-2.69f, 0.98f, 2.5f), new Vector3(0.01f, 0.02f, 3f), cNeonCyan);
            Decor(r, "CloakSign", new Vector3(-2.915f, 2.72f, 2.5f), new Vector3(1.6f, 0.4f, 1f), Mat(Color.white, "club_cloak.png", 1f, 1f, 0.9f, "club_cloak.png", 0.15f), PrimitiveType.Quad, -90f);
            // The counter surface is at 1.06 (1.03 + 0.03), so the bell stands on it.
            CloakBell(r, new Vector3(-3.08f, 1.06f, 1.45f)); // the push-bell, up at the window

            // a stack of folded claim tickets on the counter
            for (int i = 0; i < 5; i++)
                Decor(r, "Ticket", new Vector3(-3.05f, 1.065f + i * 0.003f, 3.4f), new Vector3(0.06f, 0.002f, 0.1f), Mat(Rgb(240, 200, 60), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, i * 9);

            // coat rails with coats hung along them, in random colours, lengths and styles
            System.Random crng = new System.Random(5);
            Color[] coatColors = { Rgb(20, 20, 22), Rgb(60, 45, 35), Rgb(30, 35, 60), Rgb(90, 20, 30), Rgb(70, 70, 75), Rgb(150, 120, 80), Rgb(25, 60, 40), Rgb(200, 60, 140) };
            // three rails, each spanned by its hung coats
            foreach (float railZ in new float[] { 1.1f, 2.4f, 3.7f })
            {
                // At scale 3.6 the two-unit cylinder is 7.2 m long. Centred at -8.2 it runs from
                // -11.8 to -4.6, just past both posts.
                Decor(r, "CoatRail", new Vector3(-8.2f, 1.85f, railZ), new Vector3(0.03f, 3.6f, 0.03f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 90f); // chrome
                // chrome floor posts at each end of the rail
                foreach (float railX in new float[] { -11.7f, -4.7f }) Decor(r, "CoatRailPost", new Vector3(railX, 0.93f, railZ), new Vector3(0.04f, 0.93f, 0.04f), cChrome, PrimitiveType.Cylinder);
                // coats hang along the rail, with the odd gap
                float cz = -11.5f;
                // Coats start at -11.5 and stop before -4.9, keeping clear of the end posts at
                // -11.7 and -4.7.
                while (cz < -4.9f)
                {
                    // About 12% of slots stay empty. A skipped slot makes none of the colour,
                    // length, kind or swing draws, which also shifts the draws that follow.
                    if (crng.NextDouble() >= 0.12)
                    {
                        Color col = coatColors[crng.Next(coatColors.Length)];
                        // The coat length is drawn from 0.7 up to, but not including, 1.1.
                        float len = 0.7f + (float)crng.NextDouble() * 0.4f;
                        int kind = crng.Next(3);
                        ClubCoat(r, new Vector3(cz, 1.85f, railZ), col, len, kind, (float)crng.NextDouble() * 14f - 7f);
                    }
                    // Each step is 0.17 to 0.24 m, so the 6.6 m from -11.5 to -4.9 holds about 28
                    // to 39 slots. The step is never below 0.17, so the loop always ends.
                    cz += 0.17f + (float)crng.NextDouble() * 0.07f;
                }
            }

            // lost & found shelf with a traffic cone, a shoe and a hat
            Decor(r, "LostShelf", new Vector3(-12.75f, 1.4f, 2.5f), new Vector3(0.4f, 0.04f, 3f), cWoodDark, PrimitiveType.Cube);
            Lathe(r, "LostCone", new Vector3(-12.75f, 1.42f, 1.4f), new[] { new Vector2(0f, 0f), new Vector2(0.14f, 0f), new Vector2(0.14f, 0.03f), new Vector2(0.09f, 0.03f), new Vector2(0.025f, 0.42f), new Vector2(0f, 0.42f) }, Mat(Rgb(240, 100, 20), null, 1f, 1f, 0f, null, 0.4f), 1f, 20);
            Decor(r, "LostShoe", new Vector3(-12.75f, 1.47f, 2.4f), new Vector3(0.1f, 0.09f, 0.27f), Mat(Rgb(230, 230, 230), null, 1f, 1f, 0f, null, 0.3f));
            Lathe(r, "LostHat", new Vector3(-12.75f, 1.42f, 3.4f), new[] { new Vector2(0f, 0f), new Vector2(0.22f, 0f), new Vector2(0.24f, 0.03f), new Vector2(0.1f, 0.04f), new Vector2(0.1f, 0.14f), new Vector2(0f, 0.15f) }, Mat(Rgb(255, 90, 180), null, 1f, 1f, 0f, null, 0.3f), 1f, 20);
            PointLight(r, new Vector3(-7f, 2.8f, 2.5f), new Color(1f, 0.85f, 0.7f), 6f, 0.9f);

            // check your coat ($2) at the counter; needs $2 in cash, and once checked the prompt offers the
            // coat back with its ticket number
            ClickZone(r, "CloakZone", new Vector3(-3f, 1.25f, 2.5f), new Vector3(0.7f, 0.45f, 3f), "Check your coat ($2)", ToggleCoat, () => coatChecked || !Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.InstanceExists || Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.cashBalance >= 2f ? null : "You need $2 in cash", 2.6f, false, () => coatChecked ? "Get your coat back (ticket #" + coatTicket + ")" : "Check your coat ($2)");
        }
        // A coat on a hanger: kind 0 is a buttoned coat, kind 1 a shorter jacket with zip and collar,
        // kind 2 a hoodie with its hood. Swing is the hanger's resting angle.
        void ClubCoat(Transform r, Vector3 top, Color color, float length, int kind, float swing)
        {
            Transform g = Group(r, "Coat", top, swing); // pivot at the hook tip
            Material cloth = Mat(color, null, 1f, 1f, 0f, null, 0.12f);
            Material cloth2 = Mat(color * 0.6f, null, 1f, 1f, 0f, null, 0.1f);
            Material metal = cChrome;
            // the hanger - hook on the rail and two slanted arms
            Decor(g, "HangerHook", new Vector3(0f, 0f, 0f), new Vector3(0.008f, 0.04f, 0.008f), metal, PrimitiveType.Cylinder);
            Decor(g, "HangerHookTop", new Vector3(0.012f, 0.035f, 0f), new Vector3(0.03f, 0.006f, 0.006f), metal);
            foreach (float s in new[] { -1f, 1f })
                Decor(g, "HangerArm", new Vector3(0f, -0.07f, s * 0.1f), new Vector3(0.012f, 0.012f, 0.22f), Mat(Rgb(70, 45, 30), null, 1f, 1f, 0f, null, 0.4f), PrimitiveType.Cube, 0f, s * 18f, 0f);
            // the coat: shoulders, body, hem and sleeves (jackets are shorter)
            float l = length * (kind == 1 ? 0.75f : 1f);
            Decor(g, "CoatShoulders", new Vector3(0f, -0.11f, 0f), new Vector3(0.12f, 0.24f, 0.11f), cloth, PrimitiveType.Capsule, 0f, 90f);
            // The body runs from -0.11 down to -0.11 - 0.9l. With l = 1 its bottom is at -1.01,
            // and the hem at -0.90 to -1.02 overlaps it.
            Decor(g, "CoatBody", new Vector3(0f, -0.11f - l * 0.45f, 0f), new Vector3(0.1f, l * 0.9f, 0.44f), cloth, PrimitiveType.Cube);
            Decor(g, "CoatHem", new Vector3(0f, -0.11f - l * 0.85f, 0f), new Vector3(0.11f, l * 0.12f, 0.48f), cloth, PrimitiveType.Cube);
            foreach (float s in new[] { -1f, 1f })
                Decor(g, "CoatSleeve", new Vector3(0f, -0.15f - l * 0.3f, s * 0.23f), new Vector3(0.08f, l * 0.32f, 0.08f), cloth, PrimitiveType.Capsule, 0f, s * 6f);
            if (kind == 0) // buttoned coat - buttons down the front
                for (int i = 0; i < 4; i++)
                    Decor(g, "CoatButton", new Vector3(0.052f, -0.2f - i * l * 0.18f, 0.02f), new Vector3(0.006f, 0.022f, 0.022f), cloth2, PrimitiveType.Cylinder, 0f, 0f, 90f);
            if (kind == 1) // leather jacket - zip tape down the front, wider shawl collar
            {
                // The zip uses the body's centre and height so it runs the full front. At x 0.051
                // it sits just outside the body face at 0.05.
                Decor(g, "JacketZip", new Vector3(0.051f, -0.11f - l * 0.45f, 0f), new Vector3(0.004f, l * 0.9f, 0.012f), metal);
                Decor(g, "JacketCollar", new Vector3(0f, -0.1f, 0f), new Vector3(0.13f, 0.05f, 0.2f), cloth2);
            }
            if (kind == 2) // hoodie - a rounded hood laid over the back
                Decor(g, "HoodieHood", new Vector3(-0.07f, -0.14f, 0f), new Vector3(0.1f, 0.2f, 0.22f), cloth, PrimitiveType.Sphere);
            Decor(g, "CoatTag", new Vector3(0f, -0.06f, 0f), new Vector3(0.002f, 0.05f, 0.035f), Mat(Rgb(240, 200, 60), null, 1f, 1f, 0f, null, 0.15f)); // cardboard claim tag tied on
        }
    }
}
