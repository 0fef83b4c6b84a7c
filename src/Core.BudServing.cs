/*
 * Runs a bartender's drink serving. Coroutines reach for a drink, lift it, walk it to a stool, set
 * it down and slide it into a bar slot, while ApplyBudIK bends the two arms each frame toward the
 * target and weight those coroutines write into each ArmIK. Every loop step checks JobAlive(job)
 * and stops as soon as it returns false, so a job can be abandoned at any stage. BuildServedDrink
 * builds the glass under budRoot and lists it in budTemp. Serve later moves it out of budTemp into
 * barDrinks, whose entries ClearSlot destroys.
 */
using System;
using System.Collections;
using MelonLoader;
using UnityEngine;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// Returns early without a bartender, because SolveArm reads bartender.right and
    /// bartender.TransformPoint.
    /// </summary>
    private void ApplyBudIK()
    {
        if (bartender == null) return;
        SolveArm(budRight);
        SolveArm(budLeft);
    }

    private void SolveArm(ArmIK arm)
    {
        if (arm == null || arm.upper == null) return;
        // If the bones still hold the exact rotations this solver wrote last frame (within 0.01
        // degree), nothing else has posed them, so they are reset to rest before solving again.
        // Without this the IK would stack onto its own previous result. If animation did write
        // them, its pose is kept as the base.
        if (arm.written
            && Quaternion.Angle(arm.upper.localRotation, arm.lastUpper) < 0.01f
            && Quaternion.Angle(arm.lower.localRotation, arm.lastLower) < 0.01f)
        {
            arm.upper.localRotation = arm.restUpper;
            arm.lower.localRotation = arm.restLower;
            arm.hand.localRotation = arm.restHand;
        }
        // Cleared before the weight check, so a zero-weight frame records nothing and the next
        // frame does not reset to rest.
        arm.written = false;
        if (arm.weight <= 0.001f) return;   // zero weight = pure animation; the rests stay put
        Vector3 p0 = arm.upper.position, p1 = arm.lower.position, p2 = arm.hand.position;
        // The goal blends from the hand's current position toward the target by weight: a weight
        // of 0.5 aims halfway there.
        Vector3 goal = Vector3.Lerp(p2, arm.target, arm.weight);
        float l1 = (p1 - p0).magnitude, l2 = (p1 - p2).magnitude;
        // The reach is kept between 2 cm and just under full arm length, so the cosine-law inputs
        // stay valid and the arm never locks straight. With l1=0.3, l2=0.28 and a target 1 m away,
        // d becomes 0.578.
        float d = Mathf.Clamp((goal - p0).magnitude, 0.02f, l1 + l2 - 0.002f);
        // Current joint angles: at the shoulder between the hand and elbow directions, and at the
        // elbow between the shoulder and hand directions.
        float a01 = Mathf.Acos(Mathf.Clamp(Vector3.Dot((p2 - p0).normalized, (p1 - p0).normalized), -1f, 1f));
        float a12 = Mathf.Acos(Mathf.Clamp(Vector3.Dot((p0 - p1).normalized, (p2 - p1).normalized), -1f, 1f));
        // Law of cosines for the wanted shoulder angle B and inner elbow angle C at reach d. With
        // l1=l2=d=0.3, both give acos(0.5), which is 60 degrees: an equilateral triangle.
        float B = Mathf.Acos(Mathf.Clamp((l2 * l2 - l1 * l1 - d * d) / (-2f * l1 * d), -1f, 1f));
        float C = Mathf.Acos(Mathf.Clamp((d * d - l1 * l1 - l2 * l2) / (-2f * l1 * l2), -1f, 1f));
        // Bends about the normal of the arm's plane. When the arm is straight, the cross product
        // vanishes and the bartender's right axis is used instead.
        Vector3 axisW = Vector3.Cross(p2 - p0, p1 - p0);
        if (axisW.sqrMagnitude < 1e-8f) axisW = bartender.right;
        axisW.Normalize();
        // Each joint turns by the difference between its wanted and current angle. The rotation is
        // premultiplied because the axis is in world space.
        arm.upper.rotation = Quaternion.AngleAxis((B - a01) * Mathf.Rad2Deg, axisW) * arm.upper.rotation;
        arm.lower.rotation = Quaternion.AngleAxis((C - a12) * Mathf.Rad2Deg, axisW) * arm.lower.rotation;
        // The hand is re-read after bending. The limb length is now right, so one swing of the
        // upper arm points shoulder-to-hand at the goal.
        p2 = arm.hand.position;
        arm.upper.rotation = Quaternion.FromToRotation(p2 - p0, goal - p0) * arm.upper.rotation;
        Vector3 axis = (goal - p0).normalized;
        // A pole point in the bartender's space: 0.7 up, 0.25 back, and sideways by arm.side times
        // 0.45. The arm twists about the shoulder-goal axis until the elbow lies toward it.
        Vector3 sh = bartender.TransformPoint(new Vector3(arm.side * 0.45f, 0.7f, -0.25f));
        Vector3 wantedElbow = Vector3.ProjectOnPlane(arm.lower.position - p0, axis);
        Vector3 wantedShoulder = Vector3.ProjectOnPlane(sh - p0, axis);
        // Skipped when the elbow or the pole sits on the axis, where the twist angle is undefined.
        if (wantedElbow.sqrMagnitude > 1e-6f && wantedShoulder.sqrMagnitude > 1e-6f)
            arm.upper.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(wantedElbow, wantedShoulder, axis), axis) * arm.upper.rotation;
        // Saved for the untouched-pose test at the top of the next frame.
        arm.lastUpper = arm.upper.localRotation;
        arm.lastLower = arm.lower.localRotation;
        arm.written = true;
    }

    /// <summary>
    /// Stages run in order. Reach the grip in 0.4 s, lift to the carry point in 0.35 s, walk to
    /// x=2, lower to the counter at x=1.55, then slide to x=1.15 while letting go, speak, register
    /// the drink and walk home.
    /// </summary>
    private IEnumerator Serve(int job, Transform drink, DrinkDef def, int slot, bool forPlayer, string line)
    {
        var grip = GripOf(def.glass);
        float z = StoolZ[Mathf.Clamp(slot, 0, StoolZ.Length - 1)];
        var carry = new Vector3(0.12f, 1.12f, 0.35f);
        // The lambdas are evaluated every frame, so the hand follows the drink and the carry point
        // follows the bartender.
        yield return ReachTo(job, budRight, () => drink.TransformPoint(grip), 0.4f);
        yield return MoveObject(job, drink, () => bartender.TransformPoint(carry), 0.35f, budRight, grip);
        // Stools beyond z=4.5 get a standing spot 0.37 closer: z=5.0 stands at 4.63, while z=3
        // stands at 3.
        float standZ = z > 4.5f ? z - 0.37f : z;
        yield return BudWalk(job, new Vector3(2f, 0f, standZ), BudHomeYaw, drink, carry, grip);
        if (!JobAlive(job)) yield break;
        // Computed once, so the set-down point does not move with him. The drink ends aligned with
        // budRoot rather than with his facing.
        var down = budRoot.TransformPoint(new Vector3(1.55f, 1.105f, standZ));
        yield return MoveObject(job, drink, () => down, 0.35f, budRight, grip, budRoot.rotation);
        if (!JobAlive(job)) yield break;
        // Any drink already in the slot is destroyed before the new one slides in.
        ClearSlot(slot);
        Vector3 from = drink.position;
        Vector3 to = budRoot.TransformPoint(new Vector3(1.15f, 1.109f, z));
        // Each step adds frame time divided by 0.45, so the slide takes about 0.45 s. The ease-out
        // covers 75% of the way at t=0.5, and the arm weight 1-2t reaches zero by then, so the
        // hand lets go halfway.
        for (float t = 0f; t < 1f; t += Time.deltaTime / 0.45f)
        {
            if (!JobAlive(job)) yield break;
            drink.position = Vector3.Lerp(from, to, 1f - (1f - t) * (1f - t));   // ease out
            if (budRight != null) budRight.weight = Mathf.Max(0f, 1f - t * 2f);
            yield return null;
        }
        // The loop stops short of t=1, so the drink is snapped to the exact end point.
        drink.position = to;
        if (budRight != null) budRight.weight = 0f;
        // A spoken line also pushes bartenderNextLine 15 seconds ahead.
        if (line != null) { Say(bartenderSpeech, "Bud: \"" + line + "\"", 5f); bartenderNextLine = Time.time + 15f; }
        // The drink passes from budTemp to the slot, so ClearSlot becomes what destroys it later.
        budTemp.Remove(drink.gameObject);
        barDrinks[slot] = drink;
        if (forPlayer) { servedDrink = drink.gameObject; RegisterPlayerDrink(drink, def); }
        yield return BudWalk(job, BudHome, BudHomeYaw);
        // The busy flag is cleared only if no other job has replaced this one in the meantime.
        if (job == budJob) budBusy = false;
    }

    /// <summary>
    /// Out-of-range slots are ignored. Clearing the player's served drink also drops the
    /// servedDrink reference, so it is not left pointing at a destroyed object.
    /// </summary>
    private void ClearSlot(int slot)
    {
        if (slot < 0 || slot >= barDrinks.Length) return;
        if (barDrinks[slot] != null)
        {
            if (barDrinks[slot].gameObject == servedDrink) servedDrink = null;
            UnityEngine.Object.Destroy(barDrinks[slot].gameObject);
        }
        barDrinks[slot] = null;
    }

    /// <summary>
    /// Each frame he turns toward the destination at up to 360 degrees per second, and steps at 0.9
    /// units per second only once within 25 degrees of it. Within 3 cm he turns to endYaw instead.
    /// The walk ends within 3 cm and 1 degree, and works in the bartender's local position.
    /// </summary>
    private IEnumerator BudWalk(int job, Vector3 to, float endYaw, Transform carried = null,
        Vector3 carryLocal = default, Vector3 grip = default)
    {
        while (true)
        {
            if (!JobAlive(job)) yield break;
            Vector3 pos = bartender.localPosition;
            Vector3 d = to - pos;
            // Flattened so the facing never pitches up or down.
            d.y = 0f;
            float dist = d.magnitude;
            Quaternion want = dist > 0.03f ? Quaternion.LookRotation(d) : Quaternion.Euler(0, endYaw, 0);
            bartender.localRotation = Quaternion.RotateTowards(
                bartender.localRotation, want, 360f * Time.deltaTime);
            bool facing = Quaternion.Angle(bartender.localRotation, want) < 25f;
            if (dist > 0.03f && facing)
            {
                bartender.localPosition = Vector3.MoveTowards(pos, to, 0.9f * Time.deltaTime);
                // 0.225 plays the stepping animation while moving; 0 is used when standing or
                // turning in place.
                if (budAnimator != null) budAnimator.SetFloat("Direction", 0.225f);
            }
            else if (budAnimator != null)
                budAnimator.SetFloat("Direction", 0f);
            if (carried != null)   // the serve walk carries his drink along
            {
                // The carried drink is pinned to carryLocal in his space, and the right hand is
                // held on its grip at full weight.
                carried.position = bartender.TransformPoint(carryLocal);
                carried.rotation = bartender.rotation;
                if (budRight != null) { budRight.target = carried.TransformPoint(grip); budRight.weight = 1f; }
            }
            if (dist <= 0.03f && Quaternion.Angle(bartender.localRotation, want) < 1f)
                break;
            yield return null;
        }
        // Reached only on normal arrival; a cancelled job exits earlier through yield break.
        if (budAnimator != null) budAnimator.SetFloat("Direction", 0f);
    }

    /// <summary>Glide one arm IK goal to a point over the given seconds (ease in/out).</summary>
    private IEnumerator ReachTo(int job, ArmIK arm, Func<Vector3> point, float seconds)
    {
        if (arm == null) yield break;
        // The path starts where the hand is now, not at the old target.
        Vector3 start = arm.hand.position;
        for (float t = 0f; t < 1f; t += Time.deltaTime / seconds)
        {
            if (!JobAlive(job)) yield break;
            // Smoothstep 3t²-2t³: t=0.25 gives 0.156 and t=0.5 gives 0.5.
            float e = t * t * (3f - 2f * t);
            arm.target = Vector3.Lerp(start, point(), e);
            arm.weight = Mathf.Max(arm.weight, e);   // never let go mid-path
            yield return null;
        }
        // Ends exactly on the point at full weight, since the loop stops before t=1.
        arm.target = point();
        arm.weight = 1f;
    }

    private IEnumerator Release(ArmIK arm, float seconds)
    {
        if (arm == null) yield break;
        // Fades linearly from whatever weight the arm had: t=0.5 leaves half of w0. There is no
        // job check, so it always runs to the end.
        float w0 = arm.weight;
        for (float t = 0f; t < 1f; t += Time.deltaTime / seconds)
        {
            arm.weight = w0 * (1f - t);
            yield return null;
        }
        arm.weight = 0f;
    }

    private IEnumerator MoveObject(int job, Transform obj, Func<Vector3> to, float seconds,
        ArmIK arm, Vector3 grip, Quaternion? endRotation = null)
    {
        Vector3 start = obj.position;
        Quaternion startRot = obj.rotation;
        // Without an explicit rotation, the object ends at the bartender's rotation as captured at
        // the start.
        Quaternion endRot = endRotation ?? bartender.rotation;
        for (float t = 0f; t < 1f; t += Time.deltaTime / seconds)
        {
            if (!JobAlive(job)) yield break;
            float e = t * t * (3f - 2f * t);   // ease in/out
            obj.position = Vector3.Lerp(start, to(), e);
            obj.rotation = Quaternion.Slerp(startRot, endRot, e);
            if (arm != null)
            {
                // The hand target follows the moving object's grip point every frame.
                arm.target = obj.TransformPoint(grip);
                arm.weight = 1f;
            }
            yield return null;
        }
        // Final snap. If the job is cancelled, the object stays where the loop left it.
        obj.position = to();
        obj.rotation = endRot;
    }

    /// <summary>
    /// Where the hand grips the drink, in the glass's local space.
    /// </summary>
    private static Vector3 GripOf(GlassType g)
    {
        switch (g)
        {
            case GlassType.Mug:      return new Vector3(0.074f, 0.08f, 0);   // mid of the handle
            case GlassType.Highball: return new Vector3(0.036f, 0.08f, 0);
            case GlassType.Rocks:    return new Vector3(0.044f, 0.040f, 0);
            case GlassType.SakeCup:  return new Vector3(0.030f, 0.025f, 0);
            case GlassType.Shot:     return new Vector3(0.022f, 0.03f, 0);
            // Every glass not listed above, such as Martini and Coupe, is gripped 5 cm up its
            // centre.
            default:                 return new Vector3(0, 0.05f, 0);
        }
    }

    /// <summary>
    /// Builds the glass, liquid and garnish as children of one group under budRoot. The level
    /// out-parameter is the group holding the liquid, placed at the height of the glass profile's
    /// inner floor. The garnish group is returned hidden.
    /// </summary>
    private Transform BuildServedDrink(DrinkDef d, Vector3 local, out Transform level, out GameObject garnish)
    {
        // Listed in budTemp from the start, until Serve moves it into barDrinks.
        Transform g = Group(budRoot, "Served_" + d.glass, local, 0);
        budTemp.Add(g.gameObject);
        Material glass = Glass(Rgb(220, 235, 240), alpha: 0.28f, smoothness: 0.95f);
        Material liquid = Glass(d.liquid, d.alpha, 0.9f, emission: 0.2f);
        Transform garnishGroup = Group(g, "Garnish", Vector3.zero);
        switch (d.glass)
        {
            case GlassType.Mug:
                Lathe(g, "MugGlass", Vector3.zero, new[] { V(0, 0), V(0.042f, 0), V(0.044f, 0.02f), V(0.046f, 0.15f), V(0.040f, 0.15f), V(0.038f, 0.022f), V(0, 0.022f) }, glass);
                level = Group(g, "Level", new Vector3(0, 0.022f, 0));
                Lathe(level, "MugBeerDynamic", Vector3.zero, new[] { V(0, 0), V(0.037f, 0), V(0.039f, 0.103f), V(0, 0.103f) }, liquid);
                Lathe(garnishGroup, "MugFoam", Vector3.zero, new[] { V(0, 0.124f), V(0.039f, 0.124f), V(0.041f, 0.14f), V(0.044f, 0.152f), V(0.030f, 0.16f), V(0, 0.162f) },
                    Mat(Rgb(250, 245, 230), smoothness: 0.1f));
                // MugHandleSide sits at (0.074, 0.08), matching the Mug grip in GripOf, so the
                // hand lands on the handle.
                Decor(g, "MugHandleTop", new Vector3(0.06f, 0.125f, 0), new Vector3(0.030f, 0.016f, 0.016f), glass, PrimitiveType.Cube);
                Decor(g, "MugHandleSide", new Vector3(0.074f, 0.08f, 0), new Vector3(0.016f, 0.09f, 0.016f), glass, PrimitiveType.Cube);
                Decor(g, "MugHandleBottom", new Vector3(0.06f, 0.035f, 0), new Vector3(0.030f, 0.016f, 0.016f), glass, PrimitiveType.Cube);
                break;
            case GlassType.Martini:
                Lathe(g, "MartiniGlass", Vector3.zero, new[] { V(0, 0), V(0.035f, 0), V(0.034f, 0.006f), V(0.005f, 0.01f), V(0.004f, 0.085f), V(0.06f, 0.16f), V(0.056f, 0.16f), V(0.003f, 0.092f), V(0, 0.092f) }, Glass(Rgb(225, 240, 245), alpha: 0.3f, smoothness: 0.95f));
                level = Group(g, "Level", new Vector3(0, 0.093f, 0));
                Lathe(level, "ConeDrink", Vector3.zero, new[] { V(0, 0), V(0.046f, 0.055f), V(0, 0.055f) }, liquid);
                break;
            case GlassType.Coupe:
                Lathe(g, "CoupeGlass", Vector3.zero, new[] { V(0, 0), V(0.034f, 0), V(0.033f, 0.006f), V(0.005f, 0.010f), V(0.004f, 0.09f), V(0.030f, 0.1f), V(0.052f, 0.12f), V(0.056f, 0.14f), V(0.052f, 0.14f), V(0.048f, 0.122f), V(0.026f, 0.104f), V(0, 0.1f) }, Glass(Rgb(225, 240, 245), alpha: 0.3f, smoothness: 0.95f));
                level = Group(g, "Level", new Vector3(0, 0.1f, 0));
                Lathe(level, "CoupeDrink", Vector3.zero, new[] { V(0, 0), V(0.026f, 0.004f), V(0.047f, 0.022f), V(0.050f, 0.032f), V(0, 0.032f) }, liquid);
                break;
            case GlassType.Rocks:
                Lathe(g, "RocksGlass", Vector3.zero, new[] { V(0, 0), V(0.042f, 0), V(0.044f, 0.09f), V(0.040f, 0.09f), V(0.039f, 0.018f), V(0, 0.018f) }, glass);
                level = Group(g, "Level", new Vector3(0, 0.018f, 0));
                // Ice raises the rocks liquid from 0.035 to 0.06.
                Lathe(level, "RocksDrink", Vector3.zero, new[] { V(0, 0), V(0.039f, 0), V(0.040f, d.ice ? 0.06f : 0.035f), V(0, d.ice ? 0.06f : 0.035f) }, liquid);
                if (d.coffeeLayer)
                    Lathe(level, "CoffeeLayer", new Vector3(0, 0.001f, 0), new[] { V(0, 0), V(0.0385f, 0), V(0.0388f, 0.022f), V(0, 0.022f) }, Glass(Rgb(70, 38, 18), alpha: 0.97f, smoothness: 0.9f));
                break;
            case GlassType.SakeCup:
                Lathe(g, "SakeCup", Vector3.zero, new[] { V(0, 0), V(0.022f, 0), V(0.030f, 0.04f), V(0.026f, 0.04f), V(0.019f, 0.008f), V(0, 0.008f) }, Mat(Rgb(244, 240, 232), smoothness: 0.7f));
                Decor(g, "SakeCupRing", new Vector3(0, 0.030f, 0), new Vector3(0.058f, 0.004f, 0.058f), Mat(Rgb(40, 60, 130), smoothness: 0.6f), PrimitiveType.Cylinder);
                level = Group(g, "Level", new Vector3(0, 0.008f, 0));
                Lathe(level, "SakeDrink", Vector3.zero, new[] { V(0, 0), V(0.019f, 0), V(0.025f, 0.026f), V(0, 0.026f) }, liquid);
                break;
            case GlassType.Shot:   // shot glass with a blade of grass
                Lathe(g, "ServedShotGlass", Vector3.zero, new[] { V(0, 0), V(0.020f, 0), V(0.024f, 0.062f), V(0.021f, 0.062f), V(0.017f, 0.012f), V(0, 0.012f) }, Glass(Rgb(225, 240, 245), alpha: 0.3f, smoothness: 0.95f));
                level = Group(g, "Level", new Vector3(0, 0.012f, 0));
                Lathe(level, "ShotDrink", Vector3.zero, new[] { V(0, 0), V(0.017f, 0), V(0.0205f, 0.042f), V(0, 0.042f) }, liquid);
                Decor(garnishGroup, "BisonGrassBlade", new Vector3(0.004f, 0.035f, 0.003f), new Vector3(0.003f, 0.06f, 0.001f), Mat(Rgb(110, 150, 50), smoothness: 0.3f), PrimitiveType.Cube, 20f, 0f, 8f);
                break;
            default: // Highball
                Lathe(g, "HighballGlass", Vector3.zero, new[] { V(0, 0), V(0.032f, 0), V(0.034f, 0.16f), V(0.031f, 0.16f), V(0.029f, 0.012f), V(0, 0.012f) }, Glass(Rgb(225, 240, 245), alpha: 0.25f, smoothness: 0.95f));
                level = Group(g, "Level", new Vector3(0, 0.012f, 0));
                Lathe(level, "HighballDrink", Vector3.zero, new[] { V(0, 0), V(0.029f, 0), V(0.031f, 0.118f), V(0, 0.118f) }, liquid);
                break;
        }
        // Height used to place the ice cubes: 0.13 for Highball, 0.07 for Rocks, 0.12 for every
        // other glass.
        float foot = d.glass == GlassType.Highball ? 0.13f : d.glass == GlassType.Rocks ? 0.07f : 0.12f;
        if (d.ice)
        {
            Material ice = Glass(Rgb(235, 245, 255), alpha: 0.65f, smoothness: 0.98f, emission: 0.1f);
            // Three cubes in a zigzag. For Rocks (foot 0.07), they sit at x=-0.016, 0 and 0.016,
            // at heights 0.058, 0.068 and 0.058, with z alternating -0.007 and +0.007.
            for (int i = 0; i < 3; i++)
                Decor(garnishGroup, "Ice", new Vector3((i - 1) * 0.016f, foot - 0.012f + (i % 2) * 0.010f, (i % 2 - 0.5f) * 0.014f),
                    Vector3.one * 0.019f, ice, PrimitiveType.Cube, i * 25f, i * 15f);
        }
        if (d.straw)
        {
            Transform straw = Group(garnishGroup, "Straw", new Vector3(0.010f, 0.08f, 0.006f));
            straw.localRotation = Quaternion.Euler(0, 0, -12f);   // leaning over the rim
            for (int i = 0; i < 6; i++)   // candy cane: alternating stripes up the tube
                Decor(straw, "StrawPart", new Vector3(0, i * 0.022f, 0), new Vector3(0.006f, 0.011f, 0.006f),
                    i % 2 == 0 ? Mat(Rgb(230, 40, 60), smoothness: 0.5f) : Mat(Rgb(245, 245, 240), smoothness: 0.5f), PrimitiveType.Cylinder);
        }
        if (d.lime) LimeWheel(garnishGroup, new Vector3(-0.03f, 0.155f, 0), 90f);
        if (d.olive)   // two olives on a cocktail pick
        {
            Material green = Mat(Rgb(105, 135, 45), smoothness: 0.7f), red = Mat(Rgb(210, 30, 25), smoothness: 0.6f);
            // Two olives at x=±0.012, the right one 0.008 higher, each with a pimento 0.008
            // further outward.
            foreach (float side in new[] { -0.012f, 0.012f })
            {
                var at = new Vector3(side, 0.122f + (side > 0 ? 0.008f : 0f), 0);
                Decor(garnishGroup, "Olive", at, new Vector3(0.017f, 0.014f, 0.014f), green, PrimitiveType.Sphere);
                Decor(garnishGroup, "Pimento", at + new Vector3(side > 0 ? 0.008f : -0.008f, 0, 0), Vector3.one * 0.006f, red, PrimitiveType.Sphere);
            }
            Decor(garnishGroup, "CocktailPick", new Vector3(0, 0.135f, 0), new Vector3(0.002f, 0.05f, 0.002f), bWood, PrimitiveType.Cylinder, rotZ: 62f);
        }
        if (d.passionFruit)   // half-fruit with gold pulp on the rim, and a shot glass on the side
        {
            Lathe(garnishGroup, "PassionFruitHalf", new Vector3(0.012f, 0.128f, 0), new[] { V(0, 0), V(0.016f, 0.004f), V(0.020f, 0.014f), V(0.017f, 0.014f), V(0, 0.010f) }, Mat(Rgb(120, 40, 90), smoothness: 0.5f));
            Decor(garnishGroup, "PassionFruitPulp", new Vector3(0.012f, 0.14f, 0), new Vector3(0.032f, 0.003f, 0.032f), Mat(Rgb(250, 190, 40), smoothness: 0.8f), PrimitiveType.Cylinder);
            ShotGlass(garnishGroup, new Vector3(0, 0, 0.09f), Rgb(245, 235, 170));
        }
        if (d.cherry) Decor(garnishGroup, "Cherry", new Vector3(0.02f, 0.155f, 0.01f), Vector3.one * 0.018f, Mat(Rgb(200, 10, 30), smoothness: 0.9f), PrimitiveType.Sphere);
        garnish = garnishGroup.gameObject;
        // Built hidden; nothing in this method makes it visible.
        garnish.SetActive(false);
        return g;
    }
}
