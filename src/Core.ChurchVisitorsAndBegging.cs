/*
 * Builds the church entrance and its two door leaves out of primitive pieces, moves church
 * visitors from their seat to a place to kneel and pray and back, lets the chapel painting be
 * sprayed over, and runs two nightclub behaviours: guests waiting at the bar and one guest at a
 * time who comes over to beg. A visitor goes through StartGoingToKneel, which sets a route and the
 * GoingToKneel state, then Kneel, which starts the pose and the two prayer lines, then
 * StandUpAndReturn, which reverses the route back to the seat. The takenKneelSpots collection is
 * shared by all visitors, so the altar and the chapel each hold one person at a time. Begging is a
 * per-frame state machine kept in the beggar, begStep and begUntil fields; it only moves on to the
 * next step once the guest's path is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Impl;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using Resources = UnityEngine.Resources;
using Animator = UnityEngine.Animator;
using Collider = UnityEngine.Collider;
using Light = UnityEngine.Light;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        #region state

        /// <summary>
        /// The exit zone is 2 by 2.6, the same size as the door opening that BuildDoors fills, and
        /// it calls Exit. The loop that follows runs for side -1 and 1 only, because side steps by
        /// 2, which mirrors every font and sconce across the doorway.
        /// </summary>
        void BuildEntrance(Transform r)
        {
            // The door goes first. BuildDoors regroups the children that r gains while it runs, so
            // its pieces need to be made before anything else is added here.
            BuildDoors(r);
            Zone(r, "ExitZone", new Vector3(0f, 1.3f, 0.25f), new Vector3(2f, 2.6f, 0.3f), building.ExitText, Exit, 3f);

            // Stone fonts flank the doorway.
            for (int side = -1; side <= 1; side += 2)
            {
                // The fonts stand at x = ±1.9, just outside the sconces at ±1.75.
                float x = side * 1.9f;
                Vector3 p = new(x, 0f, 0.45f);
                Block(r, "FontPedestal", p + new Vector3(0f, 0.45f, 0f), new(0.22f, 0.45f, 0.22f), mStone, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(r, "FontBowl", p + new Vector3(0f, 0.95f, 0f), new(0.5f, 0.07f, 0.5f), mMarble, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(r, "FontWater", p + new Vector3(0f, 1.02f, 0f), new(0.42f, 0.005f, 0.42f), mWater, PrimitiveType.Cylinder, 0f, 0f, 0f);

                // Wall sconces, one each side of the doorway.
                float sx = side * 1.75f;
                Decor(r, "WallCandlePlate", new(sx, 2.15f, 0.02f), new(0.14f, 0.32f, 0.03f), mBrass, PrimitiveType.Cube, 0f, 0f, 0f);
                Decor(r, "WallCandleArm", new(sx, 2.05f, 0.12f), new(0.04f, 0.04f, 0.20f), mBrass, PrimitiveType.Cube, 0f, 0f, 0f);
                Decor(r, "WallCandlePan", new(sx, 2.08f, 0.22f), new(0.17f, 0.015f, 0.17f), mBrass, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(r, "WallCandle", new(sx, 2.33f, 0.22f), new(0.09f, 0.24f, 0.09f), mWax, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(r, "WallCandleFlame", new(sx, 2.65f, 0.22f), new(0.05f, 0.09f, 0.05f), mFlame, PrimitiveType.Sphere, 0f, 0f, 0f);
                // The light sits 0.23 further out than the flame (0.45 against 0.22), so it shines
                // off the wall and not from inside the wall.
                PointLight(r, new(sx, 2.8f, 0.45f), new Color(1f, 0.75f, 0.45f), 4f, 0.8f);
            }
        }

        /// <summary>
        /// The arch and the leaves are laid out around the doorway centre at x = 0. The opening is
        /// 2 wide and 2.6 tall, and each leaf is 1 wide. Each leaf is moved under a DoorHinge group
        /// at its outer edge and recorded in building.DoorLeaves, so the whole leaf can later be
        /// turned around that edge.
        /// </summary>
        void BuildDoors(Transform r)
        {
            Material wood = mWood;
            // This is a lighter wood. The planks alternate with mWood so the boards can be told
            // apart.
            Material paleWood = Mat(Rgb(205, 185, 165), "wood.png", 1f, 1f, 0f, null, 0.3f);

            // Stone door frame: two jambs and a semicircular arch laid as 9 blocks.
            foreach (float side in new[] { -1f, 1f })
                Decor(r, "DoorJamb", new(side * 1.14f, 1.3f, 0.06f), new(0.28f, 2.60f, 0.12f), mStone, PrimitiveType.Cube, 0f, 0f, 0f);
            // The segments are centred at (i + 0.5) * 20°, which gives 10°, 30° and so on up to
            // 170°, on a radius of 1.14 around (0, 2.6). Each block is turned by its own angle so
            // that it follows the curve. Even indices are stone, so there are 5 stone blocks and 4
            // marble ones.
            int archSegments = 9;
            for (int i = 0; i < archSegments; i++)
            {
                float angle = (i + .5f) * 180f / archSegments;
                float a = angle * Mathf.Deg2Rad;
                Vector3 p = new(Mathf.Cos(a) * 1.14f, 2.6f + Mathf.Sin(a) * 1.14f, 0.06f);
                Decor(r, "DoorArchStone", p, new(0.28f, 0.37f, 0.12f), i % 2 == 0 ? mStone : mMarble, PrimitiveType.Cube, 0f, 0f, angle);
            }
            // The keystone sits at 3.76, just above the crown of the arch at 2.6 + 1.14 = 3.74.
            Decor(r, "DoorKeystone", new(0f, 3.76f, 0.08f), new(0.3f, 0.42f, 0.15f), mMarble, PrimitiveType.Cube, 0f, 0f, 0f);

            // A dark wooden tympanum inside the arch, with gold rays fanning out over it.
            Decor(r, "DoorTympanum", new(0f, 2.6f, 0.02f), new(2f, 0.02f, 2f), mDarkWood, PrimitiveType.Cylinder, 0f, 90f, 0f);
            // There are seven rays at 15°, 40°, 65° and so on up to 165°. Each one is rotated by
            // angle − 90°, so the long y axis of the cube points outward from the arch centre.
            for (int ray = 0; ray < 7; ray++)
            {
                float angle = 15f + ray * 25f, a = angle * Mathf.Deg2Rad;
                Vector3 p = new(Mathf.Cos(a) * 0.55f, 2.65f + Mathf.Sin(a) * 0.55f, 0.04f);
                Decor(r, "DoorRay", p, new(0.04f, 0.5f, 0.01f), mGold, PrimitiveType.Cube, 0f, 0f, angle - 90f);
            }

            // A gold cross above the door.
            Decor(r, "DoorCrossV", new(0f, 2.9f, 0.045f), new(0.07f, 0.4f, 0.015f), mGold, PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(r, "DoorCrossH", new(0f, 2.98f, 0.045f), new(0.26f, 0.07f, 0.015f), mGold, PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(r, "DoorHeader", new(0f, 2.62f, 0.08f), new(2f, 0.1f, 0.1f), mDarkWood, PrimitiveType.Cube, 0f, 0f, 0f);

            // A dark backing fills the doorway behind the leaves.
            Decor(r, "DoorOpening", new(0f, 1.3f, 0.012f), new(2f, 2.6f, 0.01f),
                Mat(Rgb(20, 18, 16), null, 1f, 1f, 0f, null, 0f), PrimitiveType.Cube, 0f, 0f, 0f);

            // The list is cleared first so that building the door again does not leave stale hinge
            // groups in it.
            building.DoorLeaves.Clear();
            foreach (float side in new[] { -1f, 1f })
            {
                // This works out to ±0.5, the centre of each 1-wide leaf, and every piece of the
                // leaf is placed around it. The actual pivot is the DoorHinge group at ±1.
                float hinge = side * 2f / 4f;                               // door width / 2
                // The child count is taken before the leaf's parts are built. Every child added
                // after this index belongs to this leaf and gets moved under its hinge below.
                int before = r.childCount;
                Decor(r, "DoorBacking", new(hinge, 1.3f, 0.03f), new(1f, 2.6f, 0.02f), mIron, PrimitiveType.Cube, 0f, 0f, 0f);
                for (int i = 0; i < 5; i++)
                {
                    // There are five planks, each 0.2 wide less a 0.012 gap. For side = 1 their
                    // centres are at 0.1, 0.3, 0.5, 0.7 and 0.9, which covers the leaf from 0 to
                    // 1.
                    float x = hinge - 0.5f + 1f / 5f * (i + .5f);
                    Decor(r, "DoorPlank", new(x, 1.3f, 0.065f), new(1f / 5f - .012f, 2.58f, 0.05f), i % 2 == 0 ? wood : paleWood, PrimitiveType.Cube, 0f, 0f, 0f);
                }
                foreach (float h in new[] { 0.4f, 1.3f, 2.2f })             // three iron strap bands
                {
                    Decor(r, "DoorStrap", new(side * 0.64f, h, 0.095f), new(0.72f, 0.07f, 0.015f), mIron, PrimitiveType.Cube, 0f, 0f, 0f);
                    Decor(r, "DoorStrapEnd", new(side * 0.28f, h, 0.095f), new(0.1f, 0.1f, 0.03f), mIron, PrimitiveType.Sphere, 0f, 0f, 0f);
                }
                // h runs through 0.2, 0.65, 1.1, 1.55, 2.0 and 2.45. That gives six studs per
                // column and eighteen per leaf.
                foreach (float nx in new[] { 0.12f, 0.5f, 0.88f })          // columns of iron studs
                    for (float h = 0.2f; h < 2.5f; h += 0.45f)
                        Decor(r, "DoorStud", new(side * nx, h, 0.095f), Vector3.one * 0.035f, mIron, PrimitiveType.Sphere, 0f, 0f, 0f);

                // A brass ring pull on each leaf, drawn as ten small beads around a plate.
                Decor(r, "DoorRingPlate", new(side * 0.14f, 1.15f, 0.095f), new(0.13f, 0.01f, 0.13f), mBrass, PrimitiveType.Cylinder, 0f, 90f, 0f);
                for (int rib = 0; rib < 10; rib++)
                {
                    // The ten beads are 36° apart on a 0.075 circle centred at y = 1.08.
                    float angle = rib * Mathf.PI * 2f / 10f;
                    Decor(r, "DoorRing",
                        new(side * 0.14f + Mathf.Cos(angle) * 0.075f, 1.08f + Mathf.Sin(angle) * 0.075f, 0.11f),
                        Vector3.one * 0.03f, mBrass, PrimitiveType.Sphere, 0f, 0f, 0f);
                }

                // Each leaf is gathered under its own hinge at its outer edge.
                Transform hingeT = Group(r, "DoorHinge", new(side * 1f, 0f, 0.03f), 0f);
                // The children are copied to a list first. Reparenting them while looping by index
                // would shift r's child indices, and that would skip children.
                var moved = new List<Transform>();
                for (int i = before; i < r.childCount; i++)
                {
                    // Group also adds hingeT under r after the count was taken, so hingeT has to
                    // be left out here, or it would be made a child of itself.
                    Transform c = r.GetChild(i);
                    if (c != hingeT) moved.Add(c);
                }

                // Passing true keeps every piece's world position. The leaf stays where it was
                // built, and turning hingeT swings the leaf about its outer edge.
                foreach (Transform m in moved) m.SetParent(hingeT, true);
                building.DoorLeaves.Add(hingeT);
                building.DontMerge.Add(hingeT);      // the leaf is never merged away
            }
            Decor(r, "DoorThreshold", new(0f, 0.02f, 0.15f), new(2.50f, 0.04f, 0.3f), mStone, PrimitiveType.Cube, 0f, 0f, 0f);
        }

        #endregion

        #region VisitInterior kneeling

        // Who is praying at this knee spot right now, if anyone.
        string WhoIsKneeling(string kneelSpot)
        {
            // This returns the first matching visitor's line. A visitor whose npc is gone is
            // ignored, and null means the spot is free.
            foreach (Visitor v in visitors.Values)
                if (v.kneelSpot == kneelSpot && v.npc != null) return v.npc.FirstName + " is praying here";
            return null;
        }

        /// <summary>
        /// The route always begins in front of the seat. "pew" is only offered for seats with local
        /// z below 10.4. "altar" and "chapel" are only offered when no visitor has taken them and
        /// the player is not kneeling at that exact point. When none of the three is possible, the
        /// next prayer is pushed 20 seconds later and nothing else changes.
        /// </summary>
        void StartGoingToKneel(Visitor w)
        {
            Vector3 front = InFrontOfSeat(w.b, w.seat);
            Vector3 lp = w.seat.transform.localPosition;
            var spots = new List<Vector3> { front };
            var kinds = new List<string>();
            // A pew kneeler belongs to one seat, so "pew" is never reserved in takenKneelSpots.
            if (lp.z < 10.4f) kinds.Add("pew");                                     // kneelers
            if (!takenKneelSpots.Contains("altar") && !(kneeling && kneelPoint == w.b.Origin + KneelAltar)) kinds.Add("altar");
            if (!takenKneelSpots.Contains("chapel") && !(kneeling && kneelPoint == w.b.Origin + KneelChapel)) kinds.Add("chapel");
            if (kinds.Count == 0) { w.nextPrayer = Time.time + 20f; return; }

            string kind = kinds[UnityEngine.Random.Range(0, kinds.Count)];
            Vector3 facing = Vector3.forward;
            float kneesDrop;

            switch (kind)
            {
                case "pew":
                    spots.Add(w.b.L(lp.x, lp.z + 0.86f));
                    kneesDrop = 0.13f;
                    break;
                case "chapel":   // down the nave, through the chancel arch, into the chapel
                    // The visitor first steps sideways to x = Origin.x, which is the nave centre
                    // line, level with the seat front, before turning up the aisle.
                    spots.Add(new Vector3(w.b.Origin.x, w.b.Origin.y, front.z));
                    spots.Add(w.b.L(0f, 12f));
                    spots.Add(w.b.L(-4.05f, 12f));
                    spots.Add(w.b.L(-4.05f, 10.6f));
                    spots.Add(w.b.L(-5.9f, 10.6f));
                    facing = Vector3.left;
                    kneesDrop = 0.12f;
                    break;
                default:         // altar
                    spots.Add(new Vector3(w.b.Origin.x, w.b.Origin.y, front.z));
                    spots.Add(w.b.L(0f, 11.6f));
                    spots.Add(w.b.L(KneelAltar.x, KneelAltar.z));
                    kneesDrop = 0.10f;
                    break;
            }
            // This reserves the spot before the walk begins, so a second visitor choosing in the
            // meantime cannot pick it too.
            if (kind != "pew") takenKneelSpots.Add(kind);
            w.kneelSpot = kind;
            w.route = spots;
            w.step = 0;
            w.forward = facing;
            // The knee point is the last route point raised by a small drop that depends on the
            // spot: 0.13 at a pew, 0.12 in the chapel and 0.10 at the altar.
            w.knees = spots[spots.Count - 1] + Vector3.up * kneesDrop;
            w.state = Core.VisitorState.GoingToKneel;

            // Stand up from the seat before walking off.
            Vector3 sp = w.seat.transform.position;
            // The walk starts from the seat's position at floor height, with the seat's rotation,
            // and only then is the avatar released from the seat.
            w.point = new Vector3(sp.x, w.b.Origin.y, sp.z);
            w.facing = w.seat.transform.rotation;
            w.npc.Avatar.Animation.SetSeat(null, null, 0.3f);
        }

        /// <summary>
        /// The visitor is placed on the final route point facing the stored direction. The avatar's
        /// motion is stopped before the prayer pose takes over.
        /// </summary>
        void Kneel(Visitor w)
        {
            w.state = Core.VisitorState.Kneeling;
            w.point = w.route[w.route.Count - 1];
            w.facing = UnityEngine.Quaternion.LookRotation(w.forward);
            w.npc.Avatar.Animation.SetMotion(Vector3.zero, false);
            w.pose = new PrayerPose(w.npc.Avatar, w.knees, w.forward, LoggerInstance);
            // Two different prayers: he opens with `a`, then halfway through his
            // words turn into `b`.
            int a = UnityEngine.Random.Range(0, VisitorPrayers.Length);
            // This adds an offset between 1 and Length − 1, so with two or more prayers b never
            // equals a. For example, with 5 prayers, a = 3 and an offset of 4 give b = 2.
            int b = (a + UnityEngine.Random.Range(1, VisitorPrayers.Length)) % VisitorPrayers.Length;
            w.words = new[] { VisitorPrayers[a], VisitorPrayers[b] };
            w.prayerEnd = Time.time + 10.5f;
        }

        void StandUpAndReturn(Visitor w)
        {
            if (w.pose != null) { w.pose.End(); w.pose = null; }
            // The pose has to end before anything else. The toilet spot gets its AfterVomit
            // handling next, and only after that is the spot released.
            if (w.kneelSpot == "toilet") AfterVomit(w);
            // Removing "pew", which was never added, does nothing.
            if (w.kneelSpot != null) takenKneelSpots.Remove(w.kneelSpot);   // that spot is free again
            w.kneelSpot = null;
            w.words = null;
            // The reversed route starts at the knee point and ends at the seat front. The seat
            // itself is added as the final point.
            w.route.Reverse();
            w.route.Add(new Vector3(w.seat.transform.position.x, w.b.Origin.y, w.seat.transform.position.z));
            // The walk starts at step 1 because step 0 of the reversed route is the knee point,
            // where the visitor already stands.
            w.step = 1;
            w.state = Core.VisitorState.Returning;
        }

        // What a kneeling visitor is saying, drawn on screen above him while the
        // camera is near.
        void DrawVisitorPrayers()
        {
            // GUI calls only work inside OnGUI, so this has to be called from there. The style is
            // built lazily for the same reason: GUI.skin is only available during OnGUI.
            Camera cam = Camera.main;
            if (cam == null) return;
            if (visitors.Count == 0) return;
            if (visitorStyle == null)
            {
                visitorStyle = new GUIStyle(GUI.skin.label);
                visitorStyle.fontSize = 24;
                visitorStyle.alignment = TextAnchor.MiddleCenter;
                visitorStyle.fontStyle = FontStyle.Italic;
                visitorStyle.wordWrap = true;
                visitorStyle.normal.textColor = new Color(1f, .97f, .85f);
            }
            foreach (Visitor w in visitors.Values)
            {
                if (w.state != VisitorState.Kneeling) continue;
                if (w.words == null || w.npc == null || w.npc.Avatar == null) continue;
                Il2CppScheduleOne.AvatarFramework.Avatar av = w.npc.Avatar;
                // The text is anchored 1.15 above the hip bone, or above the avatar root when
                // there is no hip bone.
                Vector3 head = (av.HipBone != null ? av.HipBone.position : av.transform.position) + Vector3.up * 1.15f;
                if (Vector3.Distance(cam.transform.position, head) > 14f) continue;
                Vector3 sp = cam.WorldToScreenPoint(head);
                // A z of zero or less means the point is behind the camera, and projecting it
                // would mirror the text onto the screen.
                if (sp.z <= 0f) continue;
                // The prayer turns to `b` halfway through.
                int which = Time.time > w.prayerEnd - 5.25f ? 1 : 0;
                // Screen points count y from the bottom, while GUI rects count from the top, hence
                // Screen.height − sp.y. The 520-wide box is centred on the head.
                var r = new Rect(sp.x - 260f, Screen.height - sp.y - 45f, 520f, 86f);
                GUI.Box(r, "");                          // a dark plate behind the words, so
                GUI.Label(r, "✝ " + w.npc.FirstName + ": \"" + w.words[which] + "\"", visitorStyle);   // they read against the daylight
            }
        }

        #endregion

        #region chapel canvas + painting

        // The chapel painting can be sprayed over: while anything is painted the picture
        // is hidden and a white canvas shows behind the spray.
        void BuildChapelSprayWall(Transform r, Vector3 pos, float w, float h)
        {
            // The picture and the white quad are only shown or hidden, never destroyed. Only one
            // of them is visible at a time, chosen by whether the canvas holds any paint.
            GameObject picture = chapelPicture;
            // The white quad sits 0.027 out from pos and the spray canvas sits 0.03 out, so the
            // spray is drawn just in front of the white.
            GameObject white = Decor(r, "ChapelCanvasWhite", pos + new Vector3(0.027f, 0f, 0f), new(w, h, 1f),
                Mat(Rgb(246, 244, 238), null, 1f, 1f, 0f, null, 0.1f), PrimitiveType.Quad, -90f, 0f, 0f);
            // It is kept out of merging so it stays its own object that can be switched on and
            // off.
            building.DontMerge.Add(white.transform);
            SprayCanvas canvas = null;
            // The lambda reads canvas when it runs, not when it is made. Any call to it before
            // BuildSprayCanvas returns sees null and shows the picture.
            Action refresh = () =>
            {
                bool painted = canvas != null && !canvas.IsEmpty;
                if (picture != null) picture.SetActive(!painted);
                if (white != null) white.SetActive(painted);
            };
            // The second size argument scales 512 by h / w. For example, a wall 4 wide and 3 tall
            // gives 384.
            canvas = BuildSprayCanvas(r, "church", "SyroNor_church_graffiti.png", pos + new Vector3(0.03f, 0f, 0f), w, h,
                512, Mathf.RoundToInt(512f * h / w), 2.5f, () =>
                {
                    if (picture != null) picture.SetActive(false);
                    if (white != null) white.SetActive(true);
                }, refresh, true, -90f);
            // This sets the picture and the white quad to match the canvas as it was loaded.
            refresh();
        }

        #endregion

        #region nightclub

        // An impatient guest is never served; a patient one gets a drink after a few minutes.
        void MakeWaiting(ClubPerson p, bool impatient)
        {
            if (p == null) return;
            p.waitingDrink = true;
            p.impatient = impatient;
            // A waitDrinkAt of −1 fails the waitDrinkAt > 0 check in UpdateBarWaiting, which is
            // what keeps an impatient guest from ever being served. A patient guest is served 120
            // to 210 seconds from now.
            p.waitDrinkAt = impatient ? -1f : Time.time + UnityEngine.Random.Range(120f, 210f);
            p.nextLine = Time.time + UnityEngine.Random.Range(6f, 14f);
        }

        void UpdateBarWaiting()
        {
            if (Camera.main == null) return;
            Vector3 cam = Camera.main.transform.position;
            foreach (ClubPerson p in clubPeople)
            {
                // Guests that are hidden or have no holder are skipped, and their timers keep
                // running.
                if (!p.waitingDrink || p.holder == null || !p.holder.gameObject.activeInHierarchy) continue;
                if (!p.impatient && p.waitDrinkAt > 0f && Time.time > p.waitDrinkAt)
                {
                    p.waitingDrink = false;
                    // The guest gets drink 0 or drink 1 with equal chance. Clearing waitingDrink
                    // first means the guest is served only once.
                    GiveDrink(p, UnityEngine.Random.value < 0.5f ? 0 : 1);
                    if (p.speech != null) Say(p.speech, FinallyLines[UnityEngine.Random.Range(0, FinallyLines.Length)], 3.5f);
                    continue;
                }
                // talkUntil stops a new line from starting while the previous bubble is still
                // showing.
                if (p.speech == null || Time.time < p.nextLine || Time.time < p.talkUntil) continue;
                if (Vector3.Distance(p.holder.position, cam) > (p.impatient ? 8f : 5f)) continue;   // only when the player is near
                string[] lines = p.impatient ? ImpatientLines : WaitingLines;
                Say(p.speech, lines[UnityEngine.Random.Range(0, lines.Length)], 4.5f);
                p.talkUntil = Time.time + 4.5f;
                // Impatient guests complain every 15 to 25 seconds, and patient ones every 30 to
                // 50 seconds.
                p.nextLine = Time.time + (p.impatient ? UnityEngine.Random.Range(15f, 25f) : UnityEngine.Random.Range(30f, 50f));
            }
        }

        // Now and then a guest who can see the player runs up to him and begs, then
        // goes back to what he was doing.
        void UpdateBegging()
        {
            // A negative nextBegAt marks the first call, so the first beg comes one full interval
            // (300 seconds by default) after the club is entered.
            if (current == null || current.GameName != "Nightclub" || Camera.main == null || clubPeople.Count == 0) return;
            if (nextBegAt < 0f) nextBegAt = Time.time + Tune("beg.every", 300f);
            ClubPerson b = beggar;
            Vector3 cam = Camera.main.transform.position;

            if (b == null)
            {
                if (Time.time < nextBegAt || openUi != null || clubOfferOpen) return;
                // The timer is reset before the checks below, so an attempt that finds nobody
                // still waits a whole interval.
                nextBegAt = Time.time + Tune("beg.every", 300f);
                // The parent of the first guest's holder is used as the club frame. Positions from
                // here on are in its local space.
                Transform club = clubPeople[0].holder != null ? clubPeople[0].holder.parent : null;
                if (club == null || !PlayerSingleton<PlayerMovement>.InstanceExists) return;
                Vector3 player = PlayerSingleton<PlayerMovement>.Instance.transform.position;
                Vector3 local = club.InverseTransformPoint(player);
                if (local.y > 1.6f) return;                                       // player is up on a floor above

                var candidates = new List<ClubPerson>();
                foreach (ClubPerson s in clubPeople)
                {
                    // Guests already walking somewhere, guests without a speech bubble and broken
                    // guests cannot be picked.
                    if (s.holder == null || !s.holder.gameObject.activeInHierarchy || s.path.Count > 0 || s.speech == null || s.broken) continue;
                    bool free = (s.role == "dancer" && s.pmKind != 2 && s.move != 10)
                        || s.role == "drinker" || s.role == "watcher" || s.role == "walltalker";
                    // Guests standing above the club floor level are skipped.
                    // Only a guest the club's buyers could be (a Customer is found) begs.
                    if (!free || s.holder.localPosition.y > 0.1f || CustomerOf(s) == null) continue;
                    float dist = Vector3.Distance(s.holder.position, player);
                    // A guest can only be picked if they are between 2 and 14 metres from the
                    // player.
                    if (dist < 2f || dist > 14f) continue;
                    Vector3 from = s.holder.position + Vector3.up * 0.5f;
                    Vector3 to = new Vector3(player.x, s.holder.position.y + 0.5f, player.z);
                    // A guest is dropped only if both rays are blocked. The rays are cast 0.5 and
                    // 1.2 above the guest's holder, so a low obstacle such as a table does not
                    // hide the player.
                    if (Physics.Linecast(from, to, -1, QueryTriggerInteraction.Ignore)
                        && Physics.Linecast(from + Vector3.up * 0.7f, to + Vector3.up * 0.7f, -1, QueryTriggerInteraction.Ignore)) continue;   // can't see the player
                    candidates.Add(s);
                }
                if (candidates.Count == 0) return;

                b = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                Vector3 home = b.holder.localPosition;
                // This is the flat direction from the guest's home to the player in club space. It
                // is used to stop the guest 0.85 short of the player.
                Vector3 dir = new Vector3(local.x - home.x, 0f, local.z - home.z).normalized;
                // The home position, yaw, role and move are saved so that step 2 can restore them
                // once the begging is over.
                b.homePos = home;
                b.homeYaw = b.holder.localEulerAngles.y;
                b.homeRole = b.role;
                b.homeMove = b.move;
                b.role = "beggar";
                b.alt = null;
                b.speed = 1f;
                b.yawNow = b.homeYaw;
                b.path.Add(new Vector3(local.x, 0f, local.z) - dir * 0.85f);   // stop just short of the player
                beggar = b;
                begStep = 0;
                if (b.speech != null) Say(b.speech, "Psst! Wait! Hey!", 2.5f);
                LoggerInstance.Msg("Nightclub: " + b.sourceName + " runs up to the player to beg");
                return;
            }

            // If the guest's holder is destroyed partway through, the beg is dropped and the timer
            // decides when the next one starts.
            if (b.holder == null) { beggar = null; return; }

            float dt = Time.deltaTime;
            // While the guest still has a path (walking in, or walking home from step 1), the
            // steps below wait.
            if (b.path.Count > 0) { WalkAlong(b, dt); return; }
            TurnToFace(b, dt);

            switch (begStep)
            {
                case 0:   // arrived: face the player and start asking
                    Vector3 toCam = cam - b.holder.position;
                    toCam.y = 0f;
                    // The camera direction is turned into the club's local frame, because Face
                    // takes a local yaw.
                    Face(b, UnityEngine.Quaternion.LookRotation(b.holder.parent.InverseTransformDirection(toCam)).eulerAngles.y);
                    b.clip = ClubClip("MaleIdle");
                    b.alt = ClubClip("ConversationGesture1");
                    b.altEvery = 2f;
                    // The beg lasts at most 35 seconds. The guest is added as a club buyer, unless
                    // he already is one, so the player can serve him.
                    begUntil = Time.time + 35f;
                    b.nextLine = 0f;
                    if (!clubBuyers.Exists(x => x.p == b)) AddClubBuyer(b);
                    begStep = 1;
                    break;
                case 1:   // begging until he is served, sent off or gives up
                    if (b.head != null) LookToward(b, cam, 6f, 120f);
                    // A line every 6 seconds, with none started in the last 4 seconds so that no
                    // bubble is still showing when he leaves.
                    if (Time.time > b.nextLine && Time.time < begUntil - 4f && b.speech != null)
                    {
                        Say(b.speech, BegLines[UnityEngine.Random.Range(0, BegLines.Length)], 3.5f);
                        b.talkUntil = Time.time + 3.5f;
                        b.nextLine = Time.time + 6f;
                    }
                    // Done means the guest is neither waiting in clubBuyers nor the buyer being
                    // served, which happens after the player serves him or sends him off.
                    bool done = !clubBuyers.Exists(x => x.p == b) && (clubBuyer == null || clubBuyer.p != b);
                    // Nothing ends while an offer window is open, so the guest cannot walk away in
                    // the middle of a deal.
                    if ((Time.time > begUntil || done) && !clubOfferOpen)
                    {
                        // Only a guest who timed out is still a buyer, and he is removed with a
                        // parting line.
                        if (!done)
                        {
                            ClubBuyer buyer = clubBuyers.Find(x => x.p == b);
                            if (buyer != null) EndClubBuyer(buyer, "Fine. FINE. I'll ask the DJ.");
                        }
                        b.path.Add(b.homePos);
                        begStep = 2;
                    }
                    break;
                case 2:   // back home: resume the old role
                    // This runs once the guest is back at homePos. The role and move are restored,
                    // and a fresh clip is picked from a randomly seeded generator.
                    b.role = b.homeRole;
                    b.move = b.homeMove;
                    b.ts = 0;
                    AssignClubClip(b, new System.Random(UnityEngine.Random.Range(0, 9999)));
                    Face(b, b.homeYaw);
                    // Clearing beggar sends the next call back to waiting for nextBegAt.
                    beggar = null;
                    break;
            }
        }

        bool PlayerWearsCoat()
        {
            Player player = Player.Local;
            ItemSlot coat = player != null && player.Clothing != null ? player.Clothing.GetClothingSlot(EClothingSlot.Outerwear) : null;
            // A coat counts as worn only if the outerwear slot holds an item with quantity above
            // zero.
            return coat != null && coat.Quantity > 0 && coat.ItemInstance != null;
        }

        // Re-applies the player's outfit with or without the coat.
        void SetCoatShown(bool shown)
        {
            // The outfit is rebuilt from every filled clothing slot that holds a ClothingInstance.
            // When hiding, the outerwear slot is left out, matched by reference. The coat stays in
            // its slot, and only the avatar's look changes.
            Player player = Player.Local;
            if (player == null || player.Clothing == null || player.Avatar == null || player.Avatar.Appearance == null) return;
            ItemSlot coat = player.Clothing.GetClothingSlot(EClothingSlot.Outerwear);
            var outfit = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Avatar.SerializedAvatarObject>();
            Il2CppSystem.Collections.Generic.List<ItemSlot> slots = player.Clothing.ItemSlots;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemSlot slot = slots[i];
                if (slot == null || slot.Quantity <= 0 || slot.ItemInstance == null) continue;
                if (!shown && coat != null && slot == coat) continue;
                ClothingInstance clothing = Compat.As<ClothingInstance>(slot.ItemInstance);
                if (clothing == null) continue;
                outfit.Add(clothing.GetSerializedAvatarObject());
            }
            player.Avatar.Appearance.ApplyOutfit(outfit);
            // coatHidden records the hidden or shown state for whatever needs to show the coat
            // again later.
            coatHidden = !shown;
            LoggerInstance.Msg("Nightclub: the player's coat " + (shown ? "is back on" : "hangs in the cloakroom"));
        }

        #endregion
    }
}
