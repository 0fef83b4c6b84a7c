/*
 * Builds a small toilet room into a parent transform for the mod's Core class. It places the
 * room's walls around a doorway, graffiti-textured surfaces, a toilet, a pedal bin, a sink with a
 * running faucet, a mirror, a hanging bulb and a spray canvas. It also adds a hinged door whose
 * state lives in toiletDoor, toiletDoorAngle, toiletDoorTarget and toiletDoorLeaf.
 * ToggleToiletDoor only sets the target angle; UpdateToiletDoor eases toward it and does nothing
 * until BuildToiletDoor has created the door. OpenUi and CloseUi share openUi, and each opening
 * first closes any UI already open.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Persistence.Savers;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppSystem.IO;
using MelonLoader;
using UnityEngine;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// All positions are local to r. The wall at x=ToiletWallX is split into pieces that leave
        /// a doorway 0.8 wide between z 0.25 and 1.05, under a 2.1 sill. The interior then runs
        /// from x0 to x1 and from z0 to z1.
        /// </summary>
        void BuildToilet(Transform r){ // -X wall of Bud's Bar
            // doorTo is the room's far x bound: the side wall, the graffiti, the toilet, the sink
            // and the mirror are all measured back from it.
            float h=BarHeight,doorTo=2.95f;
            // pass-through over the closed door (sill 2.1 matches the frame)
            Block(r,"ToiletWallA1",new Vector3(ToiletWallX,h/2,0.125f),new Vector3(WallT,h,0.25f),bWall);
            // Centre 1.415 with depth 0.73 covers z 1.05 to 1.78. With A1 covering 0 to 0.25, this
            // leaves the 0.25 to 1.05 gap for the door.
            Block(r,"ToiletWallA2",new Vector3(ToiletWallX,h/2,1.415f),new Vector3(WallT,h,0.73f),bWall);
            // Fills only from the 2.1 sill up to the ceiling. If h were 3, it would be 0.9 tall
            // and centred at 2.55.
            Block(r,"ToiletWallAOverDoor",new Vector3(ToiletWallX,(2.1f+h)/2,0.65f),new Vector3(WallT,h-2.1f,0.8f),bWall);
            // The extra 0.04 of length overlaps the corner so no seam shows where this wall meets
            // the door wall.
            Block(r,"ToiletWallB",new Vector3((ToiletWallX+doorTo)/2,h/2,ToiletWallZ),new Vector3(doorTo-ToiletWallX+0.04f,h,WallT),bWall);
            // The two jambs stand exactly on the doorway edges at z 0.25 and 1.05.
            foreach(float z in new[]{0.25f,1.05f}) Decor(r,"ToiletDoorFrame",new Vector3(ToiletWallX,1.05f,z),new Vector3(0.11f,2.1f,0.05f),bDarkWood); // no dark shadow strip: the jambs already read as darker
            Decor(r,"ToiletDoorFrameTop",new Vector3(ToiletWallX,2.125f,0.65f),new Vector3(0.11f,0.05f,0.85f),bDarkWood);
            // The door hinges near the 1.05 jamb and is 2.1 tall, the same as the frame.
            BuildToiletDoor(r,1.05f,2.1f);
            Picture(r,"WCSign",new Vector3(1.005f,2.42f,0.65f),90f,0.22f,0.27f,Mat(Color.white,"budsbar_wc_sign.png",1,1,0,null,0.4f),bBlack,0.01f);
            // x0 and z1 include the 0.04 wall allowance. gw and gd are the interior width and
            // depth that every graffiti, ceiling and floor quad is sized to.
            float x0=ToiletWallX+0.04f,x1=doorTo,z0=0,z1=1.7f+0.04f; float gw=x1-x0, gd=z1-z0;
            // Each graffiti quad sits 0.003 inside its wall so it does not flicker against the
            // wall surface.
            Decor(r,"GraffitiBack",new Vector3(x0+gw/2,h/2,z1-0.003f),new Vector3(gw,h,1),Mat(Color.white,"budsbar_graffiti_a.jpg",1,1,0,null,0.2f),PrimitiveType.Quad);
            Decor(r,"GraffitiRight",new Vector3(x1-0.003f,h/2,(z0+z1)/2),new Vector3(gd,h,1),Mat(Color.white,"budsbar_graffiti_b.jpg",1,1,0,null,0.2f),PrimitiveType.Quad,90,0,0);
            // dzFar is the strip of door wall from the jamb at 1.05 to the back wall. With z1=1.74
            // it is 0.69 wide.
            float dzFar=z1-1.05f;
            Decor(r,"GraffitiDoorWall",new Vector3(x0+0.003f,h/2,1.05f+dzFar/2),new Vector3(dzFar,h,1),Mat(Color.white,"budsbar_graffiti_c.jpg",0.4f,1,0,null,0.2f),PrimitiveType.Quad,-90f,0,0);
            Decor(r,"GraffitiDoorWall2",new Vector3(x0+0.003f,h/2,0.125f),new Vector3(0.25f,h,1),Mat(Color.white,"budsbar_graffiti_c.jpg",0.15f,1,0,null,0.2f),PrimitiveType.Quad,-90f,0,0);
            // The strip above the door uses the same (h-2.1)/h share of the room height as its
            // geometry, in the material's fourth argument.
            Decor(r,"GraffitiOverDoor",new Vector3(x0+0.003f,(2.1f+h)/2,0.65f),new Vector3(0.8f,h-2.1f,1),Mat(Color.white,"budsbar_graffiti_b.jpg",0.45f,(h-2.1f)/h,0,null,0.2f),PrimitiveType.Quad,-90f,0,0);
            // The ceiling and floor are offset 0.004 from h and 0, and turned to face down and up.
            Decor(r,"ToiletCeiling",new Vector3(x0+gw/2,h-0.004f,z0+gd/2),new Vector3(gw,gd,1),Mat(Color.white,"budsbar_toilet_ceiling.jpg",1,1,0,null,0.1f),PrimitiveType.Quad,0,-90f,0);
            Decor(r,"ToiletFloor",new Vector3(x0+gw/2,0.004f,z0+gd/2),new Vector3(gw,gd,1),Mat(Color.white,"budsbar_toilet_floor.jpg",2.5f,2.3f,0,null,0.5f),PrimitiveType.Quad,0,90,0);
            Material porc=Mat(Rgb(240,240,236),null,1,1,0,null,0.85f);
            // C is the toilet's floor point. Bowl, seat, lid, tank, puddles and click zone are all
            // placed relative to it.
            Vector3 C=new(doorTo-0.36f,0,1.2f); // pedestal behind the bowl (player view: bowl on -Z)
            // The profile tops out at 0.28, which is why the bowl group below is raised by exactly
            // 0.28.
            Lathe(r,"ToiletPedestal",C,new[]{new Vector2(0,0),new Vector2(0.13f,0),new Vector2(0.11f,0.06f),new Vector2(0.10f,0.28f),new Vector2(0,0.28f)},porc);
            // Scaling x by 1.25 stretches the round lathed bowl into an oval.
            Transform tb=Group(r,"ToiletBowl",C+new Vector3(-0.04f,0.28f,0),0);tb.localScale=new Vector3(1.25f,1,1);
            Lathe(tb,"Bowl",Vector3.zero,new[]{new Vector2(0,0),new Vector2(0.10f,0),new Vector2(0.17f,0.12f),new Vector2(0.175f,0.13f),new Vector2(0.15f,0.13f),new Vector2(0.09f,0.04f),new Vector2(0,0.04f)},porc);
            Decor(tb,"Water",new Vector3(0,0.05f,0),new Vector3(0.18f,0.002f,0.18f),Glass(Rgb(150,200,210),0.7f,0.98f,0),PrimitiveType.Cylinder);
            // This disc is 0.002 higher and slightly narrower than the water, so it shows as a
            // tint on top of it.
            Decor(tb,"WaterYellow",new Vector3(0,0.052f,0),new Vector3(0.17f,0.002f,0.17f),Glass(Rgb(225,205,60),0.6f,0.98f,0),PrimitiveType.Cylinder);
            // raised seat, tipped back behind the bowl
            Transform ts=Group(r,"ToiletSeatUp",C+new Vector3(0.12f,0.43f,0),0);ts.localRotation=Quaternion.Euler(0,0,-78);ts.localScale=new Vector3(1.25f,1,1);
            // The group's -78 degree roll about Z tips the ring up behind the bowl. The profile's
            // radii from 0.12 to 0.15 make it a flat ring.
            Lathe(ts,"Seat",new Vector3(-0.15f,0,0),new[]{new Vector2(0.12f,0),new Vector2(0.15f,0),new Vector2(0.15f,0.02f),new Vector2(0.12f,0.02f)},Mat(Rgb(250,250,248),null,1,1,0,null,0.7f));
            // dried puddle just off the pedestal base
            Material pee=CutoutMat("budsbar_pee_puddle.png",0.97f);
            Decor(r,"PeePuddle",C+new Vector3(-0.45f,0.007f,0.05f),new Vector3(0.42f,0.42f,1),pee,PrimitiveType.Quad,25,90,0);
            Decor(r,"PeePuddleSmall",C+new Vector3(-0.28f,0.007f,-0.17f),new Vector3(0.16f,0.16f,1),pee,PrimitiveType.Quad,140,90,0);
            // throw up into the bowl: needs free hands and a free spot
            ClickZone(r,"ThrowUpZone",C+new Vector3(-0.32f,0.45f,0),new Vector3(0.35f,0.5f,0.5f),"Throw up",()=>PlayerThrowUp(),()=>takenKneelSpots.Contains("toilet")?"Occupied":!(held==null&&!micHeld)?"Your hands are full":null,range:2.2f);
            // The lid is tipped -80, two degrees past the seat's -78, so it rests behind the
            // raised seat.
            Transform tl=Group(r,"ToiletLid",C+new Vector3(0.14f,0.43f,0),0);tl.localRotation=Quaternion.Euler(0,0,-80);tl.localScale=new Vector3(1,1,0.82f);
            Decor(tl,"Lid",new Vector3(-0.18f,0,0),new Vector3(0.36f,0.015f,0.36f),Mat(Rgb(250,250,248),null,1,1,0,null,0.7f),PrimitiveType.Cylinder);
            Block(r,"ToiletTank",C+new Vector3(0.2f,0.62f,0),new Vector3(0.18f,0.38f,0.42f),porc);
            Decor(r,"ToiletTankLid",C+new Vector3(0.2f,0.82f,0),new Vector3(0.2f,0.03f,0.44f),porc);
            Decor(r,"FlushButton",C+new Vector3(0.2f,0.84f,0),new Vector3(0.04f,0.012f,0.04f),bChrome,PrimitiveType.Cylinder);
            Decor(r,"ToiletPipe",C+new Vector3(0.12f,0.36f,0),new Vector3(0.04f,0.08f,0.04f),porc,PrimitiveType.Cylinder,0,0,70);
            // toilet paper: holder on the -Z wall, roll with its leader
            Decor(r,"PaperHolder",new Vector3(C.x-0.1f,0.72f,z1-0.04f),new Vector3(0.16f,0.015f,0.015f),bChrome,PrimitiveType.Cylinder,0,0,90);
            Decor(r,"PaperRoll",new Vector3(C.x-0.1f,0.72f,z1-0.07f),new Vector3(0.11f,0.05f,0.11f),Mat(Rgb(250,250,245),null,1,1,0,null,0.15f),PrimitiveType.Cylinder,0,0,90);
            Decor(r,"PaperTail",new Vector3(C.x-0.1f,0.62f,z1-0.12f),new Vector3(0.10f,0.18f,0.003f),Mat(Rgb(250,250,245),null,1,1,0,null,0.15f));
            // pedal bin against the -Z wall to the left of the bowl (player view)
            Vector3 K=new(x0+0.2f,0,z1-0.2f); // bin against the -Z wall, to the left of the bowl
            Material chrome=Mat(Rgb(150,152,158),null,1,1,0,null,0.75f);
            Material bag=Mat(Rgb(20,20,22),null,1,1,0,null,0.55f);
            Lathe(r,"PedalBin",K,new[]{new Vector2(0,0),new Vector2(0.11f,0),new Vector2(0.115f,0.02f),new Vector2(0.120f,0.36f),new Vector2(0.11f,0.36f),new Vector2(0.100f,0.02f),new Vector2(0,0.02f)},chrome);
            Decor(r,"PedalBinBase",K+new Vector3(0,0.01f,0),new Vector3(0.235f,0.02f,0.235f),Mat(Rgb(40,40,42),null,1,1,0,null,0.3f),PrimitiveType.Cylinder);
            Lathe(r,"PedalBinBag",K+new Vector3(0,0.31f,0),new[]{new Vector2(0.100f,0),new Vector2(0.126f,0.020f),new Vector2(0.127f,0.055f),new Vector2(0.118f,0.058f)},bag);
            Decor(r,"PedalBinPedal",K+new Vector3(0.13f,0.025f,0),new Vector3(0.07f,0.015f,0.08f),Mat(Rgb(40,40,42),null,1,1,0,null,0.4f),PrimitiveType.Cube,0,0,-12);
            // The pivot is placed at the bin's back edge (-0.12) and rolled 75 degrees, so the
            // lid, shifted 0.12 back over the rim, stands open like a hinged lid.
            Transform tilt=Group(r,"PedalBinLid",K+new Vector3(-0.12f,0.37f,0),0);tilt.localRotation=Quaternion.Euler(0,0,75);
            Decor(tilt,"Lid",new Vector3(0.12f,0.008f,0),new Vector3(0.245f,0.008f,0.245f),chrome,PrimitiveType.Cylinder);
            Decor(tilt,"LidKnob",new Vector3(0.23f,0.018f,0),new Vector3(0.03f,0.012f,0.02f),Mat(Rgb(40,40,42),null,1,1,0,null,0.15f),PrimitiveType.Cube);
            // The fixed seeds 11 to 15 give each wad its own but repeatable shape. The last wad
            // lies on the floor beside the pedal.
            CrumpledPaper(r,K+new Vector3(0.03f,0.38f,0.02f),0.075f,11);
            CrumpledPaper(r,K+new Vector3(-0.04f,0.37f,-0.04f),0.06f,12);
            CrumpledPaper(r,K+new Vector3(0,0.40f,-0.02f),0.055f,13);
            CrumpledPaper(r,K+new Vector3(0.05f,0.355f,-0.05f),0.05f,14);
            CrumpledPaper(r,K+new Vector3(0.22f,0.025f,0.12f),0.055f,15);
            Decor(r,"CrushedCan",K+new Vector3(-0.03f,0.41f,0.05f),new Vector3(0.065f,0.035f,0.065f),Mat(Rgb(200,30,35),null,1,1,0,null,0.8f),PrimitiveType.Cylinder,15,70,10);
            Decor(r,"CrushedCanTop",K+new Vector3(-0.03f,0.41f,0.05f),new Vector3(0.05f,0.038f,0.05f),bChrome,PrimitiveType.Cylinder,15,70,10);
            // sink against the far wall, right of the bowl (player view)
            Vector3 S=new(doorTo-0.2f,0.82f,0.42f);
            // Lowered by 0.12, which equals the profile's rim height, so the rim lands at S.y.
            Lathe(r,"SinkBasin",S+new Vector3(0,-0.12f,0),new[]{new Vector2(0,0),new Vector2(0.06f,0),new Vector2(0.2f,0.11f),new Vector2(0.21f,0.12f),new Vector2(0.19f,0.12f),new Vector2(0.05f,0.03f),new Vector2(0,0.03f)},porc);
            // closed drain
            Decor(r,"SinkDrain",S+new Vector3(0,-0.088f,0),new Vector3(0.03f,0.002f,0.03f),bChrome,PrimitiveType.Cylinder);
            Decor(r,"SinkPipe",S+new Vector3(0,-0.40f,0),new Vector3(0.035f,0.28f,0.035f),bChrome,PrimitiveType.Cylinder);
            // faucet at the basin back edge, spout reaching out over the basin
            Decor(r,"TapBase",S+new Vector3(0.17f,0.02f,0),new Vector3(0.040f,0.020f,0.040f),bChrome,PrimitiveType.Cylinder);
            Decor(r,"TapNeck",S+new Vector3(0.17f,0.09f,0),new Vector3(0.018f,0.07f,0.018f),bChrome,PrimitiveType.Cylinder);
            Decor(r,"TapSpout",S+new Vector3(0.12f,0.155f,0),new Vector3(0.016f,0.05f,0.016f),bChrome,PrimitiveType.Cylinder,0,0,90);
            Decor(r,"TapSpoutEnd",S+new Vector3(0.075f,0.14f,0),new Vector3(0.016f,0.02f,0.016f),bChrome,PrimitiveType.Cylinder);
            foreach(float z in new[]{-1f,1f}) Decor(r,"TapHandle",S+new Vector3(0.17f,0.04f,z*0.06f),new Vector3(0.02f,0.012f,0.05f),Mat(z<0?Rgb(200,40,40):Rgb(40,80,200),null,1,1,0,null,0.6f),PrimitiveType.Cube);
            Decor(r,"Drip",S+new Vector3(0.075f,0.12f,0),new Vector3(0.006f,0.009f,0.006f),Glass(Rgb(200,230,255),0.6f,0.95f,0),PrimitiveType.Sphere);
            // The faucet runs from just under the spout end (S.y+0.128) down to just above the
            // drain (S.y-0.085).
            AddFaucet(r,S+new Vector3(0.075f,0.128f,0),S+new Vector3(0.075f,-0.085f,0),true);
            // soap bottle beside the tap
            Lathe(r,"SoapBottle",S+new Vector3(0.15f,0,0.15f),new[]{new Vector2(0,0),new Vector2(0.025f,0),new Vector2(0.026f,0.1f),new Vector2(0.01f,0.12f),new Vector2(0,0.12f)},Mat(Rgb(240,200,60),null,1,1,0,null,0.6f));
            Decor(r,"SoapPump",S+new Vector3(0.15f,0.14f,0.15f),new Vector3(0.008f,0.02f,0.008f),Mat(Rgb(250,250,250),null,1,1,0,null,0.15f),PrimitiveType.Cylinder);
            LiveMirror mm=BuildMirror(r,"ToiletMirror",new Vector3(doorTo-0.005f,1.5f,S.z),90,0.4f,0.52f,bChrome);
            // Children added to the quad's parent move with the mirror frame rather than with the
            // reflective quad.
            Transform mirror=mm.quad.parent; // sticker and cracks ride with the frame
            Decor(mirror,"MirrorSticker",new Vector3(-0.09f,-0.19f,-0.029f),new Vector3(0.15f,0.056f,1),CutoutMat("budsbar_mirror_sticker.png",0.3f),PrimitiveType.Quad,0,0,8);
            Material crack=Mat(Rgb(60,60,60),null,1,1,0,null,0.2f);
            Decor(mirror,"MirrorCrackA",new Vector3(0.12f,0.12f,-0.0275f),new Vector3(0.003f,0.2f,0.001f),crack,PrimitiveType.Cube,0,0,18);
            Decor(mirror,"MirrorCrackB",new Vector3(0.10f,-0.02f,-0.0275f),new Vector3(0.003f,0.12f,0.001f),crack,PrimitiveType.Cube,0,0,-12);
            Decor(mirror,"MirrorCrackC",new Vector3(0.06f,0.08f,-0.0275f),new Vector3(0.003f,0.08f,0.001f),crack,PrimitiveType.Cube,0,0,70);
            // A Unity cylinder is two units tall, so this cord spans from h-0.5 up to h. The bulb
            // centred at h-0.55 with radius 0.04 then touches its lower end.
            Decor(r,"ToiletBulbCord",new Vector3(x0+gw/2,h-0.25f,z0+gd/2),new Vector3(0.01f,0.25f,0.01f),bBlack,PrimitiveType.Cylinder);
            Decor(r,"ToiletBulb",new Vector3(x0+gw/2,h-0.55f,z0+gd/2),Vector3.one*0.08f,bWarmBulb,PrimitiveType.Sphere);
            // The light sits 0.15 below the bulb.
            PointLight(r,new Vector3(x0+gw/2,h-0.7f,z0+gd/2),new Color(1f,0.85f,0.65f),3.2f,1.1f);
            // The canvas width is capped at 1.65 and kept 0.15 narrower than the room; with gw=1.5
            // it would be 1.35. 512x384 keeps roughly the 1.65 to 1.25 aspect.
            BuildSprayCanvas(r,"toilet","SyroNor_graffiti.png",new Vector3((x0+x1)/2,1.55f,z1-0.006f),Mathf.Min(1.65f,gw-0.15f),1.25f,512,384,maxCameraDistance:1.5f);
        }
        /// <summary>
        /// Builds one paper wad from four overlapping, randomly scaled and rotated cubes at pos.
        /// </summary>
        void CrumpledPaper(Transform r,Vector3 pos,float size,int seed){ // a few jittered boxes in paper tones
            // Seeding by the caller's seed makes the same wad on every build.
            System.Random rnd=new(seed);
            Material[] paper={Mat(Rgb(245,244,238),null,1,1,0,null,0.05f),Mat(Rgb(228,226,215),null,1,1,0,null,0.05f),Mat(Rgb(236,232,205),null,1,1,0,null,0.05f)};
            for(int i=0;i<4;i++){
                // Per-axis factors fall in 0.60 to 1.05 (x, z) and 0.50 to 0.90 (y), times size.
                // With size 0.075 a cube is at most about 0.079 wide.
                Vector3 sc=new Vector3(0.60f+(float)rnd.NextDouble()*0.45f,0.50f+(float)rnd.NextDouble()*0.40f,0.60f+(float)rnd.NextDouble()*0.45f)*size;
                // Offsets are at most ±0.125 of size on each axis, so the cubes stay clumped.
                Vector3 off=new Vector3((float)rnd.NextDouble()-0.5f,(float)rnd.NextDouble()-0.5f,(float)rnd.NextDouble()-0.5f)*size*0.25f;
                // rnd.Next(360) gives whole degrees from 0 to 359 on each axis.
                Decor(r,"CrumpledPaper",pos+off,sc,paper[rnd.Next(paper.Length)],PrimitiveType.Cube,rnd.Next(360),rnd.Next(360),rnd.Next(360));
            }
        }
        /// <summary>
        /// Here doorTo is the hinge's z (1.05 from BuildToilet), not the room bound. The leaf is
        /// built toward -z from there across the doorway.
        /// </summary>
        void BuildToiletDoor(Transform r,float doorTo,float doorH){
            // The group is the hinge pivot and starts rotated to DoorOpenYaw, so the door begins
            // open.
            toiletDoor=Group(r,"ToiletDoor",new Vector3(1.1f,0,doorTo-0.03f),DoorOpenYaw); // closed at 0, open at -95
            building.DontMerge.Add(toiletDoor); // animated: the combiner must not flatten it
            // Angle and target both start open, so UpdateToiletDoor returns at once until
            // ToggleToiletDoor changes the target.
            toiletDoorAngle=toiletDoorTarget=DoorOpenYaw;
            Material door=Mat(Rgb(92,62,38),null,1,1,0,null,0.3f); // stained wood toilet door
            GameObject leaf=Block(toiletDoor,"DoorLeaf",new Vector3(0,doorH/2-0.02f,-0.37f),new Vector3(0.04f,doorH-0.06f,0.74f),door); // full-width leaf on the frame plane
            toiletDoorLeaf=leaf.GetComponent<Collider>();
            // The leaf collider starts off because the door starts open. UpdateToiletDoor turns it
            // back on near closed.
            if(toiletDoorLeaf!=null) toiletDoorLeaf.enabled=false;
            Material jpg=Mat(Color.white,"budsbar_toilet_door.jpg",1,1,0,null,0.25f);
            // The leaf is 0.04 thick, so faces are at ±0.02. The art quads at ±0.0215 sit just
            // outside each face.
            Decor(toiletDoor,"DoorArtOut",new Vector3(-0.0215f,doorH/2-0.02f,-0.37f),new Vector3(0.72f,doorH-0.08f,1),jpg,PrimitiveType.Quad,90,0,0);
            Decor(toiletDoor,"DoorArtIn",new Vector3(0.0215f,doorH/2-0.02f,-0.37f),new Vector3(0.72f,doorH-0.08f,1),jpg,PrimitiveType.Quad,-90f,0,0);
            Decor(toiletDoor,"DoorKnob",new Vector3(0.035f,1.0f,-0.66f),Vector3.one*0.05f,bBrass,PrimitiveType.Sphere);
            Decor(toiletDoor,"DoorKnobInner",new Vector3(-0.035f,1.0f,-0.66f),Vector3.one*0.05f,bBrass,PrimitiveType.Sphere);
            Decor(toiletDoor,"DoorLock",new Vector3(-0.03f,1.15f,-0.68f),new Vector3(0.015f,0.03f,0.05f),bChrome,PrimitiveType.Cube);
            Decor(toiletDoor,"DoorKickPlate",new Vector3(0.023f,0.10f,-0.37f),new Vector3(0.004f,0.16f,0.7f),bChrome,PrimitiveType.Cube);
            Decor(toiletDoor,"DoorKickPlateIn",new Vector3(-0.023f,0.10f,-0.37f),new Vector3(0.004f,0.16f,0.7f),bChrome,PrimitiveType.Cube);
            // textNow picks the label per query from the target angle, so a target of 0 (closed)
            // reads "Open door". The fixed "Close door" text matches the door's open starting
            // state.
            ClickZone(toiletDoor,"DoorZone",new Vector3(0,doorH/2-0.02f,-0.37f),new Vector3(0.1f,doorH-0.1f,0.76f),"Close door",()=>ToggleToiletDoor(),null,range:2.5f,allowWhileSitting:false,textNow:()=>toiletDoorTarget==0f?"Open door":"Close door");
        }
        /// <summary>
        /// A target of exactly 0 flips to open, and anything else flips to 0. Toggling mid-swing
        /// reverses the door from where it is.
        /// </summary>
        void ToggleToiletDoor(){toiletDoorTarget=toiletDoorTarget==0f?DoorOpenYaw:0f;}
        void UpdateToiletDoor(){
            // Returns without work when no door exists or the swing is finished.
            if(toiletDoor==null||Mathf.Approximately(toiletDoorAngle,toiletDoorTarget))return;
            // The door turns at 160 degrees per second, so a 95 degree swing takes about 0.6 s
            // regardless of frame rate.
            toiletDoorAngle=Mathf.MoveTowards(toiletDoorAngle,toiletDoorTarget,160f*Time.deltaTime);
            toiletDoor.localRotation=Quaternion.Euler(0,toiletDoorAngle,0);
            // The collider blocks only within 20 degrees of closed, so a mostly open door can be
            // walked through.
            if(toiletDoorLeaf!=null)toiletDoorLeaf.enabled=Mathf.Abs(toiletDoorAngle)<20f;
        }
        void OpenUi(string which,Vector3 anchorWorld){
            // Closing first runs the previous UI's End handler and releases its camera element
            // before the new one is taken.
            if(openUi!=null)CloseUi();
            openUi=which;uiAnchor=anchorWorld;
            // When seated the view stays free to look; otherwise looking is frozen along with
            // freeing the mouse.
            if(PlayerSingleton<PlayerCamera>.InstanceExists){var cam=PlayerSingleton<PlayerCamera>.Instance;cam.AddActiveUIElement(UiName);cam.FreeMouse(true);if(!sitting)cam.SetCanLook(false);} // seated camera stays free to look
            if(!sitting&&PlayerSingleton<PlayerMovement>.InstanceExists)PlayerSingleton<PlayerMovement>.Instance.CanMove=false; // no walking while a UI is open
        }
        void CloseUi(){
            if(openUi==null)return;
            // openUi is cleared before the End calls, so a nested CloseUi from within them returns
            // at the first check.
            string last=openUi;openUi=null;
            if(last=="spray")EndSpray();
            if(last=="darts")EndDarts();
            if(last=="pool")EndPool();
            // Kneeling, like sitting, keeps look and movement disabled after the UI closes,
            // because those poses hold their own locks.
            if(PlayerSingleton<PlayerCamera>.InstanceExists){var cam=PlayerSingleton<PlayerCamera>.Instance;cam.RemoveActiveUIElement(UiName);cam.LockMouse(true);if(!sitting&&!kneeling)cam.SetCanLook(true);} // restore only the lock this script owns
            if(!sitting&&!kneeling&&PlayerSingleton<PlayerMovement>.InstanceExists)PlayerSingleton<PlayerMovement>.Instance.CanMove=true;
        }
    }
}
