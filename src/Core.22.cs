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
        private void ToggleCoat()
        {
            if (!this.coatChecked)
            {
                // The coat check is refused outright if no MoneyManager exists or cash is under
                // $2. CashBelow treats a missing manager the opposite way.
                if (!NetworkSingleton<MoneyManager>.InstanceExists || NetworkSingleton<MoneyManager>.Instance.cashBalance < 2f)
                {
                    return;
                }
                // The $2 is charged before any state changes. Collecting the coat later charges
                // nothing and refunds nothing.
                NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-2f, true, true);
                this.coatChecked = true;
                // Unity's int Range excludes the maximum, so tickets run from 17 to 398. The
                // ticket fills {0} in the chosen line.
                this.coatTicket = UnityEngine.Random.Range(17, 399);
                // If PlayerWearsCoat throws, flag stays false. The player is then still charged,
                // the coat is not hidden, and the no-coat line is used.
                bool flag = false;
                try
                {
                    flag = this.PlayerWearsCoat();
                    if (flag)
                    {
                        this.SetCoatShown(false);
                    }
                }
                catch (Exception ex)
                {
                    base.LoggerInstance.Warning("Nightclub: coat off - " + ex.Message);
                }
                ClubStaffSays("cloak", string.Format(flag ? Core.CloakCoatIn[UnityEngine.Random.Range(0, Core.CloakCoatIn.Length)] : Core.CloakIn[UnityEngine.Random.Range(0, Core.CloakIn.Length)], this.coatTicket), 5f);
                return;
            }
            // The checked state is cleared before the restore attempt, so a throwing SetCoatShown
            // still ends the check.
            this.coatChecked = false;
            // The coat is shown again only if it was actually hidden.
            if (this.coatHidden)
            {
                try
                {
                    this.SetCoatShown(true);
                }
                catch (Exception ex2)
                {
                    base.LoggerInstance.Warning("Nightclub: coat on - " + ex2.Message);
                }
            }
            ClubStaffSays("cloak", Core.CloakOut[UnityEngine.Random.Range(0, Core.CloakOut.Length)], 5f);
        }

        private void BuildClubBar(UnityEngine.Transform r)
        {
            // num is the bar's centre along z and num2 its length. BarBody spans z from 7 to 15,
            // that is 11 ± 4.
            float num = 11f;
            float num2 = 8f;
            this.Box(r, "BarBody", new UnityEngine.Vector3(-9.900001f, 0f, 7f), new UnityEngine.Vector3(-9.3f, 1.08f, 15f), this.cBlack);
            this.Decor(r, "BarTop", new UnityEngine.Vector3(-9.650001f, 1.105f, num), new UnityEngine.Vector3(0.8f, 0.05f, num2 + 0.1f), this.Mat(Core.Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BarTopEdge", new UnityEngine.Vector3(-9.25f, 1.1f, num), new UnityEngine.Vector3(0.02f, 0.06f, num2 + 0.1f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BarLed", new UnityEngine.Vector3(-9.295f, 0.9f, num), new UnityEngine.Vector3(0.01f, 0.03f, num2), this.cNeonPink, PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BarLedLow", new UnityEngine.Vector3(-9.295f, 0.08f, num), new UnityEngine.Vector3(0.01f, 0.02f, num2), this.cNeonCyan, PrimitiveType.Cube, 0f, 0f, 0f);
            // A Unity cylinder is 2 units tall, so a y scale of num2 / 2 gives a rail num2 long.
            this.Decor(r, "BarFootRail", new UnityEngine.Vector3(-9.150001f, 0.2f, num), new UnityEngine.Vector3(0.05f, num2 / 2f, 0.05f), this.cChrome, PrimitiveType.Cylinder, 0f, 90f, 0f);
            UnityEngine.Transform transform = this.Group(r, "BarMenu", new UnityEngine.Vector3(-9.8f, 3f, num), -90f);
            this.Decor(transform, "MenuBox", new UnityEngine.Vector3(0f, 0f, 0.03f), new UnityEngine.Vector3(2.4f, 0.9f, 0.06f), this.cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(transform, "MenuFace", new UnityEngine.Vector3(0f, 0f, -0.006f), new UnityEngine.Vector3(2.3f, 0.86f, 1f), this.Mat(Color.white, "club_bar_menu.png", 1f, 1f, 1.1f, "club_bar_menu.png", 0.15f), PrimitiveType.Quad, 0f, 0f, 0f);
            foreach (float num3 in new float[] { -1f, 1f })
            {
                this.Decor(transform, "MenuWire", new UnityEngine.Vector3(num3 * 1f, 1f, 0.03f), new UnityEngine.Vector3(0.008f, 1.55f, 0.008f), this.cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            }
            this.EnsureBudMaterials();
            float num4 = -12.83f;
            this.Box(r, "BackCounter", new UnityEngine.Vector3(-13f, 0f, 7.6f), new UnityEngine.Vector3(-12.4f, 0.92f, 14.4f), this.cBlack);
            this.Decor(r, "BackCounterTop", new UnityEngine.Vector3(-12.69f, 0.94f, num), new UnityEngine.Vector3(0.64f, 0.04f, num2 - 1.15f), this.Mat(Color.white, "club_marble.jpg", 6f, 0.6f, 0f, null, 0.9f), PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BackCounterLed", new UnityEngine.Vector3(-12.38f, 0.9f, num), new UnityEngine.Vector3(0.01f, 0.012f, num2 - 1.25f), this.cNeonPink, PrimitiveType.Cube, 0f, 0f, 0f);
            for (int i = 0; i < 5; i++)
            {
                // Five doors split the 6.8-unit back counter (7.6 to 14.4). For i = 0 the centre
                // is 7.6 + 6.8 × 0.5 / 5 = 8.28, and each door is 1.36 - 0.04 = 1.32 wide, leaving
                // gaps.
                float num5 = 7.6f + (num2 - 1.2f) * (float)(i + 0.5) / 5f;
                this.Decor(r, "BackCabinetDoor", new UnityEngine.Vector3(-12.395f, 0.46f, num5), new UnityEngine.Vector3(0.01f, 0.78f, (num2 - 1.2f) / 5f - 0.04f), this.Mat(Core.Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "BackCabinetHandle", new UnityEngine.Vector3(-12.375f, 0.7f, num5 + 0.4f), new UnityEngine.Vector3(0.015f, 0.2f, 0.015f), this.cChrome, PrimitiveType.Cylinder, 0f, 0f, 0f);
            }
            this.Decor(r, "BackBarGlow", new UnityEngine.Vector3(-12.988f, 1.95f, num), new UnityEngine.Vector3(0.01f, 1.55f, num2 - 1.4f), this.Mat(Color.white, "club_backbar_glow.jpg", 1f, 1f, Core.Tune("club.backbar_glow", 0.9f), "club_backbar_glow.jpg", 0.6f), PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BackMirrorFrame", new UnityEngine.Vector3(-12.98f, 2.74f, num), new UnityEngine.Vector3(0.03f, 0.04f, num2 - 1.3f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            this.Decor(r, "BackMirrorFrameLow", new UnityEngine.Vector3(-12.98f, 1.17f, num), new UnityEngine.Vector3(0.03f, 0.03f, num2 - 1.3f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            // The fixed seed makes every build lay out the same bottles, models and ice. Each
            // NextDouble or Next call below shifts every later draw, including the ones inside the
            // ice lambda, so adding or removing a call rearranges everything after it.
            System.Random random = new System.Random(9);
            UnityEngine.Material material = this.Mat(Core.Rgb(255, 170, 70), null, 1f, 1f, 3.5f, null, 0.15f);
            string[] array = new string[] { "decoration/oldmanjimmys/oldmanjimmys_", "decoration/chateaulapeepee/chateaulapeepee_", "decoration/brutdugloop/brutdugloop_stored" };
            float[] array2 = new float[] { 0.29f, 0.31f, 0.32f };
            int num6 = 0;
            int num7 = 0;
            int num8 = 0;
            foreach (float num9 in new float[] { 1.3f, 1.8f, 2.3f })
            {
                this.Decor(r, "Shelf", new UnityEngine.Vector3(num4, num9, num), new UnityEngine.Vector3(0.3f, 0.025f, num2 - 1.6f), this.Glass(Core.Rgb(200, 220, 230), 0.35f, 0.95f, 0f), PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "ShelfLed", new UnityEngine.Vector3(num4 + 0.14f, num9 - 0.02f, num), new UnityEngine.Vector3(0.012f, 0.012f, num2 - 1.65f), material, PrimitiveType.Cube, 0f, 0f, 0f);
                for (int j = 0; j < 6; j++)
                {
                    // Six brackets from 7.9 at a 1.24 step cover z from 7.9 to 14.1, the length of
                    // the shelf.
                    this.Decor(r, "ShelfBracket", new UnityEngine.Vector3(-12.91f, num9 - 0.05f, 7.9f + (float)j * (num2 - 1.8f) / 5f), new UnityEngine.Vector3(0.16f, 0.08f, 0.015f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
                }
                // Stepping a float by 0.15 accumulates error, so the exact slot count depends on
                // rounding near 14.1. There are roughly 41 slots.
                for (float num10 = 7.95f; num10 < 14.1f; num10 += 0.15f)
                {
                    UnityEngine.Vector3 vector3 = new UnityEngine.Vector3(num4 - 0.065f, num9 + 0.013f, num10 + ((float)random.NextDouble() - 0.5f) * 0.01f);
                    // Exact float comparison works here because num9 comes straight from the same
                    // literal 1.8f. Front slots within 0.22 of the bar centre on the middle shelf
                    // get label 0.
                    if (num9 == 1.8f && Mathf.Abs(num10 - num) < 0.22f)
                    {
                        this.LabeledBottle(r, vector3, 0, 90f);
                    }
                    else
                    {
                        // num6 keeps counting across all three shelves. In each run of five slots,
                        // slot 1 is a labeled bottle cycling labels 1 to 4, and slot 3 tries a
                        // game model.
                        int num11 = num6++ % 5;
                        if (num11 == 1)
                        {
                            this.LabeledBottle(r, vector3, 1 + (num7++ % 4), 90f);
                        }
                        else
                        {
                            if (num11 == 3)
                            {
                                int num12 = random.Next(array.Length);
                                // When the model copy succeeds the slot is done and num8 does not
                                // advance. When it returns null, the slot falls through to a plain
                                // bottle.
                                if (this.CopyGameModel(r, array[num12], vector3, (float)random.NextDouble() * 360f, array2[num12]) != null)
                                {
                                    continue;
                                }
                            }
                            this.ClubBottle(r, vector3, (random.NextDouble() < 0.5) ? 0 : 3, num8++ % 12, num9 == 1.8f && random.NextDouble() < 0.5);
                        }
                    }
                }
                // The back row starts half a step (0.075) later than the front row, so bottles sit
                // in the gaps. About 70% of its slots are filled.
                for (float num13 = 8.025f; num13 < 14.05f; num13 += 0.15f)
                {
                    if (random.NextDouble() >= 0.3)
                    {
                        UnityEngine.Vector3 vector2 = new UnityEngine.Vector3(num4 + 0.07f, num9 + 0.013f, num13 + ((float)random.NextDouble() - 0.5f) * 0.01f);
                        // The back row keeps a wider gap, 0.3 either side of centre, behind the
                        // labeled bottles on the middle shelf. The random draws for this slot are
                        // still consumed.
                        if (!(num9 == 1.8f && Mathf.Abs(num13 - num) < 0.3f))
                        {
                            this.ClubBottle(r, vector2, (random.NextDouble() < 0.5) ? 1 : 2, num8++ % 12, random.NextDouble() < 0.25);
                        }
                    }
                }
                this.PointLight(r, new UnityEngine.Vector3(num4 + 0.35f, num9 + 0.2f, num - 2f), new UnityEngine.Color(1f, 0.65f, 0.3f), 2.2f, 0.6f);
                this.PointLight(r, new UnityEngine.Vector3(num4 + 0.35f, num9 + 0.2f, num + 2f), new UnityEngine.Color(1f, 0.65f, 0.3f), 2.2f, 0.6f);
            }
            UnityEngine.Transform transform2 = this.Group(r, "ClubTaps", new UnityEngine.Vector3(-9.8f, 1.13f, 12.4f), 180f);
            this.BeerTaps(transform2, UnityEngine.Vector3.zero);
            this.Decor(r, "TapDripTray", new UnityEngine.Vector3(-9.92f, 1.135f, 12.4f), new UnityEngine.Vector3(0.14f, 0.012f, 0.62f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
            for (int k = 0; k < 10; k++)
            {
                // Ten slots at 0.06 from 12.13 end at 12.67, centred on the tap group at z 12.4.
                this.Decor(r, "TapDripSlot", new UnityEngine.Vector3(-9.92f, 1.142f, 12.129999f + (float)k * 0.06f), new UnityEngine.Vector3(0.11f, 0.002f, 0.015f), this.cBlack, PrimitiveType.Cube, 0f, 0f, 0f);
            }
            UnityEngine.Vector3 vector4 = new UnityEngine.Vector3(-12.68f, 0.96f, 10.6f);
            this.Decor(r, "IceBinInside", vector4 + new UnityEngine.Vector3(0f, 0.06f, 0f), new UnityEngine.Vector3(0.38f, 0.12f, 0.48f), this.Mat(Core.Rgb(40, 42, 46), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cube, 0f, 0f, 0f);
            foreach (float num14 in new float[] { -1f, 1f })
            {
                this.Decor(r, "IceBinWallX", vector4 + new UnityEngine.Vector3(num14 * 0.195f, 0.065f, 0f), new UnityEngine.Vector3(0.012f, 0.13f, 0.5f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "IceBinWallZ", vector4 + new UnityEngine.Vector3(0f, 0.065f, num14 * 0.245f), new UnityEngine.Vector3(0.4f, 0.13f, 0.012f), this.cChrome, PrimitiveType.Cube, 0f, 0f, 0f);
                this.Decor(r, "IceBinRimX", vector4 + new UnityEngine.Vector3(num14 * 0.2f, 0.132f, 0f), new UnityEngine.Vector3(0.02f, 0.255f, 0.02f), this.cChrome, PrimitiveType.Capsule, 0f, 90f, 0f);
                this.Decor(r, "IceBinRimZ", vector4 + new UnityEngine.Vector3(0f, 0.132f, num14 * 0.25f), new UnityEngine.Vector3(0.02f, 0.2f, 0.02f), this.cChrome, PrimitiveType.Capsule, 0f, 0f, 90f);
            }
            this.Decor(r, "IceBed", vector4 + new UnityEngine.Vector3(0f, 0.112f, 0f), new UnityEngine.Vector3(0.375f, 0.03f, 0.475f), this.Mat(Core.Rgb(150, 178, 200), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Cube, 0f, 0f, 0f);
            UnityEngine.Material iceMat = this.Glass(Core.Rgb(178, 214, 250), 0.62f, 0.99f, 0.16f);
            UnityEngine.Material iceCore = this.Glass(Core.Rgb(245, 250, 255), 0.55f, 0.5f, 0.08f);
            int num15 = 11;
            int num16 = 14;
            UnityEngine.Vector3 vector5 = new UnityEngine.Vector3(0.06f, 0f, 0.1f);
            // The lambda shares the seeded random with the loops around it. Upper cubes (upper =
            // true) tilt up to ±9° and take any yaw from 0 to 90°. Lower cubes tilt only ±3° and
            // yaw ±8°, so the bottom layer reads as packed flat.
            Action<UnityEngine.Vector3, bool> action = delegate(UnityEngine.Vector3 local, bool upper)
            {
                float num51 = 0.025f + (float)random.NextDouble() * 0.003f;
                UnityEngine.Vector3 vector8 = new UnityEngine.Vector3(num51, num51 * (0.94f + (float)random.NextDouble() * 0.06f), num51 * (0.97f + (float)random.NextDouble() * 0.03f));
                float num52 = (upper ? 18f : 6f);
                UnityEngine.Transform transform10 = this.Group(r, "IceCube", vector4 + local, 0f);
                transform10.localRotation = UnityEngine.Quaternion.Euler(((float)random.NextDouble() - 0.5f) * num52, upper ? ((float)random.NextDouble() * 90f) : (((float)random.NextDouble() - 0.5f) * 16f), ((float)random.NextDouble() - 0.5f) * num52);
                this.Soft(transform10, "IceShell", UnityEngine.Vector3.zero, vector8, 0.002f, iceMat, 0.0003f, 0f, 0f, 0f, 1);
                this.Decor(transform10, "IceCore", new UnityEngine.Vector3(0f, -vector8.y * 0.05f, 0f), new UnityEngine.Vector3(vector8.x * 0.45f, vector8.y * 0.5f, vector8.z * 0.4f), iceCore, PrimitiveType.Cube, 0f, (float)random.NextDouble() * 90f, 0f);
            };
            for (int l = 0; l < num15; l++)
            {
                for (int m = 0; m < num16; m++)
                {
                    // The 11 × 14 grid at a 0.031 pitch is centred on the bin: x runs from -0.155
                    // to 0.155 and z from -0.2015 to 0.2015. This stays inside the 0.38 × 0.48
                    // inner box.
                    UnityEngine.Vector3 vector6 = new UnityEngine.Vector3(((float)l - (float)(num15 - 1) / 2f) * 0.031f, 0f, ((float)m - (float)(num16 - 1) / 2f) * 0.031f);
                    // vector5 matches the scoop's offset (0.06, 0.1) in x and z. Cells within 0.05
                    // of it are left empty so the scoop sits in a hollow.
                    if (new UnityEngine.Vector2(vector6.x - vector5.x, vector6.z - vector5.z).magnitude < 0.05f)
                    {
                        continue;
                    }
                    vector6 += new UnityEngine.Vector3(((float)random.NextDouble() - 0.5f) * 0.004f, 0.141f + (float)random.NextDouble() * 0.002f, ((float)random.NextDouble() - 0.5f) * 0.004f);
                    action(vector6, false);
                }
            }
            for (int num17 = 0; num17 < num15 - 1; num17++)
            {
                for (int num18 = 0; num18 < num16 - 1; num18++)
                {
                    // The upper layer uses a 10 × 13 grid shifted by half a pitch, so its cubes
                    // rest in the gaps of the lower layer. It sits at 0.165 against 0.141, roughly
                    // one cube height higher.
                    UnityEngine.Vector3 vector7 = new UnityEngine.Vector3(((float)num17 - (float)(num15 - 2) / 2f) * 0.031f, 0f, ((float)num18 - (float)(num16 - 2) / 2f) * 0.031f);
                    if (new UnityEngine.Vector2(vector7.x - vector5.x, vector7.z - vector5.z).magnitude < 0.07f)
                    {
                        continue;
                    }
                    // This is the normalised distance to the bin edge. The chance of placing a
                    // cube is 0.75 - 0.6 × that distance: 75% at the centre, 15% at the edge. This
                    // heaps the ice in the middle.
                    float num19 = Mathf.Max(Mathf.Abs(vector7.x) / 0.17f, Mathf.Abs(vector7.z) / 0.22f);
                    if ((float)random.NextDouble() <= 0.75f - num19 * 0.6f)
                    {
                        vector7 += new UnityEngine.Vector3(((float)random.NextDouble() - 0.5f) * 0.006f, 0.165f + (float)random.NextDouble() * 0.004f, ((float)random.NextDouble() - 0.5f) * 0.006f);
                        action(vector7, true);
                    }
                }
            }
            this.Decor(r, "IceMeltFilm", vector4 + new UnityEngine.Vector3(0f, 0.1275f, 0f), new UnityEngine.Vector3(0.37f, 0.001f, 0.47f), this.Glass(Core.Rgb(200, 225, 245), 0.25f, 0.99f, 0.05f), PrimitiveType.Cube, 0f, 0f, 0f);
            for (int num20 = 0; num20 < 18; num20++)
            {
                // Even drops go on the x walls and odd drops on the z walls. The sign flips every
                // two drops, so of the 18 drops the -x and -z walls get 5 each and the +x and +z
                // walls get 4 each.
                bool flag = num20 % 2 == 0;
                float num21 = ((num20 % 4 < 2) ? (-1f) : 1f);
                UnityEngine.Vector3 vector9 = (flag ? new UnityEngine.Vector3(num21 * 0.188f, 0.128f + (float)random.NextDouble() * 0.003f, ((float)random.NextDouble() - 0.5f) * 0.44f) : new UnityEngine.Vector3(((float)random.NextDouble() - 0.5f) * 0.34f, 0.128f + (float)random.NextDouble() * 0.003f, num21 * 0.238f));
                this.Decor(r, "IceBinDrop", vector4 + vector9, UnityEngine.Vector3.one * (0.003f + (float)random.NextDouble() * 0.003f), this.Glass(Core.Rgb(230, 240, 250), 0.5f, 0.99f, 0.1f), PrimitiveType.Sphere, 0f, 0f, 0f);
            }
            UnityEngine.Transform transform3 = this.Group(r, "IceScoop", vector4 + new UnityEngine.Vector3(0.06f, 0.14f, 0.1f), 30f);
            // This full rotation replaces the 30° yaw given to Group, adding the -25° tilt.
            transform3.localRotation = UnityEngine.Quaternion.Euler(-25f, 30f, 0f);
            this.Lathe(transform3, "IceScoopBowl", UnityEngine.Vector3.zero, new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.035f, 0f),
                new UnityEngine.Vector2(0.038f, 0.1f),
                new UnityEngine.Vector2(0.034f, 0.1f),
                new UnityEngine.Vector2(0.031f, 0.006f),
                new UnityEngine.Vector2(0f, 0.006f)
            }, this.cChrome, 1f, 14).transform.localRotation = UnityEngine.Quaternion.Euler(90f, 0f, 0f);
            this.Decor(transform3, "IceScoopHandle", new UnityEngine.Vector3(0f, 0f, -0.06f), new UnityEngine.Vector3(0.022f, 0.05f, 0.022f), this.Mat(Core.Rgb(20, 20, 22), null, 1f, 1f, 0f, null, 0.4f), PrimitiveType.Cylinder, 0f, 90f, 0f);
            UnityEngine.Transform transform4 = this.Group(r, "Shaker", new UnityEngine.Vector3(-12.7f, 0.96f, 9.6f), 0f);
            this.Shaker(transform4);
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
            for (int num22 = 0; num22 < 5; num22++)
            {
                // Five wheels step 1.3 rad around a 0.04 circle, each 0.004 higher than the last,
                // so they fan out and overlap.
                this.LimeWheel(r, new UnityEngine.Vector3(-12.7f + Mathf.Cos((float)num22 * 1.3f) * 0.04f, 1f + (float)num22 * 0.004f, 8.8f + Mathf.Sin((float)num22 * 1.3f) * 0.04f), (float)num22 * 40f);
            }
            for (int num23 = 0; num23 < 8; num23++)
            {
                // Eight glasses form a 2 × 4 block: x is -12.72 or -12.62, and z runs from 13.6 to
                // 13.9.
                this.Lathe(r, "GlassUpsideDown", new UnityEngine.Vector3(-12.72f + (float)(num23 % 2) * 0.1f, 0.96f, 13.6f + (float)(num23 / 2) * 0.1f), new UnityEngine.Vector2[]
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
            for (int num24 = 0; num24 < 6; num24++)
            {
                this.Lathe(r, "ShotGlass", new UnityEngine.Vector3(-9.700001f, 1.13f, 9.1f + (float)num24 * 0.07f), new UnityEngine.Vector2[]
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
            UnityEngine.Vector3 vector10 = new UnityEngine.Vector3(-9.75f, 1.13f, 13.4f);
            this.Lathe(r, "WaterCarafe", vector10, new UnityEngine.Vector2[]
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
            this.Lathe(r, "CarafeWater", vector10 + new UnityEngine.Vector3(0f, 0.006f, 0f), new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(0f, 0f),
                new UnityEngine.Vector2(0.055f, 0f),
                new UnityEngine.Vector2(0.069f, 0.025f),
                new UnityEngine.Vector2(0.072f, 0.12f),
                new UnityEngine.Vector2(0.06f, 0.17f),
                new UnityEngine.Vector2(0f, 0.17f)
            }, this.Glass(Core.Rgb(170, 215, 240), 0.35f, 0.98f, 0f), 1f, 22);
            this.Decor(r, "CarafeLemon", vector10 + new UnityEngine.Vector3(0.02f, 0.165f, 0.01f), new UnityEngine.Vector3(0.045f, 0.005f, 0.045f), this.Mat(Core.Rgb(250, 225, 80), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder, 0f, 15f, 0f);
            this.Decor(r, "CarafeMint", vector10 + new UnityEngine.Vector3(-0.02f, 0.17f, -0.015f), new UnityEngine.Vector3(0.03f, 0.003f, 0.018f), this.Mat(Core.Rgb(50, 150, 60), null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Sphere, 40f, 0f, 0f);
            for (int num25 = 0; num25 < 2; num25++)
            {
                this.Lathe(r, "WaterGlass", vector10 + new UnityEngine.Vector3(0.05f + (float)num25 * 0.08f, 0f, -0.14f - (float)num25 * 0.03f), new UnityEngine.Vector2[]
                {
                    new UnityEngine.Vector2(0f, 0f),
                    new UnityEngine.Vector2(0.03f, 0f),
                    new UnityEngine.Vector2(0.036f, 0.1f),
                    new UnityEngine.Vector2(0.033f, 0.1f),
                    new UnityEngine.Vector2(0.027f, 0.008f),
                    new UnityEngine.Vector2(0f, 0.008f)
                }, this.Glass(Core.Rgb(220, 235, 240), 0.3f, 0.95f, 0f), 1f, 16);
            }
            UnityEngine.Transform transform5 = this.Group(r, "WaterCard", vector10 + new UnityEngine.Vector3(0.02f, 0f, 0.16f), -90f);
            foreach (float num26 in new float[] { -1f, 1f })
            {
                UnityEngine.GameObject gameObject = this.Decor(transform5, "WaterCardSide", new UnityEngine.Vector3(0f, 0.043f, num26 * 0.017f), new UnityEngine.Vector3(0.12f, 0.09f, 1f), this.Mat(Color.white, "club_free_water.png", 1f, 1f, 0f, null, 0.3f), PrimitiveType.Quad, 0f, 0f, 0f);
                // One side is turned 180° and both are tipped 20°, so the two quads lean together
                // into a tent with the printed face outward. WaterCardFold caps the top.
                gameObject.transform.localRotation = UnityEngine.Quaternion.Euler(0f, (num26 > 0f) ? 180f : 0f, 0f) * UnityEngine.Quaternion.Euler(20f, 0f, 0f);
            }
            this.Decor(transform5, "WaterCardFold", new UnityEngine.Vector3(0f, 0.086f, 0f), new UnityEngine.Vector3(0.12f, 0.003f, 0.006f), this.Mat(Core.Rgb(240, 240, 240), null, 1f, 1f, 0f, null, 0.3f), PrimitiveType.Cube, 0f, 0f, 0f);
            this.BeerMug(r, new UnityEngine.Vector3(-9.450001f, 1.13f, 8.3f));
            this.Martini(r, new UnityEngine.Vector3(-9.42f, 1.13f, 10.4f), Core.Rgb(255, 60, 140), true);
            this.Highball(r, new UnityEngine.Vector3(-9.4800005f, 1.13f, 11.7f), Core.Rgb(80, 200, 255));
            this.ShotGlass(r, new UnityEngine.Vector3(-9.400001f, 1.13f, 13f), Core.Rgb(240, 200, 120));
            this.ShotGlass(r, new UnityEngine.Vector3(-9.35f, 1.13f, 13.05f), Core.Rgb(240, 200, 120));
            foreach (float num27 in Core.ClubStoolZ)
            {
                // Stools are matched by exact float against 9.4 and 12.2. This works only while
                // ClubStoolZ holds those same literals.
                this.ClubStool(r, new UnityEngine.Vector3(-8.75f, 0f, num27), num27 != 9.4f && num27 != 12.2f);
            }
            this.PointLight(r, new UnityEngine.Vector3(-10.5f, 3f, 11f), new UnityEngine.Color(1f, 0.7f, 0.45f), 6.5f, 1.2f);
            // The root is stored only after everything has been built under it.
            this.clubBarRoot = r;
            this.ClickZone(r, "OrderDrink", new UnityEngine.Vector3(-10f, 1.35f, 11f), new UnityEngine.Vector3(0.6f, 0.6f, 8f), "Order a drink", delegate
            {
                this.OpenClubBarMenu();
            }, () => (this.clubOrderAt > 0f) ? "Your drink is on its way" : null, 2.6f, true, null);
        }

        private static bool CashBelow(float amount)
        {
            // With no MoneyManager this returns false, so callers treat the player as not short of
            // cash.
            return NetworkSingleton<MoneyManager>.InstanceExists && NetworkSingleton<MoneyManager>.Instance.cashBalance < amount;
        }

        private static Core.DrinkDef[] ClubDrinks
        {
            get
            {
                // The menu is built once, specials first and then the regular drinks. Later edits
                // to ClubSpecials or Drinks are not picked up. Button indexes refer to this
                // combined order.
                if (Core.clubMenu == null)
                {
                    List<Core.DrinkDef> list = new List<Core.DrinkDef>(Core.ClubSpecials);
                    list.AddRange(Core.Drinks);
                    Core.clubMenu = list.ToArray();
                }
                return Core.clubMenu;
            }
        }

        private void OpenClubBarMenu()
        {
            if (this.clubOrderAt > 0f)
            {
                return;
            }
            this.OpenUi("club", (Camera.main != null) ? Camera.main.transform.position : Vector3.zero);
        }

        private void DrawClubBarWindow()
        {
            // The extra row is for "Never mind".
            int num = Core.ClubDrinks.Length + 1;
            // Rows share the screen height less 150, clamped to between 24 and 40. For example, 12
            // rows on a 1080-pixel screen give 930 / 12 - 4 = 73.5, which clamps to 40. 21 rows at
            // 720 pixels give 23.1, which clamps to 24.
            float num2 = Mathf.Clamp(((float)Screen.height - 150f) / (float)num - 4f, 24f, 40f);
            float num3 = Mathf.Min((float)Screen.width - (20f), 680f);
            // The height covers the 80-pixel header, every row plus its 4-pixel gap, and 30 for
            // the cash line. 12 rows of 40 give 638.
            float num4 = 80f + (float)num * (num2 + 4f) + 30f;
            Rect rect = Centered(num3, num4);
            this.Panel(rect);
            GUI.Label(new Rect(rect.x, rect.y + 10f, rect.width, 40f), "Bar: \"What are you having?\"", this.uiTitle);
            float num5 = rect.y + 62f;
            GUIStyle guistyle = new GUIStyle(this.uiRow)
            {
                padding = new RectOffset(16, 12, 2, 2)
            };
            if (num2 < 34f)
            {
                // Short rows shrink the font to half the row height, never below 13.
                guistyle.fontSize = Mathf.Max((int)13, Mathf.RoundToInt(num2 * 0.5f));
            }
            for (int i = 0; i < Core.ClubDrinks.Length; i++)
            {
                Core.DrinkDef drinkDef = Core.ClubDrinks[i];
                // Drinks the player can't afford are drawn grayed and can't be clicked. The flag
                // is reset after each button so "Never mind" stays usable.
                GUI.enabled = Cash >= drinkDef.price;
                Rect rect2 = new Rect(rect.x + (20f), num5, num3 - (40f), num2);
                // A price of 0 shows "free". Other prices are rounded to whole dollars for display
                // only.
                if (GUI.Button(rect2, string.Format("{0}.  {1}   -   {2}", i + 1, drinkDef.name, (drinkDef.price > 0f) ? ("$" + drinkDef.price.ToString("0")) : "free"), guistyle))
                {
                    this.CloseUi();
                    this.OrderClubDrink(i);
                    // Return right after ordering so the rest of the closed window isn't drawn.
                    return;
                }
                GUI.enabled = true;
                num5 += num2 + 4f;
            }
            if (GUI.Button(new Rect(rect.x + (20f), num5, num3 - (40f), num2), "Never mind", guistyle))
            {
                this.CloseUi();
            }
            else
            {
                GUI.Label(new Rect(rect.x, rect.y + num4 - 30f, num3, 24f), string.Format("cash: ${0:0}   (gray = not enough cash)", Cash), this.uiSmall);
            }
        }
    }
}
