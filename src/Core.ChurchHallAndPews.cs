/*
 * Furnishes a church interior as plain primitives under one root transform, all placed in that
 * root's local space. BuildChurch first assigns the shared material fields, then calls the section
 * builders in turn. Each builder reads those fields directly, so they must be set before any
 * builder runs. Walls, windows, ceiling and pews are built here; the pews also create AvatarSeat
 * objects for NPCs and add them to building.Seats.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework.Animation;

namespace SyroNor {

    public partial class Core : MelonMod
    {
        /// <summary>
        /// Coordinates in every builder use x across the nave (side walls near ±4.6) and z from the
        /// entrance wall near 0 to the altar wall near 16.1.
        /// </summary>
        void BuildChurch(Building b, Transform r)
        {
            // Cool parchment wash — pale grey-cream walls under a cooler ceiling,
            // so the whole nave reads bright cathedral white rather than warm tan
            // (the floor and the warm-gold accents stay deliberately warm).
            mWall = Mat(Rgb(226, 220, 206), null, 1f, 1f, 0f, null, 0.05f); mWall2 = Mat(Rgb(205, 198, 184), null, 1f, 1f, 0f, null, 0.05f);
            mCeiling = Mat(Rgb(214, 208, 196), null, 1f, 1f, 0f, null, 0.05f);
            // The 3 and 5.33 values keep the 9 by 16 proportions of the floor slab built in
            // BuildWalls (9 / 3 = 3, 16 / 3 ≈ 5.33).
            mFloor = Mat(Color.white, "floor.png", 3f, 5.33f, 0f, null, 0.45f);
            mWood = Mat(Color.white, "wood.png", 1f, 1f, 0f, null, 0.3f);
            mDarkWood = Mat(Rgb(110, 75, 55), "wood.png", 1f, 1f, 0f, null, 0.3f);
            mGold = Mat(Rgb(212, 170, 60), null, 1f, 1f, 0f, null, 0.7f);
            mGlowingGold = Mat(Rgb(255, 200, 70), null, 1f, 1f, 2.2f, null, 0.7f);
            mRed = Mat(Rgb(150, 20, 28), null, 1f, 1f, 0f, null, 0.1f); mVelvet = Mat(Rgb(120, 16, 30), null, 1f, 1f, 0f, null, 0.05f);
            mWhite = Mat(Rgb(245, 242, 232), null, 1f, 1f, 0f, null, 0.1f);
            mMarble = Mat(Rgb(232, 228, 218), null, 1f, 1f, 0f, null, 0.6f);
            mStone = Mat(Rgb(170, 162, 150), null, 1f, 1f, 0f, null, 0.2f);
            mWater = Mat(Rgb(90, 140, 190), null, 1f, 1f, 0f, null, 0.95f);
            mWax = Mat(Rgb(245, 238, 215), null, 1f, 1f, 0f, null, 0.2f);
            // mFlame's fifth argument of 4 is the largest here; mGlowingGold passes 2.2 and every
            // other material in this method passes 0.
            mFlame = Mat(Rgb(255, 175, 60), null, 1f, 1f, 4f, null, 0.15f);
            mBrass = Mat(Rgb(200, 160, 70), null, 1f, 1f, 0f, null, 0.85f);
            mIron = Mat(Rgb(40, 38, 36), null, 1f, 1f, 0f, null, 0.4f);

            BuildWalls(r);
            BuildWindows(r);
            BuildCeiling(r);
            BuildPews(r);
            BuildSanctuary(r);
            BuildChapel(r);
            BuildEntrance(r);
        }

        void BuildWalls(Transform r)
        {
            // One slab per shell face at face center, with a gap in the left
            // wall below the section over the chapel.
            Block(r, "Floor", new Vector3(0f, -0.1f, 8f), new Vector3(9f, 0.2f, 16f), mFloor);
            Block(r, "WallRight", new Vector3(4.6f, 3f, 8f), new Vector3(0.2f, 6f, 16.4f), mWall);
            Block(r, "WallAltar", new Vector3(0f, 3f, 16.1f), new Vector3(9.4f, 6f, 0.2f), mWall);
            Block(r, "WallEntrance", new Vector3(0f, 3f, -0.1f), new Vector3(9.4f, 6f, 0.2f), mWall);
            // WallLeftA spans z -0.2 to 8.4 and WallLeftB spans z 12.8 to 16.2; the section over
            // the chapel fills z 8.4 to 12.8 only from height 3.7 to 6.0, leaving an opening 4.4 m
            // wide and 3.7 m high.
            Block(r, "WallLeftA", new Vector3(-4.6f, 3f, 4.1f), new Vector3(0.2f, 6f, 8.6f), mWall);
            Block(r, "WallLeftB", new Vector3(-4.6f, 3f, 14.5f), new Vector3(0.2f, 6f, 3.4f), mWall);
            Block(r, "WallLeftOverChapel", new Vector3(-4.6f, 4.85f, 10.6f), new Vector3(0.2f, 2.3f, 4.4f), mWall);

            // Pilasters between the wall bays.
            foreach (var c in new[] { 1.3f, 4.75f, 8.25f, 11.75f, 15.3f })
                Block(r, "PilasterR", new Vector3(4.42f, 3f, c), new Vector3(0.16f, 6f, 0.4f), mWall2);
            // The left side omits the pilasters at 8.25 and 11.75 because those bay lines fall
            // inside the opening.
            foreach (var t in new[] { 1.3f, 4.75f, 15.3f })
                Block(r, "PilasterL", new Vector3(-4.42f, 3f, t), new Vector3(0.16f, 6f, 0.4f), mWall2);

            // Wainscot, dark wood with light caps and stiles.
            Wainscot(r, new Vector3(4.48f, 0f, 8f), 16f, true, -1);
            // The left runs cover z 0 to 8.2 and 13 to 16, stopping at the opening; the two
            // entrance runs cover |x| 1.2 to 4.5 and leave the central 2.4 m bare.
            Wainscot(r, new Vector3(-4.48f, 0f, 4.1f), 8.2f, true, 1);
            Wainscot(r, new Vector3(-4.48f, 0f, 14.5f), 3f, true, 1);
            Wainscot(r, new Vector3(-2.85f, 0f, 0.02f), 3.3f, false, 1);
            Wainscot(r, new Vector3(2.85f, 0f, 0.02f), 3.3f, false, 1);
        }
        // Wainscot boards + cap and baseboard along a wall face, stiles every meter.
        void Wainscot(Transform r, Vector3 center, float length, bool alongZ, int side)
        {
            // alongZ chooses the axis that carries length; the 1.1 m board is centered 0.55 up so
            // its bottom rests at center.y.
            Vector3 size = alongZ ? new Vector3(0.04f, 1.1f, length) : new Vector3(length, 1.1f, 0.04f);
            Decor(r, "Wainscot", center + new Vector3(0, 0.55f, 0), size, mDarkWood);
            // off shifts the cap, base and stiles 0.03 m toward side, off the 0.04 m board onto
            // its room face.
            Vector3 off = (alongZ ? Vector3.right : Vector3.forward) * (0.03f * side);
            Vector3 cap = alongZ ? new Vector3(0.08f, 0.06f, length) : new Vector3(length, 0.06f, 0.08f);
            Decor(r, "WainscotCap", center + new Vector3(0, 1.12f, 0) + off, cap, mWood);
            Decor(r, "WainscotBase", center + new Vector3(0, 0.06f, 0) + off, cap, mWood);
            // The loop runs seg + 1 times, so stiles land at both ends: length 8.2 gives seg 8 and
            // nine stiles 1.025 m apart, 3.3 gives four stiles 1.1 m apart, and any length below
            // 0.5 still gets the two end stiles.
            int seg = Mathf.Max(1, Mathf.RoundToInt(length));
            for (int i = 0; i <= seg; i++)
            {
                float o = -length / 2f + length * i / seg;
                Vector3 dp = center + (alongZ ? new Vector3(0, 0.6f, o) : new Vector3(o, 0.6f, 0)) + off;
                Vector3 sz = alongZ ? new Vector3(0.05f, 0.95f, 0.06f) : new Vector3(0.06f, 0.95f, 0.05f);
                Decor(r, "WainscotStile", dp, sz, mWood);
            }
        }

        // Stained-glass panes between the pilasters, four on the right wall and
        // three on the left, each with a stone sill below.
        void BuildWindows(Transform r)
        {
            // rw and rt are parallel arrays and the loop is bounded by rt.Length. The right panes
            // at 3, 6.5, 10 and 13.5 sit about midway between the pilasters at 1.3, 4.75, 8.25,
            // 11.75 and 15.3.
            float[] rw = { 3f, 6.5f, 10f, 13.5f };
            string[] rt = { "window_blue", "window_red", "window_green", "window_purple" };
            int ri;
            for (ri = 0; ri < rt.Length; ri++) StainedGlass(r, new Vector3(4.47f, 3.5f, rw[ri]), 90f, rt[ri]);
            // The left side has no pane at 10, which falls in the opening; its third pane at 14.3
            // lies within WallLeftB (z 12.8 to 16.2).
            float[] lw = { 3f, 6.5f, 14.3f };
            string[] lt = { "window_purple", "window_green", "window_blue" };
            int li;
            for (li = 0; li < lt.Length; li++) StainedGlass(r, new Vector3(-4.47f, 3.5f, lw[li]), -90f, lt[li]);
        }
        void StainedGlass(Transform r, Vector3 pos, float rotY, string texture)
        {
            // Each window gets its own material built from texture + ".png" and texture +
            // "_e.png", so both files must exist for every texture name.
            var m = Mat(Color.white, texture + ".png", 1f, 1f, 1.3f, texture + "_e.png", 0.8f);
            Decor(r, "StainedGlass", pos, new Vector3(1.3f, 2.6f, 1f), m, PrimitiveType.Quad, rotY, 0f, 0f);
            // The sill moves 0.06 m toward the nave center (4.47 to 4.41, -4.47 to -4.41) and
            // drops to pos.y - 1.33, e.g. 2.17, just under the pane's lower edge at 3.5 - 1.3 =
            // 2.2.
            var sill = pos.x - Mathf.Sign(pos.x) * 0.06f;
            Decor(r, "WindowSill", new Vector3(sill, pos.y - 1.33f, pos.z), new Vector3(0.14f, 0.08f, 1.5f), mStone);
        }

        // Ceiling slab, dark wood beams every bay, cornices along both side
        // walls, and two gold candle chandeliers, each with a warm point light.
        void BuildCeiling(Transform r)
        {
            // The slab spans heights 6.0 to 6.2, resting on top of the 6 m walls.
            Block(r, "Ceiling", new Vector3(0f, 6.1f, 8f), new Vector3(9.4f, 0.2f, 16.4f), mCeiling);
            // Beams share the pilaster z values, with their undersides at 5.7.
            foreach (var c in new[] { 1.3f, 4.75f, 8.25f, 11.75f, 15.3f })
                Decor(r, "Beam", new Vector3(0f, 5.85f, c), new Vector3(9f, 0.3f, 0.3f), mDarkWood);

            Decor(r, "CorniceR", new Vector3(4.4f, 5.9f, 8f), new Vector3(0.25f, 0.2f, 16f), mDarkWood);
            Decor(r, "CorniceL", new Vector3(-4.4f, 5.9f, 8f), new Vector3(0.25f, 0.2f, 16f), mDarkWood);
            foreach (var g in new[] { 4.75f, 11.75f })
            {
                // A Unity cylinder is 2 units tall at scale 1, so y-scale 0.55 gives a 1.1 m rod
                // from 4.7, where the ring is, up to 5.8, into the beam above.
                Decor(r, "ChandelierRod", new Vector3(0f, 5.25f, g), new Vector3(0.04f, 0.55f, 0.04f), mIron, PrimitiveType.Cylinder);
                Decor(r, "ChandelierRing", new Vector3(0f, 4.7f, g), new Vector3(1.3f, 0.03f, 1.3f), mGold, PrimitiveType.Cylinder);
                Decor(r, "ChandelierHub", new Vector3(0f, 4.72f, g), new Vector3(0.22f, 0.22f, 0.22f), mGold, PrimitiveType.Sphere);
                for (int i = 0; i < 8; i++)
                {
                    // a advances 45° per candle; the 0.58 radius keeps every cup inside the ring's
                    // 0.65 m radius.
                    float a = i * Mathf.PI * 2f / 8;
                    Vector3 d = new Vector3(Mathf.Cos(a) * 0.58f, 0, g + Mathf.Sin(a) * 0.58f);
                    Decor(r, "ChandelierCup", d + new Vector3(0, 4.75f, 0), new Vector3(0.09f, 0.02f, 0.09f), mGold, PrimitiveType.Cylinder);
                    // The candle's 0.09 y-scale makes it 0.18 m tall (4.76 to 4.94), so the flame
                    // at 4.98 sits just above it and the cup at 4.75 just below.
                    Decor(r, "ChandelierCandle", d + new Vector3(0, 4.85f, 0), new Vector3(0.045f, 0.09f, 0.045f), mWax, PrimitiveType.Cylinder);
                    Decor(r, "ChandelierFlame", d + new Vector3(0, 4.98f, 0), new Vector3(0.035f, 0.06f, 0.035f), mFlame, PrimitiveType.Sphere);
                }
                PointLight(r, new Vector3(0f, 4.6f, g), new Color(1f, 0.9f, 0.78f), 11f, 1.5f);
            }
        }

        // Nave furnishings: a red carpet runner down the aisle, two columns of
        // pews, and NPC seats on every pew.
        void BuildPews(Transform r)
        {
            // The runner spans z 0.6 to 12.3; its 1.4 m width reaches x ±0.7, so the gold edges at
            // ±0.68 lie along its borders.
            Decor(r, "Carpet", new Vector3(0f, 0.01f, 6.45f), new Vector3(1.4f, 0.02f, 11.7f), mRed);
            Decor(r, "CarpetEdgeL", new Vector3(-0.68f, 0.012f, 6.45f), new Vector3(0.06f, 0.022f, 11.7f), mGold);
            Decor(r, "CarpetEdgeR", new Vector3(0.68f, 0.012f, 6.45f), new Vector3(0.06f, 0.022f, 11.7f), mGold);

            // Six rows 1.5 m apart, z 3 to 10.5; m < 4f is true only for z 3, the row nearest the
            // entrance.
            foreach (var m in new[] { 3f, 4.5f, 6f, 7.5f, 9f, 10.5f })
            {
                // A 2.7 m pew centered at ±2.35 spans |x| 1.0 to 3.7, leaving a 2 m aisle over the
                // carpet.
                Pew(r, new Vector3(-2.35f, 0f, m), m < 4f);
                Pew(r, new Vector3(2.35f, 0f, m), m < 4f);
            }

            // Two NPC seats per pew, each with its own sitting point.
            var seatXs = new List<Vector3>();
            // Six rows × two sides × two offsets gives 24 seats, at x ±1.75 and ±2.95, on the same
            // z as the pews.
            foreach (var m in new[] { 3f, 4.5f, 6f, 7.5f, 9f, 10.5f })
                foreach (var x in new[] { -2.35f, 2.35f })
                    foreach (var off in new[] { -0.6f, 0.6f })
                        seatXs.Add(new Vector3(x + off, SeatPointHeight, m));
            foreach (var s in seatXs)
            {
                // SetParent with false keeps local values, so s is measured in r's space.
                var go = new GameObject("NPCSeat"); go.transform.SetParent(r, false); go.transform.localPosition = s;
                var sp = new GameObject("SittingPoint"); sp.transform.SetParent(go.transform, false);
                var seat = go.AddComponent<AvatarSeat>();
                // The sitting point stays at the seat's own origin, and AccessPoint reuses that
                // same transform.
                seat.SittingPoint = sp.transform;
                seat.AccessPoint = sp.transform;
                building.Seats.Add(seat);
            }
        }
        // One hymnal, leaning at a per-position angle.
        void Hymnal(Transform r, Vector3 pos, Material cover, float tilt)
        {
            // Each call creates its own pages material.
            var pages = Mat(Rgb(243, 236, 214), null, 1f, 1f, 0f, null, 0.05f);  // warm cream pages
            // Gold cross and two gold bands on the spine.
            // Tilt the group first, then every part as a child.
            var g = Group(r, "Hymnal", pos);
            // The group origin is the book's base, so the Z-axis tilt pivots the book where it
            // rests and leans it along the pew's length.
            g.localRotation = Quaternion.Euler(0f, 0f, tilt);
            // Covers at ±0.0165 with 0.004 thickness bound the 0.029 m pages; the spine caps the
            // top at 0.15, so the book stands spine up.
            Decor(g, "CoverL", new Vector3(-0.0165f, 0.075f, 0f), new Vector3(0.004f, 0.15f, 0.12f), cover);
            Decor(g, "CoverR", new Vector3(0.0165f, 0.075f, 0f), new Vector3(0.004f, 0.15f, 0.12f), cover);
            Decor(g, "Pages", new Vector3(0f, 0.072f, 0f), new Vector3(0.029f, 0.142f, 0.112f), pages);
            Decor(g, "Spine", new Vector3(0f, 0.15f, 0f), new Vector3(0.037f, 0.008f, 0.12f), cover);
            // The cross and bands at 0.1545 sit on the spine's upper face (0.15 + 0.004).
            Decor(g, "SpineCrossA", new Vector3(0f, 0.1545f, 0f), new Vector3(0.006f, 0.002f, 0.045f), mGold);
            Decor(g, "SpineCrossB", new Vector3(0f, 0.1545f, 0.008f), new Vector3(0.022f, 0.002f, 0.006f), mGold);
            Decor(g, "SpineBand1", new Vector3(0f, 0.1545f, -0.045f), new Vector3(0.038f, 0.002f, 0.004f), mGold);
            Decor(g, "SpineBand2", new Vector3(0f, 0.1545f, 0.045f), new Vector3(0.038f, 0.002f, 0.004f), mGold);
            Decor(g, "Ribbon", new Vector3(0.005f, 0.13f, 0.057f), new Vector3(0.004f, 0.05f, 0.002f), mRed);
        }

        // Pew: seat and angled back boards, rail cap, carved ends, hymnal rack,
        // kneeler.
        void Pew(Transform r, Vector3 pos, bool isBackRow)
        {
            var g = Group(r, "Pew", pos);
            Block(g, "Seat", new Vector3(0f, 0.45f, 0f), new Vector3(2.7f, 0.07f, 0.45f), mWood);
            // The back stands at -z, so a sitter faces +z toward the altar end.
            Block(g, "Back", new Vector3(0f, 0.8f, -0.24f), new Vector3(2.7f, 0.6f, 0.05f), mWood, PrimitiveType.Cube, 0f, -8f, 0f);
            Decor(g, "BackRail", new Vector3(0f, 1.11f, -0.28f), new Vector3(2.76f, 0.06f, 0.1f), mDarkWood);   // rail cap
            Decor(g, "SeatSkirt", new Vector3(0f, 0.36f, 0.2f), new Vector3(2.7f, 0.12f, 0.03f), mDarkWood);
            foreach (var s in new[] { -1f, 1f })
            {
                // Layers step outward: the End's outer face is at 1.425, the panel spans 1.424 to
                // 1.436 and the cross 1.435 to 1.445, each resting on the one below.
                Block(g, "End", new Vector3(s * 1.39f, 0.52f, -0.04f), new Vector3(0.07f, 1.04f, 0.62f), mDarkWood);
                Decor(g, "EndCap", new Vector3(s * 1.39f, 1.06f, -0.04f), new Vector3(0.11f, 0.05f, 0.68f), mDarkWood);
                Decor(g, "EndScroll", new Vector3(s * 1.39f, 1.07f, 0.27f), new Vector3(0.11f, 0.11f, 0.11f), mDarkWood, PrimitiveType.Sphere);
                Decor(g, "EndPanel", new Vector3(s * 1.43f, 0.55f, -0.04f), new Vector3(0.012f, 0.62f, 0.4f), mWood);
                Decor(g, "EndCross", new Vector3(s * 1.44f, 0.62f, -0.04f), new Vector3(0.01f, 0.26f, 0.05f), mGold);
                Decor(g, "EndCross2", new Vector3(s * 1.44f, 0.67f, -0.04f), new Vector3(0.01f, 0.05f, 0.16f), mGold);
            }
            // Player seat spanning the pew.
            AddSeat(g, new Vector3(0f, 0f, 0.02f), 1.1f, new Vector3(2.6f, 0.3f, 0.45f), new[] { new Vector3(-1.9f, 0f, 0f), new Vector3(1.9f, 0f, 0f) });

            // Rack and kneeler sit behind the back (z -0.34 to -0.62), facing the row at lower z;
            // the z 3 row has no pew behind it.
            if (!isBackRow)
            {
                // Hymnal rack on the back of every pew except the back row.
                Decor(g, "HymnalRackBottom", new Vector3(0f, 0.6f, -0.34f), new Vector3(2.6f, 0.02f, 0.13f), mDarkWood);
                Decor(g, "HymnalRackFront", new Vector3(0f, 0.66f, -0.405f), new Vector3(2.6f, 0.12f, 0.02f), mDarkWood);
                Decor(g, "HymnalRackEndL", new Vector3(-1.29f, 0.66f, -0.34f), new Vector3(0.02f, 0.12f, 0.13f), mDarkWood);
                Decor(g, "HymnalRackEndR", new Vector3(1.29f, 0.66f, -0.34f), new Vector3(0.02f, 0.12f, 0.13f), mDarkWood);
                // Nine x positions in clusters of three, two and four, 0.04 m apart, just over a
                // book's 0.037 m width.
                float[] studs = { -1.00f, -0.96f, -0.92f, -0.15f, -0.11f, 0.70f, 0.74f, 0.78f, 0.82f };
                int si;
                for (si = 0; si < studs.Length; si++)
                    Hymnal(g, new Vector3(studs[si], 0.61f, -0.34f), si % 3 == 1 ? Mat(Rgb(30, 50, 110), null, 1f, 1f, 0f, null, 0.3f) : mVelvet, (si * 37 % 9 - 4) * 1.5f);
                // The kneeler lies 0.62 m behind the pew center, 0.13 m off the floor, on a
                // support rail just above the floor.
                Decor(g, "Kneeler", new Vector3(0f, 0.13f, -0.62f), new Vector3(2.6f, 0.07f, 0.17f), mVelvet);
                Decor(g, "KneelerSupport", new Vector3(0f, 0.07f, -0.5f), new Vector3(2.6f, 0.04f, 0.04f), mDarkWood);
            }
        }
    }
}
