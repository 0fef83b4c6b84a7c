/*
 * Builds the KONTROLLVERLUST nightclub and drives its night-time behaviour. CreateNightclub
 * describes the building: opening hours, door positions, a Build callback and a Route lambda that
 * walks a seated guest out to the front door. BuildNightclub creates the shared materials, lays
 * out the shell, swaps metre-UV copies onto the shell's walls and floor, then adds each room.
 * While the club runs, UpdateDjWall animates the DJ wall material from the beat count, and
 * NightDance picks a dance clip for each person. OnNightTurnsHard and PriestNightDance share the
 * priestPauseUntil, priestStopped and priestBackLine fields, which give the priest his pause and
 * his single spoken line.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.DevUtilities;
using Il2CppFishNet.Managing;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        // ---- the nightclub KONTROLLVERLUST ----

        /// Called when tonight's track turns Hard: the DJ hypes, the preacher pauses.
        private void OnNightTurnsHard()
        {
            // Both timers run six seconds from now. PriestNightDance holds the priest idle while
            // priestPauseUntil lies ahead, and clearing priestBackLine lets him say his line again
            // once that pause ends.
            djHandsUpUntil = Time.time + 6f;
            priestPauseUntil = Time.time + 6f;
            priestBackLine = false;
            foreach (var p in clubPeople)
            {
                // People who are missing or inactive are skipped, and so are people with no speech
                // component, since they have nothing to say a line with.
                if (p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
                if (p.speech == null) continue;
                if (p.role == "dj")
                {
                    Say(p.speech, "JETZT WIRD'S ERNST! Willkommen in der Nacht!", 5f);
                    p.talkUntil = Time.time + 5f;   // cancel any ambient dialog
                    p.nextLine = Time.time + 40f;
                }
                // Move 10 marks the priest, the same check NightDance uses to hand him to
                // PriestNightDance. He gets a shorter shocked line and a 30 s gap before his next
                // line.
                if (p.move == 10)
                {
                    Say(p.speech, "Dear Mother Mary... what IS this music?!", 4.5f);
                    p.talkUntil = Time.time + 4.5f;
                    p.nextLine = Time.time + 30f;
                }
            }
        }

        /// Night-club dance: on HARD nights the dancers with a personal move and a hashed
        /// share of the rest take a techno clip; LOW nights keep the personal moves. The
        /// priest has his own routine. Returns false when plain dancing should run.
        private bool NightDance(ClubPerson p)
        {
            // A quiet person, or one whose move is not handled here, falls back to plain dancing
            // when this returns false.
            if (p.quietNow) return false;
            if (p.move == 10) return PriestNightDance(p);
            // A personal clip needs an animated body and a holder, no walk path still pending, and
            // the "moves.hy" tune at 0.5 or above.
            if (p.an == null || p.holder == null || p.path.Count > 0
                || Tune("moves.hy", 1f) < 0.5f) return false;
            bool hard = TechnoTrack.IsHard(clubTrack);
            // The name hash fixes each dancer's techno share and clip index. Dancers without a
            // name all hash "x", so they share one pick.
            int hh = Mathf.Abs((p.sourceName ?? "x").GetHashCode());
            string want = null;
            // On hard tracks, kinds 1 and 2 always take a techno clip, and kind 0 takes one when
            // hh % 100 is below techno.share. For example, hh 1234 gives 34 < 75, so the pick is
            // HyTechnoBeatClips[1234 % Length]. On low tracks, only kinds 1 and 2 dance, using
            // their own pmFile.
            if (hard && (p.pmKind == 1 || p.pmKind == 2
                || (p.pmKind == 0 && hh % 100 < Tune("techno.share", 75f))))
                want = HyTechnoBeatClips[hh % HyTechnoBeatClips.Length];
            else if (!hard && (p.pmKind == 1 || p.pmKind == 2)) want = p.pmFile;
            // Clearing pmCurFile means that any later pick counts as a change and gets loaded and
            // bound again.
            if (want == null) { p.pmCurFile = null; return false; }
            // The clip is reloaded and rebound only when the wanted file changes. pmSwitch
            // restarts the one-second blend-in.
            if (want != p.pmCurFile)
            {
                var c = LoadMxClip(want);
                // A failed load leaves pmCurFile untouched, so the same file is tried again on the
                // next call.
                if (c == null) return false;
                p.pm = c;
                p.pmBind = BindMx(c, p.an.transform);
                p.pmCurFile = want;
                p.pmSwitch = Time.time;
                // The random phase of 0–30 s is rolled once (0 means unset), so low-night dancers
                // don't move in step.
                if (p.pmT0 == 0f) p.pmT0 = UnityEngine.Random.Range(0f, 30f);
                p.pmBound = true;
            }
            if (p.pm == null || p.pmBind == null) return false;
            // k goes from 0 to 1 in the second after a switch, and k·k·(3−2k) eases it. At 0.25 s
            // the weight is 0.15625, and at 0.5 s it is 0.5.
            float k = Mathf.Clamp01((Time.time - p.pmSwitch) / 1.0f);
            // T0 by what this person plays: a HARD pick runs on the track's clock,
            // a LOW pick on its own random phase.
            if (hard) ApplyMxLoop(p.pm, p.pmBind, TechnoClipTime(hh),
                k * k * (3f - 2f * k), null, true, p.holder.position.y, TechnoBeatBlend);
            else ApplyMxLoop(p.pm, p.pmBind, Time.time + p.pmT0,
                k * k * (3f - 2f * k), null, true, p.holder.position.y,
                !(hard || p.pmKind != 2) ? 0.7f : 0.5f);
            // In the low branch hard is false, so the last argument is 0.7 for pmKind 2 and 0.5
            // for kind 1. Returning true tells the caller the clip has been applied.
            return true;
        }

        /// <summary>
        /// On low tracks the priest plain-dances, getting a fresh club clip once after a pause. On
        /// hard tracks he idles until priestPauseUntil, then speaks once and dances the third
        /// techno clip.
        /// </summary>
        private bool PriestNightDance(ClubPerson p)
        {
            if (p.an == null || p.holder == null || p.path.Count > 0) return false;
            bool hard = TechnoTrack.IsHard(clubTrack);
            if (!hard)
            {
                // The pause replaced his clip with MaleIdle, so leaving it gives him a fresh club
                // clip with a random seed.
                if (priestStopped) { priestStopped = false; AssignClubClip(p, new System.Random(UnityEngine.Random.Range(0, 9999))); }
                p.pmCurFile = null;
                return false;
            }
            if (Time.time < priestPauseUntil)   // "stops, looks up, says..."
            {
                // The idle clip is set only once per pause. priestStopped records this so the low
                // branch can undo it later.
                if (!priestStopped)
                {
                    priestStopped = true;
                    p.clip = ClubClip("MaleIdle");
                    p.alt = null;
                }
                p.pmCurFile = null;
                return false;
            }
            // priestPauseUntil above 0 means OnNightTurnsHard has run. Because OnNightTurnsHard
            // clears priestBackLine, the line plays once per hard turn.
            if (!priestBackLine && priestPauseUntil > 0f && p.speech != null)
            {
                priestBackLine = true;
                Say(p.speech, "...oh, what the heck. Amen!", 3.5f);
            }
            // A fixed index of 2 needs HyTechnoBeatClips to hold at least three entries.
            string file = HyTechnoBeatClips[2];
            if (file != p.pmCurFile)
            {
                var c = LoadMxClip(file);
                if (c == null) return false;
                p.pm = c;
                p.pmBind = BindMx(c, p.an.transform);
                p.pmCurFile = file;
                p.pmSwitch = Time.time;
            }
            if (p.pm == null || p.pmBind == null) return false;
            float k = Mathf.Clamp01((Time.time - p.pmSwitch) / 1.0f);
            // The priest passes the constant 3 where NightDance passes a name hash, so his timing
            // doesn't depend on his name.
            ApplyMxLoop(p.pm, p.pmBind, TechnoClipTime(3), k * k * (3f - 2f * k), null, true,
                p.holder.position.y, TechnoBeatBlend);
            return true;
        }

        /// Gives a dancer a chance of a personal HY dance (dancing rule: ~40%).
        private static void PickPromptDance(ClubPerson d, System.Random rnd)
        {
            if (d == null || d.move == 10) return;   // priest keeps his line
            // About 40% of calls set pmKind 1 and a random HY clip. Otherwise the dancer is left
            // exactly as it was.
            if (rnd.NextDouble() < 0.4)
            {
                d.pmKind = 1;
                d.pmFile = HyDanceClips[rnd.Next(HyDanceClips.Length)];
            }
        }


        /// <summary>
        /// Only describes the building. BuildNightclub runs later, through the Build callback.
        /// </summary>
        private Building CreateNightclub(Vector3 origin)
        {
            return new Building
            {
                GameName = "Nightclub",
                EnterText = "Enter KONTROLLVERLUST",
                OpenFrom = 2000, OpenTo = 400,   // 8PM – 4AM: the night club
                ExitText = "Leave the club",
                Origin = origin,
                Entrance = new Vector3(0f, 1.1f, 1f),
                EntranceYaw = 0f,
                InsideDoor = new Vector3(0f, 0f, 0.3f),
                SeatHipHeight = 0.5f,
                EnclosureCenter = new Vector3(0f, 2.5f, 10f),
                EnclosureSize = new Vector3(26.4f, 5.2f, 20.4f),
                Build = (b, root) => BuildNightclub(b, root),
                ServesDrinks = true,
                // Route from a seat out to the front door.
                Route = (b, seat) =>
                {
                    // The route starts 0.55 m behind the seat, where a guest stands up.
                    Vector3 p = seat.transform.position - seat.transform.forward * 0.55f;
                    // A seat outside the walls: step out in front of it instead.
                    Vector3 rr = p - b.Origin;
                    // The limits sit 0.3 m inside the shell walls at x ±13 and z 20. A start point
                    // beyond them moves 0.6 m in front of the seat instead.
                    if (Mathf.Abs(rr.x) > 12.7f || rr.z > 19.7f)
                        p = seat.transform.position + seat.transform.forward * 0.6f;
                    float sx = p.x - b.Origin.x, sz = p.z - b.Origin.z;
                    var path = new List<Vector3>();
                    // Starts in the back-left corner (x < −7.2, z > 15.3) take a detour first.
                    // Every other start goes straight to the x −7.6 aisle at its own depth.
                    if (sx < -7.2f && sz > 15.3f)
                    {
                        // Back-left seats: follow the wall gaps before cutting
                        // across the floor.
                        if (sx < -11.6f)           // along the left wall, then up
                        {
                            path.Add(b.L(-11.98f, sz));
                            // From z 16.9 upward the path runs to 17.93 and across to (−9.3,
                            // 17.6). Lower starts go down to 15.6.
                            if (sz >= 16.9f) { path.Add(b.L(-11.98f, 17.93f)); path.Add(b.L(-9.3f, 17.6f)); }
                            else path.Add(b.L(-11.98f, 15.6f));
                        }
                        else
                        {
                            // The first point is the start itself, dropped to the building's floor
                            // height.
                            path.Add(new Vector3(p.x, b.Origin.y, p.z));
                            // Starts between x −10 and −7.2 leave along x −8.5. Starts further
                            // left use the x −11.53 gap.
                            if (sx > -10f)
                            {
                                path.Add(b.L(-8.5f, sz));
                                path.Add(b.L(-8.72f, 18f));
                                path.Add(b.L(-9.3f, 17.5f));
                            }
                            else                   // straight up the gap
                            {
                                path.Add(b.L(-11.53f, sz));
                                path.Add(b.L(-11.53f, 17.93f));
                                path.Add(b.L(-9.3f, 17.6f));
                            }
                        }
                        // All back-left variants meet at (−9.3, 15.6) and (−7.6, 15.1) before the
                        // shared tail.
                        path.Add(b.L(-9.3f, 15.6f));
                        path.Add(b.L(-7.6f, 15.1f));
                    }
                    else
                    {
                        path.Add(new Vector3(p.x, b.Origin.y, p.z));
                        path.Add(b.L(-7.6f, sz));
                    }
                    // The shared tail runs down the aisle to z 6.2, across to the centre, and
                    // through the hall opening (x −1.6..1.6 at z 5). It ends at z 0.3, which
                    // matches InsideDoor.
                    path.Add(b.L(-7.6f, 6.2f));
                    path.Add(b.L(0f, 6.2f));
                    path.Add(b.L(0f, 4f));
                    path.Add(b.L(0f, 1.2f));
                    path.Add(b.L(0f, 0.3f));
                    return path;
                }
            };
        }

        /// <summary>
        /// Textures are swapped only when the track's hardness changes. djWallHard holds the last
        /// state as 0 or 1, so any other starting value forces one swap.
        /// </summary>
        private void UpdateDjWall(float beat)
        {
            if (djWallMat == null) return;
            bool hard = TechnoTrack.IsHard(clubTrack);
            if (djWallHard != (hard ? 1 : 0))
            {
                djWallHard = hard ? 1 : 0;
                Texture swtex = LoadTexture(hard ? "club_djwall.png" : "club_ravewall.jpg");
                foreach (string sn in new[] { "_BaseMap", "_EmissionMap", "_MainTex" })
                    if (djWallMat.HasProperty(sn)) djWallMat.SetTexture(sn, swtex);
            }
            if (!hard)
            {
                // Soft track: step through the rave sheet (3 rows of 4 cells), at half
                // speed on quiet bars; every other 8-bar phrase mirrors it.
                int wBar = Mathf.FloorToInt(beat / 4f);
                // A bar is four beats, so beat 37.5 falls in bar 9.
                bool wQuiet = TechnoTrack.IsQuietBar(clubTrack, wBar);
                // fb is the fraction through the current beat, or through each two beats on quiet
                // bars. For example, beat 10.4 on a loud bar gives fb 0.4, which is cell 4: column
                // 0, row 1.
                float fb = wQuiet
                    ? Mathf.Repeat(beat * 0.5f, 1f)
                    : Mathf.Repeat(beat, 1f);
                int fIdx = Mathf.Clamp(Mathf.FloorToInt(fb * 12f), 0, 11);
                int col = fIdx % 4;
                int row = fIdx / 4;
                // Scale is just under one cell (1/4 − 1/256 and 1/3 − 1/96), and the offset is
                // inset by half of that margin, so neighbouring cells don't bleed in.
                const float wUnitW = 0.24609375f, wUnitH = 0.32291666f;
                float xL = (col + 0.0078125f) / 4f;
                float eM = (2 - row + 0.015625f) / 3f;    // row from top -> v bottom (v+ up)
                // In bars 8–15, 24–31 and so on, a negative x scale, with the offset moved by one
                // cell width, mirrors the cell.
                bool fRev = wBar / 8 % 2 == 1;
                Vector2 zoom = new Vector2(fRev ? -wUnitW : wUnitW, wUnitH);
                Vector2 off = new Vector2(fRev ? xL + wUnitW : xL, eM);
                foreach (string sn in new[] { "_BaseMap", "_EmissionMap", "_MainTex" })
                    if (djWallMat.HasProperty(sn))
                    {
                        djWallMat.SetTextureScale(sn, zoom);
                        djWallMat.SetTextureOffset(sn, off);
                    }
                // The pulse falls cubically from 1 at each beat to 0. Loud bars glow from 1.3 down
                // to 0.8, quiet bars sit at 0.45, and a ravewall.glow tune replaces the whole
                // value.
                float wedge = wQuiet ? 0f : Mathf.Pow(1f - Mathf.Repeat(beat, 1f), 3f);
                djWallMat.SetColor("_EmissionColor", Color.white
                    * Tune("ravewall.glow", (wQuiet ? 0.45f : 0.8f) + 1.0f * wedge * 0.5f));
            }
            else
            {
                // On hard tracks the sampled area shrinks each beat and snaps back every bar. For
                // example, two beats in gives s = 0.64 with offset 0.18, which keeps the zoom
                // centred.
                float s = Mathf.Pow(0.8f, Mathf.Repeat(beat, 4f));
                Vector2 zoom = new Vector2(s, s);
                Vector2 off3 = new Vector2((1f - s) * 0.5f, (1f - s) * 0.5f);
                foreach (string sn in new[] { "_BaseMap", "_EmissionMap", "_MainTex" })
                    if (djWallMat.HasProperty(sn))
                    {
                        djWallMat.SetTextureScale(sn, zoom);
                        djWallMat.SetTextureOffset(sn, off3);
                    }
                float wedge = Mathf.Pow(1f - Mathf.Repeat(beat, 1f), 3f);
                int eiW = Mathf.FloorToInt(beat / 4f);
                // In bar 7 of every eight, the first half of each quarter-beat flashes red. At all
                // other times the colour runs from dark red to white with the beat pulse.
                Color wc = (eiW % 8 == 7 && Mathf.Repeat(beat * 4f, 1f) < 0.5f)
                    ? new Color(1f, 0.08f, 0.05f) * 3.2f   // every 8th bar: red strobe
                    : Color.Lerp(new Color(0.55f, 0.06f, 0.05f), new Color(1f, 0.95f, 0.95f),
                        wedge) * Tune("djwall.glow", 0.45f + 1.9f * wedge);
                djWallMat.SetColor("_EmissionColor", wc);
            }
        }

        /// <summary>
        /// The light lists are cleared so entries from an earlier build don't remain. The floor
        /// layer is settled before any geometry is made.
        /// </summary>
        private void BuildNightclub(Building b, Transform r)
        {
            clubRoot = r;
            UseSkateableFloor();
            beamPivots.Clear(); laserPivots.Clear(); danceLights.Clear();
            Texture2D concrete = LoadTexture("club_concrete.jpg");
            cWall = MatTex("clubWall", Rgb(150, 150, 152), concrete, 1f, 1f, 0.12f);
            cFloor = MatTex("clubFloor", Rgb(120, 120, 126), LoadTexture("club_floor.jpg"), 1f, 1f, 0.55f);
            cCeil = Mat(Rgb(16, 16, 18), null, 1f, 1f, 0f, null, 0.05f); // black ceiling
            cBlack = Mat(Rgb(14, 14, 16), null, 1f, 1f, 0f, null, 0.35f);
            cSteel = Mat(Rgb(70, 72, 78), null, 1f, 1f, 0f, null, 0.6f);
            cChrome = Mat(Rgb(170, 175, 182), null, 1f, 1f, 0f, null, 0.93f);
            cVelvet = Mat(Rgb(95, 12, 48), null, 1f, 1f, 0f, null, 0.15f);
            cLeather = Mat(Rgb(24, 22, 24), null, 1f, 1f, 0f, null, 0.5f);
            cWoodDark = Mat(Rgb(50, 34, 26), "wood.png", 1f, 1f, 0f, null, 0.4f);
            cNeonPink = Mat(Rgb(255, 40, 170), null, 1f, 1f, 4f, null, 0.15f);
            cNeonCyan = Mat(Rgb(40, 230, 255), null, 1f, 1f, 4f, null, 0.15f);
            cTileWall = Mat(Color.white, "club_tiles_black.jpg", 2f, 2f, 0f, null, 0.75f);
            // All shared materials have to exist before BuildClubShell, which uses cFloor, cWall
            // and cCeil.
            cGlass = Glass(Rgb(170, 190, 200), 0.18f, 0.97f, 0f);

            BuildClubShell(r);
            // The shell's flat walls and floor get their own material instances with
            // metre-based UVs (3 m per tile); other users of the shared materials keep them.
            {
                var wallV = MatTex("clubWallMeters", Rgb(150, 150, 152), concrete,
                    1f, 1f, 0.12f);
                var floorV = MatTex("clubFloorMeters", Rgb(120, 120, 126),
                    LoadTexture("club_floor.jpg"), 1f, 1f, 0.55f);
                // The search includes inactive children. It matches by material reference, so only
                // renderers still on cWall or cFloor get the metre UVs.
                foreach (var rd in r.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (rd.sharedMaterial == cWall)
                    {
                        MeterUV(rd.gameObject, r, 3f, 3f);
                        rd.sharedMaterial = wallV;
                    }
                    else if (rd.sharedMaterial == cFloor)
                    {
                        MeterUV(rd.gameObject, r, 3f, 3f);
                        rd.sharedMaterial = floorV;
                    }
                }
            }
            // The rooms are built after the swap, so their renderers keep the shared cWall and
            // cFloor.
            BuildFoyer(r);
            BuildCloakroom(r);
            BuildClubToilets(r);
            BuildClubBar(r);
            BuildDanceFloor(r);
            BuildFogMachines(r);
            BuildDjBooth(r);
            BuildLounge(r);
            BuildMiniRamp(r);
            BuildSmokingRoom(r);
            BuildClubLights(r);
            BuildClubFun(r);
            BuildClubMusic(r);
            BuildClubPeople(r);
        }

        /// Makes sure the club's floor layer is one the skateboard treats as ground.
        private void UseSkateableFloor()
        {
            // A mask of 0 stands for "unknown", whether the prefab is missing or reading it
            // failed. In that case the layer is left alone.
            int mask = 0;
            try
            {
                var prefab = Resources.Load<GameObject>("skateboards/skateboard/skateboard");
                var sb = prefab != null ? prefab.GetComponent<Skateboard>() : null;
                if (sb != null) mask = sb.GroundDetectionMask.value;
            }
            catch (Exception ex) { LoggerInstance.Warning("Nightclub: couldn't read the skateboard's ground mask: " + ex.Message); }
            string name = LayerMask.LayerToName(floorLayer);
            if (mask == 0)
            {
                LoggerInstance.Msg($"Nightclub: floor layer {floorLayer} ({name}), skateboard ground mask unknown.");
                return;
            }
            // The floor layer is already in the mask, so nothing changes.
            if ((mask & (1 << floorLayer)) != 0)
            {
                LoggerInstance.Msg($"Nightclub: floor layer {floorLayer} ({name}) - skateboard OK.");
                return;
            }
            // Pick a ground layer: 0, else 24, else the mask's lowest bit.
            int sl = (mask & (1 << 0)) != 0 ? 0 : -1;
            if (sl < 0 && (mask & (1 << 24)) != 0) sl = 24;
            // When neither bit 0 nor bit 24 is set, the lowest set bit wins. For example, a mask
            // with bits 9 and 12 picks 9.
            for (int i = 0; i < 32 && sl < 0; i++) if ((mask & (1 << i)) != 0) sl = i;
            LoggerInstance.Msg($"Nightclub: floor layer {floorLayer} ({name}) is not in the skateboard's "
                + $"ground mask {mask} - using {sl} ({LayerMask.LayerToName(sl)}).");
            // Only floorLayer changes here. It is set before BuildClubShell creates any geometry.
            if (sl >= 0) floorLayer = sl;
        }

        // ---- shop building kit: position-sized primitives with real colliders ----
        private GameObject Box(Transform r, string name, Vector3 a, Vector3 c, Material m)
        {
            // Takes two opposite corners in any order. For example, (0,0,0) and (2,3,−1) give
            // centre (1, 1.5, −0.5) and size (2, 3, 1).
            return Block(r, name, (a + c) / 2f,
                new Vector3(Mathf.Abs(c.x - a.x), Mathf.Abs(c.y - a.y), Mathf.Abs(c.z - a.z)),
                m, PrimitiveType.Cube, 0f, 0f, 0f);
        }

        /// A wall along an X line at height h (thickness t), with gaps (a..b on x).
        private void WallAlongX(Transform r, string name, float z, float x0, float x1, float h,
                                float t, Material m, params Vector3[] openings)
        {
            // Each opening gives x start, x end and the height of its top. The wall is solid up to
            // each opening, with a lintel from that height to h above the gap.
            float cur = x0;
            var gaps = new List<Vector3>(openings);               // x: start, y: end
            // Sorting by start lets cur walk from left to right, one segment at a time.
            gaps.Sort((p, q) => p.x.CompareTo(q.x));
            foreach (var g in gaps)
            {
                if (g.x > cur) Box(r, name, new Vector3(cur, 0f, z - t / 2f),
                    new Vector3(g.x, h, z + t / 2f), m);
                Box(r, name + "Over", new Vector3(g.x, g.z, z - t / 2f),
                    new Vector3(g.y, h, z + t / 2f), m);           // above the door opening
                cur = g.y;
            }
            // The last piece closes the wall from the final opening to x1.
            if (x1 > cur) Box(r, name, new Vector3(cur, 0f, z - t / 2f),
                new Vector3(x1, h, z + t / 2f), m);
        }

        // ---- the club's shell ----
        private void BuildClubShell(Transform r)
        {
            // Floor + black ceiling across the whole box (26 wide x 20 deep);
            // walls on all four sides with a door centred on the front.
            Block(r, "Floor", new Vector3(0f, -0.1f, 10f), new Vector3(26.4f, 0.2f, 20.4f),
                cFloor, PrimitiveType.Cube, 0f, 0f, 0f);
            // The floor spans y −0.2 to 0, so its top is at 0. Floor and ceiling are both 26.4 ×
            // 20.4, reaching the outer faces of the walls at ±13.2 and z −0.2 to 20.2.
            Block(r, "Ceiling", new Vector3(0f, 5.1f, 10f), new Vector3(26.4f, 0.2f, 20.4f),
                cCeil, PrimitiveType.Cube, 0f, 0f, 0f);
            // Shell walls sit just outside the interior rect.
            Box(r, "WallLeft", new Vector3(-13.2f, 0f, -0.2f), new Vector3(-13f, CH, 20.2f), cWall);
            // Each wall is 0.2 thick and sits just outside the x ±13 interior.
            Box(r, "WallRight", new Vector3(13f, 0f, -0.2f), new Vector3(13.2f, CH, 20.2f), cWall);
            Box(r, "WallBack", new Vector3(-13.2f, 0f, 20f), new Vector3(13.2f, CH, 20.2f), cWall);
            // The entrance gap is 1.2 m wide and 2.3 m high, with a lintel above it up to CH.
            WallAlongX(r, "WallFront", -0.1f, -13.2f, 13.2f, CH, 0.2f, cWall,
                new Vector3(-0.6f, 0.6f, 2.3f));              // main entrance
            // Inner wall at z = 5 with four openings.
            WallAlongX(r, "WallHall", FrontZ, -13f, 13f, CH, 0.15f, cWall,
                new Vector3(-1.6f, 1.6f, 2.8f),
                new Vector3(4.6f, 5.6f, 2.2f),
                new Vector3(8.6f, 9.6f, 2.2f),
                new Vector3(11.5f, 12.4f, 2.2f));
            // --- low ceiling over the front strip (z 0..5) ---
            Block(r, "LowCeiling", new Vector3(0f, LowCeil + 0.05f, 2.5f),
                new Vector3(26f, 0.1f, FrontZ), cCeil, PrimitiveType.Cube, 0f, 0f, 0f);
            // --- entrance door (decor only) ---
            Decor(r, "DoorLeaf", new Vector3(0f, 1.15f, 0.01f), new Vector3(1.2f, 2.3f, 0.04f),
                cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(r, "DoorPushBar", new Vector3(0f, 1.05f, 0.06f), new Vector3(0.9f, 0.05f, 0.05f),
                cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            foreach (float s in new[] { -1f, 1f })
                Decor(r, "DoorFrame", new Vector3(s * 0.62f, 1.15f, 0.02f), new Vector3(0.06f, 2.32f, 0.08f),
                    cSteel, PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(r, "DoorFrameTop", new Vector3(0f, 2.33f, 0.02f), new Vector3(1.3f, 0.06f, 0.08f),
                cSteel, PrimitiveType.Cube, 0f, 0f, 0f);
            // --- exit sign above the door, with a zone to leave the club ---
            Decor(r, "ExitSign", new Vector3(0f, 2.62f, 0.03f), new Vector3(0.48f, 0.18f, 1f),
                Mat(Color.white, "club_exit.png", 1f, 1f, 1.2f, "club_exit.png", 0.15f), PrimitiveType.Quad, 180f, 0f, 0f);
            // The exit zone sits just inside the door and calls Exit under the building's exit
            // text.
            Zone(r, "ExitZone", new Vector3(0f, 1.2f, 0.25f), new Vector3(1.4f, 2.3f, 0.35f),
                building.ExitText, () => Exit(), 3f);
            // --- neon strokes along the side walls ---
            Decor(r, "NeonLeft", new Vector3(-12.96f, 4.6f, 12.5f), new Vector3(0.03f, 0.03f, 14.6f), cNeonPink,
                PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(r, "NeonRight", new Vector3(CW - 0.04f, 4.6f, 12.5f), new Vector3(0.03f, 0.03f, 14.6f), cNeonCyan,
                PrimitiveType.Cube, 0f, 0f, 0f);
            // --- exposed HVAC trunks crossing the open ceiling (industrial warehouse character) ---
            foreach (float tx in new[] { -10f, 6.5f })
            {
                Decor(r, "Duct", new Vector3(tx, 4.7f, 12.5f), new Vector3(0.5f, 7.5f, 0.5f),
                    cSteel, PrimitiveType.Cylinder, 0f, 90f, 0f);
                // Six rings are spaced 2.5 m apart, from z 6.2 to 18.7, along each duct.
                for (int i = 0; i < 6; i++)
                    Decor(r, "DuctRing", new Vector3(tx, 4.7f, 6.2f + i * 2.5f), new Vector3(0.54f, 0.03f, 0.54f),
                        cBlack, PrimitiveType.Cylinder, 0f, 90f, 0f);
            }
            // --- framed posters on the inner wall ---
            Material ph = cBlack;
            // Posters hang at z 5.08, on the back face of the 0.15 m hall wall, turned 180° to
            // face into the club.
            Picture(r, "PosterA", new Vector3(-6f, 1.7f, 5.08f), 180f, 0.6f, 0.85f,
                Mat(Color.white, "club_poster_a.jpg", 1f, 1f, 0f, null, 0.2f), ph, 0.015f);
            Picture(r, "PosterB", new Vector3(-7f, 1.7f, 5.08f), 180f, 0.6f, 0.85f,
                Mat(Color.white, "club_poster_b.jpg", 1f, 1f, 0f, null, 0.2f), ph, 0.015f);
            Picture(r, "PosterC", new Vector3(-8f, 1.7f, 5.08f), 180f, 0.6f, 0.85f,
                Mat(Color.white, "club_poster_c.jpg", 1f, 1f, 0f, null, 0.2f), ph, 0.015f);
            // "No photos" signs
            var noPhoto = CutoutMat("club_nophotos.png", 0.3f);
            Vector3[] noPhotoAt = {
                new Vector3(-3f, 1.6f, 5.08f), new Vector3(3.1f, 1.5f, 5.08f),
                new Vector3(-12.98f, 1.6f, 6.3f), new Vector3(12.98f, 1.6f, 6.5f) };
            foreach (Vector3 np in noPhotoAt)
            {
                // Signs at z 5.08 face into the club like the posters. Signs on the side walls
                // turn −90° or 90° by side.
                float npYaw = np.z == 5.08f ? 180f : (np.x < 0f ? -90f : 90f);
                Decor(r, "NoPhotos", np, new Vector3(0.25f, 0.25f, 1f), noPhoto, PrimitiveType.Quad, npYaw, 0f, 0f);
            }
        }
    }
}
