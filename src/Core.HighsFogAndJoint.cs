/*
 * Gives nightclub patrons drug-specific looks, builds two procedural fog machines and a procedural
 * joint, and drives patrons' prompt moves and deep drags on a joint. UpdateLateHighs and SkinJoint
 * both reach DrugLookOf, which sets eye tint, lid rest openness, pupil blend shape and face
 * texture layer, then writes highOn so UpdateLateHighs skips that patron later. BuildFogMachines
 * fills the fogLow and fogJet arrays and resets nextFogBurst. UpdateFog and ClubFogJet read those
 * arrays, so they do nothing until BuildFogMachines has run. Fog particles leave only through
 * Burst coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2Cpp;
using Il2CppScheduleOne.Product;



namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Chooses per-drug values, lets the avatar's matching emotion override the lids and supply
        /// a face texture, then applies everything to this patron's clone lids, eyeballs, pupils
        /// and Face renderer. Shrooms and any other drug value take the default branch.
        /// </summary>
        private void DrugLookOf(ClubPerson p, EDrugType drug)
        {
            if (p == null || p.look == null) return;
            // A wrton of -1 leaves the pupils untouched, and a clear eye colour (the default
            // branch) leaves the eyeball materials alone, because ShroomEyesOf has already handled
            // them.
            Color eyes; float wrton = -1f, restW, restH;
            string emo = null;
            switch (drug)
            {
                case EDrugType.Marijuana:
                    eyes = new Color32(255, 170, 170, 255); restW = 0.3f; restH = 0.3f; break;
                case EDrugType.Methamphetamine:
                    // Meth keeps these lid values, because the emotion override below skips
                    // Methamphetamine.
                    eyes = new Color32(165, 112, 86, 255); restW = 0.1f; restH = 0.5f; wrton = 0.1f; emo = "Meth"; break;
                case EDrugType.Cocaine:
                    eyes = new Color32(200, 240, 255, 255); restW = 0.5f; restH = 0.4f; wrton = 1f; emo = "Cocaine"; break;
                default:
                    ShroomEyesOf(p.look);
                    eyes = Color.clear; restW = 0.5f; restH = 0.4f; wrton = 1f; emo = "Shroom"; break;
            }
            Texture faceTex = null;
            if (emo != null)
            {
                try
                {
                    // A missing avatar, manager or emotion just leaves the hard-coded lids and no
                    // face texture. An exception is logged as a warning and has the same result.
                    var mgr = p.source != null && p.source.Avatar != null ? p.source.Avatar.EmotionManager : null;
                    var emotion = mgr != null ? mgr.GetEmotion(emo) : null;
                    if (emotion != null)
                    {
                        if (drug != EDrugType.Methamphetamine) { restW = emotion.LeftEyeRestingPosition.TopLidOpenness; restH = emotion.LeftEyeRestingPosition.BottomLidOpenness; }
                        if (emotion.FaceAvatarObject != null) faceTex = emotion.FaceAvatarObject.FaceTexture;
                    }
                }
                catch (Exception ex) { LoggerInstance.Warning("High look: emotion " + emo + " - " + ex.Message); }
            }
            foreach (var cl in cloneLids)
            {
                // Only lid sets whose first top lid sits under this patron's look are changed.
                // Sets with no top lids are skipped.
                if (cl.top.Count == 0 || cl.top[0] == null || !cl.top[0].IsChildOf(p.look)) continue;
                // Stores the new resting openness and clears the stoned flag, with blinkEnd set
                // 0.15 s ahead.
                cl.topOpen = restW; cl.bottomOpen = restH; cl.stoned = false; cl.blinkEnd = Time.time + 0.15f;
                SetLids(cl, 0f, 0f);
                if (eyes.a > 0f)
                {
                    foreach (var rd in cl.eyeballs)
                        if (rd != null) { var em = rd.material; em.color = eyes; if (em.HasProperty("_EmissionColor")) em.SetColor("_EmissionColor", eyes * 0.115f); }
                }
                if (wrton >= 0f)
                {
                    foreach (var pu in cl.pupils)
                        if (pu != null && pu.sharedMesh != null && pu.sharedMesh.blendShapeCount > 0) pu.SetBlendShapeWeight(0, wrton * 100f);
                }
            }
            if (faceTex != null)
            {
                foreach (var sr in p.look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (sr == null || sr.name != "Face" || sr.sharedMaterial == null) continue;
                    var mat = sr.material;
                    // Checks layer textures 1 to 6 and replaces only the first one whose current
                    // texture name starts with "Face".
                    for (int face = 1; face <= 6; face++)
                    {
                        string prop = "_Layer_" + face + "_Texture";
                        if (!mat.HasProperty(prop)) continue;
                        var cur = mat.GetTexture(prop);
                        if (cur != null && cur.name.StartsWith("Face")) { mat.SetTexture(prop, faceTex); break; }
                    }
                }
            }
            // A non-null highOn is what UpdateLateHighs checks to avoid restyling a patron twice.
            p.highOn = drug.ToString();
            LoggerInstance.Msg("Nightclub: " + p.sourceName + " looks high on " + drug + " (eyes " + eyes
                + ", lids " + restW.ToString("F2") + "/" + restH.ToString("F2") + (faceTex != null ? ", face " + faceTex.name : "") + ")");
        }

        /// <summary>
        /// Runs only during ClubLateHours. It gives each wasted, visible, intact, non-staff patron
        /// without a look one drug look and marks it as a late high.
        /// </summary>
        private void UpdateLateHighs()
        {
            if (!ClubLateHours()) return;
            var drugs = new EDrugType[] { EDrugType.Marijuana, EDrugType.Cocaine, EDrugType.Methamphetamine, EDrugType.Shrooms };
            foreach (var p in clubPeople)
            {
                if (p.highOn != null || p.holder == null || !p.holder.gameObject.activeInHierarchy || IsClubStaff(p) || p.broken) continue;
                if (!IsWasted(p)) continue;
                // The drug comes from the name hash: Abs(hash / 7) % 4. For example, hash 30 gives
                // 4 % 4 = 0, which is Marijuana, and hash -23 gives Abs(-3) = 3, which is Shrooms.
                // A null name hashes as "x".
                DrugLookOf(p, drugs[Mathf.Abs(((p.sourceName ?? "x").GetHashCode()) / 7) % drugs.Length]);
                p.lateHigh = true;
            }
        }

        // ===== Nightclub fog machine =====
        private void BuildFogMachines(Transform root)
        {
            // Index i is shared, so fogLow[i] and fogJet[i] belong to the same machine.
            fogLow = new ParticleSystem[2];
            fogJet = new ParticleSystem[2];
            var housing = Mat(Rgb(28, 28, 31), null, 1f, 1f, 0f, null, 0.35f);
            var panel = Mat(Rgb(45, 45, 50), null, 1f, 1f, 0f, null, 0.3f);
            var rubber = Mat(Rgb(22, 22, 22), null, 1f, 1f, 0f, null, 0.05f);
            var chrome = Mat(Rgb(205, 205, 212), null, 1f, 1f, 0f, null, 0.92f);
            var dark = Mat(Rgb(12, 12, 12), null, 1f, 1f, 0f, null, 0.1f);
            var ledGreen = Mat(Rgb(40, 255, 90), null, 1f, 1f, 2.5f, null, 0.15f);
            var ledRed = Mat(Rgb(255, 50, 40), null, 1f, 1f, 2f, null, 0.15f);
            var cable = Mat(Rgb(18, 18, 20), null, 1f, 1f, 0f, null, 0.3f);
            var tankGlass = Glass(Rgb(200, 230, 255), 0.35f, 0.95f, 0f);
            var fluid = Glass(Rgb(150, 210, 255), 0.55f, 0.95f, 0f);
            // The two machines stand at x -6 and 2 on z 15.45. Both are yawed around 180°, one 12°
            // less and one 12° more.
            float[] xs = { -6f, 2f };
            for (int i = 0; i < 2; i++)
            {
                var fm = Group(root, "FogMachine", new Vector3(xs[i], 0f, 15.45f), 180f + (i == 0 ? -12f : 12f));
                Soft(fm, "FogHousing", new Vector3(0f, 0.135f, 0f), new Vector3(0.25f, 0.22f, 0.45f), 0.02f, housing, 0f, 0f, 0f, 0f, 0);
                Decor(fm, "FogFront", new Vector3(0f, 0.135f, 0.226f), new Vector3(0.21f, 0.18f, 0.004f), panel, PrimitiveType.Cube, 0f, 0f, 0f);
                Lathe(fm, "FogNozzle", new Vector3(0f, 0.135f, 0.228f), new[] { new Vector2(0.03f, 0f), new Vector2(0.024f, 0.035f), new Vector2(0.016f, 0.05f), new Vector2(0.011f, 0.05f), new Vector2(0.011f, 0.045f) }, chrome, 1f, 16).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                Decor(fm, "FogNozzleHole", new Vector3(0f, 0.135f, 0.279f), new Vector3(0.02f, 0.002f, 0.02f), dark, PrimitiveType.Cylinder, 0f, 90f, 0f);
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int v = 0; v < 6; v++)
                        Decor(fm, "FogVent", new Vector3(side * 0.126f, 0.09f + v * 0.018f, -0.05f), new Vector3(0.004f, 0.006f, 0.2f), dark, PrimitiveType.Cube, 0f, 0f, 0f);
                }
                foreach (float z in new[] { -0.12f, 0.12f })
                    Decor(fm, "FogHandlePost", new Vector3(0f, 0.26f, z), new Vector3(0.016f, 0.03f, 0.016f), chrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(fm, "FogHandle", new Vector3(0f, 0.29f, 0f), new Vector3(0.018f, 0.13f, 0.018f), chrome, PrimitiveType.Cylinder, 0f, 90f, 0f);
                foreach (float x in new[] { -0.1f, 0.1f })
                {
                    foreach (float z in new[] { -0.18f, 0.18f })
                        Decor(fm, "FogFoot", new Vector3(x, 0.012f, z), new Vector3(0.04f, 0.012f, 0.04f), rubber, PrimitiveType.Cylinder, 0f, 0f, 0f);
                }
                Decor(fm, "FogBack", new Vector3(0f, 0.135f, -0.226f), new Vector3(0.21f, 0.18f, 0.004f), panel, PrimitiveType.Cube, 0f, 0f, 0f);
                Decor(fm, "FogLedPower", new Vector3(-0.06f, 0.2f, -0.229f), new Vector3(0.008f, 0.008f, 0.004f), ledGreen, PrimitiveType.Sphere, 0f, 0f, 0f);
                Decor(fm, "FogLedHeat", new Vector3(-0.04f, 0.2f, -0.229f), new Vector3(0.008f, 0.008f, 0.004f), ledRed, PrimitiveType.Sphere, 0f, 0f, 0f);
                Lathe(fm, "FogTank", new Vector3(0.05f, 0f, -0.33f), new[] { new Vector2(0f, 0f), new Vector2(0.055f, 0f), new Vector2(0.058f, 0.16f), new Vector2(0.02f, 0.2f), new Vector2(0.018f, 0.22f), new Vector2(0f, 0.22f) }, tankGlass, 1f, 14);
                Lathe(fm, "FogFluid", new Vector3(0.05f, 0.004f, -0.33f), new[] { new Vector2(0f, 0f), new Vector2(0.05f, 0f), new Vector2(0.052f, 0.11f), new Vector2(0f, 0.11f) }, fluid, 1f, 14);
                Decor(fm, "FogTankCap", new Vector3(0.05f, 0.228f, -0.33f), new Vector3(0.04f, 0.01f, 0.04f), Mat(Rgb(30, 90, 220), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(fm, "FogCable", new Vector3(-0.05f, 0.008f, -0.75f), new Vector3(0.012f, 0.5f, 0.012f), cable, PrimitiveType.Cylinder, 0f, 90f, 0f);
                // The low-fog emitter sits just in front of the nozzle hole, with identity
                // rotation, so its +Z points out of the front.
                var nozzleOut = new GameObject("FogNozzleOut").transform;
                nozzleOut.SetParent(fm, false);
                nozzleOut.localPosition = new Vector3(0f, 0.135f, 0.29f);
                nozzleOut.localRotation = Quaternion.identity;
                fogLow[i] = MakeFog(nozzleOut, false);
                var jetOut = new GameObject("FogJetOut").transform;
                jetOut.SetParent(fm, false);
                jetOut.localPosition = new Vector3(0f, 0.3f, 0.1f);
                // Turning -90° about X points the emitter's +Z straight up, so the jet fires
                // upward from above the handle.
                jetOut.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                fogJet[i] = MakeFog(jetOut, true);
            }
            // A negative value tells UpdateFog to schedule the first burst 8–15 s after its next
            // run.
            nextFogBurst = -1f;
        }

        /// <summary>
        /// Caches one material for all fog systems. It copies the cigarette particle material if
        /// Resources has it and swaps in a generated puff texture. If the load fails or throws, it
        /// uses SmokeMaterial instead.
        /// </summary>
        private Material FogMaterial()
        {
            if (fogMat != null) return fogMat;
            try
            {
                var cig = Resources.Load<GameObject>("equippables/cigarette/cigarette_tp");
                if (cig != null)
                {
                    foreach (var pr in cig.GetComponentsInChildren<ParticleSystemRenderer>(true))
                        if (pr != null && pr.sharedMaterial != null) { fogMat = pr.sharedMaterial; break; }
                }
            }
            catch { }
            if (fogMat == null) fogMat = SmokeMaterial();
            else
            {
                // Copies the material first, so the texture swap below leaves the cigarette
                // asset's shared material unchanged.
                fogMat = new Material(fogMat);
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                var rng = new System.Random(5);
                // The 256 entries form a 16×16 grid of random values. The fixed seed 5 gives the
                // same puff on every run.
                float[] grid = new float[256];
                for (int n = 0; n < grid.Length; n++) grid[n] = (float)rng.NextDouble();
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // Maps each pixel to -1..1 from the centre. The falloff is 1 at the centre
                        // and 0 at radius 1 and beyond, and cubing it makes the edges soft: half
                        // radius gives 0.125.
                        float dx = (x - 63.5f) / 63.5f;
                        float dy = (y - 63.5f) / 63.5f;
                        float fall = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        fall = fall * fall * fall;
                        float fx = x / 8f, fy = y / 8f;
                        // Each grid cell covers 8 pixels. The % 15 keeps ix+1 and iy+1 within 16,
                        // so the largest index used is 255. For example, x = 127 gives fx 15.875
                        // and ix 0.
                        int ix = (int)fx % 15, iy = (int)fy % 15;
                        float tx = fx - (int)fx, ty = fy - (int)fy;
                        float noise = Mathf.Lerp(Mathf.Lerp(grid[iy * 16 + ix], grid[iy * 16 + ix + 1], tx),
                            Mathf.Lerp(grid[(iy + 1) * 16 + ix], grid[(iy + 1) * 16 + ix + 1], tx), ty);
                        // White pixels whose alpha is the falloff times 0.65–1.0 of bilinear
                        // noise, so the puff is patchy but still fades out.
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, fall * (0.65f + 0.35f * noise)));
                    }
                }
                // Clamp mode stops opposite edges bleeding into each other when sampled.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply();
                foreach (string prop in new[] { "_BaseMap", "_MainTex" })
                    if (fogMat.HasProperty(prop)) fogMat.SetTexture(prop, tex);
            }
            LoggerInstance.Msg("Nightclub: fog material " + fogMat.name);
            return fogMat;
        }

        // The fog leaves along the emitter's +Z: a slow low cloud out of the nozzle, or a fast jet.
        // Emission stays off and the system keeps playing, so only Burst puts fog out.
        private ParticleSystem MakeFog(Transform at, bool jet)
        {
            var go = new GameObject(jet ? "FogJet" : "FogLow");
            go.transform.SetParent(at, false);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            // In world simulation space, particles already emitted stay in the room instead of
            // following the emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = jet ? 150 : 400;
            main.startLifetime = jet ? 2.5f : 10f;
            main.startSpeed = jet ? 5f : 1.2f;
            main.startSize = jet ? new ParticleSystem.MinMaxCurve(0.3f, 0.7f) : new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startColor = new Color(0.85f, 0.88f, 0.92f, jet ? 0.35f : 0.22f);
            // The jet slows and falls back a little; the low fog neither rises nor sinks.
            main.gravityModifier = jet ? 0.3f : 0f;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = jet ? 6f : 30f;
            shape.radius = 0.02f;
            // Every fog system shares the one cached material.
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = FogMaterial();
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Active only while the current scene's GameName is "Nightclub". It fires the low-fog
        /// machines on a randomized timer, while the jets fire only through ClubFogJet.
        /// </summary>
        private void UpdateFog()
        {
            if (fogLow == null || current == null || current.GameName != "Nightclub") return;
            if (nextFogBurst < 0f) nextFogBurst = Time.time + UnityEngine.Random.Range(8f, 15f);
            if (Time.time > nextFogBurst)
            {
                // By default the next burst comes 25–45 s later and each burst lasts 4 s. The tune
                // keys can change all three values.
                nextFogBurst = Time.time + UnityEngine.Random.Range(Tune("fog.every_min", 25f), Tune("fog.every_max", 45f));
                foreach (var ps in fogLow)
                    if (ps != null) StartCoroutineBurst(ps, Tune("fog.burst_s", 4f));
            }
        }

        /// <summary>
        /// Fires both jets for 2.5 s. It does nothing before the fog machines exist.
        /// </summary>
        private void ClubFogJet()
        {
            if (fogJet == null) return;
            foreach (var ps in fogJet)
                if (ps != null) StartCoroutineBurst(ps, 2.5f);
        }

        private void StartCoroutineBurst(ParticleSystem ps, float seconds)
        {
            // Runs the burst as a MelonLoader coroutine, so several bursts on one system can run
            // at once.
            MelonCoroutines.Start(Burst(ps, seconds));
        }

        // Spreads the machine's whole particle budget over the seconds, so bursts that overlap add
        // up instead of cutting each other short.
        private IEnumerator Burst(ParticleSystem ps, float seconds)
        {
            if (ps == null) yield break;
            // For example, low fog with 400 particles over 4 s gives 100 per second. At 60 fps
            // that is about 1.67 per frame, so the first frame emits 1 and carries over 0.67. With
            // zero seconds the loop never runs.
            float rate = ps.main.maxParticles / seconds, owed = 0f;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                // A scene change may destroy the machine mid-burst.
                if (ps == null) yield break;
                owed += rate * Time.deltaTime;
                // Only whole particles are emitted, and the fraction is kept for later frames, so
                // slow rates still add up to the full count.
                if (owed >= 1f) { ps.Emit((int)owed); owed -= (int)owed; }
                yield return null;
            }
        }

        /// <summary>
        /// Builds the joint along local +Y from 0 to JointLen, followed by char, ash, herbs and
        /// embers near the lit end. It returns the root and, through tip, a marker just past the
        /// ember.
        /// </summary>
        private Transform BuildClubJoint(Transform parent, out Transform tip)
        {
            var joint = new GameObject("MeldanixJoint").transform;
            joint.SetParent(parent, false);
            var paper = Mat(new Color(1f, 1f, 1f), "joint_paper.png", 1f, 1f, 0f, null, 0.18f);
            var crutchEnd = Mat(Rgb(228, 216, 192), "joint_crutch.png", 1f, 1f, 0f, null, 0.1f);
            var crutch = Mat(Rgb(214, 200, 172), null, 1f, 1f, 0f, null, 0.1f);
            var charred = Mat(Rgb(38, 32, 29), null, 1f, 1f, 0f, null, 0.08f);
            var ash = Mat(Rgb(152, 149, 146), null, 1f, 1f, 0f, null, 0.04f);
            var herbs = new[]
            {
                Mat(Rgb(104, 121, 56), null, 1f, 1f, 0f, null, 0.1f),
                Mat(Rgb(128, 112, 62), null, 1f, 1f, 0f, null, 0.1f),
                Mat(Rgb(86, 102, 48), null, 1f, 1f, 0f, null, 0.12f)
            };
            var ember = Mat(Rgb(255, 104, 28), null, 1f, 1f, 3.2f, null, 0.15f);
            var profile = new Vector2[15];
            for (int s = 0; s < 15; s++)
            {
                float t = s / 14f;
                // The radius widens from 4.2 mm to 7.4 mm along the length. Two sine terms add up
                // to about ±9% wobble, so the paper looks hand-rolled.
                float radius = Mathf.Lerp(0.0042f, 0.0074f, t) * (1f + 0.055f * Mathf.Sin(t * 23f) + 0.035f * Mathf.Sin(t * 51f + 1.3f));
                profile[s] = new Vector2(radius, t * JointLen);
            }
            Lathe(joint, "JointPaper", Vector3.zero, profile, paper, 1f, 14);
            Lathe(joint, "JointCrutch", new Vector3(0f, -0.0008f, 0f), new[] { new Vector2(0.0038f, 0f), new Vector2(0.0039f, 0.014f) }, crutch, 1f, 12);
            Decor(joint, "JointCrutchEnd", new Vector3(0f, -0.0008f, 0f), new Vector3(0.0077f, 0.0004f, 0.0077f), crutchEnd, PrimitiveType.Cylinder, 0f, 0f, 0f);
            Lathe(joint, "JointChar", new Vector3(0f, 0.084f, 0f), new[] { new Vector2(0.0075f, 0f), new Vector2(0.0081f, 0.0025f), new Vector2(0.0077f, 0.0046f), new Vector2(0.0062f, 0.0052f) }, charred, 1f, 14);
            Lathe(joint, "JointAsh", new Vector3(0f, 0.0888f, 0f), new[] { new Vector2(0.0071f, 0f), new Vector2(0.0074f, 0.0006f), new Vector2(0.0058f, 0.0011f) }, ash, 1f, 12);
            Decor(joint, "JointEmberCore", new Vector3(0f, 0.0885f, 0f), new Vector3(0.0105f, 0.0008f, 0.0105f), ember, PrimitiveType.Cylinder, 0f, 0f, 0f);
            // The fixed seed 11 places the seven herb bits the same way on every joint.
            var rng = new System.Random(11);
            for (int q = 0; q < 7; q++)
            {
                float ang = q * 0.9f + (float)rng.NextDouble() * 0.5f;
                float dist = 0.0018f + (float)rng.NextDouble() * 0.0025f;
                float size = 0.0022f + (float)rng.NextDouble() * 0.0016f;
                // Multiplying by 57 turns the angle in radians into roughly degrees for the bit's
                // tilt.
                Decor(joint, "JointHerb" + q, new Vector3(Mathf.Cos(ang) * dist, 0.0892f + (float)rng.NextDouble() * 0.0012f, Mathf.Sin(ang) * dist),
                    new Vector3(size, size * 0.8f, size * 1.1f), herbs[q % herbs.Length], PrimitiveType.Sphere, ang * 57f, (float)rng.NextDouble() * 40f, 0f);
            }
            for (int e = 0; e < 3; e++)
            {
                float ang = e * 2.1f + 0.4f;
                Decor(joint, "JointEmber" + e, new Vector3(Mathf.Cos(ang) * 0.0032f, 0.0898f, Mathf.Sin(ang) * 0.0032f), Vector3.one * 0.0013f, ember, PrimitiveType.Sphere, 0f, 0f, 0f);
            }
            // Turns off shadows on every part of the joint.
            foreach (var rd in joint.GetComponentsInChildren<Renderer>(true)) rd.shadowCastingMode = ShadowCastingMode.Off;
            tip = new GameObject("JointTip").transform;
            tip.SetParent(joint, false);
            // The tip sits just above the ember. NpcDeepDrag emits wisps here.
            tip.localPosition = new Vector3(0f, 0.091f, 0f);
            return joint;
        }

        /// <summary>
        /// Hides every renderer of the patron's held prop and places the procedural joint in its
        /// place. The joint runs from the lip point toward the prop's Smoke child, or its mirror
        /// point, stretched to that distance.
        /// </summary>
        private void SkinJoint(ClubPerson p)
        {
            if (p.propLip == null) return;
            var model = p.propLip.parent;
            Transform smoke = null;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == "Smoke") { smoke = t; break; }
            var lip = p.propLip.position;
            // With no Smoke child, the far end is the lip point mirrored through the model's
            // origin.
            var end = smoke != null ? smoke.position : model.TransformPoint(-p.propLip.localPosition);
            foreach (var rd in model.GetComponentsInChildren<Renderer>(true))
                if (rd != null) rd.enabled = false;
            var holder = model.parent != null ? model.parent : model;
            var pivot = new GameObject("JointPivot").transform;
            pivot.SetParent(holder, false);
            pivot.position = lip;
            // Rotates the pivot so its +Y, the joint's axis, points from the lip to the far end.
            pivot.rotation = Quaternion.FromToRotation(Vector3.up, (end - lip).normalized);
            var holderScale = holder.lossyScale;
            LoggerInstance.Msg($"Nightclub: joint model scale {model.lossyScale}, holder {holderScale}");
            holderScale = new Vector3(Mathf.Abs(holderScale.x), Mathf.Abs(holderScale.y), Mathf.Abs(holderScale.z));
            // The length is at least 5 cm. For example, a length of twice JointLen stretches the
            // joint to twice its length along its axis.
            float length = Mathf.Max(0.05f, (end - lip).magnitude);
            float stretch = length / JointLen;
            // Dividing by the holder's world scale cancels it, so the joint keeps its real size.
            // For example, a holder scale of 0.5 gives a local scale of 2.
            pivot.localScale = new Vector3(1f / holderScale.x, stretch / holderScale.y, 1f / holderScale.z);
            BuildClubJoint(pivot, out var tip);
            p.jointTip = tip;
            // A patron who smokes the joint also gets the Marijuana look.
            DrugLookOf(p, EDrugType.Marijuana);
            var at = p.holder != null ? p.holder.localPosition : lip;
            LoggerInstance.Msg($"Nightclub: {p.sourceName} smokes our joint ({length * 100f:F1} cm) at room {at.x:F2} {at.y:F2} {at.z:F2}");
        }

        /// <summary>
        /// Dispatches on pmKind. Kind 4 is a deep drag. Dancers go to NightDance unless they are
        /// kind 3. Kind 0 does nothing. Kinds 1 and 2 loop a clip continuously. Other kinds play
        /// the clip once on the upper body at random intervals.
        /// </summary>
        private void NpcPromptMove(ClubPerson p)
        {
            if (p.pmKind == 4) { NpcDeepDrag(p); return; }
            if (p.role == "dancer" && p.pmKind != 3 && NightDance(p)) return;
            if (p.quietNow) return;
            if (p.pmKind == 0 || p.an == null || p.holder == null || Tune("moves.hy", 1f) < 0.5f) return;
            // Binds the clip lazily, only once. pmBound is set even when loading fails, so a
            // missing clip is not retried.
            if (!p.pmBound)
            {
                p.pmBound = true;
                p.pm = LoadMxClip(p.pmFile);
                p.pmBind = p.pm != null ? BindMx(p.pm, p.an.transform) : null;
                // A random phase offset and first trigger keep patrons with the same clip out of
                // step.
                p.pmT0 = UnityEngine.Random.Range(0f, 30f);
                p.pmNext = Time.time + UnityEngine.Random.Range(1f, 6f);
                // A far-past start means the patron begins at rest: t is well past clipLen, so
                // back equals 1.
                p.pmStart = -100f;
            }
            // No prompt move is applied while the patron still has path points.
            if (p.pm == null || p.pmBind == null || p.path.Count > 0) return;
            if (p.pmKind == 1 || p.pmKind == 2)
            {
                ApplyMxLoop(p.pm, p.pmBind, Time.time + p.pmT0, 1f, null, true, p.holder.position.y, p.pmKind == 2 ? 0.7f : 0.5f);
                return;
            }
            float clipLen = p.pm.Length;
            if (Time.time >= p.pmNext)
            {
                p.pmStart = Time.time;
                // The clip replays after its own length plus a random 3–9 s pause.
                p.pmNext = Time.time + clipLen + UnityEngine.Random.Range(3f, 9f);
            }
            float t = Time.time - p.pmStart;
            bool playing = t >= 0f && t <= clipLen;
            if (playing) ApplyMx(p.pm, p.pmBind, t, 1f, MxUpperBodyNoFingers);
            else
            {
                // After the clip ends, blends from the last frame back to the first over 0.6 s.
                // For example, 0.3 s after the end, SmoothStep gives 0.5.
                float back = t > clipLen ? Mathf.SmoothStep(0f, 1f, (t - clipLen) / 0.6f) : 1f;
                if (back < 1f) ApplyMx(p.pm, p.pmBind, clipLen, 1f, MxUpperBodyNoFingers);
                ApplyMx(p.pm, p.pmBind, 0f, back, MxUpperBodyNoFingers);
            }
            var held = p.propLip != null ? p.propLip : p.handPoint;
            // Landing the held prop on the mouth is off unless the smoke.land tune is above 0.5.
            if (held != null && p.head != null && Tune("smoke.land", 0f) > 0.5f)
                LandDrinkOnMouth(p.an.transform, p.head, p.rUp, p.rLow, p.rHand, held, 0f, playing, 1f, ref p.mouthLocal, ref p.mouthOk, () => { }, Tune("smoke.land_fwd", -0.02f));
        }

        /// <summary>
        /// Sets the walk speed even when the body parts are missing. It eases a 0–1 drag weight
        /// from how close the hand is to the head, bends the chest and head by it, puffs wisps from
        /// the joint tip, and starts an exhale after each deep drag.
        /// </summary>
        private void NpcDeepDrag(ClubPerson p)
        {
            p.speed = Tune("smoke.deep_speed", 0.5f);
            if (p.head == null || p.handPoint == null || p.lUp == null || p.rUp == null) return;
            float dist = Vector3.Distance(p.handPoint.position, p.head.position);
            // The weight is 0 at 0.32 m and 1 at 0.2 m. For example, 0.26 m gives 0.5.
            float target = Mathf.InverseLerp(Tune("smoke.deep_far", 0.32f), Tune("smoke.deep_near", 0.2f), dist);
            // Moves at 1.5 units per second, so going from 0 to 1 takes about 0.67 s.
            p.deepW = Mathf.MoveTowards(p.deepW, target, Time.deltaTime * 1.5f);
            // A smoothstep of the weight: 0.25 becomes 0.156 and 0.5 stays 0.5.
            float w = p.deepW * p.deepW * (3f - 2f * p.deepW);
            var side = p.rUp.position - p.lUp.position;
            side.y = 0f;
            side.Normalize();
            // The side vector runs from the left upper arm to the right, so crossing it with up
            // gives the body's horizontal forward.
            var fwd = Vector3.Cross(side, Vector3.up).normalized;
            if (w > 0.001f)
            {
                if (p.chest != null) Turn(p.chest, side, -Tune("smoke.deep_chest", 6f) * w);
                Turn(p.head, side, -Tune("smoke.deep_head", 10f) * w);
            }
            // The weight must pass 0.85 and then drop below 0.4 to trigger one 2.2 s exhale, so
            // small hand movements start none.
            if (p.deepW > 0.85f) p.deepPeak = true;
            if (p.jointTip != null && Time.time > p.jointWisp)
            {
                p.jointWisp = Time.time + 0.4f;
                SpawnSmoke(p.jointTip.position, new Vector3(UnityEngine.Random.Range(-0.02f, 0.02f), 0.1f, UnityEngine.Random.Range(-0.02f, 0.02f)), 2.4f, 0.012f, 0.1f, 0.15f);
            }
            if (p.deepPeak && p.deepW < 0.4f)
            {
                p.deepPeak = false;
                p.deepExhaleUntil = Time.time + 2.2f;
            }
            if (Time.time < p.deepExhaleUntil && Time.time > p.deepNextPuff)
            {
                // A puff every 0.07 s gives about 31 puffs over a 2.2 s exhale. They leave 5 cm
                // below the head and 13 cm in front of it.
                p.deepNextPuff = Time.time + 0.07f;
                var mouth = p.head.position - Vector3.up * 0.05f + fwd * 0.13f;
                SpawnSmoke(mouth, fwd * UnityEngine.Random.Range(0.25f, 0.45f) + Vector3.up * 0.18f + UnityEngine.Random.insideUnitSphere * 0.05f, 3.2f, 0.06f, 0.5f, 0.32f);
            }
        }

        /// <summary>
        /// Adds (seed / 7) % 8 beats of offset to the club beat and subtracts the lag, then
        /// converts to seconds. For example, seed 30 gives 4 beats. A negative seed gives an offset
        /// between -7 and 0.
        /// </summary>
        private float TechnoClipTime(int seed) => (ClubBeat() + ((seed / 7) % 8) - Tune("techno.beat_lag", 0.05f)) * TechnoBeatSec;
    }
}
