/*
 * Drives the cloned characters' eyes, builds small scene props, draws speech bubbles, toggles the
 * game HUD and exports a skeleton as a binary glTF file. SetCloneGaze stores a look-at point and a
 * short deadline on a clone's CloneLids. UpdateCloneEyes, run each frame, reads that state through
 * AimPupils and also runs blinking and sleep. Say adds entries to the shared bubbles list, and
 * DrawBubbles prunes and draws that list with GUI calls, so it belongs in an OnGUI pass.
 * ClickZone, Picture, SpriteMaterial and ReduceShadows create and adjust props, and ExportRig
 * writes one .glb per call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Compass;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace SyroNor;

public partial class Core : MelonMod
{
    // Given the clone's body root, find that clone's own CloneLids by checking which one's cached
    // lid transform lives under it.
    private void SetCloneGaze(Transform root, Vector3 target)
    {
        if (root == null) return;
        // The cache maps a body root to its lids. On a miss it scans for the first clone whose
        // first top-lid transform sits under root (IsChildOf also accepts root itself).
        if (!lidsByRoot.TryGetValue(root, out var l))
        {
            l = null;
            foreach (var c in cloneLids) if (c.top.Count > 0 && c.top[0] != null && c.top[0].IsChildOf(root)) { l = c; break; }
            lidsByRoot[root] = l;   // memoize misses too - they'd otherwise rescan all clones every frame
        }
        // A root with no lids was cached as null, so it returns here without another scan.
        if (l == null) return;
        l.lookAt = target;
        // The gaze lasts only 0.25 s, so a caller must repeat this at least that often to keep the
        // eyes on the target. After that AimPupils falls back to the idle direction.
        l.lookUntil = Time.time + 0.25f;
    }

    /// <summary>
    /// For each pupil this takes the idle direction from the stored local forward and may swap in
    /// the look-at direction. It then adds the saccade, replaces everything with a fixed tilt when
    /// stoned, clamps the result to the max angle from idle and slerps toward it.
    /// </summary>
    private static void AimPupils(CloneLids l)
    {
        if (Time.time > l.nextSaccade)
        {
            // A new saccade comes every 0.8–3 s. It has a 40% chance of being centred, otherwise a
            // random yaw of ±7° and pitch of ±3°.
            l.nextSaccade = Time.time + UnityEngine.Random.Range(0.8f, 3.0f);
            l.saccade = UnityEngine.Random.value < 0.4f ? Vector2.zero
                : new Vector2(UnityEngine.Random.Range(-7f, 7f), UnityEngine.Random.Range(-3f, 3f));
        }
        float maxAngleDeg = Tune("eyes.max_angle", 18f);
        for (int i = 0; i < l.pupilC.Count; i++)
        {
            Transform eye = l.pupilC[i], origin = l.origins[i];
            // The index i is shared by pupilC, origins, fwdLocal and pupilRest, so these lists
            // must stay parallel and of equal length.
            if (eye == null || origin == null || eye.parent == null) continue;
            Vector3 idle = eye.parent.TransformDirection(l.fwdLocal[i]).normalized;
            Vector3 t = idle;
            if (Time.time < l.lookUntil)
            {
                // The sqrMagnitude check needs the target at least 0.1 units from the eye before
                // normalizing. A dot of 0.2 allows up to about 78° from idle.
                Vector3 toT = l.lookAt - origin.position;
                // The look-at target is taken only if it lies within 0.2 (a dot
                // product) of the idle direction. Otherwise the eye stays on idle.
                if (toT.sqrMagnitude > 0.01f && Vector3.Dot(toT.normalized, idle) > 0.2f) t = toT.normalized;
            }
            // The saccade is applied after the look target, with yaw about the eye's up axis and
            // pitch about its right axis, so it jitters even a held gaze.
            t = Quaternion.AngleAxis(l.saccade.x, origin.up) * Quaternion.AngleAxis(-l.saccade.y, origin.right) * t;
            if (l.stoned)
            {
                // When stoned, the idle direction is tilted 24° about the horizontal axis across
                // it, and any gaze and saccade are dropped.
                Vector3 tangent = Vector3.Cross(Vector3.up, idle).normalized;
                t = Quaternion.AngleAxis(-24f, tangent) * idle;
            }
            // This clamps to eyes.max_angle from idle. With the default of 18, a target 30° off
            // ends up 18° off, and the stoned 24° tilt is also cut to 18°.
            t = Vector3.RotateTowards(idle, t, maxAngleDeg * Mathf.Deg2Rad, 0f);
            // The rest rotation is stored relative to the eye's parent, so the pupil follows head
            // movement before the gaze offset is applied.
            Quaternion restWorld = eye.parent.rotation * l.pupilRest[i];
            Quaternion target = Quaternion.FromToRotation(idle, t) * restWorld;
            // Smoothing uses 14 per second. At 60 fps each frame covers about 23% of the remaining
            // rotation, and Clamp01 stops a long frame from going past the target.
            eye.rotation = Quaternion.Slerp(eye.rotation, target, Mathf.Clamp01(Time.deltaTime * 14f));
        }
    }

    // Per-frame eye work for the clones: pupils follow a look-at target or idle saccades, lids blink.
    private void UpdateCloneEyes()
    {
        eyeRestMode = Mathf.RoundToInt(Tune("eyes.rest_mode", 1f));
        // The loop runs backwards so that RemoveAt does not skip the next clone.
        for (int i = cloneLids.Count - 1; i >= 0; i--)
        {
            CloneLids l = cloneLids[i];
            if (l.top.Count == 0 || l.top[0] == null) { cloneLids.RemoveAt(i); continue; }   // clone was destroyed
            // Game hides body parts with SetActive(false) rather than renderer.enabled, so gate on
            // activeInHierarchy too - otherwise a hidden civilian's eyes keep blinking and drifting.
            if (!l.top[0].gameObject.activeInHierarchy) continue;
            // FixPupilRest runs once per clone, and again whenever its stored restMode differs
            // from the current mode.
            if (l.pupilC.Count > 0 && (!l.restFixed || l.restMode != eyeRestMode)) FixPupilRest(l);
            // Sleeping clones keep their last pupil pose and only have their lids held shut.
            if (l.pupilC.Count > 0 && !l.asleep) AimPupils(l);

            if (l.asleep) { SetLids(l, 0f, 0f); continue; }   // keep a clone's eyes closed while it's asleep

            // Blink on the CPU clock: close for 0.12s, then reopen and wait 2-6s for the next blink.
            if (l.blinkEnd > 0f && Time.time > l.blinkEnd)
            {
                // A blinkEnd of zero means no blink is in progress. Reopening uses the clone's own
                // open amounts, not fully open.
                l.blinkEnd = 0f;
                SetLids(l, l.topOpen, l.bottomOpen);
                l.nextBlink = Time.time + UnityEngine.Random.Range(2.0f, 6.0f);
            }
            else if (l.blinkEnd == 0f && Time.time > l.nextBlink)
            {
                // This starts a blink. The continue returns at once, and the reopen happens on a
                // later frame once blinkEnd has passed.
                l.blinkEnd = Time.time + 0.12f;
                SetLids(l, 0f, 0f);
                continue;
            }
        }
    }

    /// <summary>
    /// Each source renderer that has a property block is matched to the clone renderer at the same
    /// relative path. The block is then copied, per material slot when there are several. If
    /// duplicate child names make the path ambiguous, the match goes to whatever Transform.Find
    /// returns.
    /// </summary>
    private static void CopyPropertyBlocks(GameObject source, GameObject clone)
    {
        try
        {
            var pb = new MaterialPropertyBlock();
            foreach (var sr in source.GetComponentsInChildren<Renderer>(true))
            {
                if (sr == null || !sr.HasPropertyBlock()) continue;
                // The source root's own renderer maps straight to the clone root, because its
                // relative path would be its own name, which Find would not resolve.
                var dstTr = sr.transform == source.transform ? clone.transform : clone.transform.Find(RelativePath(source.transform, sr.transform));
                var dst = dstTr != null ? dstTr.GetComponent<Renderer>() : null;
                if (dst == null) continue;
                // With zero or one material the whole-renderer block is copied. With, say, three
                // materials, slots 0–2 are each copied by index.
                int slots = Mathf.Max(1, sr.sharedMaterials.Length);
                for (int i = 0; i < slots; i++)
                {
                    // One block is reused, so it is cleared first to stop values leaking from the
                    // previous slot.
                    pb.Clear();
                    if (slots == 1) { sr.GetPropertyBlock(pb); dst.SetPropertyBlock(pb); }
                    else { sr.GetPropertyBlock(pb, i); dst.SetPropertyBlock(pb, i); }
                }
            }
        }
        catch { /* never let a clone create fail because propertyblock copying isn't supported */ }
    }

    /// <summary>
    /// This builds a slash-separated path below root without root's name. For example, R/Body/Head
    /// gives "Body/Head". If t is not under root, every ancestor up to the top is included.
    /// </summary>
    private static string RelativePath(Transform root, Transform t)
    {
        string p = t.name;
        for (Transform q = t.parent; q != null && q != root; q = q.parent) p = q.name + "/" + p;
        return p;
    }

    /// <summary>
    /// A cube primitive loses its renderer and mesh, leaving only its unit BoxCollider, so size
    /// sets the invisible hit box in parent space. AddInteraction then makes it clickable within
    /// range.
    /// </summary>
    private GameObject ClickZone(Transform parent, string name, Vector3 pos, Vector3 size, string text,
        Action action, Func<string> blockedReason, float range = 2.5f, bool allowWhileSitting = false,
        Func<string> textNow = null)
    {
        var z = GameObject.CreatePrimitive(PrimitiveType.Cube);
        z.name = name;
        z.transform.SetParent(parent, false);
        z.transform.localPosition = pos;
        z.transform.localScale = size;
        // DestroyImmediate removes the components in the same frame, so the zone never renders
        // even once.
        UnityEngine.Object.DestroyImmediate(z.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(z.GetComponent<MeshFilter>());
        AddInteraction(z, text, action, range, blockedReason, allowWhileSitting, textNow);
        return z;
    }

    /// <summary>
    /// The frame is a cube 0.024 deep, centred 0.012 out from the wall, with its front face at
    /// -0.024. The image quad sits 4 mm in front of that face. A 0.6 × 0.4 image with the default
    /// frame gives a 0.68 × 0.48 frame.
    /// </summary>
    private Transform Picture(Transform parent, string name, Vector3 wallPoint, float yaw, float width, float height,
        Material image, Material frame, float frameWidth = 0.04f)
    {
        var root = Group(parent, name, wallPoint, yaw);
        Decor(root, name + "Frame", new Vector3(0f, 0f, -0.012f),
            new Vector3(width + frameWidth * 2f, height + frameWidth * 2f, 0.024f), frame, PrimitiveType.Cube);
        Decor(root, name + "Image", new Vector3(0f, 0f, -0.028f), new Vector3(width, height, 1f), image,
            PrimitiveType.Quad);
        return root;
    }

    /// <summary>
    /// This returns null for a missing sprite or texture. Otherwise it builds a transparent,
    /// alpha-blended material on the shared shader, cropped to the sprite's rectangle.
    /// </summary>
    private Material SpriteMaterial(Sprite sprite)
    {
        if (sprite == null || sprite.texture == null) return null;
        var t = sprite.texture;
        var rect = sprite.textureRect;
        var m = new Material(shader);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.3f);
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);  // Transparent keeps the sprite's soft edges.
        m.SetOverrideTag("RenderType", "Transparent");
        // Standard alpha blending with depth writes off and render queue 3000 (the Transparent
        // queue) lets the sprite's faded edges blend over what is behind.
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = 3000;
        // Tiling and offset select the sprite's part of an atlas. A 128 × 128 sprite at (256, 0)
        // in a 1024 texture gives tiling 0.125 and offset (0.25, 0).
        var tiling = new Vector2(rect.width / t.width, rect.height / t.height);
        var offset = new Vector2(rect.x / t.width, rect.y / t.height);
        // Both _BaseMap and mainTexture are set, so shaders that read either name show the sprite.
        if (m.HasProperty("_BaseMap"))
        {
            m.SetTexture("_BaseMap", t);
            m.SetTextureScale("_BaseMap", tiling);
            m.SetTextureOffset("_BaseMap", offset);
        }
        m.mainTexture = t;
        m.mainTextureScale = tiling;
        m.mainTextureOffset = offset;
        return m;
    }

    /// <summary>
    /// This turns off shadow casting for small renderers, using the product of the longest and
    /// middle bounds sizes. Renderers with a solid (non-trigger) collider are left as they are.
    /// </summary>
    private static void ReduceShadows(Transform root)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var bc = r.GetComponent<Collider>();
            if (bc != null && !bc.isTrigger) continue;
            var s = r.bounds.size;
            float longest = Mathf.Max(new[] { s.x, s.y, s.z });
            // Sum minus longest minus shortest leaves the middle size. A 1.0 × 0.5 × 0.1 box
            // scores 0.5 and loses its shadow, while a 2 × 1 × 0.1 box scores 2 and keeps it.
            float others = s.x + s.y + s.z - longest - Mathf.Min(new[] { s.x, s.y, s.z });
            if (longest * others > 0.8f) continue;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }


    private void Say(Transform anchor, string text, float seconds)
    {
        // Each anchor has at most one bubble, and a new line replaces the old one.
        bubbles.RemoveAll(x => x.anchor == anchor);
        // The lifetime is seconds plus 2.5 plus 0.03 per character beyond 30. A 50-character line
        // said for 3 s lasts 3 + 2.5 + 0.6 = 6.1 s.
        bubbles.Add(new Bubble
        {
            anchor = anchor,
            text = text,
            until = Time.time + seconds + 2.5f + Mathf.Max(0f, text.Length - 30) * 0.03f,
        });
    }

    // Bubbles would otherwise show through walls. A ray from the camera to just below the anchor
    // hides the bubble when something solid is in the way; glass, windows, panes, the speaker's
    // own colliders and the invisible hover boxes (ClickZone, Zone) don't count.
    private static bool SpeakerVisible(Vector3 from, Transform anchor)
    {
        Vector3 to = anchor.position - Vector3.up * 0.45f;
        Vector3 dir = to - from;
        float dist = dir.magnitude;
        // Within 0.5 units the speaker always counts as visible.
        if (dist < 0.5f) return true;
        Transform own = anchor.parent;   // the world holder this speaker's collider lives under
        // The ray stops 0.3 short of the target so it does not hit the speaker's own body, and it
        // ignores triggers. RaycastAll returns hits unordered, so any single blocking hit hides
        // the bubble.
        var hits = Physics.RaycastAll(from, dir / dist, dist - 0.3f, ~0, UnityEngine.QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            var h = hits[i];
            // Hits within 0.35 of the camera are ignored, so colliders right around the camera do
            // not hide bubbles.
            if (h.distance < 0.35f || h.collider == null) continue;
            var t = h.collider.transform;
            if (own != null && t.IsChildOf(own)) continue;
            string n = t.name.ToLowerInvariant();
            if (n.Contains("glass") || n.Contains("window") || n.Contains("pane")) continue;
            var r = h.collider.GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null && r.sharedMaterial.name.ToLowerInvariant().Contains("glass")) continue;
            // A collider with no renderer but an InteractableObject is taken as a hover box and
            // let through.
            if (r == null && h.collider.GetComponent<Il2CppScheduleOne.Interaction.InteractableObject>() != null) continue;
            return false;
        }
        return true;
    }

    private void DrawBubbles()
    {
        // Pruning happens only when bubbles exist. While the camera or current is missing, entries
        // are pruned but nothing is drawn.
        if (bubbles.Count == 0) return;
        bubbles.RemoveAll(x => x.anchor == null || Time.time > x.until);
        var cam = Camera.main;
        if (cam == null || current == null) return;
        if (bubbleStyle == null)
        {
            bubbleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            bubbleStyle.normal.textColor = Color.white;
        }
        var cp = cam.transform.position;
        // Sorting a copy leaves the stored order alone. Drawing farthest first lets nearer bubbles
        // overlap farther ones.
        var list = new List<Bubble>(bubbles);
        list.Sort((x, y) => (y.anchor.position - cp).sqrMagnitude.CompareTo((x.anchor.position - cp).sqrMagnitude)); // draw back to front
        const int baseFontSize = 22;
        Color keep = GUI.color;
        for (int i = 0; i < list.Count; i++)
        {
            Bubble b = list[i];
            var wp = b.anchor.position;
            var dist = Vector3.Distance(cp, wp);
            if (dist > 14f) continue;
            // The occlusion raycast runs at most every 0.25 s per bubble, and the result is cached
            // on the bubble between checks.
            if (Time.time - b.checkedAt > 0.25f) { b.checkedAt = Time.time; b.visible = SpeakerVisible(cp, b.anchor); }
            if (!b.visible) continue;
            Vector3 screen = cam.WorldToScreenPoint(wp);
            // A point behind the camera has z at or below zero and would project mirrored, so it
            // is skipped.
            if (screen.z <= 0) continue;
            // Scale is full_dist divided by distance, clamped to [min_scale, 1]. With the defaults
            // it is 1 up to 3.5 units, 0.5 at 7 and 0.4 from 8.75 out to the 14 cutoff.
            float scale = Mathf.Clamp(Tune("bubble.full_dist", 3.5f) / Mathf.Max(0.1f, dist), Tune("bubble.min_scale", 0.4f), 1f);
            float w = 500f * scale, h = 76f * scale;
            // Screen y is flipped because GUI space has its origin at the top left.
            var rect = new Rect(screen.x - w / 2f, Screen.height - screen.y - h * 0.53f, w, h); // float just above, centered
            // Alpha goes from 0.55 at scale 0.4 to 1 at scale 1, and Lerp clamps anything outside
            // that range.
            GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.55f, 1f, (scale - 0.4f) / 0.6f));
            GUI.Box(rect, ""); GUI.Box(rect, ""); // two draws deepen the tint
            // The font scales with the bubble but never drops below 10.
            bubbleStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(baseFontSize * scale));
            GUI.Label(rect, b.text, bubbleStyle);
        }
        // The GUI colour and font size are restored, because both are shared with any other GUI
        // drawing.
        GUI.color = keep;
        bubbleStyle.fontSize = baseFontSize;
    }

    // F4 toggles recording mode, which hides the game's HUD and compass.
    private void UpdateRecordingMode()
    {
        if (Input.GetKeyDown(KeyCode.F4))
        {
            recordingMode = !recordingMode;
            LoggerInstance.Msg("Recording mode (F4): " + (recordingMode ? "ON - no game HUD, no compass" : "OFF"));
            // Turning the mode off restores the HUD once. While it is on, hiding is reapplied
            // every frame, so anything the game re-enables is hidden again.
            if (!recordingMode) SetGameHud(true);
        }
        if (recordingMode) SetGameHud(false);
    }
    private void SetGameHud(bool on)
    {
        try
        {
            // The HUD canvas also stays hidden while sitting or kneeling, but the compass follows
            // only on. Each canvas is written only when its state differs.
            bool visible = on && !sitting && !kneeling;
            if (HUD.InstanceExists && HUD.Instance.canvas != null && HUD.Instance.canvas.enabled != visible) HUD.Instance.canvas.enabled = visible;
            if (CompassManager.InstanceExists && CompassManager.Instance.Canvas != null && CompassManager.Instance.Canvas.enabled != on) CompassManager.Instance.Canvas.enabled = on;
        }
        catch { }
    }

    // Writes the skeleton of the player or of a named club civilian as a .glb (nodes and skin,
    // no mesh) under the user data folder.
    private void ExportRig(string who)
    {
        try
        {
            Animator an = null; string name = "player";
            // The name is compared case-sensitively. For club people, sourceName is lowercased
            // before the comparison, so who must be lowercase to match it, while role must match
            // exactly.
            if (who == "" || who == "player")
            {
                var av = Player.Local != null ? Player.Local.Avatar : null;
                an = av != null ? av.GetComponentInChildren<Animator>(true) : null;
            }
            else
            {
                foreach (var cp in clubPeople)
                    if (cp.an != null && (cp.role == who || (cp.sourceName ?? "").ToLowerInvariant() == who)) { an = cp.an; name = who; break; }
            }
            if (an == null) { LoggerInstance.Msg("EXPORTRIG: no animator for '" + who + "'"); return; }
            var root = an.transform;

            // 1) REST pose: each bone's bind matrix in root space (W_root^-1 * W_mesh * bind_i^-1).
            var rest = new Dictionary<Transform, Matrix4x4>();
            // Each bone's bind pose is moved into animator-root space. A bone shared by several
            // meshes keeps the matrix from the first one found.
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null) continue;
                var bones = smr.bones; var binds = smr.sharedMesh.bindposes;
                var S = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                for (int i = 0; i < bones.Length && i < binds.Length; i++)
                    if (bones[i] != null && !rest.ContainsKey(bones[i])) rest[bones[i]] = S * binds[i].inverse;
            }
            if (rest.Count == 0) { LoggerInstance.Msg("EXPORTRIG: no skinned bones"); return; }

            // 2) Order = root, then every bone's ancestors down to the first un-skinned parent.
            var order = new List<Transform> { root };
            var inOrder = new HashSet<Transform> { root };
            // Each walk climbs from a bone until it reaches root or a node already listed, then
            // appends the chain in reverse, so every parent comes before its children. The first
            // visit to Chest under Hips/Spine adds Hips, Spine and Chest.
            foreach (var r in rest.Keys)
            {
                var chain = new List<Transform>();
                for (Transform t = r; t != null && t != root && !inOrder.Contains(t); t = t.parent) chain.Add(t);
                for (int i = chain.Count - 1; i >= 0; i--) { order.Add(chain[i]); inOrder.Add(chain[i]); }
            }

            // 3) World position/rotation per node, top-down from the skeleton root. Then turn the
            //    whole rig so the root-to-head line points up and the hands line up sideways, and
            //    lift it so its lowest bone stands at zero.
            var wp = new Dictionary<Transform, Vector3>();
            var wr = new Dictionary<Transform, Quaternion>();
            // The clamp keeps a zero root scale from causing a division by zero. Only the x
            // component of the scales is read.
            float rootScale = Mathf.Max(1e-6f, root.lossyScale.x);
            // A rest rotation is rebuilt from a bind matrix's z and y columns.
            Func<Transform, Quaternion> restRot = t =>
            {
                Matrix4x4 B = rest[t];
                return Quaternion.LookRotation(((Vector3)B.GetColumn(2)).normalized, ((Vector3)B.GetColumn(1)).normalized);
            };
            Transform knee = null;
            foreach (var t in order)
            {
                // Root and any unskinned ancestors sit at the origin with no rotation.
                if (t == root || !rest.ContainsKey(t)) { wp[t] = Vector3.zero; wr[t] = Quaternion.identity; continue; }
                Transform pa = t.parent;
                // A skinned bone with an unskinned parent starts the skeleton. If there are
                // several, knee ends up as the last one in order.
                if (!rest.ContainsKey(pa))   // skeleton root
                {
                    knee = t;
                    wp[t] = Vector3.up * (t.position.y - root.position.y);   // drop via WORLD height, not local y
                    wr[t] = restRot(t);
                }
                else
                {
                    Vector3 lp = t.localPosition * (pa.lossyScale.x / rootScale);   // compound the parent's scale into the offset
                    wp[t] = wp[pa] + wr[pa] * lp;
                    // The child gets the parent's solved rotation times the relative rest rotation
                    // between the two bones. This relies on the parent coming first in order.
                    wr[t] = wr[pa] * (Quaternion.Inverse(restRot(pa)) * restRot(t));
                }
            }
            var head = an.GetBoneTransform(HumanBodyBones.Head);
            var lHand = an.GetBoneTransform(HumanBodyBones.LeftHand);
            var rHand = an.GetBoneTransform(HumanBodyBones.RightHand);
            // If any of these bones is missing, the rig keeps its unrotated pose relative to the
            // skeleton root.
            if (knee != null && head != null && lHand != null && rHand != null
                && wp.ContainsKey(head) && wp.ContainsKey(lHand) && wp.ContainsKey(rHand))
            {
                Vector3 down = (wp[head] - wp[knee]).normalized;
                Vector3 fwd = Vector3.ProjectOnPlane(wp[rHand] - wp[lHand], down).normalized;
                // The rotation Z takes the rig's own frame to world axes, sending the root-to-head
                // direction to +Y and left hand to right hand to +X.
                Quaternion Z = Quaternion.LookRotation(Vector3.forward, Vector3.up)
                             * Quaternion.Inverse(Quaternion.LookRotation(Vector3.Cross(fwd, down), down));
                Vector3 kp = wp[knee];
                float minY = 0f;
                // minY starts at zero, so the rig is only ever lifted. A lowest bone at -0.9 moves
                // everything up by 0.9.
                foreach (var t in order) if (rest.ContainsKey(t)) minY = Mathf.Min(minY, (Z * (wp[t] - kp)).y);
                foreach (var t in order) if (rest.ContainsKey(t))
                { wp[t] = Vector3.up * -minY + Z * (wp[t] - kp); wr[t] = Z * wr[t]; }
            }

            // 4) World matrix per node; the file mirrors X (F = S(-1,1,1)) to go from Unity's
            //    left-handed space to glTF's right-handed one.
            var M = new Dictionary<Transform, Matrix4x4>();
            foreach (var t in order) M[t] = Matrix4x4.TRS(wp[t], wr[t], Vector3.one);

            var idx = new Dictionary<Transform, int>();
            for (int i = 0; i < order.Count; i++) idx[order[i]] = i;

            var js = new StringBuilder();
            js.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"SyroNor RigExport\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[");

            var joints = new List<int>();
            var mats = new List<float>();
            for (int n = 0; n < order.Count; n++)
            {
                var t = order[n];
                // LOCAL node matrix so column 3 IS the local translation.
                Matrix4x4 L = t == root ? Matrix4x4.identity : M[t.parent].inverse * M[t];
                Vector3 nt = L.GetColumn(3);
                Vector3 ns = new Vector3(((Vector3)L.GetColumn(0)).magnitude, ((Vector3)L.GetColumn(1)).magnitude, ((Vector3)L.GetColumn(2)).magnitude);
                Quaternion nr = Quaternion.LookRotation(L.GetColumn(2) / ns.z, L.GetColumn(1) / ns.y);
                if (n > 0) js.Append(',');
                js.Append("{\"name\":\"").Append(t.name.Replace("\"", "")).Append("\"");
                // Mirroring X negates the x translation and the y and z parts of the quaternion.
                js.Append(",\"translation\":[").Append(Fl(-nt.x)).Append(',').Append(Fl(nt.y)).Append(',').Append(Fl(nt.z)).Append(']');
                js.Append(",\"rotation\":[").Append(Fl(nr.x)).Append(',').Append(Fl(-nr.y)).Append(',').Append(Fl(-nr.z)).Append(',').Append(Fl(nr.w)).Append(']');
                js.Append(",\"scale\":[").Append(Fl(ns.x)).Append(',').Append(Fl(ns.y)).Append(',').Append(Fl(ns.z)).Append(']');
                var kids = new List<int>();
                // Only children that are listed nodes are written, so unrelated child objects are
                // left out.
                for (int k = 0; k < t.childCount; k++) { var ch = t.GetChild(k); if (idx.TryGetValue(ch, out int ki)) kids.Add(ki); }
                if (kids.Count > 0) js.Append(",\"children\":[").Append(string.Join(",", kids)).Append(']');
                js.Append('}');

                // Only skinned bones become joints. The inverse bind is the mirrored inverse of
                // the node's final world matrix, written column-major as glTF expects.
                if (rest.ContainsKey(t))
                {
                    joints.Add(n);
                    Matrix4x4 IB = M[t].inverse, F = Matrix4x4.Scale(new Vector3(-1, 1, 1));
                    Matrix4x4 P = F * IB * F;   // mirrored inverse bind, written column by column
                    for (int k = 0; k < 4; k++) { Vector4 c = P.GetColumn(k); mats.Add(c.x); mats.Add(c.y); mats.Add(c.z); mats.Add(c.w); }
                }
            }

            // Each joint adds 16 floats, which is 64 bytes.
            var matBytes = new byte[mats.Count * 4];
            Buffer.BlockCopy(mats.ToArray(), 0, matBytes, 0, matBytes.Length);
            js.Append("],\"skins\":[{\"name\":\"").Append(name).Append("\",\"skeleton\":0,\"joints\":[").Append(string.Join(",", joints)).Append("],\"inverseBindMatrices\":0}]");
            // Component type 5126 is glTF's 32-bit float, with one MAT4 per joint.
            js.Append(",\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":").Append(joints.Count).Append(",\"type\":\"MAT4\"}]");
            js.Append(",\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":").Append(matBytes.Length).Append("}]");
            js.Append(",\"buffers\":[{\"byteLength\":").Append(matBytes.Length).Append("}]}");

            var jsonBytes = Encoding.UTF8.GetBytes(js.ToString());
            // Both chunks are padded to 4 bytes. For example, 1001 JSON bytes need 3 padding
            // bytes.
            int jp = (4 - jsonBytes.Length % 4) % 4, bp = (4 - matBytes.Length % 4) % 4;
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "Rigs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "rig_" + name + ".glb");
            using (var f = new BinaryWriter(File.Create(path)))
            {
                // The total is the 12-byte file header, two 8-byte chunk headers and both padded
                // chunks.
                int total = 12 + 8 + jsonBytes.Length + jp + 8 + matBytes.Length + bp;
                // This writes the GLB header: the format tag, version 2 and the total length.
                f.Write(0x46546C67u); f.Write(2u); f.Write((uint)total);
                f.Write((uint)(jsonBytes.Length + jp)); f.Write(0x4E4F534Au); f.Write(jsonBytes);
                for (int i = 0; i < jp; i++) f.Write((byte)0x20);   // JSON chunk pads with spaces
                // The binary chunk header comes next, and its padding uses zero bytes.
                f.Write((uint)(matBytes.Length + bp)); f.Write(0x004E4942u); f.Write(matBytes);
                for (int i = 0; i < bp; i++) f.Write((byte)0);
            }
            LoggerInstance.Msg($"EXPORTRIG: {name} - {order.Count} nodes, {joints.Count} joints -> {path}");
        }
        catch (Exception ex) { LoggerInstance.Warning("EXPORTRIG: " + ex); }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as a dot. The format gives up to six decimals with
    /// trailing zeros dropped, so 0.5f becomes "0.5" and 1f becomes "1".
    /// </summary>
    private static string Fl(float f) => f.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
}
