/*
 * Builds still scenery and reads the game clock. Lathed meshes are cached by a key built from
 * their outline, and glass materials by their inputs. Copies of game prefabs keep only their
 * visible meshes and are settled on the floor. Copies of character avatars are built under an
 * inactive holder: held items, joints, scripts, physics and effects are removed, and then the
 * holder is switched on. While a copy is built, its eye parts are gathered into a CloneLids record
 * in cloneLids, before StripScripts destroys every MonoBehaviour. Later calls find those records
 * by root to close, widen, dilate, straighten or change the eyes.
 */
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Product;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Writes with the invariant culture, so 1.5 is stored as "1.5" in every locale and never
        /// as "1,5".
        /// </summary>
        void PSet(string key, float value) => prog[key] = value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Null when no TimeManager singleton exists. The four properties below then fall back to
        /// 0, to 1200 (12:00 in the hhmm form used by RemoteSetTime) and to the EDay value 0.
        /// </summary>
        static TimeManager Time_ => NetworkSingleton<TimeManager>.InstanceExists ? NetworkSingleton<TimeManager>.Instance : null;
        static int GameMinutes => Time_ != null ? Time_.GetTotalMinSum() : 0;
        static int GameDay => Time_ != null ? Time_.ElapsedDays : 0;
        static int ClockTime => Time_ != null ? Time_.CurrentTime : 1200;
        static EDay WeekDay => Time_ != null ? Time_.CurrentDay : 0;

        // Sets the game clock from "hhmm" or "hh:mm".
        void RemoteSetTime(string hhmm)
        {
            // The colon is removed before parsing, so "7:30" becomes 730 and "07:30" becomes
            // "0730", which is also 730. Any integer passes and is sent to the clock as it is.
            if (!int.TryParse(hhmm.Replace(":", string.Empty), out int t) || Time_ == null)
            {
                LoggerInstance.Warning("settime: bad time or no clock - " + hhmm);
                return;
            }
            Time_.SetTime_Server(t);
            // Reads the clock back after the server call, so the log shows what the clock now
            // holds.
            LoggerInstance.Msg("settime: the game clock is now " + Time_.CurrentTime);
        }

        // ===================================================================================
        // Geometry: a lathed shape turned about Y, its outline given as (radius, height) points from bottom
        // to top.
        // ===================================================================================

        static Mesh LatheMesh(string key, Vector2[] profile, int segments = 20)
        {
            // The m != null test also catches a cached mesh that Unity has destroyed, which then
            // gets rebuilt. The key must encode the profile and segment count, as Lathe's key
            // does.
            if (latheMeshes.TryGetValue(key, out Mesh m) && m != null) return m;
            int rings = profile.Length;
            // Each ring gets segments + 1 vertices so the seam is duplicated: the first column has
            // u 0 and the last has u 1. For example, 5 rings and 20 segments give 105 vertices.
            var vertices = new Vector3[rings * (segments + 1)];
            var uvs = new Vector2[vertices.Length];
            for (int i = 0; i < rings; i++)
                for (int s = 0; s <= segments; s++)
                {
                    float a = s * Mathf.PI * 2f / segments;
                    vertices[i * (segments + 1) + s] = new Vector3(Mathf.Cos(a) * profile[i].x, profile[i].y, Mathf.Sin(a) * profile[i].x);
                    // V runs from 0 on the first ring to 1 on the last, so the profile needs at
                    // least two points.
                    uvs[i * (segments + 1) + s] = new Vector2((float)s / segments, (float)i / (rings - 1));
                }
            var tris = new List<int>();
            for (int i = 0; i < rings - 1; i++)
                for (int s = 0; s < segments; s++)
                {
                    // a is ring i at segment s, and b is the same segment one ring up. Each quad
                    // becomes two triangles. For example, with 20 segments, i = 1 and s = 3 give a
                    // = 24 and b = 45.
                    int a = i * (segments + 1) + s, b = a + segments + 1;
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            m = new Mesh { name = "Lathe_" + key };
            m.vertices = vertices;
            m.uv = uvs;
            m.triangles = tris.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            Object.DontDestroyOnLoad(m);
            latheMeshes[key] = m;
            return m;
        }

        GameObject Lathe(Transform parent, string name, Vector3 pos, Vector2[] profile, Material mat,
                         float scale = 1f, int segments = 20)
        {
            var g = new GameObject(name) { layer = floorLayer };
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = Vector3.one * scale;
            // The profile is hashed so that different outlines under one name get different
            // meshes. Coordinates are rounded to 1/10000, and the int arithmetic wraps on
            // overflow. For example, the first point (0.5, 1) gives 17*31 + 5000*7919 + 10000 =
            // 39,605,527.
            int hash = 17;
            for (int i = 0; i < profile.Length; i++)
                hash = hash * 31 + Mathf.RoundToInt(profile[i].x * 10000) * 7919 + Mathf.RoundToInt(profile[i].y * 10000);
            // The key is name_segments_hexhash, so an identical profile under another name still
            // builds its own mesh.
            g.AddComponent<MeshFilter>().sharedMesh = LatheMesh(name + "_" + segments + "_" + hash.ToString("x"), profile, segments);
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return g;
        }


        // ===================================================================================
        // Materials.
        // ===================================================================================

        Material Glass(Color color, float alpha, float smoothness = 0.95f, float emission = 0f)
        {
            // The key joins all four inputs, so each distinct combination builds one material and
            // later calls reuse it.
            string key = "glass|" + color + "|" + alpha + "|" + smoothness + "|" + emission;
            if (materials.TryGetValue(key, out Material m) && m != null) return m;

            m = new Material(shader);
            color.a = alpha;
            // Each property is set only if the shader has it, so the same code serves shaders with
            // _BaseColor or with _Color.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            // In URP Lit terms, _Surface 1 means transparent and _Blend 0 means alpha blending.
            // The blend factors, the keyword and the render queue below make the same choice
            // explicit.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writing is off, so glass behind glass still draws. The Transparent queue draws
            // it after opaque geometry.
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            if (emission > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                // The emission colour drops the alpha and scales RGB by the emission value, so 2
                // doubles each channel.
                m.SetColor("_EmissionColor", new Color(color.r, color.g, color.b) * emission);
            }
            materials[key] = m;
            return m;
        }

        // ===================================================================================
        // Copies of the game's own models, turned about and settled on the floor.
        // ===================================================================================

        GameObject CopyGameModel(Transform parent, string resourcePath, Vector3 pos, float yaw, float height = 0f)
        {
            GameObject model = null;
            // Any exception from loading counts as a missing model.
            try { model = Resources.Load<GameObject>(resourcePath); }
            catch { }
            if (model == null)
            {
                LoggerInstance.Warning("Game model not found: " + resourcePath);
                return null;
            }
            var go = new GameObject("Copy_" + model.name);
            go.transform.SetParent(parent, false);
            // Passing true keeps the new root at its identity transform. The caller's yaw, scale
            // and position are applied after the copy is made.
            CopyVisualTree(model.transform, go.transform, true);
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // A copy with no renderer can't be measured or placed, so it is destroyed and null is
            // returned, as for a missing model.
            if (!MeasureRenderers(go, out Bounds b)) { Object.Destroy(go); return null; }
            // height > 0: make the copy that tall, measured from its own geometry in the model's units, then
            // settle it on the floor.
            float s = height > 0f && b.size.y > 0.001f ? height / (b.size.y / go.transform.lossyScale.y) : 1f;
            // The scale is set before measuring, so lossyScale.y is the parent's scale and
            // b.size.y / lossyScale.y is the height in the model's units. For example, a parent
            // scale of 2, bounds 3 tall and height 3 give s = 3 / 1.5 = 2. A height of 0 or flat
            // bounds keep a scale of 1.
            go.transform.localScale = Vector3.one * s;
            // The bounds are measured again because scaling changed them.
            MeasureRenderers(go, out b);
            // The bottom centre of the world bounds is converted into parent space. Shifting by
            // pos - c puts that point exactly at pos. The bounds already include the yaw applied
            // above.
            Vector3 c = parent.InverseTransformPoint(new Vector3(b.center.x, b.min.y, b.center.z));
            go.transform.localPosition += pos - c;
            building.DontMerge.Add(go.transform);
            return go;
        }

        // A model as the game wrote it - mesh, material, scale - with nothing that acts.
        static void CopyVisualTree(Transform src, Transform dst, bool isRoot)
        {
            // The root keeps the transform its caller gives it, and children copy their own
            // transforms.
            if (!isRoot)
            {
                dst.localPosition = src.localPosition;
                dst.localRotation = src.localRotation;
                dst.localScale = src.localScale;
            }
            var mf = src.GetComponent<MeshFilter>();
            var mr = src.GetComponent<MeshRenderer>();
            // Only an object with both a mesh filter and an enabled MeshRenderer gets visuals. A
            // SkinnedMeshRenderer is not a MeshRenderer, so skinned parts are not copied.
            if (mf != null && mr != null && mf.sharedMesh != null && mr.enabled)
            {
                dst.gameObject.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var nmr = dst.gameObject.AddComponent<MeshRenderer>();
                // The copy uses the same material instances as the prefab.
                nmr.sharedMaterials = mr.sharedMaterials;
            }
            for (int i = 0; i < src.childCount; i++)
            {
                Transform child = src.GetChild(i);
                // An inactive child is skipped with its whole subtree.
                if (!child.gameObject.activeSelf) continue;
                string cn = child.name.ToUpperInvariant();
                // Detail levels other than the first, colliders, icons and placement markers are skipped.
                if (cn.Contains("LOD1") || cn.Contains("LOD2") || cn.Contains("LOD3") || cn.Contains("COLLIDER") || cn.Contains("ICON")) continue;
                // These names must match whole, after upper-casing, unlike the substring tests
                // above.
                if (cn == "FOOTPRINTTILES" || cn == "ARROW" || cn == "BOUNDS" || cn == "BUILDPOINT" || cn == "INTOBJ"
                    || cn == "WORLDDISPLAY") continue;
                // Each kept child gets an empty object of the same name, and the recursion fills
                // in its transform and visuals.
                var c = new GameObject(child.name);
                c.transform.SetParent(dst, false);
                CopyVisualTree(child, c.transform, false);
            }
        }

        /// <summary>
        /// Returns the union of the world bounds of all renderers, inactive ones included. Returns
        /// false, with default bounds, when there is none.
        /// </summary>
        static bool MeasureRenderers(GameObject root, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return any;
        }

        // ===================================================================================
        // Guests: a still copy of a character's look, placed and turned, with nothing that acts.
        // ===================================================================================

        GameObject CloneAvatarLook(Avatar source, Transform parent, Vector3 pos, float yaw)
        {
            if (source == null) return null;
            var holder = new GameObject("CharacterHolder");
            // The holder is inactive while the clone is built under it, so the clone's components
            // don't wake before StripScripts removes them. Switching the holder on at the end is
            // the first time anything on the copy is live.
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = pos;
            holder.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            var clone = Object.Instantiate(source.gameObject, holder.transform);
            clone.name = "CharacterLook";
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // The copy keeps the world scale of its source.
            clone.transform.localScale = source.transform.lossyScale;
            // The object at the same relative path as the source's body container is switched on
            // in the clone.
            if (Compat.TryGet(source, "BodyContainer", out Transform bc) && bc != null)
            {
                Transform vis = clone.transform.Find(RelativePath(source.transform, bc));
                if (vis != null) vis.gameObject.SetActive(true);
            }
            // The part matching the source's impostor component is removed from the clone, found
            // by the same relative path.
            if (Compat.TryGet(source, "_impostor", out Component imp) && imp != null)
            {
                Transform imu = clone.transform.Find(RelativePath(source.transform, imp.transform));
                if (imu != null) Object.DestroyImmediate(imu.gameObject);
            }
            // The item the source currently holds is removed by the same path lookup.
            if (source.CurrentEquippable != null)
            {
                Transform ci = clone.transform.Find(RelativePath(source.transform, source.CurrentEquippable.transform));
                if (ci != null) Object.DestroyImmediate(ci.gameObject);
            }
            // Held objects on the copy: umbrellas, and whatever sits at the hands. Found by name on the clone.
            var heldRemoved = new List<GameObject>();
            // Objects are collected first and destroyed afterwards. The null check below skips a
            // child already destroyed with its parent.
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                string nl = t.name.ToLowerInvariant();
                if (nl.Contains("umbrella"))
                {
                    heldRemoved.Add(t.gameObject);
                }
                else if (nl.Contains("alignmentpoint") && nl.Contains("hand"))
                {
                    // At a hand alignment point, only its children are removed, and the point
                    // itself stays.
                    for (int i = 0; i < t.childCount; i++) heldRemoved.Add(t.GetChild(i).gameObject);
                }
            }
            foreach (var g in heldRemoved) if (g != null) Object.DestroyImmediate(g);
            if (heldRemoved.Count > 0)
                LoggerInstance.Msg($"Clone of {source.name}: removed {heldRemoved.Count} held object(s) (umbrella / hand items).");
            // The colours carry over from the source's own renderers, so skin, hair and clothing keep theirs.
            CopyPropertyBlocks(source.gameObject, clone);
            // Must run before StripScripts, while the clone's Eye components can still be read.
            OpenCloneEyes(source, clone);
            foreach (var j in clone.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(j);
            StripScripts(clone);
            StripPhysicsAndEffects(clone);
            if (!clone.activeSelf) clone.SetActive(true);
            // Count the skinned renderers that are actually shown below the holder.
            int drawn = 0;
            foreach (var r in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                bool shown = r.enabled;
                Transform u = r.transform;
                while (shown && u != null && u != holder.transform) { shown = u.gameObject.activeSelf; u = u.parent; }
                if (shown) drawn++;
            }
            // When none is shown, every renderer but the lower detail levels is switched on.
            if (drawn == 0)
                foreach (var r in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    string n = r.name.ToUpperInvariant();
                    if (!n.Contains("LOD1") && !n.Contains("LOD2") && !n.Contains("LOD3")) r.enabled = true;
                }
            foreach (var a in clone.GetComponentsInChildren<Animator>(true))
            {
                // Forced on, since the source's animator may have been disabled.
                a.enabled = true;
                a.applyRootMotion = false;                                 // poses only; the root stays where placed
                a.cullingMode = AnimatorCullingMode.CullUpdateTransforms;  // no transform updates off camera
            }
            building.DontMerge.Add(holder.transform);
            holder.SetActive(true);
            // Returns the clone rather than the holder. The holder carries the position and yaw.
            return clone;
        }

        // Physics, sound, particles and lights: nothing on a copy moves, sounds or shines.
        static void StripPhysicsAndEffects(GameObject go)
        {
            // Joints and ConstantForce are removed before Rigidbody because both require a
            // Rigidbody, and Unity won't remove a component that another still needs.
            foreach (var c in go.GetComponentsInChildren<Joint>(true)) if (c != null) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<ConstantForce>(true)) if (c != null) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<Rigidbody>(true)) if (c != null) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) if (c != null) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<AudioSource>(true)) if (c != null) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) if (c != null) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<ParticleSystem>(true)) if (c != null) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<Light>(true)) if (c != null) Object.DestroyImmediate(c);
        }

        // Scripts may depend on one another, so they are removed over several passes, last first;
        // whatever is left after eight passes is disabled.
        static void StripScripts(GameObject go)
        {
            // found counts scripts tried, not scripts destroyed. A script that can't be destroyed
            // keeps the loop going until all eight passes are used, and then the last line
            // disables it.
            for (int pass = 0; pass < 8; pass++)
            {
                int found = 0;
                var scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
                // Walking from the end removes components listed later before earlier ones.
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    var s = scripts[i];
                    if (s == null) continue;
                    found++;
                    try { Object.DestroyImmediate(s); }
                    catch { }
                }
                if (found == 0) return;
            }
            foreach (var s in go.GetComponentsInChildren<MonoBehaviour>(true)) if (s != null) s.enabled = false;
        }

        // ===================================================================================
        // Eyes on the copies: lids at the source's resting openness, and the parts needed to blink and look.
        // ===================================================================================

        void OpenCloneEyes(Avatar source, GameObject clone)
        {
            // These openness values are kept when the source's resting lid values can't be read.
            var lids = new CloneLids { topOpen = 0.75f, bottomOpen = 0.8f, root = clone.transform };
            try
            {
                // Each step reads a member by name. Any failure, or a top openness of 0.3 or less,
                // keeps the defaults. Exceptions are swallowed for the same reason.
                if (source.Eyes != null
                    && Compat.TryGet(source.Eyes, "_leftEye", out object leftEye) && leftEye != null
                    && Compat.TryGet(leftEye, "_defaultEyelidRestingPosition", out object rest) && rest != null
                    && Compat.TryGet(rest, "TopLidOpenness", out float top)
                    && Compat.TryGet(rest, "BottomLidOpenness", out float bottom)
                    && top > 0.3f)
                {
                    lids.topOpen = top;
                    lids.bottomOpen = bottom;
                }
            }
            catch { }
            // The gathered transforms and renderers are not scripts, so they outlive the Eye
            // components that StripScripts removes later.
            foreach (Eye eye in clone.GetComponentsInChildren<Eye>(true))
            {
                if (Compat.TryGet(eye, "_topLidContainer", out Transform topLid) && topLid != null) lids.top.Add(topLid);
                if (Compat.TryGet(eye, "_bottomLidContainer", out Transform bottomLid) && bottomLid != null) lids.bottom.Add(bottomLid);
                if (Compat.TryGet(eye, "_eyeballRenderer", out MeshRenderer ball) && ball != null) lids.eyeballs.Add(ball);
                if (Compat.TryGet(eye, "_pupilRenderer", out SkinnedMeshRenderer pupil) && pupil != null) lids.pupils.Add(pupil);
                // Pupil entries are added only when both the container and the look origin exist.
                // Adding all six lists in this branch keeps pupilC, origins, pupilRest, fwdLocal,
                // fixBall and fixPupil index-aligned. ball and pupil may still be null.
                if (Compat.TryGet(eye, "_pupilContainer", out Transform pupilC) && pupilC != null
                    && Compat.TryGet(eye, "_lookOrigin", out Transform origin) && origin != null)
                {
                    lids.pupilC.Add(pupilC);
                    lids.origins.Add(origin);
                    lids.pupilRest.Add(pupilC.localRotation);
                    // The look direction is stored in the container's parent space, so it stays
                    // valid as the head turns.
                    lids.fwdLocal.Add(pupilC.parent != null ? pupilC.parent.InverseTransformDirection(origin.forward) : origin.forward);
                    lids.fixBall.Add(ball);
                    lids.fixPupil.Add(pupil);
                }
            }
            // A copy without top lids is not tracked, so no later eye call can reach it.
            if (lids.top.Count == 0) return;
            // The first blink comes 2 to 5 seconds from now.
            lids.nextBlink = UnityEngine.Time.time + Random.Range(2f, 5f);
            SetLids(lids, lids.topOpen, lids.bottomOpen);
            cloneLids.Add(lids);
        }

        // Pupils at rest, once the copy is shown: back to the captured rest, then (by "eyes.rest_mode")
        // 1 - square to the face, 2 - turned from the baked pupil's gaze, 3 - turned from the pupil's bounds.
        void FixPupilRest(CloneLids l)
        {
            // Does nothing until the first pupil renderer is active in the hierarchy.
            if (l.fixPupil.Count == 0 || l.fixPupil[0] == null || !l.fixPupil[0].gameObject.activeInHierarchy) return;
            l.restFixed = true;
            int mode = Mathf.RoundToInt(Tune("eyes.rest_mode", 1f));
            l.restMode = mode;
            // The first call takes a snapshot. Later calls restore from it, so switching modes
            // always starts from the same captured rest.
            if (l.capturedRest == null)
            {
                l.capturedRest = new List<Quaternion>(l.pupilRest);
                l.capturedFwd = new List<Vector3>(l.fwdLocal);
            }
            for (int i = 0; i < l.pupilC.Count; i++)
            {
                if (l.pupilC[i] == null) continue;
                l.pupilC[i].localRotation = l.capturedRest[i];
                l.pupilRest[i] = l.capturedRest[i];
                l.fwdLocal[i] = l.capturedFwd[i];
            }
            // Mode 0 keeps the captured rest as it is.
            if (mode == 0) return;
            Vector3 face = l.root != null ? l.root.forward : Vector3.forward;
            Vector3 ahead = face;
            // With two eyeballs, ahead is the horizontal line perpendicular to the eye-to-eye
            // line, flipped to agree with the face. For example, eyes along +x give Cross(x, up) =
            // +z, which is kept when the face points +z.
            if (l.fixBall.Count == 2 && l.fixBall[0] != null && l.fixBall[1] != null)
            {
                Vector3 across = l.fixBall[1].bounds.center - l.fixBall[0].bounds.center;
                across.y = 0f;
                if (across.sqrMagnitude > 1e-06f)
                {
                    ahead = Vector3.Cross(across.normalized, Vector3.up);
                    if (Vector3.Dot(ahead, face) < 0f) ahead = -ahead;
                }
            }
            for (int i = 0; i < l.pupilC.Count && i < l.fixPupil.Count; i++)
            {
                Transform pc = l.pupilC[i];
                MeshRenderer ball = l.fixBall[i];
                SkinnedMeshRenderer pupil = l.fixPupil[i];
                if (pc == null || pc.parent == null) continue;
                if (mode == 1)
                {
                    pc.localRotation = Quaternion.identity;
                    l.pupilRest[i] = Quaternion.identity;
                    l.fwdLocal[i] = pc.parent.InverseTransformDirection(ahead);
                    continue;
                }
                // Modes 2 and 3 both need the eyeball and the pupil renderer.
                if (ball == null || pupil == null) continue;
                Vector3 gaze;
                if (mode == 3)
                {
                    gaze = pupil.bounds.center - ball.bounds.center;
                    if (gaze.sqrMagnitude < 1e-10f) continue;
                    gaze.Normalize();
                }
                else if (!PupilGaze(ball, pupil, out gaze)) continue;
                float off = Vector3.Angle(gaze, ahead);
                // eyeFixLogged counts across all copies, so at most 16 messages are logged in
                // total.
                if (eyeFixLogged++ < 16)
                    LoggerInstance.Msg($"Eyes: pupil rest was {off:0} deg off straight ahead (up {Vector3.Dot(gaze, Vector3.up):0.00}) - straightened");
                // A pupil more than 70 degrees off is left unturned.
                if (off > 70f) continue;
                // The world rotation taking gaze onto ahead is applied on top of the current one.
                // The result is then stored as the new rest.
                pc.rotation = Quaternion.FromToRotation(gaze, ahead) * pc.rotation;
                l.pupilRest[i] = pc.localRotation;
                l.fwdLocal[i] = pc.parent.InverseTransformDirection(ahead);
            }
        }

        // Heavy lids for the copies under root.
        void StonedEyesOf(Transform root)
        {
            // A copy belongs to root when its first top lid is under it, IsChildOf also holding
            // for root itself. Here the values are only stored, and the lids are not moved.
            foreach (var l in cloneLids)
                if (l.top.Count > 0 && l.top[0] != null && l.top[0].IsChildOf(root))
                {
                    l.stoned = true;
                    l.topOpen = 0.45f;
                    l.bottomOpen = 0.7f;
                }
        }

        // Where the pupil looks: from the eyeball's centre to the centre of the baked pupil mesh.
        static bool PupilGaze(MeshRenderer ball, SkinnedMeshRenderer pupil, out Vector3 gaze)
        {
            gaze = Vector3.zero;
            try
            {
                // The baked vertices are averaged, and the average is turned to world space with
                // the renderer's position and rotation at unit scale.
                var baked = new Mesh();
                pupil.BakeMesh(baked);
                Vector3[] verts = baked.vertices;
                // Any exception, an empty mesh or a near-zero gaze gives false, and the caller
                // then skips that pupil.
                Object.Destroy(baked);
                if (verts.Length == 0) return false;
                Vector3 centre = Vector3.zero;
                foreach (var v in verts) centre += v;
                centre /= verts.Length;
                Vector3 world = Matrix4x4.TRS(pupil.transform.position, pupil.transform.rotation, Vector3.one).MultiplyPoint3x4(centre);
                gaze = world - ball.bounds.center;
                if (gaze.sqrMagnitude < 1e-08f) return false;
                gaze.Normalize();
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Lids from shut (0) to fully open (1).
        static void SetLids(CloneLids lids, float top, float bottom)
        {
            // Top lids turn toward -90 degrees about x and bottom lids toward +90. For example,
            // top 0.75 gives about -67.5 degrees and bottom 0.8 gives 72.
            foreach (var t in lids.top) if (t != null) t.localRotation = Quaternion.Lerp(Quaternion.identity, Quaternion.Euler(-90f, 0f, 0f), top);
            foreach (var t in lids.bottom) if (t != null) t.localRotation = Quaternion.Lerp(Quaternion.identity, Quaternion.Euler(90f, 0f, 0f), bottom);
        }

        void CloseEyesOf(Transform root)
        {
            if (root == null) return;
            foreach (var l in cloneLids)
                if (l.top.Count > 0 && l.top[0] != null && l.top[0].IsChildOf(root))
                {
                    // The lids are shut at once, and the asleep flag is stored on the record.
                    l.asleep = true;
                    SetLids(l, 0f, 0f);
                }
        }

        /// <summary>
        /// Only blend shape 0 is set, with amount passed as it is, on pupils that have at least one
        /// shape.
        /// </summary>
        void DilatePupilsOf(Transform root, float amount)
        {
            if (root == null) return;
            foreach (var l in cloneLids)
            {
                if (l.top.Count == 0 || l.top[0] == null || !l.top[0].IsChildOf(root)) continue;
                foreach (var p in l.pupils)
                    if (p != null && p.sharedMesh != null && p.sharedMesh.blendShapeCount > 0) p.SetBlendShapeWeight(0, amount);
            }
        }

        // Wide eyes, full pupils and the game's shroom eyeball material for the copies under root.
        // False when that material cannot be found.
        bool ShroomEyesOf(Transform root)
        {
            // A null root does nothing and reports success.
            if (root == null) return true;
            if (shroomEyeMat == null)
            {
                try
                {
                    // Searched only while the cached material is null, so a failed search is tried
                    // again on the next call.
                    foreach (var def in Resources.FindObjectsOfTypeAll<ShroomDefinition>())
                        if (def != null && def.EyeballMaterial != null)
                        {
                            shroomEyeMat = def.EyeballMaterial;
                            break;
                        }
                }
                catch { }
            }
            bool any = false;
            foreach (var l in cloneLids)
            {
                if (l.top.Count == 0 || l.top[0] == null || !l.top[0].IsChildOf(root)) continue;
                l.topOpen = 1f;
                l.bottomOpen = 1f;
                foreach (var p in l.pupils)
                    if (p != null && p.sharedMesh != null && p.sharedMesh.blendShapeCount > 0) p.SetBlendShapeWeight(0, 100f);
                // Returns false at the first matching copy when the material is missing. That
                // copy's openness and pupils have already been set by then.
                if (shroomEyeMat == null) return false;
                foreach (var r in l.eyeballs) if (r != null) r.sharedMaterial = shroomEyeMat;
                any = true;
            }
            // Also true when the material exists but no copy is under root.
            return any || shroomEyeMat != null;
        }
    }
}
