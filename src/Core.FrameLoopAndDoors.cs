/*
 * Runs the mod's per-frame work and takes over the game's building doors. OnUpdateInner,
 * OnLateUpdateInner and OnGuiInner each run a named step list that BuildFrameSteps creates once,
 * and every step is isolated so one failure doesn't stop the rest. Until every building is
 * matched, doors are searched for every 5 seconds, and matched doors are rewired so interacting
 * while open calls Enter. Enter saves the player's pose, builds the interior once and teleports
 * inside. Exit puts him back at the saved spot or at the main door. The building held in current,
 * refreshed each frame, drives interior visibility, rain and the camera's far plane.
 */
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Interaction;

namespace SyroNor;

/// <summary>
/// Interiors for the buildings listed in Buildings(): the interior is assembled far away from the map on
/// first entry, and the game's real doors are taken over so that entering teleports the player inside and
/// leaving brings him back out at the door he came in by.
/// </summary>
public partial class Core : MelonMod
{
    private void OnUpdateInner()
    {
        // frameTick and the watchdog advance before the player check, so they keep counting while
        // no player exists.
        frameTick++;
        StartWatchdog();
        if (!PlayerSingleton<PlayerMovement>.InstanceExists) return;
        // Once FindDoors reports every building matched, doorsFound stays true and the search
        // stops; until then it retries at most every 5 seconds.
        if (!doorsFound && Time.time > nextDoorSearch)
        {
            nextDoorSearch = Time.time + 5f;
            doorsFound = FindDoors();
        }
        var camera = Camera.main;
        // Dev-only F8 logs camera and player positions to two decimals and the camera yaw in whole
        // degrees.
        if (DevMode && camera != null && Input.GetKeyDown(KeyCode.F8))
        {
            var p = camera.transform.position;
            var player = PlayerSingleton<PlayerMovement>.Instance.transform.position;
            LoggerInstance.Msg($"POSITION: camera x={p.x:F2}, y={p.y:F2}, z={p.z:F2} | player x={player.x:F2}, y={player.y:F2}, z={player.z:F2} | rotation={camera.transform.eulerAngles.y:F0}");
        }
        // Set before the steps run, because ToggleInteriors, UpdateRain, SetCameraRange and others
        // read current this frame.
        current = FindPlayerBuilding();
        if (updateSteps == null) BuildFrameSteps();
        RunSteps(updateSteps);
        Crumb("between Update and LateUpdate (Unity / the game)");
    }

    /// <summary>
    /// Pairs a step with its name; the name is used for crumbs, error throttling and timing totals.
    /// </summary>
    private static FrameStep St(string name, System.Action run) => new FrameStep { name = name, run = run };

