/*
 * Renders procedural techno clips and drives the nightclub's music, drops, vocal phrases, outside
 * exterior and queue. BuildClubMusic creates the inside source, and UpdateClubOutside, called with
 * whether the player is inside, builds the exterior the first time the player is within 150 m.
 * After that it switches the outside bass source and changes track at the loop end after a
 * build-up, places vocals on bar starts, and shapes the inside filter and volume. Clips are mono
 * at 32000 Hz and cached in static storage, and that rate is also used to turn samples into beats
 * and seconds. clubTrack, nextDropAt, dropBuilding and lastClubSamples carry the drop state from
 * frame to frame.
 */
#pragma warning disable CS0618  // Object.FindObjectsOfType – still the working API in this IL2CPP target
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace SyroNor
{
    public partial class Core : MelonLoader.MelonMod
    {
        /// <summary>
        /// Creates the in-club music source under r and starts it at once with a track that fits
        /// the current hour.
        /// </summary>
        private void BuildClubMusic(Transform r)
        {
            var src = new GameObject("ClubMusic");
            src.transform.SetParent(r, false);
            src.transform.localPosition = new Vector3(-2f, 2.5f, 17f);
            clubMusic = src.AddComponent<AudioSource>();
            // When the saved track's group does not match the hour, it jumps to the first track of
            // the right group: index 4 for hard, 0 for soft.
            if (ClubHardHour() != TechnoTrack.IsHard(clubTrack)) clubTrack = ClubHardHour() ? 4 : 0;
            clubMusic.clip = TechnoClip(clubTrack);
            clubMusic.loop = true; clubMusic.playOnAwake = true;
            // A spatial blend of 0.25 keeps the inside music mostly non-positional, so it stays
            // loud anywhere in the room.
            clubMusic.volume = 0.6f; clubMusic.spatialBlend = 0.25f;
            clubMusic.minDistance = 8f; clubMusic.maxDistance = 40f;
            clubMusicFilter = src.AddComponent<AudioLowPassFilter>();
            // A 22000 Hz cutoff leaves the sound effectively unfiltered. UpdateClubOutside lowers
            // it for the back corners and during build-ups.
            clubMusicFilter.cutoffFrequency = 22000f;
            clubMusic.Play();
        }

        /// <summary>From 0:30 to 6 a.m. only the hard tracks (5-8).</summary>
        private static bool ClubHardHour()
        {
            // The "music.force" tuning value overrides the clock. Above 0.5 forces a mode: 1 gives
            // soft and 2 gives hard, since only values above 1.5 count as hard.
            if (Tune("music.force", 0f) > 0.5f) return Tune("music.force", 0f) > 1.5f;
            // The time is compared as an HHMM integer, so 30 is 0:30 and 600 is 6:00. A missing
            // time object or any exception counts as soft.
            try { if (Time_ == null) return false; int t = Time_.CurrentTime;
                  return t >= 30 && t < 600; } catch { return false; }
        }

        /// <summary>Vocal clip (<see cref="TechnoTrack.RenderVoxPhrase"/>), cached.</summary>
        private static AudioClip VoxClip(int idx)
        {
            // The null check also catches a cached clip that Unity has destroyed, so the phrase is
            // then rendered again.
            if (voxClips.TryGetValue(idx, out var c) && c != null) return c;
            // English phrases are rendered at the tempo of track 0.
            float[] m = TechnoTrack.RenderVoxPhrase(idx, TechnoTrack.Bpm(0));
            // The clip is mono, 32000 Hz and not streamed, and its length in samples equals the
            // rendered array length.
            c = AudioClip.Create("Kontrollverlust_Vox" + idx, m.Length, 1, 32000, false);
            // DontUnloadUnusedAsset keeps the clip alive while no source references it.
            c.SetData(m, 0); c.hideFlags = HideFlags.DontUnloadUnusedAsset;
            voxClips[idx] = c; return c;
        }

        /// <summary>German vocal clip (<see cref="TechnoTrack.RenderVoxPhraseDe"/>), cached.</summary>
        private static AudioClip VoxClipDe(int idx)
        {
            if (voxClipsDe.TryGetValue(idx, out var c) && c != null) return c;
            // German phrases are rendered at the tempo of track 4, the first hard track.
            float[] m = TechnoTrack.RenderVoxPhraseDe(idx, TechnoTrack.Bpm(4));
            c = AudioClip.Create("Kontrollverlust_VoxDe" + idx, m.Length, 1, 32000, false);
            c.SetData(m, 0); c.hideFlags = HideFlags.DontUnloadUnusedAsset;
            voxClipsDe[idx] = c; return c;
        }

        private static AudioClip TechnoClip(int variant)
        {
            // The cache has 8 slots, so variant must be 0 to 7. Tracks 0 to 3 are soft and 4 to 7
            // are hard.
            if (technoClips == null) technoClips = new AudioClip[8];
            if (technoClips[variant] == null)
            {
                float[] m = TechnoTrack.Render(variant);
                // The clip name ends in a letter from the variant: 0 gives 'A' and 5 gives 'F'.
                var c = AudioClip.Create("Kontrollverlust_" + (char)('A' + variant), m.Length, 1, 32000, false);
                c.SetData(m, 0);
                c.hideFlags = HideFlags.DontUnloadUnusedAsset;
                technoClips[variant] = c;
            }
            return technoClips[variant];
        }

        /// <summary>Current beat of the playing club music (inside or outside); without music, by the clock.</summary>
        private float ClubBeat()
        {
            // The inside source is preferred. The outside bass is used only while the inside one
            // is silent.
            AudioSource src = clubMusic != null && clubMusic.isPlaying ? clubMusic
                            : clubBass != null && clubBass.isPlaying ? clubBass : null;
            float bpm = TechnoTrack.Bpm(clubTrack);
            // With no music playing, the beat is taken from game time so animations keep a steady
            // pulse.
            if (src == null) return Time.time * bpm / 60f;
            // Beats are playback samples divided by samples per beat. If Bpm returned 120, a beat
            // is 16000 samples, so timeSamples 48000 gives beat 3.0.
            return src.timeSamples / (32000f * 60f / bpm);
        }

        private void UpdateClubOutside(bool inClub)
        {
            Building club = null;
            // If several buildings share this name, the last one found is used.
            foreach (var b in buildings) if (b.GameName == "Nightclub") club = b;
            if (club == null || club.GameBuilding == null || !PlayerExists()) return;

            Vector3 p = PlayerPosition();
            // The distance is measured flat on the ground, so the player's height does not matter.
            float dd = Vector3.Distance(new Vector3(p.x, 0, p.z), new Vector3(ClubWorldCenter.x, 0, ClubWorldCenter.z));

            // Exterior of the building: built once, when the player first comes near.
            if (!clubOutsideBuilt && dd < 150f)
            {
                // The flag is set before building, so a build that throws is logged once and not
                // retried every frame.
                clubOutsideBuilt = true;
                try { BuildClubOutside(club); }
                catch (System.Exception e) { LoggerInstance.Error("Nightclub: error while building the outside: " + e); }
            }

            float crowd = ClubCrowdLevel();

            if (clubBass != null)
            {
                // Outside bass plays only while the player is outside, within 60 m and the crowd
                // level is above 0.1. The daytime level of 0.05 keeps it silent from 4:00 to
                // 20:00.
                bool bOn = !inClub && dd < 60f && crowd > 0.1f;
                // The clip is set to the current track before playing, since clubTrack may have
                // changed while the bass was stopped.
                if (bOn && !clubBass.isPlaying) { clubBass.clip = TechnoClip(clubTrack); clubBass.Play(); }
                else if (!bOn && clubBass.isPlaying) clubBass.Stop();
            }

            // Drops and vocals follow whichever source the player hears. Outside beyond 60 m the
            // bass is stopped, so that whole block is skipped.
            AudioSource src = inClub ? clubMusic : clubBass;
            float horn = 0f;

            // Time between drops 60-90 s
            // When the hour switches between soft and hard tracks, the next drop comes right away.
            if (ClubHardHour() != TechnoTrack.IsHard(clubTrack) && nextDropAt > Time.time + 1f) nextDropAt = Time.time;
            // A value of 0 means no drop is scheduled yet. The first drop is set for 60 to 90 s
            // ahead by default.
            if (nextDropAt <= 0f) nextDropAt = Time.time + Random.Range(Tune("music.change_min", 60f), Tune("music.change_max", 90f));
            if (src != null && src.isPlaying && src.clip != null)
            {
                int total = src.clip.samples;
                // Seconds left in the loop, using the 32000 Hz sample rate.
                float tLeft = (total - src.timeSamples) / 32000f;

                // The build-up starts only when the drop is due and the loop is near its end.
                if (Time.time > nextDropAt && tLeft < DropBuildSeconds)
                {
                    // Build-up over the last 8 s of the loop, with a riser.
                    horn = Mathf.Clamp01(1f - tLeft / DropBuildSeconds);
                    // dropBuilding makes the riser play only once per build-up.
                    if (!dropBuilding) { dropBuilding = true; PlayDropSound(src, RiserClip(), 0.55f); }
                }
                // A loop restart is detected when the sample position falls more than 4000 samples
                // (0.125 s) below last frame's position. It counts only during a build-up, so an
                // ordinary loop does not change the track.
                if (src.timeSamples + 4000 < lastClubSamples && dropBuilding)
                {
                    // Drop: new track, new build-up the next time.
                    dropBuilding = false;
                    nextDropAt = Time.time + Random.Range(Tune("music.change_min", 60f), Tune("music.change_max", 90f));
                    bool nowHard = ClubHardHour();
                    bool changed = nowHard != TechnoTrack.IsHard(clubTrack);
                    // There are 4 hard tracks and 2 soft ones to draw from.
                    int n = nowHard ? 4 : 2;
                    int next = SmokeDeck(nowHard ? "trackHard" : "track", n);
                    // Within the same group, a draw that repeats the current track is drawn once
                    // more. The second draw may still match.
                    if (!changed && n > 1 && next + (nowHard ? 4 : 0) == clubTrack) next = SmokeDeck(nowHard ? "trackHard" : "track", n);
                    // Hard tracks are offset by 4: a hard draw of 1 becomes track 5, 'F'.
                    clubTrack = next + (nowHard ? 4 : 0);
                    if (changed) LoggerInstance.Msg(nowHard
                        ? "Nightclub: it's past 0:30 - THE NIGHT TURNS HARD (techno)"
                        : "Nightclub: back to the rave");
                    if (changed && nowHard)
                    {
                        // The night turns hard: announced with a German vocal.
                        OnNightTurnsHard();
                        PlayDropSound(src, VoxClipDe(100), 1.0f);
                    }
                    src.clip = TechnoClip(clubTrack);
                    // Assigning the clip and calling Play starts the new track from its first
                    // sample.
                    src.Play();
                    PlayDropSound(src, ImpactClip(), 0.9f);
                    // Inside, the filter is opened fully at once, so the drop lands unmuffled
                    // instead of sweeping back up.
                    if (clubMusicFilter != null && inClub) clubMusicFilter.cutoffFrequency = 22000f;
                    LoggerInstance.Msg("Nightclub: DROP - track " + (char)('A' + clubTrack));
                    ClubFogJet();
                }

                // This must be stored after the wrap check, because the next frame compares
                // against it.
                lastClubSamples = src.timeSamples;

                // Vocal phrases, checked once per bar
                if (!dropBuilding && horn <= 0f)
                {
                    // The first vocal is set for 50 to 80 s after the check first runs. Later gaps
                    // come from the vox tuning values.
                    if (nextVoxAt <= 0f) nextVoxAt = Time.time + Random.Range(50f, 80f);
                    // A bar is 4 beats, so a vocal can start only on the first frame of a new bar.
                    int bar = Mathf.FloorToInt(ClubBeat() / 4f);
                    if (bar != lastVoxBar)
                    {
                        lastVoxBar = bar;
                        if (Time.time > nextVoxAt)
                        {
                            nextVoxAt = Time.time + Random.Range(Tune("music.vox_min", 90f), Tune("music.vox_max", 150f));
                            if (TechnoTrack.IsHard(clubTrack))
                            {
                                // Hard tracks get German phrases and soft tracks English ones.
                                // Each name array supplies the deck size and the logged phrase
                                // name.
                                int i = SmokeDeck("voxDe", TechnoTrack.VoxPhraseNamesDe.Length);
                                PlayDropSound(src, VoxClipDe(i), 0.95f);
                                LoggerInstance.Msg("Nightclub: vocal (de) - \"" + TechnoTrack.VoxPhraseNamesDe[i] + "\"");
                            }
                            else
                            {
                                int i = SmokeDeck("vox", TechnoTrack.VoxPhraseNames.Length);
                                PlayDropSound(src, VoxClip(i), 0.95f);
                                LoggerInstance.Msg("Nightclub: vocal - \"" + TechnoTrack.VoxPhraseNames[i] + "\"");
                            }
                        }
                    }
                }
            }

            if (inClub && clubMusic != null)
            {
                // In the back corners of the room the music is muffled and quieter.
                // Outside opening hours the music goes silent.
        Vector3 lp = p - club.Origin;
                // lp is the player's position relative to the club origin. The two regions use the
                // FrontZ and SmokeZ0 limits and the x thresholds.
                bool cutDown = (lp.z < FrontZ && lp.x > 3f) ||
                               (lp.x > 5.4f && lp.z > SmokeZ0);
                float cutTarget = cutDown ? 900f : 22000f;
                float levelTarget = cutDown ? 0.32f : 0.6f;
                // While the club is closed, the volume fades to 0 whatever the region.
                if (!club.IsOpenAt(ClockTime)) levelTarget = 0f;
                if (horn > 0f)
                {
                    // Drop build-up: muffled bass AND higher volume.
                    cutTarget = Mathf.Min(cutTarget, 22000f * Mathf.Pow(350f / 22000f, horn));
                    // At full build-up the level is 25% higher: 0.6 becomes 0.75.
                    levelTarget *= (1f + 0.25f * horn);
                }
                // During a build-up the cutoff is set directly. Otherwise it moves 40000 Hz per
                // second, so 900 to 22000 Hz takes about 0.53 s.
                if (clubMusicFilter != null) clubMusicFilter.cutoffFrequency = horn > 0f
                    ? cutTarget : Mathf.MoveTowards(clubMusicFilter.cutoffFrequency, cutTarget, Time.deltaTime * 40000f);
                // Volume changes 0.8 per second, so a drop from 0.6 to 0 takes 0.75 s.
                clubMusic.volume = Mathf.MoveTowards(clubMusic.volume, levelTarget, Time.deltaTime * 0.8f);
            }

            UpdateQueueFlow(crowd);

            // The queue is only shown outside, near the club and when it is busy.
            if (clubQueueRoot != null && Time.time > nextOutsideCheck)
            {
                // These visibility and mute checks run at most every 2 s.
                nextOutsideCheck = Time.time + 2f;
                // A crowd of at least 0.6 is reached at about 21:24 and lasts until about 1:53,
                // given the curve in ClubCrowdLevel.
                bool wantQueue = !inClub && dd < 110f && crowd >= 0.6f;
                if (clubQueueRoot.gameObject.activeSelf != wantQueue) clubQueueRoot.gameObject.SetActive(wantQueue);
                // Keep the game's own music at the building muted.
                if (wantQueue) ClubFlowRemoveInsideDuplicates();
                // Sources muted during the build are muted again whenever they have become
                // unmuted.
                foreach (var s in mutedGameMusic) if (s != null && !s.mute) s.mute = true;
            }
        }

        private static bool PlayerExists()
        {
            return PlayerSingleton<PlayerMovement>.InstanceExists;
        }

        private static Vector3 PlayerPosition()
        {
            // Reads the singleton directly. Callers check PlayerExists first, as UpdateClubOutside
            // does.
            return PlayerSingleton<PlayerMovement>.Instance.transform.position;
        }

        private void BuildClubOutside(Building b)
        {
            // The exterior root has no parent, so it lives at scene level.
            var root = new GameObject("SyroNor_ClubOutside").transform;

            // Ground and wall surface on both sides of the building.
            float gL = Ground(new Vector3(-41.5f, 0f, 157.2f));
            float gR = Ground(new Vector3(-62.5f, 0f, 157.4f));
            // A ray is cast from outside toward the wall. The hit is used only if it lies within
            // 1.2 m of the expected x, otherwise the fixed value is kept.
            float xL = WallSurface(new Vector3(-36f, gL + 3.9f, 157f), Vector3.left, -43.55f);
            float xR = WallSurface(new Vector3(-68f, gR + 3.9f, 157.3f), Vector3.right, -60.45f);

            // Each sign sits 0.3 m out from its wall and is turned ±90° to face away from the
            // building.
            ClubSign(root, new Vector3(xL + 0.3f, gL + 3.9f, 157f), -90f);
            ClubSign(root, new Vector3(xR - 0.3f, gR + 3.9f, 157.3f), 90f);
            var bassGo = new GameObject("ClubBass");
            bassGo.transform.SetParent(root, false);
            bassGo.transform.position = new Vector3(ClubWorldCenter.x, gL + 2f, ClubWorldCenter.z);
            clubBass = bassGo.AddComponent<AudioSource>();
            clubBass.clip = TechnoClip(clubTrack);
            clubBass.loop = true; clubBass.playOnAwake = false;
            // The bass is fully 3D with linear roll-off between 7 and 45 m, and its 320 Hz
            // low-pass leaves only the thump heard through the walls.
            clubBass.volume = 0.75f; clubBass.spatialBlend = 1f;
            clubBass.rolloffMode = AudioRolloffMode.Linear;
            clubBass.minDistance = 7f; clubBass.maxDistance = 45f;
            var bassLP = bassGo.AddComponent<AudioLowPassFilter>();
            bassLP.cutoffFrequency = 320f;

            // Mute the game's own music at the building.
            mutedGameMusic.Clear();
            // Looping sources whose clip name holds "muffled", "track" or "music" are muted only
            // if they lie inside a box around the building: within CW in x, 9 m in z and 12 m in
            // height of the ground.
            foreach (var a in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (a == null || a == clubBass || a.clip == null || !a.loop) continue;
                string n = a.clip.name.ToLowerInvariant();
                if (!n.Contains("muffled") && !n.Contains("track") && !n.Contains("music")) continue;
                Vector3 ap = a.transform.position;
                if (Mathf.Abs(ap.x - ClubWorldCenter.x) < CW && Mathf.Abs(ap.z - ClubWorldCenter.z) < 9f && Mathf.Abs(ap.y - (gL)) < 12f)
                {
                    a.mute = true;
                    mutedGameMusic.Add(a);
                    LoggerInstance.Msg("Nightclub: the game's music \"" + a.clip.name + "\" at the building is replaced by the club's.");
                }
            }

            clubQueueRoot = new GameObject("ClubQueue").transform;
            clubQueueRoot.SetParent(root, false);
            clubQueue.Clear();

            // The queue: slots from the door along the wall, alternating slightly.
            queueSlots.Clear(); shadesQueue = 0;
            // The door point sits 0.35 m out from the left wall at ground height, and queue
            // glances aim 1.6 m above it.
            queueDoorPoint = new Vector3(xL + 0.35f, gL, 157f);
            queueOutsideBuilding = b;
            ClubRopes(root, xL, gL);
            if (clubLookSources.Count == 0) PrepareClubLooks();
            // The building field points at b only while the queue is spawned, and finally restores
            // it even if spawning throws.
            var savedB = building; building = b;
            try
            {
                // Outfits along the queue.
                string[] outfits = { "rave", "alt", "elegant", "alt", "rave", "elegant", "alt" };
                // Walter waits in the queue as the priest, unless he is already inside.
                int priestAt = 2;
                for (int i = 0; i < 7; i++)
                {
                    // Slots step 0.74 m along z from 158.5, so slot 6 is at 162.94. Odd slots are
                    // shifted 0.12 m in x for a loose line.
                    var pos = new Vector3(xL + 1.5f + (i % 2) * 0.12f, 0f, 158.5f + i * 0.74f);
                    pos.y = Ground(pos);
                    queueSlots.Add(pos);
                    // Only slot 2 gets the priest look, and only if he is neither inside nor
                    // recorded as entered. Otherwise the outfit list is used.
                    var look = !(i == priestAt && !priestInside && !clubEntered.Contains("Walter")) ? null : PriestLook();
                    var p = AddClubPerson(clubQueueRoot, "queue", pos, 180f + Random.Range(-25f, 25f), 0f,
                                          look != null ? "priest" : outfits[i], look != null ? 0.300f: Random.value * 0.6f, 1f, look);
                    // A failed spawn leaves its slot in queueSlots without a person, so the two
                    // lists can differ in length.
                    if (p == null) continue;
                    // Queue people are taken out of clubPeople and animated by PoseQueue instead.
                    clubPeople.Remove(p);
                    p.outside = true; p.phase = Random.value * 10f;
                    clubQueue.Add(p);
                }
            }
            finally { building = savedB; }

            LoggerInstance.Msg($"Nightclub: neon signs at x={xL:F2} / {xR:F2}, {clubQueue.Count} people in the queue.");
        }

        private static float Ground(Vector3 p)
        {
            // The ray is cast from height 20 downward for 40 m and ignores triggers. A miss yields
            // -4.
            if (Physics.Raycast(new Vector3(p.x, 20f, p.z), Vector3.down, out RaycastHit hit, 40f, ~0,
                                QueryTriggerInteraction.Ignore)) return hit.point.y;
            return -4f;
        }

        private static float WallSurface(Vector3 from, Vector3 dir, float fallback)
        {
            // The wall ray reaches 12 m and ignores triggers, like the ground ray.
            if (Physics.Raycast(from, dir, out RaycastHit hit, 12f, ~0,
                                QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.x - fallback) < 1.2f) return hit.point.x;
            return fallback;
        }

        private void ClubSign(Transform root, Vector3 pos, float yaw)
        {
            EnsureShader();
            var r = new GameObject("ClubSign").transform;
            r.SetParent(root, false); r.position = pos;
            r.rotation = Quaternion.Euler(0f, yaw, 0f);

            // Light mount and metal frame, seen from the front: signboard + two wall mounts + light.
            var frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Colliders are removed so the sign parts never block the player or the raycasts.
            UnityEngine.Object.Destroy(frame.GetComponent<Collider>());
            frame.transform.SetParent(r, false); frame.transform.localPosition = new Vector3(0f, 0f, 0.060f);
            frame.transform.localScale = new Vector3(4.7f, 1.55f, 0.10f);
            frame.GetComponent<Renderer>().sharedMaterial = Mat(Rgb(10, 10, 12), null, 1f, 1f, 0f, null, 0.5f);
            foreach (float hx in new[] { -1.6f, 1.6f})
            {
                var h = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(h.GetComponent<Collider>());
                h.transform.SetParent(r, false);
                h.transform.localPosition = new Vector3(hx, 0.55f, 0.22f);
                h.transform.localScale = new Vector3(0.05f, 0.05f, 0.36f);
                h.GetComponent<Renderer>().sharedMaterial = Mat(Rgb(40, 40, 44), null, 1f, 1f, 0f, null, 0.6f);
            }

            var sign = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(sign.GetComponent<Collider>());
            sign.transform.SetParent(r, false);
            sign.transform.localPosition = new Vector3(0f, 0f, -0.005f);   // just in front of the frame
            // The quad is 4.4 m wide and 4.4 / 3.2 = 1.375 m high, a 3.2:1 shape.
            sign.transform.localScale = new Vector3(4.4f, 4.4f / 3.2f, 1f);
            sign.GetComponent<Renderer>().sharedMaterial = NeonMat("club_sign.png", 2.6f);

            var go = new GameObject("SignLight");
            go.transform.SetParent(r, false);
            // The pink point light sits below and 1.6 m in front of the sign. It casts no shadows,
            // which keeps it cheap.
            go.transform.localPosition = new Vector3(0f, -1.2f, -1.6f);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(1f, 0.30f, 0.75f);
            l.range = 9f; l.intensity = 2.2f; l.shadows = LightShadows.None;
        }

        /// Queue people's glances, re-checked every couple of seconds: towards the player, the door or the person in front.
        private void QueueGlance(ClubPerson p, Vector3 cam)
        {
            if (Time.time > p.glanceUntil)
            {
                // A new target is chosen every 2.5 to 6 s. In between, the same glance code is
                // reused but its target position is recomputed every call.
                p.glanceUntil = Time.time + Random.Range(2.5f, 6f);
                float r = Random.value;
                bool playerNear = (cam - p.head.position).sqrMagnitude < 36f;
                // A player within 6 m (36 is 6 squared) is looked at when r < 0.35.
                // Otherwise r gives door 55 %, person in front 20 %, side 13 % and straight ahead
                // 12 %.
                p.glance = !playerNear || r >= 0.35f ? r < 0.55f ? 2 : r < 0.75f ? 3 : r < 0.88f ? 4 : 0 : 1;
            }
            // IndexOf finds the person in front. For the first in line, or when the person in
            // front has gone, the person looks straight ahead.
            int i = clubQueue.IndexOf(p);
            Vector3 target;
            switch (p.glance)
            {
                case 1: target = cam; break;
                case 2: target = queueDoorPoint + Vector3.up * 1.6f; break;
                case 3: target = i > 0 && clubQueue[i - 1].head != null && !clubQueue[i - 1].gone
                                ? clubQueue[i - 1].head.position : p.head.position + p.holder.forward * 3f; break;
                // Glance 4 looks 4 m to the person's left and slightly up.
                case 4: target = p.head.position - p.holder.right * 4f + Vector3.up * 0.3f; break;
                default: target = p.head.position + p.holder.forward * 3f; break;
            }
            LookToward(p, target, 12f, 75f);
        }

        private void PoseQueue()
        {
            float beat = ClubBeat(), t = Time.time;
            // Distance check only
            var cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            foreach (var p in clubQueue)
            {
                if (p.holder == null || p.gone || p.head == null || p.chest == null) continue;
                // Comparing squared distances avoids a square root per person: 40 m becomes 1600.
                if ((p.holder.position - cam).sqrMagnitude > 40 * 40) continue;   // too far from the camera to matter
                try
                {
                    // People with an animation clip are sampled from it and glance around instead
                    // of taking the procedural pose.
                    if (p.clip != null) { SampleClubPerson(p, t); QueueGlance(p, cam); continue; }
                    ResetPose(p);
                    // ph is the position within the current beat, shifted per person. The nod
                    // starts at 6° and decays cubically, so at ph 0.5 it is 0.75°.
                    float ph = Mathf.Repeat(beat + p.phase, 1f);
                    float nod = 6f * Mathf.Pow(1f - ph, 3f);
                    Turn(p.head, p.holder.right, nod);
                    Turn(p.head, p.holder.up, 35f * Mathf.Sin(t * 0.35f + p.phase));   // idly looking around
                    Turn(p.hips, p.holder.forward, 3f * Mathf.Sin(t * 0.8f + p.phase));   // and leaning a little to the side
                    // Every 14 s both hands come up in front of the chest for 5 s.
                    if (Mathf.Repeat(t + p.phase, 14f) < 5f)
                    {
                        var up = p.holder.up; var fwd = p.holder.forward; var rt = p.holder.right;
                        var c = p.chest.position;
                        LimbIK(p.rUp, p.rLow, p.rHand, c + rt * 0.06f + fwd * 0.28f - up * 0.12f, rt * 0.5f - up * 0.4f);
                        LimbIK(p.lUp, p.lLow, p.lHand, c - rt * 0.06f + fwd * 0.28f - up * 0.12f, -rt * 0.5f - up * 0.4f);
                    }
                    RememberPose(p);
                }
                catch { }
            }
        }

        /// <summary>Live tuning: <c>musicskip SECONDS</c> - put the club music this many seconds before the end of its loop (e.g. to hear a drop).</summary>
        private void MusicSkip(string secs)
        {
            if (!float.TryParse(secs, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float s) ||
                clubMusic == null || clubMusic.clip == null)
            {
                LoggerInstance.Warning("musicskip: bad value or no music - " + secs); return;
            }
            int total = clubMusic.clip.samples;
            // Seconds are turned into samples at 32000 Hz. A value longer than the loop clamps to
            // the start, and 0 or a negative value clamps to the last sample.
            clubMusic.timeSamples = Mathf.Clamp(total - (int)(s * 32000f), 0, total - 1);
            // Syncing lastClubSamples stops this jump from being read as a loop restart.
            lastClubSamples = clubMusic.timeSamples;
            LoggerInstance.Msg("musicskip: the club music is now " + s + " s before the end of its loop");
        }
        /// <summary>How busy the club is: 0.05 from 4:00 to 20:00, rising to full by 23:00, full until 1:00, then easing down to 0.55.</summary>
        private float ClubCrowdLevel()
        {
            // Either the ClubAlwaysFull flag or the "club.always_full" tuning value forces a full
            // club.
            if (ClubAlwaysFull || Tune("club.always_full", 0f) > 0.5f) return 1f;
            int t = ClockTime;
            // HHMM is turned into fractional hours: 2330 becomes 23.5.
            float h = t / 100 + (t % 100) / 60f;
            if (h >= 4f && h < 20f) return 0.05f;
            // From 20:00 the level starts at 0.25, not 0.05, and rises linearly to 1 at 23:00. At
            // 21:30 it is 0.625.
            if (h >= 20f) return Mathf.Lerp(0.25f, 1f, Mathf.Clamp01((h - 20f) / 3f));
            if (h < 1f) return 1f;
            // Between 1:00 and 2:00 the level falls linearly: at 1:30 it is 0.775.
            if (h < 2f) return Mathf.Lerp(1f, 0.55f, h - 1f);
            return 0.55f;
        }
    }
}

#pragma warning restore CS0618
