/*
 * Runs the nightclub crowd each frame and fits props to club people. UpdateClubPeople decides who
 * is shown every 3 seconds from the crowd level, the opening hours and each person's leave time.
 * It then calls the club's sub-updates in a fixed order, turns idle people to face their targets
 * and picks speech lines from shared cooldowns. PoseClubPeople assigns clips to queued people and
 * poses each visible person near the camera, hiding anyone whose skeleton has drifted from its
 * body. AttachHandProp and AttachSkateboard build prop objects that later updates read through
 * person fields and the skaterBoard and skater fields.
 */
using MelonLoader;
using UnityEngine;
using System.Collections.Generic;
using System.Text;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        // Stick a prop from the game's resources to a person's hand.
        private void AttachHandProp(ClubPerson p, string path)
        {
            // Without a hand point nothing is created at all.
            if (p.handPoint == null) return;
            // A failed or empty load is swallowed and leaves src null, so the method quietly does
            // nothing.
            GameObject src = null; try { src = Resources.Load<GameObject>(path); } catch { }
            if (src == null) return;
            // The holder starts inactive, so the copy made under it stays inactive in the
            // hierarchy while its scripts, lights and physics are stripped; it is switched on only
            // at the end.
            GameObject holder = new GameObject("PropHolder"); holder.SetActive(false);
            GameObject model = Object.Instantiate(src, holder.transform);
            model.transform.localPosition = Vector3.zero; model.transform.localRotation = Quaternion.identity; model.transform.localScale = Vector3.one;
            StripScripts(model);
            foreach (var l in model.GetComponentsInChildren<Light>(true)) if (l != null) Object.DestroyImmediate(l.gameObject);
            StripPhysicsAndEffects(model);
            foreach (var lod in model.GetComponentsInChildren<LODGroup>(true)) if (lod != null) Object.DestroyImmediate(lod); // keep only the LOD0 mesh
            // Renderer names are upper-cased first, so "Cig_lod1" becomes "CIG_LOD1" and is
            // hidden.
            foreach (var rrend in model.GetComponentsInChildren<Renderer>(true)) { string an = rrend.name.ToUpperInvariant(); if (an.Contains("LOD1") || an.Contains("LOD2")) rrend.gameObject.SetActive(false); }
            // The search includes the model itself and stops at the first Transform with either
            // name.
            Transform align = null; foreach (var t in model.GetComponentsInChildren<Transform>(true)) if (t.name == "Alignment" || t.name == "Alignment Point") { align = t; break; }
            Transform proj = model.transform;
            // The rotation is applied first because align is a child of proj and moves with it;
            // the position step then reads align's new world position, so align ends exactly on
            // the hand point.
            if (align != null) { proj.rotation = p.handPoint.rotation * Quaternion.Inverse(align.rotation) * proj.rotation; proj.position = p.handPoint.position - align.position + proj.position; }
            else proj.position = p.handPoint.position; // no alignment point: sit it in the palm
            // park the WORLD pose while the holder reparents, or it jumps to wherever that parent sits
            Vector3 wp = proj.position; Quaternion wr = proj.rotation; Vector3 ws = proj.lossyScale;
            // worldPositionStays is false, so the holder takes its local values under the hand and
            // is then zeroed onto it.
            holder.transform.SetParent(p.handPoint, false);
            holder.transform.localPosition = Vector3.zero; holder.transform.localRotation = Quaternion.identity;
            // The inverse of the hand's world scale cancels it, e.g. a hand scale of 0.5 gives the
            // holder a scale of 2.
            Vector3 hs = p.handPoint.lossyScale; holder.transform.localScale = new Vector3(1f / hs.x, 1f / hs.y, 1f / hs.z);
            // This restores the world pose recorded before reparenting, now relative to the hand.
            proj.position = wp; proj.rotation = wr;
            // Local scale is multiplied by the ratio of wanted to current world scale; if the
            // world scale was 1 and is now 0.8, each axis is multiplied by 1.25.
            Vector3 ps = proj.lossyScale; proj.localScale = Vector3.Scale(proj.localScale, new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z));
            // find the prop's smoke point and put the lip end at the opposite end of the handle
            Transform cig = null; foreach (var t in model.GetComponentsInChildren<Transform>(true)) if (t.name == "Smoke") { cig = t; break; }
            Transform lip = new GameObject("LipEnd").transform;
            lip.SetParent(proj, false);
            // With the Smoke point at local x = -0.05 the lip goes to x = 0.05; without a Smoke
            // point it sits at 0.045.
            lip.localPosition = cig != null ? new Vector3(-proj.InverseTransformPoint(cig.position).x, 0f, 0f) : new Vector3(0.045f, 0f, 0f); // only the component along the handle's length
            // The lip marker stays on the person for later updates to read.
            p.propLip = lip;
            holder.SetActive(true);
        }
        private void AttachSkateboard(ClubPerson p)
        {
            // The rig is made under the holder's parent at the holder's local position and kept
            // out of building merging.
            Transform rig = Group(p.holder.parent, "SkaterRig", p.holder.localPosition, 0f);
            building.DontMerge.Add(rig);
            CopyGameModel(rig, "skateboards/skateboard/skateboardvisual", Vector3.zero, 90f, 0f);
            // Only one skater and board are held; a second call replaces both fields.
            skaterBoard = rig;
            skater = p;
        }
        // Log the transforms between the hips and the club root, and what components the copy carries.
        private void LogDriftChain(ClubPerson p)
        {
            try
            {
                var chain = new StringBuilder("Nightclub: drift chain of " + p.sourceName + ": ");
                // The walk starts at the hips and stops before the holder's parent; if that parent
                // is not an ancestor, it goes up to the scene root.
                for (Transform t = p.hips; t != null && t != p.holder.parent; t = t.parent) chain.Append($"{t.name} lp=({t.localPosition.x:0.00},{t.localPosition.y:0.00},{t.localPosition.z:0.00}) ls={t.localScale.x:0.00} | ");
                LoggerInstance.Msg(chain.ToString());
                var counts = new Dictionary<string, int>();
                foreach (var k in p.holder.GetComponentsInChildren<Component>(true))
                {
                    // Null components and those Compat.As can cast to Transform are left out of
                    // the counts.
                    if (k == null || Compat.As<Transform>(k) != null) continue;
                    string type = k.GetType().Name;
                    // For a type not seen before, n stays 0, so its first count is 1.
                    counts.TryGetValue(type, out int n);
                    counts[type] = n + 1;
                }
                var parts = new StringBuilder("Nightclub: components in the copy of " + p.sourceName + ": ");
                foreach (var kv in counts) parts.Append(kv.Key + " x" + kv.Value + ", ");
                parts.Append($"| animator: enabled={p.an != null && p.an.enabled} useAnim={p.useAnim} rootMotion={p.an != null && p.an.applyRootMotion} anchorHips={p.anchorHips} clip={(p.clip != null ? p.clip.name : "-")}");
                LoggerInstance.Msg(parts.ToString());
            }
            catch (System.Exception e)
            {
                // Any failure only logs a warning, so this diagnostic never breaks the caller.
                LoggerInstance.Warning("Nightclub: drift chain: " + e.Message);
            }
        }
        private void UpdateClubPeople()
        {
            // UpdateClubOutside runs every frame, even when the current place is not the
            // nightclub.
            bool inClub = current != null && current.GameName == "Nightclub";
            UpdateClubOutside(inClub);
            if (!inClub || clubPeople.Count == 0) return;
            // Visibility is judged only once every 3 seconds.
            if (Time.time > nextClubCrowdCheck)
            {
                nextClubCrowdCheck = Time.time + 3f;
                float level = ClubCrowdLevel();
                bool closed = !current.IsOpenAt(ClockTime);
                // A negative clubClosingSince means not closing, so this branch runs once per
                // closing; each non-staff person gets a leave time 4 to 120 seconds ahead.
                if (closed && clubClosingSince < 0f)
                {
                    clubClosingSince = Time.time;
                    foreach (var p in clubPeople) if (!IsClubStaff(p)) p.leaveAt = Time.time + Random.Range(4f, 120f);
                    ClubClosingCall();
                }
                else if (!closed && clubClosingSince >= 0f)
                {
                    // Reopening ends closing mode and clears every leave time, staff included.
                    clubClosingSince = -1f;
                    foreach (var p in clubPeople) p.leaveAt = -1f;
                }
                foreach (var p in clubPeople)
                {
                    if (p.holder == null) continue;
                    GameObject body = p.holder.gameObject;
                    // 25 is 5 m squared; a person is flagged and logged only once, and only while
                    // active.
                    if (!p.broken && p.hips != null && body.activeInHierarchy && (p.hips.position - p.holder.position).sqrMagnitude > 25f)
                    {
                        p.broken = true;
                        LoggerInstance.Warning($"Nightclub: {p.sourceName} ({p.role}) - the skeleton is {(p.hips.position - p.holder.position).magnitude:0} m away from the body between frames - hidden.");
                        LogDriftChain(p);
                    }
                    // People in the "leaving" role keep their state and are left to other updates.
                    if (p.role == "leaving") continue;
                    // With minLevel 0.5 and a crowd level of 0.4 the person is hidden.
                    bool show = level >= p.minLevel && !p.broken;
                    if (show && ClubLateHours() && !IsClubStaff(p) && !IsWasted(p)) show = false;
                    if (show && p.leaveAt > 0f && Time.time >= p.leaveAt) show = false;
                    // nobody vanishes in front of the player, unless long overdue to leave
                    if (!show && body.activeSelf && SeenByPlayer(p) && !(p.leaveAt > 0f && Time.time > p.leaveAt + 90f)) show = true;
                    // If leaveAt was at t = 100, a visible person in view stays until t = 190;
                    // after that they can vanish even while seen.
                    if (body.activeSelf != show) body.SetActive(show);
                    // The drink's active state follows the body.
                    if (p.drink != null && p.drink.gameObject.activeSelf != body.activeSelf) p.drink.gameObject.SetActive(body.activeSelf);
                    // The board follows the show decision, not the body's final state.
                    if (p.role == "skater" && skaterBoard != null && skaterBoard.gameObject.activeSelf != show) skaterBoard.gameObject.SetActive(show);
                }
            }
            // Each sub-update is called every frame in this order, with its name passed to Crumb
            // just before the call.
            Crumb("UpdateClubClosing"); UpdateClubClosing();
            Crumb("UpdateSkater"); UpdateSkater();
            Crumb("UpdateClubDoors"); UpdateClubDoors();
            Crumb("UpdateToiletLine"); UpdateToiletLine();
            Crumb("UpdateClubArrivals"); UpdateClubArrivals();
            Crumb("UpdateClubDeals"); UpdateClubDeals();
            Crumb("UpdateBarWaiting"); UpdateBarWaiting();
            Crumb("UpdateBegging"); UpdateBegging();
            Crumb("UpdateFog"); UpdateFog();
            Crumb("UpdateLateHighs"); UpdateLateHighs();
            Crumb("UpdateQuietBars"); UpdateQuietBars();
            Crumb("UpdateMensRoom"); UpdateMensRoom();
            Crumb("UpdateClubOrder"); UpdateClubOrder();
            float dt = Time.deltaTime;
            foreach (var p in clubPeople)
            {
                // A NaN faceYaw means there is nothing to face; people walking a path or not
                // active are skipped.
                if (float.IsNaN(p.faceYaw) || p.path.Count > 0 || p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
                // These roles and mensVisitor are never turned by TurnToFace here.
                if (p.role == "arrival" || p.role == "waiter" || p.role == "menswc" || p.role == "skater" || p == mensVisitor) continue;
                TurnToFace(p, dt);
            }
            Crumb("UpdateClubPeople/chatter");
            // The fan spins at 160 degrees per second about its z axis.
            if (smokeFan != null) smokeFan.localRotation = Quaternion.Euler(0f, 0f, Time.time * 160f);
            // At most one chatter line is chosen every 3.5 to 7 seconds.
            if (Time.time > nextClubChatter)
            {
                nextClubChatter = Time.time + Random.Range(3.5f, 7f);
                // Without a main camera, distances are measured from the world origin.
                Vector3 camPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                var near = new List<ClubPerson>();
                // A candidate must be active, not a bouncer, past their own cooldown and within 9
                // m of the camera.
                foreach (var p in clubPeople) if (p.holder != null && p.holder.gameObject.activeInHierarchy && p.role != "bouncer" && Time.time > p.nextLine && Vector3.Distance(camPos, p.holder.position) < 9f) near.Add(p);
                near.RemoveAll(q => q.lookAt != null && q.lookAt.name.StartsWith("SmokeGroup"));
                near.RemoveAll(q => q.role == "waiter" && q.ts == 0);
                near.RemoveAll(q => q.waitingDrink || q == beggar);
                if (near.Count > 0)
                {
                    ClubPerson who = near[Random.Range(0, near.Count)];
                    // Dancers with move 2 use TripLines while tripping and WallLines otherwise; a
                    // role not listed gets null, so nobody speaks this round even though the timer
                    // has moved on.
                    string[] lines = who.role == "dancer" && who.move == 2 ? (who.tripping ? TripLines : WallLines)
                        : who.role == "dancer" ? DancerLines
                        : who.role == "smoker" || who.role == "talker" ? SmokeTalk
                        : who.role == "waiter" ? QueueLines
                        : who.role == "watcher" || who.role == "skater" ? RampLines
                        : who.role == "rampsitter" ? RampSitLines
                        : who.role == "dj" ? DjLines
                        : who.role == "drinker" || who.role == "barsitter" ? DrinkerLines
                        : who.role == "hugger" ? HuggerLines
                        : null;
                    if (lines != null)
                    {
                        Say(who.speech, lines[Random.Range(0, lines.Length)], 4.5f);
                        who.talkUntil = Time.time + 4.5f;
                        if (lines == SmokeTalk) smokeConvoQuietUntil = Time.time + 6f;
                        // someone else in the same smoking group answers a moment later
                        if (lines == SmokeTalk && who.lookAt != null && Random.value < 0.6f)
                        {
                            // With a 60% chance, the first other active person facing the same
                            // lookAt who is not talking is set to reply 2.6 seconds later; only
                            // one reply can be pending, and a new one replaces it.
                            foreach (var o in clubPeople) if (o != who && o.lookAt == who.lookAt && o.speech != null && o.holder != null && o.holder.gameObject.activeInHierarchy && Time.time > o.talkUntil) { smokeReplyBy = o; smokeReplyAt = Time.time + 2.6f; break; }
                        }
                        // Tripping people get a shorter cooldown, 9 to 16 seconds instead of 14 to
                        // 30.
                        who.nextLine = Time.time + (who.tripping ? Random.Range(9f, 16f) : Random.Range(14f, 30f));
                    }
                }
            }
            UpdateSmokeRoomTalk();
            UpdateToiletLineTalk();
            // The pending reply fires once, then the slot is cleared; talkUntil and nextLine are
            // set even if the replier has no speech.
            if (smokeReplyBy != null && Time.time > smokeReplyAt)
            {
                if (smokeReplyBy.speech != null) Say(smokeReplyBy.speech, SmokeReplies[Random.Range(0, SmokeReplies.Length)], 3.5f);
                smokeReplyBy.talkUntil = Time.time + 3.5f;
                smokeReplyBy.nextLine = Time.time + Random.Range(10f, 20f);
                smokeReplyBy = null;
            }
            foreach (var p in clubPeople)
            {
                // Walltalkers share the wallStory and wallLine cursor, so several of them carry on
                // the same story between them.
                if (p.role != "walltalker" || p.speech == null || p.holder == null || !p.holder.gameObject.activeInHierarchy || Time.time < p.nextLine) continue;
                Vector3 camPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                if (Vector3.Distance(camPos, p.holder.position) > 9f) continue;
                string[] story = WallStories[wallStory % WallStories.Length];
                string line = story[wallLine];
                Say(p.speech, line, 3.5f);
                p.talkUntil = Time.time + 3.5f;
                wallLine++;
                // A 40-character line waits 4.2 + 2 = 6.2 seconds before the next; the last line
                // of a story moves on to the next story, wrapping by modulo, after a 12 to 18
                // second pause.
                if (wallLine >= story.Length) { wallLine = 0; wallStory++; p.nextLine = Time.time + Random.Range(12f, 18f); }
                else p.nextLine = Time.time + 4.2f + line.Length * 0.05f;
            }
            foreach (var p in clubPeople)
            {
                if (!p.faza || p.speech == null || p.holder == null || !p.holder.gameObject.activeInHierarchy || Time.time < p.nextLine) continue;
                // A faza person waits while any smoke-room bubble is still showing.
                if (Time.time < smokeRoomBubbleUntil) continue;
                Vector3 camPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                if (Vector3.Distance(camPos, p.holder.position) > 7f) continue;
                string line = FazaLines[Random.Range(0, FazaLines.Length)];
                Say(p.speech, line, 3.5f);
                p.talkUntil = Time.time + 3.5f;
                // The bubble end is the later of smokeNextAt and this bubble's time plus 0.35
                // seconds; smokeNextAt copies it, so other smoke-room talk waits too.
                smokeRoomBubbleUntil = Mathf.Max(smokeNextAt, Time.time + BubbleSeconds(line, 3.5f) + 0.35f);
                smokeNextAt = smokeRoomBubbleUntil;
                p.nextLine = Time.time + Random.Range(7f, 12f);
            }
            ClubPerson sleeper = FindClubRole("sleeper");
            if (sleeper != null && sleeper.speech != null && sleeper.holder.gameObject.activeInHierarchy && Time.time > sleeper.nextLine)
            {
                Say(sleeper.speech, Random.value < 0.7f ? "zZZZ..." : "zZzZZz... *snort* ...zZZZ", 3.5f);
                sleeper.nextLine = Time.time + Random.Range(26f, 34f);
            }
            ClubPerson bouncer = FindClubRole("bouncer");
            if (bouncer != null && Camera.main != null && Time.time > bouncer.nextLine && Vector3.Distance(Camera.main.transform.position, bouncer.holder.position) < 3.2f)
            {
                // A greeting is used only within 15 seconds of entering; clearing clubEnteredAt
                // afterwards limits it to one greeting per entry.
                bool justIn = clubEnteredAt > 0f && Time.time - clubEnteredAt < 15f;
                Say(bouncer.speech, justIn ? BouncerGreet[Random.Range(0, BouncerGreet.Length)] : BouncerIdle[Random.Range(0, BouncerIdle.Length)], 5f);
                bouncer.nextLine = Time.time + (justIn ? 25f : 40f);
                clubEnteredAt = -1f;
            }
        }
        // The person with this role nearest the camera.
        private ClubPerson FindClubRole(string role)
        {
            ClubPerson best = null;
            float bestSq = float.MaxValue;
            // Inactive people still count, and the result is null when nobody has the role.
            Vector3 camPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            foreach (var p in clubPeople)
            {
                if (p.role != role || p.holder == null) continue;
                float sq = (p.holder.position - camPos).sqrMagnitude;
                // The strict comparison keeps the first person found when distances are equal.
                if (sq < bestSq) { bestSq = sq; best = p; }
            }
            return best;
        }
        private void ClubStaffSays(string role, string text, float seconds)
        {
            ClubPerson p = FindClubRole(role);
            // If nobody has the role or the person has no speech, nothing is said.
            if (p != null && p.speech != null) Say(p.speech, text, seconds);
        }
        private void OnEnterClub()
        {
            clubEnteredAt = Time.time;
            // The inside music takes up the current track (a drop outside changes only the bass),
            // with the hour rule of BuildClubMusic.
            if (clubMusic != null)
            {
                // If the hour's hardness does not match the current track, the track becomes 4 in
                // a hard hour and 0 otherwise.
                if (ClubHardHour() != TechnoTrack.IsHard(clubTrack)) clubTrack = ClubHardHour() ? 4 : 0;
                // The music restarts only when the clip actually changes, so a matching track
                // keeps playing.
                if (clubMusic.clip != TechnoClip(clubTrack)) { clubMusic.clip = TechnoClip(clubTrack); clubMusic.Play(); }
            }
            ClubPerson bouncer = FindClubRole("bouncer");
            // The bouncer becomes ready 0.6 seconds after entry, while clubEnteredAt still selects
            // the greeting.
            if (bouncer != null) bouncer.nextLine = Time.time + 0.6f;
        }
        private void PoseClubPeople()
        {
            // The seed comes from the queue size, e.g. 5 queued gives seed 38, so the same count
            // always gives the same clip choices; the queue is then emptied.
            if (assignQueue.Count > 0) { System.Random ar = new System.Random(assignQueue.Count * 7 + 3); foreach (var k in assignQueue) if (k != null) AssignClubClip(k, ar); assignQueue.Clear(); }
            // The queue outside is posed only when no place is current and its root is active.
            if (current == null && clubQueueRoot != null && clubQueueRoot.gameObject.activeInHierarchy) PoseQueue();
            if (current == null || current.GameName != "Nightclub" || clubPeople.Count == 0) return;
            float beat = ClubBeat();
            float now = Time.time;
            Vector3 camPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            foreach (var p in clubPeople)
            {
                if (p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
                // Without a humanoid animator or a chest bone, the person is hidden and marked
                // broken for good, with a single warning.
                if (p.an == null || !p.an.isHuman || p.chest == null) { if (!p.problemLogged) { p.problemLogged = true; LoggerInstance.Warning($"Nightclub: {p.sourceName} ({p.role}) can't be posed - hidden."); } p.broken = true; p.holder.gameObject.SetActive(false); continue; }
                if ((p.holder.position - camPos).sqrMagnitude > 35f * 35f) continue; // far away nothing reads as wrong
                // a skeleton far from its body is hidden rather than posed
                if (p.hips != null && (p.hips.position - p.holder.position).sqrMagnitude > 10f * 10f) { if (!p.problemLogged) { p.problemLogged = true; LoggerInstance.Warning($"Nightclub: {p.sourceName} ({p.role}) - the skeleton drifts away from the body - hidden."); } p.broken = true; p.holder.gameObject.SetActive(false); continue; }
                // crumbPerson names whoever is being posed, as context for the calls below.
                crumbPerson = p.sourceName + " (" + p.role + ", ts " + p.ts + ")";
                try
                {
                    // The seat is checked once per person, after checkAt, for hip-anchored clips.
                    if (p.anchorHips && !p.seatChecked && now > p.checkAt) CheckSeat(p); // seat a while into the clip, when the pose has begun
                    // Drift is checked again after sampling, because the clip may have moved the
                    // hips.
                    if (p.clip != null) { Crumb("SampleClubPerson"); SampleClubPerson(p, now); Crumb("ClubExtras"); ClubExtras(p, beat, now, camPos); NpcDrink(p); NpcPromptMove(p);
                        if (p.hips != null && (p.hips.position - p.holder.position).sqrMagnitude > 10f * 10f) { if (!p.problemLogged) { p.problemLogged = true; LoggerInstance.Warning($"Nightclub: {p.sourceName} ({p.role}) - the skeleton drifts away from the body ({(p.hips.position - p.holder.position).magnitude:0} m) - hidden."); } p.broken = true; p.holder.gameObject.SetActive(false); continue; }
                    }
                    else { ResetPose(p); PoseClubPerson(p, beat, now, camPos); NpcDrink(p); RememberPose(p); }
                }
                catch (System.Exception e)
                {
                    // A failure is logged only once per person; the person is not hidden or marked
                    // broken, so posing is tried again next frame.
                    if (!p.problemLogged) { p.problemLogged = true; LoggerInstance.Warning($"Nightclub: posing {p.sourceName} ({p.role}) failed: {e.Message}"); }
                }
            }
        }
    }
}