    /// <summary>
    /// Builds all three step arrays at once, whichever of the three callbacks first finds them
    /// null. Array order is execution order.
    /// </summary>
    private void BuildFrameSteps()
    {
        // UpdateRain and SetCameraRange are wrapped in lambdas so they read current when they run,
        // not when the array is built.
        updateSteps = new[] {
            St("UpdateRecordingMode", UpdateRecordingMode), St("UpdateTour", UpdateTour), St("EmergencyExitKey", EmergencyExitKey),
            St("ToggleInteriors", ToggleInteriors), St("UpdateRain", () => UpdateRain(current != null)),
            St("SetCameraRange", () => SetCameraRange(current != null)),
            St("UpdatePrayer", UpdatePrayer), St("UpdatePlayerDance", UpdatePlayerDance), St("UpdateSitting", UpdateSitting), St("UpdateVisitors", UpdateVisitors), St("UpdateBartender", UpdateBartender), St("UpdateProgress", UpdateProgress), St("UpdateLaundering", UpdateLaundering), St("UpdateUi", UpdateUi), St("UpdateBarLife", UpdateBarLife), St("UpdateDarts", UpdateDarts), St("UpdatePool", UpdatePool), St("UpdateKaraoke", UpdateKaraoke), St("UpdateVomiting", UpdateVomiting),
            St("UpdateNpcOrders", UpdateNpcOrders), St("UpdateHeldDrink", UpdateHeldDrink), St("UpdateCigarette", UpdateCigarette), St("UpdateFaucets", UpdateFaucets), St("UpdateLiveTune", UpdateLiveTune), St("UpdateQa", UpdateQa), St("UpdateDrunk", UpdateDrunk), St("UpdateSpray", UpdateSpray), St("UpdateToiletDoor", UpdateToiletDoor), St("UpdateCloneEyes", UpdateCloneEyes), St("UpdateClubPeople", UpdateClubPeople), St("UpdateClubEffects", UpdateClubEffects),
            St("MotionMeasurementKey", () => { if (DevMode && Input.GetKeyDown(KeyCode.F7)) StartMotionMeasurement(); }) };
        // Run from OnLateUpdateInner, after every Update step of the same frame.
        lateSteps = new[] {
            St("ApplySittingPose", ApplySittingPose), St("ApplyPlayerDance", ApplyPlayerDance), St("OrbitCamera", OrbitCamera), St("ApplyBudIK", ApplyBudIK), St("PlaceHeldDrink", PlaceHeldDrink), St("UpdatePlayerWash", UpdatePlayerWash),
            St("PlaceCigarette", PlaceCigarette), St("UpdateMirror", UpdateMirror), St("PlaceHeldMic", PlaceHeldMic), St("PoseClubPeople", PoseClubPeople), St("UpdateMirrors", UpdateMirrors), St("UpdateVisitorMovement", UpdateVisitorMovement), St("UpdateFlag", UpdateFlag), St("UpdateFollow", UpdateFollow) };
        // Run from OnGuiInner, which records no crumbs and no timing.
        guiSteps = new[] {
            St("DrawVisitorPrayers", DrawVisitorPrayers), St("DrawBubbles", DrawBubbles), St("DrawUi", DrawUi), St("DrawPrayerMessage", DrawPrayerMessage), St("DrawDanceHint", DrawDanceHint) };
    }

    /// <summary>
    /// Every step is independent, and one failing must not abort the rest of the frame. Failures
    /// are reported at most once every 10 seconds per step, and the watchdog crumb names the step in
    /// progress.
    /// </summary>
    private void RunSteps(FrameStep[] steps)
    {
        // Each step's crumb is set before it runs, so a hang inside a step leaves that step's name
        // as the last crumb.
        for (int i = 0; i < steps.Length; i++)
        {
            Crumb(steps[i].name);
            bool profiling = perfUntil > 0;
            if (profiling) stepWatch.Restart();
            try { steps[i].run(); }
            catch (System.Exception e)
            {
                // stepErrorAt is keyed by step name and shared with the GUI steps. A step throwing
                // every frame at 60 fps logs once per ten seconds instead of about 600 times.
                // Unscaled time keeps the throttle working while the game's time scale is zero.
                if (!stepErrorAt.TryGetValue(steps[i].name, out float last) || Time.unscaledTime - last > 10f)
                {
                    stepErrorAt[steps[i].name] = Time.unscaledTime;
                    LoggerInstance.Error($"STEP {steps[i].name} failed (the other features keep running): {e}");
                }
            }
            // perfUntil is checked again so a step that ends profiling adds no time, and stepWatch
            // is read only if it was restarted for this step.
            if (profiling && perfUntil > 0)
            {
                // For a name not yet recorded, a stays 0, so the first sample starts the total.
                stepMs.TryGetValue(steps[i].name, out double a);
                stepMs[steps[i].name] = a + stepWatch.Elapsed.TotalMilliseconds;
            }
        }
    }

