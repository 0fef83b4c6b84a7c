/*
 * Builds and inspects mod-made interiors. A diagnostic probe logs a prefab's alignment point, node
 * tree and mesh extents along with the local player's right-hand setup, and a shot helper places a
 * close-up camera on a club person. The build helpers create cached materials and textures,
 * primitive blocks, decor, groups, lights, interaction zones and NPC seats. PrepareBuild must run
 * before them: it resolves the shader and sets floorLayer, interactLayer and building, which Mat,
 * Block, AddInteraction and AddNpcSeat read. MergeMeshes then collapses a finished root into one
 * renderer per material and shadow group.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Coordination;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
namespace SyroNor;
public partial class Core : MelonMod
{
    /// <summary>
    /// An empty path skips the prefab part and reports only the player. All output collects in one
    /// builder and is logged once at the end. An exception is appended to the same text, so
    /// whatever was gathered before it still gets logged.
    /// </summary>
    void GripProbe(string path)
    {
        var sb = new StringBuilder("PROBE " + (path == "" ? "(player)" : path) + ":\n");
        try
        {
            Transform nested = null;
            if (path != "")
            {
                var go = Resources.Load<GameObject>(path);
                // This early return logs only the short message, not the builder's header.
                if (go == null) { LoggerInstance.Msg("PROBE: nothing at Resources/" + path); return; }
                var weapon = UnityEngine.Object.Instantiate(go);
                // The instance is switched off right away and destroyed at the end, so it is only
                // inspected.
                weapon.SetActive(false);
                var eq = weapon.GetComponent<Il2CppScheduleOne.AvatarFramework.Equipping.AvatarEquippable>();
                nested = eq != null ? eq.AlignmentPoint : null;
                if (eq != null) sb.AppendLine($"  AvatarEquippable: hand {eq.Hand}, trigger '{eq.AnimationTrigger}' ({eq.TriggerType}), type {((object)eq).GetType().Name}");
                // When there is no AvatarEquippable alignment point, the first transform whose
                // name contains "Alignment" is used instead, searching inactive children too.
                if (nested == null)
                    foreach (var t in weapon.GetComponentsInChildren<Transform>(true))
                        if (t.name.Contains("Alignment")) { nested = t; break; }
                var root = weapon.transform;
                if (nested != null)
                {
                    // The alignment point's position and rotation are expressed in the weapon
                    // root's frame. Multiplying the unit axes by that rotation shows where its x,
                    // y and z point inside the root.
                    var rp = root.InverseTransformPoint(nested.position);
                    var rr = Quaternion.Inverse(root.rotation) * nested.rotation;
                    sb.AppendLine($"  AlignmentPoint '{nested.name}': pos in root {V(rp)}, rot in root {V(rr.eulerAngles)}; its axes in root: x {V(rr * Vector3.right)} y {V(rr * Vector3.up)} z {V(rr * Vector3.forward)}");
                }
                // Node hierarchy
                foreach (var t in weapon.GetComponentsInChildren<Transform>(true))
                    sb.AppendLine($"  node {NodePath(root, t)}  local pos {V(t.localPosition)} rot {V(t.localEulerAngles)} scale {V(t.localScale)}");
                // Mesh vertex extents in the grip frame
                var frame = nested != null ? nested : root;
                foreach (var mf in weapon.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    var vs = mf.sharedMesh.vertices;
                    var min = Vector3.positiveInfinity; var max = Vector3.negativeInfinity;
                    // Each vertex goes from mesh space to world space and then into the chosen
                    // frame. Min and max start at plus and minus infinity, so the first vertex
                    // sets both.
                    foreach (var v in vs) { var p = frame.InverseTransformPoint(mf.transform.TransformPoint(v)); min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                    sb.AppendLine($"  mesh {NodePath(root, mf.transform)} ({vs.Length} v): in AlignmentPoint space min {V(min)} max {V(max)}");
                }
                UnityEngine.Object.Destroy(weapon);
            }
            // The local player's hand: where the bone is, where the AlignmentPoint sits.
            var local = Player.Local;
            // The player, avatar and animator lookups each tolerate a missing link; the sections
            // below are simply skipped.
            var avatar = local != null ? local.Avatar : null;
            var anim = avatar != null ? avatar.GetComponentInChildren<Animator>(true) : null;
            if (anim != null)
            {
                var sb2 = new StringBuilder();
                foreach (var p in anim.parameters) sb2.Append(p.name).Append(' ').Append(p.type).Append(", ");
                sb.AppendLine("  player animator parameters: " + sb2);
                for (int i = 0; i < anim.layerCount; i++) sb.AppendLine($"  layer {i}: {anim.GetLayerName(i)} weight {anim.GetLayerWeight(i):F2}");
            }
            if (avatar != null)
            {
                // A hand bone is only available from a humanoid animator. Without one, the
                // alignment-point line is left out.
                Transform bone = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.RightHand) : null;
                var ap = avatar.RightHandAlignmentPoint;
                var hc = avatar.RightHandContainer;
                if (bone != null && ap != null) sb.AppendLine($"  RightHandAlignmentPoint {NodePath(avatar.transform, ap)}: in hand bone space pos {V(bone.InverseTransformPoint(ap.position))} rot {V((Quaternion.Inverse(bone.rotation) * ap.rotation).eulerAngles)}");
                if (hc != null) sb.AppendLine($"  RightHandContainer {NodePath(avatar.transform, hc)}");
            }
        }
        catch (Exception e) { sb.AppendLine($"  error: {e}"); }
        LoggerInstance.Msg(sb.ToString());
    }
    /// <summary>
    /// For example, V(new Vector3(1.23456f, 0, -2)) gives "(1.235, 0.000, -2.000)".
    /// </summary>
    static string V(Vector3 v) => $"({v.x:F3}, {v.y:F3}, {v.z:F3})";
    static Vector2 V(float x, float y) => new Vector2(x, y);
    /// <summary>
    /// Builds a slash path from just below root down to t, leaving out root's own name. For root R
    /// with child A and grandchild B, the result is "A/B". When t is root itself, the result is its
    /// own name. When root is not an ancestor, the path runs up to the top of the hierarchy.
    /// </summary>
    static string NodePath(Transform root, Transform t)
    {
        string p = t.name;
        while (t.parent != null && t != root) { t = t.parent; if (t != root) p = t.name + "/" + p; }
        return p;
    }
    // Close-up of a club person's hand (or face): finds them by name, sets up a camera shot
    // and starts the tour. Arg: "<name> <front|side|face>".
    void RemoteHandShot(string arg)
    {
        // The name match is a case-insensitive substring of sourceName, and the first club person
        // in list order with an animator wins.
        var parts = arg.Split(' ');
        if (parts.Length == 0 || current == null || current.Interior == null) return;
        ClubPerson target = null;
        foreach (var q in clubPeople)
            if (q.sourceName != null && q.sourceName.ToLowerInvariant().Contains(parts[0].ToLowerInvariant()) && q.an != null)
            { target = q; break; }
        if (target == null || target.handPoint == null || target.head == null)
        { LoggerInstance.Warning("handshot: nobody called " + parts[0]); return; }
        string mode = parts.Length > 1 ? parts[1] : "front";
        // Facing is taken from the left to the right upper point, flattened to horizontal, with
        // the animator's right axis as the fallback. The side vector is the cross product with up:
        // for fwd (1,0,0), side is (0,0,1).
        var fwd = target.rUp != null && target.lUp != null ? target.rUp.position - target.lUp.position : target.an.transform.right;
        fwd.y = 0; fwd.Normalize();
        var side = Vector3.Cross(fwd, Vector3.up).normalized;
        // In face mode the subject point sits 2 cm above the head and 8 cm to the side. Front,
        // side and any other mode use the hand point.
        var stand = mode == "face" ? target.head.position + Vector3.up * 0.02f + side * 0.08f : target.handPoint.position;
        // Side mode puts the camera 30 cm along fwd and 4 cm up. Every other mode puts it 32 cm
        // along side, 10 cm along fwd and 5 cm up.
        var cam = mode == "side" ? stand + fwd * 0.30f + Vector3.up * 0.04f
                                 : stand + side * 0.32f + fwd * 0.10f + Vector3.up * 0.05f;
        // Both points are stored relative to the current building's Origin, written to three
        // decimals in filmRole before StartTour is called.
        var camLocal = cam - current.Origin; var playerLocal = stand - current.Origin;
        filmRole = $"shot hand_{parts[0]}_{mode} {camLocal.x:F3} {camLocal.y:F3} {camLocal.z:F3} {playerLocal.x:F3} {playerLocal.y:F3} {playerLocal.z:F3}";
        StartTour(current);
    }
    void EnsureShader()
    {
        // The URP Lit shader is looked up by name first. If it is not found, the shader of a
        // temporary primitive's default material is used.
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            shader = probe.GetComponent<Renderer>().sharedMaterial.shader;
            UnityEngine.Object.Destroy(probe);
        }
    }
    /// <summary>
    /// Must run before building anything: it sets the shader, the two layers and the target
    /// building.
    /// </summary>
    void PrepareBuild(Building b)
    {
        EnsureShader();
        // The floor layer is whatever the ground under the door uses.
        floorLayer = 0;
        if (b.Door != null)
        {
            var at = b.Door.AccessPoint != null ? b.Door.AccessPoint.position : b.Door.transform.position;
            // The cast starts 1.5 m above the door's access point, or the door itself, and reaches
            // 10 m down. With no hit, floorLayer stays 0.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 10f))
                floorLayer = hit.collider.gameObject.layer;
            // The house door's interactable sits on the layer the interaction system uses.
            interactLayer = b.Door.IntObj.gameObject.layer;
        }
        else interactLayer = floorLayer;
        // The building is recorded for later calls; AddNpcSeat registers seats in its Seats list.
        building = b;
    }
    /// <summary>
    /// Textures are cached by file name. An entry whose texture was destroyed fails the Unity null
    /// check and is loaded again. A missing file returns null without caching, so it warns on every
    /// call.
    /// </summary>
    static Texture2D LoadTexture(string file)
    {
        if (textures.TryGetValue(file, out var t) && t != null) return t;
        using var s = ModAssets.Open(file);
        if (s == null) { MelonLogger.Warning("Missing texture: " + file); return null; }
        var bytes = ModAssets.ReadAll(s);
        // The 2×2 size is only a starting size; LoadImage resizes the texture to the image's
        // dimensions.
        t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        ImageConversion.LoadImage(t, bytes);
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 16;
        // Kept across scene loads because the cache outlives scenes.
        UnityEngine.Object.DontDestroyOnLoad(t);
        textures[file] = t;
        return t;
    }
    Material Mat(Color color, string texture = null, float tileX = 1, float tileY = 1,
                 float emission = 0, string emissionTexture = null, float smoothness = 0.15f, float metal = 0)
    {
        // Every parameter goes into the key, so identical requests share one Material. Changing a
        // returned material changes it for every object that uses it.
        string key = color + "|" + texture + "|" + tileX + "|" + tileY + "|" + emission + "|" + emissionTexture + "|" + smoothness + "|" + metal;
        if (materials.TryGetValue(key, out var m) && m != null) return m;
        m = new Material(shader);
        // Both the URP and the older property names are set, so the colour applies whichever
        // shader was found.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
        if (texture != null)
        {
            var t = LoadTexture(texture);
            if (t != null)
            {
                if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", t); m.SetTextureScale("_BaseMap", new Vector2(tileX, tileY)); }
                m.mainTexture = t;
                m.mainTextureScale = new Vector2(tileX, tileY);
            }
        }
        // Emission is only applied when it is above zero and the shader supports it. With an
        // emission map, the colour is white scaled by emission, so the map supplies the hue.
        // Otherwise the base colour is scaled: colour (1, 0.5, 0) with emission 2 gives RGB (2, 1,
        // 0).
        if (emission > 0 && m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            if (emissionTexture != null)
            {
                m.SetTexture("_EmissionMap", LoadTexture(emissionTexture));
                m.SetColor("_EmissionColor", Color.white * emission);
            }
            else m.SetColor("_EmissionColor", color * emission);
        }
        materials[key] = m;
        return m;
    }
    /// <summary>
    /// Solid geometry is placed on floorLayer and keeps the collider CreatePrimitive gives it.
    /// </summary>
    GameObject Block(Transform parent, string name, Vector3 pos, Vector3 size, Material mat,
                     PrimitiveType shape = PrimitiveType.Cube, float rotY = 0, float rotX = 0, float rotZ = 0)
    {
        var go = GameObject.CreatePrimitive(shape);
        go.name = name;
        go.layer = floorLayer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(rotX, rotY, rotZ);
        go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = mat;
        // LowPolyFor may swap the rendered mesh. The collider is a separate component and keeps
        // the primitive's shape.
        var lowMesh = LowPolyFor(shape, size);
        if (lowMesh != null) go.GetComponent<MeshFilter>().sharedMesh = lowMesh;
        return go;
    }
    // Decoration has no collider: never walk into a plate, a mug handle or a glass rim;
    // anything solid goes through Block().
    GameObject Decor(Transform parent, string name, Vector3 pos, Vector3 size, Material mat,
                     PrimitiveType shape = PrimitiveType.Cube, float rotY = 0, float rotX = 0, float rotZ = 0)
    {
        var go = Block(parent, name, pos, size, mat, shape, rotY, rotX, rotZ);
        // Destroy is deferred, so the collider still exists until the end of the frame.
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        return go;
    }
    Transform Group(Transform parent, string name, Vector3 pos, float rotY = 0)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(0, rotY, 0);
        return go.transform;
    }
    /// <summary>
    /// The light casts no shadows; range and intensity are taken as given.
    /// </summary>
    Light PointLight(Transform parent, Vector3 pos, Color color, float range, float intensity)
    {
        var go = new GameObject("Light");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = color;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        return l;
    }
    // Static text or a live getter (textNow), read again on every hover.
    void AddInteraction(GameObject go, string text, Action action, float range = 3f,
                        Func<string> blockedReason = null, bool allowWhileSitting = false,
                        Func<string> textNow = null)
    {
        // The hover handler re-evaluates the state every time. If blockedReason returns null, the
        // object is allowed. An empty string hides it as Disabled. Any other text is shown and the
        // state is Invalid. Kneeling, or sitting without allowWhileSitting, also gives Invalid.
        // For example, a reason of "Closed" shows "Closed" and cannot be activated.
        go.layer = interactLayer; // on the house's door, the game's interactable layer
        var io = go.AddComponent<InteractableObject>();
        io.MaxInteractionRange = range;
        io.SetMessage(text);
        io.onHovered.AddListener(Compat.ToUnityAction((Action)(() =>
        {
            string reason = blockedReason != null ? blockedReason() : null;
            io.SetMessage(reason ?? (textNow != null ? textNow() : text));
            // Hovering an object usable while sitting stamps lastSitHover with the current time.
            if (sitting && allowWhileSitting) lastSitHover = Time.time;
            io.SetInteractableState(reason == ""
                ? InteractableObject.EInteractableState.Disabled    // hidden
                : kneeling || (sitting && !allowWhileSitting) || reason != null
                    ? InteractableObject.EInteractableState.Invalid // visible, not activatable
                    : InteractableObject.EInteractableState.Default);
        })));
        // Re-check at press time: the game ignores OnHovered-time disabling.
        io.onInteractStart.AddListener(Compat.ToUnityAction((Action)(() =>
        {
            // Only the hidden case, an empty reason, stops the action here. A non-empty reason,
            // kneeling or sitting is not tested again at press time.
            if (blockedReason != null && blockedReason() == "") return;
            action();
        })));
    }
    /// <summary>
    /// Creates an invisible interaction volume. The cube keeps its box collider for hover
    /// detection, while its renderer and mesh are removed at once so nothing draws. AddInteraction
    /// then moves it to interactLayer.
    /// </summary>
    GameObject Zone(Transform parent, string name, Vector3 pos, Vector3 size, string text, Action action, float range = 3f)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
        AddInteraction(go, text, action, range, null, false, null);
        return go;
    }
    // Box-project a mesh's UVs in metres (in root space) so a repeating texture keeps its
    // proportions on any face.
    static void MeterUV(GameObject go, Transform root, float tileW, float tileH)
    {
        // Works on a copy of the shared mesh, so other objects using the same primitive mesh keep
        // their UVs.
        var f = go.GetComponent<MeshFilter>();
        if (f == null || f.sharedMesh == null) return;
        var mesh = UnityEngine.Object.Instantiate(f.sharedMesh);
        var v = mesh.vertices;
        var n = mesh.normals;
        var uv = new UnityEngine.Vector2[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            // Position and normal are taken into root space, so tiling lines up across separate
            // objects under the same root.
            var p = root.InverseTransformPoint(go.transform.TransformPoint(v[i]));
            var wn = root.InverseTransformDirection(go.transform.TransformDirection(n[i]));
            // Each vertex is projected along the dominant axis of its normal, with x winning ties
            // and then z. For example, with tileW 2 and tileH 1, a vertex at (0.5, 3, 4) on an
            // x-facing face gets UV (2, 3).
            float ax = Mathf.Abs(wn.x), ay = Mathf.Abs(wn.y), az = Mathf.Abs(wn.z);
            if (ax >= ay && ax >= az) uv[i] = new UnityEngine.Vector2(p.z / tileW, p.y / tileH);         // X-facing
            else if (az >= ay) uv[i] = new UnityEngine.Vector2(p.x / tileW, p.y / tileH);               // Z-facing
            else uv[i] = new UnityEngine.Vector2(p.x / tileW, p.z / tileH);                             // top and bottom
        }
        mesh.uv = uv;
        f.sharedMesh = mesh;
    }
    /// <summary>
    /// Converts 0–255 channels to Unity's 0–1 range. Rgb(255, 128, 0) gives (1, 0.502, 0) with
    /// alpha 1.
    /// </summary>
    static Color Rgb(int r, int g, int b)
    {
        return new Color(r / 255f, g / 255f, b / 255f);
    }
    Material MatTex(string key, Color tint, Texture2D texture, float tileX, float tileY, float smoothness = 0.15f)
    {
        // The texture object is not part of the key, so callers must pass a key that tells
        // textures apart. The same key and parameters return the first material that was made.
        string mkey = "tex|" + key + "|" + tint + "|" + tileX + "|" + tileY + "|" + smoothness;
        if (materials.TryGetValue(mkey, out var m) && m != null) return m;
        m = new Material(shader);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
        if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (texture != null)
        {
            if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", texture); m.SetTextureScale("_BaseMap", new Vector2(tileX, tileY)); }
            m.mainTexture = texture;
            m.mainTextureScale = new Vector2(tileX, tileY);
        }
        materials[mkey] = m;
        return m;
    }
    // Procedural brick: a 256px tiling texture with 64px-wide bricks in 32px courses and 3px
    // mortar joints, each brick slightly varied in shade.
    static Texture2D BrickTexture(string key, Color brick, Color mortar)
    {
        // Cached under its key like file textures. The random generator is seeded from the key's
        // hash.
        if (textures.TryGetValue(key, out var t) && t != null) return t;
        const int S = 256, bw = 64, row = 32;
        var pix = new Color32[S * S];
        var rnd = new System.Random(key.GetHashCode());
        // The grid is 8 courses with 5 shade slots per course, indexed band × 5 + col. With S 256
        // and bw 64, col only takes the values 0 to 3.
        var level = new float[S / row * 5];
        for (int i = 0; i < level.Length; i++) level[i] = 0.82f + (float)rnd.NextDouble() * 0.30f;
        for (int y = 0; y < S; y++)
        {
            // Odd courses shift by half a brick. For example, y 40 is band 1 with an offset of 32.
            // At x 10, (10 + 32) mod 64 is 42, which is not mortar, so that pixel is brick with
            // shade level[5] jittered by ±5%.
            int band = y / row, off = band % 2 == 0 ? 0 : bw / 2;
            for (int x = 0; x < S; x++)
            {
                int col = (x + off) % S / bw;
                // A joint covers the first 3 pixel rows of each course and the first 3 columns of
                // each brick.
                bool mortarPx = (y % row) < 3 || (x + off) % bw < 3;
                Color c = mortarPx ? mortar
                    : brick * (level[band * 5 + col] * (0.95f + (float)rnd.NextDouble() * 0.10f));
                // Multiplying the colour scales alpha too, so brick pixels are forced opaque.
                // Mortar keeps the alpha passed in.
                if (!mortarPx) c.a = 1f;
                pix[y * S + x] = c;
            }
        }
        t = new Texture2D(S, S, TextureFormat.RGBA32, true);
        t.SetPixels32(pix);
        // Apply(true) builds the mipmaps used by trilinear filtering.
        t.Apply(true);
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        UnityEngine.Object.DontDestroyOnLoad(t);
        textures[key] = t;
        return t;
    }
    // An NPC seat: an AvatarSeat whose sitting and access point sit at the given hip position,
    // registered in the building's Seats list.
    AvatarSeat AddNpcSeat(Transform parent, Vector3 localHips, float yaw)
    {
        // Needs PrepareBuild to have set building. The sitting point sits at the seat's origin and
        // doubles as the access point, with yaw turning the whole seat.
        var go = new GameObject("NPCSeat");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localHips;
        go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        var sitting = new GameObject("SittingPoint");
        sitting.transform.SetParent(go.transform, false);
        var seat = go.AddComponent<AvatarSeat>();
        seat.SittingPoint = sitting.transform;
        seat.AccessPoint = sitting.transform;
        building.Seats.Add(seat);
        return seat;
    }
    // Merges the building's meshes into one mesh per material and shadow setting (and per cell
    // when perf.merge_cell is set); returns the number of merged groups.
    int MergeMeshes(Transform root, Building b)
    {
        // The group key is the material's instance ID × 2 plus 1 when the renderer casts shadows.
        // Shadow-casting and non-casting uses of one material therefore merge separately.
        var groups = new Dictionary<long, List<CombineInstance>>();
        var mats = new Dictionary<long, Material>();
        var shadows = new Dictionary<long, bool>();
        var toRoot = root.worldToLocalMatrix;
        // Optional spatial split, so each cell's merged mesh culls on its own.
        float cell = Tune("perf.merge_cell", 0f);
        // Triangle counts per object name; [see-through] marks transparent materials.
        var tris = new Dictionary<string, long>();
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || mr.sharedMaterial == null) continue;
            bool keep = false;
            // Renderers under any DontMerge transform keep their own components and stay out of
            // the merge.
            foreach (var dm in b.DontMerge) if (dm != null && mr.transform.IsChildOf(dm)) keep = true;
            if (keep) continue;
            var m = mr.sharedMaterial;
            bool cast = mr.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off;
            long key = ((long)m.GetInstanceID()) * 2 + (cast ? 1 : 0);
            if (cell > 0.5f)
            {
                var c = root.InverseTransformPoint(mr.bounds.center);
                // The cell indices wrap at 64 and pack into 4096 slots. With cell 4 and a centre
                // at (10, y, -3): floor(2.5) is 2, and floor(-0.75) is -1, which masks to 63. The
                // result is 2 × 64 + 63 = 191.
                key = key * 4096 + ((Mathf.FloorToInt(c.x / cell) & 63) * 64 + (Mathf.FloorToInt(c.z / cell) & 63));
            }
            // Trailing digits, spaces and parentheses are trimmed so copies count together: "Chair
            // (12)" becomes "Chair". A render queue of 3000 or more marks the material as
            // transparent.
            string part = mr.name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', ' ', '(', ')') + (m.renderQueue >= 3000 ? " [see-through]" : "");
            tris.TryGetValue(part, out var prev);
            tris[part] = prev + MeshTris(mf.sharedMesh);
            if (!groups.TryGetValue(key, out var list))
            {
                groups[key] = list = new List<CombineInstance>();
                mats[key] = m;
                shadows[key] = cast;
            }
            // Each mesh is baked into root space, since the merged object sits under root with an
            // identity local transform.
            list.Add(new CombineInstance { mesh = mf.sharedMesh, transform = toRoot * mr.transform.localToWorldMatrix });
            // Only the renderer and filter are removed; the original objects and any colliders on
            // them stay.
            UnityEngine.Object.DestroyImmediate(mr);
            UnityEngine.Object.DestroyImmediate(mf);
        }
        foreach (var g in groups)
        {
            // 32-bit indices let a merged group exceed 65,535 vertices.
            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.CombineMeshes(g.Value.ToArray(), true, true);
            mesh.RecalculateBounds();
            var m = mats[g.Key];
            var go = new GameObject("Merged_" + m.name);
            go.layer = floorLayer;
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr2 = go.AddComponent<MeshRenderer>();
            mr2.sharedMaterial = m;
            if (!shadows[g.Key]) mr2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // What the house costs, with the biggest named offenders.
        var sorted = new List<KeyValuePair<string, long>>(tris);
        // Sorted by descending triangle count. The log lists at most 15 names, in whole thousands,
        // so 1,999 triangles shows as 1k.
        sorted.Sort((x, y) => y.Value.CompareTo(x.Value));
        long total = 0;
        foreach (var kv in sorted) total += kv.Value;
        var msg = new StringBuilder($"{b.GameName}: {total / 1000} k triangles merged (cell {cell:F0} m), most: ");
        for (int i = 0; i < sorted.Count && i < 15; i++) msg.Append($"{sorted[i].Key} {sorted[i].Value / 1000}k, ");
        LoggerInstance.Msg(msg.ToString());
        // Returns the number of merged renderers created, one per group key.
        return groups.Count;
    }
}
