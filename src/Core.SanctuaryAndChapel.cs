/*
 * Builds the sanctuary and the side chapel as primitives under the root transform r, all
 * positioned in r's local space, using the shared helpers Block, Decor, Group, Mat and PointLight.
 * The sanctuary sits around z 13 to 16 and the chapel around x -7.7 to -4.5. Both places get a
 * Pray interaction whose prompt asks WhoIsKneeling under its own key, "altar" or "chapel". Both
 * reuse Flowers for vases. Painting frames an image on the chapel back wall and stores the picture
 * object in the shared chapelPicture field.
 */
using MelonLoader;
using UnityEngine;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// The platform spans z 13.2 to 16.0 (14.6 ± 1.4) and its top sits at y 0.30. That is why
        /// the trim, carpet, altar base, ambo and chair are all placed at or from y 0.3.
        /// </summary>
        private void BuildSanctuary(Transform r)
        {
            // The step is half the platform's height, so its top at 0.15 gives one intermediate
            // rise in front of the platform edge.
            Block(r, "Step", new Vector3(0f, 0.075f, 13.05f), new Vector3(9f, 0.15f, 0.30f), mMarble, PrimitiveType.Cube);
            Block(r, "Platform", new Vector3(0f, 0.15f, 14.6f), new Vector3(9f, 0.30f, 2.8f), mMarble, PrimitiveType.Cube);
            // The trim at z 13.21 lines the platform's front edge, which is at 14.6 - 1.4 = 13.2.
            Decor(r, "PlatformTrim", new Vector3(0f, 0.30f, 13.21f), new Vector3(9f, 0.03f, 0.04f), mGold);
            Decor(r, "PlatformCarpet", new Vector3(0f, 0.305f, 14.30f), new Vector3(3.6f, 0.01f, 1.8f), mRed);

            Decor(r, "KneelingCushion", new Vector3(0f, 0.06f, 12.45f), new Vector3(8.6f, 0.12f, 0.32f), mVelvet);
            // Mirrors the altar rail on both sides, leaving a central gap. Each rail is 3.3 long
            // and centred at ±2.55, so it covers |x| from 0.9 to 4.2.
            foreach (float side in new float[] { -1f, 1f })
            {
                Block(r, "RailTop", new Vector3(side * 2.55f, 0.85f, 12.98f), new Vector3(3.3f, 0.07f, 0.14f), mDarkWood, PrimitiveType.Cube);
                Decor(r, "RailBottom", new Vector3(side * 2.55f, 0.2f, 12.98f), new Vector3(3.3f, 0.05f, 0.1f), mDarkWood);
                // Nine posts per side (i = 0..8) step by 3.3/8 = 0.4125. They run from x = 0.9 to
                // x = 4.2, matching the rail ends exactly.
                for (int i = 0; i <= 8; i++)
                {
                    float x = side * (0.9f + i * 3.3f / 8f);
                    // A Unity cylinder is 2 units tall at scale 1, so scale y 0.31 gives 0.62.
                    // Centred at 0.52, a post spans 0.21 to 0.83, between the bottom and top
                    // rails.
                    Decor(r, "RailPost", new Vector3(x, 0.52f, 12.98f), new Vector3(0.06f, 0.31f, 0.06f), mWood, PrimitiveType.Cylinder);
                }
            }

            Material marble = Mat(Rgb(236, 232, 222), null, 1f, 1f, 0f, null, 0.5f);
            // The altar is 1 tall and centred at 0.8, so it rests on the platform top at 0.3 and
            // ends at 1.3. The cloth at 1.315 lies on top of it.
            GameObject altar = Block(r, "Altar", new Vector3(0f, 0.8f, 14.7f), new Vector3(2.4f, 1f, 0.9f), marble, PrimitiveType.Cube);
            AddInteraction(altar, "Pray", () => PrayAtAltar(), 3.5f, () => WhoIsKneeling("altar"));
            Decor(r, "AltarCloth", new Vector3(0f, 1.315f, 14.7f), new Vector3(2.6f, 0.03f, 1f), mWhite);
            // The frontal at z 14.24 hangs just ahead of the altar's front face, which is at 14.7
            // - 0.45 = 14.25.
            Decor(r, "AltarFrontal", new Vector3(0f, 1.05f, 14.24f), new Vector3(2f, 0.5f, 0.02f), mVelvet);
            Decor(r, "FrontalTrimTop", new Vector3(0f, 1.29f, 14.225f), new Vector3(2f, 0.04f, 0.02f), mGold);
            Decor(r, "FrontalTrimBottom", new Vector3(0f, 0.81f, 14.225f), new Vector3(2f, 0.04f, 0.02f), mGold);
            Decor(r, "FrontalCrossV", new Vector3(0f, 1.05f, 14.22f), new Vector3(0.06f, 0.32f, 0.01f), mGold);
            Decor(r, "FrontalCrossH", new Vector3(0f, 1.1f, 14.22f), new Vector3(0.22f, 0.06f, 0.01f), mGold);

            // The outer candlesticks (|x| > 0.8) get h = 0.16 and the inner ones 0.12. Every piece
            // is stacked from 2h. For x = 1, the stem is 0.32 tall and tops out at 1.36 + 0.32 =
            // 1.68, the drip pan is at 1.69, the candle is centred at 1.82 and the flame at 1.98.
            foreach (float x in new float[] { -1f, -0.6f, 0.6f, 1f })
            {
                float h = Mathf.Abs(x) > 0.8f ? 0.16f : 0.12f;
                Decor(r, "CandleBase", new Vector3(x, 1.345f, 14.85f), new Vector3(0.13f, 0.015f, 0.13f), mGold, PrimitiveType.Cylinder);
                Decor(r, "CandleStem", new Vector3(x, 1.36f + h, 14.85f), new Vector3(0.035f, h, 0.035f), mGold, PrimitiveType.Cylinder);
                Decor(r, "CandleDrip", new Vector3(x, 1.37f + 2f * h, 14.85f), new Vector3(0.09f, 0.01f, 0.09f), mGold, PrimitiveType.Cylinder);
                Decor(r, "Candle", new Vector3(x, 1.5f + 2f * h, 14.85f), new Vector3(0.05f, 0.12f, 0.05f), mWax, PrimitiveType.Cylinder);
                Decor(r, "Flame", new Vector3(x, 1.66f + 2f * h, 14.85f), new Vector3(0.035f, 0.06f, 0.035f), mFlame, PrimitiveType.Sphere);
            }
            PointLight(r, new Vector3(0f, 2.1f, 14.3f), new Color(1f, 0.7f, 0.4f), 4f, 1f);
            // Two floor candlesticks stand at x ±1.9 near the platform front. The stem cylinder is
            // 1.12 tall and centred at 0.9, spanning 0.34 to 1.46, just under the pan at 1.47.
            foreach (float x in new float[] { -1.9f, 1.9f })
            {
                Decor(r, "BigCandleFoot", new Vector3(x, 0.33f, 13.65f), new Vector3(0.36f, 0.03f, 0.36f), mBrass, PrimitiveType.Cylinder);
                Decor(r, "BigCandleStem", new Vector3(x, 0.9f, 13.65f), new Vector3(0.06f, 0.56f, 0.06f), mBrass, PrimitiveType.Cylinder);
                Decor(r, "BigCandleKnob", new Vector3(x, 0.95f, 13.65f), new Vector3(0.14f, 0.14f, 0.14f), mBrass, PrimitiveType.Sphere);
                Decor(r, "BigCandlePan", new Vector3(x, 1.47f, 13.65f), new Vector3(0.24f, 0.015f, 0.24f), mBrass, PrimitiveType.Cylinder);
                Decor(r, "BigCandle", new Vector3(x, 1.84f, 13.65f), new Vector3(0.11f, 0.36f, 0.11f), mWax, PrimitiveType.Cylinder);
                // The cross is set at z 13.594, a hair in front of the candle's surface at 13.65 -
                // 0.055 = 13.595, so it shows on the wax.
                Decor(r, "BigCandleCross", new Vector3(x, 1.85f, 13.594f), new Vector3(0.03f, 0.14f, 0.005f), mRed);
                Decor(r, "BigCandleCross2", new Vector3(x, 1.88f, 13.593f), new Vector3(0.09f, 0.03f, 0.005f), mRed);
                Decor(r, "BigCandleFlame", new Vector3(x, 2.27f, 13.65f), new Vector3(0.05f, 0.1f, 0.05f), mFlame, PrimitiveType.Sphere);
            }
            // Flowers passes euler.y, euler.x, euler.z in these trailing slots. So the -20 here
            // tilts the stand and missal about x, and the two must keep the same angle to stay
            // flush.
            Decor(r, "MissalStand", new Vector3(0.35f, 1.37f, 14.55f), new Vector3(0.3f, 0.03f, 0.25f), mDarkWood, PrimitiveType.Cube, 0f, -20f);
            Decor(r, "Missal", new Vector3(0.35f, 1.40f, 14.55f), new Vector3(0.32f, 0.04f, 0.23f), mRed, PrimitiveType.Cube, 0f, -20f);

            Material backWood = Mat(Rgb(75, 45, 32), "wood.png", 2f, 2f, 0f, null, 0.35f);
            // The panel spans y 1.2 to 5.4 and x ±2.1. The top and bottom trims at 5.43 and 1.18
            // and the side trims at ±2.15 sit on its edges, slightly forward at z 15.86.
            Decor(r, "Reredos", new Vector3(0f, 3.3f, 15.93f), new Vector3(4.2f, 4.2f, 0.12f), backWood);
            Decor(r, "ReredosTop", new Vector3(0f, 5.43f, 15.86f), new Vector3(4.45f, 0.14f, 0.08f), mGold);
            Decor(r, "ReredosBottom", new Vector3(0f, 1.18f, 15.86f), new Vector3(4.45f, 0.14f, 0.08f), mGold);
            Decor(r, "ReredosSideL", new Vector3(-2.15f, 3.3f, 15.86f), new Vector3(0.14f, 4.3f, 0.08f), mGold);
            Decor(r, "ReredosSideR", new Vector3(2.15f, 3.3f, 15.86f), new Vector3(0.14f, 4.3f, 0.08f), mGold);
            Decor(r, "ReredosInner", new Vector3(0f, 3.3f, 15.865f), new Vector3(3.7f, 3.7f, 0.01f), Mat(Rgb(55, 30, 22), null, 1f, 1f, 0f, null, 0.3f));
            foreach (float x in new float[] { -1f, 1f })
            {
                // The columns stand just outside the frame at ±2.55. With scale y 2.1 each
                // cylinder is 4.2 tall, spanning 1.2 to 5.4, capped by the top block at 5.45 and
                // the base block at 1.2.
                Decor(r, "Column", new Vector3(x * 2.55f, 3.3f, 15.75f), new Vector3(0.26f, 2.1f, 0.26f), mGold, PrimitiveType.Cylinder);
                Decor(r, "ColumnTop", new Vector3(x * 2.55f, 5.45f, 15.75f), new Vector3(0.42f, 0.14f, 0.42f), mGold);
                Decor(r, "ColumnBase", new Vector3(x * 2.55f, 1.2f, 15.75f), new Vector3(0.42f, 0.14f, 0.42f), mGold);
            }

            Decor(r, "CrossV", new Vector3(0f, 3.35f, 15.8f), new Vector3(0.24f, 2.8f, 0.1f), mGlowingGold);
            Decor(r, "CrossH", new Vector3(0f, 4.05f, 15.8f), new Vector3(1.5f, 0.24f, 0.1f), mGlowingGold);
            // Sixteen rays ring the cross's crossing point (0, 4.05) at radius 0.62, every 22.5°,
            // with even i long (0.42) and odd i short (0.28). Rolling by -ang turns each ray's
            // long y axis outward. For i = 4 (90°) the ray sits at x 0.62 and points along +x.
            for (int i = 0; i < 16; i++)
            {
                float ang = i * 360f / 16f, rad = ang * Mathf.Deg2Rad;
                Vector3 p = new Vector3(Mathf.Sin(rad) * 0.62f, 4.05f + Mathf.Cos(rad) * 0.62f, 15.84f);
                float len = i % 2 == 0 ? 0.42f : 0.28f;
                Decor(r, "Ray", p, new Vector3(0.035f, len, 0.02f), mGold, PrimitiveType.Cube, 0f, 0f, -ang);
            }
            PointLight(r, new Vector3(0f, 4f, 15f), new Color(1f, 0.85f, 0.6f), 4f, 0.7f);

            // The ambo's parts below are given in this group's local frame, so moving or turning
            // the group keeps the pieces together.
            Transform ambo = Group(r, "Ambo", new Vector3(3f, 0.3f, 13.9f), 200f);
            Block(ambo, "AmboBody", new Vector3(0f, 0.55f, 0f), new Vector3(0.65f, 1.1f, 0.5f), mDarkWood, PrimitiveType.Cube);
            // The top and book share the -18 tilt and centre, so the book lies on the slope.
            Decor(ambo, "AmboTop", new Vector3(0f, 1.15f, -0.03f), new Vector3(0.75f, 0.04f, 0.58f), mWood, PrimitiveType.Cube, 0f, -18f);
            Decor(ambo, "AmboBook", new Vector3(0f, 1.18f, -0.03f), new Vector3(0.36f, 0.04f, 0.26f), Mat(Rgb(30, 50, 110), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, 0f, -18f);
            Decor(ambo, "AmboCrossV", new Vector3(0f, 0.6f, 0.26f), new Vector3(0.05f, 0.4f, 0.01f), mGold);
            Decor(ambo, "AmboCrossH", new Vector3(0f, 0.68f, 0.26f), new Vector3(0.25f, 0.05f, 0.01f), mGold);

            Transform chair = Group(r, "PriestChair", new Vector3(-3f, 0.3f, 15.2f), 180f);
            Block(chair, "ChairSeat", new Vector3(0f, 0.45f, 0f), new Vector3(0.65f, 0.08f, 0.55f), mDarkWood, PrimitiveType.Cube);
            Block(chair, "ChairBack", new Vector3(0f, 0.95f, -0.25f), new Vector3(0.65f, 1.1f, 0.08f), mDarkWood, PrimitiveType.Cube);
            Decor(chair, "ChairCushion", new Vector3(0f, 0.5f, 0f), new Vector3(0.55f, 0.04f, 0.45f), mVelvet);
            Decor(chair, "ChairBackCushion", new Vector3(0f, 0.95f, -0.2f), new Vector3(0.5f, 0.8f, 0.03f), mVelvet);
            foreach (float side in new float[] { -1f, 1f })
            {
                Decor(chair, "ChairArm", new Vector3(side * 0.33f, 0.7f, -0.02f), new Vector3(0.06f, 0.05f, 0.55f), mDarkWood);
                Decor(chair, "ChairFinial", new Vector3(side * 0.3f, 1.55f, -0.25f), new Vector3(0.08f, 0.08f, 0.08f), mGold, PrimitiveType.Sphere);
            }
            // The single point in the array is 0.9 along the chair's local +z. That is the seat's
            // open side, opposite the back at -0.25.
            AddSeat(chair, new Vector3(0f, 0f, 0.02f), 0f, new Vector3(0.6f, 0.3f, 0.5f),
                new Vector3[] { new Vector3(0f, 0f, 0.9f) });

            // Full-size vases stand at x ±3.9 at platform height, outside the altar rail's 4.2
            // reach only in z.
            foreach (float x in new float[] { -1f * 3.9f, 1f * 3.9f })
                Flowers(r, new Vector3(x, 0.3f, 13.5f), 1f);
        }

        // Flower arrangement for the sanctuary and the chapel table. Stems follow the
        // base-to-bloom angle so the thin green branches actually reach up into the blossoms.
        // scale shrinks the whole arrangement (positions included) for the chapel's smaller table.
        private void Flowers(Transform r, Vector3 pos, float scale)
        {
            // localScale scales child positions as well as sizes. At the chapel's 0.45, the vase
            // lip at 0.46 ends up about 0.21 above pos.
            Transform f = Group(r, "Flowers", pos, 0f);
            f.localScale = Vector3.one * scale;

            Material vase = Mat(Rgb(240, 238, 232), null, 1f, 1f, 0f, null, 0.8f);
            Material stem = Mat(Rgb(60, 120, 50), null, 1f, 1f, 0f, null, 0.1f);
            Material leafM = Mat(Rgb(45, 105, 40), null, 1f, 1f, 0f, null, 0.2f);
            Material center = Mat(Rgb(250, 200, 40), null, 1f, 1f, 0f, null, 0.1f);
            Material[] bloom = {
                Mat(Rgb(252, 250, 245), null, 1f, 1f, 0f, null, 0.2f),
                Mat(Rgb(235, 90, 130), null, 1f, 1f, 0f, null, 0.2f),
                Mat(Rgb(200, 25, 45), null, 1f, 1f, 0f, null, 0.2f)
            };

            Decor(f, "VaseBody", new Vector3(0f, 0.18f, 0f), new Vector3(0.3f, 0.18f, 0.3f), vase, PrimitiveType.Sphere);
            Decor(f, "VaseFoot", new Vector3(0f, 0.02f, 0f), new Vector3(0.18f, 0.02f, 0.18f), vase, PrimitiveType.Cylinder);
            Decor(f, "VaseNeck", new Vector3(0f, 0.38f, 0f), new Vector3(0.13f, 0.08f, 0.13f), vase, PrimitiveType.Cylinder);
            Decor(f, "VaseLip", new Vector3(0f, 0.46f, 0f), new Vector3(0.18f, 0.015f, 0.18f), mGold, PrimitiveType.Cylinder);
            Decor(f, "VaseBand", new Vector3(0f, 0.2f, 0f), new Vector3(0.305f, 0.02f, 0.305f), mGold, PrimitiveType.Cylinder);

            // Every stem starts from the lip's centre, so all nine appear to leave the vase mouth.
            Vector3 nozzle = new Vector3(0f, 0.46f, 0f);
            // Stepping the angle by 2.4 radians (about 137.5°) spreads the blooms around the vase
            // without lining them up. The radius cycles 0.1/0.16/0.22 with s % 3, and the height
            // cycles 0.85 to 1.06 with s % 4. For s = 5: angle 12 rad, radius 0.22, height 0.92.
            for (int s = 0; s < 9; s++)
            {
                float angle = s * 2.4f;
                float outward = 0.1f + (s % 3) * 0.06f;
                Vector3 bloomPos = new Vector3(Mathf.Cos(angle) * outward, 0.85f + (s % 4) * 0.07f, Mathf.Sin(angle) * outward);

                // FromToRotation turns the cylinder's up axis onto the lip-to-bloom vector. The
                // cylinder is placed at the midpoint, and since it is 2 units tall, a y scale of
                // half the distance makes it span exactly from lip to bloom.
                Vector3 dir = bloomPos - nozzle;
                Vector3 euler = Quaternion.FromToRotation(Vector3.up, dir).eulerAngles;
                Decor(f, "Stem", (nozzle + bloomPos) * 0.5f, new Vector3(0.012f, dir.magnitude * 0.5f, 0.012f), stem, PrimitiveType.Cylinder, euler.y, euler.x, euler.z);

                // The leaves sit 45% and 70% up the stem, pushed 0.04 outward and 0.03 inward
                // along the stem's horizontal heading, and yawed ±90° from it so they alternate
                // sides.
                Vector3 leafPos1 = Vector3.Lerp(nozzle, bloomPos, 0.45f);
                Decor(f, "Leaf", leafPos1 + new Vector3(Mathf.Cos(angle) * 0.04f, 0f, Mathf.Sin(angle) * 0.04f),
                    new Vector3(0.03f, 0.008f, 0.1f), leafM, PrimitiveType.Sphere, -angle * Mathf.Rad2Deg + 90f, 25f, 0f);
                Vector3 leafPos2 = Vector3.Lerp(nozzle, bloomPos, 0.7f);
                Decor(f, "Leaf", leafPos2 - new Vector3(Mathf.Cos(angle) * 0.03f, 0f, Mathf.Sin(angle) * 0.03f),
                    new Vector3(0.025f, 0.008f, 0.08f), leafM, PrimitiveType.Sphere, -angle * Mathf.Rad2Deg - 90f, 25f, 0f);

                // Colour and radius both use s % 3, so each colour keeps to one ring: white at
                // 0.1, pink at 0.16, red at 0.22.
                Material b = bloom[s % 3];
                Decor(f, "FlowerCenter", bloomPos, Vector3.one * 0.035f, center, PrimitiveType.Sphere);
                // Six petals sit every 60° at 0.035 from the centre, raised 0.005 and tipped -20°
                // so they splay around the yellow centre.
                for (int p = 0; p < 6; p++)
                {
                    float pang = p * 60f;
                    Vector3 off = Quaternion.Euler(0f, pang, 0f) * Vector3.forward;
                    Decor(f, "Petal", bloomPos + off * 0.035f + Vector3.up * 0.005f, new Vector3(0.035f, 0.012f, 0.06f), b, PrimitiveType.Sphere, pang, -20f, 0f);
                }
            }
        }

        private void BuildChapel(Transform r)
        {
            // The floor spans x -7.6 to -4.5 and z 8.4 to 12.8. The back wall at x -7.7 holds the
            // painting, table and votives, all facing +x.
            Block(r, "ChapelFloor", new Vector3(-6.05f, -0.1f, 10.6f), new Vector3(3.1f, 0.2f, 4.4f), Mat(Color.white, "floor.png", 1f, 1.5f, 0f, null, 0.45f));
            Block(r, "ChapelCeiling", new Vector3(-6.05f, 3.9f, 10.6f), new Vector3(3.3f, 0.2f, 4.8f), mCeiling);
            Block(r, "ChapelBack", new Vector3(-7.7f, 1.9f, 10.6f), new Vector3(0.2f, 4f, 4.8f), Mat(Rgb(200, 214, 228), null, 1f, 1f, 0f, null, 0.05f));
            Block(r, "ChapelSide1", new Vector3(-6.05f, 1.9f, 8.3f), new Vector3(3.3f, 4f, 0.2f), mWall);
            Block(r, "ChapelSide2", new Vector3(-6.05f, 1.9f, 12.9f), new Vector3(3.3f, 4f, 0.2f), mWall);
            // The back wall runs along z (length 4.4, true). The two side walls run along x
            // (length 3, false) and face each other, so they pass opposite last arguments.
            Wainscot(r, new Vector3(-7.58f, 0f, 10.6f), 4.4f, true, 1);
            Wainscot(r, new Vector3(-6.05f, 0f, 8.42f), 3f, false, 1);
            Wainscot(r, new Vector3(-6.05f, 0f, 12.78f), 3f, false, -1);

            // The columns stand at the chapel's open side, x -4.45, on both ends of the 4.8-long
            // arch placed above them.
            foreach (float z in new float[] { 8.4f, 12.8f })
            {
                Block(r, "ChapelColumn", new Vector3(-4.45f, 1.85f, z), new Vector3(0.45f, 3.7f, 0.45f), mStone, PrimitiveType.Cube);
                Decor(r, "ChapelCapital", new Vector3(-4.45f, 3.72f, z), new Vector3(0.6f, 0.15f, 0.6f), mGold);
                Decor(r, "ChapelColumnBase", new Vector3(-4.45f, 0.08f, z), new Vector3(0.6f, 0.16f, 0.6f), mStone);
            }
            Decor(r, "ChapelArch", new Vector3(-4.48f, 3.85f, 10.6f), new Vector3(0.3f, 0.22f, 4.8f), mGold);

            // The painting and the spray wall take the same centre and size, so both cover the
            // same patch of the back wall.
            Painting(r, new Vector3(-7.58f, 2.25f, 10.6f), "painting1.jpg", 1.75f, 1.24f);
            BuildChapelSprayWall(r, new Vector3(-7.58f, 2.25f, 10.6f), 1.75f, 1.24f);

            // The table top is at y 1.0. The cloth (1.015), the votives (from 1.07) and the flower
            // vases (1.03) are all set from that height.
            Block(r, "ChapelTable", new Vector3(-7.25f, 0.5f, 10.6f), new Vector3(0.55f, 1f, 2.6f), mDarkWood);
            Decor(r, "ChapelCloth", new Vector3(-7.25f, 1.015f, 10.6f), new Vector3(0.62f, 0.03f, 2.7f), mWhite);
            // The lace hangs at the cloth's front edge, -7.25 + 0.31 ≈ -6.95.
            Decor(r, "ChapelLace", new Vector3(-6.95f, 0.9f, 10.6f), new Vector3(0.01f, 0.22f, 2.7f), mWhite);
            Material red = Mat(Rgb(200, 30, 30), null, 1f, 1f, 1.4f, null, 0.9f);
            // Two rows of five give ten votives. The rows sit at x -7.38 and -7.18, and z runs
            // from 10.0 to 11.2 in 0.3 steps, centred near the chapel's 10.6.
            for (int row = 0; row < 2; row++)
                for (int i = 0; i < 5; i++)
                {
                    Vector3 p = new Vector3(-7.38f + row * 0.2f, 0f, 10f + i * 0.3f);
                    Decor(r, "Votive", p + new Vector3(0f, 1.07f, 0f), new Vector3(0.07f, 0.04f, 0.07f), red, PrimitiveType.Cylinder);
                    Decor(r, "VotiveFlame", p + new Vector3(0f, 1.14f, 0f), new Vector3(0.025f, 0.045f, 0.025f), mFlame, PrimitiveType.Sphere);
                }
            // At scale 0.45 the blooms reach about 1.03 + 1.06 × 0.45 ≈ 1.51, small enough for the
            // table. The two vases at 9.45 and 11.75 flank the votive block.
            Flowers(r, new Vector3(-7.25f, 1.03f, 9.45f), 0.45f);
            Flowers(r, new Vector3(-7.25f, 1.03f, 11.75f), 0.45f);

            Transform priedieu = Group(r, "PrieDieu", new Vector3(-6f, 0f, 10.6f), -90f);
            Decor(priedieu, "KneelPad", new Vector3(0f, 0.07f, -0.05f), new Vector3(1f, 0.14f, 0.3f), mVelvet);
            // The Front block is kept as pdFront because the Pray interaction further down
            // attaches to it, not to the group.
            GameObject pdFront = Block(priedieu, "Front", new Vector3(0f, 0.45f, 0.35f), new Vector3(1f, 0.85f, 0.05f), mDarkWood, PrimitiveType.Cube);
            Decor(priedieu, "ArmRest", new Vector3(0f, 0.9f, 0.3f), new Vector3(1.05f, 0.05f, 0.28f), mWood, PrimitiveType.Cube, 0f, 15f);
            Decor(priedieu, "SideL", new Vector3(-0.5f, 0.45f, 0.2f), new Vector3(0.05f, 0.9f, 0.35f), mDarkWood);
            Decor(priedieu, "SideR", new Vector3(0.5f, 0.45f, 0.2f), new Vector3(0.05f, 0.9f, 0.35f), mDarkWood);
            Decor(priedieu, "FrontCross", new Vector3(0f, 0.5f, 0.32f), new Vector3(0.05f, 0.3f, 0.01f), mGold);
            Decor(priedieu, "FrontCross2", new Vector3(0f, 0.57f, 0.32f), new Vector3(0.18f, 0.05f, 0.01f), mGold);
            // Same pattern as the altar, but with range 3 and the "chapel" key, so WhoIsKneeling
            // can tell the two prayer spots apart.
            AddInteraction(pdFront, "Pray", () => PrayInChapel(), 3f, () => WhoIsKneeling("chapel"));

            PointLight(r, new Vector3(-6.6f, 3.3f, 10.6f), new Color(1f, 0.95f, 0.88f), 5f, 1.3f);
        }

        /// <summary>
        /// The wall surface is the y-z plane, so x offsets layer the pieces outward: backing at 0,
        /// picture at 0.025, frame at 0.04, lamp at 0.12 and light at 0.6. The backing is 0.06
        /// larger than the picture in both directions.
        /// </summary>
        private void Painting(Transform r, Vector3 pos, string file, float w, float h)
        {
            Decor(r, "PaintingBacking", pos + new Vector3(0f, 0f, 0f), new Vector3(0.04f, h + 0.06f, w + 0.06f),
                Mat(Rgb(30, 25, 20), null, 1f, 1f, 0f, null, 0.15f));
            // The quad is sized w by h and yawed -90 so it lies flat in the wall plane with its
            // visible face toward +x. The object is kept in chapelPicture.
            chapelPicture = Decor(r, "Painting", pos + new Vector3(0.025f, 0f, 0f), new Vector3(w, h, 1f),
                Mat(Color.white, file, 1f, 1f, 0f, null, 0.25f), PrimitiveType.Quad, -90f);
            // Only the picture's transform is put in building.DontMerge; the backing and frame
            // pieces are not.
            building.DontMerge.Add(chapelPicture.transform);
            // a is the frame bar width. With the chapel's w 1.75 and h 1.24, the top bar is
            // centred 0.665 above pos and is 1.93 wide to cover the corners. The side bars are
            // only h tall and sit at z ±0.92.
            float a = 0.09f;
            Decor(r, "FrameTop", pos + new Vector3(0.04f, h / 2f + a / 2f, 0f), new Vector3(0.07f, a, w + 2f * a), mGold);
            Decor(r, "FrameBottom", pos + new Vector3(0.04f, -h / 2f - a / 2f, 0f), new Vector3(0.07f, a, w + 2f * a), mGold);
            Decor(r, "FrameLeft", pos + new Vector3(0.04f, 0f, -w / 2f - a / 2f), new Vector3(0.07f, h, a), mGold);
            Decor(r, "FrameRight", pos + new Vector3(0.04f, 0f, w / 2f + a / 2f), new Vector3(0.07f, h, a), mGold);
            Decor(r, "FrameLamp", pos + new Vector3(0.12f, h / 2f + 0.18f, 0f), new Vector3(0.06f, 0.04f, 0.5f), mBrass);
            // The light hangs 0.6 out from the wall and just above the frame's top, aiming its 2.2
            // intensity back onto the canvas.
            PointLight(r, pos + new Vector3(0.6f, h / 2f + 0.1f, 0f), new Color(1f, 0.95f, 0.85f), 2.2f, 0.9f);
        }
    }
}
