/*
 * Fills the nightclub interior under root r with copies of town NPCs and chooses their animations.
 * BuildClubPeople resets the club state, prepares look sources if there are none yet, then places
 * each group in turn: bouncer, staff, dancers at seeded random floor spots, drinkers, watchers,
 * sitters, talkers, the toilet line, smokers, the skater and the sleeper, adjusting each person
 * after AddClubPerson returns. PrepareClubLooks gathers the non-police NPCs into a fixed shuffled
 * order and loads the game's animation clips from the first usable avatar into the shared
 * clubClips table. When AssignClubClip runs for a person, it maps that person's role and move to
 * clip names and prepares the Animator. On its first usable person it also checks whether sampling
 * clips moves bones; if not, the shared clubSampleState stops clips for that person and every
 * later one.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using MelonLoader;

namespace SyroNor;

public partial class Core : MelonMod
{
    // Rebuilds the club's people when the interior is built.
    void BuildClubPeople(Transform r)
    {
        clubPeople.Clear();
        shadesInside = 0;
        // Range(0, 2) on ints returns 0 or 1, so 2 or 3 town looks are left.
        townLooksLeft = 2 + UnityEngine.Random.Range(0, 2);
        // A cached wear catalog with no entry whose Lc form contains "tie" is discarded rather
        // than reused.
        if (wearCatalog != null && !wearCatalog.Exists(w => Lc(w).Contains("tie"))) wearCatalog = null;
        clubBuilding = building;
        if (clubLookSources.Count == 0) PrepareClubLooks();
        // If no NPC qualified even after preparing, the build stops before anyone is placed and
        // before clubInsideRoot is set.
        if (clubLookSources.Count == 0) { LoggerInstance.Warning("Nightclub: no NPCs found to copy looks from."); return; }

        NPC bruce = FindNpcLook(new[] { "Bruce", "Keith", "Jack", "Frank", "Harold", "Ray", "Hank" }, null);
        if (bruce != null) clubLookSources.Remove(bruce);   // Bouncer gets a distinctive suit, not someone else's

        // Bouncer standing in the doorway
        var bouncer = AddClubPerson(r, "bouncer", new Vector3(1.55f, 0f, 2.2f), -90f, 0f,
            "bouncer", 0.45f, 1.04f, forced: bruce);
        // AddClubPerson can return null, so every result below is null-checked before it is
        // changed.
        if (bouncer != null) LoggerInstance.Msg("Nightclub: the bouncer looks like " + bouncer.sourceName + ".");

        AddClubPerson(r, "cloak", new Vector3(-3.6f, 0f, 2.6f), 90f, 0f, "elegant", 0.30f);
        AddClubPerson(r, "bar", new Vector3(-10.27f, 0f, 9.6f), 90f, 0f, "alt", 0.2f);      // End of counter L
        AddClubPerson(r, "bar", new Vector3(-10.27f, 0f, 11.9f), 90f, 0f, "elegant", 0.10f);  // In the middle of the L-shaped bar
        AddClubPerson(r, "dj", new Vector3(-2f, 0.45f, 17.32f), 180f, 0f, "alt", 0.30f);

        // Dancers: random floor spots, Z ≥ 7.6.
        var spots = new System.Random(77);
        // Fixed seeds give the same layout on every build: spots drives positions, yaw, move and
        // phase, while rnd only feeds PickPromptDance.
        var rnd = new System.Random(91);
        var grid = new List<Vector3>();
        // At most 10 spots from at most 400 tries, with X in [-6.5, 2.5) and Z in [7.6, 14.4).
        for (int att = 0; att < 400 && grid.Count < 10; att++)
        {
            var p = new Vector3(-6.5f + (float)spots.NextDouble() * 9f, 0f, 7.6f + (float)spots.NextDouble() * 6.8f);
            // Skips the box x in (-4.1, 0.1), z in (9, 12), which holds the two jukebox dancers
            // placed at x -3.2 and -0.8, z 10.5.
            if (Mathf.Abs(p.x + 2f) < 2.1f && Mathf.Abs(p.z - 10.5f) < 1.5f) continue;
            bool ok = true;
            // 1.21 is 1.1 squared, so any two floor dancers stand at least 1.1 m apart.
            foreach (var q in grid) if ((q - p).sqrMagnitude < 1.21f) { ok = false; break; }
            if (ok) grid.Add(p);
        }
        string[] dressPool = { "alt", "rave", "elegant", "alt", "rave" };
        // The priest takes the first spot with z in (9, 12.5]; with none, priestIdx is -1 and no
        // priest look is fetched.
        int priestIdx = grid.FindIndex(v => v.z > 9f && v.z <= 12.5f);
        var priest = priestIdx >= 0 ? PriestLook() : null;
        bool promptDancer = false;
        for (int i = 0; i < grid.Count; i++)
        {
            // Mostly facing forward within ±25°, about a quarter turned around.
            float yaw = ((float)spots.NextDouble() * 50f - 25f) + (spots.NextDouble() < 0.25 ? 180f : 0f);
            bool asPriest = i == priestIdx && priest != null;
            // The fifth argument rises with the index: with 10 spots, i = 5 gives 0.05 + 0.95 * 5
            // / 10 = 0.525, while the priest uses 0. Dress styles cycle through dressPool.
            var d = AddClubPerson(r, "dancer", grid[i], yaw, asPriest ? 0f : 0.05f + 0.95f * i / grid.Count, asPriest ? "priest" : dressPool[i % dressPool.Length],
                asPriest ? 0.30f : (float)spots.NextDouble() * 0.7f,
                1f, forced: asPriest ? priest : null);
            if (d != null)
            {
                // Spots past z 13.2 get move 9 (silly dancing in AssignClubClip); the rest draw 0,
                // 1 or 3 (house, shuffling, slower house).
                d.move = grid[i].z > 13.2f ? 9 : new[] { 0, 1, 3 }[spots.Next(3)];
                d.phase = (float)spots.NextDouble() * 0.3f;
            }
            if (d != null && asPriest)
            {
                // Move 10 is the shuffle with an occasional silly dance in AssignClubClip.
                d.move = 10; priestInside = true;
            }
            PickPromptDance(d, rnd);
            // One hip-hop dancer: not the priest and not a silly dancer.
            if (!promptDancer && d != null && !asPriest && d.move != 9)
            {
                d.pmKind = 1; d.pmFile = HipHopClip; promptDancer = true;
            }
        }

        // Dancers by the jukebox
        for (int i = 0; i < 2; i++)
        {
            // The pair face each other across the gap left in the floor grid, at yaw 90 and -90.
            var d = AddClubPerson(r, "dancer", new Vector3(i == 0 ? -3.2f : -0.8f, 0f, 10.5f), i == 0 ? 90f : -90f, 0.30f, "rave", 0.50f);
            if (d != null) { d.move = 0; d.pmKind = 2; d.pmFile = HyBboyClips[i]; }
        }
        foreach (float dx in new[] { -4.65f, 0.65f })
        {
            // Raised to 0.45 like the DJ and just behind the DJ at z 17.32; yaw turns each 18°
            // inward: -4.65 gives 162°, 0.65 gives 198°.
            var d = AddClubPerson(r, "dancer", new Vector3(dx, 0.45f, 17.85f), 180f + (dx < -2f ? -18f : 18f), 0f, "rave", 0.3f);
            if (d != null) { d.move = dx < -2f ? 0 : 3; d.phase = dx < -2f ? 0.1f : 0.6f; }
        }

        // Drinkers standing around with cups.
        foreach (var d in new[] {
            AddClubPerson(r, "drinker", new Vector3(-8.55f, 0f, 14.6f), -90f, 0.35f, "elegant", 0.5f),
            AddClubPerson(r, "drinker", new Vector3(-8.55f, 0f, 7.1f), -90f, 0.55f, "alt", 0.3f),
        }) if (d != null) { d.phase = UnityEngine.Random.value; if (d.holder != null && d.holder.localPosition.z < 10f) MakeWaiting(d, false); else GiveDrink(d, d.style == "elegant" ? 2 : 0); }

        // Standing watchers facing the DJ.
        var rng2 = new System.Random(505);
        var stand = new List<Vector3>();
        for (int att = 0; att < 200 && stand.Count < 2; att++)
        {
            float px = -6.6f + (float)rng2.NextDouble() * 9.4f;
            // Keeps watchers out of the central band x in (-1.8, 1.8).
            if (px > -1.8f && px < 1.8f) continue;
            var p = new Vector3(px, 0f, 5.35f + (float)rng2.NextDouble() * 0.55f);
            bool ok = true;
            // Watchers stay at least 0.75 m apart along X.
            foreach (var q in stand) if (Mathf.Abs(q.x - p.x) < 0.75f) { ok = false; break; }
            if (!ok) continue;
            stand.Add(p);
            // Aims at (-2, 17.6) near the DJ, with ±8° jitter; from (-6, 5.5) the base yaw is
            // atan2(4, 12.1), about 18°.
            float yaw = Mathf.Atan2(-2f - p.x, 17.6f - p.z) * Mathf.Rad2Deg + (float)rng2.NextDouble() * 16f - 8f;
            // stand.Count is already 1 or 2 here, so the levels are 0.25 and 0.40 and the styles
            // rave then elegant.
            var w = AddClubPerson(r, "dancer", p, yaw, 0.10f + 0.15f * stand.Count, dressPool[stand.Count % dressPool.Length], (float)rng2.NextDouble() * 0.6f);
            // Only the first watcher is tripping.
            if (w != null) { w.move = 2; w.phase = (float)rng2.NextDouble(); w.tripping = stand.Count == 1; }
        }

        // Ramp sitters
        var sB = AddSitter(r, new Vector3(6.00f, 1.3169999f, 6.9300003f), 180f, 0.20f, "rave");
        // Ramp sitters share a seat top of 1.312, 5 mm under the placement height of 1.317.
        if (sB != null) { sB.role = "rampsitter"; sB.phase = 5.82f; sB.seatTop = 1.3119999f; }
        var j1 = AddSitter(r, new Vector3(11.92f, 1.3169999f, 9.5f), -90f, 0.20f, "alt");
        if (j1 != null) { j1.role = "rampsitter"; j1.phase = 6.27f; j1.casualSit = false; j1.seatTop = 1.3119999f; j1.seatEdgeTop = RampCopingTop; }
        foreach (float sz in new[] { 9.25f, 9.75f })
        {
            var j2 = AddSitter(r, new Vector3(6.2800007f, 1.3169999f, sz), 90f, 0.20f, sz < 9.4f ? "alt" : "rave");
            // Phase reuses the z value; only the z 9.25 sitter gets a drink.
            if (j2 != null) { j2.role = "rampsitter"; j2.phase = sz; j2.casualSit = false; j2.seatTop = 1.3119999f; j2.seatEdgeTop = RampCopingTop; if (sz < 9.4f) GiveDrink(j2, 0); }
        }
        // Bar stool sitters
        foreach (float bz in new[] { 9.4f, 12.2f })
        {
            var bs = AddSitter(r, new Vector3(-8.75f, 0.71f + 0.01f, bz), -90f, bz < 10f ? 0.25f : 0.45f, bz < 10f ? "alt" : "rave");
            // Stool seat height is tunable under "club.stool_seat_top", default 0.79; the lower
            // stool drinks, the other waits.
            if (bs != null) { bs.role = "barsitter"; bs.seatTop = Tune("club.stool_seat_top", 0.79f); if (bz < 10f) GiveDrink(bs, 0); else MakeWaiting(bs, true); }
        }

        // Mid table talk pairs: across from each other
        var talkMid = Group(r, "LoungeTalkMid", new Vector3(-8f, 1.6f, 17.85f), 0f);
        // The two stand 0.9 m apart along Z and both look at the mid point at height 1.6.
        TalkPair(r, new Vector3(-8f, 0f, 17.4f), new Vector3(-8f, 0f, 18.3f), talkMid, 0.45f, "elegant", "rave");

        // Toilet line
        toiletLine.Clear();
        // Three queuers at ToiletSlot 0 to 2; toiletLine keeps them in slot order.
        for (int i = 0; i < 3; i++)
        {
            var tc = AddClubPerson(r, "waiter", ToiletSlot(i), 180f, i < 2 ? 0.30f : 0.6f, i % 2 == 0 ? "rave" : "alt", 0.2f + i * 0.1f);
            // yawNow is set to the 180° placement yaw.
            if (tc != null) { tc.yawNow = 180f; toiletLine.Add(tc); }
        }

        // Two smoking groups
        var smoke1 = Group(r, "SmokeGroup1", new Vector3(8.10f, 1.6f, 15.8f), 0f);
        var smoke2 = Group(r, "SmokeGroup2", new Vector3(10.3f, 1.6f, 15.25f), 0f);
        SmokeGroup(r, smoke1, 3, 0.6f, 0.15f, new[] { "alt", "rave", "elegant" });
        SmokeGroup(r, smoke2, 3, 0.58f, 0.30f, new[] { "elegant", "alt", "rave" });

        // Skater
        skater = null;
        var sk = AddClubPerson(r, "skater", new Vector3(RampX, 0f, RampZ), 90f, 0.10f, "alt", weight: 0.1f);
        if (sk != null) { AttachSkateboard(sk); SkaterHelmet(sk); }

        // Sleeper on the couch
        var sleeper = AddSitter(r, new Vector3(-11.2f, 0.56f, 19.38f), 180f, 0f, "elegant");
        // The sleeper's role also widens its reserved radius in SeatTaken.
        if (sleeper != null) { sleeper.role = "sleeper"; sleeper.casualSit = false; sleeper.hipsTarget.y = 0.6f; sleeper.seatTop = 0.46f; CloseEyesOf(sleeper.look); }

        var tg = AddClubPerson(r, "hugger", new Vector3(3.6f, 0f, 14.95f), 0f, 0f, "rave", 0.2f);
        if (tg != null) { tg.speed = 0.75f; }

        // Couch sitters
        GiveDrink(AddSitter(r, new Vector3(-9f, 0.5f, 19.5f), 180f, 0.75f, "rave"), 1);
        AddSitter(r, new Vector3(-12.5f, 0.5f, 16.2f), 90f, 0.60f, "alt");

        var uuu = AddSitter(r, new Vector3(10.70f, 0.5f, 19.5f), 180f, 0.35f, "alt");
        GiveDrink(uuu, 2);
        // Speech timers are staggered after the build: bouncer 2 s, wall talker 5 s, this sitter 6
        // s.
        if (uuu != null) { uuu.faza = true; uuu.nextLine = Time.time + 6f; }
        AddSitter(r, new Vector3(12.5f, 0.5f, 17.4f), -90f, 0.55f, "elegant");

        // Watchers by the ramp table
        AddClubPerson(r, "watcher", new Vector3(12.25f, 1.3f, 7.6f), -90f, 0.25f, "rave", 0.2f);
        GiveDrink(AddClubPerson(r, "watcher", RampTableSpots[1], RampTableYaw[1], 0.50f, "alt", 0.4f), 0);
        AddClubPerson(r, "watcher", RampTableSpots[0], RampTableYaw[0], 0.35f, "alt", 0.3f);

        // Wall talker in the corridor
        var ww = AddClubPerson(r, "walltalker", new Vector3(12.58f, 0f, 12.45f), 90f, 0.2f, "alt", 0.35f);
        if (ww != null) ww.nextLine = Time.time + 5f;

        // The root is recorded only after everyone is added, and duplicates are removed before
        // counting.
        clubInsideRoot = r;
        ClubFlowRemoveInsideDuplicates();
        var distinct = clubPeople.Count;
        // Looks come from at most as many NPCs as there are sources, hence the Min.
        LoggerInstance.Msg($"Nightclub: {distinct} people inside (looks copied from {Mathf.Min(distinct, clubLookSources.Count)} different NPCs).");
        if (bouncer != null) bouncer.nextLine = Time.time + 2f;
    }

    // True if an active seated person is already near this spot.
    bool SeatTaken(Vector3 world)
    {
        foreach (var p in clubPeople)
        {
            // Only active, anchored sitters hold a seat; in this code AddSitter is what sets
            // anchorHips.
            if (p.holder == null || !p.holder.gameObject.activeInHierarchy || !p.anchorHips) continue;
            // The distance is measured flat, with height ignored.
            var d = p.holder.position - world; d.y = 0f;
            float rr = p.role == "sleeper" ? 1.15f : 0.55f;   // sleeper takes more room
            // A spot 0.6 m from a sleeper counts as taken, but 0.6 m from a normal sitter it does
            // not.
            if (d.sqrMagnitude < rr * rr) return true;
        }
        return false;
    }

    // A seated person in the nightclub.
    ClubPerson AddSitter(Transform r, Vector3 hips, float yaw, float minLevel, string style = null)
    {
        // The person stands on the floor under the hips; its weight is seeded from hips.x * 10, so
        // the two sitters at x 6.28 share one weight.
        var p = AddClubPerson(r, "sitter", new Vector3(hips.x, 0f, hips.z), yaw, minLevel, style, (float)new System.Random((int)(hips.x * 10f)).NextDouble() * 0.5f);
        if (p == null) return null;
        p.anchorHips = true;
        // sitterCount persists across calls, so the 1st, 5th, 9th sitter is casual; ramp sitters
        // later override it to false.
        p.casualSit = sitterCount++ % 4 == 0;   // 1/4 sit casually
        // The hips target sits 8 cm above the given point.
        p.hipsTarget = hips + new Vector3(0f, 0.08f, 0f);
        return p;
    }

    // Pair that faces each other at a table and speaks
    void TalkPair(Transform r, Vector3 a, Vector3 b, Transform mid, float minLevel, string styleA, string styleB)
    {
        // Each faces the other: for a (-8, 17.4) and b (-8, 18.3), pa gets yaw 0 and pb yaw 180.
        var pa = AddClubPerson(r, "talker", a, Yaw(b - a), minLevel, styleA, 0.3f);
        var pb = AddClubPerson(r, "talker", b, Yaw(a - b), minLevel, styleB, 0.2f);
        if (pa != null) pa.lookAt = mid;
        if (pb != null) pb.lookAt = mid;
    }

    // A circle of smokers and talkers around a group point.
    void SmokeGroup(Transform r, Transform mid, int n, float radius, float minLevel, string[] styles)
    {
        for (int i = 0; i < n; i++)
        {
            // With n = 3 the angles are 0.4, 2.49 and 4.59 rad, so the ring is rotated off the
            // axes.
            float ang = i * Mathf.PI * 2f / n + 0.4f;
            var pos = new Vector3(mid.localPosition.x + Mathf.Cos(ang) * radius, 0f, mid.localPosition.z + Mathf.Sin(ang) * radius);
            var dir = new Vector3(mid.localPosition.x, 0f, mid.localPosition.z) - pos;
            // Even indices smoke and odd ones talk; each index adds 0.12 to the level and 0.1 to
            // the weight.
            var p = AddClubPerson(r, i % 2 == 0 ? "smoker" : "talker", pos, Yaw(dir), minLevel + i * 0.12f, styles[i % styles.Length], 0.15f + i * 0.1f);
            if (p == null) continue;
            p.lookAt = mid;
            p.phase = i * 2.3f;
            // The first smoker holds a joint and the others a cigarette.
            if (p.role == "smoker" && i == 0) { AttachHandProp(p, "avatar/equippables/joint"); SkinJoint(p); }
            else if (p.role == "smoker") AttachHandProp(p, "equippables/cigarette/cigarette_tp");
            if (p.role == "smoker" && i == 0) p.pmKind = 4;
            // Only the first smoker of the group named SmokeGroup2 is stoned.
            if (p.role == "smoker" && ((UnityEngine.Object)mid).name == "SmokeGroup2" && i == 0) { p.stoned = true; StonedEyesOf(p.look); }
            AddSmokeAsk(p);
        }
    }

    /// <summary>
    /// Yaw is measured from +Z toward +X in degrees: (1, 0, 0) gives 90, (0, 0, -1) gives 180.
    /// </summary>
    static float Yaw(Vector3 dir) => Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

    // Collects the town NPCs whose looks the club people copy, in a fixed shuffled order.
    void PrepareClubLooks()
    {
        clubLookSources.Clear();
        clubLookNext = 0;
        var npcs = UnityEngine.Object.FindObjectsOfType<NPC>();
        foreach (NPC npc in npcs)
        {
            // NPCs with no avatar or an empty first name are never used.
            if (npc == null || npc.Avatar == null || string.IsNullOrEmpty(SafeFirstName(npc))) continue;
            // Clips load from the first usable avatar before the police check, so an officer's
            // avatar can still supply them.
            if (clubClips.Count == 0) LoadClubClips(npc.Avatar);
            if (Compat.As<Il2CppScheduleOne.Police.PoliceOfficer>(npc) != null) continue;   // No police officers
            clubLookSources.Add(npc);
        }
        var rnd = new System.Random(2024);
        // Fisher-Yates shuffle with seed 2024: the same discovery order always gives the same look
        // order.
        for (int i = clubLookSources.Count - 1; i > 0; i--)
        {
            int j = rnd.Next(i + 1); (clubLookSources[i], clubLookSources[j]) = (clubLookSources[j], clubLookSources[i]);
        }
    }

    void LoadClubClips(Il2CppScheduleOne.AvatarFramework.Avatar avatar)
    {
        // Inactive children are searched too.
        var anim = avatar.GetComponentInChildren<Animator>(true);
        if (anim == null || anim.runtimeAnimatorController == null) return;
        foreach (var c in anim.runtimeAnimatorController.animationClips)
            if (c != null && !clubClips.ContainsKey(c.name)) clubClips[c.name] = c;
        LoggerInstance.Msg($"Nightclub: {clubClips.Count} animations of the game found (dancing: {(clubClips.ContainsKey("House Dancing") ? "yes" : "NO")}).");
        LoggerInstance.Msg("Nightclub: animation names: " + string.Join(", ", new List<string>(clubClips.Keys).ToArray()));
    }

    /// <summary>
    /// Returns null for a missing name, which is why callers chain fallbacks with ??.
    /// </summary>
    static AnimationClip ClubClip(string name) => clubClips.TryGetValue(name, out var c) ? c : null;

    void AssignClubClip(ClubPerson p, System.Random rnd)
    {
        switch (p.role)
        {
            case "dancer":
                if (p.move == 9) { p.clip = ClubClip("Silly Dancing"); p.speed = 1.05f; }
                else if (p.move == 0) p.clip = ClubClip("House Dancing");
                else if (p.move == 1) { p.clip = ClubClip("Shuffling"); p.speed = 0.9f; }
                else if (p.move == 2) p.clip = ClubClip("MaleIdle");
                else if (p.move == 10) // shuffling with an occasional silly dance
                { p.clip = ClubClip("Shuffling") ?? ClubClip("House Dancing"); p.speed = 1.15f; p.alt = ClubClip("Silly Dancing"); p.altEvery = 7f; }
                else { p.clip = ClubClip("House Dancing"); p.speed = 0.85f; }
                break;
            case "smoker": p.clip = ClubClip("Smoke"); p.speed = 0.7f + (float)rnd.NextDouble() * 0.22f; break;
            case "drinker": p.clip = ClubClip("MaleIdle"); p.alt = null; break;
            case "talker":
                string[] talks = { "ConversationGesture1", "ConversationGesture1", "Nod", "DisagreeWave", "Thumbs Up" };
                p.clip = ClubClip("MaleIdle");
                // The duplicate entry doubles the chance of ConversationGesture1.
                p.alt = ClubClip(talks[rnd.Next(talks.Length)]) ?? ClubClip("ConversationGesture1");
                p.altEvery = 5f + (float)rnd.NextDouble() * 4f;
                break;
            case "bar": p.clip = ClubClip("MaleIdle"); p.alt = null; break;
            case "dj": p.clip = ClubClip("Typing"); p.speed = 1.2f; break;
            case "watcher": p.clip = ClubClip("MaleIdle"); p.alt = ClubClip("Thumbs Up"); p.altEvery = 15f; break;
            case "walltalker": p.clip = ClubClip("MaleIdle"); p.alt = ClubClip("ConversationGesture1"); p.altEvery = 1f; break;
            case "sitter": case "sleeper": case "barsitter": case "rampsitter": p.clip = ClubClip("Sitting Idle"); if (p.role == "sleeper") p.speed = 0.4f; break;
            case "hugger": p.clip = ClubClip("House Dancing"); p.speed = 0.75f; break;
            case "skater": p.clip = ClubClip("Skateboard_Idle"); break;
            case "pisser": p.clip = ClubClip("Pissing") ?? ClubClip("NewPissing"); break;
            default: p.clip = ClubClip("MaleIdle"); break;
        }
        // Random start point so the people don't move in sync.
        if (p.clip == null) p.clip = ClubClip("MaleIdle");
        // Overwrites any phase already on the person with a value in [0, 10).
        p.phase = (float)rnd.NextDouble() * 10f;
        p.checkAt = Time.time + 2f;
        if (p.an != null)
        {
            // The Animator runs only when HasGameAnimator approves; root motion stays off so clips
            // cannot shift the person.
            p.useAnim = HasGameAnimator(p.an);
            p.an.enabled = p.useAnim;
            p.an.applyRootMotion = false;
            // The rest pose saved here is what TestClubSampling restores afterwards.
            p.anRestPos = p.an.transform.localPosition;
            p.anRestRot = p.an.transform.localRotation;
            // A pose handler is only made for a humanoid avatar; any exception leaves poseHandler
            // unset.
            try { if (p.an.avatar != null && p.an.isHuman) p.poseHandler = new HumanPoseHandler(p.an.avatar, p.an.transform); }
            catch { }
        }
        // State 0 means untested; the first person with the needed bones runs the test, and others
        // call it again until one does.
        if (clubSampleState == 0) TestClubSampling(p);
        if (clubSampleState < 0) { p.clip = null; p.alt = null; }   // sampling doesn't work: fall back to the simple poses
    }

    void TestClubSampling(ClubPerson p)
    {
        var clip = ClubClip("House Dancing") ?? p.clip;
        // Without these parts it returns with the state still 0, so a later person retries.
        if (p.an == null || clip == null || p.chest == null || p.rUp == null) return;
        var c0 = p.chest.localRotation; var r0 = p.rUp.localRotation;
        try
        {
            clip.SampleAnimation(p.an.gameObject, 0f);
            var qc0 = p.chest.localRotation; var qr0 = p.rUp.localRotation;
            clip.SampleAnimation(p.an.gameObject, clip.length * 0.5f);
            // Adds how far chest and upper arm turned between t = 0 and mid clip, plus from rest
            // to t = 0.
            float d = Quaternion.Angle(qc0, p.chest.localRotation) + Quaternion.Angle(qr0, p.rUp.localRotation)
                   + Quaternion.Angle(c0, qc0) + Quaternion.Angle(r0, qr0);   // bones moved: sampling works
            // A total above 0.5° marks sampling as working (1); otherwise -1.
            clubSampleState = d > 0.5f ? 1 : -1;
        }
        catch (Exception e) { clubSampleState = -1; LoggerInstance.Warning("Nightclub: sampling failed: " + e.Message); }
        p.an.transform.localPosition = p.anRestPos;   // sampling may move the root
        p.an.transform.localRotation = p.anRestRot;
        LoggerInstance.Msg("Nightclub: game animations on the people: " + (clubSampleState > 0 ? "yes" : "NO - using the simple poses"));
    }
}
