/*
 * Builds the furnishings of a bar from primitive shapes and turned profiles, all under one root
 * transform, at fixed coordinates. BuildBackBar and BuildBarTables are the entry points.
 * BuildBackBar lays out the cabinet run, fridge, mirror, shelves and counter props, and calls
 * LabeledBottle, LiquorBottle and NeonStar. BuildBarTables places two tables, their props and the
 * wall pictures, then hands off to BuildDartboard and BuildBarEvents. Some pieces are kept in
 * fields for other code: tapHandles, shaker, shakerHome, photoGuest and photoEmployee, with the
 * tap handles and the shaker also added to building.DontMerge. Shared materials such as bChrome
 * and bDarkWood are read with the null-forgiving operator, which only silences the compiler and
 * checks nothing, so they must already be set.
 */
using R = UnityEngine.PrimitiveType;

namespace SyroNor;

public partial class Core : MelonLoader.MelonMod
{
    // A shot glass with the shot in it; pale drinks get a clearer look.
    private void ShotGlass(UnityEngine.Transform r, UnityEngine.Vector3 pos, UnityEngine.Color liquid)
    {
        // Glass profile points, each an (x, y) pair with y rising. The outer wall widens from
        // 0.018 to 0.022 at the 0.055 rim, then the inner wall drops back to 0.015 at y 0.012,
        // which leaves a solid base 0.012 thick.
        Lathe(r, "ShotGlass", pos, new[] {
            new UnityEngine.Vector2(0f, 0f),
            new UnityEngine.Vector2(0.018f, 0f),
            new UnityEngine.Vector2(0.022f, 0.055f),
            new UnityEngine.Vector2(0.019f, 0.055f),
            new UnityEngine.Vector2(0.015f, 0.012f),
            new UnityEngine.Vector2(0f, 0.012f),
        }, Glass(Rgb(225, 240, 245), 0.3f, 0.95f, 0f), 1f, 20);
        // The shot fills from the glass floor at 0.012 up to 0.045. Its top radius of 0.018
        // matches the inner wall at that height: 0.015 + 0.004 × (0.033 / 0.043) ≈ 0.018. A liquid
        // whose red and green are both above 0.85 is near white, so it gets 0.3 instead of 0.85 as
        // the second Glass argument and reads as clear.
        Lathe(r, "Shot", pos, new[] {
            new UnityEngine.Vector2(0f, 0.012f),
            new UnityEngine.Vector2(0.015f, 0.012f),
            new UnityEngine.Vector2(0.018f, 0.045f),
            new UnityEngine.Vector2(0f, 0.045f),
        }, liquid.r > 0.85f && liquid.g > 0.85f ? Glass(liquid, 0.3f, 0.98f, 0.05f)
                                            : Glass(liquid, 0.85f, 0.9f, 0.2f), 1f, 20);
    }

    private void BeerTaps(UnityEngine.Transform r, UnityEngine.Vector3 basePos)
    {
        // The post profile is a 0.06 foot, 0.02 tall, narrowing to a 0.028 column that ends at
        // 0.32, just under the cross bar at 0.34.
        Lathe(r, "TapPost", basePos, new[] {
            new UnityEngine.Vector2(0f, 0f),
            new UnityEngine.Vector2(0.06f, 0f), new UnityEngine.Vector2(0.06f, 0.02f),
            new UnityEngine.Vector2(0.03f, 0.04f),
            new UnityEngine.Vector2(0.028f, 0.32f), new UnityEngine.Vector2(0f, 0.32f),
        }, bChrome!, 1f, 20);
        // A Unity cylinder primitive is 2 units tall, so a y scale of 0.36 gives a bar 0.72 long.
        // That covers the three taps at −0.24, 0 and +0.24.
        Decor(r, "TapBar", basePos + new UnityEngine.Vector3(0f, 0.34f, 0f),
            new UnityEngine.Vector3(0.05f, 0.36f, 0.05f), bChrome!, R.Cylinder, 0f, 90f, 0f);

        // The badge and badgeLabel arrays run parallel and are indexed together by the loop
        // counter, so both must hold at least three entries.
        var badge = new[] { bNeonRed!, Mat(Rgb(240, 200, 40), null, 1f, 1f, 0f, null, 0.6f)!,
                            Mat(Rgb(30, 90, 200), null, 1f, 1f, 0f, null, 0.6f)! };
        var badgeLabel = new[] { "red", "gold", "blue" };

        for (int i = 0; i < 3; i++)
        {
            // (i − 1) × 0.24 spreads the three taps symmetrically along z: −0.24, 0 and +0.24 from
            // basePos.
            var h = basePos + new UnityEngine.Vector3(0f, 0.34f, (i - 1) * 0.24f);
            Decor(r, "Faucet", h + new UnityEngine.Vector3(0.05f, 0f, 0f),
                new UnityEngine.Vector3(0.025f, 0.05f, 0.025f), bChrome!, R.Cylinder, 0f, 0f, 90f);
            Decor(r, "Spout", h + new UnityEngine.Vector3(0.09f, -0.045f, 0f),
                new UnityEngine.Vector3(0.015f, 0.04f, 0.015f), bChrome!, R.Cylinder, 0f, 0f, 0f);
            Decor(r, "FaucetCollar", h + new UnityEngine.Vector3(0.03f, 0f, 0f),
                new UnityEngine.Vector3(0.04f, 0.012f, 0.04f), bChrome!, R.Cylinder, 0f, 0f, 90f);

            // Each handle gets its own group, named after its badge colour. The handle parts below
            // are placed relative to that group, at Vector3.zero and small offsets, so moving or
            // rotating the group carries the whole handle.
            var handle = Group(r, "TapHandle_" + badgeLabel[i], h + new UnityEngine.Vector3(0.09f, 0.02f, 0f), 0f);
            // The group is listed in building.DontMerge and in tapHandles, the same handling the
            // shaker group gets later.
            building.DontMerge.Add(handle);
            tapHandles.Add(handle);
            Lathe(handle, "TapHandle", UnityEngine.Vector3.zero, new[] {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.012f, 0f), new UnityEngine.Vector2(0.012f, 0.02f),
                new UnityEngine.Vector2(0.016f, 0.05f),
                new UnityEngine.Vector2(0.022f, 0.17f), new UnityEngine.Vector2(0.018f, 0.2f),
                new UnityEngine.Vector2(0f, 0.2f),
            }, bBlack!, 1f, 20);
            // A badge on each face of the handle, so the colour reads from either side.
            Decor(handle, "TapBadge", new UnityEngine.Vector3(-0.022f, 0.15f, 0f),
                new UnityEngine.Vector3(0.008f, 0.05f, 0.03f), badge[i], R.Cube);
            Decor(handle, "TapBadgeBack", new UnityEngine.Vector3(0.022f, 0.15f, 0f),
                new UnityEngine.Vector3(0.008f, 0.05f, 0.03f), badge[i], R.Cube);
            Decor(handle, "TapHandleRing", new UnityEngine.Vector3(0f, 0.02f, 0f),
                new UnityEngine.Vector3(0.03f, 0.004f, 0.03f), bChrome!, R.Cylinder, 0f, 0f, 0f);
        }