    /// <summary>
    /// One press out of any state: end the prayer, stand up from a seat, leave the building,
    /// so the player is never trapped.
    /// </summary>
    private void EmergencyExitKey()
    {
        // Acts only inside a building. Prayer and sitting are ended first because Exit returns
        // early while kneeling or sitting.
        if (!Input.GetKeyDown(KeyCode.F9) || current == null) return;
        if (kneeling) StopPraying();
        if (sitting) StandUp();
        Exit();
    }

    private void ToggleInteriors()
    {
        // Only the current building's interior stays active; with current null all are hidden.
        // SetActive is called only when the state differs.
        foreach (var b in buildings)
            if (b.Interior != null && b.Interior.activeSelf != (b == current)) b.Interior.SetActive(b == current);
    }

    // ------------------------------------------------------------
    private bool FindDoors()
    {
        // Buildings are matched to the game's enterable buildings by BuildingName equal to
        // GameName.
        var all = UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>();
        int done = 0;
        foreach (var b in buildings)
        {
            // Already matched buildings count as done and are not rescanned on later attempts.
            if (b.Door != null) { done++; continue; }
            foreach (var npcBuilding in all)
            {
                if (npcBuilding == null || npcBuilding.BuildingName != b.GameName) continue;
                StaticDoor entrance = null;
                // Cleared before refilling, so a retry never adds a door twice.
                b.AllDoors.Clear();
                if (npcBuilding.Doors != null)
                    foreach (var d in npcBuilding.Doors)
                        if (d != null && d.IntObj != null) { if (entrance == null) entrance = d; b.AllDoors.Add(d); }
                // No door with an interaction object: the building stays unmatched, done is not
                // incremented, and it is retried in 5 seconds.
                if (entrance == null) break;
                b.GameBuilding = npcBuilding;
                b.Door = entrance;
                // Every usable door is rewired, not only the entrance, so any of them enters and
                // Exit can pick among them.
                foreach (var d in b.AllDoors) HijackDoor(b, d);
                done++;
                LoggerInstance.Msg($"{b.GameName}: door found at {entrance.transform.position}.");
                break;
            }
        }
        // Logs one warning per unmatched building on each attempt.
        if (done < buildings.Count)
            foreach (var b in buildings) if (b.Door == null) LoggerInstance.Warning(b.GameName + ": building not found yet.");
        // True only when every building has a door, which ends the periodic search.
        return done == buildings.Count;
    }

    /// <summary>
    /// Take over a door of the building: while open the prompt shows the enter text and interacting
    /// enters; while closed the prompt shows the closed text and the door cannot be used.
    /// </summary>
    private void HijackDoor(Building b, StaticDoor door)
    {
        var io = door.IntObj;
        // Knocking is turned off and the existing hover and interact listeners are removed, so
        // only the handlers below run on these doors.
        door.CanKnock = false;
        io.onHovered.RemoveAllListeners();
        io.onInteractStart.RemoveAllListeners();
        io.onHovered.AddListener(Compat.ToUnityAction(new System.Action(() =>
        {
            // Re-evaluated on each hover against ClockTime, so the prompt follows the in-game
            // clock.
            bool open = b.IsOpenAt(ClockTime);
            io.SetMessage(open ? b.EnterText : b.ClosedText);
            io.SetInteractableState(open ? InteractableObject.EInteractableState.Default : InteractableObject.EInteractableState.Invalid);
        })));
        io.onInteractStart.AddListener(Compat.ToUnityAction(new System.Action(() =>
        {
            // Checked again on interaction, so a door that closed after the hover does nothing.
            if (b.IsOpenAt(ClockTime)) Enter(b);
        })));
    }

