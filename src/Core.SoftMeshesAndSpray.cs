/*
 * Builds cached procedural meshes (small UV spheres and capsules, and rounded-edge panels) plus
 * the child objects that show them or carry box colliders, and runs a spray-paint canvas and a
 * dev-mode tour. A spray canvas is made once per id in sprayStore, with its pixel buffer filled
 * from a PNG in the user data folder. StartSpray sets the shared spray field and moves the camera
 * in front of the canvas. While openUi is "spray", UpdateSpray bakes brush dots into that buffer
 * and uploads it to the texture only when sprayDirty is set. EndSpray releases the camera and, if
 * anything was painted, saves the PNG and removes one can.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SyroNor;

public partial class Core : MelonMod
{
    // Picks a cached low-poly stand-in for small spheres and capsules; null keeps the engine mesh.
    private static Mesh LowPolyFor(PrimitiveType shape, Vector3 size)
    {
        // A tuning value below 0.5 turns the low-poly swap off, so every caller keeps the engine
        // mesh.
        if (Tune("perf.lowpoly", 1f) < .5f) return null;
        // d is the largest world extent; a capsule's y scale is doubled because Unity's capsule
        // primitive is two units tall. For example, a capsule of size (0.05, 0.1, 0.05) gives d =
        // 0.2 and RoundMesh(14, 0, 4), while a sphere of size 0.2 gives RoundMesh(14, 9, 0).
        var d = Mathf.Max(Mathf.Abs(size.x), Mathf.Max(
            Mathf.Abs(size.y) * (shape == PrimitiveType.Capsule ? 2 : 1), Mathf.Abs(size.z)));
        if (shape == PrimitiveType.Sphere) // an equator-exact stand-in for the engine's icosphere
            return d < 0.03f ? RoundMesh(8, 5, 0) : d < 0.35f ? RoundMesh(14, 9, 0) : d < 1f ? RoundMesh(20, 13, 0) : null;
        if (shape == PrimitiveType.Capsule) // the rounded caps take the extra rings
            return d < 0.1f ? RoundMesh(8, 0, 2) : d < 0.9f ? RoundMesh(14, 0, 4) : null;
        return null;
    }

    // A UV sphere or capsule built from latitude rings, cached by its segment counts.
    private static Mesh RoundMesh(int seg, int rings, int capRings)
    {
        var key = seg + "|" + rings + "|" + capRings;
        // The != null test also catches a cached mesh that Unity has since destroyed, which is
        // then rebuilt under the same key.
        if (lowPolyMeshes.TryGetValue(key, out var mesh) && mesh != null) return mesh;
        var pole = new List<float>(); var shaft = new List<float>();
        // A capsule is two hemispheres: pole angles 0..π/2 raised by 0.5, then π/2..π lowered by
        // 0.5, so the ring at π/2 appears twice and the gap between the copies forms the straight
        // shaft. With capRings 2 that gives six rings and a total height of 2, radius 0.5.
        if (capRings > 0)
        {
            for (var i = 0; i <= capRings; i++) { pole.Add(Mathf.PI / 2 * i / capRings); shaft.Add(.5f); }
            for (var i = capRings; i <= 2 * capRings; i++) { pole.Add(Mathf.PI / 2 * i / capRings); shaft.Add(-.5f); }
        }
        else for (var i = 0; i <= rings; i++) { pole.Add(Mathf.PI * i / rings); shaft.Add(0); }
        var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        // Each ring has seg + 1 vertices, the last repeating the first at angle 2π, so the u
        // coordinate can run 0..1 without wrapping; the pole rings collapse to coincident points.
        for (var s = 0; s < pole.Count; s++)
            for (var i = 0; i <= seg; i++)
            {
                var a = 2 * Mathf.PI * i / seg;
                var p = pole[s];
                // Cos(p) is the y component, so pole angle 0 is the top and the first ring sits
                // highest; v runs from 1 there down to 0.
                var dir = new Vector3(Mathf.Sin(p) * Mathf.Cos(a), Mathf.Cos(p), Mathf.Sin(p) * Mathf.Sin(a));
                v.Add(dir * .5f + new Vector3(0, shaft[s], 0)); n.Add(dir);
                uv.Add(new Vector2((float)i / seg, 1 - (float)s / (pole.Count - 1)));
            }
        for (var s = 0; s < pole.Count - 1; s++)
            for (var i = 0; i < seg; i++)
            {
                // a and b are neighbours on ring s, c and d the vertices right below them on ring
                // s + 1, using the row stride seg + 1.
                var a = s * (seg + 1) + i; var b = a + 1; var c = a + seg + 1; var d = c + 1;
                t.Add(a); t.Add(b); t.Add(c);
                t.Add(b); t.Add(d); t.Add(c);
            }
        // The quad winding above is not checked by hand; FixWinding turns each triangle to match
        // the outward normals afterwards.
        FixWinding(v, n, t);
        mesh = new Mesh(); mesh.name = "LowPoly_" + key;
        mesh.vertices = v.ToArray(); mesh.normals = n.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = t.ToArray();
        mesh.RecalculateBounds();
        lowPolyMeshes[key] = mesh; return mesh;
    }

    // A visual-only child using the cached soft box mesh.
    private GameObject Soft(Transform parent, string name, Vector3 pos, Vector3 size,
        float radius, Material mat, float bulge = 0f, float rotX = 0f, float rotY = 0f, float rotZ = 0f,
        int arc = 0)
    {
        var g = new GameObject(name); g.layer = floorLayer;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localRotation = Quaternion.Euler(rotX, rotY, rotZ);
        g.AddComponent<MeshFilter>().sharedMesh = SoftBoxMesh(size, radius, bulge, arc);
        g.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return g;
    }

    // A solid box collider child.
    private void SolidBox(Transform parent, Vector3 pos, Vector3 size)
    {
        // Collider only, with no renderer, so it blocks movement without being drawn.
        var g = new GameObject("Solid"); g.layer = floorLayer;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Orients each triangle so the cross product of its edges points the same way as the sum of
    /// its three vertex normals, swapping the second and third index when they disagree. Degenerate
    /// triangles give a zero cross product and are left as they are; a trailing partial triangle is
    /// ignored.
    /// </summary>
    private static void FixWinding(List<Vector3> v, List<Vector3> n, List<int> t)
    {
        for (var i = 0; i + 2 < t.Count; i += 3)
        {
            var cross = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
            if (Vector3.Dot(cross, n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) < 0)
            { var j = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = j; }
        }
    }

    // A flat panel whose front edge has rounded corners, extruded sideways by thick; cached by its dimensions.
    private static Mesh RoundedPanelMesh(float depth, float height, float thick, float radius)
    {
        // Dimensions are rounded to three decimals in the key, so sizes that round the same share
        // one mesh.
        var key = "panel|" + depth.ToString("0.000") + "|" + height.ToString("0.000")
            + "|" + thick.ToString("0.000") + "|" + radius.ToString("0.000");
        if (softMeshes.TryGetValue(key, out var reusable) && reusable != null) return reusable;
        // The corner radius is capped at 99% of the smaller of depth and half the height so the
        // two arcs neither meet nor pass the back edge; e.g. depth 0.3, height 0.4, radius 0.5
        // gives r = 0.198.
        var r = Mathf.Min(radius, Mathf.Min(depth, height / 2) * 0.99f);
        // The profile lies in (depth, height): it starts at the back-bottom origin, sweeps the
        // lower front corner from -90° to 0°, climbs the straight front edge, sweeps the upper
        // corner from 0° to 90° and ends at the back top, 20 points in all.
        var ring = new List<Vector2>();
        ring.Add(new Vector2(0, 0));
        for (var i = 0; i <= 8; i++)
        {
            float a = -Mathf.PI / 2 + Mathf.PI / 2 * i / 8, cv = depth - r, cy = r;
            ring.Add(new Vector2(cv + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r));
        }
        for (var i = 0; i <= 8; i++)
        {
            float a = Mathf.PI / 2 * i / 8, cv = depth - r, cy = height - r;
            ring.Add(new Vector2(cv + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r));
        }
        ring.Add(new Vector2(0, height));

        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var t = new List<int>();
        // The profile is convex, so a fan from its centroid covers each end cap without overlap.
        var centroid = Vector2.zero;
        foreach (var p in ring) centroid += p;
        centroid /= ring.Count;
        // The two caps sit at x = ±thick/2 with profile depth mapped to z and height to y; each
        // gets its own hub vertex and flat ±X normals, and the modulo closes the fan back to the
        // first point.
        foreach (var side in new[] { -1f, 1f })
        {
            var c = v.Count;
            v.Add(new Vector3(side * thick / 2, centroid.y, centroid.x));
            n.Add(new Vector3(side, 0, 0));
            foreach (var p in ring) { v.Add(new Vector3(side * thick / 2, p.y, p.x)); n.Add(new Vector3(side, 0, 0)); }
            for (var i = 0; i < ring.Count; i++)
            {
                var a = c + 1 + i; var b = c + 1 + ((i + 1) % ring.Count);
                if (side > 0) { t.Add(c); t.Add(b); t.Add(a); }
                else { t.Add(c); t.Add(a); t.Add(b); }
            }
        }
        // Each profile edge becomes a separate four-vertex quad so its normal stays flat, giving
        // hard edges even around the arcs.
        for (var i = 0; i < ring.Count; i++)
        {
            Vector2 p0 = ring[i], p1 = ring[(i + 1) % ring.Count];
            var e = p1 - p0;
            // (0, -e.x, e.y) is perpendicular to the edge in the y-z plane and points outward for
            // this ring order; the first edge, from the origin along depth, gives (0, -1, 0) and
            // the closing back edge gives (0, 0, -1).
            Vector3 edgeNormal = new Vector3(0, -e.x, e.y).normalized;
            var c = v.Count;
            v.Add(new Vector3(-thick / 2, p0.y, p0.x));
            v.Add(new Vector3(thick / 2, p0.y, p0.x));
            v.Add(new Vector3(-thick / 2, p1.y, p1.x));
            v.Add(new Vector3(thick / 2, p1.y, p1.x));
            for (var j = 0; j < 4; j++) n.Add(edgeNormal);
            t.Add(c); t.Add(c + 2); t.Add(c + 1);
            t.Add(c + 1); t.Add(c + 2); t.Add(c + 3);
        }
        FixWinding(v, n, t);
        // Unlike RoundMesh, the panel has no UVs.
        var mesh = new Mesh(); mesh.name = "Panel_" + key;
        mesh.vertices = v.ToArray(); mesh.normals = n.ToArray(); mesh.triangles = t.ToArray();
        mesh.RecalculateBounds();
        softMeshes[key] = mesh;
        return mesh;
    }

    // One visual-only GameObject for RoundedPanelMesh.
    private GameObject RoundedPanel(Transform parent, string name, Vector3 pos, float yaw, float depth,
        float height, float thick, float radius, Material mat)
    {
        var g = new GameObject(name); g.layer = floorLayer;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        g.AddComponent<MeshFilter>().sharedMesh = RoundedPanelMesh(depth, height, thick, radius);
        g.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return g;
    }

    // A canvas the player paints on with the spray can. onStart/onEnd run when painting starts and ends.
    private SprayCanvas BuildSprayCanvas(Transform r, string id, string fileName, Vector3 center,
        float width, float height, int texW, int texH, float maxCameraDistance,
        Action onStart = null, Action onEnd = null, bool hideWithoutSpray = false, float yaw = 0)
    {
        // Texture and pixel buffer are built once per id and kept across scene loads, so later
        // builds reuse the same painting and only refresh the settings below.
        if (!sprayStore.TryGetValue(id, out var c))
        {
            c = new SprayCanvas { id = id, file = Path.Combine(MelonEnvironment.UserDataDirectory, fileName), w = texW, h = texH };
            c.tex = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
            c.tex.wrapMode = TextureWrapMode.Clamp;
            c.tex.filterMode = FilterMode.Bilinear;
            Object.DontDestroyOnLoad(c.tex);
            c.pix = new Color32[texW * texH];
            // If the file is missing, the wrong size or unreadable, the buffer stays at its
            // default fully transparent pixels before the first upload.
            LoadSprayPainting(c);
            c.tex.SetPixels32(c.pix); c.tex.Apply(false);
            sprayStore[id] = c;
        }
        // Overwritten on every build, so the most recent call's distance and callbacks apply.
        c.maxCameraDistance = maxCameraDistance;
        c.onStart = onStart; c.onEnd = onEnd;

        // Transparent material showing the painting.
        var mat = new Material(shader);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.25f);
        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1);
        mat.SetOverrideTag("RenderType", "Transparent");
        // Depth writes are off so the painting does not hide what is drawn behind it.
        mat.SetInt("_SrcBlend", 5); mat.SetInt("_DstBlend", 10); mat.SetInt("_ZWrite", 0);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.renderQueue = 3000;
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", c.tex);
        mat.mainTexture = c.tex;

        var node = Group(r, "SprayWall_" + id, center, yaw);
        var quad = Decor(node, "SprayCanvas_" + id, Vector3.zero, new Vector3(width, height, 1), mat,
            PrimitiveType.Quad, 0, 0, 0);
        c.quad = quad.transform;
        // sprayCanvas holds only the quad of the most recently built canvas.
        sprayCanvas = c.quad;
        building.DontMerge.Add(c.quad); // kept out of mesh merging
        var captured = c;
        // The click box sits 0.035 in front of the painted face. The last lambda returns null
        // while a can is held; otherwise it returns the hint text, or an empty string when
        // hideWithoutSpray is set.
        ClickZone(node, "SprayZone_" + id, new Vector3(0, 0, -0.035f), new Vector3(width, height, 0.04f),
            "Paint graffiti", () => StartSpray(captured),
            () => SprayCanEquipped() ? null : (hideWithoutSpray ? "" : "You need spray paint in your hand"),
            3.6f);
        return c;
    }

    // True when the player holds a spray paint can.
    private static bool SprayCanEquipped()
    {
        // With no inventory instance there is no equipped item, so this reports false.
        if (!PlayerSingleton<PlayerInventory>.InstanceExists) return false;
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        if (!(inv.isAnythingEquipped && inv.equippedSlot != null) || inv.equippedSlot.ItemInstance == null) return false;
        return inv.equippedSlot.ItemInstance.ID == "spraypaint";
    }

    private void StartSpray(SprayCanvas c)
    {
        // The same equip check as the click zone is repeated, because the can may have been put
        // away before the click lands.
        if (c == null || c.quad == null || !SprayCanEquipped() || Camera.main == null) return;
        spray = c;
        if (c.onStart != null) c.onStart();
        // Back off just far enough for the whole wall to fit the view.
        var tan = Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad);
        var aspect = Mathf.Max(0.5f, Camera.main.aspect);
        var room = c.quad.lossyScale.y * 0.5f + 0.12f; // wall half-extent + a small margin
        var roomX = c.quad.lossyScale.x * 0.5f + 0.12f;
        var dist = Mathf.Clamp(Mathf.Max(room / tan, roomX / (tan * aspect)), 0.7f, c.maxCameraDistance);
        var distDir = -c.quad.forward; // out of the painted face
        var pos = c.quad.position + distDir * dist - Vector3.up * 0.08f;
        OpenUi("spray", c.quad.position);
        PlayerSingleton<PlayerCamera>.Instance.OverrideTransform(pos,
            Quaternion.LookRotation(c.quad.position - pos), 0.5f, true);
        // Resetting sprayLastValid keeps the first stroke from joining a point left over from an
        // earlier session.
        sprayPainted = false; sprayLastValid = false;
    }

    private void EndSpray()
    {
        // The camera override is released before the null check, so it is undone even when no
        // canvas is active.
        if (PlayerSingleton<PlayerCamera>.InstanceExists)
            PlayerSingleton<PlayerCamera>.Instance.StopTransformOverride(0.4f, true, true);
        // spray is cleared first so UpdateSpray stops at once.
        var c = spray; spray = null;
        if (c == null) return;
        // sprayPainted is set only by SprayDot and ClearSpray, so opening and closing without
        // painting neither saves nor uses a can.
        if (sprayPainted)
        {
            SaveSprayPainting(c);
            // Painting uses up one can.
            try { if (PlayerSingleton<PlayerInventory>.InstanceExists)
                PlayerSingleton<PlayerInventory>.Instance.RemoveAmountOfItem("spraypaint", 1); }
            catch (Exception e) { LoggerInstance.Warning("Couldn't take the spray paint: " + e.Message); }

            // The bartender sometimes remarks on fresh paint in the toilet.
            if (c.id == "toilet" && bartenderSpeech != null && UnityEngine.Random.value < 0.6f)
                Say(bartenderSpeech, "Bud: \"I can smell the spray paint from here! ...Is it any good at least?\"", 5);
        }
        sprayPainted = false;
        if (c.onEnd != null) c.onEnd();
    }

    private void UpdateSpray()
    {
        var c = spray;
        if (openUi != "spray" || c == null || c.quad == null || Camera.main == null) return;
        // No painting while the pointer is near the bottom of the screen.
        var overGaragePanel = UnityEngine.Input.mousePosition.y < 120;
        // Releasing the button or entering that band breaks the stroke, so the next press starts a
        // fresh dot instead of a line.
        if (!UnityEngine.Input.GetMouseButton(0) || overGaragePanel) sprayLastValid = false;
        else
        {
            var ray = Camera.main.ScreenPointToRay(UnityEngine.Input.mousePosition);
            var plane = new Plane(c.quad.forward, c.quad.position);
            if (plane.Raycast(ray, out var dist))
            {
                var local = c.quad.InverseTransformPoint(ray.GetPoint(dist));
                // The quad's local coordinates span -0.5..0.5, so adding 0.5 maps them to 0..1
                // before scaling; local (0.25, -0.1) on a 512 × 256 canvas lands at (384, 102.4).
                // Hits off the quad fall outside the texture and are clipped in SprayDot.
                var px = new Vector2((local.x + 0.5f) * c.w, (local.y + 0.5f) * c.h);
                // The brush size is given for a 512-wide texture; a 1024-wide canvas doubles the
                // pixel radius.
                var radius = sprayBrush * c.w / 512f;
                if (sprayLastValid)
                {
                    // Fill the gap from the last point so fast strokes stay continuous.
                    var gap = Vector2.Distance(sprayLast, px);
                    // Dots are spaced at most 0.3 radius apart; a 30-pixel jump with radius 10
                    // gives 10 dots, starting one step past the previous point.
                    var steps = Mathf.Max(1, Mathf.CeilToInt(gap / (radius * 0.3f)));
                    for (var i = 1; i <= steps; i++) SprayDot(c, Vector2.Lerp(sprayLast, px, i / (float)steps), radius, SprayPalette[sprayColor]);
                }
                else SprayDot(c, px, radius, SprayPalette[sprayColor]);
                sprayLast = px; sprayLastValid = true;
            }
        }
        // All dots of the call are uploaded to the texture at once.
        if (sprayDirty) { sprayDirty = false; c.tex.SetPixels32(c.pix); c.tex.Apply(false); }
    }

    // A stroke bakes straight into the pixel buffer.
    private void SprayDot(SprayCanvas cv, Vector2 c, float radius, Color32 col)
    {
        // A soft core plus occasional droplets just outside it.
        var reach = Mathf.CeilToInt(radius * 1.6f);
        // The stamp box reaches 1.6 radius, clipped to the texture; a point entirely off the
        // canvas returns without marking anything.
        var x0 = Mathf.Max(0, (int)c.x - reach); var x1 = Mathf.Min(cv.w - 1, (int)c.x + reach);
        var y0 = Mathf.Max(0, (int)c.y - reach); var y1 = Mathf.Min(cv.h - 1, (int)c.y + reach);
        if (x0 > x1 || y0 > y1) return;
        var pix = cv.pix;
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
            {
                var dx = x - c.x; var dy = y - c.y;
                var t = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                float amt;
                // Inside the radius coverage falls from 0.32 at the centre to 0 at the edge;
                // between 1 and 1.6 radius each pixel has a 3.5% chance of a 0.85 droplet.
                if (t < 1) amt = (1 - t * t) * 0.32f;
                else if (t < 1.6f && UnityEngine.Random.value < 0.035f) amt = 0.85f;
                else continue;
                // Pixels are stored row by row with width cv.w, the same order SetPixels32 and
                // GetPixels32 use.
                var i = y * cv.w + x;
                var old = pix[i]; var oa = old.a / 255f;
                // Painting over the old pixel: on an empty pixel a centre dot gives a = 0.32 and k
                // = 1, so pure colour at alpha 81; a second dot there gives a ≈ 0.54 and k ≈ 0.6.
                // Byte casts truncate.
                var a = amt + oa * (1 - amt);
                // Guards the division by a.
                if (a <= 0) continue;
                var k = amt / a;
                pix[i] = new Color32((byte)(col.r * k + old.r * (1 - k)), (byte)(col.g * k + old.g * (1 - k)),
                    (byte)(col.b * k + old.b * (1 - k)), (byte)(a * 255));
            }
        sprayDirty = true; sprayPainted = true;
    }

    private void ClearSpray()
    {
        if (spray == null) return;
        // Marking the buffer painted makes EndSpray save it, where SaveSprayPainting checks
        // c.IsEmpty.
        for (var i = 0; i < spray.pix.Length; i++) spray.pix[i] = new Color32(0, 0, 0, 0);
        sprayDirty = true; sprayPainted = true;
    }

    private void LoadSprayPainting(SprayCanvas c)
    {
        try
        {
            if (!File.Exists(c.file)) return;
            var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2 × 2 placeholder to the file's own size, which is then
            // checked against the canvas.
            ImageConversion.LoadImage(loaded, File.ReadAllBytes(c.file));
            if (loaded.width != c.w || loaded.height != c.h) { Object.Destroy(loaded); return; }
            var px = loaded.GetPixels32();
            // The copy stops at the shorter of the two arrays.
            for (var i = 0; i < c.pix.Length && i < px.Length; i++) c.pix[i] = px[i];
            Object.Destroy(loaded);
        }
        catch (Exception e) { LoggerInstance.Warning("Couldn't read the graffiti painting: " + e.Message); }
    }

    private void SaveSprayPainting(SprayCanvas c)
    {
        try
        {
            // An empty canvas leaves no file behind, and the next load starts blank.
            if (c.IsEmpty) { if (File.Exists(c.file)) File.Delete(c.file); return; }
            var png = ImageConversion.EncodeToPNG(c.tex);
            // The encoded bytes are copied one by one into a plain byte[] before
            // File.WriteAllBytes takes them.
            var bytes = new byte[png.Length];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = png[i];
            File.WriteAllBytes(c.file, bytes);
        }
        catch (Exception e) { LoggerInstance.Warning("Couldn't save the graffiti painting: " + e.Message); }
    }

    private void UpdateTour()
    {
        // The same keys stop a running tour; tourIndex below zero means no tour is running.
        if (DevMode && (Input.GetKeyDown(KeyCode.F6) || Input.GetKeyDown(KeyCode.F7)))
        {
            if (tourIndex >= 0) { FinishTour("stopped with F6/F7"); return; }
            // F7 starts a focus-only pass.
            tourFocusOnly = Input.GetKeyDown(KeyCode.F7);
            if (current != null && current.Interior != null) StartTour(current);
            else LoggerInstance.Msg("TOUR: go inside a building first.");
        }
        if (tourIndex < 0) return;
        // Each frame adds its instantaneous frame rate, and the count lets the sum be averaged; a
        // zero frame time adds nothing but is still counted.
        tourFpsSum += Time.unscaledDeltaTime > 0 ? 1f / Time.unscaledDeltaTime : 0;
        tourFpsCount++;
        if (current == null) { FinishTour("the player left the building"); return; }
        // Progress runs every frame, while a new shot is taken only once Time.time reaches
        // tourNextAt.
        TourProgress();
        if (Time.time < tourNextAt) return;
        try { TourStep(); }
        catch (Exception e)
        {
            LoggerInstance.Warning("TOUR: " + e.Message);
            tourIndex++; tourFrame = 0; // skip the broken shot rather than wedging the tour
            if (tourIndex >= tourShots.Count) FinishTour("done");
        }
    }
}
