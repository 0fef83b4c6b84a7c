/*
 * Takes debug "flag" snapshots of the scene and loads GLB models as Unity meshes. In dev mode,
 * UpdateFlag runs a job queue through one off-screen camera. Each call reads back the frame that
 * the previous job rendered, then starts the next job. A grab every half second feeds a
 * before-buffer. A flag writes that buffer, an info file, a front view and close-ups of the person
 * FlagTarget picks, and BufferFrame then saves more frames to an after folder. ModelGlb places
 * props that LoadGlb parses from the binary glTF container and caches by file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Does nothing unless DevMode is set. The readback of last call's job comes first, so it
        /// still completes when the player has just left the area. Only then does a new job start,
        /// and at most one starts per call, because flagCam holds a single pending frame.
        /// </summary>
        private void UpdateFlag()
        {
            if (!DevMode) return;
            Camera main = Camera.main;
            // With no main camera, during a tour (tourIndex >= 0) or while paused, the camera is
            // switched off. If it was still on, the frame in flight is dropped and is not retried.
            if (main == null || tourIndex >= 0 || flagPaused)
            {
                if (flagCam != null && flagCam.enabled) { flagCam.enabled = false; flagRendering = null; }
                return;
            }
            // The before-window is kept only inside the Halden or near its queue.
            // Anywhere else the loop neither grabs nor keeps frames.
            bool inClub = current != null ||
                (clubQueueRoot != null &&
                 (clubQueueRoot.position - Camera.main.transform.position).sqrMagnitude < 45f * 45f);
            // Any exception pauses the half-second grabs for 5 s, drops the job in flight and
            // switches the camera off, so a failing grab path is not hit again on every call.
            try
            {
                // A job was rendered since the last call, and its pixels are now in flagRt.
                if (flagRendering != null)
                {
                    var raw = GrabFlagPixels();
                    if (raw != null)
                    {
                        FlagJob j = flagRendering; flagRendering = null;
                        // rawDone takes precedence over done. Buffer grabs receive raw bytes and
                        // encode only when a frame must be saved, while done jobs receive a
                        // finished JPEG.
                        if (j.rawDone != null) j.rawDone(raw);
                        else if (j.done != null) j.done(EncodeFlagJpg(raw));
                    }
                }
                if (!inClub)
                {
                    // Leaving the area empties the before-buffer, so frames from an earlier visit
                    // never end up in a later flag's before folder.
                    if (flagBefore.Count > 0) flagBefore.Clear();
                    return;
                }
                // MakeFlag only queues the image jobs. Their files are written on later calls, as
                // each job is rendered and read back.
                if (Input.GetKeyDown(KeyCode.F12) || flagRequested) { flagRequested = false; MakeFlag(main); }
                if (Time.unscaledTime >= flagNextGrab)
                {
                    flagNextGrab = Time.unscaledTime + 0.5f;
                    // One grab for the before-buffer every half second.
                    flagJobs.Enqueue(new FlagJob { followPlayer = true, rawDone = BufferFrame });
                }
                if (flagJobs.Count > 0 && flagRendering == null)
                {
                    FlagJob j = flagJobs.Dequeue();
                    // This runs for every job, not just the first, because it also copies the main
                    // camera's current settings again.
                    EnsureFlagCamera(main);
                    // Buffer and view jobs take the player's camera pose at the moment they start.
                    // Close-up jobs use the pose stored in the job.
                    if (j.followPlayer)
                    {
                        flagCam.transform.position = main.transform.position;
                        flagCam.transform.rotation = main.transform.rotation;
                        flagCam.fieldOfView = main.fieldOfView;
                    }
                    else
                    {
                        flagCam.transform.position = j.pos;
                        flagCam.transform.rotation = j.rot;
                        flagCam.fieldOfView = j.fov;
                    }
                    flagCam.enabled = true;          // one frame: read back on the next update
                    flagRendering = j;
                }
            }
            catch (Exception e) { LoggerInstance.Warning("FLAG: " + e.Message); flagNextGrab = Time.unscaledTime + 5f; flagRendering = null; if (flagCam != null) flagCam.enabled = false; }
        }

        /// <summary>Keep the last 5 s: save each frame until the after-window is full.
        /// Frames keep their capture order by index; the folder name sorts anyway.</summary>
        private void BufferFrame(byte[] raw)
        {
            // While a flag's after-window is open (flagDir set, flagAfterLeft > 0), each buffer
            // grab is also saved. At one grab per half second, ten frames cover about 5 s.
            if (flagDir != null && flagAfterLeft > 0)
            {
                File.WriteAllBytes(Path.Combine(flagDir, "after", "f" + (flagAfterIndex++).ToString("000") + ".jpg"), EncodeFlagJpg(raw));
                // Clearing flagDir closes the window. The next MakeFlag reopens it with a new
                // folder.
                if (--flagAfterLeft == 0) { LoggerInstance.Msg("FLAG: saved -> " + flagDir); flagDir = null; }
            }
            // The before-buffer holds raw, unencoded frames and is capped at ten, about 5 s of
            // grabs, with the oldest dropped first. JPEG encoding waits until a flag needs the
            // frames.
            flagBefore.Enqueue(raw);
            while (flagBefore.Count > 10) flagBefore.Dequeue();
        }

        /// <summary>Read the render texture into plain bytes and switch the one-shot
        /// camera off again.</summary>
        private byte[] GrabFlagPixels()
        {
            // The active render texture is swapped only for ReadPixels and restored right after,
            // so other rendering keeps its target.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = flagRt;
            flagTex.ReadPixels(new Rect(0, 0, FlagW, FlagH), 0, 0);
            flagTex.Apply();
            RenderTexture.active = prev;
            // Switching off here makes the camera render only the one frame each job needs.
            flagCam.enabled = false;         // one-shot
            // The Il2Cpp array is copied element by element into a managed byte[]. That copy stays
            // valid after flagTex is overwritten by later grabs or encodes.
            Il2CppStructArray<byte> raw = flagTex.GetRawTextureData();
            var bytes = new byte[raw.Length];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = raw[i];
            return bytes;
        }

        /// <summary>jpg q80 of an already-grabbed frame.</summary>
        private byte[] EncodeFlagJpg(byte[] raw)
        {
            // Uses flagTex as scratch space and overwrites whatever it held. The bytes must have
            // the RGB24, FlagW by FlagH layout that GrabFlagPixels produces.
            flagTex.LoadRawTextureData(raw);
            flagTex.Apply(false);
            Il2CppStructArray<byte> jpg = ImageConversion.EncodeToJPG(flagTex, 80);
            var b = new byte[jpg.Length];
            for (int i = 0; i < b.Length; i++) b[i] = jpg[i];
            return b;
        }
        /// <summary>
        /// Creates the flag camera, render target and readback texture on first use, then resets
        /// the camera from main on every call.
        /// </summary>
        private void EnsureFlagCamera(Camera main)
        {
            if (flagCam == null)
            {
                var go = new GameObject("MeldanixFlagCamera");
                UnityEngine.Object.DontDestroyOnLoad(go);
                flagCam = go.AddComponent<Camera>();
            }
            // The mod's own render target and readback texture.
            if (flagRt == null) { flagRt = new RenderTexture(FlagW, FlagH, 24); flagRt.Create(); }
            // RGB24 fixes the byte layout shared by GrabFlagPixels and EncodeFlagJpg.
            if (flagTex == null) flagTex = new Texture2D(FlagW, FlagH, TextureFormat.RGB24, false);
            // CopyFrom also brings over main's target texture, so it must run before the overrides
            // below or the camera would render to main's target.
            flagCam.CopyFrom(main);
            flagCam.targetTexture = flagRt;
            flagCam.nearClipPlane = 0.05f;
            flagCam.depth = -21;  // renders before the other cameras
        }

        /// <summary>The person whose body is nearest the centre of the view, or null -
        /// what the player is facing. The club crowd and the queue count; the best four
        /// candidates are kept in flagCandidates for the info file.</summary>
        private ClubPerson FlagTarget(Camera cam)
        {
            // Cleared on each call, so the info file lists only the candidates for this key press.
            flagCandidates.Clear();
            ClubPerson best = null; float bestD = float.MaxValue;
            // Each body is probed at head, chest, hips and knees; the score weighs the
            // distance off the view ray and, lightly, the distance along it.
            var list = new List<ClubPerson>(clubPeople);
            // People in the queue are scored alongside the club crowd.
            list.AddRange(clubQueue);
            Vector3 o = cam.transform.position, fw = cam.transform.forward;
            var found = new List<KeyValuePair<float, string>>();
            foreach (var c in list)
            {
                // People without a holder, or whose holder is inactive, are skipped.
                if (c.holder == null || !c.holder.gameObject.activeInHierarchy) continue;
                float off = float.MaxValue, depth = 0f;
                // Missing bones fall back to fixed heights above the holder (1.6, 1.3 and 0.9 m).
                // The knee probe is always 0.5 m above the holder.
                Vector3[] probes = {
                    c.head  != null ? c.head.position  : c.holder.position + Vector3.up * 1.6f,
                    c.chest != null ? c.chest.position : c.holder.position + Vector3.up * 1.3f,
                    c.hips  != null ? c.hips.position  : c.holder.position + Vector3.up * 0.9f,
                    c.holder.position + Vector3.up * 0.5f };
                foreach (var p in probes)
                {
                    // along is the probe's depth along the view ray. Probes nearer than 0.2 m or
                    // farther than 25 m are ignored.
                    float along = Vector3.Dot(p - o, fw);
                    if (along < 0.2f || along > 25f) continue;
                    // dd is the probe's perpendicular distance from the ray: the point on the ray
                    // at the same depth, minus the probe.
                    float dd = (o + fw * along - p).magnitude;
                    // The probe closest to the ray sets both off and depth for this person.
                    if (dd < off) { off = dd; depth = along; }
                }
                // If every probe was out of range, off is still float.MaxValue and the person is
                // dropped, as is anyone more than 0.8 m off the ray.
                if (off > 0.8f) continue;
                // Lower scores win. A chest 0.3 m off the ray at 4 m scores 0.3*3 + 4*0.15 = 1.5,
                // while one 0.1 m off at 12 m scores 0.3 + 1.8 = 2.1. Closeness to the ray
                // outweighs distance.
                float d = off * 3f + depth * 0.15f;
                found.Add(new KeyValuePair<float, string>(d, c.sourceName + " (" + c.role + ") " + off.ToString("F2") + " m off the ray, " + depth.ToString("F1") + " m away"));
                if (d < bestD) { bestD = d; best = c; }
            }
            // Sorting ascending by score puts the best candidates first, so the first four are
            // kept.
            found.Sort((x, y) => x.Key.CompareTo(y.Key));
            for (int i = 0; i < found.Count && i < 4; i++) flagCandidates.Add(found[i].Value);
            return best;
        }

        /// <summary>
        /// Only the images are left to queued jobs on later calls. The before frames and info.txt
        /// are written synchronously, before MakeFlag returns.
        /// </summary>
        private void MakeFlag(Camera cam)
        {
            // Everything is taken from the moment of the key press: the frames already
            // buffered, this view, close-ups of the person faced and the frames after it.
            flagCount++;
            ClubPerson best = FlagTarget(cam);
            // A null sourceName is written as "x". With no target, the folder name ends in
            // "nobody".
            string who = best != null ? best.sourceName ?? "x" : "nobody";
            // The folder name joins the two-digit flag count, the time of day and the name with
            // spaces turned into underscores, e.g. 03_142510_Some_Name.
            string folder = Path.Combine(FlagsFolder, flagCount.ToString("00") + "_" + DateTime.Now.ToString("HHmmss") + "_" + who.Replace(' ', '_'));
            Directory.CreateDirectory(Path.Combine(folder, "before"));
            Directory.CreateDirectory(Path.Combine(folder, "after"));
            // The five seconds before the key press, oldest first.
            int n = 0;
            // The queue enumerates oldest first, so f000 is the earliest frame. Each frame is
            // JPEG-encoded here, during this call.
            foreach (byte[] raw in flagBefore)
                File.WriteAllBytes(Path.Combine(folder, "before", "f" + (n++).ToString("000") + ".jpg"), EncodeFlagJpg(raw));

            // The front view from the player's camera.
            string f0 = folder;
            // The view job is queued before the close-ups, so it renders first, after any jobs
            // already waiting.
            flagJobs.Enqueue(new FlagJob { followPlayer = true,
                done = (jpg) => File.WriteAllBytes(Path.Combine(f0, "view.jpg"), jpg) });
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("FLAG #" + flagCount + "  " + DateTime.Now + "  SyroNor " + "0.8.4" + "  building: " + (current != null ? current.GameName : "- (outside)"));
            // Positions are given relative to the person's parent, else the building interior,
            // else in world space when neither exists.
            Transform room = best != null && best.holder != null ? best.holder.parent :
                (current != null && current.Interior != null ? current.Interior.transform : null);
            Vector3 lp = room != null ? room.InverseTransformPoint(cam.transform.position) : cam.transform.position;
            Vector3 fp = room != null ? room.InverseTransformDirection(cam.transform.forward) : cam.transform.forward;
            sb.AppendLine("player camera (room space): " + lp.x.ToString("F2") + ", " + lp.y.ToString("F2") + ", " + lp.z.ToString("F2") +
                "  looking: " + fp.x.ToString("F2") + ", " + fp.y.ToString("F2") + ", " + fp.z.ToString("F2"));
            sb.AppendLine("people near the middle of the view: " + (flagCandidates.Count > 0 ? string.Join(" | ", flagCandidates.ToArray()) : "none"));
            if (best == null) sb.AppendLine("No person in the middle of the view (within 12 deg / 20 m) - the view and the buffer are saved anyway.");
            else
            {
                Vector3 lb = room != null ? room.InverseTransformPoint(best.holder.position) : best.holder.position;
                sb.AppendLine("person: " + best.sourceName + "  role: " + best.role + "  move: " + best.move + "  ts: " + best.ts + "  queue (outside): " + best.outside);
                sb.AppendLine("position (room space): " + lb.x.ToString("F2") + ", " + lb.y.ToString("F2") + ", " + lb.z.ToString("F2") +
                    "  yaw: " + best.holder.eulerAngles.y.ToString("F0"));
                sb.AppendLine("clip: " + (best.clip != null ? best.clip.name : "-") + "  alt: " + (best.alt != null ? best.alt.name : "-") +
                    "  override: " + (best.overrideClip != null ? best.overrideClip.name : "-") +
                    "  animBody: " + (best.animBody ?? "-") + "  useAnim: " + best.useAnim);
                // Animator errors are swallowed so the info file is still written.
                try {
                    if (best.an != null) {
                        AnimatorStateInfo s = best.an.GetCurrentAnimatorStateInfo(0);
                        string nm = "?";
                        // IsName only confirms a given name, so the current state is tested
                        // against this fixed list. Any other state prints "?".
                        string[] probe = { "Standing", "Sitting", "Sitting Idle", "Dancing", "Shuffling", "House Dancing", "Pissing", "Vomiting", "Skate Idle", "Get Up (Back)" };
                        for (int i = 0; i < probe.Length; i++) if (s.IsName(probe[i])) { nm = probe[i]; break; }
                        sb.AppendLine("animator layer 0: " + nm + "  t=" + s.normalizedTime.ToString("F2") + "  speed=" + best.an.speed.ToString("F2") + "  inTransition=" + best.an.IsInTransition(0));
                    }
                } catch { }
                if (best.hips != null) sb.AppendLine("hips height over the holder: " + (best.hips.position.y - best.holder.position.y).ToString("F2") + " m  anchorHips: " + best.anchorHips);
                // The sk fields are one shared skater state, printed only when the target's role
                // is "skater".
                if (best.role == "skater") sb.AppendLine("skater state: " + skState + "  t=" + skT.ToString("F2") + "  trick=" + skTrick + "  crouch=" + skCrouch.ToString("F2"));
                if (best.path != null && best.path.Count > 0) sb.AppendLine("walking: " + best.path.Count + " points left, speed " + best.walkV.ToString("F2"));
                // Close-up frames from the front, side and back, written when each grab answers.
                Vector3 b = best.chest != null ? best.chest.position : best.holder.position + Vector3.up * 1.1f;
                // Forward is flattened onto the ground. If it was nearly vertical (squared length
                // under 0.01), world forward is used instead.
                Vector3 fwd = best.holder.forward; fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward; fwd.Normalize();
                // side is perpendicular to fwd on the ground plane.
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                // close_back looks from behind and 0.4 to the side. It is normalized so it stays
                // 1.8 m out like the others.
                var shots = new[] { new { n = "close_front", d = fwd },
                    new { n = "close_side", d = side }, new { n = "close_back", d = (-fwd + side * 0.4f).normalized } };
                foreach (var s in shots)
                {
                    // The camera sits 1.8 m from the chest point along the shot direction and 0.25
                    // m higher, looking back at that point with a 50-degree field of view.
                    Vector3 cp = b + s.d * 1.8f + Vector3.up * 0.25f;
                    // file is declared inside the loop so each lambda captures its own path.
                    string file = Path.Combine(folder, s.n + ".jpg");
                    flagJobs.Enqueue(new FlagJob { pos = cp, rot = Quaternion.LookRotation(b - cp), fov = 50,
                        done = (jpg) => File.WriteAllBytes(file, jpg) });
                }
            }
            // The after-window opens once info.txt is written, and the next ten buffer grabs go to
            // after/f000 to f009. A new flag before these finish sends the remaining frames to the
            // new folder.
            File.WriteAllText(Path.Combine(folder, "info.txt"), sb.ToString());
            // After-window: 10 frames while we keep walking.
            flagDir = folder; flagAfterLeft = 10; flagAfterIndex = 0;
            LoggerInstance.Msg("FLAG #" + flagCount + ": " + who + (best != null ? " (" + best.role + ")" : "") + " - recording 5 s more -> " + folder);
        }

        /// <summary>
        /// Returns null if the model cannot be loaded. Otherwise it returns a holder under parent
        /// at pos, turned by yaw around Y, with a child mesh scaled to height.
        /// </summary>
        private GameObject ModelGlb(Transform parent, string file, Vector3 pos, float height, float yaw = 0f)
        {
            GlbModel g = LoadGlb(file);
            if (g == null) return null;
            // Scale is uniform: a model 4 units tall placed at height 2 gets s = 0.5. The 0.001
            // floor avoids dividing by zero for a flat model.
            float s = height / Mathf.Max(0.001f, g.bounds.size.y);   // target height, modeled proportions kept
            var holder = new GameObject("Glb_" + Path.GetFileNameWithoutExtension(file)).transform;
            holder.SetParent(parent, false);
            holder.localPosition = pos;
            holder.localRotation = Quaternion.Euler(0f, yaw, 0f);
            var go = new GameObject("Mesh");
            go.layer = floorLayer;
            go.transform.SetParent(holder, false);
            go.transform.localScale = Vector3.one * s;
            // Feet on the floor, centred on the holder - same rule as every modeled prop.
            go.transform.localPosition = new Vector3(-g.bounds.center.x, -g.bounds.min.y, -g.bounds.center.z) * s;
            // The mesh and material come from LoadGlb's cache and are shared by every instance of
            // the same file.
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = g.mesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = g.mat;
            if (building != null) building.DontMerge.Add(holder);
            return holder.gameObject;
        }

        /// <summary>Load a GLB model from the mod's assets once and cache its mesh and
        /// material.</summary>
        private GlbModel LoadGlb(string file)
        {
            // A cached entry is reused only while its mesh still exists. A failed load is never
            // stored, so it is tried again on the next call.
            if (glbModels.TryGetValue(file, out GlbModel cached) && cached != null && cached.mesh != null) return cached;
            try
            {
                byte[] d;
                using (var s = ModAssets.Open(file))
                {
                    if (s == null) { LoggerInstance.Warning("GLB: missing asset " + file); return null; }
                    d = new byte[s.Length];
                    // Stream.Read may return fewer bytes than asked, so the loop runs until the
                    // buffer is full or the stream ends.
                    for (int got = 0; got < d.Length; )
                    {
                        int read = s.Read(d, got, d.Length - got);
                        if (read <= 0) break;
                        got += read;
                    }
                }
                // The first four bytes must match the GLB magic. Fewer than 20 bytes cannot hold
                // the 12-byte header plus the first chunk header.
                if (d.Length < 20 || BitConverter.ToUInt32(d, 0) != 0x46546C67) { LoggerInstance.Warning("GLB: not a GLB file: " + file); return null; }
                // The first chunk's length sits at offset 12, and its JSON text starts at 20.
                int len0 = BitConverter.ToInt32(d, 12);
                var json = MiniJson.Parse(System.Text.Encoding.UTF8.GetString(d, 20, len0)) as Dictionary<string, object>;
                // The binary chunk follows the JSON after its own 8-byte header, so len0 = 1000
                // puts binary data at 1028. All bufferView offsets count from bin.
                int bin = 20 + len0 + 8;
                var accessors = (List<object>)json["accessors"];
                var views = (List<object>)json["bufferViews"];
                // Only the first primitive of the first mesh is imported.
                var prim = (Dictionary<string, object>)((List<object>)((Dictionary<string, object>)((List<object>)json["meshes"])[0])["primitives"])[0];
                var attrs = (Dictionary<string, object>)prim["attributes"];
                // POSITION and indices are required. Normals and UVs are read only when present.
                float[] pos = ReadFloats(d, bin, accessors, views, MiniJson.Int(attrs["POSITION"]), 3);
                float[] nor = attrs.ContainsKey("NORMAL") ? ReadFloats(d, bin, accessors, views, MiniJson.Int(attrs["NORMAL"]), 3) : null;
                float[] uv  = attrs.ContainsKey("TEXCOORD_0") ? ReadFloats(d, bin, accessors, views, MiniJson.Int(attrs["TEXCOORD_0"]), 2) : null;
                int[] idx = ReadIndices(d, bin, accessors, views, MiniJson.Int(prim["indices"]));
                int n = pos.Length / 3;
                // glTF is right-handed, Unity left-handed: negate X and swap the
                // winding order of every triangle.
                var v = new Vector3[n];
                // X is negated, so a glTF position (1, 2, 3) becomes (-1, 2, 3).
                for (int i = 0; i < n; i++) v[i] = new Vector3(-pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                // Swapping the last two indices reverses each triangle: (0, 1, 2) becomes (0, 2,
                // 1), so faces stay front-facing after the X mirror.
                for (int t0 = 0; t0 + 2 < idx.Length; t0 += 3) { int sw = idx[t0 + 1]; idx[t0 + 1] = idx[t0 + 2]; idx[t0 + 2] = sw; }
                var mesh = new Mesh { name = "Glb_" + file };
                // Up to 65000 vertices use 16-bit indices; above that, 32-bit.
                mesh.indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.vertices = v;
                // glTF's V axis points down, Unity's up. Normals below negate X like
                // the positions.
                if (uv != null) { var cT = new Vector2[n]; for (int i = 0; i < n; i++) cT[i] = new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]); mesh.uv = cT; }
                // Unity checks triangle indices against the vertex count, so vertices must be set
                // before triangles.
                mesh.triangles = idx;
                if (nor != null) { var cN = new Vector3[n]; for (int i = 0; i < n; i++) cN[i] = new Vector3(-nor[i * 3], nor[i * 3 + 1], nor[i * 3 + 2]); mesh.normals = cN; }
                else mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // Tangents are computed from the normals and UVs, so this runs after both are set.
                mesh.RecalculateTangents();
                // The mesh, material and textures are kept across scene loads, because the cache
                // outlives scenes.
                UnityEngine.Object.DontDestroyOnLoad(mesh);
                var mat = new Material(shader) { name = "Glb_" + file };
                // White base colour either way, so the texture (when there is one) shows untinted.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                Texture2D ct = null, mr = null;
                if (json.ContainsKey("materials"))
                {
                    // Only the first material is read, and from it only the base colour and
                    // metallic-roughness textures.
                    var m0 = (Dictionary<string, object>)((List<object>)json["materials"])[0];
                    var pb = m0.TryGetValue("pbrMetallicRoughness", out object pbo) ? pbo as Dictionary<string, object> : null;
                    if (pb != null)
                    {
                        if (pb.ContainsKey("baseColorTexture")) ct = ReadTexture(d, bin, json, views, (Dictionary<string, object>)pb["baseColorTexture"], false);
                        if (pb.ContainsKey("metallicRoughnessTexture")) mr = ReadTexture(d, bin, json, views, (Dictionary<string, object>)pb["metallicRoughnessTexture"], true);
                    }
                }
                if (ct != null)
                {
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", ct);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", ct);
                }
                // With a metal/rough map, _Metallic is 1 and smoothness comes from
                // Tune("glb.smoothness", default 0.9). Without one, the material is non-metal with
                // 0.3 smoothness.
                if (mr != null && mat.HasProperty("_MetallicGlossMap"))
                {
                    mat.SetTexture("_MetallicGlossMap", mr);
                    mat.EnableKeyword("_METALLICSPECGLOSSMAP");
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 1f);
                    if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", Tune("glb.smoothness", 0.9f));
                }
                else
                {
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                    if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.3f);
                }
                UnityEngine.Object.DontDestroyOnLoad(mat);
                var gm = new GlbModel { mesh = mesh, mat = mat, bounds = mesh.bounds };
                // Cached only after a complete, successful load.
                glbModels[file] = gm;
                LoggerInstance.Msg("GLB: " + file + " - " + n + " vertices, " + (idx.Length / 3) + " triangles, size " + gm.bounds.size.x.ToString("0.00") + " x " + gm.bounds.size.y.ToString("0.00") + " x " + gm.bounds.size.z.ToString("0.00") +
                    ", textures " + (ct != null ? ct.width + "px" : "none") + " / " + (mr != null ? "metal+smoothness" : "none"));
                return gm;
            }
            catch (Exception e) { LoggerInstance.Warning("GLB: " + file + " could not be read: " + e); return null; }
        }

        /// <summary>
        /// Copies len bytes starting at start into a new array, and throws if that range runs past
        /// the end of d.
        /// </summary>
        private static byte[] Slice(byte[] d, int start, int len) { var b = new byte[len]; Buffer.BlockCopy(d, start, b, 0, len); return b; }

        /// <summary>
        /// Reads comps 32-bit floats per element. The offset is bin plus the view offset plus the
        /// accessor offset. Without byteStride, elements are packed; for comps 3, element i
        /// component c sits at off + i*12 + c*4.
        /// </summary>
        private static float[] ReadFloats(byte[] d, int bin, List<object> accessors, List<object> views, int ai, int comps)
        {
            var acc = (Dictionary<string, object>)accessors[ai];
            var view = (Dictionary<string, object>)views[MiniJson.Int(acc["bufferView"])];
            int count = MiniJson.Int(acc["count"]);
            int off = bin + MiniJson.Int(view, "byteOffset") + MiniJson.Int(acc, "byteOffset");
            int stride = view.ContainsKey("byteStride") ? MiniJson.Int(view["byteStride"]) : comps * 4;
            var r = new float[count * comps];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++)
                    r[i * comps + c] = BitConverter.ToSingle(d, off + i * stride + c * 4);
            return r;
        }

        private static int[] ReadIndices(byte[] d, int bin, List<object> accessors, List<object> views, int ai)
        {
            var acc = (Dictionary<string, object>)accessors[ai];
            var view = (Dictionary<string, object>)views[MiniJson.Int(acc["bufferView"])];
            int count = MiniJson.Int(acc["count"]);
            // componentType 5125 reads four-byte indices, 5123 two-byte, and any other value
            // one-byte, always tightly packed.
            int ct = MiniJson.Int(acc["componentType"]);
            int off = bin + MiniJson.Int(view, "byteOffset") + MiniJson.Int(acc, "byteOffset");
            var r = new int[count];
            for (int i = 0; i < count; i++)
                r[i] = ct == 5125 ? (int)BitConverter.ToUInt32(d, off + i * 4)
                     : ct == 5123 ? BitConverter.ToUInt16(d, off + i * 2)
                     : d[off + i];
            return r;
        }

        /// <summary>
        /// Follows texRef's index to the textures entry, then to its source image and that image's
        /// bufferView. LoadImage decodes those bytes.
        /// </summary>
        private static Texture2D ReadTexture(byte[] d, int bin, Dictionary<string, object> json, List<object> views, Dictionary<string, object> texRef, bool metalRough)
        {
            var tex = (Dictionary<string, object>)((List<object>)json["textures"])[MiniJson.Int(texRef["index"])];
            var img = (Dictionary<string, object>)((List<object>)json["images"])[MiniJson.Int(tex["source"])];
            var view = (Dictionary<string, object>)views[MiniJson.Int(img["bufferView"])];
            var bytes = Slice(d, bin + MiniJson.Int(view, "byteOffset"), MiniJson.Int(view["byteLength"]));
            // 2x2 is a placeholder that LoadImage resizes. The last argument makes the metal/rough
            // texture linear, while colour textures stay sRGB.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, metalRough);
            ImageConversion.LoadImage(t, bytes);
            if (metalRough)
            {
                // glTF puts ROUGHNESS in G and metallic in B, but Unity's MetallicGlossMap
                // reads SMOOTHNESS in A with metallic in R.
                var px = t.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    byte rough = px[i].g, metal = px[i].b;
                    // For example, roughness 200 and metal 50 become (50, 50, 50, 55).
                    px[i] = new Color32(metal, metal, metal, (byte)(255 - rough));
                }
                t.SetPixels32(px);
                // Apply(true) rebuilds the mipmaps from the rewritten pixels.
                t.Apply(true);
            }
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }
    }
}