    /// <summary>
    /// Teleport the player into the building, building the interior on first entry.
    /// </summary>
    private void Enter(Building b)
    {
        var player = PlayerSingleton<PlayerMovement>.Instance;
        // Saved before the teleport; Exit uses it to pick the exit door and to return the player.
        savedPosition = player.transform.position;
        savedRotation = player.transform.rotation;
        // Built only on first entry and kept in b.Interior; later entries reuse it.
        if (b.Interior == null)
        {
            b.Interior = BuildInterior(b);
        }
        b.Interior.SetActive(true);
        firstCheck = true;
        player.Teleport(b.L(b.Entrance), Quaternion.Euler(0f, b.EntranceYaw, 0f), false);
        // Only the building named Nightclub gets the extra club setup.
        if (b.GameName == "Nightclub") OnEnterClub();
        LoggerInstance.Msg("Player entered: " + b.GameName + ".");
    }

    /// <summary>Create the building's interior on first entry.</summary>
    private UnityEngine.GameObject BuildInterior(Building b)
    {
        // The root is placed at b.Origin. If Build throws, the error is logged and the partial
        // interior still goes through shadow reduction, merging and the enclosure, and is
        // returned, so Enter can still teleport.
        PrepareBuild(b);
        var go = new GameObject("SyroNor_" + b.GameName);
        go.transform.position = b.Origin;
        int parts = 0;
        try { b.Build(b, go.transform); }
        catch (System.Exception e) { LoggerInstance.Error($"{b.GameName}: error while building the interior: {e}"); }
        ReduceShadows(go.transform);
        parts = MergeMeshes(go.transform, b);
        AddEnclosure(go.transform, b.EnclosureCenter, b.EnclosureSize);
        LoggerInstance.Msg($"{b.GameName}: interior built ({parts} merged meshes).");
        return go;
    }

    private void Exit()
    {
        // Does nothing while kneeling or sitting; those states must be ended first, as
        // EmergencyExitKey does.
        if (kneeling || sitting || current == null) return;
        StopPlayerDance();
        // Coat restore errors are ignored; both coat flags are reset either way.
        if (coatHidden) { try { SetCoatShown(true); } catch { } coatHidden = false; coatChecked = false; }
        var b = current;
        // Leave through the door nearest to where the player came in from.
        var movement = PlayerSingleton<PlayerMovement>.Instance;
        StaticDoor nearDoor = b.Door;
        // Starts from the main door and takes any door closer to the saved entry position.
        foreach (var d in b.AllDoors)
            if (d != null && (nearDoor == null || Vector3.Distance(savedPosition, d.transform.position) < Vector3.Distance(savedPosition, nearDoor.transform.position)))
                nearDoor = d;
        // A zero saved position is treated as never saved. Example: saved 3 m from a side door at
        // yaw 90, so the player returns to that spot at yaw 270, opposite his heading when he
        // entered. Beyond 8 m from every door, the fallback below is used.
        if (savedPosition != Vector3.zero && nearDoor != null && Vector3.Distance(savedPosition, nearDoor.transform.position) < 8f)
        {
            // Leave at the door he arrived from, turned around from the saved heading
            var p = savedPosition;
            float yaw = savedRotation.eulerAngles.y + 180f;
            movement.Teleport(p, Quaternion.Euler(0f, yaw, 0f), false);
        }
        else
        {
            // Fallback: 1 m above the main door's access point, facing opposite its forward.
            // Without an access point, the door's position at yaw 0. Without a door, the world
            // origin.
            var ap = b.Door != null ? b.Door.AccessPoint : null;
            movement.Teleport(ap != null ? ap.position + Vector3.up * 1f : b.Door != null ? b.Door.transform.position : UnityEngine.Vector3.zero, Quaternion.Euler(0f, ap != null ? Quaternion.LookRotation(-ap.forward).eulerAngles.y : 0f, 0f), false);
        }
        LoggerInstance.Msg("Player left: " + b.GameName + ".");
    }

    private void OnLateUpdateInner()
    {
        if (!PlayerSingleton<PlayerMovement>.InstanceExists) return;
        // Builds the arrays here too, in case LateUpdate runs before any Update has.
        if (lateSteps == null) BuildFrameSteps();
        RunSteps(lateSteps);
        Crumb("outside the mod (Unity / the game, after our LateUpdate)");
    }

