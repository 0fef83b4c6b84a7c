/*
 * Builds the club's three toilet rooms (women, men and all genders) under a root transform, using
 * primitive boxes and quads, lathed shapes and two procedural urinal meshes. BuildClubToilets lays
 * out the walls, graffiti, signs and lights for each section, then calls StallRow, AllGendersDoor,
 * ClubToilet, PaperHolder and the sink and urinal builders for the fittings. It clears the shared
 * clubDoors and clubStalls collections first, and StallRow appends one ClubStall per cubicle. Each
 * stall also gets a "Throw up" click zone whose availability check reads stall.user,
 * takenKneelSpots, held and micHeld when the zone is used. BuildUrinalMeshes fills the static
 * urinalOuter and urinalInner meshes once and returns early on later calls.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using Il2CppTMPro;
using HarmonyLib;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.Vehicles.Effects;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Properties;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI.Stations.Lab;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Music;
using Il2CppScheduleOne.Casino.SlotReels;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.ScriptableObjects;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// Works in r's local space: x runs across the sections, and z runs from the back of the room
    /// to the front wall at about 4.925. Clearing both collections first means a rebuild keeps no
    /// stalls or doors from an earlier build.
    /// </summary>
    private void BuildClubToilets(UnityEngine.Transform r)
    {
        clubDoors.Clear();
        clubStalls.Clear();
        UnityEngine.Material graffiti = Mat(Rgb(34, 34, 40), null, 1f, 1f, 0f, null, 0.55f);
        UnityEngine.Material paint = Mat(Rgb(235, 235, 238), null, 1f, 1f, 0f, null, 0.85f);
        // Two 0.1 m walls split the rooms: 6.95–7.05 separates women from men, and 10.9–11
        // separates men from all genders. The x ranges in wallX start and stop exactly at these
        // faces.
        Box(r, "WcWallA", new UnityEngine.Vector3(6.95f, 0f, 0f), new UnityEngine.Vector3(7.05f, LowCeil, FrontZ), cWall);
        Box(r, "WcWallB", new UnityEngine.Vector3(10.9f, 0f, 0f), new UnityEngine.Vector3(11f, LowCeil, FrontZ), cWall);
        string[] tags = new[] { "club_graffiti_a.jpg", "club_graffiti_b.jpg", "club_graffiti_c.jpg" };
        // Each Vector2 in wallX holds a section's left (x) and right (y) edge. hyphyX holds the x
        // range of the gap that the section's front-wall panels leave open below 2.2 m.
        var wallX = new[] { new UnityEngine.Vector2(WcWomenX0, 6.95f), new UnityEngine.Vector2(7.05f, 10.9f), new UnityEngine.Vector2(11f, CW) };
        var hyphyX = new[] { new UnityEngine.Vector2(4.6f, 5.6f), new UnityEngine.Vector2(8.6f, 9.6f), new UnityEngine.Vector2(11.5f, 12.4f) };
        for (int s = 0; s < 3; s++)
        {
            // mx is the section's centre and span is its width. For the men's section, 7.05..10.9
            // gives mx = 8.975 and span = 3.85.
            float x0 = wallX[s].x, x1 = wallX[s].y, mx = (x0 + x1) * 0.5f, span = x1 - x0;
            float WallZ = 4.925f;
            string tag = tags[s];
            // Shared tile in all three sections.
            Decor(r, "WcFloor", new UnityEngine.Vector3(mx, 0.004f, WallZ * 0.5f), new UnityEngine.Vector3(span, 0.008f, WallZ), cTileWall, PrimitiveType.Cube);
            // The offsets change per section and per wall (back s*0.37, left s*0.21+0.5, right
            // s*0.53+0.2), so the same tag image starts at a different point on each wall. The
            // 0.006 insets move each panel 6 mm in from the section edge.
            GraffitiWall(r, tag, new UnityEngine.Vector3(mx, 0f, 0.006f), 180f, span, LowCeil, s * 0.37f);
            GraffitiWall(r, tag, new UnityEngine.Vector3(x0 + 0.006f, 0f, WallZ * 0.5f), -90f, WallZ, LowCeil, s * 0.21f + 0.5f);
            GraffitiWall(r, tag, new UnityEngine.Vector3(x1 - 0.006f, 0f, WallZ * 0.5f), 90f, WallZ, LowCeil, s * 0.53f + 0.2f);
            float WindowZ = WallZ - 0.006f;
            GraffitiWall(r, tag, new UnityEngine.Vector3((x0 + hyphyX[s].x) * 0.5f, 0f, WindowZ), 0f, hyphyX[s].x - x0, LowCeil, 0.1f);
            GraffitiWall(r, tag, new UnityEngine.Vector3((hyphyX[s].y + x1) * 0.5f, 0f, WindowZ), 0f, x1 - hyphyX[s].y, LowCeil, 0.7f);
            // The front wall takes three panels around the gap: one to its left, one to its right,
            // and a 1 m strip from 2.2 m over it. That strip crosses 2.3 m, so GraffitiWall splits
            // it into a 0.1 m tag band and a 0.9 m upper band.
            GraffitiWall(r, tag, new UnityEngine.Vector3((hyphyX[s].x + hyphyX[s].y) * 0.5f, 2.2f, WindowZ), 0f, hyphyX[s].y - hyphyX[s].x, 1f, 0.4f);
        }
        // The signs sit at x 5.1, 9.1 and 11.95, the centres of the three hyphyX gaps. They are
        // placed at z 5.085, beyond the front-wall line at 4.925.
        Decor(r, "WcSignWomen", new UnityEngine.Vector3(5.1f, 2.55f, 5.085f), new UnityEngine.Vector3(0.9f, 0.3f, 1), Mat(UnityEngine.Color.white, "club_wc_women.png", 1, 1, 0.8f, "club_wc_women.png", 0.15f), PrimitiveType.Quad, 180f);
        Decor(r, "WcSignMen", new UnityEngine.Vector3(9.1f, 2.55f, 5.085f), new UnityEngine.Vector3(0.9f, 0.3f, 1), Mat(UnityEngine.Color.white, "club_wc_men.png", 1, 1, 0.8f, "club_wc_men.png", 0.15f), PrimitiveType.Quad, 180f);
        Decor(r, "WcSignAll", new UnityEngine.Vector3(11.95f, 2.55f, 5.085f), new UnityEngine.Vector3(1.2f, 0.3f, 1), Mat(UnityEngine.Color.white, "club_wc_all.png", 1, 1, 0.8f, "club_wc_all.png", 0.15f), PrimitiveType.Quad, 180f);
        // Only the all-genders gap gets a hinged door here, and its leaf uses the dark graffiti
        // material.
        AllGendersDoor(r, graffiti);
        // Women: two stalls, a double sink counter and a pink neon strip.
        StallRow(r, WcWomenX0, 6.95f, 2, graffiti, paint);
        SinkCounter(r, new UnityEngine.Vector3(6.95f, 0, 3.05f), 90f, 2, paint, true);
        WcLights(r, new UnityEngine.Vector3(5.0f, 3.18f, 2.7f), 3.7f, new UnityEngine.Color(1f, 0.72f, 0.9f), cNeonPink);
        // Men: two stalls, two urinals with dividers, a single sink and a cyan neon strip.
        StallRow(r, 7.05f, 10.9f, 2, graffiti, paint);
        // The urinals go on the men's right wall (x 10.9) at z 2.45 and 3.4. The dividers sit at
        // 2.925, their midpoint, and 0.5 m beyond each (1.95 and 3.9), so each urinal has a
        // divider on both sides.
        foreach (float z in new[] { 2.45f, 3.4f }) Urinal(r, new UnityEngine.Vector3(10.9f, 0, z), 90f, paint);
        foreach (float z in new[] { 1.95f, 2.925f, 3.9f }) UrinalDivider(r, new UnityEngine.Vector3(10.9f, 0f, z), -90f);
        SinkCounter(r, new UnityEngine.Vector3(7.05f, 0, 3.15f), -90f, 1, paint, false);
        WcLights(r, new UnityEngine.Vector3(9f, 3.18f, 2.7f), 3.7f, new UnityEngine.Color(0.72f, 0.88f, 1f), cNeonCyan);
        // All genders: one toilet, paper holder, sink and a violet neon strip.
        ClubToilet(r, new UnityEngine.Vector3(12.35f, 0f, 0.02f), 0f, paint);
        PaperHolder(r, new UnityEngine.Vector3(12.95f, 0.75f, 0.75f), -90f);
        SinkCounter(r, new UnityEngine.Vector3(CW, 0, 3.35f), 90f, 1, paint, false);
        // The violet neon material is built inline here, while the pink and cyan strips use the
        // cNeonPink and cNeonCyan fields.
        WcLights(r, new UnityEngine.Vector3(12f, 3.18f, 2.5f), 1.8f, new UnityEngine.Color(0.85f, 0.75f, 1f), Mat(Rgb(170, 90, 255), null, 1f, 1f, 4f, null, 0.15f));
    }

    // Draws one graffiti panel. A panel that crosses the 2.3 m line is split there, and the
    // part above it uses the upper wall texture.
    private void GraffitiWall(UnityEngine.Transform r, string texture, UnityEngine.Vector3 bottomMiddle, float yaw, float width, float height, float offset)
    {
        // Panels under 5 cm in either direction are dropped, and this also covers slivers left by
        // a split. For example, a panel from 2.26 to 2.4 splits into a 0.04 m lower part, which is
        // skipped, and a 0.1 m upper part.
        if (width < 0.05f || height < 0.05f) return;
        // A split happens only when the panel starts below 2.3 and ends more than 5 cm above it,
        // so a panel that tops out between 2.3 and 2.35 stays whole with the tag texture. The
        // texture test stops an upper part from being split again.
        if (bottomMiddle.y < 2.3f && bottomMiddle.y + height > 2.35f && texture != "club_toilet_upper.jpg")
        {
            // Example: a bottom at 2.2 with a height of 1 gives lowH = 0.1, so a 0.1 m tag panel
            // runs up to 2.3 and a 0.9 m upper panel runs from 2.3 to 3.2. Neither call splits
            // again, because the lower part now ends exactly at 2.3 and the upper part carries the
            // upper texture.
            float lowH = 2.3f - bottomMiddle.y;
            GraffitiWall(r, texture, bottomMiddle, yaw, width, lowH, offset);
            GraffitiWall(r, "club_toilet_upper.jpg", bottomMiddle + new UnityEngine.Vector3(0f, lowH, 0f), yaw, width, height - lowH, offset * 1.7f);
        }
        else
        {
            // Any panel that starts at or above 2.29 uses the upper texture, whatever texture was
            // passed in.
            if (bottomMiddle.y >= 2.29f) texture = "club_toilet_upper.jpg";
            if (texture == "club_toilet_upper.jpg")
            {
                // The upper texture repeats once per 1.6 m in both directions, so its scale stays
                // the same on any panel size.
                UnityEngine.Material fill = Mat(UnityEngine.Color.white, texture, width / 1.6f, height / 1.6f, 0f, null, 0.55f);
                Decor(r, "GraffitiUpper", bottomMiddle + new UnityEngine.Vector3(0f, height * 0.5f, 0f), new UnityEngine.Vector3(width, height, 1f), fill, PrimitiveType.Quad, yaw);
            }
            else
            {
                // Across the panel the tag repeats every 1.6 m, but vertically it is scaled
                // against LowCeil. A full-height panel shows one vertical repeat, while a 0.1 m
                // band shows only a 0.1/LowCeil slice of it.
                var fill = Mat(UnityEngine.Color.white, texture, width / 1.6f, height / LowCeil, 0f, null, 0.55f);
                var q = Decor(r, "Graffiti", bottomMiddle + new UnityEngine.Vector3(0f, height * 0.5f, 0f), new UnityEngine.Vector3(width, height, 1f), fill, PrimitiveType.Quad, yaw);
                var filter = q.GetComponent<UnityEngine.MeshFilter>();
                // q is the object returned by Decor. An offset of 0 leaves the quad on its shared
                // mesh with no copy made.
                if (filter != null && filter.sharedMesh != null && offset != 0f)
                {
                    // Shift the texture along the panel so neighbouring walls don't repeat it.
                    var m = UnityEngine.Object.Instantiate(filter.sharedMesh);
                    // Instantiate makes a separate mesh, so shifting its UVs changes only this
                    // panel and not every other quad sharing the original mesh.
                    var uv = m.uv;
                    // Adding the offset to u slides the image sideways along the panel. For
                    // example, with offset 0.37 the men's back wall starts 0.37 of a repeat
                    // further along than the women's.
                    for (int i = 0; i < uv.Length; i++) uv[i] = new UnityEngine.Vector2(uv[i].x + offset, uv[i].y);
                    m.uv = uv;
                    filter.sharedMesh = m;
                }
            }
        }
    }

    /// <summary>
    /// Builds the all-genders door standing open. The frame goes on r, while the leaf and all its
    /// fittings are children of a hinge group turned by e, so they share the hinge's rotation. L is
    /// 0.9, the width of that section's hyphyX gap, and the leaf is lx = 0.8 wide, running from x 0
    /// to 0.8 in hinge space.
    /// </summary>
    private void AllGendersDoor(UnityEngine.Transform r, UnityEngine.Material leaf)
    {
        float wallZ = 4.92f;
        // sx puts the hinge 5 cm inside the gap's left edge at 11.5, and sz sets it 3 cm in from
        // the wall line at 4.92. e = 70 is the yaw the door stands at.
        float sx = 11.55f, sz = wallZ - 0.03f, L = 12.4f - 11.5f, e = 70f;
        UnityEngine.Material frame = Mat(Rgb(25, 25, 28), null, 1f, 1f, 0f, null, 0.5f);
        // The 5 cm posts cover 11.5–11.55 and 12.35–12.4, matching the gap's edges. The lintel's
        // centre height of 1.075 + 1.10 puts it on top of the 2.15 m posts.
        Decor(r, "AllDoorFrameL", new UnityEngine.Vector3(sx - 0.025f, 1.075f, wallZ), new UnityEngine.Vector3(0.05f, 2.15f, 0.1f), frame, PrimitiveType.Cube);
        Decor(r, "AllDoorFrameR", new UnityEngine.Vector3(sx + 0.825f, 1.075f, wallZ), new UnityEngine.Vector3(0.05f, 2.15f, 0.1f), frame, PrimitiveType.Cube);
        Decor(r, "AllDoorFrameTop", new UnityEngine.Vector3(sx + 0.4f, 1.0750f + 1.10f, wallZ), new UnityEngine.Vector3(L, 0.05f, 0.1f), frame, PrimitiveType.Cube);

        UnityEngine.Transform hinge = Group(r, "AllDoorHinge", new UnityEngine.Vector3(sx, 0, sz), e);
        float lx = L - 0.1f;
        // The leaf comes from Block, and its collider goes to MakeClubDoor together with the same
        // angle e, the leaf's centre and a slightly larger size (0.8 × 2.15 × 0.1).
        var aLeaf = Block(hinge, "AllDoorLeaf", new UnityEngine.Vector3(lx * 0.5f, 1.075f, 0f), new UnityEngine.Vector3(lx - 0.01f, 2.12f, 0.04f), leaf, PrimitiveType.Cube);
        MakeClubDoor(hinge, aLeaf.GetComponent<UnityEngine.Collider>(), e, 0f, new UnityEngine.Vector3(lx * 0.5f, 1.075f, 0f), new UnityEngine.Vector3(lx, 2.15f, 0.1f));

        UnityEngine.Material art = Mat(UnityEngine.Color.white, "club_graffiti_door.jpg", 1f, 1f, 0f, null, 0.2f);
        // The art quads sit 1 mm outside each face of the 4 cm leaf (±0.021 against ±0.02), and
        // the kick plates sit 3 mm outside. Each layer therefore lies in front of the one beneath
        // it rather than in the same plane.
        Decor(hinge, "AllDoorArtOut", new UnityEngine.Vector3(lx * 0.5f, 1.075f, 0.021f), new UnityEngine.Vector3(lx - 0.05f, 2.05f, 1f), art, PrimitiveType.Quad, 180f, 0, 0);
        Decor(hinge, "AllDoorArtIn", new UnityEngine.Vector3(lx * 0.5f, 1.075f, -0.021f), new UnityEngine.Vector3(lx - 0.05f, 2.05f, 1f), art, PrimitiveType.Quad);
        // Steel kick plates low on both faces.
        Decor(hinge, "AllDoorKickPlate", new UnityEngine.Vector3(lx * 0.5f, 0.12f, 0.023f), new UnityEngine.Vector3(lx - 0.08f, 0.18f, 0.004f), cSteel, PrimitiveType.Cube);
        Decor(hinge, "AllDoorKickPlateIn", new UnityEngine.Vector3(lx * 0.5f, 0.12f, -0.023f), new UnityEngine.Vector3(lx - 0.08f, 0.18f, 0.004f), cSteel, PrimitiveType.Cube);
        // The two hinge pins go at x 0.005, on the leaf's hinge edge.
        foreach (float hz in new[] { 0.25f, 1.9f }) Decor(hinge, "AllDoorHingePin", new UnityEngine.Vector3(0.005f, hz, 0f), new UnityEngine.Vector3(0.025f, 0.06f, 0.025f), cChrome, PrimitiveType.Cylinder);
        // hs = 1 places each handle part on the +z face in hinge space, and hs = -1 mirrors it on
        // the other face. The vacant indicator below is only on the +z face.
        foreach (float hs in new[] { 1f, -1f })
        {
            // Lever handle with rose, neck and lock rose on both faces.
            Decor(hinge, "AllDoorRose",      new UnityEngine.Vector3(lx - 0.08f,        1f,    hs * 0.026f), new UnityEngine.Vector3(0.05f,  0.006f, 0.05f),  cChrome, PrimitiveType.Cylinder, 0f, 90f, 0f);
            Decor(hinge, "AllDoorLever",     new UnityEngine.Vector3(lx - 0.13f,        1f,    hs * 0.05f ), new UnityEngine.Vector3(0.12f,  0.018f, 0.018f), cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(hinge, "AllDoorLeverNeck", new UnityEngine.Vector3(lx - 0.08f,        1f,    hs * 0.038f), new UnityEngine.Vector3(0.018f, 0.025f, 0.018f), cChrome, PrimitiveType.Cylinder, 0f, 90f, 0f);
            Decor(hinge, "AllDoorLockRose",  new UnityEngine.Vector3(lx - 0.08f,        1.13f, hs * 0.025f), new UnityEngine.Vector3(0.045f, 0.005f, 0.045f), cChrome, PrimitiveType.Cylinder, 0f, 90f, 0f);
        }
        Decor(hinge, "AllDoorVacant", new UnityEngine.Vector3(lx - 0.08f, 1.13f, 0.029f), new UnityEngine.Vector3(0.026f, 0.012f, 0.002f), Mat(Rgb(40, 200, 80), null, 1f, 1f, 0.8f, null, 0.15f), PrimitiveType.Cube);
        Decor(hinge, "AllDoorSticker", new UnityEngine.Vector3(lx * 0.5f, 1.55f, 0.0225f), new UnityEngine.Vector3(0.22f, 0.055f, 1f), Mat(UnityEngine.Color.white, "club_wc_all.png", 1, 1, 0.4f, "club_wc_all.png", 0.15f), PrimitiveType.Quad, 180f);

        // The floor stop is placed where the leaf's free end rests at angle e: as a Unity yaw, e
        // turns the hinge-local point (lx, 0, 0) to (lx·cos e, 0, −lx·sin e). With e = 70 and lx =
        // 0.8, that gives x ≈ 11.55 + 0.05 + 0.27 = 11.87 and z ≈ 4.89 − 0.75 − 0.04 = 4.10.
        Decor(r, "AllDoorStop", new UnityEngine.Vector3(sx + 0.05f + lx * Mathf.Cos(e * Mathf.Deg2Rad), 0.02f, sz - lx * Mathf.Sin(e * Mathf.Deg2Rad) - 0.04f), new UnityEngine.Vector3(0.04f, 0.04f, 0.04f), cBlack, PrimitiveType.Cylinder);
    }

    /// <summary>
    /// Draws a size from 0.05 to 0.075 and a seed from 0 to 999 out of rnd, so the same rnd
    /// sequence always gives the same wads.
    /// </summary>
    private void CrumpledTowel(UnityEngine.Transform r, UnityEngine.Vector3 p, UnityEngine.Material towel, System.Random rnd)
    {
        CrumpledPaper(r, p, 0.05f + (float)rnd.NextDouble() * 0.025f, rnd.Next(1000));
    }

    /// <summary>
    /// The neon strip hangs 3 cm below center, and the point light hangs 35 cm below it, under the
    /// strip.
    /// </summary>
    private void WcLights(UnityEngine.Transform r, UnityEngine.Vector3 center, float stripLength, UnityEngine.Color light, UnityEngine.Material neon)
    {
        Decor(r, "WcNeonStrip", center - new UnityEngine.Vector3(0f, 0.03f, 0f), new UnityEngine.Vector3(stripLength, 0.025f, 0.025f), neon, PrimitiveType.Cube);
        PointLight(r, center - new UnityEngine.Vector3(0f, 0.35f, 0f), light, 6f, 1.9f);
    }

    // A row of stalls with swing doors.
    // x0..x1 spans one side of the room; the cubicle's open front faces the aisle.
    private void StallRow(UnityEngine.Transform r, float x0, float x1, int count, UnityEngine.Material partition, UnityEngine.Material porcelain)
    {
        // pitch is the width given to each stall. For the men's row it is 3.85 / 2 = 1.925.
        float pitch = (x1 - x0) / count;
        UnityEngine.Material hardware = Mat(Rgb(60, 62, 68), null, 1f, 1f, 0f, null, 0.6f);
        // count stalls need count + 1 side panels, and the two end panels move 2 cm inward. For
        // the men's row the panels are at 7.07, 8.975 and 10.88.
        for (int d = 0; d <= count; d++)
        {
            float px = x0 + d * pitch + (d == 0 ? 0.02f : d == count ? -0.02f : 0f);
            // Each panel runs from z 0 to the front line at z 1.7 and from y 0.15 to 2.1, with a
            // foot near each end.
            Block(r, "StallSide", new UnityEngine.Vector3(px, 1.125f, 0.85f), new UnityEngine.Vector3(0.035f, 1.95f, 1.7f), partition, PrimitiveType.Cube);
            foreach (float lz in new[] { 0.15f, 1.6f })
                Decor(r, "StallFoot", new UnityEngine.Vector3(px, 0.075f, lz), new UnityEngine.Vector3(0.04f, 0.15f, 0.04f), hardware, PrimitiveType.Cylinder);
        }
        // A single rail spans the whole row along the front line at 2.12 m, just above the panel
        // tops at 2.1.
        Decor(r, "StallRail", new UnityEngine.Vector3(x0 + count * pitch * 0.5f, 2.12f, 1.7f), new UnityEngine.Vector3(count * pitch, 0.035f, 0.05f), hardware, PrimitiveType.Cube);
        for (int i = 0; i < count; i++)
        {
            // cx is the stall's left edge and doorx its centre. ox is the hinge, 12 cm in from cx,
            // and a = ox + 0.85 is the right edge of the door opening. The front is filled by a
            // post from cx to ox and a panel from a to the next edge. For the men's first stall:
            // ox = 7.17, a = 8.02, and the panel is 8.02–8.975.
            float cx = x0 + i * pitch, doorx = cx + pitch * 0.5f;
            float ox = cx + 0.12f;
            float a = ox + 0.85f;
            Block(r, "StallFront", new UnityEngine.Vector3((a + cx + pitch) * 0.5f, 1.125f, 1.7f), new UnityEngine.Vector3(cx + pitch - a, 1.95f, 0.035f), partition, PrimitiveType.Cube);
            Block(r, "StallFrontPost", new UnityEngine.Vector3((cx + ox) * 0.5f, 1.125f, 1.7f), new UnityEngine.Vector3(ox - cx, 1.95f, 0.035f), partition, PrimitiveType.Cube);
            // Each door stands open at its own angle: -82° for the first stall, then -100 - 4i, so
            // -104° for the second.
            float sa = (i == 0 ? -82f : -100f - i * 4f);
            UnityEngine.Transform h = Group(r, "StallDoorHinge", new UnityEngine.Vector3(ox, 0, 1.7f), sa);
            var leaf = Block(h, "StallDoor", new UnityEngine.Vector3(0.425f, 1.125f, 0f), new UnityEngine.Vector3(0.83f, 1.9f, 0.03f), partition, PrimitiveType.Cube);
            // The same sa goes to MakeClubDoor, and the leaf centre (0.425, 1.125) matches the
            // leaf built on the line above.
            var door = MakeClubDoor(h, leaf.GetComponent<UnityEngine.Collider>(), sa, 0f, new UnityEngine.Vector3(0.425f, 1.125f, 0f), new UnityEngine.Vector3(0.85f, 1.95f, 0.08f));
            float dx = ox + 0.425f;
            // All points are in r's local space. dx is the middle of the door opening; front lies
            // 0.85 m outside the front line and entry 0.35 m inside it; inside is the stall's
            // centre, and seat sits over the toilet at y 0.5. women is true only for rows that
            // start left of WcWall1.
            clubStalls.Add(new ClubStall { door = door, women = x0 < WcWall1, front = new UnityEngine.Vector3(dx, 0f, 1.7f + 0.85f), entry = new UnityEngine.Vector3(dx, 0f, 1.7f - 0.35f), inside = new UnityEngine.Vector3(doorx, 0f, 0.92f), seat = new UnityEngine.Vector3(doorx, 0.50f, 0.36f) });
            UnityEngine.Material paper = Mat(UnityEngine.Color.white, "club_graffiti_door.jpg", 1f, 1f, 0f, null, 0.4f);
            Decor(h, "StallDoorArtOut", new UnityEngine.Vector3(0.425f, 1.125f, 0.016f), new UnityEngine.Vector3(0.81f, 1.87f, 1f), paper, PrimitiveType.Quad, 180f, 0, 0);
            Decor(h, "StallDoorArtIn", new UnityEngine.Vector3(0.425f, 1.125f, -0.016f), new UnityEngine.Vector3(0.81f, 1.87f, 1f), paper, PrimitiveType.Quad);
            // Lock with a green sign on the outer face, and a coat hook inside.
            Decor(h, "StallLock", new UnityEngine.Vector3(0.77f, 1f, -0.02f), new UnityEngine.Vector3(0.06f, 0.03f, 0.02f), cChrome, PrimitiveType.Cube);
            Decor(h, "StallLockSign", new UnityEngine.Vector3(0.77f, 1f, 0.018f), new UnityEngine.Vector3(0.05f, 0.02f, 0.005f), Mat(Rgb(40, 200, 80), null, 1f, 1f, 1.5f, null, 0.15f), PrimitiveType.Cube);
            Decor(h, "StallHook", new UnityEngine.Vector3(0.425f, 1.75f, -0.04f), new UnityEngine.Vector3(0.02f, 0.02f, 0.06f), cChrome, PrimitiveType.Cube);
            // The toilet is centred in the stall, 2 cm off z 0, at yaw 0.
            ClubToilet(r, new UnityEngine.Vector3(doorx, 0, 0.02f), 0f, porcelain);
            // Throw up at the bowl, kneeling in front of it.
            var stall = clubStalls[clubStalls.Count - 1];
            UnityEngine.Vector3 kneel = new UnityEngine.Vector3(doorx, 0f, 0.98f);
            // The key uses the list count after the Add, so keys start at "clubstall1". Women are
            // built first, so their stalls get 1 and 2 and the men's get 3 and 4. The same key is
            // tested against takenKneelSpots and passed to PlayerThrowUpAt.
            string zoneKey = "clubstall" + clubStalls.Count.ToString();
            // The action converts the kneel point to world space when the zone is used and turns
            // the player to r's yaw + 180°, facing toward the bowl. The check returns "Occupied"
            // if the stall has a user or its kneel spot is taken, otherwise "Your hands are full"
            // if something or the mic is held, and otherwise null.
            ClickZone(r, "ThrowUpZone", new UnityEngine.Vector3(doorx, 0.45f, 0.72f), new UnityEngine.Vector3(0.5f, 0.5f, 0.35f), "Throw up", () => PlayerThrowUpAt(r.TransformPoint(kneel), r.eulerAngles.y + 180f, zoneKey, ClubVomitTexts), () => stall.user != null || takenKneelSpots.Contains(zoneKey) ? "Occupied" : held != null || micHeld ? "Your hands are full" : null, 2.2f, false, null);
            // The paper holder goes on the stall's left panel, and the bin goes near the right
            // panel, 20 cm in from both that edge and z 0.
            PaperHolder(r, new UnityEngine.Vector3(cx + 0.04f, 0.75f, 0.7f), 90f);
            // The bin profile is an open cup: 0.1 at the base, 0.11 at the 0.3 m rim, then a 5 mm
            // wall turning back down to an inner floor at 0.01.
            Lathe(r, "StallBin", new UnityEngine.Vector3(cx + pitch - 0.2f, 0, 0.2f), new UnityEngine.Vector2[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.1f, 0f), new UnityEngine.Vector2(0.11f, 0.3f), new UnityEngine.Vector2(0.105f, 0.3f), new UnityEngine.Vector2(0f, 0.01f) }, hardware, 1f);
        }
    }

    /// <summary>
    /// Builds the toilet inside its own group, so pos and yaw move every part together. The cistern
    /// spans 0.43–0.81 in height, its lid covers 0.805–0.835, the flush plate covers 0.836–0.844,
    /// and the buttons sit just above the plate at 0.846.
    /// </summary>
    private void ClubToilet(UnityEngine.Transform r, UnityEngine.Vector3 pos, float yaw, UnityEngine.Material porcelain)
    {
        UnityEngine.Transform t = Group(r, "ClubToilet", pos, yaw);
        UnityEngine.Material seatMat = Mat(Rgb(20, 20, 22), null, 1f, 1f, 0f, null, 0.6f);
        Lathe(t, "ToiletFoot", new UnityEngine.Vector3(0f, 0, 0.38f), new UnityEngine.Vector2[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.13f, 0f), new UnityEngine.Vector2(0.11f, 0.2f), new UnityEngine.Vector2(0.15f, 0.36f), new UnityEngine.Vector2(0f, 0.36f) }, porcelain, 1f);
        Lathe(t, "ToiletBowl", new UnityEngine.Vector3(0f, 0.3f, 0.40f), new UnityEngine.Vector2[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0.16f, 0f), new UnityEngine.Vector2(0.19f, 0.06f), new UnityEngine.Vector2(0.19f, 0.10f), new UnityEngine.Vector2(0.15f, 0.10f), new UnityEngine.Vector2(0.12f, 0.04f), new UnityEngine.Vector2(0f, 0.04f) }, porcelain, 1f);
        Decor(t, "ToiletWater", new UnityEngine.Vector3(0f, 0.345f, 0.40f), new UnityEngine.Vector3(0.22f, 0.002f, 0.22f), Glass(Rgb(170, 210, 230), 0.6f, 0.95f, 0f), PrimitiveType.Cylinder);
        Lathe(t, "ToiletSeat", new UnityEngine.Vector3(0f, 0.405f, 0.40f), new UnityEngine.Vector2[] { new UnityEngine.Vector2(0.12f, 0f), new UnityEngine.Vector2(0.2f, 0f), new UnityEngine.Vector2(0.2f, 0.02f), new UnityEngine.Vector2(0.12f, 0.02f) }, seatMat, 1f);
        // The lid stands up behind the seat at z 0.21, tilted 8° so it leans back toward the
        // cistern.
        Decor(t, "ToiletLid", new UnityEngine.Vector3(0f, 0.62f, 0.21f), new UnityEngine.Vector3(0.38f, 0.40f, 0.02f), seatMat, PrimitiveType.Cube, 0f, -8f);
        // Close-coupled cistern against the wall behind the bowl, with a two-button flush plate.
        Block(t, "ToiletTank", new UnityEngine.Vector3(0f, 0.62f, 0.100f), new UnityEngine.Vector3(0.42f, 0.38f, 0.16f), porcelain, PrimitiveType.Cube);
        Decor(t, "ToiletTankLid", new UnityEngine.Vector3(0f, 0.36f + 0.46f, 0.100f), new UnityEngine.Vector3(0.45f, 0.03f, 0.19f), porcelain, PrimitiveType.Cube);
        Decor(t, "FlushPlate", new UnityEngine.Vector3(0f, 0.84f, 0.100f), new UnityEngine.Vector3(0.14f, 0.008f, 0.08f), cChrome, PrimitiveType.Cube);
        Decor(t, "FlushButtonA", new UnityEngine.Vector3(-0.030f, 0.846f, 0.100f), new UnityEngine.Vector3(0.05f, 0.006f, 0.06f), cSteel, PrimitiveType.Cube);
        Decor(t, "FlushButtonB", new UnityEngine.Vector3(0.030f, 0.846f, 0.100f), new UnityEngine.Vector3(0.05f, 0.006f, 0.06f), cSteel, PrimitiveType.Cube);
    }

    /// <summary>
    /// Builds the holder in its own group, so yaw turns the arm, roll and hanging sheet together.
    /// The roll hangs 6 cm below the arm, and the sheet hangs in front of it to 0.22 m below the
    /// arm.
    /// </summary>
    private void PaperHolder(UnityEngine.Transform r, UnityEngine.Vector3 pos, float yaw)
    {
        UnityEngine.Transform t = Group(r, "PaperHolder", pos, yaw);
        Decor(t, "PaperArm", new UnityEngine.Vector3(0f, 0f, 0.05f), new UnityEngine.Vector3(0.12f, 0.015f, 0.1f), cChrome, PrimitiveType.Cube);
        Decor(t, "PaperRoll", new UnityEngine.Vector3(0f, -0.06f, 0.08f), new UnityEngine.Vector3(0.11f, 0.06f, 0.11f), Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.05f), PrimitiveType.Cylinder, 0f, 0f, 90f);
        // The sheet hangs down from the roll.
        Decor(t, "PaperTail", new UnityEngine.Vector3(0f, -0.15f, 0.135f), new UnityEngine.Vector3(0.10f, 0.14f, 0.003f), Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.05f), PrimitiveType.Cube, 0f, 0f, 0f);
    }

    private static void BuildUrinalMeshes()
    {
        // Once urinalOuter is set, later calls return here and reuse the meshes already built.
        if (urinalOuter != null) return;
        // Half-extents of the shell: 0.19 across, 0.31 tall and 0.17 deep.
        UnityEngine.Vector3 radius = new UnityEngine.Vector3(0.19f, 0.31f, 0.17f);
        // Ellipsoid dome in parametric form with a waist pinch.
        System.Func<float, float, UnityEngine.Vector3> dome = (t, ph) =>
        {
            // t is the angle from the -z pole, and ph is the angle around it. w is the point's
            // height on the unit shape, and x is scaled by 1 - 0.14w, so the width falls to 0.86
            // at the top (w = 1) and grows to 1.14 at the bottom (w = -1).
            float w = Mathf.Sin(t) * Mathf.Sin(ph);
            return new UnityEngine.Vector3(Mathf.Sin(t) * Mathf.Cos(ph) * (1f - 0.14f * w), w, -Mathf.Cos(t));
        };
        // Outer: the dome shell plus a rolled rim leading into the bowl.
        var v = new System.Collections.Generic.List<UnityEngine.Vector3>();
        var nrm = new System.Collections.Generic.List<UnityEngine.Vector3>();
        var tris = new System.Collections.Generic.List<int>();
        // Each ring stores segs + 1 vertices, the last repeating the first position. The seam
        // therefore has its own column, and the index loops never wrap around.
        const int segs = 32, hs = 18;
        // tMax is 140° in radians, so the shell runs from the pole at z = -1 past the equator to z
        // = -cos 140° ≈ 0.77 before the rim starts.
        float tMax = 2.443461f;
        int ring = 0;
        for (int h = 0; h <= hs; h++)
        {
            float t = tMax * h / hs;
            for (int s = 0; s <= segs; s++)
            {
                UnityEngine.Vector3 p = dome(Mathf.Max(t, 0.001f), s * 6.2831853f / segs);
                v.Add(UnityEngine.Vector3.Scale(p, radius));
                // The reference normal is p divided component-wise by radius and then normalised,
                // which is the plain ellipsoid normal without the pinch. It only guides
                // FixWinding, because this mesh later recalculates its normals.
                nrm.Add(new UnityEngine.Vector3(p.x / radius.x, p.y / radius.y, p.z / radius.z).normalized);
            }
            // ring counts the rows so one index loop can cover the shell and the rim together.
            // After this loop it is hs + 1 = 19.
            ring++;
        }
        // Rim: from the dome's edge inward to the inner shell, bulging forward on the way.
        for (int k = 1; k <= 5; k++)
        {
            float a = k / 5f;
            for (int s = 0; s <= segs; s++)
            {
                float ph = s * 6.2831853f / segs;
                UnityEngine.Vector3 p0 = dome(tMax, ph);
                UnityEngine.Vector3 zp = p0 * 0.88f;
                UnityEngine.Vector3 mm = UnityEngine.Vector3.Lerp(p0, zp, a) + new UnityEngine.Vector3(0f, 0f, 0.07f * Mathf.Sin(a * 3.1415927f));
                v.Add(UnityEngine.Vector3.Scale(mm, radius));
                nrm.Add(UnityEngine.Vector3.forward);
            }
            ring++;
        }
        // Each quad joins ring h to ring h + 1: i is column s on ring h, i + segs + 1 is the same
        // column on the next ring, and j is the next column there. With 24 rings that makes 23 ×
        // 32 quads of two triangles each.
        for (int h = 0; h < ring - 1; h++)
            for (int s = 0; s < segs; s++)
            {
                int i = h * (segs + 1) + s, j = i + (segs + 1) + 1;
                tris.AddRange(new[] { i, i + (segs + 1), i + 1, i + 1, i + (segs + 1), j });
            }
        // FixWinding receives the positions, the reference normals and the triangles. The outer
        // mesh then gets only vertices and triangles, with its normals recalculated, so the rim's
        // forward normals are not stored.
        FixWinding(v, nrm, tris);
        UnityEngine.Mesh mo = new UnityEngine.Mesh { name = "UrinalOuter" };
        urinalOuter = mo;
        urinalOuter.vertices = v.ToArray();
        urinalOuter.triangles = tris.ToArray();
        urinalOuter.RecalculateNormals();
        urinalOuter.RecalculateBounds();
        // Inner: the same dome scaled down, with normals facing into the bowl.
        v = new System.Collections.Generic.List<UnityEngine.Vector3>();
        nrm = new System.Collections.Generic.List<UnityEngine.Vector3>();
        tris = new System.Collections.Generic.List<int>();
        ring = 0;
        for (int h = 0; h <= hs; h++)
        {
            // The rows run from tMax back down to 0, the reverse of the outer loop, so the first
            // ring here is the one the rim ends on.
            float t = tMax * (1f - (float)h / hs);
            for (int s = 0; s <= segs; s++)
            {
                UnityEngine.Vector3 p = dome(Mathf.Max(t, 0.001f), s * 6.2831853f / segs) * 0.88f;
                v.Add(UnityEngine.Vector3.Scale(p, radius));
                // The normals are negated so they point into the bowl, and unlike the outer mesh
                // this list is assigned to the mesh as it is.
                nrm.Add(-new UnityEngine.Vector3(p.x / radius.x, p.y / radius.y, p.z / radius.z).normalized);
            }
            ring++;
        }
        for (int h = 0; h < ring - 1; h++)
            for (int s = 0; s < segs; s++)
            {
                int i = h * (segs + 1) + s, j = i + (segs + 1) + 1;
                tris.AddRange(new[] { i, i + (segs + 1), i + 1, i + 1, i + (segs + 1), j });
            }
        FixWinding(v, nrm, tris);
        UnityEngine.Mesh mi = new UnityEngine.Mesh { name = "UrinalInner" };
        urinalInner = mi;
        urinalInner.vertices = v.ToArray();
        urinalInner.triangles = tris.ToArray();
        urinalInner.normals = nrm.ToArray();
        urinalInner.RecalculateBounds();
    }
}
