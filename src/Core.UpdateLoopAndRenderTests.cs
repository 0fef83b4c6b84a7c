using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace SyroNor;

public partial class Core : MelonLoader.MelonMod
{
    // 2D barycentric coordinates of p inside triangle abc, or false when p is outside it.
    private static bool Bary(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out Vector3 bc)
    {
        bc = Vector3.zero;
        Vector2 v0 = b - a;
        Vector2 v1 = c - a;
        Vector2 v2 = p - a;
        // d is twice the signed area of abc. A near-zero d means a degenerate triangle, and p is
        // then reported as outside.
        float d = v0.x * v1.y - v1.x * v0.y;
        if (Mathf.Abs(d) < 1e-9f) return false;
        float v = (v2.x * v1.y - v1.x * v2.y) / d;
        float w = (v0.x * v2.y - v2.x * v0.y) / d;
        float u = 1f - v - w;
        // small tolerance
        if (u < -1e-4f || v < -1e-4f || w < -1e-4f) return false;
        bc = new Vector3(u, v, w);
        return true;
    }

    // Where, on the 2D mouth canvas (uv 0..1), the mouth is on this texture, and NaN,NaN
    // when the layer draws none. Cached by texture name. The texture is blitted to at most
    // 256x256 and the alpha-weighted centre of its pixels with an alpha of 0.25 or more is used.
    private bool MouthUv(Texture tex, out Vector2 uv)
    {
        // A cached NaN means "no mouth", so the lookup fails without reading the texture again.
        if (mouthUvs.TryGetValue(tex.name, out uv)) return !float.IsNaN(uv.x);
        uv = new Vector2(float.NaN, float.NaN);
        // Width and height are clamped separately, so a 512x256 texture is read at 256x256. The
        // result is still in 0..1 because it is divided by the read size.
        int res = Mathf.Min(tex.width, 256);
        int ph = Mathf.Min(tex.height, 256);
        RenderTexture r = RenderTexture.GetTemporary(res, ph, 0, RenderTextureFormat.ARGB32);
        // ReadPixels reads from whichever render texture is active. The previous one is kept and
        // restored before the temporary is released, so the caller's target is unchanged.
        RenderTexture saved = RenderTexture.active;
        Graphics.Blit(tex, r);
        RenderTexture.active = r;
        Texture2D t = new Texture2D(res, ph, TextureFormat.ARGB32, false);
        t.ReadPixels(new Rect(0, 0, res, ph), 0, 0);
        t.Apply();
        RenderTexture.active = saved;
        RenderTexture.ReleaseTemporary(r);

        // The pixels are read before t is destroyed below, and the PNG is encoded from t before
        // that too.
        Color[] px = t.GetPixels();
        // a copy of the blit, saved as PNG next to the rigs
        try
        {
            string shot = Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "Rigs", "face_" + tex.name + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(shot));
            File.WriteAllBytes(shot, ImageConversion.EncodeToPNG(t));
        }
        catch {}

