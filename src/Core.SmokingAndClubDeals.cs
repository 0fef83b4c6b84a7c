/*
 * Drives a cigarette the player can smoke and a set of club drug deals, all active only while the
 * current location's GameName is "Nightclub". UpdateCigarette starts a puff on a mouse click,
 * spends one puff at each exhale and drops the cigarette when puffs run out; PlaceCigarette
 * positions it for the current view using the same CigPuffWeight envelope, and both emit quads
 * through SpawnSmoke that UpdateSmokeBlobs ages and destroys. UpdateClubDeals keeps a share of
 * eligible clubbers in clubBuyers, has one speak at a time, and gives each a click zone that opens
 * the game's handover screen. While clubOfferOpen is set, UpdateClubOffer takes over until the
 * screen closes and FinishClubOffer restores the camera and movement. The partial class's fields
 * carry all state between frames, with cigPuffStart below zero meaning no puff is running.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Handover;
using UnityEngine;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Per-frame cigarette driver; smoke blobs are updated on every path so that they keep
        /// moving and are removed once the player leaves the club.
        /// </summary>
        private void UpdateCigarette()
        {
            bool inClub = current != null && current.GameName == "Nightclub";
            if (!inClub)
            {
                // A held cigarette or a pending timed give both lead to DropCigarette once the
                // player is outside the club.
                if (cig != null || cigGiveAt > 0f) DropCigarette();
                UpdateSmokeBlobs();
                return;
            }
            // The give timer is reset to -1 before MakeCigarette runs, so a single timed give
            // produces one cigarette.
            if (cigGiveAt > 0f && Time.time > cigGiveAt) { cigGiveAt = -1f; MakeCigarette(); }
            // A puff starts only when no other input owner is active and no puff is already
            // running. cigTpMinDist restarts at 9 so the closest-pass search below begins fresh
            // for each puff.
            if (cig != null && openUi == null && clubOfferOpen == false && !micHeld && !Il2CppScheduleOne.GameInput.IsTyping && Input.GetMouseButtonDown(CigButton()) && cigPuffStart < 0f)
            { cigPuffStart = Time.time; cigExhaled = false; cigTpMinDist = 9f;
                if (cigTp && !SmokeHy() && !CigInLeftHand()) SetPlayerSmoking(true); }
            if (cig != null)
            {
                // Ember: ramps to full glow across the hit, then breathes faintly.
                float w = CigPuffWeight();
                // At rest (w = 0) g swings between 1.2 and 2.0; at the peak of a hit (w = 1) it
                // swings between 7.2 and 8.0.
                float g = 1.6f + 6f * w + 0.4f * Mathf.Sin(Time.time * 7f);
                // Ember colour and wisps only apply to the procedural cigarette, which is in use
                // while cigModel is null.
                if (cigModel == null && (cigEmberMat != null) && cigEmberMat.HasProperty("_EmissionColor")) cigEmberMat.SetColor("_EmissionColor", new Color(1f, 0.43f, 0.12f) * g);
                if (cigModel == null && Time.time > cigNextWisp && cigEmber != null)
                {
                    // One drifting wisp every 0.35 s, rising at 0.1 with a little sideways jitter.
                    cigNextWisp = Time.time + 0.35f;
                    SpawnSmoke(cigEmber.position, new Vector3(UnityEngine.Random.Range(-0.02f, 0.02f), 0.1f, UnityEngine.Random.Range(-0.02f, 0.02f)), 2.4f, 0.015f, 0.12f, 0.16f);
                }
                if (cigPuffStart >= 0f && cigTp)
                {
                    // Catch the exhale by position: the hand moving off again after its closest pass to the head.
                    Animator pa = PlayerAnimator();
                    Transform rmP = PlayerHandPoint(), rmH = pa != null && pa.isHuman ? pa.GetBoneTransform(HumanBodyBones.Head) : null;
                    if (rmP != null && rmH != null)
                    {
                        float d = Vector3.Distance(rmP.position, rmH.position);
                        cigTpMinDist = Mathf.Min(cigTpMinDist, d);
                        // An exhale needs the hand to have come within 0.3 of the head and then
                        // moved 0.08 farther out than its closest point. For example, a closest
                        // pass of 0.20 followed by a reading of 0.29 fires it once, because
                        // cigExhaled is set.
                        if (!cigExhaled && cigTpMinDist < 0.3f && d > cigTpMinDist + 0.08f)
                        { cigExhaled = true; cigPuffsLeft--; cigExhaleUntil = Time.time + 1.3f; }
                    }
                    // The puff ends when the clip has run its length or the Smoke state winds down.
                    bool hy = SmokeHy();
                    MxClip mx = hy ? LoadMxClip(HySmokeClip) : null;
                    // Without the clip the puff is capped at 10 s.
                    bool done = Time.time - cigPuffStart > (mx != null ? mx.Length : 10f);
                    if (pa != null && pa.layerCount > 1)
                    {
                        var cs = pa.GetCurrentAnimatorStateInfo(1);
                        // Animator layer 1 in state "Smoke" at 95% of its normalized time also
                        // ends the puff, whichever of the two conditions comes first.
                        if (cs.IsName("Smoke") && cs.normalizedTime >= 0.95f) done = true;
                    }
                    if (done)
                    {
                        SetPlayerSmoking(false);
                        // If no exhale was caught by position, one is counted here, so each
                        // finished puff spends exactly one puff.
                        if (!cigExhaled) { cigExhaled = true; cigPuffsLeft--; cigExhaleUntil = Time.time + 1.3f; }
                        cigPuffStart = -1f;
                        if (cigPuffsLeft <= 0) DropCigarette();
                    }
                }
                else if (cigPuffStart >= 0f)
                {
                    // Hand-held: a fixed 3.6s puff.
                    float p = (Time.time - cigPuffStart) / CigPuffSeconds;
                    if (!cigExhaled && p >= 0.66f)
                    {
                        cigExhaled = true;
                        cigPuffsLeft--;
                        // The length is refreshed after the decrement, so it reflects the puffs
                        // left.
                        UpdateCigLength();
                        cigExhaleUntil = Time.time + 1.3f;
                    }
                    if (p >= 1f)
                    {
                        cigPuffStart = -1f;
                        if (cigPuffsLeft <= 0) DropCigarette();
                    }
                }
                // Exhaled smoke spawns every 0.06 s during the 1.3 s exhale window, which gives
                // roughly twenty puffs.
                if (cigExhaleUntil > Time.time && Time.time > cigNextExhale)
                {
                    cigNextExhale = Time.time + 0.06f;
                    // Mouth smoke starts 0.22 ahead of the mouth in first person and only 0.04
                    // ahead otherwise. Nothing spawns if PlayerMouth cannot find a mouth.
                    if (PlayerMouth(out var mouth, out var fwd))
                        SpawnSmoke(mouth + fwd * (FirstPersonSmoking() ? 0.22f : 0.04f), fwd * UnityEngine.Random.Range(0.3f, 0.5f) + Vector3.up * 0.1f + UnityEngine.Random.insideUnitSphere * 0.05f, 2.8f, 0.05f, 0.4f, 0.3f);
                }
            }
            UpdateSmokeBlobs();
        }

        // First person draws the cigarette on the camera; seated, kneeling, viewing
        // the avatar or in free cam it stays with the player's hand.
        bool FirstPersonSmoking()
        {
            bool cinematic = false;
            if (PlayerSingleton<PlayerCamera>.InstanceExists)
            {
                var pc = PlayerSingleton<PlayerCamera>.Instance;
                cinematic = pc.ViewingAvatar || pc.FreeCamEnabled;
            }
            // Sitting, kneeling, viewing the avatar or free cam each rule out first person.
            return !(sitting || kneeling || cinematic);
        }



        // Same 0..1 puff envelope the cigarette progress uses (ease-in / flat / ease-out).
        float CigPuffWeight()
        {
            // Envelope on t as a fraction of CigPuffSeconds: it ramps from 0 to 1 over t 0 to
            // 0.25, stays at 1 until 0.55, and falls to 0 by 0.75. Smoothstep then eases it, so t
            // = 0.65 gives env 0.5 and a weight of 0.5.
            if (cigPuffStart < 0f) return 0f;
            float t = Mathf.Clamp01((Time.time - cigPuffStart) / CigPuffSeconds);
            float env = t < 0.25f ? t / 0.25f : t > 0.55f ? Mathf.Max(0f, (0.75f - t) / 0.2f) : 1f;
            return env * env * (3f - 2f * env);
        }

        /// <summary>
        /// Returns false only when the avatar has no humanoid animator or head bone. The camera
        /// branch runs in the same cases where FirstPersonSmoking is true.
        /// </summary>
        private bool PlayerMouth(out Vector3 mouth, out Vector3 fwd)
        {
            mouth = Vector3.zero;
            fwd = Vector3.forward;
            Camera cam = Camera.main;
            bool firstPerson = false;
            if (PlayerSingleton<PlayerCamera>.InstanceExists)
            {
                var pc = PlayerSingleton<PlayerCamera>.Instance;
                firstPerson = pc.ViewingAvatar || pc.FreeCamEnabled;
            }
            if (!(sitting || kneeling) && !firstPerson && cam != null)
            {
                // First person: the raised cigarette goes where you look - straight from the camera.
                fwd = cam.transform.forward;
                // The camera branch places the mouth 0.09 below the camera and 0.05 forward of it.
                mouth = cam.transform.position - cam.transform.up * 0.09f + fwd * 0.05f;
                return true;
            }
            Player p = Player.Local;
            var av = p != null ? p.Avatar : null;
            Animator anim = av != null ? av.GetComponentInChildren<Animator>(true) : null;
            if (anim == null || !anim.isHuman) return false;
            Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
            if (head == null) return false;
            // The eyes give the face point; without them the head bone raised by 0.10 is used.
            Vector3 face = av.Eyes != null
                ? av.Eyes.transform.position
                : head.position + Vector3.up * 0.10f;
            fwd = head.forward;
            fwd.y = 0f;
            // Forward comes from the shoulders when both bones exist. Crossing the flattened
            // left-to-right vector with up points to the body's front, which is steadier than the
            // head's own forward.
            Transform ls = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm), rs = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            if (ls != null && rs != null)
            {
                Vector3 acrossP = rs.position - ls.position;
                acrossP.y = 0f;
                // The 1e-4 squared-length guard skips the shoulder vector when the shoulders are
                // within about 1 cm of each other horizontally.
                if (acrossP.sqrMagnitude > 1e-4f) fwd = Vector3.Cross(acrossP.normalized, Vector3.up);
            }
            fwd.Normalize();
            // The mouth sits 0.10 below the face point and 0.10 in front of it.
            mouth = face - Vector3.up * 0.10f + fwd * 0.10f;
            return true;
        }

        /// <summary>
        /// Places the cigarette in one of three ways: on the camera in first person, through the
        /// third-person model path when cigModel exists, or by copying the hand point's pose each
        /// frame otherwise.
        /// </summary>
        private void PlaceCigarette()
        {
            if (cig == null) return;
            Transform t = cig.transform;
            float prog = CigPuffWeight();   // eased 0..1 puffing progress
            bool firstP = FirstPersonSmoking();
            if (firstP)
            {
                if (cigTp)
                {
                    SetPlayerSmoking(false);
                    SetCigFirstPerson();
                    // Switching to first person mid-puff stops the body animation and moves the
                    // puff to 2.52 s in, so the camera-side timing carries on instead of
                    // restarting.
                    if (cigPuffStart >= 0f) cigPuffStart = Time.time - 2.52f;
                }
                Camera cam = Camera.main;
                if (cam == null) return;
                // The cigarette is reparented with worldPositionStays false, so the values below
                // are camera-local.
                if (t.parent != cam.transform) t.SetParent(cam.transform, false);
                // Local to the camera: 0.16 to the side (mirrored for the left hand), u=-0.17, f=0.36.
                bool leftHand = CigInLeftHand();
                Vector3 held = new Vector3(leftHand ? -0.16f : 0.16f, -0.17f, 0.36f);
                Vector3 mouth = new Vector3(0f, -0.08f, 0.07f); // f = 0.07 so the tip rests at the face
                // The position goes from held to mouth by prog, with a side and up bulge that
                // peaks at prog 0.5, where sin(PI/2) = 1 adds the full 0.03.
                t.localPosition = Vector3.Lerp(held, mouth, prog) + new Vector3(leftHand ? -0.03f : 0.03f, 0.03f, 0f) * Mathf.Sin(prog * Mathf.PI);
                t.localRotation = leftHand
                    ? Quaternion.Slerp(Quaternion.Euler(-14f, 32f, 10f), Quaternion.Euler(6f, -10f, 0f), prog)
                    : Quaternion.Slerp(Quaternion.Euler(-14f, -32f, -10f), Quaternion.Euler(6f, 10f, 0f), prog);
                if (cigModel != null && !cigModel.gameObject.activeSelf) cigModel.gameObject.SetActive(true);
            }
            else if (cigModel != null)
            {
                // When a third-person switch happens here while cigTp was off, any running puff is
                // cancelled.
                if (!cigTp && SetCigThirdPerson())
                {
                    cigPuffStart = -1f;
                }
                PlayerSmokeHy();
            }
            else
            {
                Transform hand = PlayerHandPoint();
                if (hand == null) return;
                Transform root = CigRoot();
                // Reparenting keeps the world pose, and the pose is then overwritten from the hand
                // every frame.
                if (root != null && t.parent != root) t.SetParent(root, true);
                t.position = hand.position;
                t.rotation = hand.rotation;
            }
        }

        private void SpawnSmoke(Vector3 pos, Vector3 vel, float life, float size0, float size1, float alpha)
        {
            // Spawning stops once more than 90 blobs exist, so the count tops out at 91.
            if (smokeBlobs.Count > 90) return;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "SyroNor_Smoke";
            // The collider is removed so smoke quads never block anything.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            // Each blob gets its own material copy so its colour can fade on its own.
            // UpdateSmokeBlobs destroys that copy along with the quad.
            Material m = new Material(SmokeMaterial());
            Renderer rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = m;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Transform root = CigRoot();
            if (root != null) go.transform.SetParent(root, true);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size0;
            smokeBlobs.Add(new SmokeBlob { t = go.transform, m = m, vel = vel, born = Time.time, life = life, size0 = size0, size1 = size1, alpha = alpha });
        }

        // One radial-gradient puff, procedural.
        private Material SmokeMaterial()
        {
            // The texture and material are built once and cached. The fixed seed 7 gives the same
            // noise pattern every time.
            if (smokeMat != null) return smokeMat;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            System.Random rng = new System.Random(7);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixels 0 and 63 map to -1 and 1, so alpha fades to 0 at the edge circle and
                    // the corners stay transparent.
                    float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float fall = Mathf.Clamp01(1f - r);
                    fall = fall * fall * (3f - 2f * fall);          // smoothstep falloff
                    // Noise scales alpha between 0.8 and 1.0 of the falloff.
                    fall *= 0.8f + 0.2f * (float)rng.NextDouble();  // soft noise
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, fall));
                }
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            // Light grey glass material carrying the puff texture: solid at the core, fading at the rim.
            smokeMat = new Material(Glass(new Color(0.86f, 0.86f, 0.88f), 0.3f, 0f, 0.25f));
            if (smokeMat.HasProperty("_BaseMap")) smokeMat.SetTexture("_BaseMap", tex);
            smokeMat.mainTexture = tex;
            if (smokeMat.HasProperty("_EmissionMap")) smokeMat.SetTexture("_EmissionMap", tex);
            return smokeMat;
        }

        private void UpdateSmokeBlobs()
        {
            // Iterating backwards keeps the indices valid while RemoveAt runs.
            for (int i = smokeBlobs.Count - 1; i >= 0; i--)
            {
                SmokeBlob b = smokeBlobs[i];
                float age = (Time.time - b.born) / b.life;
                // A blob is removed when its quad is gone, its life has run out, or the player is
                // no longer in the club.
                if (b.t == null || age >= 1f || current == null || current.GameName != "Nightclub")
                {
                    if (b.t != null) UnityEngine.Object.Destroy(b.t.gameObject);
                    if (b.m != null) UnityEngine.Object.Destroy(b.m);
                    smokeBlobs.RemoveAt(i);
                    continue;
                }
                // Velocity eases toward a slow 0.09 upward drift at a rate of 1.2 per second.
                b.vel = Vector3.Lerp(b.vel, new Vector3(0f, 0.09f, 0f), Time.deltaTime * 1.2f); // rise, settle
                b.t.position += b.vel * Time.deltaTime;
                // Growth follows sqrt(age), so a quarter of the way through its life a blob is
                // already halfway from size0 to size1.
                b.t.localScale = Vector3.one * Mathf.Lerp(b.size0, b.size1, Mathf.Sqrt(age));
                // The quad copies the camera's rotation and adds a fixed roll based on its birth
                // time, so blobs face the viewer without all lining up.
                if (Camera.main != null) b.t.rotation = Camera.main.transform.rotation * Quaternion.Euler(0f, 0f, (b.born * 97f) % 360f); // face camera, spin
                // Alpha fades in over the first sixth of the blob's life, then fades linearly; at
                // age 0.5 it is half of b.alpha.
                Color c = new Color(0.86f, 0.86f, 0.88f, b.alpha * (1f - age) * Mathf.Clamp01(age * 6f));
                if (b.m.HasProperty("_BaseColor")) b.m.SetColor("_BaseColor", c);
                if (b.m.HasProperty("_Color")) b.m.SetColor("_Color", c);
            }
        }

        /// <summary>
        /// Needs the smoke.hy2 setting above 0.5 and a clip that loads.
        /// </summary>
        bool SmokeHy() => Tune("smoke.hy2", 0f) > 0.5f && LoadMxClip(HySmokeClip) != null;

        // Third person: plays the smoking clip on the player's upper body for the whole puff.
        private void PlayerSmokeHy()
        {
            // Runs only during a third-person puff with the clip mode on.
            if (cigPuffStart < 0f || !cigTp || !SmokeHy()) return;
            Animator an = PlayerAnimator();
            MxClip mx = LoadMxClip(HySmokeClip);
            if (an == null || !an.isHuman) return;
            // The clip binding is cached per animator and rebuilt only when the animator changes.
            if (playerSmokeAn != an) { playerSmokeAn = an; playerSmokeBind = BindMx(mx, an.transform); }
            float t = Time.time - cigPuffStart, len = mx.Length;
            // Ease in and out of the clip over 0.4s at either end.
            float eb = Mathf.Clamp01(Mathf.Min(t, len - t) / 0.4f);
            eb = eb * eb * (3f - 2f * eb);
            ApplyMx(mx, playerSmokeBind, t, eb, MxUpperBodyNoFingers);
        }

        /// <summary>
        /// Enum values without a short word fall back to their lowercase name.
        /// </summary>
        private static string DrugWord(EDrugType d) => d == EDrugType.Cocaine ? "coke"
            : d == EDrugType.Methamphetamine ? "meth" : d == EDrugType.Shrooms ? "shrooms"
            : d == EDrugType.Marijuana ? "weed" : d.ToString().ToLowerInvariant();

        private static bool SoftDrug(EDrugType d) => d == EDrugType.Marijuana || d == EDrugType.Shrooms;

        private bool CanBuy(ClubPerson q)
        {
            // A clubber can buy only when active, not broken, able to speak, in a stationary role,
            // and backed by a Customer component.
            if (q.holder == null || !q.holder.gameObject.activeInHierarchy || q.broken || q.speech == null) return false;
            bool standing = q.role == "drinker" || q.role == "barsitter" || q.role == "watcher" || q.role == "rampsitter"
                || q.role == "sitter" || q.role == "talker" || q.role == "smoker" || q.role == "walltalker"
                || (q.role == "dancer" && q.pmKind != 2 && q.move != 10);
            return standing && CustomerOf(q) != null;
        }

        private void UpdateClubDeals()
        {
            // While an offer is open, only the offer is updated.
            if (clubOfferOpen) { UpdateClubOffer(); return; }
            if (current == null || current.GameName != "Nightclub" || Camera.main == null) { EndAllClubBuyers(); return; }
            Vector3 cam = Camera.main.transform.position;
            for (int i = clubBuyers.Count - 1; i >= 0; i--)
            {
                var b = clubBuyers[i];
                // Buyers that started walking or whose holder is gone are ended silently, which
                // also puts them on the rest timer.
                if (b.p == null || b.p.holder == null || !b.p.holder.gameObject.activeInHierarchy || b.p.path.Count > 0) EndClubBuyer(b, null);
            }
            if (Time.time > nextBuyerTopUp)
            {
                nextBuyerTopUp = Time.time + 8f;
                var free = new List<ClubPerson>();
                int standing = 0;
                foreach (var q in clubPeople)
                {
                    // standing counts every eligible clubber; walking, resting or already-buying
                    // ones are counted but are not added to the free pool.
                    if (!CanBuy(q)) continue;
                    standing++;
                    if (q.path.Count > 0) continue;
                    float rest;
                    if (clubBuyerRest.TryGetValue(q, out rest) && Time.time < rest) continue;
                    if (clubBuyers.Exists(x => x.p == q)) continue;
                    free.Add(q);
                }
                // Target is rounded standing × deal.share; for example, 18 standing at 0.25 gives
                // 4.5, which rounds to 4. The top-up only adds buyers and never removes any to
                // meet a lower target.
                int target = Mathf.RoundToInt(standing * Tune("deal.share", 0.25f));
                int added = 0;
                while (clubBuyers.Count < target && free.Count > 0)
                {
                    int j = UnityEngine.Random.Range(0, free.Count);
                    AddClubBuyer(free[j]);
                    free.RemoveAt(j);
                    added++;
                }
                if (added > 0) LoggerInstance.Msg($"Nightclub: {clubBuyers.Count} of {standing} clubbers want to buy (+{added})");
            }
            if (Time.time > nextBuyerLine)
            {
                ClubBuyer best = null;
                // The nearest buyer whose ask time has passed speaks, if it is more than 1 and
                // less than 6 from the camera and visible.
                float bd = 6f;
                foreach (var b in clubBuyers)
                {
                    if (Time.time < b.nextAsk) continue;
                    float d = Vector3.Distance(b.p.holder.position, cam);
                    if (d < bd && d > 1f && SpeakerVisible(cam, b.p.speech)) { bd = d; best = b; }
                }
                if (best != null)
                {
                    nextBuyerLine = Time.time + 6f;
                    // One line at most every 6 s across the club, and each buyer waits 20-35 s
                    // before asking again.
                    best.nextAsk = Time.time + UnityEngine.Random.Range(20f, 35f);
                    Say(best.p.speech, string.Format(BuyerAsks[UnityEngine.Random.Range(0, BuyerAsks.Length)], DrugWord(best.want)), 4.5f);
                    best.p.talkUntil = Time.time + 4f;
                    best.p.nextLine = Time.time + 30f;
                }
            }
            // A scheduled high triggers once: highAt is reset to -1 before the look is applied.
            foreach (var q in clubPeople) if (q.highAt > 0f && Time.time > q.highAt) { q.highAt = -1f; DrugLookOf(q, (EDrugType)q.highDrug); }
            // nextAsk minus 15 means buyers within 5 look at the camera for 5-20 s after asking.
            // Fresh buyers don't, since their first nextAsk is at most 10 s away.
            foreach (var b in clubBuyers) if (b.p.head != null && Time.time < b.nextAsk - 15f && Vector3.Distance(b.p.holder.position, cam) < 5f) LookToward(b.p, cam, 6f, 100f);
        }

        private void AddClubBuyer(ClubPerson q)
        {
            // Cumulative weighted pick: with weights 0.5, 0.3, 0.2 a roll of 0.7 lands on the
            // second drug. If the weights sum below the roll, the first drug is kept.
            float roll = UnityEngine.Random.value, acc = 0f;
            EDrugType want = BuyerDrugs[0];
            for (int i = 0; i < BuyerDrugs.Length; i++)
            {
                acc += BuyerWeights[i];
                if (roll <= acc) { want = BuyerDrugs[i]; break; }
            }
            var b = new ClubBuyer { p = q, customer = CustomerOf(q), want = want, nextAsk = Time.time + UnityEngine.Random.Range(0f, 10f) };
            // Clicking the zone makes this buyer the current one and opens the offer.
            b.zone = ClickZone(q.holder, "BuyerZone", new Vector3(0f, 1f, 0f), new Vector3(0.8f, 1.9f, 0.8f), "Sell " + DrugWord(want),
                () => { clubBuyer = b; OpenClubOffer(); }, null, 2.6f);
            clubBuyers.Add(b);
        }

        private void EndAllClubBuyers()
        {
            for (int i = clubBuyers.Count - 1; i >= 0; i--) EndClubBuyer(clubBuyers[i], null);
            clubBuyer = null;
        }

        private static Customer CustomerOf(ClubPerson q)
        {
            // A Customer is looked up on the source object first, then on its children, including
            // inactive ones. Any exception gives null.
            if (q == null || q.source == null) return null;
            try
            {
                var c = q.source.GetComponent<Customer>();
                if (c == null) c = q.source.GetComponentInChildren<Customer>(true);
                return c;
            }
            catch { return null; }
        }

        private void EndClubBuyer(string line) { if (clubBuyer != null) EndClubBuyer(clubBuyer, line); }

        /// <summary>
        /// Ending a buyer removes the click zone, optionally says a parting line, and rests the
        /// clubber for 180-300 s before the top-up can pick them again.
        /// </summary>
        private void EndClubBuyer(ClubBuyer b, string line)
        {
            if (b == null) return;
            if (b.zone != null) UnityEngine.Object.Destroy(b.zone);
            if (line != null && b.p != null && b.p.speech != null) Say(b.p.speech, line, 3.5f);
            clubBuyers.Remove(b);
            if (b.p != null) clubBuyerRest[b.p] = Time.time + UnityEngine.Random.Range(180f, 300f);
            if (clubBuyer == b) clubBuyer = null;
        }

        private void OpenClubOffer()
        {
            ClubBuyer cb = clubBuyer;
            // Does nothing without a customer, without the screen, or while the screen is already
            // open.
            if (cb == null || cb.customer == null || !HandoverScreen.InstanceExists) return;
            HandoverScreen h = HandoverScreen.Instance;
            if (h.IsOpen) return;
            try
            {
                // The managed callbacks are converted to Il2Cpp delegates before being passed to
                // the game's screen.
                var onSubmit = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Il2CppSystem.Collections.Generic.List<ItemInstance>, float>>(
                    new Action<Il2CppSystem.Collections.Generic.List<ItemInstance>, float>(OnClubOfferSubmit));
                var onCancel = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(OnClubOfferCancel));
                var chance = DelegateSupport.ConvertDelegate<Il2CppSystem.Func<Il2CppSystem.Collections.Generic.List<ItemInstance>, float, float>>(
                    new Func<Il2CppSystem.Collections.Generic.List<ItemInstance>, float, float>(ClubOfferChance));
                h.Open_Offer(cb.customer, onSubmit, onCancel, chance);
                h.SetTitle("Club Deal");
                string rule = SoftDrug(cb.want) ? "one jar at most" : "baggies only, " + ClubMaxBaggies + " at most";
                h.SetInstruction(cb.p.sourceName + " wants " + DrugWord(cb.want) + " (" + rule + "). Clubbers pay 2-3x your price.");
                clubOfferOpen = true;
                clubOfferWarnAt = 0f;
                // The buyer's until is pushed 600 s out while the offer is open; FinishClubOffer
                // sets it to 30 s after the screen closes.
                cb.until = Time.time + 600f;
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                    pc.FreeMouse();
                    // A seated player keeps camera look and isn't frozen, which matches how
                    // FinishClubOffer restores the state.
                    if (!sitting) pc.SetCanLook(false);
                }
                if (!sitting && PlayerSingleton<PlayerMovement>.InstanceExists) PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
            }
            catch (Exception e) { LoggerInstance.Warning("Nightclub: opening the offer screen failed: " + e.Message); }
        }

        private void UpdateClubOffer()
        {
            if (!HandoverScreen.InstanceExists) { FinishClubOffer(); return; }
            HandoverScreen h = HandoverScreen.Instance;
            // The screen closing by any route ends the offer here.
            if (!h.IsOpen) { FinishClubOffer(); return; }
            if (clubBuyer != null && clubBuyer.p != null && clubBuyer.p.head != null && Camera.main != null) LookToward(clubBuyer.p, Camera.main.transform.position, 12f, 120f);
            // Items are rechecked every 0.25 s rather than every frame.
            if (Time.time < clubOfferWarnAt) return;
            clubOfferWarnAt = Time.time + 0.25f;
            try
            {
                string warn; float baseTotal;
                CheckClubItems(h.GetHandoverItems(), out warn, out baseTotal);
                // A rule warning takes priority; otherwise, with items priced, the hint shows the
                // player's total and three times it.
                if (warn != null) h.SetWarning(warn);
                else if (baseTotal > 0f) h.SetWarning("Your price: $" + baseTotal.ToString("0") + ". Club price: up to $" + (baseTotal * 3f).ToString("0"));
            }
            catch {}
        }

        private void FinishClubOffer()
        {
            // The guard makes repeat calls harmless once the offer has been finished.
            if (!clubOfferOpen) return;
            clubOfferOpen = false;
            if (PlayerSingleton<PlayerCamera>.InstanceExists)
            {
                PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                pc.LockMouse();
                // Look and movement come back only when the player is neither sitting nor
                // kneeling.
                if (!sitting && !kneeling) pc.SetCanLook(true);
            }
            if (!sitting && !kneeling && PlayerSingleton<PlayerMovement>.InstanceExists) PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
            if (clubBuyer != null) clubBuyer.until = Time.time + 30f;
        }

    }
}
