/*
 * Runs the nightclub bar's paid drink orders and builds the bar bottles, stools, dance floor and
 * speaker stacks out of primitives, lathed shapes and optional glb models. OrderClubDrink checks
 * and takes the cash, picks the bar-role person nearest the player along the bar, starts their
 * pour clip and line, and records the drink, its spot and a due time in clubOrder, clubOrderSpot
 * and clubOrderAt. UpdateClubOrder is polled and serves that drink once the due time passes, then
 * clears the shared order state so another order can be taken. The builders place parts under the
 * transform they are given. BuildDanceFloor also fills ledFloor, ledWall and beamPivots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Properties;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Phone.CartPanel;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Management.UI;
using Il2CppScheduleOne.Cartel.UI;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.CashType;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Trash.Items;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI.Stations.Drying;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.StationFramework;
using UnityEngine.SceneManagement;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Takes an order for ClubDrinks[i]. Only one order can be pending: a positive clubOrderAt
        /// blocks new ones until UpdateClubOrder resets it to zero.
        /// </summary>
        void OrderClubDrink(int i)
        {
            // Out-of-range indices, a pending order or a missing bar root all return without
            // charging or speaking.
            if (i < 0 || i >= ClubDrinks.Length || clubOrderAt > 0f || clubBarRoot == null) return;
            var def = ClubDrinks[i];
            // Free drinks skip the cash check and the charge entirely.
            if (def.price > 0f)
            {
                // When the player lacks the cash or no MoneyManager exists, bar staff say a random
                // no-cash line and nothing is charged or queued.
                if (CashBelow(def.price) || !NetworkSingleton<MoneyManager>.InstanceExists)
                { ClubStaffSays("bar", ClubNoCashLines[UnityEngine.Random.Range(0, ClubNoCashLines.Length)], 4f); return; }
                // The cash is taken now, and the drink itself appears about 3.2 seconds later.
                NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-def.price, true, true);
            }
            // Falls back to z = 11 when there is no player. Otherwise the player's position is
            // converted into the bar root's local space, so only its depth along the bar is used.
            float pz = 11f;
            if (PlayerSingleton<PlayerMovement>.InstanceExists) pz = clubBarRoot.InverseTransformPoint(PlayerSingleton<PlayerMovement>.Instance.transform.position).z;
            // The serving spot has a fixed x and height on the counter, and its z follows the
            // player clamped to 7.4..14.6. A player at local z 20 is served at 14.6, and one at 5
            // is served at 7.4.
            clubOrderSpot = new Vector3(-9.38f, 1.13f, Mathf.Clamp(pz, 7.4f, 14.6f));
            clubOrder = def; clubOrderAt = Time.time + 3.2f;
            // Searches for the active bar-role person whose local z is closest to the serving
            // spot. The 999 start value is beaten by any real distance.
            ClubPerson who = null; float best = 999f;
            foreach (var t in clubPeople) if (t.role == "bar" && t.holder != null && t.holder.gameObject.activeInHierarchy)
            {
                float d = Mathf.Abs(t.holder.localPosition.z - clubOrderSpot.z);
                if (d < best) { best = d; who = t; }
            }
            if (who != null)
            {
                var clip = ClubClip("PourItem");
                // The pour clip plays for twice its length, capped at the 3.2 second wait. A 1.1 s
                // clip runs 2.2 s, and a 2 s clip runs 3.2 s.
                if (clip != null) { who.overrideClip = clip; who.overrideStart = Time.time; who.overrideUntil = Time.time + Mathf.Min(3.2f, clip.length * 2f); }
                if (who.speech != null) Say(who.speech, def.line, 4f);
            }
            else ClubStaffSays("bar", def.line, 4f);
        }
        /// <summary>
        /// Polled repeatedly. It does nothing until clubOrderAt is set and its time has been
        /// reached.
        /// </summary>
        void UpdateClubOrder()
        {
            if (clubOrderAt <= 0f || Time.time < clubOrderAt) return;
            // Clears the timer before building, so an exception in serving is not retried on the
            // next poll and new orders are unblocked.
            clubOrderAt = 0f;
            if (clubBarRoot == null || clubOrder == null) return;
            // BuildServedDrink builds under budRoot, so budRoot is pointed at the bar for this
            // call. The finally block puts the old root back even when building throws.
            var saveRoot = budRoot; budRoot = clubBarRoot;
            // The served drink is taken out of budTemp and handed to RegisterPlayerDrink, together
            // with its definition.
            try { var d = BuildServedDrink(clubOrder, clubOrderSpot, out _, out _); budTemp.Remove(d.gameObject); RegisterPlayerDrink(d, clubOrder); }
            catch (Exception e) { LoggerInstance.Warning("Nightclub: serving the drink failed: " + e.Message); }
            finally { budRoot = saveRoot; }
            // Runs on both success and a caught failure, so a failed serve leaves no stale order
            // behind.
            clubOrder = null;
        }
        /// <summary>
        /// Creates each shared bud material only while its field is still null, so repeated calls
        /// reuse the existing materials.
        /// </summary>
        void EnsureBudMaterials()
        {
            if (bChrome == null) bChrome = Mat(Rgb(160, 165, 172), null, 1f, 1f, 0f, null, 0.93f);
            if (bBlack == null) bBlack = Mat(Rgb(22, 22, 24), null, 1f, 1f, 0f, null, 0.3f);
            if (bNeonRed == null) bNeonRed = Mat(Rgb(255, 40, 40), null, 1f, 1f, 4f, null, 0.15f);
            if (bWood == null) bWood = Mat(Rgb(150, 100, 65), "wood.png", 1f, 1f, 0f, null, 0.35f);
            if (bBrass == null) bBrass = Mat(Rgb(200, 160, 70), null, 1f, 1f, 0f, null, 0.85f);
        }
        // Lathed glass body, liquid inside, label on the body, foil cap or pour spout on the neck.
        // shape: 0 = tapered spirit bottle, 1 = square bottle, 2 = wine bottle, 3 = tall slim bottle.
        void ClubBottle(Transform r, Vector3 p, int shape, int label, bool spout)
        {
            // Each bottle gets its own materials. The label index selects the glass and liquid
            // colours from ClubGlass and ClubLiquids and the club_label_<label>.png texture, so it
            // must be a valid index into both arrays.
            var glass = Glass(ClubGlass[label], 0.32f, 0.97f, 0.05f);
            var liquid = Glass(ClubLiquids[label], 0.75f, 0.9f, 0.08f);
            // labelM tiles the texture three times around the lathed label band, while capLab maps
            // it once onto each face of the square bottle's label box.
            var labelM = Mat(Color.white, "club_label_" + label + ".png", 3f, 1f, 0f, null, 0.25f);
            var capLab = Mat(Color.white, "club_label_" + label + ".png", 1f, 1f, 0f, null, 0.25f);
            // Foil colour cycles through four entries by label % 4. Label 5, for example, uses the
            // second (gold) entry.
            var foil = Mat(new[] { Rgb(30, 30, 30), Rgb(185, 145, 60), Rgb(160, 160, 165), Rgb(120, 20, 30) }[label % 4], null, 1f, 1f, 0f, null, 0.7f);
            // Any shape value other than 1, 2 or 3 falls through to the tapered spirit bottle.
            switch (shape)
            {
                case 1: // square bottle: boxes for glass, liquid and label, a lathed neck on top
                    // The glass box is 0.2 tall and centred at 0.1, so its top sits at 0.2, where
                    // the neck starts.
                    Decor(r, "BottleSquare", p + new Vector3(0f, 0.1f, 0f), new Vector3(0.075f, 0.2f, 0.075f), glass, PrimitiveType.Cube, 0f, 0f, 0f);
                    Decor(r, "BottleSquareLiquid", p + new Vector3(0f, 0.08f, 0f), new Vector3(0.066f, 0.15f, 0.066f), liquid, PrimitiveType.Cube, 0f, 0f, 0f);
                    Decor(r, "BottleSquareLabel", p + new Vector3(0f, 0.095f, 0f), new Vector3(0.077f, 0.1f, 0.077f), capLab, PrimitiveType.Cube, 0f, 0f, 0f);
                    // The neck profile is 0.07 tall, which puts its top at 0.27, the height passed
                    // to BottleTop.
                    Lathe(r, "BottleNeck", p + new Vector3(0f, 0.2f, 0f), new[] { new Vector2(0, 0), new Vector2(0.03f, 0f), new Vector2(0.014f, 0.03f), new Vector2(0.013f, 0.07f), new Vector2(0, 0.07f) }, glass, 1f, 10);
                    BottleTop(r, p + new Vector3(0f, 0.27f, 0f), 0.014f, foil, spout); break;
                case 2: // wine: sloping shoulders into a long neck, label on the body
                { var sC = new[] { new Vector2(0, 0), new Vector2(0.045f, 0), new Vector2(0.047f, 0.12f), new Vector2(0.03f, 0.16f), new Vector2(0.015f, 0.18f), new Vector2(0.015f, 0.21f), new Vector2(0, 0.21f) };
                    Lathe(r, "ClubBottleGlass", p, sC, glass, 1f, 10);
                    // The liquid is a cylinder 4 mm narrower than the glass base and raised 6 mm,
                    // so it stays inside the glass instead of sharing its surface.
                    Lathe(r, "ClubBottleLiquid", p + new Vector3(0f, 0.006f, 0f), new[] { new Vector2(0, 0), new Vector2(sC[1].x - 0.004f, 0), new Vector2(sC[1].x - 0.004f, 0.11f), new Vector2(0, 0.11f) }, liquid, 1f, 10);
                    // The label radius is the midpoint of the base and body-top radii plus 1.5 mm,
                    // so it sits just outside the glass. For wine that is (0.045 + 0.047) / 2 +
                    // 0.0015 = 0.0475.
                    float rr = Mathf.Lerp(sC[1].x, sC[2].x, 0.5f) + 0.0015f;
                    Lathe(r, "ClubBottleLabel", p + new Vector3(0f, 0.02f, 0f), new[] { new Vector2(rr, 0), new Vector2(rr, 0.09f) }, labelM, 1f, 12);
                    // The cap height 0.21 and radius 0.015 match the last neck point of the
                    // profile above.
                    BottleTop(r, p + new Vector3(0f, 0.21f, 0f), 0.015f, foil, spout); break; }
                case 3: // tall slim bottle: a narrow body tapering into a thin neck
                { var sC = new[] { new Vector2(0, 0), new Vector2(0.03f, 0), new Vector2(0.031f, 0.18f), new Vector2(0.012f, 0.24f), new Vector2(0.011f, 0.33f), new Vector2(0, 0.33f) };
                    Lathe(r, "ClubBottleGlass", p, sC, glass, 1f, 10);
                    Lathe(r, "ClubBottleLiquid", p + new Vector3(0f, 0.006f, 0f), new[] { new Vector2(0, 0), new Vector2(sC[1].x - 0.004f, 0), new Vector2(sC[1].x - 0.004f, 0.16f), new Vector2(0, 0.16f) }, liquid, 1f, 10);
                    float rr = Mathf.Lerp(sC[1].x, sC[2].x, 0.5f) + 0.0015f;
                    Lathe(r, "ClubBottleLabel", p + new Vector3(0f, 0.04f, 0f), new[] { new Vector2(rr, 0), new Vector2(rr, 0.11f) }, labelM, 1f, 12);
                    // The top is placed at the profile's full 0.33 height with the 0.011 neck
                    // radius.
                    BottleTop(r, p + new Vector3(0f, 0.33f, 0f), 0.011f, foil, spout); break; }
                default: // tapered spirit bottle
                    var sc = new[] { new Vector2(0, 0), new Vector2(0.036f, 0), new Vector2(0.037f, 0.2f), new Vector2(0.03f, 0.235f),
                        new Vector2(0.013f, 0.26f), new Vector2(0.012f, 0.31f), new Vector2(0, 0.31f) };
                    Lathe(r, "ClubBottleGlass", p, sc, glass, 1f, 10);
                    float liquidR = sc[1].x - 0.004f;
                    Lathe(r, "ClubBottleLiquid", p + new Vector3(0f, 0.006f, 0f),
                        new[] { new Vector2(0, 0), new Vector2(liquidR, 0), new Vector2(liquidR, 0.18f), new Vector2(0, 0.18f) }, liquid, 1f, 10);
                    // The label band runs from by to h in bottle space, giving it a height of h -
                    // by = 0.12.
                    float by = 0.05f, h = 0.17f;
                    float r0 = Mathf.Lerp(sc[1].x, sc[2].x, 0.5f) + 0.0015f; // on the taper's face
                    Lathe(r, "ClubBottleLabel", p + new Vector3(0f, by, 0f), new[] { new Vector2(r0, 0), new Vector2(r0, h - by) }, labelM, 1f, 12);
                    // The second-to-last profile point holds the outer neck radius and the full
                    // height (0.012, 0.31), so the cap fits the rim.
                    var top = sc[sc.Length - 2]; BottleTop(r, p + new Vector3(0f, top.y, 0f), top.x, foil, spout); break;
            }
        }
        /// <summary>
        /// Either a pour spout or a foil seal is fitted at the given top, sized from the neck
        /// radius.
        /// </summary>
        void BottleTop(Transform r, Vector3 top, float neckR, Material foil, bool spout)
        {
            if (spout)
            {
                // The collar is 6 mm wider than the neck diameter and gets a fresh dark material
                // on every call.
                Decor(r, "PourCollar", top + new Vector3(0f, 0.006f, 0f), new Vector3(neckR * 2f + 0.006f, 0.008f, neckR * 2f + 0.006f),
                    Mat(Rgb(30, 30, 32), null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Cylinder, 0f, 0f, 0f);
                // The chrome spout is offset 12 mm sideways and tilted 35 degrees so it leans out
                // from the collar.
                Decor(r, "PourSpout", top + new Vector3(0.012f, 0.03f, 0f), new Vector3(0.006f, 0.025f, 0.006f), cChrome, PrimitiveType.Cylinder, 0f, 0f, -35f);
            }
            else
            {
                // The foil sleeve sits just below the top and is 4 mm wider than the neck. The cap
                // above it is 6 mm wider, so it overhangs the sleeve.
                Decor(r, "BottleFoil", top - new Vector3(0f, 0.012f, 0f), new Vector3(neckR * 2f + 0.004f, 0.022f, neckR * 2f + 0.004f), foil, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(r, "BottleCap", top + new Vector3(0f, 0.012f, 0f), new Vector3(neckR * 2f + 0.006f, 0.008f, neckR * 2f + 0.006f), foil, PrimitiveType.Cylinder, 0f, 0f, 0f);
            }
        }
        void ClubStool(Transform r, Vector3 pos, bool npcSeat = true)
        {
            // The stool group is turned -90 degrees, and the seat and NPC seat below use the same
            // facing.
            var s = Group(r, "ClubStool", pos, -90f);
            // the glb model when enabled (optionally every other stool position gets the alternate model); the lathed stool is the fallback
            string stoolAsset = Tune("club.stool_ab", 0f) > 0.5f && (System.Array.IndexOf(ClubStoolZ, pos.z) % 2) == 1 ? "bar_stool_pixal.glb" : "bar_stool.glb";
            // The lathed fallback is built whenever glb stools are disabled or ModelGlb returns
            // null.
            if (Tune("club.glb_stools", 1f) > 0.5f && ModelGlb(s, stoolAsset, Vector3.zero, Tune("club.glb_stool_h", 1.06f), 0f) != null)
            {
                // The box is 0.76 tall and centred at 0.38, so it spans from the floor to 0.76.
                SolidBox(s, new Vector3(0f, 0.38f, 0f), new Vector3(0.5f, 0.76f, 0.5f)); // solid body for the model
                // Only the model branch overrides surfaceUp with the tuned seat-top height.
                AddSeatAt(ClubStoolHips, s, Vector3.zero, 0f, new Vector3(0.45f, 0.5f, 0.45f), new[] { new Vector3(0f, 0f, -0.7f) }).surfaceUp = Tune("club.stool_seat_top", 0.79f);
                // The NPC seat is added under r at 0.82 above the stool, not inside the stool
                // group. Passing npcSeat false leaves it out.
                if (npcSeat) AddNpcSeat(r, pos + new Vector3(0f, 0.82f, 0f), -90f);
            }
            else
            {
                Lathe(s, "StoolBase", Vector3.zero, new[] { new Vector2(0, 0), new Vector2(0.2f, 0), new Vector2(0.19f, 0.02f), new Vector2(0.04f, 0.04f), new Vector2(0, 0.04f) }, cChrome, 1f, 20);
                Block(s, "StoolPost", new Vector3(0f, 0.37f, 0f), new Vector3(0.05f, 0.37f, 0.05f), cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Lathe(s, "StoolRing", new Vector3(0f, 0.3f, 0f), new[] { new Vector2(0.16f, 0), new Vector2(0.18f, 0), new Vector2(0.18f, 0.015f), new Vector2(0.16f, 0.015f) }, cChrome, 1f, 20);
                Lathe(s, "StoolSeat", new Vector3(0f, 0.7f, 0f), new[] { new Vector2(0, 0), new Vector2(0.19f, 0), new Vector2(0.2f, 0.04f), new Vector2(0.17f, 0.08f), new Vector2(0, 0.085f) }, cLeather, 1f, 20);
                // The lathed stool uses the same seat box and exit offset as the model stool but
                // keeps the default surface height.
                AddSeatAt(ClubStoolHips, s, Vector3.zero, 0f, new Vector3(0.45f, 0.5f, 0.45f), new[] { new Vector3(0f, 0f, -0.7f) });
                if (npcSeat) AddNpcSeat(r, pos + new Vector3(0f, 0.82f, 0f), -90f);
            }
        }
        /// <summary>
        /// Four floor and four wall LED materials are created first, and every tile refers to one
        /// of them by index.
        /// </summary>
        void BuildDanceFloor(Transform r)
        {
            for (int k = 0; k < 4; k++) { ledFloor[k] = EmissiveMat(Rgb(40, 40, 50), 0f, 0.85f); ledWall[k] = EmissiveMat(Rgb(10, 10, 14), 0f, 0.3f); }
            for (int i = 0; i < 10; i++) for (int j = 0; j < 8; j++)
            {
                // Bit 0 of k is a per-tile checker and bit 1 a checker of 2x2 blocks. For tile i =
                // 3, j = 0: 3 % 2 = 1 plus ((1 + 0) % 2) * 2 = 2 gives k = 3.
                int k = (i + j) % 2 + ((i / 2 + j / 2) % 2) * 2;
                // The 10 by 8 tiles sit one unit apart, from x -6.5 to 2.5 and z 7.5 to 14.5,
                // centred on (-2, 11).
                Decor(r, "LedTile", new Vector3(-6.5f + i, 0.006f, 7.5f + j), new Vector3(0.94f, 0.012f, 0.94f), ledFloor[k], PrimitiveType.Cube, 0f, 0f, 0f);
            }
            // The frame is 0.1 larger than the tile grid on each axis and sits lower, so it shows
            // as a thin border under the tiles.
            Decor(r, "DanceFloorFrame", new Vector3(-2f, 0.004f, 11f), new Vector3(10.1f, 0.008f, 8.1f), cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            float trussY = 4.45f;
            // Two long beams at z 8 and 14.5 and two side beams at x -6.5 and 2.5 form a rectangle
            // over the floor.
            foreach (float z in new[] { 8f, 14.5f }) Decor(r, "Truss", new Vector3(-2f, trussY, z), new Vector3(9.5f, 0.25f, 0.25f), cSteel, PrimitiveType.Cube, 0f, 0f, 0f);
            foreach (float x in new[] { -6.5f, 2.5f }) Decor(r, "Truss", new Vector3(x, trussY, 11.25f), new Vector3(0.25f, 0.25f, 6.5f), cSteel, PrimitiveType.Cube, 0f, 0f, 0f);
            for (int i = 0; i < 8; i++) // hanging wires from the truss up to the ceiling
            {
                float x = -6.4f + i * 1.25f; float z = i % 2 == 0 ? 8f : 14.5f;
                // The y scale is half the gap to the ceiling height CH, and the position is
                // centred between truss and ceiling, so each wire spans exactly that gap. Wires
                // alternate between the front and back beams.
                Decor(r, "TrussWire", new Vector3(x, (trussY + CH) / 2f, z), new Vector3(0.01f, (CH - trussY) / 2f, 0.01f), cBlack, PrimitiveType.Cylinder, 0f, 0f, 0f);
            }
            var beamC = new[] { Rgb(255, 40, 170), Rgb(40, 230, 255), Rgb(170, 90, 255), Rgb(255, 255, 255), Rgb(40, 230, 255), Rgb(255, 40, 170) };
            for (int i = 0; i < 6; i++) // moving heads and their light
            {
                // Six heads run from x -5.5 in 1.4 steps to 1.5, alternating between the front and
                // back beams, hanging 0.2 below the truss.
                var m = new Vector3(-5.5f + i * 1.4f, trussY - 0.2f, i % 2 == 0 ? 8f : 14.5f);
                Decor(r, "MovingHeadYoke", m + new Vector3(0f, 0.08f, 0f), new Vector3(0.22f, 0.16f, 0.22f), cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
                var head = Group(r, "MovingHead", m, 0f); building.DontMerge.Add(head); // kept out of mesh merging so it can move
                Decor(head, "Head", Vector3.zero, new Vector3(0.18f, 0.24f, 0.18f), cBlack, PrimitiveType.Cylinder, 0f, 0f, 0f);
                Decor(head, "Lens", new Vector3(0f, -0.245f, 0f), new Vector3(0.14f, 0.01f, 0.14f),
                    Mat(beamC[i], null, 1f, 1f, 4f, null, 0.15f), PrimitiveType.Cylinder, 0f, 0f, 0f);
                // The beam sits at the lens and is flipped, so the 5.2-long cone widens from
                // radius 0.06 to 0.75 downward.
                var beam = Group(head, "Beam", new Vector3(0f, -0.25f, 0f), 0f);
                beam.localRotation = Quaternion.Euler(180f, 0f, 0f); // the cone points down
                Lathe(beam, "BeamCone", Vector3.zero,
                    new[] { new Vector2(0.06f, 0), new Vector2(0.75f, 5.2f) },
                    Glass(beamC[i], 0.07f, 0.5f, 2.5f), 1f, 14);
                // The head transforms are collected in beamPivots, which is also why they were
                // excluded from merging.
                beamPivots.Add(head);
            }
            // One stack stands beyond each side of the floor, near the back at z 16.3.
            foreach (float x in new[] { -7.6f, 3.6f }) SpeakerStack(r, new Vector3(x, 0f, 16.3f));
        }
        // A sub and a top cabinet with drivers set into the fronts, a horn, a grille, a logo badge, metal corners and handles
        void SpeakerStack(Transform r, Vector3 p)
        {
            // The sub is 0.9 tall from the floor. The top is 1.3 tall and centred at 1.55, so it
            // spans 0.9 to 2.2 and rests on the sub.
            Block(r, "Sub", p + new Vector3(0f, 0.45f, 0f), new Vector3(1.1f, 0.9f, 0.9f), cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            Block(r, "Top", p + new Vector3(0f, 1.55f, 0.05f), new Vector3(0.8f, 1.3f, 0.7f), cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            var cone = Mat(Rgb(40, 40, 44), null, 1f, 1f, 0f, null, 0.2f);
            var dust = Mat(Rgb(70, 70, 76), null, 1f, 1f, 0f, null, 0.6f);
            var sur = Mat(Rgb(18, 18, 20), null, 1f, 1f, 0f, null, 0.1f);
            var grille = Mat(Color.white, "club_grille.png", 3f, 1.5f, 0f, null, 0.5f);
            var metal = Mat(Rgb(120, 122, 128), null, 1f, 1f, 0f, null, 0.7f);
            // the sub: surround, cone, dust cap, ports
            Decor(r, "SubSurround", p + new Vector3(0f, 0.45f, -0.452f), new Vector3(0.78f, 0.015f, 0.78f), sur, PrimitiveType.Cylinder, 0f, 90f, 0f);
            Decor(r, "SubCone", p + new Vector3(0f, 0.45f, -0.458f), new Vector3(0.68f, 0.015f, 0.68f), cone, PrimitiveType.Cylinder, 0f, 90f, 0f);
            Decor(r, "SubDust", p + new Vector3(0f, 0.45f, -0.465f), new Vector3(0.22f, 0.03f, 0.22f), dust, PrimitiveType.Sphere, 0f, 0f, 0f);
            foreach (float x in new[] { -0.45f, 0.45f })
                Decor(r, "SubPort", p + new Vector3(x, 0.45f, -0.452f), new Vector3(0.09f, 0.7f, 0.01f), Mat(Rgb(5, 5, 6), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, 0f, 0f, 0f);
            // the top cabinet: surround, cone, dust cap, horn with its throat, and the grille strip
            Decor(r, "TopSurround", p + new Vector3(0f, 1.3f, -0.302f), new Vector3(0.56f, 0.012f, 0.56f), sur, PrimitiveType.Cylinder, 0f, 90f, 0f);
            Decor(r, "TopCone", p + new Vector3(0f, 1.3f, -0.307f), new Vector3(0.48f, 0.012f, 0.48f), cone, PrimitiveType.Cylinder, 0f, 90f, 0f);
            Decor(r, "TopDust", p + new Vector3(0f, 1.3f, -0.313f), new Vector3(0.15f, 0.025f, 0.15f), dust, PrimitiveType.Sphere, 0f, 0f, 0f);
            Decor(r, "TopHorn", p + new Vector3(0f, 1.9f, -0.31f), new Vector3(0.6f, 0.24f, 0.03f), Mat(Rgb(25, 25, 28), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(r, "TopHornThroat", p + new Vector3(0f, 1.9f, -0.322f), new Vector3(0.4f, 0.05f, 0.01f), Mat(Rgb(5, 5, 6), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, 0f, 0f, 0f);
            Decor(r, "TopGrille", p + new Vector3(0f, 0.98f, -0.302f), new Vector3(0.76f, 0.1f, 0.01f), grille, PrimitiveType.Cube, 0f, 0f, 0f);
            // the logo up top: a thin box with the club logo on its front face
            Decor(r, "TopBadge", p + new Vector3(0.28f, 2.12f, -0.303f), new Vector3(0.12f, 0.04f, 0.006f), NeonMat("club_logo.png", 0.8f), PrimitiveType.Cube, 0f, 0f, 0f);
            // the metal corners on the fronts, then a handle on each side of both cabinets
            foreach (float x in new[] { -0.4f, 0.4f }) foreach (float y in new[] { 0.92f, 2.18f }) Decor(r, "Corner", p + new Vector3(x, y, -0.3f), new Vector3(0.06f, 0.06f, 0.06f), metal, PrimitiveType.Cube, 0f, 0f, 0f);
            // These corners sit at the sub's outer front edges (half-width 0.55). The loop above
            // places the top cabinet's corners near its edges at 0.92 and 2.18.
            foreach (float x in new[] { -0.551f, 0.551f }) foreach (float y in new[] { 0.02f, 0.88f }) Decor(r, "Corner", p + new Vector3(x, y, -0.45f), new Vector3(0.06f, 0.06f, 0.06f), metal, PrimitiveType.Cube, 0f, 0f, 0f);
            // Handles sit just outside each side wall: 0.405 for the 0.4 half-width top and 0.555
            // for the 0.55 half-width sub.
            foreach (float x in new[] { -1f, 1f })
            { Decor(r, "Handle", p + new Vector3(x * 0.405f, 1.7f, 0.05f), new Vector3(0.02f, 0.05f, 0.16f), metal, PrimitiveType.Cube, 0f, 0f, 0f);
              Decor(r, "Handle", p + new Vector3(x * 0.555f, 0.6f, 0f), new Vector3(0.02f, 0.05f, 0.2f), metal, PrimitiveType.Cube, 0f, 0f, 0f); }
        }
    }
}
