/*
 * Checks the club's people on each sample for bad poses, body parts inside colliders, paths that
 * cross colliders, stalls, mismatched animation states and people overlapping each other, then
 * turns the results into a report and a camera tour. QaSample is called once per sample and
 * updates the per-person records in qa and the qaSamples counter. FinishQa runs once at the end:
 * it sorts those records, writes them to disk and queues tour shots. The rest of the file defines
 * the Bud's Bar building and builds its room, materials, shell and front wall in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
namespace SyroNor;
public partial class Core : MelonMod
{
    // ============================================================
    //  AUTO-QA
    //  Checks the people in the nightclub on every sample and writes
    //    the problems it finds to SyroNor\Tour\qa_<date>.txt,
    //    with an example for every problem and where in the club it
    //    happened.
    // ============================================================
    class QaIssue { public int count; public string example; public float first, last; }
    /// <summary>
    /// Per-person QA state kept in qa across samples. lastPos and hasLast hold the holder position
    /// from the previous sample for the walk-through and stall tests, and issues maps each problem
    /// text to its tally.
    /// </summary>
    class QaPerson
    {
        public ClubPerson p;
        public Vector3 lastPos;
        public bool hasLast;
        /// <summary>
        /// -1 means no stall is being timed; otherwise it holds the Time.time at which the person
        /// stopped covering ground.
        /// </summary>
        public float stillSince = -1f;
        public System.Collections.Generic.Dictionary<string, QaIssue> issues =
            new System.Collections.Generic.Dictionary<string, QaIssue>();
    }

    // colliders a sample ignores: zones, click targets and the player
    static bool QaIgnore(Collider c)
    {
        // A null collider counts as ignored, so the callers skip it instead of reporting it.
        if (c == null) return true;
        string nm = c.name;
        // For example, the exit trigger named "ExitZone" ends with "Zone" and is skipped by this
        // name rule.
        if (nm.EndsWith("Zone") || nm == "OrderDrink" || nm.StartsWith("Click")) return true;
        // The root's name is tested as well, so every collider anywhere under a matching root
        // object is ignored.
        Transform root = c.transform.root;
        if (root != null && (root.name.Contains("Player") || root.name.StartsWith("Local")
            || root.name.Contains("(7656"))) return true;
        try
        {
            // Any exception from the player lookup is swallowed, and the collider is then treated
            // as a normal obstacle.
            if (Player.Local != null && c.transform.IsChildOf(Player.Local.transform)) return true;
        }
        catch { }
        return false;
    }

    // what does a point over a body part stand inside?
    static string Inside(Vector3 at, float r)
    {
        // The mask -1 covers every layer, and triggers are excluded, so only solid colliders
        // count.
        Collider[] hits = Physics.OverlapSphere(at, r, -1, QueryTriggerInteraction.Ignore);
        foreach (Collider c in hits)
        {
            if (QaIgnore(c)) continue;
            Transform t = c.transform;
            // Only the first non-ignored hit is reported, named as "parent/child" when it has a
            // parent. Null means the point is free.
            return t.parent != null ? t.parent.name + "/" + t.name : t.name;
        }
        return null;
    }

    // a line drawn through the air: does it go through something?
    static Collider QaLinecast(Vector3 a, Vector3 b)
    {
        // The ray runs exactly the length of a→b. RaycastAll does not sort its hits by distance,
        // so the returned collider is the first non-ignored one in array order, not necessarily
        // the nearest.
        foreach (RaycastHit h in Physics.RaycastAll(a, (b - a).normalized,
            (b - a).magnitude, -1, QueryTriggerInteraction.Ignore))
            if (!QaIgnore(h.collider)) return h.collider;
        return null;
    }

    /// <summary>
    /// qaSamples counts calls and is the denominator for the percentages in FinishQa.
    /// </summary>
    void QaSample()
    {
        qaSamples++;
        // People without an active holder, marked broken, or missing an or hips are left out of
        // both the per-person checks and the overlap test.
        List<ClubPerson> alive = new List<ClubPerson>();
        foreach (ClubPerson pp in clubPeople)
            if (pp.holder != null && pp.holder.gameObject.activeInHierarchy
                && !pp.broken && pp.an != null && pp.hips != null) alive.Add(pp);
        foreach (ClubPerson p in alive)
        {
            // The record is created on first sight, so stall timing and history start from that
            // sample.
            if (!qa.TryGetValue(p, out QaPerson q)) { q = new QaPerson { p = p }; qa[p] = q; }
            // Every height below is measured relative to the holder's y, not world zero.
            float floorY = p.holder.position.y;
            string inside;
            // Seated and lying people are exempt from the foot and standing-hip checks, and seated
            // people are also exempt from the hips-inside test.
            bool seated = p.anchorHips || p.role == "sitter" || p.role == "barsitter"
                || p.role == "rampsitter" || p.role == "sleeper";
            bool lying = p.role == "sleeper"
                || p.role == "skater" || p.role == "sleeper" || p.role == "dj"
                || (p.overrideClip != null && p.overrideClip.name.StartsWith("Stand up"));
            // which state is the animator really in right now?
            string real = "?";
            // real stays "?" when none of the listed names match or the read throws. A "?"
            // disables the sit-state check and the expected-state check further down.
            try
            {
                AnimatorStateInfo st = p.an.GetCurrentAnimatorStateInfo(0);
                foreach (string nmm in new[] { "Standing", "Sitting", "Sitting Idle",
                    "Dancing", "Shuffling", "House Dancing", "Pissing", "FreeHandPissing",
                    "Vomiting", "Skate Idle", "Get Up (Back)" })
                    if (st.IsName(nmm)) { real = nmm; break; }
            }
            catch { }
            if (!seated && !lying && p.lFoot != null && p.rFoot != null)
            {
                // Example: the lower foot is 0.25 m above the holder. A dancer is within the 0.3 m
                // allowance, but any other role exceeds 0.18 m and is flagged "0.25 m up".
                float low = Mathf.Min(p.lFoot.position.y, p.rFoot.position.y) - floorY;
                if (low > (p.role == "dancer" ? 0.3f : 0.18f))
                    QaFlag(p, "feet floating above the floor", (low).ToString("F2") + " m up, state " + real);
                // A foot more than 7 cm below the floor is reported as a positive depth.
                if (low < -0.07f)
                    QaFlag(p, "feet in the floor", (-low).ToString("F2") + " m down, state " + real);
            }
            // the hips show this directly: a standing person must have them
            // about a metre above the floor. Lower and they are sitting /
            // crouching (an anchor that did not take), higher and they
            // float, even when nothing is under them in the sample.
            if (!seated && !lying)
            {
                // Example: a hipRise of 0.45 is flagged as sunk unless the state is Pissing or
                // Vomiting, and 1.40 is flagged as floating. Anything from 0.6 to 1.3 passes.
                float hipRise = p.hips.position.y - floorY;
                // When head or foot is missing, -9 is printed in its place.
                if (hipRise < 0.6f && real != "Pissing" && real != "Vomiting")
                    QaFlag(p, "hips too low for standing (sunk / crouched)",
                        "hips " + hipRise.ToString("F2") + " m (" + p.hips.name
                        + ", head " + (p.head != null ? p.head.position.y - floorY : -9f).ToString("F2")
                        + ", foot " + (p.lFoot != null ? p.lFoot.position.y - floorY : -9f).ToString("F2")
                        + ", holder y " + floorY.ToString("F2")
                        + ", anchor " + p.anchorHips + ", clip "
                        + (p.clip != null ? p.clip.name : "-") + "), state " + real);
                if (hipRise > 1.3f)
                    QaFlag(p, "hips too high (floating body)", "hips " + hipRise.ToString("F2") + " m, state " + real);
            }
            // Only people with anchorHips who are not waiters and whose ts is 0 are checked for
            // sitting.
            if (p.anchorHips && p.role != "waiter" && p.ts == 0)
            {
                // a person who is meant to sit must be in the Sitting state,
                // and there must really be a seat under their hips
                if (real != "Sitting" && real != "Sitting Idle" && real != "?"
                    && p.role != "sleeper")
                    QaFlag(p, "should sit but the animator isn't sitting", "state " + real);
                // The ray starts 5 cm above the hips and reaches 0.5 m down. QaIgnore is not
                // applied here, so any non-trigger collider in that span counts as the seat.
                if (!Physics.Raycast(p.hips.position + Vector3.up * 0.05f, Vector3.down,
                    out _, 0.5f, -1, QueryTriggerInteraction.Ignore))
                    QaFlag(p, "sits on nothing (no seat under the hips)",
                        "hips " + (p.hips.position.y - floorY).ToString("F2") + " m");
            }
            // The head probe sits 6 cm above the head bone with a 9 cm radius. The assignment
            // inside the condition keeps the hit name for the report.
            if (p.head != null && (inside = Inside(p.head.position + Vector3.up * 0.06f, 0.09f)) != null)
                QaFlag(p, "head inside an object", inside);
            if (p.chest != null && (inside = Inside(p.chest.position, 0.1f)) != null)
                QaFlag(p, "chest inside an object", inside);
            // Hips are only probed when not seated, since a seated hip rests on its seat collider.
            if (!seated && (inside = Inside(p.hips.position, 0.1f)) != null)
                QaFlag(p, "hips inside an object", inside);
            // Hands use a small 3.5 cm probe. A sleeper's hand touching a collider whose name
            // contains "Sofa" is allowed.
            foreach (Transform hand in new[] { p.lHand, p.rHand })
                if (hand != null && (inside = Inside(hand.position, 0.035f)) != null
                    && !(p.role == "sleeper" && inside.Contains("Sofa")))
                    QaFlag(p, "hand inside an object", inside
                        + (hand == p.lHand ? " (left)" : " (right)"));
            // arms: the elbow must be above the hand with the arm not
            // pointing sideways
            if (p.role != "dancer" && p.role != "skater" && p.role != "sleeper"
                && p.role != "hugger" && p.role != "dj")
                foreach (Transform[] arm in new[] { new[] { p.lUp, p.lLow }, new[] { p.rUp, p.rLow } })
                {
                    // dir points from the upper bone to the lower bone, and away is its angle from
                    // straight down: 0° when hanging, 90° when horizontal.
                    if (arm[0] == null || arm[1] == null) continue;
                    Vector3 dir = (arm[1].position - arm[0].position).normalized;
                    float away = Vector3.Angle(dir, Vector3.down);
                    // vomiting & co. lean the whole body; then the arms
                    // point away on purpose
                    if (real.Contains("Vomit")) continue;
                    // The dot test spares arms held more or less forward (within 60° of
                    // holder.forward). Example: an arm at 85° pointing straight sideways passes
                    // for the "bar" role (limit 88°) but is flagged "85 deg" for others (limit
                    // 80°).
                    if (away > (p.role == "bar" ? 88f : 80f) && Vector3.Dot(dir, p.holder.forward) < 0.5f)
                        QaFlag(p, "arm sticks out sideways", away.ToString("F0") + " deg from down, state "
                            + real);
                }
            // The test measures from 5 cm above the glass, but the printed distance omits that
            // offset, so the reported number can differ from the one tested.
            if (p.glass != null && p.glass.gameObject.activeSelf && p.lHandPoint != null
                && Vector3.Distance(p.glass.position + Vector3.up * 0.05f, p.lHandPoint.position) > 0.1f)
                QaFlag(p, "the glass is away from the hand",
                    Vector3.Distance(p.glass.position, p.lHandPoint.position).ToString("F2") + " m");
            // walked through: a line from where they were to where they are
            Vector3 here = p.holder.position;
            if (q.hasLast)
            {
                // The line runs 0.5 m above the floor and is only cast when the person moved more
                // than 5 cm (0.0025 = 0.05²), so standing jitter never casts.
                Vector3 a0 = q.lastPos + Vector3.up * 0.5f, b0 = here + Vector3.up * 0.5f;
                Collider hitThing = (b0 - a0).sqrMagnitude > 0.0025f ? QaLinecast(a0, b0) : null;
                if (hitThing != null)
                    QaFlag(p, "walked through an object / wall", hitThing.name + " at " + Where(p));
                // stuck: walking along a path but not covering ground
                if (p.path != null && p.path.Count > 0 && (here - q.lastPos).sqrMagnitude < 0.0004f)
                {
                    // Moving less than 2 cm (0.0004 = 0.02²) while a path is set starts the timer.
                    // After 6 s the problem is flagged on every further still sample, and any
                    // movement resets the timer to -1.
                    if (q.stillSince < 0f) q.stillSince = Time.time;
                    else if (Time.time - q.stillSince > 6f)
                        QaFlag(p, "stuck while walking (6 s without moving)", "at " + Where(p));
                }
                else q.stillSince = -1f;
            }
            // Stored after the tests, so the next sample compares against this position.
            q.lastPos = here;
            q.hasLast = true;
            // does the animator really play the state we asked for?
            if (p.useAnim && p.animBody != null && real != "?")
            {
                // Only these three animBody values map to a state. Any other value gives null and
                // skips the check.
                string wanted = p.animBody == "Silly Dancing" ? "Dancing"
                    : p.animBody == "Shuffling" ? "Shuffling"
                    : p.animBody == "House Dancing" ? "House Dancing" : null;
                // Samples taken mid-transition are skipped because the current state still reports
                // the old one.
                if (wanted != null && real != wanted && !p.an.IsInTransition(0))
                    QaFlag(p, "animator not in the expected state", "wants " + wanted + ", is in " + real);
            }
        }
        // overlap: two people in the same place
        for (int i = 0; i < alive.Count; i++)
            for (int j = i + 1; j < alive.Count; j++)
            {
                // Each unordered pair is tested once. Both people are flagged, so each overlap
                // adds one tally to each person.
                ClubPerson x = alive[i], y = alive[j];
                if (x.role == "skater" || y.role == "skater") continue;  // park rider
                // Overlap means the hips are less than 0.5 m apart vertically and less than 0.3 m
                // apart horizontally (0.09 = 0.3²). Example: hips 0.2 m apart on x and level are
                // flagged.
                Vector3 dv = x.hips.position - y.hips.position;
                if (Mathf.Abs(dv.y) < 0.5f && new Vector2(dv.x, dv.z).sqrMagnitude < 0.09f)
                {
                    QaFlag(x, "inside another person", y.sourceName + " (" + y.role + ")");
                    QaFlag(y, "inside another person", x.sourceName + " (" + x.role + ")");
                }
            }
    }

    /// <summary>
    /// The 60 s in the header is a fixed number in the text, not measured from the samples.
    /// </summary>
    void FinishQa()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine("SyroNor " + "0.8.4" + " - AUTO QA of the nightclub, "
            + DateTime.Now + ", " + qaSamples + " samples over " + 60 + " s");
        sb.AppendLine("Every line: how often the problem was seen (% of the samples), "
            + "who, role, where (x, z in the club), an example.");
        sb.AppendLine();
        var sorted = new System.Collections.Generic.List<QaPerson>();
        // Only people with at least one issue are listed. They are ordered by the sum of all their
        // issue counts, largest first.
        foreach (QaPerson q in qa.Values) if (q.issues.Count > 0) sorted.Add(q);
        // the worst on top
        sorted = sorted.OrderByDescending(q => q.issues.Values.Sum(i => i.count)).ToList();
        int problems = 0;
        foreach (QaPerson q in sorted)
        {
            ClubPerson p = q.p;
            // A person whose holder is gone is left out of this listing but still counts in the
            // by-problem tally below, which reads all of qa.
            if (p.holder == null) continue;
            sb.AppendLine(p.sourceName + " - " + p.role
                + (p.role == "dancer" ? " move " + p.move + "" : "")
                + (p.role == "waiter" ? " ts " + p.ts + "" : "") + " at " + Where(p));
            foreach (var kv in q.issues.OrderByDescending(k => k.Value.count))
            {
                problems++;
                // Example: a count of 30 over 120 samples prints "   25%". Max(1, …) avoids a
                // division by zero when no sample ran. first and last are printed as whole
                // seconds.
                sb.AppendLine("    " + (100f * kv.Value.count / Mathf.Max(1, qaSamples)).ToString("0").PadLeft(5)
                    + "%  " + kv.Key + "  - e.g. " + kv.Value.example
                    + "  (seen " + kv.Value.first.ToString("0") + "-" + kv.Value.last.ToString("0") + " s)");
            }
        }
        // problems counts issue lines, not people.
        if (problems == 0) sb.AppendLine("No problems found.");
        sb.AppendLine();
        sb.AppendLine("By problem (how many people):");
        // Keys are unique within each person's dictionary, so each group's size is the number of
        // people who had that problem.
        foreach (var g in qa.Values.SelectMany(q => q.issues.Keys).GroupBy(k => k)
            .OrderByDescending(g => g.Count()))
            sb.AppendLine("    " + g.Count().ToString().PadLeft(3) + " x  " + g.Key);
        // The folder is created if missing. Each run writes a timestamped file and overwrites
        // qa_latest.txt with the same text.
        string dir = Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "Tour");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "qa_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        File.WriteAllText(file, sb.ToString());
        File.WriteAllText(Path.Combine(dir, "qa_latest.txt"), sb.ToString());
        LoggerInstance.Msg("QA: " + problems + " problems on " + sorted.Count + " people -> " + file);
        // a Tour with a camera on the people with the most problems
        tourQaShots = new System.Collections.Generic.List<TourShot>();
        // Up to ten shots, taken from the worst people whose holder is still active. First()
        // cannot fail because sorted only holds people with issues. A null sourceName becomes "x",
        // and the shot name keeps only letters and digits, with at most 24 from the top issue.
        foreach (QaPerson q in sorted.Take(10))
            if (q.p.holder != null && q.p.holder.gameObject.activeInHierarchy)
                tourQaShots.Add(new TourShot { name = "qa_" + q.p.role + "_"
                    + new string((q.p.sourceName ?? "x").Where(char.IsLetterOrDigit).ToArray()) + "_"
                    + new string(q.issues.OrderByDescending(k => k.Value.count).First().Key
                        .Where(char.IsLetterOrDigit).Take(24).ToArray()),
                    follow = q.p.holder, clip = true, big = true, frames = 80, gap = 0.1f });
        // The tour only starts when the current building has an interior and tourIndex is
        // negative. tourFocusOnly is set before StartTour runs.
        if (current != null && current.Interior != null && tourIndex < 0)
        {
            tourFocusOnly = true;
            StartTour(current);
        }
    }

    // ---------- the Bud's Bar nightclub, rebuilt from the reference photos ------
    Building CreateBudsBar(Vector3 origin)
    {
        // The building description. Build points at BuildBudsBar, and Route gives the walking
        // points for a given seat.
        return new Building
        {
            GameName = "Bud's Bar",
            EnterText = "Enter Bud's Bar",
            OpenFrom = 1200,
            OpenTo = 200,
            ExitText = "Leave the bar",
            Origin = origin,
            Entrance = new Vector3(0f, 1.1f, 1.1f),
            EntranceYaw = 0f,
            InsideDoor = new Vector3(0f, 0f, 0.3f),
            // a barstool is higher than the dining stool: raise the hips so
            // the sit lands on the cushion, not on the floor
            SeatHipHeight = 0.58f,
            EnclosureCenter = new Vector3(0f, 1.8f, 4.15f),
            EnclosureSize = new Vector3(6.2f, 3.8f, 8.7f),
            Build = BuildBudsBar,
            ServesDrinks = true,
            Route = (b, seat) =>
            {
                // Example: a seat at (2, 0.7, 5) facing +z gives a point at (2, Origin.y, 4.45):
                // 0.55 m against its forward axis and dropped to the building's floor height.
                Vector3 inFront = seat.transform.position - seat.transform.forward * 0.55f;
                inFront.y = b.Origin.y;
                return new List<Vector3>
                {
                    inFront,
                    new Vector3(b.Origin.x, b.Origin.y, inFront.z),   // along / past the counter
                    b.L(0f, 0.9f),
                    b.L(0f, 0.3f)
                };
            }
        };
    }

    /// <summary>
    /// The materials are assigned to fields first because every builder called below reads them.
    /// </summary>
    void BuildBudsBar(Building b, Transform r)
    {
        Texture2D brick = BrickTexture("bricks_grey_green", Rgb(118, 126, 116), Rgb(64, 66, 62));
        bWall = MatTex("budsWall", Color.white, brick, 3f, 1.6f, 0.08f);
        bWainscot = Mat(Rgb(78, 50, 34), "wood.png", 2f, 1f, 0f, null, 0.35f);
        bFloor = Mat(Rgb(120, 86, 60), "wood.png", 3f, 4f, 0f, null, 0.4f);
        bCeiling = Mat(Rgb(38, 36, 34), null, 1f, 1f, 0f, null, 0.05f);
        bWood = Mat(Rgb(150, 100, 65), "wood.png", 1f, 1f, 0f, null, 0.35f);
        bDarkWood = Mat(Rgb(85, 52, 34), "wood.png", 1f, 1f, 0f, null, 0.4f);
        bCounterTop = Mat(Rgb(70, 40, 26), "wood.png", 4f, 1f, 0f, null, 0.8f);
        bBrass = Mat(Rgb(200, 160, 70), null, 1f, 1f, 0f, null, 0.85f);
        bChrome = Mat(Rgb(160, 165, 172), null, 1f, 1f, 0f, null, 0.93f);
        bBlack = Mat(Rgb(22, 22, 24), null, 1f, 1f, 0f, null, 0.3f);
        bLeather = Mat(Rgb(125, 22, 28), null, 1f, 1f, 0f, null, 0.45f);
        bFelt = Mat(Rgb(28, 105, 55), null, 1f, 1f, 0f, null, 0.05f);
        bMirror = Mat(Rgb(52, 58, 62), null, 1f, 1f, 0f, null, 0.98f);
        bGlassDark = Mat(Rgb(25, 35, 50), null, 1f, 1f, 0.25f, null, 0.95f);
        bNeonRed = Mat(Rgb(255, 40, 40), null, 1f, 1f, 4f, null, 0.15f);
        bNeonYellow = Mat(Rgb(255, 210, 60), null, 1f, 1f, 3f, null, 0.15f);
        bWarmBulb = Mat(Rgb(255, 200, 120), null, 1f, 1f, 3f, null, 0.15f);
        // These stool, tap and drink lists belong to the bar, so they are emptied before the bar
        // is rebuilt to avoid keeping entries for replaced objects.
        barStoolSeats.Clear();   // the stools are rebuilt with the bar
        stoolSlotBySeat.Clear();
        tapHandles.Clear();
        servedDrink = null;
        playerDrinks.Clear();

        // --- shell: brick walls, plank floor, ceiling with beams -------------------
        BuildBarShell(r);
        // front wall with the door and the two barred windows
        BuildBarFront(r);
        // the toilets
        BuildToilet(r);
        // every brick wall gets the metered brick material
        Material budsMeters = MatTex("budsWallMeters", Color.white, brick, 1f, 1f, 0.08f);
        // The search includes inactive children and matches by material reference. Only renderers
        // that exist at this point are switched, so this step must come after the shell, front and
        // toilet builders and before the counter and later builders.
        foreach (MeshRenderer mr in r.GetComponentsInChildren<MeshRenderer>(true))
            if (mr.sharedMaterial == bWall)
            {
                // The scale values are passed per renderer, so each wall piece gets its own UVs
                // before the shared metered material is applied.
                MeterUV(mr.gameObject, r, 2.9f, 2.25f);
                mr.sharedMaterial = budsMeters;
            }
        // --- the bar: counter and back bar ------------------------------------------
        BuildBarCounter(r);
        // The back bar is built right after the counter.
        BuildBackBar(r);
        // --- tables, pool corner -----------------------------------------------------
        BuildBarTables(r);
        BuildPoolCorner(r);
        // --- jukebox -----------------------------------------------------------------
        BuildJukebox(b, r);
        // lights
        BuildBarLights(r);
        // --- the bartender -------------------------------------------------------------
        BuildBartender(r);
    }

    // The room. Everything else is on top of this, so get the corners once.
    void BuildBarShell(Transform r)
    {
        // hx is half the room width. The side walls are centred 0.1 m outside ±hx with a thickness
        // of 0.2, so their inner faces sit exactly on ±hx. The floor slab's top lies at y = 0 and
        // the ceiling's underside at 3.6. The back wall's inner face sits at 4.15 + BarDepth / 2.
        float hx = BarWidth / 2f;   // side walls
        Block(r, "Floor", new Vector3(0f, -0.1f, 4.15f), new Vector3(6.3f, 0.2f, 8.7f), bFloor, PrimitiveType.Cube, 0, 0, 0);
        Block(r, "Ceiling", new Vector3(0f, 3.7f, 4.15f), new Vector3(6.3f, 0.2f, 8.7f), bCeiling,
            PrimitiveType.Cube, 0, 0, 0);
        Block(r, "WallLeft", new Vector3(-hx - 0.1f, 1.8f, 4.15f), new Vector3(0.2f, BarHeight, 8.7f), bWall,
            PrimitiveType.Cube, 0, 0, 0);
        Block(r, "WallRight", new Vector3(hx + 0.1f, 1.8f, 4.15f), new Vector3(0.2f, BarHeight, 8.7f), bWall,
            PrimitiveType.Cube, 0, 0, 0);
        Block(r, "WallBack", new Vector3(0f, 1.8f, 4.15f + BarDepth / 2f + 0.1f), new Vector3(6.3f, BarHeight, 0.2f), bWall,
            PrimitiveType.Cube, 0, 0, 0);
        // wainscoting with a dark cap rail, like the reference
        foreach (float side in new[] { -1f, 1f })
        {
            Decor(r, "Wainscot", new Vector3(side * (hx - 0.02f), 0.5f, 4.15f), new Vector3(0.04f, 1f, BarDepth), bWainscot,
                PrimitiveType.Cube, 0, 0, 0);
            Decor(r, "WainscotCap", new Vector3(side * (hx - 0.04f), 1.02f, 4.15f), new Vector3(0.08f, 0.05f, BarDepth), bDarkWood, PrimitiveType.Cube, 0, 0, 0);
            // picture rail on the landscape wall, with gaps for the framed pictures
            if (side < 0f)
                Decor(r, "PictureRail", new Vector3(side * (hx - 0.03f), 2.75f, 4.15f),
                    new Vector3(0.05f, 0.04f, BarDepth), bDarkWood, PrimitiveType.Cube, 0, 0, 0);
            else
            {
                // right wall has the toilet doorway: split the rail around the door
                float railFrom = 0f, doorFrom = 3.35f, doorTo = 4.45f,
                      railTo = BarDepth;
                // With the door gap from 3.35 to 4.45, the first segment is centred at 1.675 and
                // is 3.35 long. The second runs from 4.45 to BarDepth.
                Decor(r, "PictureRail", new Vector3(side * (hx - 0.03f), 2.75f, (railFrom + doorFrom) / 2f),
                    new Vector3(0.05f, 0.04f, doorFrom - railFrom), bDarkWood, PrimitiveType.Cube, 0, 0, 0);
                Decor(r, "PictureRail", new Vector3(side * (hx - 0.03f), 2.75f, (doorTo + railTo) / 2f),
                    new Vector3(0.05f, 0.04f, railTo - doorTo), bDarkWood, PrimitiveType.Cube, 0, 0, 0);
            }
        }
        // The back wainscot and its cap sit 2 cm and 4 cm in front of the back wall's inner face.
        Decor(r, "WainscotBack", new Vector3(0f, 0.5f, 4.15f + BarDepth / 2f - 0.02f), new Vector3(BarWidth, 1f, 0.04f), bWainscot, PrimitiveType.Cube, 0, 0, 0);
        Decor(r, "WainscotBackCap", new Vector3(0f, 1.02f, 4.15f + BarDepth / 2f - 0.04f),
            new Vector3(BarWidth, 0.05f, 0.08f), bDarkWood, PrimitiveType.Cube, 0, 0, 0);
        // ceiling beams along the room
        for (int i = 0; i < 4; i++)
            Decor(r, "Beam", new Vector3(0f, 3.48f, 1.2f + i * 2f), new Vector3(BarWidth, 0.24f, 0.22f),
                bDarkWood, PrimitiveType.Cube, 0, 0, 0);
    }

    // Front of the room: the door and the barred windows.
    void BuildBarFront(Transform r)
    {
        // The front wall is 0.2 thick and centred at z = -0.1, so its inside face lies at z = 0.
        float hx = BarWidth / 2f;
        float fz = -0.1f;
        float wallS = -hx - 0.2f;
        // solid wall around the window gaps: plank sill (0 .. 0.9), glass
        // (0.9 .. 2.3), lintel (2.3 .. 3.6)
        float[] xs = new[] { wallS, -2.3f, -1f, -0.5f, 0.5f, 1f, 2.3f, hx + 0.2f };
        // The eight xs values are read as four pairs: (wallS, -2.3), (-1, -0.5), (0.5, 1) and
        // (2.3, hx + 0.2). The gaps left between them are the two 1.3 m windows centred at ±1.65
        // and the 1 m door from -0.5 to 0.5.
        for (int i = 0; i < xs.Length - 1; i += 2)
        {
            float a = xs[i], c = xs[i + 1];
            Block(r, "FrontWall", new Vector3((a + c) / 2f, 1.8f, fz), new Vector3(c - a, BarHeight, 0.2f), bWall,
                PrimitiveType.Cube, 0, 0, 0);
        }
        // w runs -1 then 1, so both window gaps are filled the same way.
        foreach (float w in new[] { -1f, 1f })
        {
            // The under-window block spans 0 to 0.9 and the over-window block spans 2.3 to 3.6.
            // The window opening therefore spans 0.9 to 2.3, which matches the 1.4 m window
            // centred at 1.6.
            Block(r, "UnderWindow", new Vector3(w * 1.65f, 0.45f, fz), new Vector3(1.3f, 0.9f, 0.2f), bWall,
                PrimitiveType.Cube, 0, 0, 0);
            Block(r, "OverWindow", new Vector3(w * 1.65f, 2.95f, fz), new Vector3(1.3f, 1.3f, 0.2f), bWall,
                PrimitiveType.Cube, 0, 0, 0);
            BarWindow(r, new Vector3(w * 1.65f, 1.6f, 0f), 1.3f, 1.4f);
        }
        // above the door
        Block(r, "OverDoor", new Vector3(0f, 2.9f, fz), new Vector3(1f, 1.4f, 0.2f), bWall,
            PrimitiveType.Cube, 0, 0, 0);
        // wainscot beside the windows
        Decor(r, "WainscotFrontL", new Vector3(-(hx + 1.65f + 0.65f) / 2f - 0f, 0.5f, fz + 0.12f),
            new Vector3(hx - 1.65f - 0.65f, 1f, 0.04f), bWainscot, PrimitiveType.Cube, 0, 0, 0);
        // Centred at (hx + 2.3) / 2 with a width of hx - 2.3, each front wainscot runs from the
        // outer window edge at 2.3 to the side wall at hx.
        Decor(r, "WainscotFrontR", new Vector3((hx + 1.65f + 0.65f) / 2f, 0.5f, fz + 0.12f),
            new Vector3(hx - 1.65f - 0.65f, 1f, 0.04f), bWainscot, PrimitiveType.Cube, 0, 0, 0);
        // the door
        Decor(r, "DoorDark", new Vector3(0f, 1.1f, fz + 0.08f), new Vector3(1f, 2.2f, 0.02f), bGlassDark, PrimitiveType.Cube, 0, 0, 0);
        // The side jambs at ±0.46 with a width of 0.08 reach ±0.5, the door's edges.
        foreach (float jam in new[] { -1f, 1f })
            Decor(r, "DoorFrameSide", new Vector3(jam * 0.46f, 1.1f, fz + 0.11f),
                new Vector3(0.08f, 2.2f, 0.06f), bBlack, PrimitiveType.Cube, 0, 0, 0);
        // The horizontal frame bars run across the full 1 m door at these four heights.
        foreach (float y in new[] { 0.04f, 0.95f, 1.45f, 2.16f })
            Decor(r, "DoorFrameBar", new Vector3(0f, y, fz + 0.11f),
                new Vector3(1f, 0.08f, 0.06f), bBlack, PrimitiveType.Cube, 0, 0, 0);
        // The mullion splits the door down its centre line, at the same depth as the jambs and
        // bars.
        Decor(r, "DoorMullion", new Vector3(0f, 1.1f, fz + 0.11f), new Vector3(0.05f, 2.2f, 0.05f), bBlack, PrimitiveType.Cube, 0, 0, 0);
        Decor(r, "DoorHandle", new Vector3(0.38f, 1.05f, fz + 0.16f),
            new Vector3(0.03f, 0.3f, 0.03f), bChrome, PrimitiveType.Cube, 0, 0, 0);
        // leaving the bar
        Zone(r, "ExitZone", new Vector3(0f, 1.2f, fz + 0.3f), new Vector3(1.2f, 2.3f, 0.3f), building.ExitText,
            Exit, 3f);
        // doormat just inside
        Decor(r, "Doormat", new Vector3(0f, 0.005f, 0.55f), new Vector3(1.1f, 0.01f, 0.7f),
            Mat(Rgb(70, 25, 25), null, 1f, 1f, 0f, null, 0f), PrimitiveType.Cube, 0, 0, 0);
    }
}
