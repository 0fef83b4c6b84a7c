/*
 * Loads text-based Mixamo animation clips from embedded files, binds them by bone name to a
 * character rig, and poses the rig's bones from them at a given time, either once or looped with
 * root motion and floor contact. LoadMxClip parses and caches a clip; BindMx matches its bones to
 * the rig's transforms and, for world-space clips, works out rest rotations from the skinned
 * meshes' bind poses; ApplyMx and ApplyMxLoop then write rotations through a bone-name mask. A
 * clip and its binding must come from the same clip, since the binding's arrays are indexed by the
 * clip's bone order. A mouth point is found in head-bone space and cached per head, either from a
 * fixed face offset or from the face decal's UV on the face mesh. LandDrinkOnMouth uses that point
 * to bend an arm so a held drink's top meets the mouth, and ArmDown and CutoutMat are small posing
 * and material helpers.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppTMPro;
using Il2CppInputSystem;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        // A translucent material drawn in the transparent queue, textured from
        // the given file.
        private Material CutoutMat(string texture, float smoothness = 0.3f)
        {
            // The material starts from the shared shader field; the surface properties are set
            // only where the shader has them, while the blend and depth values are set
            // unconditionally.
            Material m = new Material(shader);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", 5);
            m.SetInt("_DstBlend", 10);
            // Depth writes are off so the translucent surface does not hide what is drawn behind
            // it later in the queue.
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
            Texture2D tex = LoadTexture(texture);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            m.mainTexture = tex;
            return m;
        }


        // Loads a Mixamo clip once and caches it.
        private MxClip LoadMxClip(string file)
        {
            MxClip cached;
            // A cached null marks an earlier failed load and is returned as is.
            if (mxClips.TryGetValue(file, out cached)) return cached;
            mxClips[file] = null; // don't retry a missing clip every spawn
            try
            {
                string text;
                using (var stream = ModAssets.Open(file))
                {
                    if (stream == null) { LoggerInstance.Warning("Mixamo clip: no embedded " + file); return null; }
                    using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
                }
                // Parallel lists in the order of the file's B lines; every DIR, D, L and P line
                // applies to the bone declared most recently.
                var bones = new List<string>();
                var rots = new List<List<Quaternion>>();
                var heads = new List<Vector3>();
                var hasHead = new List<bool>();
                var hips = new List<Vector3>();
                int hipsIdx = -1;
                // Without an FPS line the clip plays at 30 frames per second; FRAMES only sets
                // list capacity here and is checked against the hips track below.
                float fps = 30f; int frames = 0;
                bool local = false;
                // Each line is space-separated with a keyword first, so a bone block reads as "B
                // name", an optional "DIR x y z", then one "D x y z w" rotation per frame.
                foreach (var raw in text.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    var p = line.Split(' ');
                    switch (p[0])
                    {
                        // F parses with the invariant culture, so "0.5" reads the same on every
                        // system locale.
                        case "FPS": fps = F(p[1]); break;
                        case "FRAMES": frames = int.Parse(p[1]); break;
                        case "B":
                            bones.Add(p[1]);
                            rots.Add(new List<Quaternion>(frames));
                            heads.Add(Vector3.zero);
                            hasHead.Add(false);
                            break;
                        case "DIR":
                            // A DIR, D or L line before any B line indexes position -1 and throws,
                            // which the catch below turns into a null clip.
                            heads[heads.Count - 1] = new Vector3(F(p[1]), F(p[2]), F(p[3]));
                            hasHead[hasHead.Count - 1] = true;
                            break;
                        case "D": case "L":
                            // D and L lines are stored alike, as quaternion components in x, y, z,
                            // w order.
                            rots[rots.Count - 1].Add(new Quaternion(F(p[1]), F(p[2]), F(p[3]), F(p[4])));
                            break;
                        // LOCAL switches the whole clip to local playback wherever it appears in
                        // the file.
                        case "LOCAL": local = true; break;
                        case "P":
                            // The first P line fixes the hips track to the bone declared last at
                            // that point; P lines under any other bone are ignored.
                            if (hipsIdx < 0) hipsIdx = bones.Count - 1;
                            if (hipsIdx == bones.Count - 1) hips.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
                            break;
                    }
                }
                var c = new MxClip
                {
                    local = local,
                    fps = fps,
                    frames = frames,
                    names = bones.ToArray(),
                    d = new Quaternion[bones.Count][],
                    dir = heads.ToArray(),
                    hasDir = hasHead.ToArray()
                };
                for (int i = 0; i < bones.Count; i++) c.d[i] = rots[i].ToArray();
                // The hips track is kept only with exactly one position per frame; otherwise hipsP
                // stays null and looped playback adds no travel.
                if (hips.Count == frames && frames > 0) c.hipsP = hips.ToArray();
                mxClips[file] = c;
                // Length is the clip's duration in seconds, which ApplyMxLoop uses as the loop
                // length.
                LoggerInstance.Msg($"Mixamo clip {file}: {bones.Count} bones, {frames} frames, {c.Length:F2} s");
                return c;
            }
            catch (Exception e) { LoggerInstance.Warning("Mixamo clip " + file + ": " + e.Message); return null; }
        }

        // The sit-and-drink clip, with a second file as the fallback.
        private MxClip DrinkClip()
        {
            var c = LoadMxClip("anim_drink_mx.txt");
            // The fallback file is read only when the first yields null; both results are cached,
            // so later calls do no file work.
            return c ?? LoadMxClip("anim_drinking_r.txt");
        }

        private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Matches the clip's bone names to transforms under root and returns null when none match.
        /// Local clips only need names; world clips also need each bone's rest basis taken from a
        /// skinned mesh, optionally rolled to the clip's rest direction.
        /// </summary>
        private MxBinding BindMx(MxClip c, Transform root)
        {
            if (c == null || root == null) return null;
            var byName = new Dictionary<string, Transform>();
            // Inactive transforms are included; where several share a name, the first found is
            // used.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;
            // Rest rotations and positions come from bind poses in root space, so they do not
            // depend on the pose the rig happens to hold now.
            var restRot = new Dictionary<Transform, Quaternion>();
            var restPos = new Dictionary<Transform, Vector3>();
            Quaternion invRootRot = Quaternion.Inverse(root.rotation);
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null) continue;
                Transform[] smrBones = (Transform[])smr.bones;
                Matrix4x4[] binds = (Matrix4x4[])smr.sharedMesh.bindposes;
                // Mesh space -> the rig's render space.
                Matrix4x4 mToRender = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                for (int i = 0; i < smrBones.Length && i < binds.Length; i++)
                {
                    var bone = smrBones[i];
                    // The first renderer listing a bone sets its rest; later renderers that share
                    // the bone are skipped.
                    if (bone == null || restRot.ContainsKey(bone)) continue;
                    // A bind pose maps mesh space into bone space, so its inverse followed by
                    // mToRender places the bone in root space: the origin gives its position, and
                    // columns 2 and 1 give its forward and up axes for LookRotation, which drops
                    // any scale.
                    Matrix4x4 m = mToRender * binds[i].inverse; // bone -> render space
                    restPos[bone] = m.MultiplyPoint3x4(Vector3.zero);
                    restRot[bone] = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                }
            }
            var b = new MxBinding { root = root, bones = new Transform[c.names.Length], targetRest = new Quaternion[c.names.Length] };
            if (c.local)
            {
                // Local clip: the bones are matched by name and play the clip's
                // own local rotations.
                int matched = 0;
                for (int i = 0; i < c.names.Length; i++)
                {
                    // Where several matched names end in "Hips", the last one becomes the hips
                    // index.
                    if (byName.TryGetValue(c.names[i], out var bone)) { b.bones[i] = bone; matched++; if (c.names[i].EndsWith("Hips")) b.hips = i; }
                }
                // The hips keep their rest height above the root.
                if (b.hips >= 0)
                    b.hipsRest = new Vector3(0f, root.InverseTransformPoint(b.bones[b.hips].position).y, 0f);
                // Ground contact for the recorded root motion: the feet and the
                // hands are kept from dipping below the floor.
                var gb = new List<Transform>();
                var goff = new List<float>();
                // Names are looked up with the "mixamorig:" prefix, so only rigs named that way
                // get ground contact; each offset is the clearance in metres that ApplyMxLoop
                // keeps between that bone and the floor.
                string[] gn = { "LeftToeBase", "RightToeBase", "LeftFoot", "RightFoot", "LeftHand", "RightHand" };
                float[] go = { 0.03f, 0.03f, 0.08f, 0.08f, 0.04f, 0.04f };
                for (int i = 0; i < gn.Length; i++)
                    if (byName.TryGetValue("mixamorig:" + gn[i], out var t)) { gb.Add(t); goff.Add(go[i]); }
                b.ground = gb.ToArray();
                b.groundOff = goff.ToArray();
                LoggerInstance.Msg($"Clip bind {root.name} (local clip): {matched}/{c.names.Length} bones");
                // Zero matches gives null, so callers get no binding.
                return matched > 0 ? b : null;
            }
            // A bone that matches by name but is used by no skinned mesh has no rest basis and
            // stays unbound.
            int bound = 0;
            int rolled = 0;
            for (int i = 0; i < c.names.Length; i++)
            {
                if (!byName.TryGetValue(c.names[i], out var bone)) continue;
                if (!restRot.ContainsKey(bone)) continue;

                Quaternion aimed = restRot[bone];
                if (c.hasDir[i])
                {
                    // The rest basis is rolled so the bone's rest direction toward
                    // its preferred child matches the clip's direction.
                    Transform prefer = null;
                    // A child containing "Middle1" wins outright; otherwise every later non-finger
                    // child replaces the choice. Children [Index1, Middle1, Pinky1] give Middle1;
                    // [Thumb1, ForeArm] give ForeArm.
                    for (int k = 0; k < bone.childCount; k++)
                    {
                        Transform ch = bone.GetChild(k);
                        if (!restPos.ContainsKey(ch)) continue;
                        bool finger = ch.name.Contains("Thumb") || ch.name.Contains("Index") || ch.name.Contains("Ring") || ch.name.Contains("Pinky");
                        bool midChild = ch.name.Contains("Middle1");
                        if (prefer == null || midChild || (!prefer.name.Contains("Middle1") && !finger)) prefer = ch;
                    }
                    if (prefer != null)
                    {
                        Vector3 restDir = restPos[prefer] - restPos[bone];
                        // The rotation turning the rest direction onto the clip's direction is
                        // applied on top of the rest basis in root space; a child at the bone's
                        // own position has no usable direction and is skipped.
                        if (restDir.sqrMagnitude > 1e-8f) { aimed = Quaternion.FromToRotation(restDir.normalized, c.dir[i]) * aimed; rolled++; }
                    }
                }
                b.bones[i] = bone;
                b.targetRest[i] = aimed;
                bound++;
                if (c.names[i].EndsWith("Hips")) b.hips = i;
            }
            LoggerInstance.Msg($"Mixamo bind {root.name}: {bound}/{c.names.Length} bones, {rolled} rest-aligned");
            return bound > 0 ? b : null;
        }

        // Brings a held drink to the mouth while sipping by bending the arm
        // toward it. The mouth comes from ExactMouth where the head's geometry
        // allows it, otherwise from an estimate in front of the head.
        private float LandDrinkOnMouth(Transform rootT, Transform head, Transform up, Transform low, Transform hand,
            Transform drink, float h, bool sipping, float w, ref Vector3 mouthLocal, ref bool mouthOk, Action place,
            float extraFwd = 0f)
        {
            // Returns the arm's blend weight, 0 when nothing is moved; mouthLocal and mouthOk are
            // caller-owned state that persists between frames.
            if (rootT == null || head == null || up == null || low == null || hand == null || drink == null) return 0f;
            Vector3 exact;
            // An exact mouth replaces the stored point on every call.
            if (ExactMouth(rootT, head, out exact)) { mouthLocal = exact; mouthOk = true; }
            else if (!sipping || !mouthOk)
            {
                Vector3 fwd = Vector3.ProjectOnPlane(rootT.forward, Vector3.up).normalized;
                // The estimate sits land_up above the head bone and land_fwd plus extraFwd ahead
                // along the body's horizontal forward; while sipping with a stored point it is not
                // recomputed.
                Vector3 target = head.position + Vector3.up * Tune("drink.land_up", -0.02f) + fwd * (Tune("drink.land_fwd", 0.1f) + extraFwd);
                mouthLocal = head.InverseTransformPoint(target);
                mouthOk = true;
            }
            if (!sipping) return 0f;
            Vector3 mouth = head.TransformPoint(mouthLocal);
            Vector3 spout = drink.position + drink.up * h; // the drink's top
            // The weight is 0 with the spout at or beyond land_far from the mouth and 1 at or
            // within land_near, then scaled by w. With 0.45 and 0.27 and a gap of 0.315,
            // InverseLerp gives 0.75.
            float d = Mathf.InverseLerp(Tune("drink.land_far", 0.45f), Tune("drink.land_near", 0.27f), Vector3.Distance(spout, mouth)) * w;
            // Smoothstep eases both ends: 0.75 becomes 0.5625 × 1.5 = 0.84375, and 0.5 stays 0.5.
            d = d * d * (3f - 2f * d);
            if (d < 0.001f) return 0f;
            // Each pass moves the hand a fraction d of the remaining gap, and place moves the
            // drink with it before the gap is measured again; with d 0.5 a 10 cm gap shrinks to 5
            // and then 2.5 cm.
            for (int guard = 0; guard < 2; guard++)
            {
                Vector3 wrist = mouth - (drink.position + drink.up * h);
                // LimbIK may turn the hand, so its rotation is saved and restored to keep the
                // drink's angle.
                Quaternion pose = hand.rotation; // the grip is kept
                // The elbow bends outward and down.
                Vector3 bend = (rootT.right * Tune("land.bend_out", 0.45f) - Vector3.up * 0.9f).normalized;
                LimbIK(up, low, hand, hand.position + wrist * d, bend);
                hand.rotation = pose;
                place();
            }
            return d;
        }

        // Mixamo clip playback in a loop, blending the end back into the start.
        // rootMotion carries the clip's hips travel onto the Hips bone, trimmed
        // horizontally; floorY keeps the ground bones from dipping below the floor.
        private static void ApplyMxLoop(MxClip c, MxBinding b, float time, float w, Func<string, bool> mask,
            bool rootMotion, float floorY, float blend = 0.5f)
        {
            if (c == null || b == null || b.root == null || w <= 0.001f) return;
            float len = c.Length;
            // The crossfade lasts at least 0.05 s and at most 30% of the clip.
            blend = Mathf.Clamp(blend, 0.05f, len * 0.3f);
            float main = len - blend;
            // Playback runs from blend to the clip's end, and the first blend seconds appear only
            // through the crossfade. For a 2 s clip with 0.5 s blend, main is 1.5: time 1.4 gives
            // loop 1.9, k = smoothstep(0.8) = 0.896, and the clip at 0.4 is layered over; at time
            // 1.5 loop wraps to 0.5, where the crossfade ended.
            float loop = blend + Mathf.Repeat(time, main);
            float k = loop > main ? Mathf.SmoothStep(0f, 1f, (loop - main) / blend) : 0f;
            ApplyMx(c, b, loop, w, mask);
            if (k > 0f) ApplyMx(c, b, loop - main, w * k, mask); // k is 0 before the blend, so this never double-plays
            if (!rootMotion || b.hips < 0 || b.bones[b.hips] == null) return;
            var hips = b.bones[b.hips];
            Vector3 travel = Vector3.zero;
            if (c.hipsP != null)
            {
                // Travel crossfades between the end and the start of the track with the same k as
                // the pose.
                travel = Vector3.Lerp(HipsAt(c, loop), HipsAt(c, loop - main), k);
                // The horizontal travel is scaled and capped.
                Vector2 xz = new Vector2(travel.x, travel.z) * Tune("moves.root_xz", 0.35f);
                float cap = Tune("moves.root_r", 0.35f);
                if (xz.magnitude > cap) xz = xz.normalized * cap;
                travel.x = xz.x; travel.z = xz.y;
            }
            // The target is the rest height in root space plus travel turned and scaled by the
            // root, so a rescaled character moves proportionally.
            Vector3 t = b.root.TransformPoint(b.hipsRest)
                + b.root.rotation * Vector3.Scale(new Vector3(travel.x, travel.y, travel.z), b.root.lossyScale);
            // The hips are placed even without a hips track, where zero travel pins them at rest
            // height.
            hips.position = w >= 0.999f ? t : Vector3.Lerp(hips.position, t, w);
            if (b.ground == null || b.ground.Length == 0) return;
            float lift = float.NegativeInfinity; // how far the body must rise to keep every ground bone above the floor
            for (int i = 0; i < b.ground.Length; i++)
                if (b.ground[i] != null) lift = Mathf.Max(lift, floorY + b.groundOff[i] - b.ground[i].position.y);
            // Lift stays infinite only when every ground entry is null, and then nothing moves.
            if (!float.IsInfinity(lift)) hips.position += Vector3.up * (lift * w);
        }

        // Root travel of a clip at time t: the hips delta from the clip's first
        // frame, with this cycle's own straight horizontal travel (first to last
        // frame) taken out.
        private static Vector3 HipsAt(MxClip c, float t)
        {
            // Callers must ensure hipsP is set, which also guarantees one position per frame.
            float f = Mathf.Clamp(t * c.fps, 0f, c.frames - 1);
            int i = (int)f;
            int j = Mathf.Min(i + 1, c.frames - 1);
            Vector3 hp = Vector3.Lerp(c.hipsP[i], c.hipsP[j], f - i) - c.hipsP[0];
            // The straight drift from the first to the last frame is removed along x and z, so a
            // walking clip loops in place while its bob stays. With 31 frames from (0,1,0) to
            // (3,1,0), hips at (1.6,1.1,0) on frame 15 return (0.1,0.1,0).
            Vector3 travel = (c.hipsP[c.frames - 1] - c.hipsP[0]) * (f / Mathf.Max(1, c.frames - 1));
            hp.x -= travel.x;
            hp.z -= travel.z;
            return hp;
        }

        /// <summary>
        /// Lowers an arm by IK to hang beside the body, just outside the shoulder.
        /// </summary>
        private static void ArmDown(Transform up, Transform low, Transform hand, Transform otherUp)
        {
            if (up == null || low == null || hand == null || otherUp == null) return;
            Vector3 outward = up.position - otherUp.position;
            outward.y = 0f;
            // Shoulders stacked vertically give no sideways direction, and the arm is left as it
            // is.
            if (outward.sqrMagnitude < 1e-6f) return;
            outward.Normalize();
            float reach = (low.position - up.position).magnitude + (hand.position - low.position).magnitude;
            // The target lies a fraction arm.down_len of the arm's full length below the shoulder,
            // nudged outward by arm.down_out.
            Vector3 target = up.position + Vector3.down * reach * Tune("arm.down_len", 0.94f) + outward * Tune("arm.down_out", 0.05f);
            Vector3 mid = (up.position + hand.position) * 0.5f;
            // The elbow hint keeps the current bend side; a straight arm falls back to a
            // horizontal direction perpendicular to outward.
            Vector3 elbow = low.position - mid;
            if (elbow.sqrMagnitude < 1e-6f) elbow = -Vector3.ProjectOnPlane(Vector3.Cross(outward, Vector3.up), Vector3.up);
            LimbIK(up, low, hand, target, elbow);
        }

        // Bone masks for clip playback.
        private static bool MxDrinkArm(string bone) =>
            bone.Contains("RightShoulder") || bone.Contains("RightArm") || bone.Contains("RightForeArm") ||
            (bone.Contains("RightHand") && !bone.Contains("Thumb") && !bone.Contains("Index") &&
             !bone.Contains("Middle") && !bone.Contains("Ring") && !bone.Contains("Pinky"));

        /// <summary>
        /// EndsWith admits "Neck" and "Head" but not a bone such as "HeadTop_End".
        /// </summary>
        private static bool MxDrinkArmHead(string bone) => MxDrinkArm(bone) || bone.EndsWith("Neck") || bone.EndsWith("Head");

        private static bool MxUpperBody(string bone) =>
            !bone.EndsWith("Hips") && !bone.Contains("Leg") && !bone.Contains("Foot") && !bone.Contains("Toe");

        private static bool MxUpperBodyNoFingers(string bone) =>
            MxUpperBody(bone) && !bone.Contains("Thumb") && !bone.Contains("Index") && !bone.Contains("Middle") &&
            !bone.Contains("Ring") && !bone.Contains("Pinky");

        // Pose a loaded Mixamo clip onto a binding at time t. Bones the mask
        // admits are set from the clip; the rest keep the pose the game gave them.
        private static void ApplyMx(MxClip c, MxBinding b, float t, float w, Func<string, bool> mask)
        {
            if (c == null || b == null || b.root == null || w <= 0.001f) return;
            // Times past the end hold the last frame. At 30 fps, t 0.51 gives f 15.3, frames 15
            // and 16, and k 0.3.
            float f = Mathf.Clamp(t * c.fps, 0f, c.frames - 1);
            int i = (int)f;
            int j = Mathf.Min(i + 1, c.frames - 1);
            float k = f - i;
            if (c.local)
            {
                // Local clip: local rotations per bone, the Hips in the root's frame.
                if (b.hips >= 0 && b.bones[b.hips] != null && mask != null && !mask.Invoke(c.names[b.hips]) && mask.Invoke("mixamorig:Spine"))
                {
                    // The Hips turn with the clip while its children that the
                    // mask leaves keep their own direction.
                    Transform hipsT = b.bones[b.hips];
                    var favored = new List<KeyValuePair<Transform, Quaternion>>();
                    for (int ch = 0; ch < hipsT.childCount; ch++)
                    {
                        var child = hipsT.GetChild(ch);
                        if (!mask.Invoke(child.name)) favored.Add(new KeyValuePair<Transform, Quaternion>(child, child.rotation));
                    }
                    // Local clips store the hips rotation relative to the root, so it is turned
                    // into world space.
                    Quaternion hipsW = b.root.rotation * Quaternion.Slerp(c.d[b.hips][i], c.d[b.hips][j], k);
                    hipsT.rotation = w >= 0.999f ? hipsW : Quaternion.Slerp(hipsT.rotation, hipsW, w);
                    // Masked-out hips children, such as the legs, get back their world rotations
                    // so the pelvis turn does not swing them.
                    foreach (var kv in favored) kv.Key.rotation = kv.Value;
                }
                for (int idx = 0; idx < c.names.Length; idx++)
                {
                    var bone = b.bones[idx];
                    if (bone == null || (mask != null && !mask.Invoke(c.names[idx]))) continue;
                    // The hips entry is applied in the root's frame, and every other bone as a
                    // local rotation.
                    if (idx == b.hips)
                    {
                        Quaternion hipsW = b.root.rotation * Quaternion.Slerp(c.d[idx][i], c.d[idx][j], k);
                        bone.rotation = w >= 0.999f ? hipsW : Quaternion.Slerp(bone.rotation, hipsW, w);
                    }
                    else
                    {
                        Quaternion q = Quaternion.Slerp(c.d[idx][i], c.d[idx][j], k);
                        bone.localRotation = w >= 0.999f ? q : Quaternion.Slerp(bone.localRotation, q, w);
                    }
                }
                return;
            }
            Quaternion rootRot = b.root.rotation;
            // Bind: where the Hips are masked out, the difference between the game's
            // Hips and the clip's is carried onto every driven bone.
            Quaternion bind = Quaternion.identity;
            // With the hips masked out, bind turns the clip's hips onto the rotation the game gave
            // them, and the same difference is applied to every driven bone so the clip's upper
            // body follows the game's body facing; otherwise bind stays identity.
            if (b.hips >= 0 && b.bones[b.hips] != null && mask != null && !mask.Invoke(c.names[b.hips]))
            {
                Quaternion clipW = Quaternion.Slerp(c.d[b.hips][i], c.d[b.hips][j], k);
                // The rest basis is removed so the game's hips can be compared with the clip's
                // rotation.
                Quaternion actualHips = Quaternion.Inverse(rootRot) * b.bones[b.hips].rotation
                    * Quaternion.Inverse(b.targetRest[b.hips]);
                bind = actualHips * Quaternion.Inverse(clipW);
            }
            for (int idx2 = 0; idx2 < c.names.Length; idx2++)
            {
                var bone = b.bones[idx2];
                if (bone == null || (mask != null && !mask.Invoke(c.names[idx2]))) continue;
                Quaternion q = Quaternion.Slerp(c.d[idx2][i], c.d[idx2][j], k);
                // The clip rotation in root space is applied over each bone's rest basis, then
                // blended from the current rotation by w.
                Quaternion qW = rootRot * bind * q * b.targetRest[idx2];
                bone.rotation = w >= 0.999f ? qW : Quaternion.Slerp(bone.rotation, qW, w);
            }
        }

        // The mouth's position in the head bone's space, worked out once per head
        // and cached. False where it cannot be found; the caller then estimates.
        private bool ExactMouth(UnityEngine.Transform root, UnityEngine.Transform head, out UnityEngine.Vector3 local)
        {
            local = Vector3.zero;
            // Tune("mouth.exact") below 0.5 turns the exact search off and leaves the estimate to
            // the caller.
            if (head == null || Tune("mouth.exact", 1f) < 0.5f) return false;
            if (exactMouths.TryGetValue(head, out local)) return true;
            // Failures are cached too, so a head is searched once per session.
            if (exactMouthFailed.Contains(head)) return false;
            bool ok = false;
            // Heads named this way never reach the mesh search; FaceMouthHead and FaceMouthNormal
            // are head-space values.
            if (head.name.EndsWith("Head"))
            {
                // A head bone of this name takes the known face position, pushed
                // out a little along the face normal.
                Vector3 mouth = head.TransformPoint(FaceMouthHead) + head.TransformDirection(FaceMouthNormal).normalized * Tune("mouth.out", 0.004f);
                local = head.InverseTransformPoint(mouth);
                ok = true;
                // Logs are keyed by the rig root's parent name and printed once per key.
                string speaker = root != null && root.parent != null ? root.parent.name : head.name;
                if (!mouthDumped.Contains(speaker))
                {
                    mouthDumped.Add(speaker);
                    LoggerInstance.Msg($"Mouth {speaker}: {Vector3.Distance(mouth, head.position) * 100f:F1} cm from the head bone " +
                        $"(up {Vector3.Dot(mouth - head.position, Vector3.up) * 100f:F1} cm)");
                }
            }
            else try { ok = FindMouth(root, head, root != null && root.parent != null ? root.parent.name : head.name, out local); }
            catch (Exception e) { LoggerInstance.Warning("Mouth: " + e.Message); }
            if (ok) exactMouths[head] = local;
            else exactMouthFailed.Add(head);
            return ok;
        }

        // The search behind ExactMouth: the mouth's UV on the face decal, found on
        // the face mesh and carried to the head bone's space.
        private bool FindMouth(UnityEngine.Transform root, UnityEngine.Transform head, string who, out UnityEngine.Vector3 local)
        {
            local = Vector3.zero;
            if (root == null || head == null) return false;
            UnityEngine.SkinnedMeshRenderer face = null;
            // The first renderer named "Face" is used, including inactive ones.
            foreach (var smr in root.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true))
                if (smr != null && smr.name == "Face") { face = smr; break; }
            if (face == null || face.sharedMesh == null || face.sharedMaterial == null) return false;
            // The face decal: the first layer texture whose name starts with "Face".
            var mat = face.sharedMaterial;
            UnityEngine.Texture decal = null;
            for (int i = 1; i <= 6; i++)
            {
                string slot = "_Layer_" + i + "_Texture";
                if (!mat.HasProperty(slot)) continue;
                var t = mat.GetTexture(slot);
                if (t != null && t.name.StartsWith("Face")) { decal = t; break; }
            }
            if (decal == null) return false;
            // The mouth's UV on the decal.
            if (!MouthUv(decal, out Vector2 uv)) return false;
            var mesh = face.sharedMesh;
            Vector2[] uvs = mesh.uv;
            Vector3[] verts = mesh.vertices;
            int[] tris = mesh.triangles;
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] binds = mesh.bindposes;
            UnityEngine.Transform[] bones = (UnityEngine.Transform[])face.bones;
            // A UV per vertex is required to map the mark onto the mesh.
            if (uvs == null || uvs.Length != verts.Length) return false;
            for (int t3 = 0; t3 + 2 < tris.Length; t3 += 3)
            {
                int i0 = tris[t3], i1 = tris[t3 + 1], i2 = tris[t3 + 2];
                // The first triangle whose UVs cover the mark.
                if (!Bary(uv, uvs[i0], uvs[i1], uvs[i2], out Vector3 w)) continue;
                // The barycentric weights blend the triangle's corners into a mesh-space point;
                // its normal comes from the winding.
                Vector3 p = verts[i0] * w.x + verts[i1] * w.y + verts[i2] * w.z;
                Vector3 n = Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]).normalized;
                if (weights != null && weights.Length == verts.Length && bones != null && binds != null && binds.Length > 0)
                {
                    // Skinned: the point follows its first bone's bind.
                    int bi = weights[i0].boneIndex0;
                    if (bi < 0 || bi >= bones.Length || bi >= binds.Length || bones[bi] == null) return false;
                    // Bone matrix times bind pose carries mesh space to the current world pose.
                    Matrix4x4 m = bones[bi].localToWorldMatrix * binds[bi];
                    p = m.MultiplyPoint3x4(p);
                    n = m.MultiplyVector(n).normalized;
                }
                else
                {
                    p = face.transform.TransformPoint(p);
                    n = face.transform.TransformDirection(n).normalized;
                }
                // The normal is turned to face the body's forward before the
                // point is pushed out along it.
                Vector3 toFront = Vector3.ProjectOnPlane(root.forward, Vector3.up).normalized;
                if (Vector3.Dot(n, toFront) < 0f) n = -n;
                p += n * Tune("mouth.out", 0.004f);
                // The point is stored in head space so it follows the head as it moves.
                local = head.InverseTransformPoint(p);
                if (!mouthDumped.Contains(who))
                {
                    mouthDumped.Add(who);
                    LoggerInstance.Msg($"Mouth {who}: uv ({uv.x:F3}, {uv.y:F3}) on {decal.name}, {(Vector3.Distance(p, head.position) * 100f):F1} cm from the head bone, local {local}");
                }
                return true;
            }
            // This diagnostic prints once per session, whichever character fails, since its key is
            // shared.
            if (!mouthDumped.Contains("uvfail"))
            {
                mouthDumped.Add("uvfail");
                Vector2 uvLo = uvs[0], uvHi = uvs[0];
                foreach (var q in uvs) { uvLo = Vector2.Min(uvLo, q); uvHi = Vector2.Max(uvHi, q); }
                LoggerInstance.Msg($"Mouth: uv {uv} not on the face mesh (its uv {uvLo} - {uvHi}, {tris.Length / 3} triangles, uv2 {(mesh.uv2 != null ? mesh.uv2.Length : 0)})");
            }
            return false;
        }
    }

}
