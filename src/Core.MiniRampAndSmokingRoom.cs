/*
 * Builds two pieces of club scenery under a parent transform: a skate mini ramp and a furnished
 * smoking lounge. The ramp's deck, side walls and ends are generated meshes. Their vertex, UV and
 * index lists are sampled along RampHeight and turned into rendered, collidable objects by
 * MeshObject. The lounge is assembled from helper calls that place primitives and lathed shapes at
 * fixed coordinates. The ramp root and the fan-blade group are stored in fields and registered in
 * building.DontMerge. FanMesh lazily builds a two-sided half-disk mesh and caches it in a static
 * field.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.DayCycle;
using System;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.FistBump;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Smoking;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Trash.Items;
using Il2CppScheduleOne.Trains;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Stealth;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// Builds the mini ramp under its own group at (RampX, RampLift, RampZ), so every ramp
    /// coordinate below is relative to that group. The group is assigned to the rampRoot field
    /// here, so RampLeftSide runs before this call sets it.
    /// </summary>
    void BuildMiniRamp(Transform r)
    {
        RampLeftSide(r);
        rampRoot = Group(r, "MiniRamp",new Vector3(RampX,RampLift,RampZ), 0);
        building.DontMerge.Add(rampRoot);
        // h is the half-length of the ramp, placing the timber end walls at x = ±h. flat is the
        // half-length of the level middle section between the two curved transitions.
        float h = 3.4999998f, flat = RampFlat;
        List<float> xs = new List<float>();
        xs.Add(-h);                                 // both ends included so the kick-out reaches the floor
        // Each transition is sampled 15 times, with i running 0 to 14. The left curve runs from
        // -(flat+RampR) to exactly -flat, and the right curve from flat to flat+RampR. Together
        // with ±h this gives 32 x values.
        for (int i = 0; i <= 14; i++)
        {
            xs.Add(-(flat + RampR) + (RampR * i / 14f));
        }
        for (int i = 0; i <= 14; i++)
        {
            xs.Add(flat + (RampR * i / 14f));
        }
        xs.Add(h);
        // Sorting keeps xs ascending whatever RampFlat and RampR are, which the strip
        // triangulation and the arc-length sum both rely on. If two samples coincide, they only
        // add a zero-area quad and no arc length.
        xs.Sort();
        float halfW = (1.7f);
        List<Vector3> vs = new List<Vector3>();
        List<Vector2> us = new List<Vector2>();
        List<int> tri = new List<int>();
        float arc = 0;
        for (int i = 0; i < xs.Count; i++)
        {
            if (i > 0)
            {
                // arc is the running length along the curved profile, not along x. This keeps the
                // plywood texture evenly spaced on the steep parts. U is half that length, so the
                // texture repeats every 2 m of surface, while V goes from 0 to halfW (1.7) across
                // the width.
                arc += Vector2.Distance(new Vector2(xs[i - 1], RampHeight(xs[i - 1])), new Vector2(xs[i], RampHeight(xs[i])));
            }
            float z = RampHeight(xs[i]);
            vs.Add(new Vector3(xs[i],z,-halfW));
            us.Add(new Vector2(arc / 2f, 0f));
            vs.Add(new Vector3(xs[i],z,halfW));
            us.Add(new Vector2(arc / 2f, halfW));
            if (i > 0)
            {
                // Each x sample adds two vertices, so k is the -halfW vertex of the previous
                // sample. k and k+1 are the previous pair, and k+2 and k+3 are the current pair,
                // which gives two triangles per strip.
                int k = (i - 1) * 2;
                tri.AddRange(new int[]
                {
                    (k), (k+1), (k+2), (k+1), (k+3), (k+2)
                });
            }
        }
        MeshObject(rampRoot,"RampTop",vs,us,tri,Mat(Rgb(200,190,175),"club_plywood.jpg",1,1,0,null,0.25f));
        // Side walls: plywood spanning the full deck, from the floor to the surface.
        vs = new List<Vector3>();
        us = new List<Vector2>();
        tri = new List<int>();
        foreach (float side in new float[]{-halfW,halfW})
        {
            // Both walls share one vertex list, so b offsets this side's indices past the vertices
            // the first side already added.
            int b = vs.Count;
            for (int i = 0; i < xs.Count; i++)
            {
                float top = RampHeight(xs[i]);
                // U maps the ramp length onto 0..1. For example, x = -h gives 0, x = 0 gives 0.5,
                // and x = h gives 1.
                float u = (xs[i] + h) / (2 * h);
                if (side > 0)
                {
                    u = 1 - u;                     // the two faces read mirrored when unwrapped
                }
                vs.Add(new Vector3(xs[i],0f,side));
                us.Add(new Vector2(u,0f));
                vs.Add(new Vector3(xs[i],top,side));
                // V divides height by 1.3, the deck height used for the ends, so the full-height
                // edge of a wall samples the whole texture.
                us.Add(new Vector2(u,top / 1.3f));
                if (i > 0)
                {
                    int k = b + ((i - 1) * 2);
                    // The two sides use opposite triangle orders, so their front faces point in
                    // opposite directions along z.
                    if (side< 0f)
                    {
                        tri.AddRange(new int[]{
                            (k),(k+1),(k+2),(k+1),(k+3),(k+2)
                        });
                    }
                    else
                    {
                        tri.AddRange(new int[]{
                            (k),(k+2),(k+1),(k+1),(k+2),(k+3)
                        });
                    }
                }
            }
        }
        // Plain timber ends.
        List<Vector3> ev = new List<Vector3>();
        List<Vector2> eu = new List<Vector2>();
        List<int> et = new List<int>();
        // Each end is one quad at x = ±h, 1.3 high, spanning the full width. The U values and
        // winding are swapped between the two ends so they mirror each other.
        foreach (float xc in new float[]{-h,h})
        {
            int b = ev.Count;
            ev.Add(new Vector3(xc,0f,-halfW));
            ev.Add(new Vector3(xc,1.3f,-halfW));
            ev.Add(new Vector3(xc,0f,halfW));
            ev.Add(new Vector3(xc,1.3f,halfW));
            float u0 = xc < 0f ? 1 : 0;
            float u1 = 1 - u0;
            eu.Add(new Vector2(u0,0f));
            eu.Add(new Vector2(u0,1f));
            eu.Add(new Vector2(u1,0f));
            eu.Add(new Vector2(u1,1f));
            if (xc < 0)
            {
                et.AddRange(new int[]
                {
                    b, b+2, b+1, b+1, b+2, b+3
                });
            }
            else
            {
                et.AddRange(new int[]
                {
                    b, b+1, b+2, b+1, b+3, b+2
                });
            }
        }
        MeshObject(rampRoot,"RampEnds",ev,eu,et,Mat(Color.white,"club_ramp_end.jpg",1,1,0,null,0.2f));
        // Art on the back end of the ramp, as tall as it fits.
        Texture2D artTex = LoadCustomArt("club_ramp_back", out float ar);
        if (artTex == null)
        {
            artTex = LoadTexture("club_ramp_rat.png");
            ar = ((artTex != null) && (artTex.height > 0)) ? artTex.width / (float)artTex.height : 1f;
        }
        if (artTex != null)
        {
            float artW = 1f;
            // The height is capped at 3.2, and the width shrinks to keep the aspect. With ar =
            // 2 and a cap of 1.5, artH is 1.5 and artW is 0.75.
            float artH = Mathf.Min(3.2f, artW * ar);
            if (artH < (artW * ar))
            {
                artW = artH / ar;
            }
            // The art's bottom edge sits 0.2 above the floor, because its centre is raised by half
            // of artW.
            float surfTop = 0.2f;
            // Each property is set only if the shader has it. The texture goes to both _BaseMap
            // and mainTexture, so either naming convention picks it up.
            Material artMat = new Material(shader);
            if (artMat.HasProperty("_BaseColor")) artMat.SetColor("_BaseColor", Color.white);
            if (artMat.HasProperty("_BaseMap")) artMat.SetTexture("_BaseMap", artTex);
            artMat.mainTexture = artTex;
            if (artMat.HasProperty("_Smoothness")) artMat.SetFloat("_Smoothness", 0.45f);
            if (artMat.HasProperty("_AlphaClip")) artMat.SetFloat("_AlphaClip", 1f);
            if (artMat.HasProperty("_Cutoff")) artMat.SetFloat("_Cutoff", 0.5f);
            // The alpha-test keyword, the TransparentCutout tag and render queue 2450 (Unity's
            // AlphaTest queue) make transparent areas of the art cut out instead of blending.
            artMat.EnableKeyword("_ALPHATEST_ON");
            artMat.SetOverrideTag("RenderType","TransparentCutout");
            artMat.renderQueue = 2450;
            // The quad sits 0.006 beyond the -h end face so it does not share a plane with the
            // RampEnds mesh.
            Decor(rampRoot,"RampBackArt", new Vector3(((-h) - 0.006f),(surfTop + (artW / 2)),-0.55f), new Vector3(artH,artW,1), artMat, PrimitiveType.Quad, 90, 0, 5);
        }
        // Reversed-winding copies so the sides show from both faces.
        int wallBase = vs.Count;
        // The counts are taken before appending, so the loops copy only the original walls and not
        // the copies they add.
        int triBase = tri.Count;
        for (int i = 0; i < wallBase; i++)
        {
            // Vertices are duplicated instead of reusing indices because MeshObject recalculates
            // normals per vertex. Shared vertices used by opposite-facing triangles would get
            // averaged, cancelling normals.
            vs.Add(vs[i]);
            us.Add(us[i]);
        }
        for (int i = 0; i < triBase; i += 3)
        {
            // Swapping the second and third indices reverses each triangle's winding, so the copy
            // faces the other way.
            tri.AddRange(new int[]{tri[i]+wallBase,tri[i+2]+wallBase,tri[i+1]+wallBase});
        }
        MeshObject(rampRoot,"RampSides",vs,us,tri,Mat(Color.white,"club_ramp_side.jpg",1,1,0,null,0.2f));
        RampStickers(h,halfW);
        // The coping bars sit at x = ±2.7, just above the 1.3 deck top. Unity's primitive cylinder
        // is 2 units tall, so a scale of halfW (1.7) makes each bar 3.4 m long, the full deck
        // width.
        foreach (float gx in new float[]{-1f,1f})
        {
            // steel coping bead along the deck edge
            Decor(rampRoot,"Coping",new Vector3(gx*2.6999998f,1.3199999f,0),new Vector3(0.06f,halfW,0.06f),cChrome,PrimitiveType.Cylinder,0,90,0);
        }
        // A cruiser skateboard model lies on the deck near the +h end, tilted by -8.
        CopyGameModel(rampRoot,"skateboards/cruiser/cruiservisual",new Vector3(h - 0.35f,1.3f,0.6f),-8,0);
        // seats along each ramp edge
        foreach (float gx in new float[]{-1f,1f})
        {
            // One seat group is placed at each coping position. It is rotated -90 on the +x side
            // and 90 on the -x side, so the two seats face opposite ways.
            Transform discG = Group(rampRoot,"RampEdgeSeat",new Vector3(gx*2.6999998f,1.3f,0),(gx>0) ? -90f : 90);
            SeatSpot sp = AddSeatAt(0.06f,discG,new Vector3(0,0,-0.12f),1.3000001f,new Vector3(3,0.4f,0.5f),new Vector3[]{new Vector3(0,0,-0.75f)});
            sp.surfaceUp = 0;
            sp.edgeUp = 0.05f;
        }
        // The sign is parented to r instead of rampRoot, so RampX and RampZ are added here by hand
        // and RampLift does not apply.
        Decor(r,"RampSign",new Vector3(RampX + 3.88f,2.6f,RampZ),new Vector3(2.6f,0.65f,1),Mat(Color.white,"club_skate.png",1,1,0.9f,"club_skate.png",0.15f),PrimitiveType.Quad,90);
    }

    /// <summary>
    /// Turns raw vertex, UV and index lists into a child object on floorLayer with a renderer and a
    /// collider. uv must have one entry per vertex, and tri must hold index triples into v.
    /// </summary>
    GameObject MeshObject(Transform parent, string name, List<Vector3> v, List<Vector2> uv, List<int> tri, Material mat)
    {
        GameObject g = new GameObject(name);
        g.layer = floorLayer;
        g.transform.SetParent(parent,false);
        Mesh m = new Mesh();
        // The managed arrays are converted to Il2CppStructArray because the IL2CPP Mesh setters
        // take interop arrays.
        m.vertices=(Il2CppStructArray<Vector3>)(v.ToArray());
        m.uv=(Il2CppStructArray<Vector2>)(uv.ToArray());
        m.triangles=(Il2CppStructArray<int>)(tri.ToArray());
        // Normals are derived from the triangles, so winding order decides which way each face is
        // lit.
        m.RecalculateNormals();
        m.RecalculateBounds();
        g.AddComponent<MeshFilter>().sharedMesh=m;
        g.AddComponent<MeshRenderer>().sharedMaterial=mat;
        // The collider uses the same mesh instance as the renderer, so the rideable surface
        // matches the visible one exactly.
        g.AddComponent<MeshCollider>().sharedMesh=m;
        return g;
    }

    /// <summary>
    /// Builds the glass-fronted smoking lounge in r's space, using the shared CW, CD, CH, SmokeX0
    /// and SmokeZ0 dimensions.
    /// </summary>
    void BuildSmokingRoom(Transform r)
    {
        Box(r,"SmokeGlassFront",new Vector3(7.2f,0,13.98f),new Vector3(CW,2.7f,14.02f),cGlass);
        Box(r,"SmokeGlassFrontB",new Vector3(SmokeX0,0f,13.98f),new Vector3(6,2.7f,14.02f),cGlass);
        Box(r,"SmokeGlassSide",new Vector3(5.38f,0,SmokeZ0),new Vector3(5.42f,2.7f,CD),cGlass);
        Box(r,"SmokeHeaderFront",new Vector3(SmokeX0,2.7f,13.94f),new Vector3(CW,CH,14.06f),cBlack);
        Box(r,"SmokeHeaderSide",new Vector3(5.34f,2.7f,SmokeZ0),new Vector3(5.46f,CH,CD),cBlack);
        // mullions every 1.27 m — the door opening stays unbroken
        for (float mx = SmokeX0;mx<=13.01f;mx+=1.27f)
        {
            // Mullions are skipped inside the door gap between 5.95 and 7.25. The exception is x =
            // 6, which is kept within a 0.01 tolerance because repeated float addition of 1.27
            // drifts. The 13.01 loop bound has the same tolerance for the last post.
            if (((mx < 5.95f) || (mx > 7.25f)) || Mathf.Abs(mx - 6f) < 0.01f)
            {
                Decor(r,"SmokeMullion",new Vector3(mx,1.35f,SmokeZ0),new Vector3(0.05f,2.7f,0.06f),cSteel,PrimitiveType.Cube);
            }
        }
        // door mullions framing the opening
        foreach (float mx in new float[]{6f,7.2f})
        {
            Decor(r,"SmokeDoorFrame",new Vector3(mx,1.35f,SmokeZ0),new Vector3(0.07f,2.7f,0.08f),cSteel,PrimitiveType.Cube);
        }
        // vertical spokes along the side glass — reads as steel/glass framing
        for (float sz = SmokeZ0;sz<=20.01f;sz+=1.5f)
        {
            // Side posts are placed every 1.5 m from SmokeZ0 up to z = 20, with 0.01 allowed for
            // float drift.
            Decor(r,"SmokeMullion",new Vector3(SmokeX0,1.35f,sz),new Vector3(0.06f,2.7f,0.05f),cSteel,PrimitiveType.Cube);
        }
        Decor(r,"SmokeRailFront",new Vector3(9.2f,2.7f,SmokeZ0),new Vector3(7.6f,0.06f,0.08f),cSteel,PrimitiveType.Cube);
        Decor(r,"SmokeRailSide",new Vector3(SmokeX0,2.7f,17f),new Vector3(0.08f,0.06f,6f),cSteel,PrimitiveType.Cube);
        // sliding door in the opening
        Decor(r,"SmokeSlidingDoor",new Vector3(7.8199997f,1.3f,14.06f),new Vector3(1.2f,2.6f,0.025f),cGlass,PrimitiveType.Cube);
        Decor(r,"SmokeDoorHandle",new Vector3(7.2999997f,1.1f,14.09f),new Vector3(0.025f,0.4f,0.025f),cChrome,PrimitiveType.Cylinder);
        Decor(r,"SmokeSign",new Vector3(6.6f,3.25f,13.93f),new Vector3(1.8f,0.45f,1),Mat(Color.white,"club_smoking.png",1,1,0.9f,"club_smoking.png",0.15f),PrimitiveType.Quad);
        Decor(r,"SmokeFloor",new Vector3(9.2f,0.005f,17f),new Vector3(7.6f,0.01f,6f),Mat(Rgb(40,30,26),"wood.png",4,4,0,null,0.3f),PrimitiveType.Cube);
        Decor(r,"SmokeCeiling",new Vector3(9.2f,2.72f,17f),new Vector3(7.6f,6f,1),Mat(Rgb(24,20,18),null,1,1,0,null,0.1f),PrimitiveType.Quad,0f,-90f);
        Material warm = Mat(Rgb(55,36,26),"wood.png",3f,1,0,null,0.45f);                                        // wood paneling
        // The panels are 1.2 high and centred at 0.6, so they cover the bottom 1.2 m of the back
        // and right walls.
        Decor(r,"SmokePanelBack",new Vector3(9.2f,0.6f,19.985f),new Vector3(7.6f,1.2f,0.02f),warm,PrimitiveType.Cube);
        Decor(r,"SmokePanelRight",new Vector3(12.985f,0.6f,17f),new Vector3(0.02f,1.2f,6f),warm,PrimitiveType.Cube);
        Material brass = Mat(Rgb(196,152,72),null,1,1,0,null,0.82f);
        foreach (float py in new float[]{1.21f,2.62f})
        {
            // The lower rail at 1.21 caps the panelling, and the upper rail at 2.62 lines up with
            // the top of the wallpaper.
            Decor(r,"DecoRailBack",new Vector3(9.2f,py,19.97f),new Vector3(7.6f,0.035f,0.05f),brass,PrimitiveType.Cube);
            Decor(r,"DecoRailRight",new Vector3(12.97f,py,17f),new Vector3(0.05f,0.035f,6f),brass,PrimitiveType.Cube);
        }
        // The wallpaper is centred at 1.925 and 1.39 high, so it spans 1.23 to 2.62, between the
        // two rails. The tiling numbers give one repeat per 1.5 m: 7.6/1.5 = 76/15 across and
        // 1.39/1.5 = 139/150 up. On the right wall, 6/1.5 = 4 across.
        Decor(r,"DecoWallpaperBack",new Vector3(9.2f,1.925f,19.988f),new Vector3(7.6f,1.39f,1),Mat(Rgb(225,220,228),"club_wallpaper.jpg",76f / 15f,139f / 150f,0,null,0.2f),PrimitiveType.Quad);
        Decor(r,"DecoWallpaperRight",new Vector3(12.988f,1.925f,17f),new Vector3(6f,1.39f,1),Mat(Rgb(225,220,228),"club_wallpaper.jpg",4f,139f / 150f,0,null,0.2f),PrimitiveType.Quad,90f);
        // brass sconces on the back and right walls
        DecoSconce(r,new Vector3(7f,2.05f,19.98f),180f,brass);
        DecoSconce(r,new Vector3(10.4f,2.05f,19.98f),180f,brass);
        DecoSconce(r,new Vector3(12.98f,2.05f,15.2f),-90f,brass);
        DecoSconce(r,new Vector3(12.98f,2.05f,17.7f),-90f,brass);
        // sunburst mirror on the back wall
        SunburstMirror(r,new Vector3(8.7f,1.95f,19.98f),180f,brass);
        Material wornRed = Mat(Rgb(190,175,175),"club_worn_red.jpg",1,1,0,null,0.32f);
        Material wornRedFoam = Mat(Color.white,"club_worn_red.jpg",1,1,0,null,0.38f);
        // couch against the back wall — distressed burgundy
        Sofa(r,new Vector3(9.8f,0,19.55f),180f,5.4f,wornRed,wornRedFoam,false);
        // second couch on the right wall
        Sofa(r,new Vector3(12.55f,0,16.6f),-90f,3,wornRed,wornRedFoam,false);
        Material velvet = Mat(Rgb(70,30,45),null,1,1,0,null,0.2f);
        // Two armchairs on the left side face +x. The side table and its ashtray sit between them
        // at z = 18.1.
        ClubArmchair(r,new Vector3(6.2f,0,19.05f),90,velvet,false);
        ClubArmchair(r,new Vector3(6.2f,0,17.15f),90,velvet,false);
        // Brass low tables in front of the couches.
        DecoLowTable(r,new Vector3(9.8f,0,18.45f),new Vector2(2.4f,0.6f),brass);
        DecoLowTable(r,new Vector3(11.55f,0,16.6f),new Vector2(0.6f,1.6f),brass);
        DecoSideTable(r,new Vector3(6.2f,0,18.1f),brass);
        // The ashtrays sit at y = 0.42 on the low tables and at 0.56 on the taller side table.
        ClubAshtray(r,new Vector3(9.3f,0.42f,18.45f));
        ClubAshtray(r,new Vector3(10.6f,0.42f,18.5f));
        ClubAshtray(r,new Vector3(11.55f,0.42f,16.3f));
        // one ashtray on the side table
        ClubAshtray(r,new Vector3(6.2f,0.56f,18.1f));
        Material lbRed = Mat(Rgb(230,40,40),null,1,1,0,null,0.6f);
        Material lbBlu = Mat(Rgb(40,150,230),null,1,1,0,null,0.6f);
        Material lbGld = Mat(Rgb(250,210,40),null,1,1,0,null,0.6f);
        // Lighters on tables.
        Decor(r,"Lighter",new Vector3(9f,0.43f,18.35f),new Vector3(0.025f,0.075f,0.012f),lbRed,PrimitiveType.Cube,30f,90f,0f);
        // The lighters differ only in colour and in their first rotation angle, so they lie at
        // different angles on the tables.
        Decor(r,"Lighter",new Vector3(11.7f,0.43f,16.95f),new Vector3(0.025f,0.075f,0.012f),lbBlu,PrimitiveType.Cube,70f,90f,0f);
        Decor(r,"Lighter",new Vector3(10.2f,0.43f,18.6f),new Vector3(0.025f,0.075f,0.012f),lbGld,PrimitiveType.Cube,120f,90f,0f);
        Decor(r,"SmokesPack",new Vector3(10f,0.43f,18.3f),new Vector3(0.06f,0.02f,0.09f),Mat(Color.white,"budsbar_cigpack.png",1,1,0,null,0.4f),PrimitiveType.Cube,20,0,0);
        // Coffee cups on two lounge tables.
        foreach (Vector3 cup in new Vector3[]{new Vector3(8.9f,0.42f,18.6f),new Vector3(11.45f,0.42f,17.2f)})
        {
            // The lathe profile is a list of (radius, height) points tracing the cup's
            // cross-section. It starts at the base centre, goes out and up the outer wall to 0.11,
            // back down the inner wall, and ends at the inner floor. The profile is revolved in 16
            // segments.
            Lathe(r,"Cup",cup,new Vector2[]{
                new Vector2(0,0),new Vector2(0.03f,0),new Vector2(0.042f,0.11f),
                new Vector2(0.039f,0.11f),new Vector2(0.028f,0.005f),new Vector2(0,0.005f)
            },Glass(Rgb(240,240,245),0.55f,0.95f,0),1,16);
        }
        // Standing lamps at dark room corners.
        FloorLamp(r,new Vector3(5.75f,0,19.7f));
        FloorLamp(r,new Vector3(12.7f,0,14.4f));
        // Pendant drops over the three lounge tables.
        foreach (Vector3 lt in new Vector3[]{new Vector3(9f,0,18.45f),new Vector3(10.6f,0,18.45f),new Vector3(11.55f,0,16.6f)})
        {
            DecoPendant(r,lt,2.7f,brass);
        }
        // Standing ashtray.
        Vector3 ast = new Vector3(5.8f,0,15.5f);
        // The stand profile rises from a 0.16 base through a thin 0.03 stem to a bowl rim at about
        // 1.0 high, and closes at the centre. It is revolved in 20 segments.
        Lathe(r,"AshtrayStand",ast,new Vector2[]{
            new Vector2(0,0),new Vector2(0.16f,0),new Vector2(0.15f,0.03f),new Vector2(0.03f,0.05f),new Vector2(0.03f,0.95f),
            new Vector2(0.14f,0.97f),new Vector2(0.15f,1.02f),new Vector2(0.12f,1),new Vector2(0f,0.99f)
        },cSteel,1,20);
        // The sand disk sits at y = 1 inside the stand's bowl.
        Decor(r,"AshtraySand",ast + new Vector3(0,1,0),new Vector3(0.24f,0.005f,0.24f),Mat(Rgb(120,110,95),null,1,1,0,null,0.15f),PrimitiveType.Cylinder);
        // Open duct fan in the back wall — spinning blades, steel flange, guard rings and mounting lugs.
        Vector3 fc = new Vector3(11.5f,2.2f,CD);
        // The dark back plate sits just behind the fan centre fc, which lies on the back wall at z
        // = CD.
        Decor(r,"FanBackPlate", fc + new Vector3(0,0,-0.012f),new Vector3(0.76f,0.008f,0.76f),Mat(Rgb(22,22,24),null,1,1,0,null,0.3f),PrimitiveType.Cylinder,0,90);
        GameObject flange = Lathe(r,"FanRing",fc,new Vector2[]{
            new Vector2(0.4f,0),new Vector2(0.4f,0.19f),new Vector2(0.405f,0.2f),
            new Vector2(0.395f,0.205f),new Vector2(0.38f,0.2f),new Vector2(0.378f,0.19f),new Vector2(0.378f,0f)
        },cSteel,1,32);
        // Rotating the lathed flange by -90 about x turns its revolve axis to lie along z, so the
        // ring faces out of the wall. The guard rings below use the same rotation.
        flange.transform.localRotation = Quaternion.Euler(-90,0,0);
        // The blades are parented to their own group 0.1 in front of the wall. The group is stored
        // in smokeFan and registered in DontMerge.
        smokeFan = Group(r,"FanBlades",fc + new Vector3(0,0,-0.1f),0);
        building.DontMerge.Add(smokeFan);
        // Each blade is a 0.7 bar through the hub. Five bars at 36° steps cover 180°, giving ten
        // blade tips evenly spaced 36° apart.
        for (int i = 0; i < 5; i++)
        {
            Decor(smokeFan,"FanBlade",Vector3.zero,new Vector3(0.7f,0.12f,0.01f),Mat(Rgb(30,30,33),null,1,1,0,null,0.5f),PrimitiveType.Cube,0f,0f,i*36f);
        }
        Decor(smokeFan,"FanHub",new Vector3(0,0,-0.012f),new Vector3(0.11f,0.03f,0.11f),cSteel,PrimitiveType.Cylinder,0,90f);
        Decor(smokeFan,"FanHubCap",new Vector3(0,0,-0.045f),new Vector3(0.05f,0.05f,0.03f),cChrome,PrimitiveType.Sphere);
        Material guardBar = Mat(Rgb(150,152,156),null,1,1,0,null,0.7f);
        // Each guard ring is a small diamond cross-section of half-size 0.004 at radius r2,
        // revolved in 28 segments. There is an inner ring at 0.19 and an outer ring at 0.36.
        foreach (float r2 in new float[]{0.19f,0.36f})
        {
            GameObject gring = Lathe(r,"FanGuardRing",fc + new Vector3(0,0,-0.205f),new Vector2[]{
                new Vector2(r2 - 0.004f,0),new Vector2(r2,0.004f),new Vector2(r2 + 0.004f,0),new Vector2(r2,-0.004f),new Vector2(r2 - 0.004f,0)
            },guardBar,1,28);
            gring.transform.localRotation = Quaternion.Euler(-90,0,0);
        }
        // Eight full-width bars at 22.5° steps make sixteen guard spokes in front of the blades.
        for (int i = 0; i < 8; i++)
        {
            Decor(r,"FanGuardSpoke",fc + new Vector3(0,0,-0.207f),new Vector3(0.74f,0.005f,0.005f),guardBar,PrimitiveType.Cube,0,0,i*22.5f);
        }
        for (int i = 0; i < 4; i++)
        {
            // 0.017453292 is π/180, converting the lug angles 45°, 135°, 225° and 315° to radians.
            // The lugs sit diagonally at radius 0.43, just outside the 0.4 flange.
            float a = (45 + (i * 90)) * 0.017453292f;
            Vector3 lug = fc + new Vector3(Mathf.Cos(a) * 0.43f,Mathf.Sin(a) * 0.43f,-0.02f);
            Decor(r,"FanLug",lug,new Vector3(0.07f,0.07f,0.04f),cSteel,PrimitiveType.Cube);
            Decor(r,"FanLugBolt",lug + new Vector3(0,0,-0.022f),new Vector3(0.022f,0.006f,0.022f),cChrome,PrimitiveType.Cylinder,0,90);
        }
        // Smoke haze layers.
        Material haze = Glass(Rgb(190,185,180),0.07f,0.1f,0);
        // Three faint translucent quads at 1.95, 2.3 and 2.6 stack near the ceiling to suggest
        // layered haze.
        foreach (float hy in new float[]{1.95f,2.3f,2.6f})
        {
            Decor(r,"Haze",new Vector3(9.2f,hy,17f),new Vector3(7.5f,5.9f,1),haze,PrimitiveType.Quad,0,-90);
        }
        // Posters on the right and back walls.
        Picture(r,"SmokePoster",new Vector3(12.965f,1.85f,18.9f),90,0.5f,0.71f,Mat(Color.white,"club_poster_b.jpg",1,1,0,null,0.2f),brass,0.015f);
        Picture(r,"SmokePoster2",new Vector3(6.1f,1.85f,19.965f),0,0.5f,0.71f,Mat(Color.white,"club_poster_c.jpg",1,1,0,null,0.2f),brass,0.015f);
    }

    /// <summary>
    /// Returns one shared half-disk mesh of unit radius in the xy plane, built on the first call
    /// and cached in the static fanMesh. Every caller gets the same instance.
    /// </summary>
    static Mesh FanMesh()
    {
        if (fanMesh != null)
        {
            return fanMesh;
        }
        List<Vector3> vs = new List<Vector3>{
            Vector3.zero  // hub centre, z = 0
        };
        List<int> tri = new List<int>();
        List<Vector3> ns = new List<Vector3>{
            Vector3.back   // closed back face, normal away from the viewer (-z)
        };
        const int seg = 24;                 // angular rim segments
        // The hub is index 0, and rim sample i is index i+1, running from 0° to 180°. For i ≥ 1,
        // triangle (0, i, i+1) joins rim samples i-1 and i, giving 24 back triangles.
        for (int i = 0; i <= seg; i++)
        {
            float a = Mathf.PI * i / seg;   // half-disk 0..180deg in +x,+y
            vs.Add(new Vector3(Mathf.Cos(a),Mathf.Sin(a),0));
            ns.Add(Vector3.back);
            if (i > 0)
            {
                tri.AddRange(new int[]{
                    0,i,i+1
                });                               // back disk
            }
        }
        // Front face is an exact duplicate with +z normal, so the disk shows from both sides.
        int baseIdx = vs.Count;
        // All 26 vertices are copied with +z normals. Explicit normals on separate vertices let
        // each side light correctly, since normals are assigned and not recalculated.
        for (int i = 0; i < baseIdx; i++)
        {
            vs.Add(vs[i]);  // duplicate hub and rim geometry, normal to the camera-facing side (+z)
            ns.Add(Vector3.forward);
        }
        // The front triangles list each back triangle's rim indices in reverse order, offset by
        // baseIdx (26). This gives 24 front triangles and 48 in total.
        for (int i = 1; i <= seg; i++)
        {
            tri.AddRange(new int[]{
                baseIdx,baseIdx+i+1,baseIdx+i
            });                    // front disk, opposite wind
        }
        FixWinding(vs,ns,tri);
        Mesh m = new Mesh
        {
            name = "DecoFan"
        };
        // The cache field is assigned before the data is filled in. Only the creation runs once;
        // later calls return this mesh immediately.
        fanMesh = m;
        fanMesh.vertices = (Il2CppStructArray<Vector3>)(vs.ToArray());
        fanMesh.normals = (Il2CppStructArray<Vector3>)(ns.ToArray());
        fanMesh.triangles = (Il2CppStructArray<int>)(tri.ToArray());
        fanMesh.RecalculateBounds();
        return fanMesh;
    }
}