    private void SetCameraRange(bool inside)
    {
        // Inside, the far plane is cut to 60 m; the camera's own range comes back on leaving.
        if (inside)
        {
            // After the first cut the plane is 60, so later frames return here and the saved range
            // is never overwritten with 60. A camera already at 60 m or less is left alone.
            var cam = Camera.main; if (cam == null || cam.farClipPlane <= 60f) return;
            // If the main camera changed, the previous camera is restored before the new one's
            // range is saved.
            if (rangeChangedCamera != cam)
            {
                RestoreCameraRange();
                rangeChangedCamera = cam;
                savedCameraRange = cam.farClipPlane;
            }
            cam.farClipPlane = 60f;
        }
        else RestoreCameraRange();
    }

    private void RestoreCameraRange()
    {
        // Only the camera that was changed is touched. Clearing the reference makes repeated calls
        // outside a building do nothing.
        if (rangeChangedCamera != null) rangeChangedCamera.farClipPlane = savedCameraRange;
        rangeChangedCamera = null;
    }

    private void OnGuiInner()
    {
        // Same lazy build as the other callbacks. GUI failures share the ten-second throttle in
        // stepErrorAt.
        if (guiSteps == null) BuildFrameSteps();
        for (int i = 0; i < guiSteps.Length; i++)
        {
            try { guiSteps[i].run(); }
            catch (System.Exception e)
            {
                if (!stepErrorAt.TryGetValue(guiSteps[i].name, out float last) || Time.unscaledTime - last > 10f)
                {
                    stepErrorAt[guiSteps[i].name] = Time.unscaledTime;
                    LoggerInstance.Error($"STEP {guiSteps[i].name} failed (the other features keep running): {e}");
                }
            }
        }
    }

    private void DrawPrayerMessage()
    {
        // Shown only while a message is set, before messageUntil, and while inside a building.
        if (message == null || Time.time > messageUntil || current == null) return;
        if (prayerStyle == null)
        {
            // Created on first draw, since GUI.skin is only usable inside OnGUI.
            prayerStyle = new GUIStyle(GUI.skin.label) { fontSize = 30, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic, wordWrap = true };
            prayerStyle.normal.textColor = Color.white;
        }
        // Centred band: 20% in from the left, 12% down, 60% wide, 120 px tall; at 1920x1080 that
        // is x 384, y 129.6, width 1152.
        var rect = new Rect(Screen.width * 0.2f, Screen.height * 0.12f, Screen.width * 0.6f, 120f);
        GUI.Box(rect, "");
        GUI.Box(rect, "");
        GUI.Label(rect, "✝  " + message, prayerStyle);
    }

