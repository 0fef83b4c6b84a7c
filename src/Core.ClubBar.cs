/*
 * Runs a nightclub bar: a paid coat check, the bar's scenery built from primitives, and a drink
 * menu drawn with Unity's immediate-mode GUI. ToggleCoat flips coatChecked. Checking in charges 2
 * cash and may hide the coat. Checking out is free and restores the coat if coatHidden is set.
 * BuildClubBar lays out every bar prop under the root it is given, drawing its random variation
 * from one fixed-seed generator. It then stores that root in clubBarRoot and registers an "Order a
 * drink" click zone that calls OpenClubBarMenu. That method refuses while clubOrderAt is positive;
 * otherwise it opens the "club" UI, which DrawClubBarWindow renders from the cached ClubDrinks
 * list before passing the chosen index to OrderClubDrink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.UI;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Each call alternates between checking the coat in and handing it back, driven by
        /// coatChecked; a failed check-in leaves the flag false, so the next call tries to check in
        /// again.
        /// </summary>
        private void ToggleCoat()
        {
            if (!this.coatChecked)
            {
                // With no MoneyManager, or with cash under 2, this returns before anything
                // changes: no charge, no ticket and no staff line.
                if (!NetworkSingleton<MoneyManager>.InstanceExists || NetworkSingleton<MoneyManager>.Instance.cashBalance < 2f)
                {
                    return;
                }
                NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-2f, true, true);
                this.coatChecked = true;
                // The int overload of Random.Range excludes its upper bound, so tickets run from
                // 17 to 398; the number is formatted into the chosen line's {0} placeholder below.
                this.coatTicket = UnityEngine.Random.Range(17, 399);
                // If PlayerWearsCoat throws, wearsCoat stays false. The player is then still charged,
                // the coat is not hidden, and the no-coat line is used.
                bool wearsCoat = false;
                try
                {
                    wearsCoat = this.PlayerWearsCoat();
                    if (wearsCoat)
                    {
                        this.SetCoatShown(false);
                    }
                }
                catch (Exception ex)
                {
                    base.LoggerInstance.Warning("Nightclub: coat off - " + ex.Message);
                }
                // The line comes from CloakCoatIn when a coat was found and from CloakIn
                // otherwise; each index is drawn in 0..Length-1, so each array needs at least one
                // entry.
                ClubStaffSays("cloak", string.Format(wearsCoat ? Core.CloakCoatIn[UnityEngine.Random.Range(0, Core.CloakCoatIn.Length)] : Core.CloakIn[UnityEngine.Random.Range(0, Core.CloakIn.Length)], this.coatTicket), 5f);
                return;
            }
            // The flag is cleared before the restore is attempted, so the check-out still
            // completes and the next call checks in again even if SetCoatShown throws.
            this.coatChecked = false;
            // The restore depends on the coatHidden field rather than on wearsCoat, because
            // wearsCoat only lived during the check-in call.
            if (this.coatHidden)
            {
                try
                {
                    this.SetCoatShown(true);
                }
                catch (Exception restoreEx)
                {
                    base.LoggerInstance.Warning("Nightclub: coat on - " + restoreEx.Message);
                }
            }
            ClubStaffSays("cloak", Core.CloakOut[UnityEngine.Random.Range(0, Core.CloakOut.Length)], 5f);
        }

        /// <summary>
        /// Builds the whole bar area as children of r: front bar and menu sign, back counter with
        /// shelves of bottles, taps, ice bin, bar tools, glassware, fridge, stools and lights. The
        /// click zone goes in last, once clubBarRoot is set. Box takes two opposite corners, while
        /// Decor takes a centre and a size.
        /// </summary>
        private void BuildClubBar(UnityEngine.Transform r)
        {
            // barCenterZ is the bar's centre along z and barLength its length. BarBody spans z from 7 to 15,
            // that is 11 ± 4.
            float barCenterZ = 11f;
            float barLength = 8f;
            // The body runs from x -9.9 to -9.3 and from y 0 to 1.08; the items below are placed
            // relative to these faces.
            this.Box(r, "BarBody", new UnityEngine.Vector3(-9.900001f, 0f, 7f), new UnityEngine.Vector3(-9.3f, 1.08f, 15f), this.cBlack);
            // The top is centred at x -9.65, the body's midpoint, and is 0.8 wide against the
            // body's 0.6, so it overhangs 0.1 on each side; y 1.105 is the body height 1.08 plus
            // half the 0.05 thickness.
            this.Decor(r, "BarTop", new UnityEngine.Vector3(-9.650001f, 1.105f, barCenterZ), new UnityEngine.Vector3(0.8f, 0.05f, barLength + 0.1f), this.Mat(Core.Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Cube, 0f, 0f, 0f);
            // x -9.25 is the outer edge of the top (-9.65 + 0.4), where this chrome trim sits.
            this.Decor(r, "BarTopEdge", new UnityEngine.Vector3(-9.25f, 1.1f, barCenterZ), new UnityEngine.Vector3(0.02f, 0.06f, barLength + 0.1f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            // x -9.295 places both LED strips just in front of the body's face at -9.3, so they
            // are not buried in it.
            this.Decor(r, "BarLed", new UnityEngine.Vector3(-9.295f, 0.9f, barCenterZ), new UnityEngine.Vector3(0.01f, 0.03f, barLength), this.cNeonPink, PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BarLedLow", new UnityEngine.Vector3(-9.295f, 0.08f, barCenterZ), new UnityEngine.Vector3(0.01f, 0.02f, barLength), this.cNeonCyan, PrimitiveType.Cube, 0f, 0f, 0f);
            // A Unity cylinder is 2 units tall, so a y scale of barLength / 2 gives a rail barLength long.
            this.Decor(r, "BarFootRail", new UnityEngine.Vector3(-9.150001f, 0.2f, barCenterZ), new UnityEngine.Vector3(0.05f, barLength / 2f, 0.05f), this.cChrome, PrimitiveType.Cylinder, 0f, 90f, 0f);
            // Children of barMenu are positioned in the group's own frame, so the sign's parts
            // below use small offsets around its origin.
            UnityEngine.Transform barMenu = this.Group(r, "BarMenu", new UnityEngine.Vector3(-9.8f, 3f, barCenterZ), -90f);
            this.Decor(barMenu, "MenuBox", new UnityEngine.Vector3(0f, 0f, 0.03f), new UnityEngine.Vector3(2.4f, 0.9f, 0.06f), this.cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(barMenu, "MenuFace", new UnityEngine.Vector3(0f, 0f, -0.006f), new UnityEngine.Vector3(2.3f, 0.86f, 1f), this.Mat(Color.white, "club_bar_menu.png", 1f, 1f, 1.1f, "club_bar_menu.png", 0.15f), PrimitiveType.Quad, 0f, 0f, 0f);
            foreach (float wireSide in new float[] { -1f, 1f })
            {
                // The two wires sit at x ±1, are 1.55 tall and are centred 1 above the sign, so
                // they rise from about 0.225 to 1.775 above its centre.
                this.Decor(barMenu, "MenuWire", new UnityEngine.Vector3(wireSide * 1f, 1f, 0.03f), new UnityEngine.Vector3(0.008f, 1.55f, 0.008f), this.cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            }
            this.EnsureBudMaterials();
            float shelfX = -12.83f;
            // The back counter spans z 7.6 to 14.4, a length of 6.8 (barLength - 1.2), which the
            // doors and shelves below divide up.
            this.Box(r, "BackCounter", new UnityEngine.Vector3(-13f, 0f, 7.6f), new UnityEngine.Vector3(-12.4f, 0.92f, 14.4f), this.cBlack);
            // y 0.94 is the counter height 0.92 plus half of the 0.04 top; the top is 0.05 longer
            // than the counter.
            this.Decor(r, "BackCounterTop", new UnityEngine.Vector3(-12.69f, 0.94f, barCenterZ), new UnityEngine.Vector3(0.64f, 0.04f, barLength - 1.15f), this.Mat(Color.white, "club_marble.jpg", 6f, 0.6f, 0f, null, 0.9f), PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BackCounterLed", new UnityEngine.Vector3(-12.38f, 0.9f, barCenterZ), new UnityEngine.Vector3(0.01f, 0.012f, barLength - 1.25f), this.cNeonPink, PrimitiveType.Cube, 0f, 0f, 0f);
            for (int i = 0; i < 5; i++)
            {
                // This places five door centres evenly across the 6.8 run: i = 0 gives 7.6 + 6.8 ×
                // 0.5 / 5 = 8.28, and i = 4 gives 13.72.
                float doorZ = 7.6f + (barLength - 1.2f) * (float)(i + 0.5) / 5f;
                // Each door is 6.8 / 5 - 0.04 = 1.32 wide, which leaves a 0.04 gap between
                // neighbours.
                this.Decor(r, "BackCabinetDoor", new UnityEngine.Vector3(-12.395f, 0.46f, doorZ), new UnityEngine.Vector3(0.01f, 0.78f, (barLength - 1.2f) / 5f - 0.04f), this.Mat(Core.Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "BackCabinetHandle", new UnityEngine.Vector3(-12.375f, 0.7f, doorZ + 0.4f), new UnityEngine.Vector3(0.015f, 0.2f, 0.015f), this.cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
            }
            this.Decor(r, "BackBarGlow", new UnityEngine.Vector3(-12.988f, 1.95f, barCenterZ), new UnityEngine.Vector3(0.01f, 1.55f, barLength - 1.4f), this.Mat(Color.white, "club_backbar_glow.jpg", 1f, 1f, Core.Tune("club.backbar_glow", 0.9f), "club_backbar_glow.jpg", 0.6f), PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BackMirrorFrame", new UnityEngine.Vector3(-12.98f, 2.74f, barCenterZ), new UnityEngine.Vector3(0.03f, 0.04f, barLength - 1.3f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BackMirrorFrameLow", new UnityEngine.Vector3(-12.98f, 1.17f, barCenterZ), new UnityEngine.Vector3(0.03f, 0.03f, barLength - 1.3f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            // Everything random in the rest of the build draws from this one seeded generator in
            // sequence, so adding, removing or reordering a draw changes every placement after it.
            System.Random barRng = new System.Random(9);
            UnityEngine.Material shelfLedMat = this.Mat(Core.Rgb(255, 170, 70), null, 1f, 1f, 3.5f, null, 0.15f);
            // modelPaths and modelScales are matched by index: the scale at index i belongs to the
            // model at index i.
            string[] modelPaths = new string[] { "decoration/oldmanjimmys/oldmanjimmys_", "decoration/chateaulapeepee/chateaulapeepee_", "decoration/brutdugloop/brutdugloop_stored" };
            float[] modelScales = new float[] { 0.29f, 0.31f, 0.32f };
            // These counters are not reset per shelf, so the slot pattern, the label cycle and the
            // bottle variant cycle carry on from one shelf to the next.
            int frontSlot = 0;
            int labelIndex = 0;
            int bottleIndex = 0;
            foreach (float shelfY in new float[] { 1.3f, 1.8f, 2.3f })
            {
                // Each shelf is a glass slab 6.4 long centred on the bar, with a warm LED strip
                // just under its front edge.
                this.Decor(r, "Shelf", new UnityEngine.Vector3(shelfX, shelfY, barCenterZ), new UnityEngine.Vector3(0.3f, 0.025f, barLength - 1.6f), this.Glass(Core.Rgb(200, 220, 230), 0.35f, 0.95f, 0f), PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "ShelfLed", new UnityEngine.Vector3(shelfX + 0.14f, shelfY - 0.02f, barCenterZ), new UnityEngine.Vector3(0.012f, 0.012f, barLength - 1.65f), shelfLedMat, PrimitiveType.Cube, 0f, 0f, 0f);
                for (int j = 0; j < 6; j++)
                {
                    // Six brackets run from z 7.9 in steps of 6.2 / 5 = 1.24, reaching 14.1.
                    this.Decor(r, "ShelfBracket", new UnityEngine.Vector3(-12.91f, shelfY - 0.05f, 7.9f + j * (barLength - 1.8f) / 5f), new UnityEngine.Vector3(0.16f, 0.08f, 0.015f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
                }
                // The front row steps 0.15 along z; each bottle is also nudged by up to ±0.005 so
                // the row does not look machine-placed.
                for (float frontZ = 7.95f; frontZ < 14.1f; frontZ += 0.15f)
                {
                    UnityEngine.Vector3 frontPos = new UnityEngine.Vector3(shelfX - 0.065f, shelfY + 0.013f, frontZ + ((float)barRng.NextDouble() - 0.5f) * 0.01f);
                    // Exact float comparison works here because shelfY comes straight from the same
                    // literal 1.8f. Front slots within 0.22 of the bar centre on the middle shelf
                    // get label 0.
                    if (shelfY == 1.8f && Mathf.Abs(frontZ - barCenterZ) < 0.22f)
                    {
                        this.LabeledBottle(r, frontPos, 0, 90f);
                    }
                    else
                    {
                        // frontSlot keeps counting across all three shelves. In each run of five slots,
                        // slot 1 is a labeled bottle cycling labels 1 to 4, and slot 3 tries a
                        // game model.
                        int slotInRun = frontSlot++ % 5;
                        if (slotInRun == 1)
                        {
                            this.LabeledBottle(r, frontPos, 1 + (labelIndex++ % 4), 90f);
                        }
                        else
                        {
                            if (slotInRun == 3)
                            {
                                int modelIndex = barRng.Next(modelPaths.Length);
                                // When the model copy succeeds the slot is done and bottleIndex does not
                                // advance. When it returns null, the slot falls through to a plain
                                // bottle.
                                if (this.CopyGameModel(r, modelPaths[modelIndex], frontPos, (float)barRng.NextDouble() * 360f, modelScales[modelIndex]) != null)
                                {
                                    continue;
                                }
                            }
                            // The second argument is 0 or 3 with equal odds, the third cycles 0 to
                            // 11, and the last flag can only be true on the middle shelf, where it
                            // is true half the time.
                            this.ClubBottle(r, frontPos, (barRng.NextDouble() < 0.5) ? 0 : 3, bottleIndex++ % 12, shelfY == 1.8f && barRng.NextDouble() < 0.5);
                        }
                    }
                }
                // The back row starts 0.075 further along than the front, half a step, so its
                // bottles sit in the gaps behind the front ones; each slot is filled with 70%
                // odds.
                for (float backZ = 8.025f; backZ < 14.05f; backZ += 0.15f)
                {
                    if (barRng.NextDouble() >= 0.3)
                    {
                        // The jitter is drawn before the centre test, so the gap below uses the
                        // same number of generator draws as a filled slot.
                        UnityEngine.Vector3 backPos = new UnityEngine.Vector3(shelfX + 0.07f, shelfY + 0.013f, backZ + ((float)barRng.NextDouble() - 0.5f) * 0.01f);
                        // On the middle shelf the back row stays empty within 0.3 of the centre, a
                        // slightly wider zone than the 0.22 kept for label 0 in front.
                        if (!(shelfY == 1.8f && Mathf.Abs(backZ - barCenterZ) < 0.3f))
                        {
                            this.ClubBottle(r, backPos, (barRng.NextDouble() < 0.5) ? 1 : 2, bottleIndex++ % 12, barRng.NextDouble() < 0.25);
                        }
                    }
                }
                // Each shelf gets two warm lights, 2 either side of the bar centre and slightly in
                // front of and above the shelf.
                this.PointLight(r, new UnityEngine.Vector3(shelfX + 0.35f, shelfY + 0.2f, barCenterZ - 2f), new UnityEngine.Color(1f, 0.65f, 0.3f), 2.2f, 0.6f);
                this.PointLight(r, new UnityEngine.Vector3(shelfX + 0.35f, shelfY + 0.2f, barCenterZ + 2f), new UnityEngine.Color(1f, 0.65f, 0.3f), 2.2f, 0.6f);
            }
            // The tap group and the drip tray share z 12.4, so the tray sits under the taps.
            UnityEngine.Transform tapGroup = this.Group(r, "ClubTaps", new UnityEngine.Vector3(-9.8f, 1.13f, 12.4f), 180f);
            this.BeerTaps(tapGroup, UnityEngine.Vector3.zero);
            this.Decor(r, "TapDripTray", new UnityEngine.Vector3(-9.92f, 1.135f, 12.4f), new UnityEngine.Vector3(0.14f, 0.012f, 0.62f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            for (int k = 0; k < 10; k++)
            {
                // Ten slots from z 12.13 to 12.67 in 0.06 steps are centred on the tray's 12.4.
                this.Decor(r, "TapDripSlot", new UnityEngine.Vector3(-9.92f, 1.142f, 12.129999f + k * 0.06f), new UnityEngine.Vector3(0.11f, 0.002f, 0.015f), this.cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            }
            // y 0.96 is the top surface of the back counter (0.94 + 0.02), so the bin rests on it.
            UnityEngine.Vector3 iceBinPos = new UnityEngine.Vector3(-12.68f, 0.96f, 10.6f);
            this.Decor(r, "IceBinInside", iceBinPos + new UnityEngine.Vector3(0f, 0.06f, 0f), new UnityEngine.Vector3(0.38f, 0.12f, 0.48f), this.Mat(Core.Rgb(40, 42, 46), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cube, 0f, 0f, 0f);
            foreach (float wallSide in new float[] { -1f, 1f })
            {
                this.Decor(r, "IceBinWallX", iceBinPos + new UnityEngine.Vector3(wallSide * 0.195f, 0.065f, 0f), new UnityEngine.Vector3(0.012f, 0.13f, 0.5f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "IceBinWallZ", iceBinPos + new UnityEngine.Vector3(0f, 0.065f, wallSide * 0.245f), new UnityEngine.Vector3(0.4f, 0.13f, 0.012f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "IceBinRimX", iceBinPos + new UnityEngine.Vector3(wallSide * 0.2f, 0.132f, 0f), new UnityEngine.Vector3(0.02f, 0.255f, 0.02f), this.cChrome, PrimitiveType.Capsule, 0f, 90f, 0f);
                this.Decor(r, "IceBinRimZ", iceBinPos + new UnityEngine.Vector3(0f, 0.132f, wallSide * 0.25f), new UnityEngine.Vector3(0.02f, 0.2f, 0.02f), this.cChrome, PrimitiveType.Capsule, 0f, 0f, 90f);
            }
            this.Decor(r, "IceBed", iceBinPos + new UnityEngine.Vector3(0f, 0.112f, 0f), new UnityEngine.Vector3(0.375f, 0.03f, 0.475f), this.Mat(Core.Rgb(150, 178, 200), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Cube, 0f, 0f, 0f);
            UnityEngine.Material iceMat = this.Glass(Core.Rgb(178, 214, 250), 0.62f, 0.99f, 0.16f);
            UnityEngine.Material iceCore = this.Glass(Core.Rgb(245, 250, 255), 0.55f, 0.5f, 0.08f);
            // The lower ice layer is an 11 × 14 grid; the upper layer uses one fewer in each
            // direction so it can sit in the hollows between lower cubes.
            int gridCols = 11;
            int gridRows = 14;
            UnityEngine.Vector3 scoopOffset = new UnityEngine.Vector3(0.06f, 0f, 0.1f);
            // Builds one ice cube at a point relative to the bin. Upper cubes tilt up to ±9° and
            // turn freely up to 90°. Lower cubes tilt only ±3° and turn ±8°, so the bottom layer
            // lies nearly flat.
            Action<UnityEngine.Vector3, bool> placeCube = delegate(UnityEngine.Vector3 local, bool upper)
            {
                // Cube sizes run from 0.025 to 0.028, just under the 0.031 grid spacing, so
                // neighbours do not overlap before jitter.
                float cubeSize = 0.025f + (float)barRng.NextDouble() * 0.003f;
                UnityEngine.Vector3 cubeScale = new UnityEngine.Vector3(cubeSize, cubeSize * (0.94f + (float)barRng.NextDouble() * 0.06f), cubeSize * (0.97f + (float)barRng.NextDouble() * 0.03f));
                float tiltRange = (upper ? 18f : 6f);
                UnityEngine.Transform cubeGroup = this.Group(r, "IceCube", iceBinPos + local, 0f);
                cubeGroup.localRotation = UnityEngine.Quaternion.Euler(((float)barRng.NextDouble() - 0.5f) * tiltRange, upper ? ((float)barRng.NextDouble() * 90f) : (((float)barRng.NextDouble() - 0.5f) * 16f), ((float)barRng.NextDouble() - 0.5f) * tiltRange);
                this.Soft(cubeGroup, "IceShell", UnityEngine.Vector3.zero, cubeScale, 0.002f, iceMat, 0.0003f, 0f, 0f, 0f, 1);
                this.Decor(cubeGroup, "IceCore", new UnityEngine.Vector3(0f, -cubeScale.y * 0.05f, 0f), new UnityEngine.Vector3(cubeScale.x * 0.45f, cubeScale.y * 0.5f, cubeScale.z * 0.4f), iceCore, PrimitiveType.Cube, 0f, (float)barRng.NextDouble() * 90f, 0f);
            };
            for (int l = 0; l < gridCols; l++)
            {
                for (int m = 0; m < gridRows; m++)
                {
                    // Centring on (count - 1) / 2 makes x run from -0.155 to 0.155 and z from
                    // about -0.2015 to 0.2015, inside the bin walls at ±0.195 and ±0.245.
                    UnityEngine.Vector3 lowerPos = new UnityEngine.Vector3((l - (gridCols - 1) / 2f) * 0.031f, 0f, (m - (gridRows - 1) / 2f) * 0.031f);
                    // scoopOffset matches the scoop's offset (0.06, 0.1) in x and z. Cells within 0.05
                    // of it are left empty so the scoop sits in a hollow.
                    if (new UnityEngine.Vector2(lowerPos.x - scoopOffset.x, lowerPos.z - scoopOffset.z).magnitude < 0.05f)
                    {
                        continue;
                    }
                    // Each lower cube is nudged by up to ±0.002 sideways and lifted to between
                    // 0.141 and 0.143 above the bin's base point.
                    lowerPos += new UnityEngine.Vector3(((float)barRng.NextDouble() - 0.5f) * 0.004f, 0.141f + (float)barRng.NextDouble() * 0.002f, ((float)barRng.NextDouble() - 0.5f) * 0.004f);
                    placeCube(lowerPos, false);
                }
            }
            for (int upperCol = 0; upperCol < gridCols - 1; upperCol++)
            {
                for (int upperRow = 0; upperRow < gridRows - 1; upperRow++)
                {
                    // Centring on (count - 2) / 2 shifts this grid half a cell from the lower one,
                    // e.g. x runs from -0.1395 to 0.1395.
                    UnityEngine.Vector3 upperPos = new UnityEngine.Vector3((upperCol - (gridCols - 2) / 2f) * 0.031f, 0f, (upperRow - (gridRows - 2) / 2f) * 0.031f);
                    // The upper layer leaves a wider 0.07 clearance around the scoop than the
                    // lower layer's 0.05, so the hollow opens toward the top.
                    if (new UnityEngine.Vector2(upperPos.x - scoopOffset.x, upperPos.z - scoopOffset.z).magnitude < 0.07f)
                    {
                        continue;
                    }
                    // edgeDist is 0 at the centre and reaches 1 at x = 0.17 or z = 0.22, whichever
                    // is nearer in proportion.
                    float edgeDist = Mathf.Max(Mathf.Abs(upperPos.x) / 0.17f, Mathf.Abs(upperPos.z) / 0.22f);
                    // The chance of a cube is 0.75 - 0.6 × edgeDist, which heaps the ice in the
                    // middle: 75% at the centre, but at x = 0.1395 edgeDist is about 0.82 and the
                    // chance falls to about 26%.
                    if ((float)barRng.NextDouble() <= 0.75f - edgeDist * 0.6f)
                    {
                        upperPos += new UnityEngine.Vector3(((float)barRng.NextDouble() - 0.5f) * 0.006f, 0.165f + (float)barRng.NextDouble() * 0.004f, ((float)barRng.NextDouble() - 0.5f) * 0.006f);
                        placeCube(upperPos, true);
                    }
                }
            }
            // This thin glassy sheet sits between the two layers of cubes and reads as meltwater.
            this.Decor(r, "IceMeltFilm", iceBinPos + new UnityEngine.Vector3(0f, 0.1275f, 0f), new UnityEngine.Vector3(0.37f, 0.001f, 0.47f), this.Glass(Core.Rgb(200, 225, 245), 0.25f, 0.99f, 0.05f), PrimitiveType.Cube, 0f, 0f, 0f);
            for (int dropIndex = 0; dropIndex < 18; dropIndex++)
            {
                // Even indices go on the x walls and odd ones on the z walls; the sign flips every
                // two indices, so with 18 drops the negative-side walls get five each and the
                // positive-side walls four.
                bool onXWall = dropIndex % 2 == 0;
                float wallSign = ((dropIndex % 4 < 2) ? (-1f) : 1f);
                UnityEngine.Vector3 dropOffset = (onXWall ? new UnityEngine.Vector3(wallSign * 0.188f, 0.128f + (float)barRng.NextDouble() * 0.003f, ((float)barRng.NextDouble() - 0.5f) * 0.44f) : new UnityEngine.Vector3(((float)barRng.NextDouble() - 0.5f) * 0.34f, 0.128f + (float)barRng.NextDouble() * 0.003f, wallSign * 0.238f));
                // Each drop gets its own newly made glass material.
                this.Decor(r, "IceBinDrop", iceBinPos + dropOffset, UnityEngine.Vector3.one * (0.003f + (float)barRng.NextDouble() * 0.003f), this.Glass(Core.Rgb(230, 240, 250), 0.5f, 0.99f, 0.1f), PrimitiveType.Sphere, 0f, 0f, 0f);
            }
            // The scoop group sits at the same (0.06, 0.1) offset that the ice grids keep clear.
            UnityEngine.Transform iceScoop = this.Group(r, "IceScoop", iceBinPos + new UnityEngine.Vector3(0.06f, 0.14f, 0.1f), 30f);
            // This assignment replaces whatever rotation Group applied, leaving a 30° turn and a
            // 25° tilt.
            iceScoop.localRotation = UnityEngine.Quaternion.Euler(-25f, 30f, 0f);
            // The profile runs out along the base, up the outer wall, back down the inside and in
            // to the axis, so the bowl is a hollow cup with a 0.006 floor; turning it 90° on x
            // points its opening along the group's z.
            this.Lathe(iceScoop, "IceScoopBowl", UnityEngine.Vector3.zero, new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.035f, 0f),
                new UnityEngine.Vector2(0.038f, 0.1f),
                new UnityEngine.Vector2(0.034f, 0.1f),
                new UnityEngine.Vector2(0.031f, 0.006f),
                new UnityEngine.Vector2(0f, 0.006f)
            }, this.cChrome, 1f, 14).transform.localRotation = UnityEngine.Quaternion.Euler(90f, 0f, 0f);
            // The handle sits 0.06 behind the bowl along the group's z, opposite the bowl's
            // opening.
            this.Decor(iceScoop, "IceScoopHandle", new UnityEngine.Vector3(0f, 0f, -0.06f), new UnityEngine.Vector3(0.022f, 0.05f, 0.022f), this.Mat(Core.Rgb(20, 20, 22), null, 1f, 1f, 0f, null, 0.4f), PrimitiveType.Cylinder, 0f, 90f, 0f);
            UnityEngine.Transform shakerGroup = this.Group(r, "Shaker", new UnityEngine.Vector3(-12.7f, 0.96f, 9.6f), 0f);
            this.Shaker(shakerGroup);
            this.Jigger(r, new UnityEngine.Vector3(-12.6f, 0.96f, 9.85f));
            this.BarTowel(r, new UnityEngine.Vector3(-12.65f, 0.96f, 9.2f), 20f);
            this.Lathe(r, "LimeBowl", new UnityEngine.Vector3(-12.7f, 0.96f, 8.8f), new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.05f, 0f),
                new UnityEngine.Vector2(0.09f, 0.06f),
                new UnityEngine.Vector2(0.085f, 0.065f),
                new UnityEngine.Vector2(0f, 0.01f)
            }, this.cSteel, 1f, 18);
            for (int wheelIndex = 0; wheelIndex < 5; wheelIndex++)
            {
                // Five wheels spiral around the bowl centre at radius 0.04, each turned 1.3
                // radians further and raised 0.004 so they stack.
                this.LimeWheel(r, new UnityEngine.Vector3(-12.7f + Mathf.Cos(wheelIndex * 1.3f) * 0.04f, 1f + wheelIndex * 0.004f, 8.8f + Mathf.Sin(wheelIndex * 1.3f) * 0.04f), wheelIndex * 40f);
            }
            for (int glassIndex = 0; glassIndex < 8; glassIndex++)
            {
                // Integer division lays the eight glasses out in two columns (x -12.72 and -12.62)
                // and four rows from z 13.6 to 13.9.
                this.Lathe(r, "GlassUpsideDown", new UnityEngine.Vector3(-12.72f + glassIndex % 2 * 0.1f, 0.96f, 13.6f + glassIndex / 2 * 0.1f), new UnityEngine.Vector2[]
                {
                    new UnityEngine.Vector2(0f, 0f),
                    new UnityEngine.Vector2(0.032f, 0f),
                    new UnityEngine.Vector2(0.034f, 0.01f),
                    new UnityEngine.Vector2(0.03f, 0.12f),
                    new UnityEngine.Vector2(0.026f, 0.12f),
                    new UnityEngine.Vector2(0.03f, 0.012f),
                    new UnityEngine.Vector2(0f, 0.012f)
                }, this.Glass(Core.Rgb(220, 235, 240), 0.3f, 0.95f, 0f), 1f, 14);
            }
            this.ClubBarFridge(r, new UnityEngine.Vector3(-12.65f, 0f, 7.3f));
            for (int shotIndex = 0; shotIndex < 6; shotIndex++)
            {
                // Six glasses stand 0.07 apart from z 9.1 to 9.45; y 1.13 is the bar top surface
                // (1.105 + 0.025).
                this.Lathe(r, "ShotGlass", new UnityEngine.Vector3(-9.700001f, 1.13f, 9.1f + shotIndex * 0.07f), new UnityEngine.Vector2[]
                {
                    new UnityEngine.Vector2(0f, 0f),
                    new UnityEngine.Vector2(0.02f, 0f),
                    new UnityEngine.Vector2(0.024f, 0.06f),
                    new UnityEngine.Vector2(0.02f, 0.06f),
                    new UnityEngine.Vector2(0.017f, 0.008f),
                    new UnityEngine.Vector2(0f, 0.008f)
                }, this.Glass(Core.Rgb(220, 235, 240), 0.35f, 0.95f, 0f), 1f, 20);
            }
            this.Lathe(r, "CupStack", new UnityEngine.Vector3(-9.75f, 1.13f, 12.9f), new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.03f, 0f),
                new UnityEngine.Vector2(0.042f, 0.3f),
                new UnityEngine.Vector2(0f, 0.3f)
            }, this.Glass(Core.Rgb(240, 240, 245), 0.6f, 0.95f, 0f), 1f, 20);
            UnityEngine.Vector3 carafePos = new UnityEngine.Vector3(-9.75f, 1.13f, 13.4f);
            // Like the scoop, this profile returns down an inner wall, so the carafe is a hollow
            // shell with a 0.006 floor.
            this.Lathe(r, "WaterCarafe", carafePos, new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.06f, 0f),
                new UnityEngine.Vector2(0.075f, 0.03f),
                new UnityEngine.Vector2(0.078f, 0.12f),
                new UnityEngine.Vector2(0.06f, 0.2f),
                new UnityEngine.Vector2(0.032f, 0.25f),
                new UnityEngine.Vector2(0.034f, 0.29f),
                new UnityEngine.Vector2(0.03f, 0.29f),
                new UnityEngine.Vector2(0.028f, 0.25f),
                new UnityEngine.Vector2(0.056f, 0.2f),
                new UnityEngine.Vector2(0.074f, 0.12f),
                new UnityEngine.Vector2(0.071f, 0.03f),
                new UnityEngine.Vector2(0.056f, 0.006f),
                new UnityEngine.Vector2(0f, 0.006f)
            }, this.Glass(Core.Rgb(225, 240, 250), 0.22f, 0.95f, 0f), 1f, 22);
            // The water is lifted 0.006 onto the carafe's inner floor, keeps its radii inside the
            // inner wall, and fills to 0.17.
            this.Lathe(r, "CarafeWater", carafePos + new UnityEngine.Vector3(0f, 0.006f, 0f), new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.055f, 0f),
                new UnityEngine.Vector2(0.069f, 0.025f),
                new UnityEngine.Vector2(0.072f, 0.12f),
                new UnityEngine.Vector2(0.06f, 0.17f),
                new UnityEngine.Vector2(0f, 0.17f)
            }, this.Glass(Core.Rgb(170, 215, 240), 0.35f, 0.98f, 0f), 1f, 22);
            // The lemon slice and mint leaf sit around y 0.165 to 0.17 above the carafe base, at
            // the water's surface.
            this.Decor(r, "CarafeLemon", carafePos + new UnityEngine.Vector3(0.02f, 0.165f, 0.01f), new UnityEngine.Vector3(0.045f, 0.005f, 0.045f), this.Mat(Core.Rgb(250, 225, 80), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder, 0f, 15f, 0f);
            this.Decor(r, "CarafeMint", carafePos + new UnityEngine.Vector3(-0.02f, 0.17f, -0.015f), new UnityEngine.Vector3(0.03f, 0.003f, 0.018f), this.Mat(Core.Rgb(50, 150, 60), null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Sphere, 40f, 0f, 0f);
            for (int waterGlassIndex = 0; waterGlassIndex < 2; waterGlassIndex++)
            {
                this.Lathe(r, "WaterGlass", carafePos + new UnityEngine.Vector3(0.05f + waterGlassIndex * 0.08f, 0f, -0.14f - waterGlassIndex * 0.03f), new UnityEngine.Vector2[]
                {
                    new UnityEngine.Vector2(0f, 0f),
                    new UnityEngine.Vector2(0.03f, 0f),
                    new UnityEngine.Vector2(0.036f, 0.1f),
                    new UnityEngine.Vector2(0.033f, 0.1f),
                    new UnityEngine.Vector2(0.027f, 0.008f),
                    new UnityEngine.Vector2(0f, 0.008f)
                }, this.Glass(Core.Rgb(220, 235, 240), 0.3f, 0.95f, 0f), 1f, 16);
            }
            UnityEngine.Transform waterCard = this.Group(r, "WaterCard", carafePos + new UnityEngine.Vector3(0.02f, 0f, 0.16f), -90f);
            foreach (float cardFace in new float[] { -1f, 1f })
            {
                UnityEngine.GameObject cardQuad = this.Decor(waterCard, "WaterCardSide", new UnityEngine.Vector3(0f, 0.043f, cardFace * 0.017f), new UnityEngine.Vector3(0.12f, 0.09f, 1f), this.Mat(Color.white, "club_free_water.png", 1f, 1f, 0f, null, 0.3f), PrimitiveType.Quad, 0f, 0f, 0f);
                // The two card faces sit ±0.017 apart; the positive one is turned 180° so both
                // face outward, and each leans 20° so the pair forms a tent that meets at the fold
                // strip at y 0.086.
                cardQuad.transform.localRotation = UnityEngine.Quaternion.Euler(0f, (cardFace > 0f) ? 180f : 0f, 0f) * UnityEngine.Quaternion.Euler(20f, 0f, 0f);
            }
            this.Decor(waterCard, "WaterCardFold", new UnityEngine.Vector3(0f, 0.086f, 0f), new UnityEngine.Vector3(0.12f, 0.003f, 0.006f), this.Mat(Core.Rgb(240, 240, 240), null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Cube, 0f, 0f, 0f);
            this.BeerMug(r, new UnityEngine.Vector3(-9.450001f, 1.13f, 8.3f));
            this.Martini(r, new UnityEngine.Vector3(-9.42f, 1.13f, 10.4f), Core.Rgb(255, 60, 140), true);
            this.Highball(r, new UnityEngine.Vector3(-9.4800005f, 1.13f, 11.7f), Core.Rgb(80, 200, 255));
            this.ShotGlass(r, new UnityEngine.Vector3(-9.400001f, 1.13f, 13f), Core.Rgb(240, 200, 120));
            this.ShotGlass(r, new UnityEngine.Vector3(-9.35f, 1.13f, 13.05f), Core.Rgb(240, 200, 120));
            foreach (float stoolZ in Core.ClubStoolZ)
            {
                // The flag is false only when a stool's z exactly equals 9.4 or 12.2; that match
                // depends on ClubStoolZ holding those exact literals.
                this.ClubStool(r, new UnityEngine.Vector3(-8.75f, 0f, stoolZ), stoolZ != 9.4f && stoolZ != 12.2f);
            }
            this.PointLight(r, new UnityEngine.Vector3(-10.5f, 3f, 11f), new UnityEngine.Color(1f, 0.7f, 0.45f), 6.5f, 1.2f);
            // clubBarRoot is set before the click zone is created, so the zone is registered
            // against a root that is already stored.
            this.clubBarRoot = r;
            // The zone lies along the full 8-unit bar at x -10. Its status delegate returns the
            // pending message while clubOrderAt is positive and null otherwise.
            this.ClickZone(r, "OrderDrink", new UnityEngine.Vector3(-10f, 1.35f, 11f), new UnityEngine.Vector3(0.6f, 0.6f, 8f), "Order a drink", delegate
            {
                this.OpenClubBarMenu();
            }, () => (this.clubOrderAt > 0f) ? "Your drink is on its way" : null, 2.6f, true, null);
        }

        /// <summary>
        /// Returns false when no MoneyManager exists, so a missing manager never counts as being
        /// short of cash.
        /// </summary>
        private static bool CashBelow(float amount)
        {
            return NetworkSingleton<MoneyManager>.InstanceExists && NetworkSingleton<MoneyManager>.Instance.cashBalance < amount;
        }

        /// <summary>
        /// Built once on first use and cached in the static clubMenu, with specials first and the
        /// regular drinks after. Later changes to ClubSpecials or Drinks are not seen, and menu
        /// indices follow this combined order.
        /// </summary>
        private static Core.DrinkDef[] ClubDrinks
        {
            get
            {
                if (Core.clubMenu == null)
                {
                    List<Core.DrinkDef> list = new List<Core.DrinkDef>(Core.ClubSpecials);
                    list.AddRange(Core.Drinks);
                    Core.clubMenu = list.ToArray();
                }
                return Core.clubMenu;
            }
        }

        /// <summary>
        /// While an order is pending (clubOrderAt &gt; 0) the menu stays closed. If there is no
        /// main camera, the world origin is passed as the position.
        /// </summary>
        private void OpenClubBarMenu()
        {
            if (this.clubOrderAt > 0f)
            {
                return;
            }
            this.OpenUi("club", (Camera.main != null) ? Camera.main.transform.position : Vector3.zero);
        }

        /// <summary>
        /// Lays the panel out from the screen size on every call. For example, at a height of 1080
        /// with 12 drinks there are 13 rows, (930 / 13) - 4 ≈ 67.5 is clamped to 40, and the panel
        /// is 80 + 13 × 44 + 30 = 682 tall.
        /// </summary>
        private void DrawClubBarWindow()
        {
            int rowCount = Core.ClubDrinks.Length + 1;
            float rowHeight = Mathf.Clamp((Screen.height - 150f) / rowCount - 4f, 24f, 40f);
            float panelWidth = Mathf.Min(Screen.width - (20f), 680f);
            float panelHeight = 80f + rowCount * (rowHeight + 4f) + 30f;
            Rect windowRect = Centered(panelWidth, panelHeight);
            this.Panel(windowRect);
            GUI.Label(new Rect(windowRect.x, windowRect.y + 10f, windowRect.width, 40f), "Bar: \"What are you having?\"", this.uiTitle);
            float rowY = windowRect.y + 62f;
            // Each draw copies uiRow into a new style, so the padding and font changes here never
            // alter the shared style.
            GUIStyle rowStyle = new GUIStyle(this.uiRow)
            {
                padding = new RectOffset(16, 12, 2, 2)
            };
            if (rowHeight < 34f)
            {
                // Short rows get a smaller font: a 24-high row gives 12, which the floor raises to
                // 13.
                rowStyle.fontSize = Mathf.Max(13, Mathf.RoundToInt(rowHeight * 0.5f));
            }
            for (int i = 0; i < Core.ClubDrinks.Length; i++)
            {
                Core.DrinkDef menuDrink = Core.ClubDrinks[i];
                // A drink you cannot afford is drawn greyed out and ignores clicks; GUI.enabled is
                // turned back on after each row so the "Never mind" button stays usable.
                GUI.enabled = Cash >= menuDrink.price;
                Rect buttonRect = new Rect(windowRect.x + (20f), rowY, panelWidth - (40f), rowHeight);
                // Rows read like "1.  name   -   $12"; a price of zero or less shows "free", and
                // "0" formatting rounds to whole dollars.
                if (GUI.Button(buttonRect, string.Format("{0}.  {1}   -   {2}", i + 1, menuDrink.name, (menuDrink.price > 0f) ? ("$" + menuDrink.price.ToString("0")) : "free"), rowStyle))
                {
                    // The UI is closed before the order is placed, and the early return stops the
                    // rest of the menu from being drawn after the click.
                    this.CloseUi();
                    this.OrderClubDrink(i);
                    return;
                }
                GUI.enabled = true;
                rowY += rowHeight + 4f;
            }
            if (GUI.Button(new Rect(windowRect.x + (20f), rowY, panelWidth - (40f), rowHeight), "Never mind", rowStyle))
            {
                this.CloseUi();
            }
            else
            {
                // The cash footer is drawn only on passes where "Never mind" was not clicked.
                GUI.Label(new Rect(windowRect.x, windowRect.y + panelHeight - 30f, panelWidth, 24f), string.Format("cash: ${0:0}   (gray = not enough cash)", Cash), this.uiSmall);
            }
        }
    }
}