        UnityEngine.Object.Destroy(t);
        double su = 0, sv = 0, sa = 0;
        for (int j = 0; j < ph; j++)
        {
            for (int i = 0; i < res; i++)
            {
                // GetPixels is row by row from the bottom row up, so v counts from the texture's
                // bottom edge.
                Color c = px[j * res + i];
                float k = c.a;
                if (k < 0.25f) continue;
                // Pixel centres are used. One opaque pixel at i=10, j=20 of 256x256 gives uv
                // (10.5/256, 20.5/256) = (0.041, 0.080).
                su += (i + 0.5) * k;
                sv += (j + 0.5) * k;
                sa += k;
            }
        }
        if (sa > 0.001)
        {
            uv = new Vector2((float)(su / sa / res), (float)(sv / sa / ph));
        }
        // A miss is cached as NaN too, so a texture without a mouth is blitted only once.
        mouthUvs[tex.name] = uv;
        LoggerInstance.Msg("Mouth layer " + tex.name + ": uv " + (float.IsNaN(uv.x) ? "none" : uv.ToString("F3")));
        return !float.IsNaN(uv.x);
    }

    public override void OnUpdate()
    {
        // dev mode keys: F6 measures how expensive this mod's work is, F10 measures
        // what hiding parts of the scene would gain
        if (DevMode && Input.GetKeyDown(KeyCode.F6)) StartPerformanceMeasurement();
        if (DevMode && Input.GetKeyDown(KeyCode.F10)) StartRenderTest();
        UpdateRenderTest();
        UpdateAb();

        UpdateAutoStart();
        // Only OnUpdateInner is timed. The render and A/B test updates above are not part of the
        // mod's measured cost.
        stopwatch.Restart();
        OnUpdateInner();
        stopwatch.Stop();
        // perfUntil is -1 while idle, so only a running measurement adds anything.
        if (perfUntil > 0f)
        {
            msUpdate += stopwatch.Elapsed.TotalMilliseconds;
            measuredFrames++;
            // Timings must be captured before they are read. A zero return means none were
            // available, and that frame is left out of the CPU/GPU averages.
            FrameTimingManager.CaptureFrameTimings();
            if (FrameTimingManager.GetLatestTimings(1, frameTimings) != 0)
            {
                cpuMs += frameTimings[0].cpuFrameTime;
                gpuMs += frameTimings[0].gpuFrameTime;
                timedFrames++;
            }
            CheckPerformanceEnd();
        }
    }

    public override void OnLateUpdate()
    {
        stopwatch.Restart();
        OnLateUpdateInner();
        stopwatch.Stop();
        if (perfUntil > 0f) msLate += stopwatch.Elapsed.TotalMilliseconds;
    }

    public override void OnGUI()
    {
        stopwatch.Restart();
        OnGuiInner();
        stopwatch.Stop();
        if (perfUntil > 0f) msGui += stopwatch.Elapsed.TotalMilliseconds;
    }

    // F6: for 10 s, counts the time this mod's Update, LateUpdate and OnGUI take per frame,
    // next to the engine's frame timing and the garbage collections.
    private void StartPerformanceMeasurement()
    {
        msGui = msLate = msUpdate = 0;
        measuredFrames = 0;
        stepMs.Clear();
        gpuMs = cpuMs = 0;
        timedFrames = 0;
        perfGcStart = GC.CollectionCount(0);
        perfFrom = Time.unscaledTime;
        // Unscaled time keeps the 10 s fixed while the game's time scale changes.
        perfUntil = Time.unscaledTime + 10f;
        LoggerInstance.Msg("Performance measurement started (10 s) - please don't move.");
    }

    private void CheckPerformanceEnd()
    {
        if (Time.unscaledTime < perfUntil) return;
        float seconds = Time.unscaledTime - perfFrom;
        // At least 1, so a measurement without frames does not divide by zero.
        int w = Mathf.Max(1, measuredFrames);
        double mod = (msUpdate + msLate + msGui) / w;
        // This is wall time per frame: 10 s over 600 frames is 16.67 ms, or 60 FPS.
        double frame = seconds * 1000 / w;
        Camera cam = Camera.main;
        LoggerInstance.Msg("===== PERFORMANCE (F6) =====");
        LoggerInstance.Msg($"Game: {w / seconds:F1} FPS = {frame:F2} ms per frame");
        // OnGUI may run several times a frame. All its calls are summed and divided by the frames
        // counted in OnUpdate.
        LoggerInstance.Msg($"SyroNor code: {mod:F3} ms per frame ({100 * mod / frame:F1}% of the frame)  [Update {msUpdate / w:F3}, LateUpdate {msLate / w:F3}, OnGUI {msGui / w:F3}]");
        LoggerInstance.Msg($"Inside: {(current != null ? current.GameName : "outside")}, NPCs inside: {visitors.Count}, camera far: {(cam != null ? cam.farClipPlane : 0):F0} m, rain hidden: {rainHidden}");
        LoggerInstance.Msg(timedFrames > 0
            ? $"Engine frame timing: CPU {cpuMs / timedFrames:F2} ms, GPU {gpuMs / timedFrames:F2} ms ({timedFrames} frames)"
            : "Engine frame timing: not available in this build");
        LoggerInstance.Msg($"Garbage collections during the measurement: {GC.CollectionCount(0) - perfGcStart}");
        var top = new List<KeyValuePair<string, double>>(stepMs);
        top.Sort((x, y) => y.Value.CompareTo(x.Value));
        // This prints the ten most expensive steps, each averaged per frame like the totals.
        for (int i = 0; i < top.Count && i < 10; i++)
            LoggerInstance.Msg($"  {top[i].Value / w,7:F3} ms  {top[i].Key}");
        perfUntil = -1;
    }

    // stops every running measurement and shows whatever a render test had hidden
    private void ResetPerformance()
    {
        // Every group is shown, not only the hidden one. Showing calls each toggle, which puts
        // back shadows, render scale and the main camera.
        if (renderPhase >= 0)
        {
            foreach (RenderGroup g in renderGroups) SetGroupVisible(g, true);
        }
        renderPhase = -1;
        renderGroups.Clear();
        renderResults.Clear();
        flagPaused = false;
        abStep = -1;
        perfUntil = -1f;
        stepMs.Clear();
    }

    // --- dev mode render test (F10) -----------------------------------------------
    // F10: measures how the frame rate changes when parts of the scene are hidden, one at a
    // time, each after a phase with nothing hidden, and prints that together with what the
    // interior is made of, which cameras are on and the quality settings.
    private void StartRenderTest()
    {
        // A test already running (renderPhase >= 0) is not restarted.
        if (current == null || current.Interior == null || renderPhase >= 0) return;
        renderGroups.Clear();
        renderResults.Clear();
        Camera main = Camera.main;

        RenderGroup nothing = new() { name = "nothing hidden" };
        RenderGroup people = new() { name = "people (bodies + animators)" };
        RenderGroup baked = new() { name = "game models (bottles, jukebox, paintings)" };
        RenderGroup glb = new() { name = "GLB models (bar stools)" };
        RenderGroup glass = new() { name = "see-through glass/drinks" };
        RenderGroup lights = new() { name = "interior lights" };
        RenderGroup shadows = new() { name = "shadows of all lights" };
        RenderGroup cameras = new() { name = "extra cameras (mirrors, follow, ...)" };
        // This group's toggle is inverted: "hidden" means the buffer is paused.
        RenderGroup beforeBuf = new() { name = "F12 'before' buffer camera", toggle = on => flagPaused = !on };
        RenderGroup interior = new() { name = "the whole interior" };
        int skinned = 0, busy = 0;
        foreach (Renderer r in current.Interior.GetComponentsInChildren<Renderer>(false))
        {
            interior.renderers.Add(r);
            SkinnedMeshRenderer smr = Compat.As<SkinnedMeshRenderer>(r);
            if (smr != null) { skinned++; if (smr.updateWhenOffscreen) busy++; }
            // The first match wins. Skinned meshes and anything under "CharacterHolder" go to
            // people before the name prefixes are checked. Queue 3000 and up is the transparent
            // range.
            if (smr != null || HasParentNamed(r.transform, "CharacterHolder")) people.renderers.Add(r);
            else if (HasParentNamed(r.transform, "Glb_")) glb.renderers.Add(r);
            else if (HasParentNamed(r.transform, "Copy_")) baked.renderers.Add(r);
            else if (r.sharedMaterial != null && r.sharedMaterial.renderQueue >= 3000) glass.renderers.Add(r);
        }
        int animators = 0, antc = 0;
        foreach (Animator an in current.Interior.GetComponentsInChildren<Animator>(false))
        {
            animators++;
            if (an.cullingMode == AnimatorCullingMode.AlwaysAnimate) antc++;
            people.comps.Add(an);
        }
        int shadowedLights = 0;
        Dictionary<Light, LightShadows> savedShadows = new Dictionary<Light, LightShadows>();
        foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
        {
            if (l == null || !l.isActiveAndEnabled) continue;
            if (l.transform.IsChildOf(current.Interior.transform)) lights.lights.Add(l);
            if (l.shadows != LightShadows.None)
            {
                shadowedLights++;
                savedShadows[l] = l.shadows;
            }
        }
        // Shadows are turned off for every shadowed light in the scene, not only the interior's.
        // The saved mode of each light is put back when shown.
        shadows.toggle = on => { foreach (KeyValuePair<Light, LightShadows> p in savedShadows) if (p.Key != null) p.Key.shadows = on ? p.Value : LightShadows.None; };
        var extraCams = new List<string>();
        foreach (Camera c in UnityEngine.Object.FindObjectsOfType<Camera>())
        {
            if (c == null || !c.isActiveAndEnabled) continue;
            extraCams.Add(c.name + (c.targetTexture != null ? $" (to a {c.targetTexture.width}x{c.targetTexture.height} texture)" : ""));
            // The main camera is left to its own group, which disables it outright.
            if (c != main) cameras.comps.Add(c);
        }
        RenderGroup mainC = new() { name = "main camera (only CPU work left)", toggle = on => { if (main != null) main.enabled = on; } };
        RenderGroup res = new() { name = "half render scale (GPU pixel work)" };
        RenderGroup pp = new() { name = "post-processing volumes" };
        object pipe = GraphicsSettings.currentRenderPipeline;
        // The pipeline asset is reached by reflection. Without a writable renderScale the res
        // group has no toggle, and its phase hides nothing.
        PropertyInfo scaleProp = pipe != null ? pipe.GetType().GetProperty("renderScale") : null;
        if (scaleProp != null && scaleProp.CanWrite)
        {
            // The scale at the start of the test is what "shown" restores. Hidden uses half of it,
            // e.g. 1.0 becomes 0.5.
            float saved = (float)scaleProp.GetValue(pipe);
            res.toggle = on => scaleProp.SetValue(pipe, on ? saved : saved * 0.5f);
            renderResults.Add(PipelineSummary());
        }
        foreach (Behaviour b in UnityEngine.Object.FindObjectsOfType<Behaviour>())
            if (b != null && b.isActiveAndEnabled && b.GetType().Name == "Volume") pp.comps.Add(b);

        // Order matters: "nothing" must stay at index 0, because PhaseGroup maps every even phase
        // there and every odd phase 2k-1 to index k. There are 13 groups, so 24 phases of 3.6 s,
        // about 86 s in all.
        renderGroups.Add(nothing);
        renderGroups.Add(mainC);
        renderGroups.Add(res);
        renderGroups.Add(pp);
        renderGroups.Add(people);
        renderGroups.Add(baked);
        renderGroups.Add(glb);
        renderGroups.Add(glass);
        renderGroups.Add(lights);
        renderGroups.Add(shadows);
        renderGroups.Add(cameras);
        renderGroups.Add(beforeBuf);
        renderGroups.Add(interior);

        renderResults.Add($"Post-processing volumes: {pp.comps.Count}");
        renderResults.Add($"Objects: {interior.renderers.Count} renderers ({people.renderers.Count} people, {baked.renderers.Count} game models, {glb.renderers.Count} GLB, {glass.renderers.Count} glass), {lights.lights.Count} interior lights, {shadowedLights} lights with shadows (whole scene)");
        renderResults.Add($"People: {skinned} skinned meshes ({busy} update when off screen), {animators} animators ({antc} always animate), club people {clubPeople.Count}, queue {clubQueue.Count}");
        // what the interior is made of
        Dictionary<string, int> piecesOf = new();
        foreach (Renderer r in interior.renderers)
        {
            Transform t = r.transform;
            while (t.parent != null && t.parent != current.Interior.transform) t = t.parent;
            string key = t.name + (r.sharedMaterial != null && r.sharedMaterial.renderQueue >= 3000 ? " [see-through]" : "");
            piecesOf.TryGetValue(key, out int n0);
            piecesOf[key] = n0 + 1;
        }
        var pieces = new List<KeyValuePair<string, int>>(piecesOf);
        pieces.Sort((x, y) => y.Value.CompareTo(x.Value));
        for (int i = 0; i < pieces.Count && i < 15; i++)
            renderResults.Add($"  {pieces[i].Value,5} renderers under {pieces[i].Key}");
        renderResults.Add("Cameras on: " + string.Join(", ", extraCams.ToArray()));
        renderResults.Add($"Screen {Screen.width}x{Screen.height}, quality '{QualitySettings.names[QualitySettings.GetQualityLevel()]}', vSync {QualitySettings.vSyncCount}, target fps {Application.targetFrameRate}, shadow distance {QualitySettings.shadowDistance:F0} m, cascades {QualitySettings.shadowCascades}, pixel lights {QualitySettings.pixelLightCount}");
        renderPhase = 0;
        BeginRenderPhase();
        LoggerInstance.Msg("Render test started (F10) - about 1.5 min, please don't move or turn the camera.");
    }

    private static bool HasParentNamed(Transform t, string prefix)
    {
        // The transform itself is checked before its parents.
        while (t != null) { if (t.name.StartsWith(prefix)) return true; t = t.parent; }
        return false;
    }

    // hides or shows a group's renderers, lights and behaviours and runs its own toggle
    private void SetGroupVisible(RenderGroup g, bool visible)
    {
        foreach (Renderer r in g.renderers) if (r != null) r.enabled = visible;
        foreach (Light l in g.lights) if (l != null) l.enabled = visible;
        foreach (Behaviour b in g.comps) if (b != null) b.enabled = visible;
        if (g.toggle != null) g.toggle(visible);
    }

    private RenderGroup PhaseGroup(int phase)
    {
        // Phases 0, 2 and 4 give index 0. Phases 1, 3 and 5 give indices 1, 2 and 3. So each part
        // is hidden right after its own baseline phase.
        int idx = phase % 2 == 0 ? 0 : (phase + 1) / 2;
        return renderGroups[idx];
    }

    private void BeginRenderPhase()
    {
        // An even phase "shows" the empty nothing group, so nothing changes. Only odd phases hide
        // something.
        SetGroupVisible(PhaseGroup(renderPhase), renderPhase % 2 == 0);
        renderPhaseStart = Time.unscaledTime;
        renderFrames = 0;
    }

    // each phase lasts 3.6 s: the first 0.6 s are not counted, the frames of the other 3 s
    // give its FPS; even phases have nothing hidden, odd ones hide the next part
    private void UpdateRenderTest()
    {
        if (renderPhase < 0) return;
        float t = Time.unscaledTime - renderPhaseStart;
        if (t > RenderWarmup) renderFrames++;
        if (t < 3.6f) return;
        // Frames are counted from 0.6 s to 3.6 s, so the count over 3 s gives the FPS.
        float fps = renderFrames / RenderPhaseSeconds;
        RenderGroup g = PhaseGroup(renderPhase);
        if (renderPhase % 2 == 0)
            lastBaselineFps = fps;
        else
            renderResults.Add($"{fps,6:F1} FPS without: {g.name}   (with everything just before: {lastBaselineFps:F1}, {fps - lastBaselineFps:+0.0;-0.0})");
        // The group is shown again before the next phase, so at most one group is hidden at a
        // time.
        SetGroupVisible(g, true);
        renderPhase++;
        // The last phase is 2*(Count-1)-1, which is odd and hides the last group, "the whole
        // interior".
        if (renderPhase < 2 * (renderGroups.Count - 1))
        {
            BeginRenderPhase();
            return;
        }
        renderPhase = -1;
        LoggerInstance.Msg("===== RENDER TEST (F10) =====");
        foreach (string s in renderResults) LoggerInstance.Msg(s);
    }

    // --- dev mode A/B tests ------------------------------------------------------
    // Alternates the normal state and the named change, 8 phases of 4.6 s each (the first
    // 0.6 s of a phase not counted), and prints the average FPS of both at the end.
    // "pipe" only prints the render pipeline settings.
    private void StartAb(string name)
    {
        name = name.Trim();
        // A running A/B test is not restarted. "pipe" needs no toggle and only prints.
        if (abStep >= 0) return;
        abToggle = MakeAbToggle(name);
        if (name == "pipe")
        {
            LoggerInstance.Msg("AB: " + PipelineSummary());
            return;
        }
        if (abToggle == null)
        {
            LoggerInstance.Warning("AB: unknown test '" + name + "' (skinbounds, animcull, people, flagbuffer, interior, lights, merged, mergedglass, loose, looseglass) or not inside");
            return;
        }
        abName = name;
        abFps[0] = abFps[1] = 0;
        abStep = 0;
        abStart = Time.unscaledTime;
        abFrames = 0;
        LoggerInstance.Msg($"AB '{name}' started - {5 + 4 * 8:F0} s, please don't move.");
    }

    private Action<bool> MakeAbToggle(string name)
    {
        // A null return makes StartAb warn and not start.
        if (current == null || current.Interior == null) return null;
        // the club people in the room and those in the queue
        var people = new List<ClubPerson>(clubPeople);
        people.AddRange(clubQueue);
        switch (name)
        {
            case "skinbounds":
                // on: updateWhenOffscreen off with fixed bounds; off: updateWhenOffscreen on
                {
                    var list = new List<SkinnedMeshRenderer>();
                    foreach (ClubPerson p in people)
                        if (p.holder != null)
                            foreach (SkinnedMeshRenderer smr in p.holder.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                                if (smr.updateWhenOffscreen) list.Add(smr);
                    // Only renderers that had updateWhenOffscreen on are collected. "Off" turns it
                    // back on, but the fixed bounds stay.
                    return on => { foreach (SkinnedMeshRenderer smr in list) { smr.updateWhenOffscreen = !on; if (on) FixSkinBounds(smr); } };
                }
            case "animcull":
                return on => { foreach (ClubPerson p in people) if (p.an != null) p.an.cullingMode = on ? AnimatorCullingMode.CullUpdateTransforms : AnimatorCullingMode.AlwaysAnimate; };
            case "people":
                {
                    var list = new List<Renderer>();
                    foreach (ClubPerson p in people)
                        if (p.holder != null)
                            list.AddRange(p.holder.GetComponentsInChildren<Renderer>(false));
                    return on => { foreach (Renderer r in list) r.enabled = on; };
                }
            case "flagbuffer":
                // pauses the F12 'before' buffer
                return on => flagPaused = on;
            case "res":
                {
                    int w = Screen.width, h = Screen.height;
                    FullScreenMode mode = Screen.fullScreenMode;
                    // Size and mode are captured now. A 1920x1080 screen goes to 960x540 windowed,
                    // then back to the captured mode.
                    return on => Screen.SetResolution(on ? w / 2 : w, on ? h / 2 : h, on ? FullScreenMode.Windowed : mode);
                }
            case "post":
                {
                    var list = new List<Behaviour>();
                    foreach (Behaviour b in UnityEngine.Object.FindObjectsOfType<Behaviour>())
                        if (b != null && b.isActiveAndEnabled && b.GetType().Name == "Volume") list.Add(b);
                    return on => { foreach (Behaviour b in list) if (b != null) b.enabled = on; };
                }
            case "addlights":
                return PipeAb("maxAdditionalLightsCount", 1);
            case "msaa":
                return PipeAb("msaaSampleCount", 1);
            case "hdr":
                return PipeAb("supportsHDR", false);
            case "opaquetex":
                return PipeAb("supportsCameraOpaqueTexture", false);
            case "depthtex":
                return PipeAb("supportsCameraDepthTexture", false);
            case "lights":
                {
                    var list = new List<Light>(current.Interior.GetComponentsInChildren<Light>(false));
                    return on => { foreach (Light l in list) l.enabled = on; };
                }
            case "merged":
            case "mergedglass":
            case "loose":
            case "looseglass":
                // the interior's renderers split into 'Merged_' ones and the rest, each into
                // opaque and see-through; club people and skinned meshes are left out
                {
                    var list = new List<Renderer>();
                    // "mergedglass" selects Merged_ and see-through. "loose" selects neither. The
                    // Merged_ check uses the renderer's own name, not its parents'.
                    bool merged = name.StartsWith("merged"), glassy = name.EndsWith("glass");
                    long tris = 0;
                    foreach (Renderer r in current.Interior.GetComponentsInChildren<Renderer>(false))
                    {
                        if (HasParentNamed(r.transform, "ClubPerson") || Compat.As<SkinnedMeshRenderer>(r) != null) continue;
                        bool m = r.name.StartsWith("Merged_");
                        bool g = r.sharedMaterial != null && r.sharedMaterial.renderQueue >= 3000;
                        if (m != merged || g != glassy) continue;
                        list.Add(r);
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null) tris += MeshTris(mf.sharedMesh);
                    }
                    // Integer thousands: 12,345 triangles print as 12 k.
                    LoggerInstance.Msg($"AB '{name}': {list.Count} renderers, {tris / 1000} k triangles");
                    return on => { foreach (Renderer r in list) r.enabled = on; };
                }
            case "interior":
                // every renderer under the interior
                {
                    var list = new List<Renderer>(current.Interior.GetComponentsInChildren<Renderer>(false));
                    return on => { foreach (Renderer r in list) r.enabled = on; };
                }
        }
        return null;
    }

    // toggles one property of the render pipeline asset: on = the changed value, off = the game's
    private Action<bool> PipeAb(string prop, object changed)
    {
        object pipe = GraphicsSettings.currentRenderPipeline;
        PropertyInfo pr = pipe != null ? pipe.GetType().GetProperty(prop) : null;
        // Null when the property is missing or read-only, so StartAb reports the test as unknown.
        if (pr == null || !pr.CanWrite) { LoggerInstance.Warning("AB: the render pipeline has no settable '" + prop + "'"); return null; }
        object normal = pr.GetValue(pipe);
        LoggerInstance.Msg($"AB: {prop} = {normal} -> {changed}");
        // The value in use when the toggle is made is what "off" restores. changed must match the
        // property's type, such as int 1 or bool false, or SetValue throws.
        return on => pr.SetValue(pipe, on ? changed : normal);
    }

    // the pipeline asset's quality-relevant settings, for the F10 header and the A/B tests
    private string PipelineSummary()
    {
        object pipe = GraphicsSettings.currentRenderPipeline;
        if (pipe == null) return "no render pipeline asset";
        string[] props = { "renderScale", "msaaSampleCount", "supportsHDR", "maxAdditionalLightsCount",
            "additionalLightsRenderingMode", "supportsAdditionalLightShadows", "supportsMainLightShadows", "shadowDistance",
            "supportsCameraDepthTexture", "supportsCameraOpaqueTexture", "upscalingFilter", "colorGradingMode",
            "supportsSoftShadows", "useSRPBatcher" };
        System.Text.StringBuilder sb = new System.Text.StringBuilder(pipe.GetType().Name + ":");
        foreach (string p in props)
        {
            PropertyInfo pr = pipe.GetType().GetProperty(p);
            // Properties this pipeline type lacks are left out.
            if (pr != null) sb.Append($" {p}={pr.GetValue(pipe)}");
        }
        return sb.ToString();
    }

    // triangles in a mesh, from the index counts of its submeshes
    private static long MeshTris(Mesh m)
    {
        long n = 0;
        // Each index count is cast to long before the division, three indices per triangle.
        // Submeshes of 300 and 600 indices give 300.
        for (int s = 0; s < m.subMeshCount; s++) n += (long)m.GetIndexCount(s) / 3;
        return n;
    }

    // stops the off-screen skinning and gives the renderer fixed, large bounds
    private static void FixSkinBounds(SkinnedMeshRenderer smr)
    {
        smr.updateWhenOffscreen = false;
        // With updateWhenOffscreen off, culling uses this fixed box. It is centred on the local
        // origin, and each side is 3.8 units long.
        smr.localBounds = new Bounds(Vector3.zero, Vector3.one * 3.8f);
    }

    // each phase lasts 4.6 s, the first 0.6 s not counted; after 8 phases the average FPS
    // of the normal and the changed phases is printed
    private void UpdateAb()
    {
        if (abStep < 0) return;
        float t = Time.unscaledTime - abStart;
        if (t > AbWarmup) abFrames++;
        if (t < 4.6f) return;
        abFps[abStep % 2] += abFrames / AbWindow;
        abStep++;
        // Phases are 4 s counted from 0.6 s to 4.6 s. After 8 phases each slot holds 4 phase
        // averages, hence the /4 below. Phase 0 runs in whatever state the game is in, because no
        // toggle is applied at the start.
        abToggle(abStep % 2 == 1);       // even phases normal, odd phases changed
        abStart = Time.unscaledTime;
        abFrames = 0;
        if (abStep < 8) return;
        abToggle(false);
        abStep = -1;
        double a = abFps[0] / AbRounds, b = abFps[1] / AbRounds;
        // Math.Max avoids a division by zero. Normal 60 and changed 66 print +6.0 and +10%.
        LoggerInstance.Msg($"AB '{abName}': normal {a:F1} FPS, changed {b:F1} FPS ({b - a:+0.0;-0.0}, {100 * (b - a) / Math.Max(a, 1):+0;-0}%)");
    }

    // --- optional club dancing (key G over the dance floor) ---------------------------
    // Whether the player stands on the nightclub's dance floor, a box relative to the
    // interior's origin.
    private bool OnClubDanceFloor()
    {
        if (current == null || current.GameName != "Nightclub") return false;
        if (!PlayerSingleton<PlayerMovement>.InstanceExists) return false;
        Vector3 p = PlayerSingleton<PlayerMovement>.Instance.transform.position - current.Origin;
        // Only the interior's origin is subtracted and world axes are used. The floor is x in (-7,
        // 3) and z in (7, 15), below 2.5 above the origin.
        return p.x > -7 && p.x < 3 && p.z > 7 && p.z < 15 && p.y < 2.5f;
    }

    // G over the dance floor starts dancing; while dancing, G, E or Space stop it and a left
    // click switches to the next dance. Keys are ignored while a panel is open.
    private void UpdatePlayerDance()
    {
        if (!playerDancing)
        {
            if (Input.GetKeyDown(KeyCode.G) && OnClubDanceFloor() && !sitting && !kneeling && !playerWashing
                && !micHeld && openUi == null && !GameInput.IsTyping)
            {
                StartPlayerDance();
            }
            return;
        }
        if (current == null || current.GameName != "Nightclub" || Player.Local == null)
        {
            StopPlayerDance();       // left the venue
            return;
        }
        // No stop or switch key is read before playerDanceKeyAt, or while a panel is open.
        if (Time.time < playerDanceKeyAt || openUi != null) return;
        if (Input.GetKeyDown(KeyCode.G) || Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Space))
        {
            StopPlayerDance();
        }
        else if (Input.GetMouseButtonDown(0))
        {
            // The dance index wraps round to the first dance after the last.
            playerDanceIdx = (playerDanceIdx + 1) % PlayerDanceClips.Length;
            playerDanceClip = null;
            playerDanceT0 = Time.time;
        }
    }
}