    // CUSTOM ARTWORK: anyone can replace the images with their own files: drop a file named after the
    // image slot (.png, .jpg or .jpeg) into <game folder>/UserData/SyroNor/CustomArt/ (the folder
    // is created on first use). The file's own proportions are kept.
    private static string CustomArtFolder => System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, UiName, "CustomArt");

    private UnityEngine.Texture2D LoadCustomArt(string slot, out float aspect)
    {
        // Stays 1 when no file is found or loading fails.
        aspect = 1f;
        try
        {
            System.IO.Directory.CreateDirectory(CustomArtFolder);
            // Extensions are tried in this order, and the first existing file wins.
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg" })
            {
                var path = System.IO.Path.Combine(CustomArtFolder, slot + ext);
                if (!System.IO.File.Exists(path)) continue;
                // LoadImage resizes this 2x2 placeholder to the image; mipmaps are on, and Clamp
                // stops the edges wrapping.
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true);
                UnityEngine.ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path));
                tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                tex.anisoLevel = 4;
                // Width over height: a 1024x512 image gives 2.
                aspect = tex.height > 0 ? (float)tex.width / tex.height : 1f;
                LoggerInstance.Msg($"Custom art: {slot}{ext} ({tex.width}x{tex.height})");
                return tex;
            }
        }
        catch (System.Exception e) { LoggerInstance.Warning("Custom art " + slot + ": " + e.Message); }
        return null;
    }

    private UnityEngine.Material CustomArtMaterial(string slot, string fallbackTexture, out float aspect, float emission = 0f)
    {
        // With no custom file, the fallback texture's proportions are used, and the material comes
        // from Mat.
        var tex = LoadCustomArt(slot, out aspect);
        if (tex == null)
        {
            var fallback = LoadTexture(fallbackTexture);
            aspect = fallback != null && fallback.height > 0 ? (float)fallback.width / fallback.height : 1f;
            return Mat(UnityEngine.Color.white, fallbackTexture, 1f, 1f, emission, emission > 0f ? fallbackTexture : null, 0.25f);
        }
        // Each property is set only if the shader has it, so shaders without these names still get
        // mainTexture.
        var m = new UnityEngine.Material(shader);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", UnityEngine.Color.white);
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
        m.mainTexture = tex;
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
        // Emission is used only when above zero and supported; the image itself is the emission
        // map, scaled by the emission strength.
        if (emission > 0f && m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", tex);
            m.SetColor("_EmissionColor", UnityEngine.Color.white * emission);
        }
        return m;
    }

    private void RemotePray()
    {
        // Works only inside the church and not while already kneeling.
        if (current == null || current != church)
        {
            LoggerInstance.Warning("pray: not in the church");
            return;
        }
        if (kneeling) return;
        PrayAtAltar();
    }

    private void RemoteCutout(string arg)
    {
        // Unparseable input gives 2048, then the value is clamped: "9000" becomes 4096 and "100"
        // becomes 256.
        if (!int.TryParse(arg, out var size)) size = 2048;
        MelonCoroutines.Start(CutoutRoutine(UnityEngine.Mathf.Clamp(size, 256, 4096)));
    }

    /// <summary>Log the meshes, materials and textures of the first visible club person.</summary>
    private void FaceProbe()
    {
        ClubPerson pick = null;
        // Picks the first club person whose an and holder are set and whose holder is active in
        // the hierarchy.
        foreach (var p in clubPeople) if (p.an != null && p.holder != null && p.holder.gameObject.activeInHierarchy) { pick = p; break; }
        if (pick == null) { LoggerInstance.Warning("faceprobe: nobody"); return; }
        var sb = new System.Text.StringBuilder("FACEPROBE " + pick.sourceName + "\n");
        // Inactive children are included; everything goes into one log message.
        foreach (var smr in pick.an.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true))
        {
            var mesh = smr.sharedMesh;
            sb.Append($"  SMR {smr.name} mesh {(mesh != null ? mesh.name : "-")} verts {(mesh != null ? mesh.vertexCount : 0)} sub {(mesh != null ? mesh.subMeshCount : 0)} root {(smr.rootBone != null ? smr.rootBone.name : "-")}\n");
            foreach (var mat in smr.sharedMaterials)
            {
                if (mat == null) continue;
                sb.Append($"     mat {mat.name} shader {mat.shader.name}");
                foreach (string prop in mat.GetTexturePropertyNames())
                {
                    var tex = mat.GetTexture(prop);
                    if (tex != null) sb.Append($" [{prop}={tex.name} {tex.width}x{tex.height}]");
                }
                sb.Append("\n");
            }
        }
        foreach (var mr in pick.an.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            sb.Append($"  MR {mr.name} parent {(mr.transform.parent != null ? mr.transform.parent.name : "-")} mat {(mr.sharedMaterial != null ? mr.sharedMaterial.name : "-")}\n");
        LoggerInstance.Msg(sb.ToString());
    }

    /// <summary>
    /// A running tap: a water stream with a splash and a looping sound, shown while the tap runs, and
    /// optionally a zone at the basin where the player can wash his hands.
    /// </summary>
    private void AddFaucet(UnityEngine.Transform parent, UnityEngine.Vector3 nozzle, UnityEngine.Vector3 basin, bool playerCanWash = true)
    {
        var f = new Faucet();
        var root = new GameObject("RunningWater");
        root.transform.SetParent(parent, false);
        // The root sits at the nozzle in the parent's space. While a building is being built, it
        // is listed in DontMerge.
        root.transform.localPosition = nozzle;
        f.root = root.transform;
        if (building != null) building.DontMerge.Add(root.transform);

        f.stream = new GameObject("Stream");
        f.stream.transform.SetParent(root.transform, false);
        // World-space distance from nozzle to basin, at least 0.03 m.
        float len = Mathf.Max(0.03f, (parent.TransformPoint(nozzle) - parent.TransformPoint(basin)).magnitude);
        f.len = len;
        var waterMat = Glass(new UnityEngine.Color(0.78f, 0.9f, 1f), 0.5f, 0.97f, 0.35f);
        // Unity's cylinder is 2 units tall, so a y scale of len/2 centred at -len/2 spans exactly
        // from nozzle to basin.
        f.water = Decor(f.stream.transform, "Water", new Vector3(0, -len / 2f, 0), new Vector3(0.011f, len / 2f, 0.011f), waterMat, UnityEngine.PrimitiveType.Cylinder).transform;
        // The splash disc sits 4 mm above the bottom of the stream.
        f.splash = Decor(f.stream.transform, "Splash", new Vector3(0, -len + 0.004f, 0), new Vector3(0.05f, 0.002f, 0.05f),
            Glass(new UnityEngine.Color(0.9f, 0.96f, 1f), 0.45f, 0.97f, 0.4f), UnityEngine.PrimitiveType.Cylinder).transform;
        foreach (var _r in f.stream.GetComponentsInChildren<Renderer>(true)) _r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        f.stream.transform.rotation = Quaternion.identity;           // written only while flowing

        // Looping running-water sound
        f.sound = root.AddComponent<UnityEngine.AudioSource>();
        f.sound.clip = WaterClip();
        f.sound.loop = true;
        f.sound.playOnAwake = false;
        f.sound.spatialBlend = 1f;
        f.sound.volume = 0.35f;
        f.sound.minDistance = 0.6f;
        f.sound.maxDistance = 7f;
        f.sound.rolloffMode = AudioRolloffMode.Linear;

        // Starts hidden; UpdateFaucets shows it while activeUntil lies ahead.
        f.stream.SetActive(false);
        faucets.Add(f);

        if (playerCanWash)
        {
            var captured = f;
            // Clicking runs the water for 4 seconds and starts the wash at basin level, len below
            // the root. The text callback returns "Your hands are full" when held or cig is set,
            // "..." during a wash, otherwise null.
            ClickZone(parent, "WashHandsZone", basin + new Vector3(0, 0.08f, 0), new Vector3(0.4f, 0.25f, 0.4f), "Wash hands", () =>
            {
                captured.activeUntil = Time.time + 4f;
                if (captured.root != null) StartPlayerWash(captured.root.position - UnityEngine.Vector3.up * captured.len);
            }, () => !(held == null && cig == null) ? "Your hands are full" : playerWashing ? "..." : null, 1.8f, false);
        }
    }

    /// <summary>Turn on the tap nearest to the hands (within 0.6 m horizontally) for a moment.</summary>
    private void WaterOnNear(UnityEngine.Vector3 hands)
    {
        // 0.36 is 0.6 squared. Distances are compared squared and horizontal only, so hands 0.5 m
        // away (0.25) qualify.
        Core.Faucet best = null; float bestD = 0.36f;
        foreach (var f in faucets)
        {
            if (f.root == null) continue;
            var d = (f.root.position - hands); d.y = 0;
            if (d.sqrMagnitude < bestD) { bestD = d.sqrMagnitude; best = f; }
        }
        if (best != null)
            best.activeUntil = UnityEngine.Mathf.Max(best.activeUntil, UnityEngine.Time.time + 0.25f);
    }

    private void UpdateFaucets()
    {
        // Iterates backwards so RemoveAt skips nothing; destroyed roots are pruned.
        for (int i = faucets.Count - 1; i >= 0; i--)
        {
            var f = faucets[i];
            if (f.root == null) { faucets.RemoveAt(i); continue; }
            bool on = UnityEngine.Time.time < f.activeUntil;
            // Toggles only on change. Play requires a clip, since WaterClip can return null.
            if (f.stream.activeSelf != on)
            {
                f.stream.SetActive(on);
                if (on) { if (f.sound != null && f.sound.clip != null) f.sound.Play(); }
                else if (f.sound != null) f.sound.Stop();
            }
            if (!on) continue;
            // Stream straight down under the tap
            f.stream.transform.rotation = UnityEngine.Quaternion.identity;
            // A little wobble in the stream and the splash
            float rp = UnityEngine.Time.time * 23f + i;
            float w = 0.011f * (1f + 0.15f * UnityEngine.Mathf.Sin(rp) + 0.1f * UnityEngine.Mathf.Sin(rp * 2.7f));
            f.water.localScale = new UnityEngine.Vector3(w, f.len / 2f, w * (1f + 0.1f * UnityEngine.Mathf.Cos(rp * 1.9f)));
            float s = 0.045f + 0.012f * UnityEngine.Mathf.Sin(rp * 1.3f);
            f.splash.localScale = new UnityEngine.Vector3(s, 0.002f, s);
        }
    }

    /// <summary>Running water loop: broadband noise filtered into a bubbling, trickling rush.</summary>
    private static UnityEngine.AudioClip WaterClip()
    {
        // Cached in a static field; a failed build leaves it null, so the next call tries again.
        if (waterClip != null) return waterClip;
        try
        {
            // 44100 samples played at 22050 Hz make a 2-second mono loop; the fixed seed gives the
            // same sound every time.
            int n = 44100;
            var data = new float[n];
            var rng = new System.Random(3);
            float low = 0f, vlow = 0f;
            for (int i = 0; i < n; i++)
            {
                float raw = (float)rng.NextDouble() * 2f - 1f;
                // Two one-pole low-passes, fast and slow; their difference keeps a middle band of
                // the noise.
                low += (raw - low) * 0.35f;
                vlow += (low - vlow) * 0.02f;
                // The product of sines at 3 and 7 whole cycles per clip swells the level between
                // 0.5 and 1 and matches at the loop seam.
                float mod = 0.75f + 0.25f * UnityEngine.Mathf.Sin(i * 2f * UnityEngine.Mathf.PI * 3f / n) * UnityEngine.Mathf.Sin(i * 2f * UnityEngine.Mathf.PI * 7f / n);
                data[i] = (low - vlow) * 0.5f * mod;
            }
            // 400-sample fades at each end, about 18 ms, keep the loop seam from clicking.
            for (int i = 0; i < 400; i++) { float k = i / 400f; data[i] *= k; data[n - 1 - i] *= k; }
            waterClip = UnityEngine.AudioClip.Create("MeldanixWater", n, 1, 22050, false);
            waterClip.SetData(data, 0);
        }
        catch { waterClip = null; }
        return waterClip;
    }

    private static string FlagsFolder => System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, UiName, "Flags");

    /// <summary>Drop any pending flag captures and switch the flag camera off.</summary>
    private void ResetFlag()
    {
        // Clears pending captures and counters; the flag camera is disabled, not destroyed.
        flagBefore.Clear();
        flagJobs.Clear();
        flagRendering = null;
        flagDir = null;
        flagAfterLeft = 0;
        flagNextGrab = 0f;
        if (flagCam != null) flagCam.enabled = false;
    }

}
