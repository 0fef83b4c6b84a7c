using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace SyroNor;

public partial class Core : MelonMod
{
    // Live tune value: the code default outside Dev Mode, otherwise the value from live_tune.cfg.
    // Every key seen is remembered with its default so it can be written to the file.
    private static float Tune(string key, float def) {
        if (!DevMode) return def;
        if (!tuneDefaults.ContainsKey(key)) { tuneDefaults[key] = def; tuneMissing = true; }
        float v; return tune.TryGetValue(key, out v) ? v : def;
    }
    private static string TuneFile {
        get => Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "live_tune.cfg");
    }
    private static string TourRequestFile {
        get => Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "Tour", "request.txt");
    }
    // Sidecar to live_tune.cfg that holds the code default each key was written with, so a release
    // can move its defaults: the keys whose values were still exactly the old defaults follow the
    // new ones, and anything you tuned stays put.
    private static string TuneDefaultsFile {
        get => Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "live_tune.defaults");
    }

    private void ReconcileTuneDefaults(string cfg) {
        if (!tuneWrittenLoaded) {
            tuneWrittenLoaded = true;
            if (File.Exists(TuneDefaultsFile)) {
                foreach (string line in File.ReadAllLines(TuneDefaultsFile)) {
                    int eq = line.IndexOf('=');
                    float v;
                    if (eq > 0 && float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        tuneWrittenDefaults[line.Substring(0, eq).Trim()] = v;
                }
            }
        }
        bool changed = false;
        List<string> lines = null;
        foreach (var kv in tuneDefaults) {
            float written;
            if (!tuneWrittenDefaults.TryGetValue(kv.Key, out written)) {
                tuneWrittenDefaults[kv.Key] = kv.Value;
                changed = true;
                continue;
            }
            if (Mathf.Abs(written - kv.Value) < 1e-05f) continue;
            float live;
            if (tune.TryGetValue(kv.Key, out live) && Mathf.Abs(live - written) < 0.0006f) {
                tune.Remove(kv.Key);
                if (lines == null && File.Exists(cfg)) lines = new List<string>(File.ReadAllLines(cfg));
                if (lines != null)
                    for (int i = 0; i < lines.Count; i++)
                        if (lines[i].TrimStart().StartsWith(kv.Key + " ="))
                            lines[i] = kv.Key + " = " + kv.Value.ToString("0.#####", CultureInfo.InvariantCulture);
                LoggerInstance.Msg("LIVE TUNE: " + kv.Key + " follows the new default " + kv.Value.ToString("0.#####", CultureInfo.InvariantCulture)
                    + " (was " + written.ToString("0.#####", CultureInfo.InvariantCulture) + ")");
            }
            tuneWrittenDefaults[kv.Key] = kv.Value;
            changed = true;
        }
        if (lines != null) {
            File.WriteAllLines(cfg, lines.ToArray());
            tuneStamp = File.GetLastWriteTimeUtc(cfg);
        }
        if (changed) {
            var sb = new System.Text.StringBuilder("# the default each live_tune.cfg key was written with (do not edit)\n");
            foreach (var kv in tuneWrittenDefaults)
                sb.AppendLine(kv.Key + " = " + kv.Value.ToString("0.#####", CultureInfo.InvariantCulture));
            File.WriteAllText(TuneDefaultsFile, sb.ToString());
        }
    }

    private List<LaunderBatch> Batches(LaunderFront f) {
        var list = new List<LaunderBatch>();
        foreach (var part in PStr("launder." + f.id, "").Split('|')) {
            var p = part.Split(':');
            float amt; int start;
            if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out amt)
                && int.TryParse(p[1], out start)) list.Add(new LaunderBatch { amount = amt, start = start });
        }
        return list;
    }
    private void SetBatches(LaunderFront f, List<LaunderBatch> list) {
        var parts = new List<string>();
        foreach (var b in list) parts.Add(b.amount.ToString(CultureInfo.InvariantCulture) + ":" + b.start);
        PSet("launder." + f.id, string.Join("|", parts.ToArray()));
    }
    // What this front currently has on the washing line.
    private float InLaundering(LaunderFront f) { float t = 0; foreach (var b in Batches(f)) t += b.amount; return t; }

    // What can still be put through this front: capacity minus what is already on the line.
    private float LaunderRoom(LaunderFront f) { return Mathf.Max(0, f.capacity - InLaundering(f)); }

    // Puts money down a front. Takes the cash now because it is no longer the player's money to spend.
    private void StartLaundering(LaunderFront f, float amount) {
        Il2CppScheduleOne.Money.MoneyManager mm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.InstanceExists
            ? Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance : null;
        if (mm == null || !HasProgress) return;
        amount = Mathf.Floor(Mathf.Min(amount, LaunderRoom(f), mm.cashBalance));
        if (amount < 1) return;
        mm.ChangeCashBalance(-amount, true, true);
        var b = Batches(f);
        b.Add(new LaunderBatch { amount = amount, start = GameMinutes });
        SetBatches(f, b);
        Notify(f.name, "$" + amount.ToString("N0") + " is being laundered (24 h)");
        LoggerInstance.Msg("Laundering $" + amount + " through " + f.name + ".");
    }

    // Releases anything that has now waited a day and pays the cleaned share online.
    // Every couple of seconds, not every frame - nothing here needs exactness to the second.
    private void UpdateLaundering() {
        if (!HasProgress || Time.time < nextLaunderCheck || Time_ == null) return;
        nextLaunderCheck = Time.time + 2f;
        int now = GameMinutes;
        foreach (var f in Fronts) {
            var list = Batches(f);
            if (list.Count == 0) continue;
            bool changed = false;
            for (int i = list.Count - 1; i >= 0; i--) {
                if (now - list[i].start < 1440) continue;
                float cleaned = Mathf.Round(list[i].amount * (1f - f.cut));
                Il2CppScheduleOne.Money.MoneyManager mm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.InstanceExists
                    ? Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance : null;
                if (mm != null) mm.CreateOnlineTransaction("Money laundering (" + f.name + ")", cleaned, 1f, f.partner + " kept " + (f.cut * 100f).ToString("0") + "%");
                Notify(f.name, "<color=#16F01C>$" + cleaned.ToString("N0") + "</color> Laundered (" + f.partner + " kept $" + (list[i].amount - cleaned).ToString("N0") + ")");
                list.RemoveAt(i);
                changed = true;
            }
            if (changed) SetBatches(f, list);
        }
    }

    // The game's own little slip in the corner, same as payment processing uses.
    private void Notify(string title, string text) {
        try {
            Sprite icon = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.InstanceExists
                ? Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.LaunderingNotificationIcon : null;
            if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NotificationsManager>.InstanceExists)
                Il2CppScheduleOne.DevUtilities.Singleton<NotificationsManager>.Instance.SendNotification(title, text, icon, 5f, true);
        } catch (Exception e) { LoggerInstance.Warning("Notification failed: " + e.Message); }
    }

    private void OpenLaunderWindow(LaunderFront f) {
        if (Camera.main == null) return;
        uiFront = f;
        launderPick = Mathf.Min(LaunderRoom(f), Mathf.Floor(Cash));
        OpenUi("launder", Camera.main.transform.position);
    }

    private void DrawLaunderWindow() {
        LaunderFront f = uiFront;
        if (f == null) { CloseUi(); return; }
        Rect box = Centered(640f, 470f);
        Panel(box);
        GUI.Label(new Rect(box.x, box.y + 10f, box.width, 40f), f.name + " - laundering", uiTitle);
        float room = LaunderRoom(f);
        float max = Mathf.Min(room, Mathf.Floor(Cash));
        var text = new GUIStyle(uiSmall) { fontSize = 19, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        float y = box.y + 60f;
        GUI.Label(new Rect(box.x + 30f, y, box.width - 60f, 26f), "Capacity: $" + f.capacity.ToString("N0") + " at a time   |   " + f.partner + " keeps " + (f.cut * 100f).ToString("0") + "%", text);
        y += 30f;
        GUI.Label(new Rect(box.x + 30f, y, box.width - 60f, 26f), "Free capacity now: $" + room.ToString("N0") + "   |   your cash: $" + Cash.ToString("N0"), text);
        y += 34f;
        int now = GameMinutes;
        var list = Batches(f);
        if (list.Count == 0) {
            GUI.Label(new Rect(box.x + 30f, y, box.width - 60f, 26f), "Nothing in the register right now.", text);
            y += 28f;
        }
        foreach (var b in list) {
            int left = Mathf.Max(0, 1440 - (now - b.start));
            GUI.Label(new Rect(box.x + 30f, y, box.width - 60f, 26f), "• $" + b.amount.ToString("N0") + "  ->  $" + Mathf.Round(b.amount * (1f - f.cut)).ToString("N0")
                + " online in " + (left / 60) + "h " + (left % 60).ToString("00") + "m", text);
            y += 26f;
            if (y > box.y + 250f) break;
        }
        y = box.y + 280f;
        launderPick = Mathf.Clamp(launderPick, 0f, max);
        GUI.Label(new Rect(box.x + 30f, y, box.width - 60f, 30f), "Put in: $" + launderPick.ToString("N0") + "   (you get $" + Mathf.Round(launderPick * (1f - f.cut)).ToString("N0") + " in 24 h)",
            new GUIStyle(text) { fontSize = 22, fontStyle = FontStyle.Bold });
        y += 38f;
        if (max >= 1f) launderPick = Mathf.Round(GUI.HorizontalSlider(new Rect(box.x + 30f, y, box.width - 60f, 24f), launderPick, 0f, max) / 10f) * 10f;
        y += 32f;
        var button = new GUIStyle(uiRow) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 4, 4) };
        GUI.enabled = launderPick >= 1f;
        if (GUI.Button(new Rect(box.x + 30f, y, 280f, 50f), "Launder it", button)) {
            StartLaundering(f, launderPick);
            launderPick = 0f;
        }
        GUI.enabled = true;
        if (GUI.Button(new Rect(box.x + box.width - 310f, y, 280f, 50f), "Close", button)) CloseUi();
    }

    void RemoteEnter(string what) {
        what = (what ?? "").Trim();
        if (what == "" || what == "club") what = "nightclub";
        Building b = null;
        foreach (var c in buildings) if (c.GameName.ToLowerInvariant().Replace("'", "").Contains(what)) { b = c; break; }
        if (b == null) { LoggerInstance.Msg("ENTER: no building called " + what); return; }
        if (kneeling) StopPraying();
        if (sitting) StandUp();
        if (current == b) { LoggerInstance.Msg("ENTER: already in " + b.GameName); return; }
        var sp = savedPosition; var sr = savedRotation; bool home = current != null;
        Enter(b);
        if (home) { savedPosition = sp; savedRotation = sr; }
    }

    // While Dev Mode is on, live_tune.cfg is reread every second and applied on the spot, and
    // "request.txt" lets an external tool send one command. A missing or bad file changes nothing.
    private void UpdateLiveTune() {
        if (!DevMode) return;
        if (Time.unscaledTime < nextTuneCheck) return;
        nextTuneCheck = Time.unscaledTime + 1f;
        try {
            string file = TuneFile;
            if (File.Exists(file)) {
                DateTime stamp = File.GetLastWriteTimeUtc(file);
                if (stamp != tuneStamp) {
                    string[] lines = File.ReadAllLines(file);
                    tuneStamp = stamp;
                    tune.Clear();
                    tuneReconcile = true;
                    int n = 0;
                    foreach (string raw in lines) {
                        string l = raw.Trim();
                        if (l.Length == 0 || l.StartsWith("#")) continue;
                        int eq = l.IndexOf('=');
                        if (eq <= 0) continue;
                        float v;
                        if (float.TryParse(l.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) {
                            tune[l.Substring(0, eq).Trim()] = v; n++;
                        }
                    }
                    LoggerInstance.Msg("LIVE TUNE: " + n + " values loaded from live_tune.cfg");
                }
            }
            if (tuneMissing || tuneReconcile) {
                tuneMissing = false; tuneReconcile = false;
                ReconcileTuneDefaults(file);
                var top = new System.Text.StringBuilder();
                bool grew = false;
                string body = File.Exists(file) ? File.ReadAllText(file)
                    : "# SyroNor - live animation tuning. Saved = applied within a second.\n";
                foreach (var kv in tuneDefaults)
                    if (!tune.ContainsKey(kv.Key) && !body.Contains(kv.Key + " =")) {
                        top.AppendLine(kv.Key + " = " + kv.Value.ToString("0.#####", CultureInfo.InvariantCulture));
                        grew = true;
                    }
                if (grew) {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, body.TrimEnd('\n') + "\n" + top.ToString());
                    tuneStamp = File.GetLastWriteTimeUtc(file);
                }
            }

            string req = TourRequestFile;
            if (File.Exists(req) && tourIndex < 0) {
                string what = File.ReadAllText(req).Trim().ToLowerInvariant();
                File.Delete(req);
                if (what.StartsWith("restart")) RestartGame(what.Length > 7 ? what.Substring(7).Trim() : "qa");
                else if (what == "qa") StartQa();
                else if (what == "flag") flagRequested = true;
                else if (what.StartsWith("enter")) RemoteEnter(what.Substring(5));
                else if (what == "meshstats") WriteMeshStats();
                else if (what == "probe" || what.StartsWith("probe ")) GripProbe(what.Length > 5 ? what.Substring(6).Trim() : "");
                else if (what == "sipnow") { foreach (var p in clubPeople) if (p.drink != null && p.sipStart < 0) p.sipNext = 0; }
                else if (what.StartsWith("handshot ")) RemoteHandShot(what.Substring(9).Trim());
                else if (what.StartsWith("settime ")) RemoteSetTime(what.Substring(8).Trim());
                else if (what.StartsWith("musicskip ")) MusicSkip(what.Substring(10).Trim());
                else if (what == "faceprobe") FaceProbe();
                else if (what == "pray") RemotePray();
                else if (what.StartsWith("cutout")) RemoteCutout(what.Substring(6).Trim());
                else if (what.StartsWith("dance")) RemoteDance(what.Substring(5).Trim());
                else if (what.StartsWith("exportrig")) ExportRig(what.Substring(9).Trim());
                else if (what.StartsWith("karaoke")) RemoteKaraoke(what.Substring(7).Trim());
                else if (what == "perf") StartPerformanceMeasurement();
                else if (what == "rendertest") StartRenderTest();
                else if (what.StartsWith("ab ")) StartAb(what.Substring(3));
                else if (what == "exit") { if (kneeling) StopPraying(); if (sitting) StandUp(); Exit(); }
                else if (what == "follow" || what.StartsWith("follow ")) StartFollow(what.Substring(6));
                else if (what.StartsWith("film ") && current != null && current.Interior != null) {
                    filmRole = what.Substring(5).Trim();
                    StartTour(current);
                }
                else if (current != null && current.Interior != null) {
                    tourFocusOnly = what != "full";
                    StartTour(current);
                }
                else LoggerInstance.Msg("TOUR: request.txt found, but the player isn't inside a building.");
            }
        } catch (Exception e) {
            if (!tuneDirty || Time.unscaledTime > tuneErrorAt + 10f) {
                tuneDirty = true; tuneErrorAt = Time.unscaledTime; LoggerInstance.Warning("LIVE TUNE / request: " + e);
            }
        }
    }

    // One-shot dump of every mesh in the loaded world, with the prop-sized ones (25 cm - 3 m across)
    // summarised and listed by kind.
    private void WriteMeshStats() {
        var stats = new Dictionary<int, MeshStat>();
        Action<Mesh, Renderer, Transform> collect = (mesh, ren, t) => {
            if (mesh == null || stats.ContainsKey(mesh.GetInstanceID())) return;
            int subs = 0; try { subs = mesh.subMeshCount; } catch {}
            Bounds b = mesh.bounds;
            var s = new MeshStat { tris = (int)(mesh.triangles.Length / 3), verts = mesh.vertexCount, subs = subs,
                size = b.size, scaled = t.lossyScale, mesh = mesh.name, obj = TreePath(t) };
            try {
                Material m = ren != null ? ren.sharedMaterial : null;
                if (m != null && m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap") != null) { s.tex = m.GetTexture("_BaseMap").width; s.texHigh = true; }
                else if (m != null && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null) { s.tex = m.GetTexture("_MainTex").width; s.texHigh = false; }
            } catch {}
            stats.Add(mesh.GetInstanceID(), s);
        };
        foreach (var mf in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            if (mf != null) collect(mf.sharedMesh, mf.GetComponent<Renderer>(), mf.transform);
        foreach (var smr in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
            if (smr != null) collect(smr.sharedMesh, smr, smr.transform);

        var all = stats.Values.ToList();
        var props = all.Where(s => { float m = Mathf.Max(s.size.x, Mathf.Max(s.size.y, s.size.z));
            return m > 0.25f && m < 3f; }).OrderBy(s => s.tris).ToList();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("SyroNor 0.8.4 - mesh stats of the loaded world, " + DateTime.Now);
        sb.AppendLine(all.Count + " different meshes, " + props.Count + " prop-sized (25 cm .. 3 m)");
        if (props.Count > 0) {
            sb.AppendLine("prop triangles: min " + props[0].tris + ", 25% " + LastMaterial(0.25f) + ", median " + LastMaterial(0.5f)
                + ", 75% " + LastMaterial(0.75f) + ", 90% " + LastMaterial(0.9f) + ", max " + props[props.Count - 1].tris);
            var texs = props.Where(s => s.tex > 0).Select(s => s.tex).OrderBy(x => x).ToList();
            if (texs.Count > 0) sb.AppendLine("prop texture size (px, largest side): median " + texs[texs.Count / 2] + ", max " + texs[texs.Count - 1]
                + ", with no texture " + (props.Count - texs.Count));
        }
        float LastMaterial(float q) { int i = Mathf.Clamp(Mathf.RoundToInt(q * (props.Count - 1)), 0, props.Count - 1); return props[i].tris; }

        string[] words = { "chair", "stool", "seat", "bench", "table", "desk", "sofa", "couch", "bed", "lamp", "bottle",
            "jukebox", "shelf", "cabinet", "fridge", "plant", "bin", "trash", "sign", "tv", "computer", "car",
            "door", "toilet", "sink", "counter", "barrel", "crate", "box" };
        sb.AppendLine();
        sb.AppendLine("== props by kind (tris, verts, size m, texture px, uses, mesh / object)");
        foreach (var s in props.Where(s => words.Any(w => (s.mesh + " " + s.obj).ToLowerInvariant().Contains(w))).OrderBy(s => s.mesh)) {
            sb.AppendLine(s.tris.ToString().PadLeft(7) + " " + s.verts.ToString().PadLeft(7) + "  " + s.size.x.ToString("0.00") + "x" + s.size.y.ToString("0.00") + "x" + s.size.z.ToString("0.00")
                + "  " + s.tex.ToString().PadLeft(5) + "  x" + s.uses.ToString().PadRight(4) + " " + s.mesh + " / " + s.obj);
        }
        sb.AppendLine();
        sb.AppendLine("== the 60 most detailed prop meshes");
        foreach (var s in props.OrderByDescending(s => s.tris).Take(60))
            sb.AppendLine(s.tris.ToString().PadLeft(7) + " " + s.verts.ToString().PadLeft(7) + "  " + s.size.x.ToString("0.00") + "x" + s.size.y.ToString("0.00") + "x" + s.size.z.ToString("0.00")
                + "  " + s.tex.ToString().PadLeft(5) + "  x" + s.uses.ToString().PadRight(4) + " " + s.mesh + " / " + s.obj);

        string path = Path.Combine(MelonEnvironment.UserDataDirectory, "SyroNor", "Tour", "meshstats.txt");
        File.WriteAllText(path, sb.ToString());
        LoggerInstance.Msg("MESH STATS: " + all.Count + " meshes, " + props.Count + " prop-sized -> " + path);
    }

    // A framed mirror: the glass shows what a reflected camera renders into a texture.
    private LiveMirror BuildMirror(Transform r, string name, Vector3 center, float yaw, float width, float height, Material frame) {
        Transform g = Group(r, name, center, yaw);
        building.DontMerge.Add(g);
        Decor(g, name + "Frame", new Vector3(0, 0, -0.012f), new Vector3(width + 0.03f, height + 0.03f, 0.024f), frame, PrimitiveType.Cube, 0, 0, 0);
        var rt = new RenderTexture(512, Mathf.RoundToInt(512f * height / width), 16) { name = "SyroNor_Mirror" };
        var surface = new Material(shader);
        if (surface.HasProperty("_BaseColor")) surface.SetColor("_BaseColor", new Color(0.06f, 0.06f, 0.06f));
        if (surface.HasProperty("_Smoothness")) surface.SetFloat("_Smoothness", 0.92f);
        if (surface.HasProperty("_BaseMap")) {
            surface.SetTexture("_BaseMap", rt);
            surface.SetTextureScale("_BaseMap", new Vector2(-1, 1));       // mirrored left-right
            surface.SetTextureOffset("_BaseMap", new Vector2(1, 0));
        }
        surface.mainTexture = rt;
        surface.mainTextureScale = new Vector2(-1, 1);
        surface.mainTextureOffset = new Vector2(1, 0);
        if (surface.HasProperty("_EmissionColor")) {
            surface.EnableKeyword("_EMISSION");
            surface.SetTexture("_EmissionMap", rt);
            surface.SetColor("_EmissionColor", new Color(0.92f, 0.92f, 0.92f));
        }
        GameObject glass = Decor(g, name + "Glass", new Vector3(0, 0, -0.026f), new Vector3(width, height, 1f), surface, PrimitiveType.Quad, 0, 0, 0);
        var camObject = new GameObject(name + "Camera");
        camObject.transform.SetParent(g, false);
        Camera cam = camObject.AddComponent<Camera>();
        cam.targetTexture = rt;
        cam.enabled = false;
        cam.allowHDR = false;
        cam.allowMSAA = false;
        cam.depth = -10f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.05f, 0.05f, 0.06f);
        var mirror = new LiveMirror { quad = glass.transform, cam = cam, rt = rt };
        mirrors.Add(mirror);
        return mirror;
    }

    // Places each mirror camera at the player's reflection and only renders mirrors that are near and in view.
    private void UpdateMirrors() {
        Camera main = Camera.main;
        for (int i = mirrors.Count - 1; i >= 0; i--) {
            LiveMirror m = mirrors[i];
            if (m.quad == null || m.cam == null) {
                if (m.rt != null) m.rt.Release();
                mirrors.RemoveAt(i);
                continue;
            }
            if (main == null || main == m.cam) { m.cam.enabled = false; continue; }
            Vector3 normal = -m.quad.forward;
            Vector3 pos = m.quad.position;
            Vector3 eye = main.transform.position;
            float dist = Vector3.Dot(eye - pos, normal);
            if (dist < 0.03f || (eye - pos).sqrMagnitude > 16f || !m.quad.gameObject.activeInHierarchy || !MirrorVisible(main, m.quad)) {
                m.cam.enabled = false;
                continue;
            }
            Transform ct = m.cam.transform;
            ct.position = eye - 2f * dist * normal;
            ct.rotation = Quaternion.LookRotation(normal, Vector3.up);
            float left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue, top = float.MinValue;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2) {
                    Vector3 c = ct.InverseTransformPoint(m.quad.TransformPoint(new Vector3(x * 0.5f, y * 0.5f, 0f)));
                    left = Mathf.Min(left, c.x);
                    right = Mathf.Max(right, c.x);
                    bottom = Mathf.Min(bottom, c.y);
                    top = Mathf.Max(top, c.y);
                }
            float near = dist * 0.995f;
            float k = near / dist;
            m.cam.nearClipPlane = near;
            m.cam.farClipPlane = 25f;
            m.cam.projectionMatrix = Matrix4x4.Frustum(left * k, right * k, bottom * k, top * k, near, 25f);
            m.cam.cullingMask = main.cullingMask | 1 << Mathf.Max(0, LayerMask.NameToLayer("Invisible"));
            m.cam.enabled = true;
        }
    }

    // On screen (any corner or the centre) and not hidden behind something.
    private static bool MirrorVisible(Camera main, Transform quad) {
        bool seen = false;
        for (int i = 0; i < 5 && !seen; i++) {
            Vector3 local = i < 4 ? new Vector3((i % 2 == 0 ? -0.5f : 0.5f), (i < 2 ? -0.5f : 0.5f), 0) : Vector3.zero;
            Vector3 v = main.WorldToViewportPoint(quad.TransformPoint(local));
            seen = v.z > 0 && v.x > -0.25f && v.x < 1.25f && v.y > -0.25f && v.y < 1.25f;
        }
        if (!seen) return false;

        Vector3 eye = main.transform.position;
        Vector3 probe = -quad.forward * 0.06f;
        for (int k = 0; k < 3; k++) {
            Vector3 tgt = quad.TransformPoint(new Vector3((k - 1) * 0.4f, 0, 0)) + probe;
            if (!Physics.Linecast(eye, tgt, ~0, QueryTriggerInteraction.Ignore)) return true;
        }
        return false;
    }
}