        // Drip tray, and slats so it reads as metal and not as a plank.
        var trayPos = basePos + new UnityEngine.Vector3(0.12f, 0.005f, 0f);
        // The tray is 0.7 deep along z, so it spans ±0.35 around trayPos, wide enough for all
        // three taps.
        Decor(r, "DripTray", trayPos, new UnityEngine.Vector3(0.14f, 0.02f, 0.7f), bChrome!, R.Cube);
        // Ten slats, from z −0.31 to −0.31 + 9 × 0.069 = 0.311. They sit symmetrically inside the
        // tray's ±0.35, raised 0.012 so they show above its top.
        for (int i = 0; i < 10; i++)
        {
            Decor(r, "DripSlat", trayPos + new UnityEngine.Vector3(0f, 0.012f, -0.31f + i * 0.069f),
                new UnityEngine.Vector3(0.12f, 0.006f, 0.012f), bBlack!, R.Cube);
        }
    }

    private void BuildBackBar(UnityEngine.Transform r)
    {
        // Back bar, north end: the cabinet run with its counter top.
        float backX = 2.95f;
        float barZ = 3.9f;
        float barLen = 4f;
        // cabX pulls the cabinet 0.25 in front of the back wall line backX. The cabinet is 0.45
        // deep, so its front face is at cabX − 0.225; the doors, knobs and fridge front are offset
        // from that.
        float cabX = backX - 0.25f;
        // The cabinet is centred at y 0.47 and is 0.94 tall, so it stands from the floor up to
        // 0.94.
        Block(r, "BackCabinet", new UnityEngine.Vector3(cabX, 0.47f, barZ),
            new UnityEngine.Vector3(0.45f, 0.94f, barLen), bDarkWood!, R.Cube);
        // The top is 0.04 thick at 0.96, covering 0.94 to 0.98. Every counter prop below (bottles,
        // glasses, shaker) is placed at a base height of 0.98 so it rests on this surface.
        Decor(r, "BackCabinetTop", new UnityEngine.Vector3(cabX - 0.02f, 0.96f, barZ),
            new UnityEngine.Vector3(0.5f, 0.04f, barLen + 0.05f), bCounterTop!, R.Cube);
        // Four doors of framed panels, brass knobs.
        for (int d = 0; d < 4; d++)
        {
            // The cabinet spans barZ ± barLen/2, that is z 1.9 to 5.9. Each door sits at the
            // middle of its quarter: for d = 0…3, dz = 2.4, 3.4, 4.4 and 5.4.
            float dz = 1.9f + barLen * (d + 0.5f) / 4f;
            Decor(r, "CabinetDoor", new UnityEngine.Vector3(cabX - 0.235f, 0.47f, dz),
                new UnityEngine.Vector3(0.02f, 0.75f, barLen / 4f - 0.08f), bWood!, R.Cube);
            Decor(r, "CabinetDoorPanel", new UnityEngine.Vector3(cabX - 0.247f, 0.47f, dz),
                new UnityEngine.Vector3(0.008f, 0.55f, barLen / 4f - 0.26f), bDarkWood!, R.Cube);
            // The knob moves barLen/8 − 0.12 = 0.38 from the door centre, placing it 0.12 in from
            // the door's edge.
            Decor(r, "CabinetKnob", new UnityEngine.Vector3(cabX - 0.255f, 0.6f, dz + barLen / 8f - 0.12f),
                UnityEngine.Vector3.one * 0.03f, bBrass!, R.Sphere);
        }
        // The fridge, glowing, with two shelves of beer.
        var fridge = new UnityEngine.Vector3(cabX - 0.02f, 0f, 5.4f);
        // The fridge sits at z 5.4, the same z as the fourth door. The glow panel is a thin sheet
        // near the cabinet front, and its last Mat argument is the 0.8 used where other materials
        // pass 0.
        Decor(r, "FridgeGlow", fridge + new UnityEngine.Vector3(-0.215f, 0.45f, 0f),
            new UnityEngine.Vector3(0.01f, 0.6f, 0.6f),
            Mat(Rgb(200, 230, 255), null, 1f, 1f, 0.8f, null, 0.15f)!, R.Cube);
        for (int shelf = 0; shelf < 2; shelf++)
        {
            for (int i = 0; i < 5; i++)
            {
                // Two shelves at y 0.18 and 0.46, each holding five bottles at z −0.24 to +0.24 in
                // 0.12 steps.
                var p = fridge + new UnityEngine.Vector3(-0.2f, 0.18f + shelf * 0.28f,
                    -0.24f + i * 0.12f);
                Decor(r, "FridgeBeer", p, new UnityEngine.Vector3(0.006f, 0.15f, 0.05f),
                    Mat(Rgb(110, 60, 20), null, 1f, 1f, 0f, null, 0.8f)!, R.Cube);
                // Labels alternate by position, with even slots one colour and odd slots the
                // other, so neighbours on a shelf never match.
                Decor(r, "FridgeBeerLabel", p + new UnityEngine.Vector3(-0.004f, -0.02f, 0f),
                    new UnityEngine.Vector3(0.002f, 0.05f, 0.04f),
                    Mat(i % 2 == 0 ? Rgb(230, 200, 60) : Rgb(200, 40, 40), null, 1f, 1f, 0f, null, 0.15f)!, R.Cube);
                // The bottle block is 0.15 tall around p, so its top is at +0.075. The 0.03 cap
                // centred at +0.09 covers 0.075 to 0.105 and sits on it.
                Decor(r, "FridgeBeerCap", p + new UnityEngine.Vector3(0f, 0.09f, 0f),
                    new UnityEngine.Vector3(0.006f, 0.03f, 0.02f),
                    Mat(Rgb(110, 60, 20), null, 1f, 1f, 0f, null, 0.8f)!, R.Cube);
            }
        }
        // Mirror at head height, plain wood frame.
        float mirrorX = backX - 0.03f;
        // The mirror is 1.3 tall centred at 1.75 (1.1 to 2.4) and 3.6 long. The frame pieces below
        // overlap its edges: the top rail at 2.43 and the bottom at 1.07, each 0.08 tall.
        Decor(r, "Mirror", new UnityEngine.Vector3(mirrorX, 1.75f, barZ),
            new UnityEngine.Vector3(0.02f, 1.3f, barLen - 0.4f), bMirror!, R.Cube);
        Decor(r, "MirrorFrameTop", new UnityEngine.Vector3(backX - 0.04f, 2.43f, barZ),
            new UnityEngine.Vector3(0.05f, 0.08f, barLen - 0.3f), bDarkWood!, R.Cube);
        Decor(r, "MirrorFrameBottom", new UnityEngine.Vector3(backX - 0.04f, 1.07f, barZ),
            new UnityEngine.Vector3(0.05f, 0.08f, barLen - 0.3f), bDarkWood!, R.Cube);
        foreach (float side in new[] { -1f, 1f })
        {
            // The side rails sit at ±(barLen/2 − 0.17) = ±1.83. Being 0.08 wide, their inner edge
            // at 1.79 just overlaps the mirror's half length of 1.8.
            Decor(r, "MirrorFrameSide", new UnityEngine.Vector3(backX - 0.04f, 1.75f, barZ + side * (barLen / 2f - 0.17f)),
                new UnityEngine.Vector3(0.05f, 1.44f, 0.08f), bDarkWood!, R.Cube);
        }

        // Shelves: glass on brass brackets, game bottles and labelled bottles on both.
        var rng = new System.Random(7);
        // The random source has a fixed seed, so skips, jitter and bottle picks come out the same
        // on every build. built counts placed bottles across both shelves, and labeled counts
        // which labelled kind comes next. Neither resets between shelves.
        int built = 0;
        int labeled = 0;
        // The shelves are 0.025 thick, so a bottle base at shelfY + 0.013 stands on the top face.
        foreach (float shelfY in new[] { 1.3f, 1.8f })
        {
            Decor(r, "Shelf", new UnityEngine.Vector3(backX - 0.15f, shelfY, barZ),
                new UnityEngine.Vector3(0.25f, 0.025f, barLen - 0.4f), Glass(Rgb(200, 220, 225), 0.5f, 0.95f, 0f)!, R.Cube);
            Decor(r, "ShelfEdge", new UnityEngine.Vector3(backX - 0.275f, shelfY, barZ),
                new UnityEngine.Vector3(0.01f, 0.035f, barLen - 0.4f), bBrass!, R.Cube);
            for (int i = 0; i < 4; i++)
            {
                // Four brackets at z 2.2 + i × 3.4/3: 2.2, 3.33, 4.47 and 5.6. All of them fall
                // inside the shelf's span of 2.1 to 5.7.
                Decor(r, "ShelfBracket", new UnityEngine.Vector3(backX - 0.08f, shelfY - 0.05f, 2.2f + i * (barLen - 0.6f) / 3f),
                    new UnityEngine.Vector3(0.12f, 0.08f, 0.015f), bBrass!, R.Cube);
            }
            // Slots run every 0.21 from 2.25. The last one is at 2.25 + 15 × 0.21 = 5.4, since
            // 5.61 fails the bound, giving 16 slots per shelf before any are skipped.
            for (float z = 2.25f; z < 5.6f; z += 0.21f)
            {
                if (rng.NextDouble() < 0.08) continue; // odd gap, makes it look human
                // Each bottle is jittered up to ±0.025 front to back so the row does not look
                // ruled.
                float x = backX - 0.15f + ((float)rng.NextDouble() - 0.5f) * 0.05f;
                var pos = new UnityEngine.Vector3(x, shelfY + 0.013f, z);
                // A skipped slot leaves built unchanged, because the continue comes first.
                // Counting placed bottles 0, 1, 2…, the ones at 1, 4, 7… are labelled, and labeled
                // % 5 cycles them through kinds 0 to 4.
                if (built++ % 3 == 1)
                {
                    // Every third bottle is one of the labelled ones.
                    LabeledBottle(r, pos, labeled++ % 5, -90f);
                }
                else
                {
                    // t picks both the game model and its height from two parallel arrays, so
                    // GameBottleHeights must be at least as long as GameBottles.
                    int t = rng.Next(GameBottles.Length);
                    // When CopyGameModel returns null, a built bottle goes in the same slot, with
                    // t as its type.
                    if (CopyGameModel(r, GameBottles[t], pos,
                            (float)rng.NextDouble() * 360f, GameBottleHeights[t]) == null)
                        LiquorBottle(r, pos, t);
                }
            }
        }
        // A low run of labelled bottles on the cabinet top.
        for (int i = 0; i < 9; i++)
        {
            // Nine bottles, 0.17 apart from z 2.1 to 3.46, with kinds i % 5 giving 0, 1, 2, 3, 4,
            // 0, 1, 2, 3.
            LabeledBottle(r, new UnityEngine.Vector3(cabX - 0.1f, 0.98f, 2.1f + i * 0.17f),
                i % 5, -90f);
        }
        // Six coloured glasses in a row.
        var shotCol = new[] { Rgb(255, 80, 80), Rgb(80, 200, 255), Rgb(120, 255, 120),
                              Rgb(255, 210, 60), Rgb(200, 100, 255), Rgb(255, 140, 40) };
        for (int i = 0; i < 6; i++)
        {
            // This profile runs from y −0.105 up to 0, so the origin is at the rim. At 1.085 the
            // base lands on 1.085 − 0.105 = 0.98, the cabinet top. The six glasses run from z 4.15
            // to 4.8.
            var g = new UnityEngine.Vector3(cabX - 0.08f, 1.085f, 4.15f + i * 0.13f);
            Lathe(r, "ColorGlass", g, new[] {
                new UnityEngine.Vector2(0f, -0.105f),
                new UnityEngine.Vector2(0.03f, -0.105f), new UnityEngine.Vector2(0.034f, 0f),
                new UnityEngine.Vector2(0f, 0f),
            }, Glass(shotCol[i], 0.55f, 0.95f, 0.3f)!, 1f, 20);
        }

        // The shaker: its own group with a remembered home position.
        var shakerPos = new UnityEngine.Vector3(cabX - 0.1f, 0.98f, 5.1f);
        // shaker and shakerHome are set together. The group's position and shakerHome both start
        // at shakerPos.
        shaker = Group(r, "Shaker", shakerPos, 0f);
        building.DontMerge.Add(shaker);
        shakerHome = shakerPos;
        Shaker(shaker);

        // A jigger and a bar towel beside it.
        Jigger(r, shakerPos + new UnityEngine.Vector3(0f, 0f, 0.11f));
        // The jigger and towel sit 0.11 and 0.27 further along z, on the same 0.98 counter height
        // as the shaker.
        BarTowel(r, shakerPos + new UnityEngine.Vector3(0f, 0f, 0.27f), 18f);

        // Neon star above the back bar.
        NeonStar(r, new UnityEngine.Vector3(backX - 0.06f, 2.95f, StarZ), 0.4f, bNeonRed!);
    }

    // One labelled bottle on a shelf, shape and colours picked by kind.
    private UnityEngine.Transform LabeledBottle(UnityEngine.Transform r, UnityEngine.Vector3 pos, int kind, float yaw)
    {
        // kind indexes six parallel arrays here: labels, bottles, glass, opac, liquid and cap,
        // each with six entries. kind must therefore be 0 to 5, or the lookups throw.
        string[] labels = {
            "budsbar_label_vodka_pl.png", "budsbar_label_tequila.png", "budsbar_label_rum.png",
            "budsbar_label_gin.png", "budsbar_label_vodka.png", "budsbar_label_cola.png",
        };
        // Each profile starts at the axis. Point 1's x is the base radius, point 2 is where the
        // shoulder begins, the second-to-last gives the neck radius, and the last gives the top
        // height. The code below reads exactly those indices.
        var bottles = new[] {
            new[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.034f, 0f),
                    new UnityEngine.Vector2(0.035f, 0.2f), new UnityEngine.Vector2(0.03f, 0.24f),
                    new UnityEngine.Vector2(0.014f, 0.27f), new UnityEngine.Vector2(0.013f, 0.32f),
                    new UnityEngine.Vector2(0f, 0.32f) },
            new[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.042f, 0f),
                    new UnityEngine.Vector2(0.043f, 0.14f), new UnityEngine.Vector2(0.035f, 0.17f),
                    new UnityEngine.Vector2(0.016f, 0.19f), new UnityEngine.Vector2(0.016f, 0.23f),
                    new UnityEngine.Vector2(0f, 0.23f) },
            new[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.038f, 0f),
                    new UnityEngine.Vector2(0.039f, 0.17f), new UnityEngine.Vector2(0.03f, 0.21f),
                    new UnityEngine.Vector2(0.014f, 0.23f), new UnityEngine.Vector2(0.013f, 0.28f),
                    new UnityEngine.Vector2(0f, 0.28f) },
            new[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.04f, 0f),
                    new UnityEngine.Vector2(0.041f, 0.19f), new UnityEngine.Vector2(0.032f, 0.22f),
                    new UnityEngine.Vector2(0.015f, 0.24f), new UnityEngine.Vector2(0.015f, 0.29f),
                    new UnityEngine.Vector2(0f, 0.29f) },
            new[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.036f, 0f),
                    new UnityEngine.Vector2(0.037f, 0.19f), new UnityEngine.Vector2(0.026f, 0.24f),
                    new UnityEngine.Vector2(0.013f, 0.26f), new UnityEngine.Vector2(0.013f, 0.31f),
                    new UnityEngine.Vector2(0f, 0.31f) },
            new[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.03f, 0f),
                    new UnityEngine.Vector2(0.031f, 0.1f), new UnityEngine.Vector2(0.026f, 0.13f),
                    new UnityEngine.Vector2(0.031f, 0.16f), new UnityEngine.Vector2(0.016f, 0.21f),
                    new UnityEngine.Vector2(0.012f, 0.24f), new UnityEngine.Vector2(0f, 0.24f) },
        };
        var glass = new[] { Rgb(220, 240, 225), Rgb(235, 225, 200), Rgb(70, 40, 25),
                            Rgb(200, 230, 240), Rgb(235, 240, 245), Rgb(190, 220, 200) };
        var opac = new[] { 0.3f, 0.3f, 0.9f, 0.3f, 0.25f, 0.35f };
        var liquid = new[] { Rgb(225, 235, 170), Rgb(225, 160, 60), Rgb(90, 45, 20),
                             Rgb(235, 245, 250), Rgb(240, 245, 250), Rgb(55, 22, 12) };
        var cap = new[] { Rgb(40, 90, 40), Rgb(140, 95, 55), Rgb(25, 25, 25),
                          Rgb(30, 80, 110), Rgb(190, 25, 35), Rgb(200, 30, 35) };

        // One origin for the whole bottle, so the label, liquid and cap stay together.
        var g = Group(r, "Bottle_" + kind, pos, yaw);
        // The label, liquid, cap and extras are all built relative to g with local offsets, so yaw
        // turns the whole bottle.
        var B = bottles[kind];
        // For example, kind 1 has a radius of 0.042 and a neck top at 0.23.
        float radius = B[1].x;
        float neckTopY = B[B.Length - 1].y;

        Lathe(g, "OwnBottle" + kind, UnityEngine.Vector3.zero, B, Glass(glass[kind], opac[kind], 0.97f, 0f), 1f, 20);
        // The liquid is inset 0.004 from the wall and raised 0.006. It stops at 0.006 + shoulderY
        // − 0.01, that is 0.004 under the shoulder: kind 0 fills to 0.196 against its 0.2
        // shoulder. Kinds 2 and 5 get a denser liquid at 0.95, the rest 0.45.
        float shoulderY = B[2].y;

        // Liquid up to just below the shoulder, with no collider of its own.
        Lathe(g, "OwnBottleLiquid" + kind, new UnityEngine.Vector3(0f, 0.006f, 0f), new[] {
            new UnityEngine.Vector2(0f, 0f),
            new UnityEngine.Vector2(radius - 0.004f, 0f),
            new UnityEngine.Vector2(radius - 0.004f, shoulderY - 0.01f),
            new UnityEngine.Vector2(0f, shoulderY - 0.01f),
        }, Glass(liquid[kind], kind is 2 or 5 ? 0.95f : 0.45f, 0.95f, 0.05f), 1f, 20);

        // paper is the label height: a third of the circumference divided by 0.75. For kind 1, 2π
        // × 0.042 / 3 ≈ 0.088, and 0.088 / 0.75 ≈ 0.117.
        float paper = 2f * UnityEngine.Mathf.PI * radius / 3f / 0.75f;
        if (kind == 0)
        {
            // The first bottle's label is a sleeve wrapped round the glass.
            float sleeveRadius = radius + 0.0015f;
            // The sleeve sits 0.0015 outside the glass. Its height is half the sleeve's
            // circumference over 0.84375: for kind 0, π × 0.0355 / 0.84375 ≈ 0.132. Starting at
            // 0.014, it ends near 0.146, below the 0.2 shoulder.
            float sleeveHeight = UnityEngine.Mathf.PI * sleeveRadius / 0.84375f;
            // The profile is just two points at the same radius, a bare vertical wall. It uses 32
            // segments where the other turned shapes use 20.
            Lathe(g, "PuszczalskaLabel", new UnityEngine.Vector3(0f, 0.014f, 0f), new[] {
                new UnityEngine.Vector2(sleeveRadius, 0f),
                new UnityEngine.Vector2(sleeveRadius, sleeveHeight),
            }, Mat(UnityEngine.Color.white, labels[0], 2f, 1f, 0f, null, 0.25f), 1f, 32);
        }
        else
        {
            // A Unity cylinder is 2 units tall, so a y scale of paper/2 makes the label exactly
            // paper tall, spanning 0.015 to 0.015 + paper. It is 0.003 wider than the glass
            // diameter so it sits just outside it.
            Decor(g, "OwnBottleLabel", new UnityEngine.Vector3(0f, paper / 2f + 0.015f, 0f),
                new UnityEngine.Vector3(radius * 2f + 0.003f, paper / 2f, radius * 2f + 0.003f),
                Mat(UnityEngine.Color.white, labels[kind], 3f, 1f, 0f, null, 0.2f)!, R.Cylinder);
        }

        // The cap's width comes from the neck radius plus 0.006. Its 0.012 y scale makes it 0.024
        // tall, so centred at neckTopY + 0.008 it covers the neck top from 0.004 below to 0.02
        // above.
        Decor(g, "OwnBottleCap", new UnityEngine.Vector3(0f, neckTopY + 0.008f, 0f),
            new UnityEngine.Vector3(B[B.Length - 2].x * 2f + 0.006f, 0.012f, B[B.Length - 2].x * 2f + 0.006f),
            Mat(cap[kind], null, 1f, 1f, 0f, null, 0.6f)!, R.Cylinder);
        // A blade of grass inside the first bottle.
        if (kind == 0)
        {
            Decor(g, "BisonGrass", new UnityEngine.Vector3(0.006f, 0.14f, 0.004f),
                new UnityEngine.Vector3(0.004f, 0.26f, 0.0015f),
                Mat(Rgb(110, 150, 50), null, 1f, 1f, 0f, null, 0.3f)!, R.Cube, 30f, 0f, 3f);
        }
        // A cork on the tequila bottle.
        if (kind == 1)
        {
            // The cork disc is 0.012 tall centred 0.02 above the neck, so it overlaps the top of
            // the cap and sticks out at 0.05 wide.
            Decor(g, "Cork", new UnityEngine.Vector3(0f, neckTopY + 0.02f, 0f),
                new UnityEngine.Vector3(0.05f, 0.006f, 0.05f),
                Mat(Rgb(140, 95, 55), null, 1f, 1f, 0f, null, 0.15f)!, R.Cylinder);
        }
        return g;
    }

    // A plain liquor bottle, used where a game model could not be copied;
    // type picks the glass colour.
    private void LiquorBottle(UnityEngine.Transform r, UnityEngine.Vector3 pos, int type)
    {
        // type % 4 keeps any non-negative type inside the four colours. From BuildBackBar, type is
        // the index already drawn for GameBottles.
        var colors = new[] { Rgb(120, 70, 20), Rgb(80, 20, 40), Rgb(60, 110, 40), Rgb(220, 190, 80) };
        Lathe(r, "Bottle", pos, new[] {
            new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.035f, 0f),
            new UnityEngine.Vector2(0.036f, 0.17f), new UnityEngine.Vector2(0.03f, 0.20f),
            new UnityEngine.Vector2(0.012f, 0.23f), new UnityEngine.Vector2(0.011f, 0.28f),
            new UnityEngine.Vector2(0.013f, 0.285f), new UnityEngine.Vector2(0f, 0.29f),
        }, Glass(colors[type % 4], 0.85f, 0.95f, 0.15f)!, 1f, 20);
        // The label is 0.073 wide against a 0.072 body diameter, and 0.14 tall around y 0.09, so
        // it covers 0.02 to 0.16 and stays below the 0.17 shoulder.
        Decor(r, "BottleLabel", pos + new UnityEngine.Vector3(0f, 0.09f, 0f),
            new UnityEngine.Vector3(0.073f, 0.07f, 0.073f), Mat(Rgb(235, 225, 190), null, 1f, 1f, 0f, null, 0.2f)!, R.Cylinder);
    }

    // A five-pointed neon star: ten points alternating outer and inner radius,
    // a tube between each pair and a light at each corner, on a black backing.
    private void NeonStar(UnityEngine.Transform r, UnityEngine.Vector3 center, float radius, UnityEngine.Material neon)
    {
        // The star lies in the y-z plane at the centre's x: sin gives y, cos gives z.
        var points = new UnityEngine.Vector3[10];
        for (int i = 0; i < 10; i++)
        {
            // Starting at 90° puts point 0 straight up. Each step of 36° around ten points closes
            // the full circle.
            float a = (90f + i * 36f) * UnityEngine.Mathf.Deg2Rad;
            // Even points are the five tips at the full radius. Odd points are the inner corners
            // at 0.42 of it.
            float rr = (i % 2 == 0) ? radius : radius * 0.42f;
            points[i] = center + new UnityEngine.Vector3(0f, UnityEngine.Mathf.Sin(a) * rr, UnityEngine.Mathf.Cos(a) * rr);
        }
        for (int i = 0; i < 10; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % 10];
            var mid = (a + b) / 2f;
            var d = b - a;
            float ang = UnityEngine.Mathf.Atan2(d.z, d.y) * UnityEngine.Mathf.Rad2Deg;
            // Each tube is centred between two neighbours. With the cylinder's 2-unit height, a y
            // scale of half the distance makes it span the gap exactly. ang is the segment's
            // direction in the y-z plane, taken from +y toward +z and passed as Decor's middle
            // rotation value. Index (i + 1) % 10 joins point 9 back to point 0.
            Decor(r, "NeonTube", mid, new UnityEngine.Vector3(0.03f, d.magnitude / 2f, 0.03f), neon, R.Cylinder, 0f, ang, 0f);
            Decor(r, "NeonCorner", a, UnityEngine.Vector3.one * 0.03f, neon, R.Sphere);
        }
        // Black sign behind it, so the neon reads against a dark surface.
        Decor(r, "NeonBacking", center + new UnityEngine.Vector3(0.03f, 0f, 0f),
            new UnityEngine.Vector3(0.02f, radius * 2.3f, radius * 2.3f), bBlack!, R.Cube);
        // c < 2 picks the top or bottom and c % 2 picks the side, giving the four corners (+,+),
        // (+,−), (−,+), (−,−) at 1.05 × radius. That is inside the backing's half size of 1.15 ×
        // radius.
        for (int c = 0; c < 4; c++)
        {
            Decor(r, "NeonScrew",
                center + new UnityEngine.Vector3(0.018f,
                    (c < 2 ? 1f : -1f) * radius * 1.05f, ((c % 2 == 0) ? 1f : -1f) * radius * 1.05f),
                UnityEngine.Vector3.one * 0.02f, bChrome!, R.Sphere);
        }
    }

    private void BuildBarTables(UnityEngine.Transform r)
    {
        // Two tables share the same x at −1.75, at z 2.6 and 5. Everything below is placed
        // relative to tabPos.
        foreach (float tz in new[] { 2.6f, 5f })
        {
            // A round table on a single post, with a candle and two chairs.
            var tabPos = new UnityEngine.Vector3(-1.75f, 0f, tz);
            // The top is centred at 0.74, and a 0.03 y scale on the cylinder gives 0.06 of height,
            // so it spans 0.71 to 0.77. The post profile ends at 0.71, meeting its underside, and
            // props use 0.77 as the table surface.
            Block(r, "TableTop", tabPos + new UnityEngine.Vector3(0f, 0.74f, 0f), new UnityEngine.Vector3(0.8f, 0.03f, 0.8f), bDarkWood!, R.Cylinder);
            Decor(r, "TableEdge", tabPos + new UnityEngine.Vector3(0f, 0.72f, 0f), new UnityEngine.Vector3(0.82f, 0.02f, 0.82f), bBrass!, R.Cylinder);
            Lathe(r, "TablePost", tabPos, new[] {
                new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.25f, 0f), new UnityEngine.Vector2(0.25f, 0.02f),
                new UnityEngine.Vector2(0.06f, 0.06f), new UnityEngine.Vector2(0.04f, 0.1f),
                new UnityEngine.Vector2(0.035f, 0.66f),
                new UnityEngine.Vector2(0.07f, 0.71f), new UnityEngine.Vector2(0f, 0.71f),
            }, bBlack!, 1f, 20);
            Lathe(r, "CandleGlass", tabPos + new UnityEngine.Vector3(-0.1f, 0.77f, -0.05f), new[] {
                new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.035f, 0f),
                new UnityEngine.Vector2(0.04f, 0.08f), new UnityEngine.Vector2(0.036f, 0.08f),
                new UnityEngine.Vector2(0f, 0.01f),
            }, Glass(Rgb(220, 30, 30), 0.6f, 0.9f, 1.2f), 1f, 20);
            Decor(r, "Candle", tabPos + new UnityEngine.Vector3(-0.1f, 0.8f, -0.05f),
                new UnityEngine.Vector3(0.05f, 0.02f, 0.05f),
                Mat(Rgb(245, 235, 210), null, 1f, 1f, 0f, null, 0.15f)!, R.Cylinder);
            Decor(r, "CandleFlame", tabPos + new UnityEngine.Vector3(-0.1f, 0.833f, -0.05f),
                new UnityEngine.Vector3(0.012f, 0.022f, 0.012f), bNeonYellow!, R.Sphere);
            // The chairs face each other across the table, 0.62 to either side along z, with one
            // turned 180°.
            Chair(r, tabPos + new UnityEngine.Vector3(0f, 0f, -0.62f), 0f);
            Chair(r, tabPos + new UnityEngine.Vector3(0f, 0f, 0.62f), 180f);
        }

        // Props on the first table top.
        var firstTop = new UnityEngine.Vector3(-1.75f, 0.77f, 2.6f);
        // firstTop is the first table's surface at y 0.77. The mug shares the mat's x and z and is
        // lifted 0.004 so it sits on the mat.
        BeerMat(r, firstTop + new UnityEngine.Vector3(0.08f, 0f, -0.2f), 15f);
        BeerMug(r, firstTop + new UnityEngine.Vector3(0.08f, 0.004f, -0.2f));
        Ashtray(r, firstTop + new UnityEngine.Vector3(0.15f, 0f, 0.12f));
        CigarettePack(r, firstTop + new UnityEngine.Vector3(-0.12f, 0f, 0.18f), 25f);

        // A round of shots on the second table.
        var tablePos = new UnityEngine.Vector3(-1.75f, 0.77f, 5f);
        // tablePos is the second table's surface at z 5.
        ShotRound(r, tablePos + new UnityEngine.Vector3(0.08f, 0f, 0.05f));

        // Pictures on the walls: wood, gold and black frames.
        float wallX = -2.92f;
        var wood = bDarkWood!;
        // The gold material is created once here and used for both photo frames. wood and black
        // are only shorter names for the shared fields.
        var gold = Mat(Rgb(190, 150, 60), null, 1f, 1f, 0f, null, 0.6f)!;
        var black = bBlack!;

        // The house rules.
        Picture(r, "HouseRules", new UnityEngine.Vector3(wallX, 1.95f, 1.05f),
            -90f, 0.46f, 0.58f, Mat(UnityEngine.Color.white, "budsbar_house_rules.jpg", 1f, 1f, 0f, null, 0.25f)!, wood, 0.03f);

        // Posters.
        Picture(r, "PosterBeer", new UnityEngine.Vector3(wallX, 2.05f, 2.6f), -90f, 0.5f, 0.7f,
            Mat(UnityEngine.Color.white, "budsbar_poster_beer.jpg", 1f, 1f, 0f, null, 0.1f)!, black, 0.025f);
        Picture(r, "PosterPool", new UnityEngine.Vector3(wallX, 2.05f, 5f), -90f, 0.5f, 0.7f,
            Mat(UnityEngine.Color.white, "budsbar_poster_pool.jpg", 1f, 1f, 0f, null, 0.1f)!, black, 0.025f);
        // This poster and the dartboard are on the wall at z ≈ 8.28 with yaw 0, while the pictures
        // at x −2.92 and 2.92 use yaw −90 and 90.
        Picture(r, "PosterDarts", new UnityEngine.Vector3(2.2f, 2.4f, 8.28f), 0f, 0.4f, 0.5f,
            Mat(UnityEngine.Color.white, "budsbar_poster_darts.jpg", 1f, 1f, 0f, null, 0.1f)!, wood, 0.025f);

        // Guest photo with its plaque.
        photoGuest = Picture(r, "PhotoGuest", new UnityEngine.Vector3(wallX, 2.05f, 3.8f), -90f, 0.36f, 0.26f,
            Mat(Rgb(70, 95, 140), null, 1f, 1f, 0f, null, 0.3f)!, gold, 0.03f);
        // The guest photo above is kept in photoGuest and the employee photo below in
        // photoEmployee, as the values Picture returns. The plaques sit under each photo and are
        // not kept.
        Picture(r, "PlaqueGuest", new UnityEngine.Vector3(wallX, 1.83f, 3.8f), -90f, 0.32f, 0.08f,
            Mat(UnityEngine.Color.white, "budsbar_plaque_guest.png", 1f, 1f, 0f, null, 0.6f)!, wood, 0.006f);

        // Employee photo with its plaque on the opposite wall.
        photoEmployee = Picture(r, "PhotoEmployee", new UnityEngine.Vector3(2.92f, 2f, 6.3f), 90f, 0.3f, 0.36f,
            Mat(Rgb(150, 60, 50), null, 1f, 1f, 0f, null, 0.3f)!, gold, 0.03f);
        Picture(r, "PlaqueEmployee", new UnityEngine.Vector3(2.92f, 1.74f, 6.3f), 90f, 0.32f, 0.08f,
            Mat(UnityEngine.Color.white, "budsbar_plaque_employee.png", 1f, 1f, 0f, null, 0.6f)!, wood, 0.006f);

        // The drinks board.
        Picture(r, "DrinksBoard", new UnityEngine.Vector3(2.92f, 1.95f, 7.45f), 90f, 0.6f, 0.94f,
            Mat(UnityEngine.Color.white, "budsbar_drinks_board.jpg", 1f, 1f, 0f, null, 0.05f)!, wood, 0.04f);

        // The dartboard sits 0.01 in front of the darts poster's wall line.
        BuildDartboard(r, new UnityEngine.Vector3(1f, 1.73f, 8.27f));
        // BuildBarEvents is called last, after every table, picture and the dartboard is in place.
        BuildBarEvents(r);
    }
}
