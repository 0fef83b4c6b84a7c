/*
 * Builds lounge furniture and light fittings from primitive shapes, lathed profiles and soft
 * boxes, each parented under the transform passed in as r. Most pieces go inside a Group made at a
 * position and yaw, so their offsets are local to that piece. Sofa and ClubArmchair share
 * SoftCouch for their upholstery, then add solid boxes and seat points; a sofa's NPC seats are
 * spaced to match its cushions. ClubAshtray makes an ash-pile group and a click zone that calls
 * FlickAsh, which adds random ash flecks and trims old ones. BubbleSeconds turns text length into
 * a display time, and InSmokeRoom tests a world point against club-local bounds.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Food;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Activities;
using Il2CppScheduleOne.NPCs.Movement;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.ObjectScripts.WorldSpaceUI;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Products;
using Il2CppScheduleOne.UI;
using MelonLoader;
using Il2CppRootMotion.FinalIK;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime.XrefScans;
using Il2CppInterop.Runtime;
using static Il2CppScheduleOne.DevUtilities.Staircase;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// Offsets are local to the sconce group; z is depth out from the wall. The emissive fan mesh
    /// is scaled 0.13 in x and y only.
    /// </summary>
    void DecoSconce(Transform r, Vector3 wallPos, float yaw, Material brass) {
        Transform s = Group(r, "DecoSconce", wallPos, yaw);
        Material plate = Mat(Rgb(20,16,14), null, 1f, 1f, 0f, null, 0.85f);
        Decor(s, "SconcePlate", new Vector3(0,0,0.006f), new Vector3(0.16f,0.34f,0.012f), plate, PrimitiveType.Cube, 0,0,0);
        Decor(s, "SconcePlateEdge", new Vector3(0,0,0.004f), new Vector3(0.175f,0.355f,0.008f), brass, PrimitiveType.Cube, 0,0,0);
        // Three brass steps sit stacked above the plate at heights 0.18, 0.205 and 0.23, narrowing
        // from 0.12 to 0.08 to 0.04 wide.
        for (int i=0;i<3;i++) Decor(s, "SconceStep", new Vector3(0,0.18f+i*0.025f,0.008f), new Vector3(0.12f-i*0.04f,0.025f,0.016f), brass, PrimitiveType.Cube, 0,0,0);
        Decor(s, "SconceStem", new Vector3(0,-0.04f,0.04f), new Vector3(0.02f,0.02f,0.07f), brass, PrimitiveType.Cube, 0,0,0);
        Material bl = Mat(Rgb(255,232,196), null, 1f, 1f, 1.6f, null, 0.4f);
        GameObject fan = MeshDecor(s, "SconceFan", FanMesh(), new Vector3(0,-0.04f,0.075f), Quaternion.identity, bl);
        fan.transform.localScale = new Vector3(0.13f,0.13f,1f);
        // Seven ribs, with i from 0 to 6 inclusive, fan across 180 degrees in 30-degree steps.
        // Each rib is rotated to a-90 and then pushed out half its 0.13 length along its own
        // rotated up axis, so it starts at the hub instead of being centred on it. For i=0 the
        // rotation is -90 about z, so the rib points along +x; for i=6 it points along -x.
        for (int i = 0; i <= 6; i++) {
            float a = 180f * i / 6f;
            GameObject rib = Decor(s, "SconceRib", new Vector3(0,-0.04f,0.073f), new Vector3(0.006f,0.13f,0.006f), brass, PrimitiveType.Cube,0,0,0);
            rib.transform.localRotation = Quaternion.Euler(0,0,a - 90f);
            rib.transform.localPosition += rib.transform.localRotation * new Vector3(0,0.065f,0);
        }
        // Twelve rim pieces cover the half circle in 15-degree arcs (PI/12). Each sits at the
        // arc's midpoint m on radius 0.132 and is rotated by m, which turns its long y axis along
        // the tangent.
        for (int i = 0; i < 12; i++) {
            float a = i * Mathf.PI/12f, b2 = (i+1) * Mathf.PI/12f, m = (a+b2)/2f;
            GameObject rim = Decor(s, "SconceRim", new Vector3(Mathf.Cos(m)*0.132f, -0.04f + Mathf.Sin(m)*0.132f, 0.073f), new Vector3(0.009f,0.036f,0.009f), brass, PrimitiveType.Cube,0,0,0);
            rim.transform.localRotation = Quaternion.Euler(0,0,m*Mathf.Rad2Deg);
        }
        // The 0.27-wide base bar spans the fan's diameter of 2 × 0.132 = 0.264.
        Decor(s, "SconceBase", new Vector3(0,-0.045f,0.075f), new Vector3(0.27f,0.012f,0.012f), brass, PrimitiveType.Cube,0,0,0);
        Decor(s, "SconceFinial", new Vector3(0,-0.12f,0.03f), new Vector3(0.035f,0.05f,0.035f), brass, PrimitiveType.Sphere, 0,0,0);
    }
    /// <summary>
    /// ceiling is a height above floorPos. The canopy and rod hang from the ceiling point p, and
    /// the tiers hang from baseY = ceiling - 0.58. For a ceiling of 3, the top tier sits at 2.42
    /// above the floor.
    /// </summary>
    void DecoPendant(Transform r, Vector3 floorPos, float ceiling, Material brass) {
        Vector3 p = floorPos + new Vector3(0,ceiling,0);
        Decor(r, "DecoCanopy", p - new Vector3(0,0.02f,0), new Vector3(0.14f,0.02f,0.14f), brass, PrimitiveType.Cylinder, 0,0,0);
        Decor(r, "DecoRod", p - new Vector3(0,0.30f,0), new Vector3(0.014f,0.28f,0.014f), brass, PrimitiveType.Cylinder, 0,0,0);
        Material cream = Mat(Rgb(255,244,226), null, 1f, 1f, 0.75f, null, 0.55f);
        Material dome = Mat(Rgb(255,238,210), null, 1f, 1f, 1.6f, null, 0.3f);
        float baseY = ceiling - 0.58f;
        float[] tierR = new[]{0.2f, 0.155f, 0.11f};
        // Each tier sits 0.075 below the one before it, with a slightly wider brass band 0.035
        // under it. Only the first two tiers get a thin step, so no step hangs below the last
        // tier.
        for (int i = 0; i < 3; i++) {
            float y = baseY - i*0.075f;
            Decor(r, "DecoTier", floorPos + new Vector3(0,y,0), new Vector3(tierR[i]*2,0.032f,tierR[i]*2), cream, PrimitiveType.Cylinder, 0,0,0);
            Decor(r, "DecoBand", floorPos + new Vector3(0,y-0.035f,0), new Vector3(tierR[i]*2+0.014f,0.007f,tierR[i]*2+0.014f), brass, PrimitiveType.Cylinder, 0,0,0);
            if (i < 2) Decor(r, "DecoStep", floorPos + new Vector3(0,y-0.040f,0), new Vector3(tierR[i]*2-0.01f,0.003f,tierR[i]*2-0.01f), brass, PrimitiveType.Cylinder, 0,0,0);
        }
        Decor(r, "DecoDome", floorPos + new Vector3(0,baseY-0.20f,0), new Vector3(0.16f,0.09f,0.16f), dome, PrimitiveType.Sphere, 0,0,0);
        Decor(r, "DecoDomeRing", floorPos + new Vector3(0,baseY-0.19f,0), new Vector3(0.17f,0.006f,0.17f), brass, PrimitiveType.Cylinder, 0,0,0);
        // Eight ribs ring the dome every 45 degrees at radius 0.06. Each is yawed to its own angle
        // first and then tilted -50 about x, so the tilt leans outward in that rib's direction.
        for (int i = 0; i < 8; i++) {
            float a = i*45f;
            float py = baseY - 0.215f;
            GameObject rib = Decor(r, "DecoRib", floorPos + new Vector3(Mathf.Sin(a*Mathf.Deg2Rad)*0.06f, py, Mathf.Cos(a*Mathf.Deg2Rad)*0.06f), new Vector3(0.006f,0.04f,0.006f), brass, PrimitiveType.Cube, 0,0,0);
            rib.transform.localRotation = Quaternion.Euler(0, a, 0) * Quaternion.Euler(-50,0,0);
        }
        Decor(r, "DecoFinial", floorPos + new Vector3(0,baseY-0.255f,0), new Vector3(0.03f,0.045f,0.03f), brass, PrimitiveType.Sphere, 0,0,0);
        // The light sits 0.30 below baseY, just under the finial.
        PointLight(r, floorPos + new Vector3(0,baseY-0.30f,0), new Color(1f,0.8f,0.55f), 3.2f, 1.2f);
    }
    /// <summary>
    /// The table is always built with its long side on the group's x axis. When size.y is larger,
    /// the group is yawed 90 instead. For example, size (0.6, 1.2) gives yaw 90, len 1.2 and wid
    /// 0.6. Marble tiling scales with size over 0.8.
    /// </summary>
    void DecoLowTable(Transform r, Vector3 pos, Vector2 size, Material brass) {
        Material black = Mat(Rgb(16,14,15), null, 1f, 1f, 0f, null, 0.92f);
        Material marble = Mat(Rgb(70,62,58), "club_marble.jpg", size.x/0.8f, size.y/0.8f, 0f, null, 0.9f);
        float yaw = size.x >= size.y ? 0f : 90f;
        float len = Mathf.Max(size.x, size.y), wid = Mathf.Min(size.x, size.y);
        Transform t = Group(r, "DecoLowTable", pos, yaw);
        SolidBox(t, new Vector3(0,0.2f,0), new Vector3(len,0.42f,wid));
        Soft(t, "TableTop", new Vector3(0,0.385f,0), new Vector3(len,0.05f,wid), 0.024f, black);
        Decor(t, "TableInset", new Vector3(0,0.4105f,0), new Vector3(len-0.12f,0.002f,wid-0.12f), marble, PrimitiveType.Cube, 0,0,0);
        Decor(t, "TableInlayL", new Vector3(0,0.4115f,wid/2-0.05f), new Vector3(len-0.10f,0.002f,0.008f), brass, PrimitiveType.Cube, 0,0,0);
        Decor(t, "TableInlayR", new Vector3(0,0.4115f,-wid/2+0.05f), new Vector3(len-0.10f,0.002f,0.008f), brass, PrimitiveType.Cube, 0,0,0);
        foreach (float s in new[]{-1f,1f}) Decor(t, "TableInlayEnd", new Vector3(s*(len/2-0.05f),0.4115f,0), new Vector3(0.008f,0.002f,wid-0.1f), brass, PrimitiveType.Cube, 0,0,0);
        Decor(t, "TableBand", new Vector3(0,0.385f,0), new Vector3(len+0.006f,0.012f,wid+0.006f), brass, PrimitiveType.Cube, 0,0,0);
        // The pedestal stacks three tiers of height 0.05, 0.24 and 0.07, for 0.36 in total. Widths
        // are wid times fr, and lengths are scaled so the bottom tier is len-0.3 long. For len 1.2
        // the lengths are 0.9, 0.7 and 0.525.
        float[] fr = {0.72f,0.56f,0.42f}; float[] fh = {0.05f,0.24f,0.07f};
        float y0 = 0f;
        for (int i = 0; i < 3; i++) {
            float sl = (len-0.3f)*fr[i]/0.72f, sw = wid*fr[i];
            Decor(t, "TableStep", new Vector3(0,y0+fh[i]/2,0), new Vector3(sl,fh[i],sw), black, PrimitiveType.Cube, 0,0,0);
            Decor(t, "TableStepBrass", new Vector3(0,y0+fh[i]-0.006f,0), new Vector3(sl+0.008f,0.01f,sw+0.008f), brass, PrimitiveType.Cube, 0,0,0);
            // y0 carries the top of each tier up to become the base of the next.
            y0 += fh[i];
        }
        // Seven flutes on each long face of the middle tier, spaced at that tier's length divided
        // by 7. They are centred at y 0.17, the middle tier's centre (0.05 + 0.24/2), and sit
        // 0.002 outside its face.
        for (int i = -3; i <= 3; i++) foreach (float s in new[]{-1f,1f})
            Decor(t, "TableFlute", new Vector3(i*(len-0.3f)*0.56f/0.72f/7, 0.17f, s*(wid*0.56f/2+0.002f)), new Vector3(0.012f,0.2f,0.004f), brass, PrimitiveType.Cube, 0,0,0);
    }
    /// <summary>
    /// A fixed 0.5 footprint with no size or yaw parameter. The solid box covers the full 0.55
    /// height.
    /// </summary>
    void DecoSideTable(Transform r, Vector3 pos, Material brass) {
        Material black = Mat(Rgb(16,14,15), null, 1f, 1f, 0f, null, 0.92f);
        Transform t = Group(r, "DecoSideTable", pos);
        SolidBox(t, new Vector3(0,0.27f,0), new Vector3(0.5f,0.55f,0.5f));
        Decor(t, "SideTop", new Vector3(0,0.53f,0), new Vector3(0.5f,0.02f,0.5f), black, PrimitiveType.Cylinder, 0,0,0);
        Decor(t, "SideRim", new Vector3(0,0.53f,0), new Vector3(0.512f,0.012f,0.512f), brass, PrimitiveType.Cylinder, 0,0,0);
        Decor(t, "SideCore", new Vector3(0,0.28f,0), new Vector3(0.09f,0.24f,0.09f), black, PrimitiveType.Cylinder, 0,0,0);
        // Eight brass flutes sit around the black core at radius 0.05, every 45 degrees.
        for (int i = 0; i < 8; i++) {
            float a = i*45f*Mathf.Deg2Rad;
            Decor(t, "SideFlute", new Vector3(Mathf.Cos(a)*0.05f,0.28f,Mathf.Sin(a)*0.05f), new Vector3(0.012f,0.24f,0.012f), brass, PrimitiveType.Cylinder, 0,0,0);
        }
        Decor(t, "SideCollar", new Vector3(0,0.51f,0), new Vector3(0.14f,0.02f,0.14f), brass, PrimitiveType.Cylinder, 0,0,0);
        float[] d = {0.38f,0.28f,0.18f};
        // Three base discs stack at 0.015, 0.04 and 0.065, shrinking from 0.38 to 0.18 across.
        // Only the middle disc is brass.
        for (int i = 0; i < 3; i++) Decor(t, "SideStep", new Vector3(0,0.015f+i*0.025f,0), new Vector3(d[i],0.015f,d[i]), i==1?brass:black, PrimitiveType.Cylinder, 0,0,0);
    }
    void SunburstMirror(Transform r, Vector3 wallPos, float yaw, Material brass) {
        Transform s = Group(r, "SunburstMirror", wallPos, yaw);
        MirrorGlass(s, 0.18f, 0.0155f);
        Decor(s, "MirrorRing", new Vector3(0,0,0.009f), new Vector3(0.42f,0.005f,0.42f), brass, PrimitiveType.Cylinder, 0,90,0);
        // The 24 rays alternate long (0.26) and short (0.16) every 15 degrees. Each ray is centred
        // at 0.21 + len/2, so its inner end meets the 0.21 ring radius. The rotation i*15-90 lines
        // its long y axis up with the radial direction.
        for (int i = 0; i < 24; i++) {
            float len = i%2==0 ? 0.26f : 0.16f;
            float a = i*15f*Mathf.Deg2Rad;
            float cX = 0.21f + len/2;
            GameObject ray = Decor(s, "SunRay", new Vector3(Mathf.Cos(a)*cX, Mathf.Sin(a)*cX, 0.01f), new Vector3(0.012f,len,0.01f), brass, PrimitiveType.Cube,0,0,0);
            ray.transform.localRotation = Quaternion.Euler(0,0,i*15f - 90f);
            // Only the long rays get a sphere tip, placed at their outer end, 0.21 + len from the
            // centre.
            if (i%2==0) Decor(s, "SunRayTip", new Vector3(Mathf.Cos(a)*(0.21f+len), Mathf.Sin(a)*(0.21f+len), 0.012f), new Vector3(0.025f,0.025f,0.012f), brass, PrimitiveType.Sphere,0,0,0);
        }
    }

    /// <summary>
    /// inner is the length left after two 0.26 arms. The seat count is round(inner/0.72), with a
    /// minimum of 1. For example, length 2.2 gives inner 1.68, 2.33 rounds to 2, so there are 2
    /// seats of 0.84. The same formula is passed to SoftCouch, so cushions and NPC seats stay
    /// aligned as long as the two expressions match.
    /// </summary>
    void Sofa(Transform r, Vector3 pos, float yaw, float length, Material fabric, Material cushion, bool npcSeats = true) {
        Transform g = Group(r, "Sofa", pos, yaw);
        float inner = length-0.52f;
        SoftCouch(g, length, inner, 0.26f, fabric, cushion, Mathf.Max(1, Mathf.RoundToInt(inner/0.72f)));
        int seats = Mathf.Max(1, Mathf.RoundToInt(inner/0.72f)); float cw2 = inner/seats;
        if (npcSeats) {
            // NPC seats are added under r rather than the group. Their local offset is therefore
            // rotated by yaw by hand before being added to pos, using the cushion centres at
            // height 0.57 and z 0.08.
            for (int i = 0; i < seats; i++) AddNpcSeat(r, pos+Quaternion.Euler(0,yaw,0)*new Vector3(-inner/2f + cw2*(i+0.5f), 0.57f, 0.08f), yaw);
        }
        Material pilM = Mat(Rgb(205,150,60), null, 1f, 1f, 0f, null, 0.15f);
        // One pillow at each end, inset 0.24 from the arm. s mirrors the pillow's x offset and two
        // of its tilt angles.
        foreach (float s in new[]{-1f,1f}) {
            Soft(g, "Pillow", new Vector3(s*(inner/2 - 0.24f), 0.67f, -0.1f), new Vector3(0.4f,0.4f,0.13f), 0.06f, pilM, 0.04f, -15f, -s*10f, s*7f);
        }
        // Two solid boxes cover the seat block and the back.
        SolidBox(g, new Vector3(0,0.25f,0), new Vector3(length,0.5f,0.9f));
        SolidBox(g, new Vector3(0,0.6f,-0.36f), new Vector3(length,0.6f,0.2f));
        AddSeatAt(0.57f, g, new Vector3(0,0,0.08f), inner/2 - 0.25f, new Vector3(inner,0.5f,0.6f), new[]{new Vector3(0,0,0.85f)});
    }
    /// <summary>
    /// Draws the base, one seat cushion and one back roll per seat, a back panel, and a low and a
    /// high arm piece on each side at length/2 - armW/2. seats must be at least 1, because it
    /// divides inner; both callers ensure this.
    /// </summary>
    void SoftCouch(Transform g, float length, float inner, float armW, Material fabric, Material cushion, int seats) {
        Soft(g, "CouchBase", new Vector3(0,0.14f,0), new Vector3(length-0.04f,0.24f,0.88f), 0.07f, fabric);
        float cw2 = inner/seats;
        for (int i = 0; i < seats; i++) Soft(g, "SeatCushion", new Vector3(-inner/2f + cw2*(i+0.5f),0.355f,0.1f), new Vector3(cw2-0.015f,0.21f,0.66f), 0.095f, cushion, 0.03f);
        int bacs = seats; float bw = inner/bacs;
        Soft(g, "BackPanel", new Vector3(0,0.52f,-0.39f), new Vector3(inner+0.04f,0.5f,0.12f), 0.05f, fabric);
        for (int i = 0; i < bacs; i++) Soft(g, "BackRoll", new Vector3(-inner/2f + bw*(i+0.5f),0.62f,-0.27f), new Vector3(bw-0.015f,0.5f,0.22f), 0.11f, cushion, 0.03f, -8f);
        foreach (float s in new[]{-1f,1f}) {
            float ax = s*(length/2 - armW/2);
            Soft(g, "ArmLow", new Vector3(ax,0.17f,0), new Vector3(armW,0.32f,0.9f), 0.12f, fabric, 0.015f);
            Soft(g, "ArmHigh", new Vector3(ax,0.47f,0), new Vector3(armW,0.30f,0.9f), 0.12f, fabric, 0.015f);
        }
    }
    /// <summary>
    /// Reuses SoftCouch as a single-seat couch, 1 long with 0.22 arms, using the same fabric for
    /// the cushions. Unlike Sofa, the NPC seat is off by default.
    /// </summary>
    void ClubArmchair(Transform r, Vector3 pos, float yaw, Material fabric, bool npcSeat = false) {
        Transform g = Group(r, "ClubArmchair", pos, yaw);
        SoftCouch(g, 1f, 0.56f, 0.22f, fabric, fabric, 1);
        SolidBox(g, new Vector3(0,0.3f,0), new Vector3(1f,0.6f,0.9f));
        AddSeatAt(0.57f, g, new Vector3(0,0,0.08f), 0, new Vector3(0.6f,0.5f,0.6f), new[]{new Vector3(0,0,0.8f)});
        if (npcSeat) AddNpcSeat(r, pos+Quaternion.Euler(0,yaw,0)*new Vector3(0,0.57f, 0.08f), yaw);
    }

    /// <summary>
    /// No group is made, so positions are in r's space with no yaw. The top is a Block, and the
    /// four legs are inset 0.06 from each corner.
    /// </summary>
    void LowTable(Transform r, Vector3 pos, Vector2 size, Material wood) {
        Block(r, "LowTableTop", pos+new Vector3(0,0.39f,0), new Vector3(size.x,0.05f,size.y), wood);
        foreach (float sx in new[]{-1f,1f}) foreach (float sz in new[]{-1f,1f})
            Decor(r, "LowTableLeg", pos+new Vector3(sx*(size.x/2-0.06f),0.19f,sz*(size.y/2-0.06f)), new Vector3(0.05f,0.38f,0.05f), wood);
    }
    /// <summary>
    /// A single lathed profile makes the foot, a 0.03 stem and a 0.24 top, reaching 0.55 high.
    /// </summary>
    void SideTable(Transform r, Vector3 pos, Material wood) {
        Lathe(r, "SideTable", pos, new[]{new Vector2(0,0), new Vector2(0.16f,0), new Vector2(0.15f,0.02f), new Vector2(0.03f,0.04f),
            new Vector2(0.03f,0.50f), new Vector2(0.24f,0.51f), new Vector2(0.24f,0.55f), new Vector2(0,0.55f)}, wood);
    }

    void ClubAshtray(Transform r, Vector3 pos) {
        Lathe(r, "Ashtray", pos, new[]{new Vector2(0,0), new Vector2(0.07f,0), new Vector2(0.075f,0.035f), new Vector2(0.06f,0.035f), new Vector2(0.055f,0.012f), new Vector2(0,0.012f)},
            Glass(Rgb(150,170,160), 0.55f, 0.95f), segments:18);
        Material hot = Mat(Rgb(230,200,150), null, 1f, 1f, 0f, null, 0.15f), warm = Mat(Rgb(200,140,70), null, 1f, 1f, 0f, null, 0.15f);
        // Four butts are placed 1.7 radians apart on a 0.035 radius, alternating between two
        // materials, each with its own tilt.
        for (int i = 0; i < 4; i++) {
            float a = i*1.7f;
            Vector3 bp = pos + new Vector3(Mathf.Cos(a)*0.035f, 0.02f, Mathf.Sin(a)*0.035f);
            Decor(r, "Butt", bp, new Vector3(0.008f,0.014f,0.008f), (i%2==0)?hot:warm, PrimitiveType.Cylinder, i*47,80,0);
        }
        // The ash group is added to building.DontMerge and then captured by the click zone, which
        // passes it to FlickAsh on each click.
        Transform ash = Group(r, "AshPile", pos+new Vector3(0,0.013f,0));
        building.DontMerge.Add(ash);
        ClickZone(r, "AshtrayZone", pos+new Vector3(0,0.05f,0), new Vector3(0.3f,0.15f,0.3f), "Flick ash", () => FlickAsh(ash), null);
    }
    /// <summary>
    /// The null check returns early when the captured ash group has been destroyed.
    /// </summary>
    void FlickAsh(Transform ash) {
        if (ash == null) return;
        // Unity's Destroy is deferred to the end of the frame, so childCount does not drop during
        // this loop; subtracting i accounts for the pieces already marked for removal. With 24
        // children, one is removed and three are added, giving 26. From 26, three are removed and
        // three added, so the pile levels off at 26 flecks.
        for (int i = 0; i < 3 && ash.childCount-i >= 24; i++) UnityEngine.Object.Destroy(ash.GetChild(i).gameObject);
        Material m = Mat(Rgb(110,108,104), null, 1f, 1f, 0f, null, 0.05f);
        for (int i = 0; i < 3; i++) {
            // Each fleck gets a random angle and a radius up to 0.045, so the pile stays inside
            // the bowl.
            float a = UnityEngine.Random.value*Mathf.PI*2, rad = UnityEngine.Random.value*0.045f;
            GameObject d = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the flecks add no collision.
            UnityEngine.Object.Destroy(d.GetComponent<Collider>()); d.name = "Ash";
            d.transform.SetParent(ash, false);
            d.transform.localPosition = new Vector3(Mathf.Cos(a)*rad, 0.002f, Mathf.Sin(a)*rad);
            d.transform.localScale = new Vector3(0.01f+UnityEngine.Random.value*0.008f, 0.004f, 0.01f+UnityEngine.Random.value*0.008f);
            // All three flecks from one call share a single material, and none cast shadows.
            d.GetComponent<Renderer>().sharedMaterial = m; d.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    void FloorLamp(Transform r, Vector3 pos) {
        // The base, the pole centred at 0.8, and the emissive shade starting at 1.45 are all
        // placed from the same floor position.
        Lathe(r, "LampBase", pos, new[]{new Vector2(0,0), new Vector2(0.16f,0), new Vector2(0.15f,0.03f), new Vector2(0.02f,0.04f), new Vector2(0,0.04f)}, Mat(Rgb(30,26,22), null, 1f, 1f, 0f, null, 0.6f));
        Decor(r, "LampPole", pos+new Vector3(0,0.8f,0), new Vector3(0.025f,0.78f,0.025f), Mat(Rgb(150,110,60), null, 1f, 1f, 0f, null, 0.8f), PrimitiveType.Cylinder,0,0,0);
        Lathe(r, "LampShade", pos+new Vector3(0,1.45f,0), new[]{new Vector2(0.25f,0), new Vector2(0.17f,0.30f), new Vector2(0.165f,0.30f), new Vector2(0.245f,0.0f)}, Mat(Rgb(240,180,110), null, 1f, 1f, 1.4f, null, 0.1f), segments:22);
        // The light sits at 1.5, inside the shade.
        PointLight(r, pos+new Vector3(0,1.5f,0), new Color(1f,0.72f,0.42f),4.5f, 1.3f);
    }

    void Pendant(Transform r, Vector3 floorPos, float ceiling) {
        // The socket height is a fixed 1.75, while the pendant's x and z come from floorPos.
        float socketY = 1.75f;
        // The cord is centred between the ceiling and socketY + 0.12, with a half-height scale.
        // Given Unity's two-unit cylinder, a ceiling of 3 gives centre 2.435 and scale 0.565, so
        // the cord spans 1.87 to 3.0.
        Decor(r, "PendantCord", new Vector3(floorPos.x, (ceiling+socketY)/2 + 0.06f, floorPos.z), new Vector3(0.008f, (ceiling-socketY)/2 - 0.06f, 0.008f), cBlack, PrimitiveType.Cylinder,0,0,0);
        Decor(r, "PendantSocket", new Vector3(floorPos.x, socketY+0.09f, floorPos.z), new Vector3(0.035f,0.035f,0.035f), Mat(Rgb(150,110,60), null, 1f, 1f, 0f, null, 0.8f), PrimitiveType.Cylinder,0,0,0);
        Lathe(r, "PendantBulb", new Vector3(floorPos.x, socketY-0.04f, floorPos.z), new[]{new Vector2(0,0.00f),new Vector2(0.03f,0.02f),new Vector2(0.045f,0.07f),new Vector2(0.03f,0.11f),new Vector2(0.015f,0.13f),new Vector2(0,0.13f)},
            Mat(Rgb(255,190,110), null, 1f, 1f, 3f, null, 0.9f), segments:14);
        PointLight(r, new Vector3(floorPos.x, socketY, floorPos.z), new Color(1f,0.7f,0.4f), 3.2f, 0.9f);
    }

    /// <summary>
    /// Adds 2.5 seconds plus 0.03 for each character past 30. For example, a 50-character text at 2
    /// seconds gives 2 + 2.5 + 0.6 = 5.1.
    /// </summary>
    static float BubbleSeconds(string text, float seconds) { return seconds + 2.5f + Mathf.Max(0f, text.Length-30)*0.03f; }
    /// <summary>
    /// Returns false when the club root is missing. Otherwise it converts the point to club-local
    /// space and requires it to lie strictly inside SmokeX0..CW and SmokeZ0..CD, below a height of
    /// 4.
    /// </summary>
    bool InSmokeRoom(Vector3 world) {
        if (clubInsideRoot == null) return false;
        Vector3 l = clubInsideRoot.InverseTransformPoint(world);
        return l.x > SmokeX0 && l.z > SmokeZ0 && l.x < CW && l.z < CD && l.y < 4f;
    }
}
