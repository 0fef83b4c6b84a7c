using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.BankApp;
using Il2CppScheduleOne.UI.Phone.MessagesApp;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.Stealth;
using Il2CppScheduleOne.Vehicles;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppTMPro;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Map;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Adds a mesh object with material filter and render.
        /// </summary>
        /// <param name="parent">Object that the new object is nested under in the hierarchy</param>
        /// <param name="name">Label for the new or spawned piece (used to find it later)</param>
        /// <param name="mesh">Mesh to build from</param>
        /// <param name="pos">World position for the new piece</param>
        /// <param name="rot">Rotation for the new piece</param>
        /// <param name="mat">Material to sit in the slot or hang on the surface</param>
        /// <returns>Built result</returns>
        GameObject MeshDecor(Transform parent, string name, Mesh mesh, Vector3 pos, Quaternion rot, Material mat)
        {
            var g = new GameObject(name);
            // worldPositionStays is false, so pos and rot are taken relative to parent rather than
            // in world space.
            g.layer = floorLayer; g.transform.SetParent(parent, false);
            g.transform.localPosition = pos; g.transform.localRotation = rot;
            // The shared mesh and material are assigned, not copied, so editing either later
            // changes every object that uses it.
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return g;
        }

        /// <summary>
        /// Wall urinal: a surface of revolution with an undercut front and a flared trap outlet.
        /// </summary>
        /// <param name="r">Parent root the generated piece is nested under</param>
        /// <param name="pos">World position for the new piece</param>
        /// <param name="yaw">Y rotation added to the room yaw</param>
        /// <param name="porcelain">Glazed material for the polished basin</param>
        void Urinal(Transform r, Vector3 pos, float yaw, Material porcelain)
        {
            // This fills urinalOuter and urinalInner, which the shell and bowl read below, so it
            // must run first.
            BuildUrinalMeshes();
            var u = Group(r, "Urinal", pos, yaw + 180f);
            var glaze = Mat(Rgb(206, 211, 218), null, 1f, 1f, 0f, null, 0.93f);
            var center = new Vector3(0, 0.82f, 0.19f);
            // The bowl leans 10° about X. The drain and sensor offsets go through the same
            // rotation, so they stay on the tilted bowl.
            var tilt = Quaternion.Euler(10, 0, 0);
            MeshDecor(u, "UrinalShell", urinalOuter, center, tilt, porcelain);
            MeshDecor(u, "UrinalBowl", urinalInner, center, tilt, glaze);
            SolidBox(u, center, new Vector3(0.36f, 0.6f, 0.3f));
            Decor(u, "UrinalDrain", center + tilt * new Vector3(0f, -0.2f, 0.02f),
                new Vector3(0.045f, 0.003f, 0.045f), Mat(Rgb(160, 165, 170), null, 1, 1, 0, null, 0.85f), PrimitiveType.Cylinder, 0f, 10f, 0f);
            Decor(u, "UrinalSensor", center + tilt * new Vector3(0f, 0.29f, 0.07f),
                new Vector3(0.035f, 0.01f, 0.02f), Mat(Rgb(25, 25, 30), null, 1, 1, 0, null, 0.95f), PrimitiveType.Sphere, 0f, -20f, 0f);
            Decor(u, "FlushPipe", new Vector3(0, 1.22f, 0.04f), new Vector3(0.022f, 0.08f, 0.022f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
            Decor(u, "FlushPlate", new Vector3(0, 1.36f, 0.006f), new Vector3(0.12f, 0.16f, 0.012f), cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(u, "FlushButton", new Vector3(0, 1.36f, 0.014f), new Vector3(0.045f, 0.006f, 0.045f), Mat(Rgb(230, 230, 235), null, 1, 1, 0, null, 0.8f), PrimitiveType.Cylinder, 0f, 90f, 0f);
        }

        /// <summary>
        /// Separation wall between two of the urinals.
        /// </summary>
        /// <param name="r">Parent root the generated piece is nested under</param>
        /// <param name="wallPoint">World position of the anchoring wall point</param>
        /// <param name="outYaw">Yaw toward the room centre</param>
        void UrinalDivider(Transform r, Vector3 wallPoint, float outYaw)
        {
            var black = Mat(Rgb(150, 152, 156), null, 1, 1, 0, null, 0.55f);
            RoundedPanel(r, "UrinalDivider", wallPoint + new Vector3(0f, 0.32f, 0f),
                outYaw, 0.56f, 1.25f, 0.022f, 0.12f, black);
            var rail = Group(r, "UrinalDividerRail", wallPoint, outYaw);
            Decor(rail, "Rail", new Vector3(0f, 0.95f, 0.02f), new Vector3(0.035f, 1.3f, 0.04f),
                Mat(Rgb(18, 18, 20), null, 1, 1, 0, null, 0.5f), PrimitiveType.Cube, 0f, 0f, 0f);
        }

        /// <summary>
        /// Sink counter with its basin, tap, soap dispenser and mirror.
        /// </summary>
        /// <param name="r">Parent root the generated piece is nested under</param>
        /// <param name="pos">World position for the new piece</param>
        /// <param name="yaw">Direction to face (degrees)</param>
        /// <param name="count">Number of sinks to build</param>
        /// <param name="porcelain">Glazed material for the polished basin</param>
        /// <param name="women">True for the women’s toilets variant</param>
        void SinkCounter(Transform r, Vector3 pos, float yaw, int count, Material porcelain, bool women)
        {
            var u = Group(r, "SinkCorner", pos, yaw + 180f);
            // Each sink takes 0.75, plus 0.1 of margin overall, so three sinks give 2.35. The
            // marble tiling, LED strip and apron all follow len. With count 0 there are no basins
            // and len is 0.1.
            float len = count * 0.75f + 0.1f;
            // marble countertop
            var marble = Mat(Color.white, "club_marble.jpg", len / 1.2f, 0.45f, 0f, null, 0.92f);
            var neon = women ? cNeonPink : cNeonCyan;
            Block(u, "CounterTop", new Vector3(0, 0.86f, 0.27f), new Vector3(len, 0.06f, 0.54f), marble);
            Block(u, "CounterApron", new Vector3(0, 0.72f, 0.50f), new Vector3(len, 0.22f, 0.04f), cBlack);
            // LED strip under the front of the counter
            Decor(u, "CounterLed", new Vector3(0, 0.605f, 0.49f), new Vector3(len - 0.04f, 0.012f, 0.02f), neon);

            // drain pipe against the wall under the counter
            Decor(u, "CounterPipe", new Vector3(0, 0.35f, 0.08f), new Vector3(0.04f, 0.30f, 0.04f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);

            for (int i = 0; i < count; i++)
            {
                // This centres the basins on the counter, 0.75 apart, so three give -0.75, 0 and
                // 0.75. The 2f keeps even counts centred, so two give ±0.375.
                float bx = (i - (count - 1) / 2f) * 0.75f;
                Lathe(u, "Basin", new Vector3(bx, 0.89f, 0.27f), new[] {
                    new Vector2(0,0), new Vector2(0.08f,0), new Vector2(0.17f,0.04f), new Vector2(0.2f,0.12f),
                    new Vector2(0.195f,0.135f), new Vector2(0.18f,0.13f), new Vector2(0.15f,0.05f), new Vector2(0.06f,0.02f), new Vector2(0,0.02f)
                }, porcelain, 1f, 28);
                // chrome rim + dark plug hole
                Decor(u, "BasinDrain", new Vector3(bx, 0.912f, 0.27f), new Vector3(0.045f, 0.003f, 0.045f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
                // The hole is raised 2 mm over the chrome disc, so its dark top face lies above
                // the rim's and shows over it.
                Decor(u, "BasinDrainHole", new Vector3(bx, 0.914f, 0.27f), new Vector3(0.025f, 0.002f, 0.025f), cBlack, PrimitiveType.Cylinder, 0f, 0f, 0f);
                // mixer tap: base flange, stem, curved neck, plus a swivel lever
                Lathe(u, "TapBase", new Vector3(bx, 0.89f, 0.06f), new[] {
                    new Vector2(0,0), new Vector2(0.03f,0), new Vector2(0.025f,0.015f), new Vector2(0,0.015f)
                }, cChrome, 1f, 20);
                Decor(u, "TapBody", new Vector3(bx, 1.03f, 0.06f), new Vector3(0.028f, 0.14f, 0.028f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
                // approximate bend: a chain of small rods sweeping up and out over the basin
                Vector3 p = new Vector3(bx, 1.17f, 0.06f);
                for (int s = 1; s <= 6; s++) {
                    // The angle runs from 16.5° to 99° over six steps, so the neck rises, tips
                    // just past vertical and leans out. With the s * 0.008 drift, the last point
                    // ends near z 0.235, over the basin centred at z 0.27.
                    float a = s / 6f * Mathf.PI * 0.55f;
                    Vector3 q = new Vector3(bx, 1.17f + Mathf.Sin(a) * 0.06f, 0.06f + (1 - Mathf.Cos(a)) * 0.11f + s * 0.008f);
                    Vector3 mid = (p + q) / 2f;
                    Vector3 dir = q - p;
                    // A Unity cylinder is two units tall, so a Y scale of half the segment length
                    // spans it exactly. The extra 0.004 makes neighbouring rods overlap and hides
                    // gaps at the joints.
                    var spout = Decor(u, "TapSpout", mid, new Vector3(0.022f, dir.magnitude / 2f + 0.004f, 0.022f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
                    // This replaces the zero rotation given to Decor. It turns the cylinder's
                    // local up axis onto the segment, so each rod bridges p to q.
                    spout.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);
                    p = q;
                }
                Decor(u, "TapNozzle", p - new Vector3(0, 0.012f, 0), new Vector3(0.024f, 0.012f, 0.024f), cSteel, PrimitiveType.Cylinder, 0f, 0f, 0f);
                // The stream target shares the tip's x and z, so the water falls straight down to
                // the basin floor at height 0.916.
                AddFaucet(u, p - new Vector3(0, 0.024f, 0), new Vector3(bx, 0.916f, p.z), true);
                Decor(u, "TapLever", new Vector3(bx, 1.12f, 0.03f), new Vector3(0.012f, 0.05f, 0.012f), cChrome, PrimitiveType.Cylinder, 0f, -60f, 0f);

                Vector3 sp = new Vector3(bx + 0.27f, 0.89f, 0.12f);
                // glass soap bottle with a pump nozzle rather than a facing box
                Lathe(u, "SoapBottle", sp, new[] {
                    new Vector2(0,0), new Vector2(0.032f,0), new Vector2(0.034f,0.12f), new Vector2(0.015f,0.15f), new Vector2(0.012f,0.16f), new Vector2(0,0.16f)
                }, Glass(women ? Rgb(255, 120, 190) : Rgb(120, 210, 255), 0.55f, 0.95f, 0.3f), 1f, 16);
                Decor(u, "SoapPump", sp + new Vector3(0, 0.18f, 0), new Vector3(0.022f, 0.025f, 0.022f), cBlack, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(u, "SoapNozzle", sp + new Vector3(0, 0.2f, 0.025f), new Vector3(0.012f, 0.012f, 0.05f), cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            }

            // LED-lit mirror above the counter, spanning the sinks with headroom between mirror and counter
            float mw = Mathf.Max(0.7f, len - 0.2f), mh = 0.75f, my = 1.6f;
            // mw is len minus 0.2 but never under 0.7. One sink (len 0.85) still gets 0.7, and
            // three get 2.15.
            BuildMirror(u, "WcMirror", new Vector3(0, my, 0.006f), 180f, mw, mh, cBlack);
            // cool white LED strips around the mirror edge
            var led = Mat(women ? Rgb(255, 210, 235) : Rgb(215, 235, 255), null, 1, 1, 2.5f, null, 0.15f);
            Decor(u, "MirrorLedTop", new Vector3(0, my + mh / 2f + 0.03f, 0.012f), new Vector3(mw + 0.08f, 0.02f, 0.012f), led);
            Decor(u, "MirrorLedBottom", new Vector3(0, my - mh / 2f - 0.03f, 0.012f), new Vector3(mw + 0.08f, 0.02f, 0.012f), led);
            foreach (float s in new[] { -1f, 1f })
                Decor(u, "MirrorLedSide", new Vector3(s * (mw / 2f + 0.03f), my, 0.012f), new Vector3(0.02f, mh + 0.08f, 0.012f), led);
            // women's toilets get lipstick writing on the mirror as a wall decal
            if (women)
                Decor(u, "MirrorWriting", new Vector3(0, my, 0.036f), new Vector3(mw, mw / 2f, 1f),
                    CutoutMat("club_mirror_lipstick.png", 0.5f), PrimitiveType.Quad, 180f, 0f, 0f);
            PointLight(u, new Vector3(0, my + 0.2f, 0.5f), women ? new Color(1, 0.85f, 0.92f) : new Color(0.85f, 0.92f, 1f), 2.5f, 0.9f);

            // end cap: towel dispenser
            float ex = len / 2f + 0.32f;
            // The dispenser sits past the right end of the counter. The bin and floor towels use
            // the same ex.
            Block(u, "Dispenser", new Vector3(ex, 1.35f, 0.09f), new Vector3(0.30f, 0.38f, 0.16f), Mat(Rgb(150, 152, 156), null, 1, 1, 0, null, 0.75f));
            Decor(u, "DispenserFront", new Vector3(ex, 1.35f, 0.171f), new Vector3(0.28f, 0.36f, 1f), Mat(Color.white, "club_dispenser.jpg", 1, 1, 0, null, 0.7f), PrimitiveType.Quad, 180f, 0f, 0f);
            Decor(u, "DispenserTop", new Vector3(ex, 1.545f, 0.09f), new Vector3(0.30f, 0.02f, 0.16f), Mat(Rgb(120, 122, 126), null, 1, 1, 0, null, 0.8f));
            // towel dispenser: white towel sticking out the slot
            var towel = Mat(Rgb(238, 234, 222), null, 1, 1, 0, null, 0.05f);
            Decor(u, "TowelTongue", new Vector3(ex, 1.12f, 0.15f), new Vector3(0.18f, 0.1f, 0.004f), towel, PrimitiveType.Cube, 0f, 12f, 0f);
            // waste bin below the dispenser
            Lathe(u, "TowelBin", new Vector3(ex, 0f, 0.2f), new[] {
                new Vector2(0,0), new Vector2(0.15f,0), new Vector2(0.17f,0.55f), new Vector2(0.162f,0.55f), new Vector2(0,0.01f)
            }, cBlack, 1f, 18);

            // discarded paper towels in the bin and on the floor
            var rng = new System.Random((int)(pos.x * 100 + pos.z * 10));
            // The seed comes from the counter position, so the same counter gets the same clutter
            // on every build. The towels, the counter towel and the droplets all draw from this
            // one generator in order, so adding or reordering a draw moves every later item.
            // Different positions can truncate to one seed: x 1.0, z 0 and x 0, z 10 both give
            // 100.
            for (int i = 0; i < 9; i++)
            {
                // The first seven towels land on top of the bin, whose rim is at 0.55. The last
                // two lie on the floor in front of it.
                Vector3 tp = i < 7
                    ? new Vector3(ex + (float)rng.NextDouble() * 0.20f - 0.10f, 0.55f + (float)rng.NextDouble() * 0.07f, 0.2f + (float)rng.NextDouble() * 0.20f - 0.10f)
                    : new Vector3(ex + (float)rng.NextDouble() * 0.4f - 0.25f, 0.03f, 0.45f + (float)rng.NextDouble() * 0.2f);
                CrumpledTowel(u, tp, towel, rng);
            }

            // wall-mounted hand dryer mid-wall, away from the sinks
            float dx = -(len / 2f + 0.30f);
            // The dryer mirrors the dispenser, sitting past the left end of the counter.
            var dry = Mat(Rgb(170, 172, 178), null, 1, 1, 0, null, 0.75f);
            Block(u, "HandDryer", new Vector3(dx, 1.25f, 0.08f), new Vector3(0.28f, 0.32f, 0.16f), dry);
            // This replaces the scale passed to Decor. A Y scale of 0.16 on a two-unit cylinder
            // gives 0.32, matching the dryer block's height.
            Decor(u, "HandDryerFront", new Vector3(dx, 1.25f, 0.16f), new Vector3(0.28f, 0.32f, 0.06f), dry, PrimitiveType.Cylinder, 0f, 0f, 0f).transform.localScale = new Vector3(0.28f, 0.16f, 0.06f);
            Decor(u, "HandDryerSlot", new Vector3(dx, 1.085f, 0.13f), new Vector3(0.2f, 0.012f, 0.05f), cBlack);
            Decor(u, "HandDryerSensor", new Vector3(dx, 1.11f, 0.165f), new Vector3(0.03f, 0.012f, 0.004f), Mat(Rgb(30, 30, 34), null, 1, 1, 0, null, 0.9f));
            Decor(u, "HandDryerLed", new Vector3(dx + 0.09f, 1.36f, 0.192f), new Vector3(0.015f, 0.015f, 0.005f), Mat(Rgb(60, 255, 120), null, 1, 1, 3.0f, null, 0.15f));
            Decor(u, "HandDryerBrand", new Vector3(dx, 1.33f, 0.193f), new Vector3(0.12f, 0.02f, 0.003f), Mat(Rgb(60, 62, 68), null, 1, 1, 0, null, 0.6f));

            // left end (opposite side to the soap): a gold lipstick prop
            float lx = -len / 2f + 0.10f;
            // lx is 0.1 in from the left end, on the side opposite the soap, which sits 0.27 right
            // of each basin.
            var lips = Group(u, "Lipstick", new Vector3(lx + 0.06f, 0.905f, 0.42f), 30f);
            Decor(lips, "LipstickTube", new Vector3(0, 0, 0), new Vector3(0.018f, 0.04f, 0.018f), Mat(Rgb(200, 160, 60), null, 1, 1, 0, null, 0.9f), PrimitiveType.Cylinder, 0f, 90f, 0f);
            Decor(lips, "LipstickTip", new Vector3(0, 0, 0.048f), new Vector3(0.014f, 0.012f, 0.014f), Mat(Rgb(200, 15, 60), null, 1, 1, 0, null, 0.6f), PrimitiveType.Cylinder, 0f, 90f, 0f);
            // empty plastic cup at the nearby end of the counter
            Lathe(u, "PlasticCup", new Vector3(len / 2f - 0.12f, 0.89f, 0.40f), new[] {
                new Vector2(0,0), new Vector2(0.03f,0), new Vector2(0.042f,0.11f), new Vector2(0.039f,0.11f), new Vector2(0.028f,0.005f), new Vector2(0,0.005f)
            }, Glass(Rgb(240, 240, 245), 0.55f, 0.95f, 0f), 1f, 16);
            // crumpled towel on the counter
            CrumpledTowel(u, new Vector3(lx + 0.25f, 0.91f, 0.45f), towel, rng);
            // hair tie at the cup end
            Lathe(u, "HairTie", new Vector3(len / 2f - 0.30f, 0.89f, 0.44f), new[] {
                new Vector2(0.018f,0), new Vector2(0.026f,0), new Vector2(0.026f,0.006f), new Vector2(0.018f,0.006f)
            }, Mat(women ? Rgb(240, 60, 150) : Rgb(30, 30, 34), null, 1, 1, 0, null, 0.15f), 1f, 14);
            // scattered water droplets along the counter
            for (int i = 0; i < 4; i++)
                Decor(u, "WaterDrop", new Vector3((float)rng.NextDouble() * len - len / 2f, 0.891f, 0.30f + (float)rng.NextDouble() * 0.15f),
                    new Vector3(0.03f, 0.002f, 0.025f), Glass(Rgb(200, 220, 235), 0.4f, 0.95f, 0f), PrimitiveType.Cylinder, 0f, 0f, 0f);
        }

        /// <summary>
        /// Evaluates the rounded-end profile half-height.
        /// </summary>
        /// <param name="u">Position along the curve, from 0 to 1</param>
        /// <returns>Value or answer</returns>
        static float RampHeight(float u)
        {
            // Taking |u| makes the profile symmetric. It is flat for |u| up to 1.4, then follows a
            // quarter circle of radius 1.3 tangent to the flat, reaching full height 1.3 at |u|
            // 2.7. For example, u 2.0 gives a 0.6 and 1.3 - sqrt(1.69 - 0.36) ≈ 0.147.
            float a = Mathf.Abs(u) - 1.4f;
            if (a <= 0) return 0;
            // Past the arc the height holds at 1.3. This also keeps the square root's argument
            // from going negative.
            if (a >= RampR) return RampR;
            return RampR - Mathf.Sqrt(RampR * RampR - a * a);
        }

        /// <summary>
        /// Places the ramp stickers.
        /// </summary>
        /// <param name="half">Half the extent</param>
        /// <param name="zh">Half of the Z size</param>
        void RampStickers(float half, float zh)
        {
            // Each row holds seven columns: 0 placement, 1 and 2 in-plane position, 3 sticker
            // image number, 4 width, 5 width-to-height ratio, and 6 tilt.
            for (int i = 0; i < RampStickerSpots.GetLength(0); i++)
            {
                // The value is truncated to int. A value of 2 puts the sticker on the ramp slab at
                // x = half. Any other value is used as a sign on the wall offset, so -1 and 1 pick
                // the two side walls and 0 would land at z = 0.
                int wall = (int)RampStickerSpots[i, 0];
                float a = RampStickerSpots[i, 1], b = RampStickerSpots[i, 2];
                // The height comes from the aspect ratio, so width 0.3 with ratio 1.5 gives 0.2.
                float w = RampStickerSpots[i, 4], h = w / RampStickerSpots[i, 5];
                float tilt = RampStickerSpots[i, 6];
                var m = Mat(Color.white, "club_sticker_" + (int)RampStickerSpots[i, 3] + ".png", 1f, 1f, 0f, null, 0.35f);
                // Each sticker stands 0.004 off its surface, plus 0.0003 per row index, so
                // overlapping stickers sit at distinct depths (row 10 is 3 mm further out). On the
                // walls, negative sides keep yaw 0 and positive sides turn 180°, so the two sides
                // face opposite ways.
                if (wall == 2)   // on the ramp slab
                    Decor(rampRoot, "RampSticker", new Vector3(half + 0.004f + i * 0.0003f, b, a), new Vector3(w, h, 1f), m, PrimitiveType.Quad, -90f, 0f, tilt);
                else
                    Decor(rampRoot, "RampSticker", new Vector3(a, b, wall * (zh + 0.004f + i * 0.0003f)), new Vector3(w, h, 1f), m, PrimitiveType.Quad, wall < 0 ? 0f : 180f, 0f, tilt);
            }
        }
    }
}
