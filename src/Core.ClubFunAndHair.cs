/*
 * Builds small club props out of primitives and drives the club's per-frame effects: a spinning
 * ball, a scrolling laptop texture and a mirror disc whose image comes from a reflected camera.
 * MirrorGlass must run before UpdateMirror does anything, because it sets mirrorDisc, mirrorRadius
 * and the shared mirrorRt that the lazily created mirrorCam renders into. The hair helpers decide
 * which character clones keep their look and tint the hair-like materials of the others. The audio
 * helpers render the riser and impact once from TechnoTrack, cache them in static fields and play
 * them as one-shots through a child source of a music source.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        // Box left out on the street: cardboard with its flaps open, four items
        // inside, a label on two sides.
        void LostAndFoundBox(Transform r, Vector3 floorOfBox)
        {
            // All sizes below are in metres about this group's origin, which sits on the floor;
            // the later pieces are placed to line up with the bottom and walls built here.
            Transform g = Group(r, "LostAndFound", floorOfBox, 8f);
            Material boxM = Mat(Rgb(176, 132, 84), null, 1f, 1f, 0f, null, 0.08f);
            Material boxDark = Mat(Rgb(120, 88, 55), null, 1f, 1f, 0f, null, 0.05f);
            Material tape = Mat(Rgb(200, 170, 110), null, 1f, 1f, 0f, null, 0.5f);
            // The bottom is 0.008 thick and centred at y 0.004, so its underside rests exactly on
            // the group's floor.
            Decor(g, "BoxBottom", new Vector3(0, 0.004f, 0), new Vector3(0.38f, 0.008f, 0.46f), boxDark, PrimitiveType.Cube);
            // s is -1 then +1, mirroring each wall and flap to both sides. Wall centres are inset
            // by half their 0.008 thickness: 0.186 + 0.004 = 0.19, half of the 0.38 width, and
            // 0.226 + 0.004 = 0.23, half of the 0.46 length.
            foreach (float s in new[] { -1f, 1f })
            {
                Decor(g, "BoxSide", new Vector3(s * 0.186f, 0.085f, 0), new Vector3(0.008f, 0.17f, 0.46f), boxM, PrimitiveType.Cube);
                Decor(g, "BoxEnd", new Vector3(0, 0.085f, s * 0.226f), new Vector3(0.38f, 0.17f, 0.008f), boxM, PrimitiveType.Cube);
                // Side flaps sit just above the 0.17 wall top. Rolling by s*35 lifts the outer
                // edge of each flap on both sides.
                GameObject fs = Decor(g, "BoxFlapSide", new Vector3(s * 0.240f, 0.205f, 0), new Vector3(0.11f, 0.008f, 0.45f), boxM, PrimitiveType.Cube);
                fs.transform.localRotation = Quaternion.Euler(0, 0, s * 35f);
                // Using -s on the x tilt also lifts the outer edge of both end flaps, matching the
                // side flaps.
                GameObject fe = Decor(g, "BoxFlapEnd", new Vector3(0, 0.210f, s * 0.29f), new Vector3(0.37f, 0.008f, 0.13f), boxM, PrimitiveType.Cube);
                fe.transform.localRotation = Quaternion.Euler(-s * 30f, 0, 0);
            }
            // At z 0.231 the 0.002-thick tape stands just proud of the end wall's outer face at
            // 0.23, so it doesn't z-fight with the wall.
            Decor(g, "BoxTape", new Vector3(0, 0.085f, 0.231f), new Vector3(0.05f, 0.17f, 0.002f), tape, PrimitiveType.Cube);
            Material lab = Mat(Color.white, "club_lostfound.png", 1f, 1f, 0f, null, 0.2f);
            // The two labels go on the -z end (0.232 past the 0.23 face) and the +x side (0.192
            // past 0.19). The second label's extra -90 turns the quad to face along x.
            Decor(g, "BoxLabel", new Vector3(0, 0.0935f, -0.232f), new Vector3(0.30f, 0.11f, 1f), lab, PrimitiveType.Quad);
            Decor(g, "BoxLabelB", new Vector3(0.192f, 0.0935f, 0f), new Vector3(0.30f, 0.11f, 1f), lab, PrimitiveType.Quad, -90f);
            // The four items
            float f = 0.02f;
            // Each item starts at the shared base height f and adds roughly its own
            // half-thickness, so the items rest on the inside of the box.
            Transform ph = Group(g, "LostPhone", new Vector3(-0.100f, f + 0.006f, -0.100f), -18f);
            Soft(ph, "PhoneBody", Vector3.zero, new Vector3(0.075f, 0.009f, 0.155f), 0.004f, Mat(Rgb(18, 18, 22), null, 1f, 1f, 0f, null, 0.6f));
            // The screen sits 0.0046 up, just over the body's 0.0045 half-thickness. The extra 90
            // angle lays the quad flat, so its x and y scale become the screen's width and length.
            Decor(ph, "PhoneScreen", new Vector3(0, 0.0046f, 0), new Vector3(0.068f, 0.146f, 1f), Mat(Color.white, "club_phone_screen.png", 1f, 1f, 0.9f, "club_phone_screen.png", 0.95f), PrimitiveType.Quad, 0f, 90f);
            Decor(ph, "PhoneButton", new Vector3(0.0385f, 0, 0.03f), new Vector3(0.002f, 0.004f, 0.022f), Mat(Rgb(40, 40, 44), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cube);
            Decor(ph, "PhoneCamBump", new Vector3(-0.02f, -0.0055f, 0.055f), new Vector3(0.03f, 0.003f, 0.03f), Mat(Rgb(40, 40, 46), null, 1f, 1f, 0f, null, 0.8f), PrimitiveType.Cube);
            // Sunglasses
            Transform su = Group(g, "LostSunglasses", new Vector3(-0.05f, f + 0.020f, 0.11f), 160f);
            Material suM = Mat(Rgb(12, 12, 18), null, 1f, 1f, 0f, null, 0.97f);
            Material suMetal = Mat(Rgb(240, 240, 245), null, 1f, 1f, 0f, null, 0.6f);
            foreach (float s in new[] { -1f, 1f })
            {
                // Each rim is a little wider than its lens, and the lens is raised 0.0015, so a
                // metal edge shows around the dark glass.
                Decor(su, "LensRim", new Vector3(s * 0.036f, 0, 0), new Vector3(0.058f, 0.004f, 0.048f), suMetal, PrimitiveType.Cylinder);
                Decor(su, "Lens", new Vector3(s * 0.036f, 0.0015f, 0), new Vector3(0.050f, 0.004f, 0.040f), suM, PrimitiveType.Cylinder);
                // Temples run back along -z from the lenses; each 0.13-long arm spans z 0 to
                // -0.13, so the tip lands on its end.
                Decor(su, "Temple", new Vector3(s * 0.066f, 0.004f, -0.065f), new Vector3(0.006f, 0.005f, 0.13f), suMetal, PrimitiveType.Cube);
                Decor(su, "TempleTip", new Vector3(s * 0.066f, 0, -0.130f), new Vector3(0.006f, 0.005f, 0.020f), suMetal, PrimitiveType.Cube);
            }
            // Lens centres at ±0.036 minus the 0.025 lens radius leave a 0.022 gap, which the
            // 0.020 bridge spans.
            Decor(su, "Bridge", new Vector3(0, 0.002f, 0.010f), new Vector3(0.020f, 0.005f, 0.006f), suMetal, PrimitiveType.Cube);
            // Keychain: chrome ring, gold + chrome keys, pink pompom
            Transform kc = Group(g, "LostKeys", new Vector3(0.12f, f + 0.004f, -0.13f), 40f);
            // The ring is 14 short links on a 0.017 circle, 360/14 ≈ 25.7° apart; link i = 7 sits
            // opposite link 0.
            for (int i = 0; i < 14; i++)
            {
                float a = i * 360f / 14f * Mathf.Deg2Rad;
                GameObject link = Decor(kc, "KeyRing", new Vector3(Mathf.Cos(a) * 0.017f, 0, Mathf.Sin(a) * 0.017f),
                    new Vector3(0.0028f, 0.004f, 0.0028f), cChrome, PrimitiveType.Cylinder);
                // Each link is tipped 90° and yawed by minus its own angle, so consecutive links
                // follow the circle instead of all pointing one way.
                link.transform.localRotation = Quaternion.Euler(90, -i * 360f / 14f, 0);
            }
            Material gold = Mat(Rgb(205, 170, 80), null, 1f, 1f, 0f, null, 0.8f);
            for (int k = 0; k < 2; k++)
            {
                // For k = 0 and 1 the keys sit at z -0.006 and +0.006 and yaw -10° and +20°, so
                // they fan out from the ring. Key 0 is gold and key 1 chrome.
                Transform key = Group(kc, "Key", new Vector3(0.022f, 0, k * 0.012f - 0.006f), k * 30f - 10f);
                Material m = k == 0 ? gold : cChrome;
                Decor(key, "KeyBow", new Vector3(0.012f, 0, 0), new Vector3(0.026f, 0.003f, 0.026f), m, PrimitiveType.Cylinder);
                Decor(key, "KeyHole", new Vector3(0.006f, 0.0005f, 0), new Vector3(0.006f, 0.003f, 0.006f), Mat(Rgb(60, 45, 30), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cylinder);
                Decor(key, "KeyShoulder", new Vector3(0.029f, 0, 0), new Vector3(0.008f, 0.003f, 0.014f), m, PrimitiveType.Cube);
                Decor(key, "KeyBlade", new Vector3(0.052f, 0, 0.001f), new Vector3(0.040f, 0.003f, 0.008f), m, PrimitiveType.Cube);
                // Four bits at x 0.040, 0.048, 0.056 and 0.064 alternate between depths 0.003 and
                // 0.005, which makes a toothed edge.
                for (int t = 0; t < 4; t++)
                    Decor(key, "KeyBit", new Vector3(0.040f + t * 0.008f, 0, -0.005f), new Vector3(0.004f, 0.003f, 0.003f + (t % 2) * 0.002f), m, PrimitiveType.Cube);
            }
            // Chain and pompom hang on the -x side of the ring, opposite the keys.
            Decor(kc, "KeyChain", new Vector3(-0.022f, 0.002f, 0), new Vector3(0.012f, 0.003f, 0.004f), cChrome, PrimitiveType.Cube);
            Decor(kc, "KeyPompom", new Vector3(-0.045f, 0.018f, 0), new Vector3(0.050f, 0.042f, 0.050f), Mat(Rgb(255, 120, 200), null, 1f, 1f, 0f, null, 0.02f), PrimitiveType.Sphere);
            // Little red lighter
            Transform lt = Group(g, "LostLighter", new Vector3(-0.13f, f + 0.007f, 0.02f), 70f);
            // This replaces the group's rotation, tipping it 90° on x so the lighter lies on its
            // side while keeping the same 70° yaw.
            lt.localRotation = Quaternion.Euler(90, 70f, 0);
            Decor(lt, "LighterBody", Vector3.zero, new Vector3(0.026f, 0.062f, 0.013f), Glass(Rgb(255, 70, 70), 0.75f, 0.85f), PrimitiveType.Cube);
            // The gas block is smaller than the body and sits inside it, lower down.
            Decor(lt, "LighterGas", new Vector3(0, -0.012f, 0), new Vector3(0.020f, 0.030f, 0.008f), Glass(Rgb(255, 200, 200), 0.5f, 0.95f), PrimitiveType.Cube);
            Decor(lt, "LighterHood", new Vector3(0, 0.039f, 0), new Vector3(0.026f, 0.017f, 0.013f), cChrome, PrimitiveType.Cube);
            // Six holes step 0.0036 from x -0.009 to 0.009 across the hood front. Their z of
            // 0.0067 is just past the hood's 0.0065 half-depth.
            for (int h = 0; h < 6; h++)
                Decor(lt, "HoodHole", new Vector3(-0.009f + h * 0.0036f, 0.041f, 0.0067f), new Vector3(0.0018f, 0.0018f, 0.001f), Mat(Rgb(20, 20, 20), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube);
            // The trailing 90 rolls the cylinder so the wheel's axis runs across the lighter.
            Decor(lt, "LighterWheel", new Vector3(0, 0.045f, -0.003f), new Vector3(0.012f, 0.004f, 0.012f), Mat(Rgb(90, 90, 96), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cylinder, 0, 0, 90);
            Decor(lt, "LighterButton", new Vector3(0, 0.033f, -0.008f), new Vector3(0.014f, 0.006f, 0.006f), Mat(Rgb(200, 30, 30), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cube);
        }
        // A low-top: white sole, a colored upper, white laces and a toe cap.
        // pitch tilts it.
        void Sneaker(Transform r, Vector3 pos, float yaw, float pitch, Color upper)
        {
            Transform g = Group(r, "Sneaker", pos, yaw);
            // This overrides the group's rotation so pitch is applied together with yaw.
            g.localRotation = Quaternion.Euler(pitch, yaw, 0);
            Material sole = Mat(Rgb(246, 246, 242), null, 1f, 1f, 0f, null, 0.3f);
            Material soleDark = Mat(Rgb(210, 205, 195), null, 1f, 1f, 0f, null, 0.2f);
            Material skin = Mat(upper, null, 1f, 1f, 0f, null, 0.25f);
            Material inner = Mat(Rgb(28, 28, 32), null, 1f, 1f, 0f, null, 0.2f);
            Material lace = Mat(Color.white, null, 1f, 1f, 0f, null, 0.15f);
            // The side stripe uses the upper's colour moved 70% of the way to white, so it always
            // reads lighter than the upper.
            Color stripe = Color.Lerp(upper, Color.white, 0.7f);
            // The toe is at +z (toe cap at 0.118) and the heel at -z (heel tab at -0.128). The
            // sole layers stack from the floor up: outsole, then midsole.
            Soft(g, "Outsole", new Vector3(0f, 0.008f, 0f), new Vector3(0.100f, 0.016f, 0.280f), 0.007f, soleDark);
            Soft(g, "ToeSpring", new Vector3(0f, 0.020f, 0.122f), new Vector3(0.095f, 0.022f, 0.050f), 0.010f, soleDark,
                0f, -18f);
            Soft(g, "Midsole", new Vector3(0f, 0.026f, -0.005f), new Vector3(0.098f, 0.020f, 0.260f), 0.009f, sole);
            Soft(g, "Vamp", new Vector3(0f, 0.055f, 0.060f), new Vector3(0.088f, 0.050f, 0.130f), 0.022f, skin,
                0.004f, -6f);
            Soft(g, "Quarter", new Vector3(0f, 0.068f, -0.060f), new Vector3(0.092f, 0.075f, 0.130f), 0.022f, skin, 0.004f);
            Soft(g, "ToeCap", new Vector3(0f, 0.045f, 0.118f), new Vector3(0.086f, 0.035f, 0.050f), 0.016f, sole);
            Soft(g, "Collar", new Vector3(0f, 0.105f, -0.085f), new Vector3(0.08f, 0.020f, 0.075f), 0.009f, skin);
            Decor(g, "CollarOpening", new Vector3(0f, 0.113f, -0.080f), new Vector3(0.056f, 0.006f, 0.06f), inner, PrimitiveType.Cylinder);
            Soft(g, "Tongue", new Vector3(0f, 0.100f, -0.020f), new Vector3(0.05f, 0.012f, 0.07f), 0.005f, skin,
                0f, -35f);
            // Four lace rows walk back from z 0.035 to -0.031 and rise from y 0.083 to 0.104,
            // following the slope of the instep. Row 2, for example, sits at z -0.009 and y 0.097.
            for (int i = 0; i < 4; i++)
            {
                float rz = 0.035f - i * 0.022f;
                float ry = 0.083f + i * 0.007f;
                // Eyelets sit at x ±0.030 and roll by s*70 so they lie against the slanted upper
                // on each side.
                foreach (float s in new[] { -1f, 1f })
                    Decor(g, "Eyelet", new Vector3(s * 0.030f, ry, rz), new Vector3(0.007f, 0.003f, 0.007f), cChrome, PrimitiveType.Cylinder, 0f, 0f, s * 70f);

                GameObject strand = Decor(g, "Lace", new Vector3(0f, ry + 0.004f, rz - 0.011f), new Vector3(0.068f, 0.004f, 0.005f), lace, PrimitiveType.Cube);
                // Alternating the yaw between +18° and -18° row by row makes the strands
                // criss-cross.
                strand.transform.localRotation = Quaternion.Euler(-20f, i % 2 == 0 ? 18f : -18f, 0);
            }
            Decor(g, "LaceBowL", new Vector3(-0.020f, 0.118f, -0.040f), new Vector3(0.030f, 0.008f, 0.018f), lace, PrimitiveType.Sphere, 30f);
            Decor(g, "LaceBowR", new Vector3(0.020f, 0.118f, -0.040f), new Vector3(0.030f, 0.008f, 0.018f), lace, PrimitiveType.Sphere, -30f);
            foreach (float s in new[] { -1f, 1f })
            {
                // At x ±0.047 each stripe sits just outside the Quarter's 0.046 half-width.
                GameObject sk = Decor(g, "SideStripe", new Vector3(s * 0.047f, 0.06f, -0.010f), new Vector3(0.002f, 0.018f, 0.120f), Mat(stripe, null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Cube);
                sk.transform.localRotation = Quaternion.Euler(-14f, 0, 0);
            }
            Decor(g, "HeelTab", new Vector3(0, 0.100f, -0.128f), new Vector3(0.03f, 0.040f, 0.008f), inner, PrimitiveType.Cube);
        }


        // The club's moving pieces: the ceiling ball spins and the laptop's wave
        // texture scrolls with the beat.
        void UpdateClubFun()
        {
            // The angle comes from Time.time, 22° per second, rather than being accumulated, so it
            // never drifts and needs no stored state.
            if (mirrorBall != null) mirrorBall.localRotation = Quaternion.Euler(0f, Time.time * 22f, 0f);
            if (laptopWave != null)
            {
                // The offset wraps once every 16 units of ClubBeat(). For example, ClubBeat() = 20
                // gives Repeat(1.25, 1) = 0.25.
                var off = new Vector2(Mathf.Repeat(ClubBeat() / 16f, 1f), 0f);
                laptopWave.mainTextureOffset = off;
                // The offset is written both to the main texture and to _BaseMap, so shaders that
                // read either property scroll.
                if (laptopWave.HasProperty("_BaseMap")) laptopWave.SetTextureOffset("_BaseMap", off);
            }
        }

        // The ceiling disc: a 48-gon fan sharing one 384px render texture
        // that shows its own mirror image (player included). The reflection gets
        // its own camera, flipped about the disc's plane every other frame.
        void MirrorGlass(Transform g, float radius, float z)
        {
            // The disc is built in the group's local XY plane at depth z, with every normal along
            // +z; UpdateMirror reflects across this plane.
            GameObject go = new GameObject("MirrorGlass");
            go.transform.SetParent(g, false);
            go.transform.localPosition = new Vector3(0f, 0f, z);
            var mesh = new Mesh();
            // There are 49 vertices: the centre plus 48 on the rim. The UVs map the rim onto the
            // circle inscribed in the texture square.
            var v = new Vector3[48 + 1];
            var uv = new Vector2[48 + 1];
            var tris = new int[48 * 3];
            var nm = new Vector3[48 + 1];
            v[0] = Vector3.zero; uv[0] = new Vector2(0.5f, 0.5f); nm[0] = Vector3.forward;
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI * 2f / 48;
                v[i + 1] = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f);
                uv[i + 1] = new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f);
                nm[i + 1] = Vector3.forward;
                // Each fan triangle joins the centre to rim vertex i+1 and the next one. The
                // modulo closes the fan: i = 47 gives (0, 48, 1).
                tris[i * 3] = 0; tris[i * 3 + 1] = i + 1; tris[i * 3 + 2] = (i + 1) % 48 + 1;
            }
            mesh.vertices = v; mesh.uv = uv; mesh.triangles = tris; mesh.normals = nm;
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The render texture is created only once and shared by every disc: 384×384 with a
            // 24-bit depth buffer.
            if (mirrorRt == null) { mirrorRt = new RenderTexture(384, 384, 24); mirrorRt.Create(); }
            var m = new Material(shader);
            // The base colour is nearly black, while the emission map carries the same render
            // texture. The reflection therefore shows mainly as emitted light rather than
            // depending on scene lighting.
            var clr = new Color(0.08f, 0.08f, 0.09f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", clr);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", mirrorRt);
            m.mainTexture = mirrorRt;
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.92f);
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", new Color(0.95f, 0.93f, 0.9f));
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", mirrorRt);
            }
            mr.sharedMaterial = m;
            // Only the last disc built is tracked, because each call overwrites these fields.
            mirrorDisc = go.transform;
            mirrorRadius = radius;
        }

        void UpdateMirror()
        {
            // The mirror camera is switched off whenever there is no disc, no current game, or the
            // current game isn't "Nightclub".
            if (mirrorDisc == null || current == null || current.GameName != "Nightclub")
            {
                if (mirrorCam != null) mirrorCam.enabled = false;
                return;
            }
            Camera main = Camera.main;
            if (main == null) return;
            Vector3 c = mirrorDisc.position, n = mirrorDisc.forward;
            Vector3 p = main.transform.position;
            // side is the viewer's signed distance from the disc plane along its normal; a
            // positive value means the viewer is in front.
            float side = Vector3.Dot(p - c, n);
            // The viewer counts as seeing the disc when more than 0.05 in front, within 8 units
            // (64 is 8 squared), and facing toward the disc centre.
            bool seen = side > 0.05f && (p - c).sqrMagnitude < 64f
                && Vector3.Dot(main.transform.forward, c - p) > 0f;
            if (!seen) { if (mirrorCam != null) mirrorCam.enabled = false; return; }
            // The camera is made once, beside the disc, copying the main camera's settings. Its
            // depth is 5 lower, so it renders into mirrorRt before the main view.
            if (mirrorCam == null)
            {
                var rig = new GameObject("MirrorCamera");
                rig.transform.SetParent(mirrorDisc.parent, false);
                mirrorCam = rig.AddComponent<Camera>();
                mirrorCam.CopyFrom(main);
                mirrorCam.targetTexture = mirrorRt;
                mirrorCam.depth = main.depth - 5f;
            }
            // The reflection only renders every other frame
            if ((++mirrorFrame & 1) == 1)
            {
                mirrorCam.enabled = false;
                return;
            }
            // Reflect across the disc's plane, facing back into it, with an
            // off-axis frustum the size of the disc.
            Vector3 rp = p - 2f * side * n;
            // Looking along the disc normal from behind the plane points the camera back through
            // the disc toward the viewer's side.
            Quaternion rot = Quaternion.LookRotation(n, mirrorDisc.up);
            // off is the disc centre in the camera's frame. Its z equals side, so near clipping
            // lands on the disc plane and anything behind the mirror is cut away.
            Vector3 off = Quaternion.Inverse(rot) * (c - rp);
            float near = Mathf.Max(0.02f, off.z);
            float extent = mirrorRadius;
            mirrorCam.transform.SetPositionAndRotation(rp, rot);
            mirrorCam.nearClipPlane = near;
            mirrorCam.farClipPlane = 14f;
            // The near rectangle is ±radius around the disc centre, so the rendered square exactly
            // bounds the disc. This matches the inscribed-circle UVs.
            mirrorCam.projectionMatrix = Matrix4x4.Frustum(off.x - extent, off.x + extent, off.y - extent, off.y + extent, near, 14f);
            // The layer named "Invisible" is added so objects hidden from the main view still
            // appear in the reflection. If no such layer exists, NameToLayer returns -1, and Max
            // falls back to layer 0.
            mirrorCam.cullingMask = main.cullingMask | (1 << Mathf.Max(0, LayerMask.NameToLayer("Invisible")));
            mirrorCam.enabled = true;
        }

        // ---------- Noname's hair ----------

        static string BaseName(string n)
        {
            // Everything from "(Clone)" onward is dropped and spaces are trimmed, so "Hair
            // (Clone)" becomes "Hair".
            int i = n.IndexOf("(Clone)");
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        static bool IsGameHairRoot(Transform t)
        {
            string n = BaseName(t.name);
            // The test is an exact match on the stripped name, so a name that only contains a
            // listed name doesn't count.
            foreach (string h in GameHairNames) if (n == h) return true;
            return false;
        }

        // Costumes that dress the noname their own way keep their own hair:
        // the sewer king's crown, and a bare chest without a shirt.
        static string KeepsOwnLook(GameObject clone)
        {
            // The search includes inactive children, so a crown that is present but hidden still
            // counts. The result is a short reason string, or null when nothing applies.
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                if (t.name.Contains("TrashCrown")) return "the sewer king's crown";
            // Only each renderer's first shared material is checked, and only materials with a
            // _Layer_1_Color property count as layered outfits.
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r != null ? r.sharedMaterial : null;
                if (m == null || !m.HasProperty("_Layer_1_Color")) continue;
                if ((m.name ?? "").StartsWith("Face")) continue; // eyebrows aren't a costume
                bool chestY = false, shirt = false;
                // Texture slots 0 through 9 are scanned. Slots that are missing or hold no texture
                // are skipped.
                for (int i = 0; i <= 9; i++)
                {
                    string k = "_Layer_" + i + "_Texture";
                    if (!m.HasProperty(k)) continue;
                    Texture tex = m.GetTexture(k);
                    if (tex == null) continue;
                    string tn = tex.name ?? "";
                    if (tn.Contains("Nipples") || tn.Contains("ChestHair")) chestY = true;
                    if (tn.Contains("Shirt") || tn.Contains("Buttonup") || tn.Contains("V-Neck")
                        || tn.Contains("Overalls") || tn.Contains("Hazmat")) shirt = true;
                }
                // A material counts as shirtless only when chest textures appear and none of the
                // listed top garments appear on that same material.
                if (chestY && !shirt) return "shirtless";
            }
            return null;
        }

        // The noname's hair-like pieces dyed neon, alternating two colors
        // material by material.
        void NonameHair(GameObject clone, SkinnedMeshRenderer body, System.Random rnd)
        {
            Color c0 = NeonHair[rnd.Next(NeonHair.Length)];
            // c1 is near-black half the time; otherwise it is another neon pick, which can equal
            // c0.
            Color c1 = rnd.NextDouble() < 0.5
                ? new Color(0.03f, 0.03f, 0.035f)
                : NeonHair[rnd.Next(NeonHair.Length)];
            int n = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // IsHairLike picks the candidates, and beards are excluded so they keep their
                // colour.
                if (r == null || !IsHairLike(r) || IsGameBeard(r)) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !mats[i].HasProperty("_BaseColor")) continue;
                    // Each material is cloned before tinting, so the asset shared with other
                    // characters keeps its colour.
                    mats[i] = new Material(mats[i]);
                    Color c = i % 2 == 0 ? c0 : c1;
                    // The original alpha is kept so transparent hair cards stay transparent.
                    c.a = mats[i].GetColor("_BaseColor").a;
                    mats[i].SetColor("_BaseColor", c);
                }
                // The array has to be assigned back, because sharedMaterials returns a copy.
                r.sharedMaterials = mats;
                // n counts renderers that passed the filter, even if none of their materials had a
                // _BaseColor.
                n++;
            }
            // The post-increment limits this log line to the first six calls.
            if (nonameLogged++ < 6) LoggerInstance.Msg($"Nightclub: noname - {n} hair piece(s) dyed neon");
        }

        // Beards, mustaches and chevrons keep their own color.
        static bool IsGameBeard(Renderer r)
        {
            // The renderer's name is combined with its parent's name, so a beard mesh under a
            // generically named renderer is still caught.
            string me = (r.name + " " + (r.transform.parent != null ? r.transform.parent.name : "")).ToLowerInvariant();
            return me.Contains("beard") || me.Contains("mustache") || me.Contains("moustache") || me.Contains("chevron");
        }

        // ---------- Club beats ----------
        // A riser and a downbeat impact, both rendered at runtime from TechnoTrack.
        // One-shots play on a child source of the music; on the bass source
        // they get a low-pass filter.
        void PlayDropSound(UnityEngine.AudioSource music, UnityEngine.AudioClip clip, float vol)
        {
            // Find looks only at direct children, so the "DropFx" source is reused on later calls
            // rather than duplicated.
            Transform t = music.transform.Find("DropFx");
            AudioSource s = t != null ? t.GetComponent<AudioSource>() : null;
            if (s == null)
            {
                var go = new GameObject("DropFx");
                go.transform.SetParent(music.transform, false);
                s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                // The child copies the music source's 3D settings, so one-shots sound from the
                // same place and fall off the same way.
                s.spatialBlend = music.spatialBlend;
                s.minDistance = music.minDistance;
                s.maxDistance = music.maxDistance;
                s.rolloffMode = music.rolloffMode;
                // The 320 Hz low-pass is added only when the child is first created under
                // clubBass.
                if (music == clubBass)
                {
                    var lp = go.AddComponent<AudioLowPassFilter>();
                    lp.cutoffFrequency = 320f;
                }
            }
            s.PlayOneShot(clip, vol);
        }

        static UnityEngine.AudioClip RiserClip()
        {
            // The riser is rendered once and cached statically, so later calls and scene reloads
            // reuse it.
            if (riserClip == null)
            {
                float[] s = TechnoTrack.RenderRiser(DropBuildSeconds);
                // The data is taken as mono at 32000 Hz, so the clip lasts s.Length / 32000
                // seconds.
                riserClip = UnityEngine.AudioClip.Create("Kontrollverlust_Riser", s.Length, 1, 32000, false);
                riserClip.SetData(s, 0);
                // This flag keeps the clip from being freed when unused assets are unloaded, which
                // would otherwise leave the cached reference pointing at a destroyed clip.
                riserClip.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            }
            return riserClip;
        }

        static UnityEngine.AudioClip ImpactClip()
        {
            if (impactClip == null)
            {
                // The impact follows the same render-once, mono 32 kHz pattern as the riser.
                float[] s = TechnoTrack.RenderImpact();
                impactClip = UnityEngine.AudioClip.Create("Kontrollverlust_Impact", s.Length, 1, 32000, false);
                impactClip.SetData(s, 0);
                impactClip.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            }
            return impactClip;
        }
    }
}
