/*
 * Furnishes a bar scene for a MelonLoader mod and runs its small interactive parts: a pool corner
 * with a racked table, cues and lamp, bar stools and chairs that register seats for the player and
 * NPCs, a jukebox that charges $1 per song, and a bartender avatar copied from a scene NPC who
 * speaks random lines. Geometry is placed with Group, Block, Decor and Lathe calls relative to a
 * parent transform. BuildJukebox fills jukeTracks, jukeTrack and jukeboxSource, which PlaySong and
 * the jukebox click zone then read. BuildBartender sets bartenderSpeech and Stool fills
 * barStoolSeats, and UpdateBartender reads both, doing nothing while bartenderSpeech is null.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using MelonLoader;
using TMPro;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Builds the table from tableCenter outward, then moves the loose table items into a
        /// separate PoolRack group, then adds the wall cue rack, score wire and lamp under r again;
        /// it also sets the poolCenter and poolRack fields.
        /// </summary>
        private void BuildPoolCorner(Transform r)
        {
            // Scales the leg profile heights: the top point becomes 0.54 × 1.1851852 ≈ 0.64. That
            // equals tableCenter.y + 0.62 − 0.16 / 2, the underside of PoolBody, so the legs meet the
            // table.
            float legScale = 1.1851852f;
            Vector3 tableCenter = new Vector3(-0.95f, 0.1f, 7.05f);
            Block(r, "PoolBody", tableCenter + new Vector3(0f, 0.62f, 0f), new Vector3(2.1f, 0.16f, 1.15f), bDarkWood);
            Decor(r, "PoolFelt", tableCenter + new Vector3(0f, 0.71f, 0f), new Vector3(1.8999999f, 0.02f, 0.95f), bFelt);
            Decor(r, "PoolApron", tableCenter + new Vector3(0f, 0.55f, 0f), new Vector3(2.1399999f, 0.06f, 1.1899999f), bBrass);
            // railSide of −1 and +1 mirrors every rail, cushion and sight to the opposite side.
            // The long rails sit at z ±0.525, so their 0.1 depth ends at 0.575, flush with the
            // body's half-depth of 1.15 / 2; the short rails at x ±1.0 likewise end at the body's
            // half-length of 1.05.
            float[] railSides = new float[2] { -1f, 1f };
            foreach (float railSide in railSides)
            {
                Decor(r, "PoolRailLong", tableCenter + new Vector3(0f, 0.74f, railSide * 0.525f), new Vector3(2.1f, 0.07f, 0.1f), bDarkWood);
                Decor(r, "PoolRailShort", tableCenter + new Vector3(railSide * 0.99999994f, 0.74f, 0f), new Vector3(0.1f, 0.07f, 1.15f), bDarkWood);
                Decor(r, "CushionLong", tableCenter + new Vector3(0f, 0.735f, railSide * 0.47f), new Vector3(1.8499999f, 0.04f, 0.02f), Mat(Rgb(22, 90, 45), null, 1f, 1f, 0f, null, 0.1f));
                Decor(r, "CushionShort", tableCenter + new Vector3(railSide * 0.94499993f, 0.735f, 0f), new Vector3(0.02f, 0.04f, 0.9f), Mat(Rgb(22, 90, 45), null, 1f, 1f, 0f, null, 0.1f));
                // The sights fall at x = −1.05 + j × 0.525, which is −0.525, 0 and 0.525: the
                // quarter points along the 2.1 rail.
                for (int j = 1; j <= 3; j++)
                {
                    Decor(r, "PoolSight", tableCenter + new Vector3(-1.05f + j * 2.1f / 4f, 0.777f, railSide * 0.525f), new Vector3(0.025f, 0.004f, 0.012f), Mat(Rgb(240, 235, 220), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Cube, 45f);
                }
            }
            // Legs go at x ±0.9 and z ±0.425, inside the body's half-extents of 1.05 and 0.575, so
            // they are hidden under the apron corners.
            float[] legSidesX = new float[2] { -1f, 1f };
            foreach (float legSideX in legSidesX)
            {
                float[] legSidesZ = new float[2] { -1f, 1f };
                foreach (float legSideZ in legSidesZ)
                {
                    // Legs stand on the floor at y = 0 rather than at tableCenter.y. Profile points are
                    // (radius, height).
                    Lathe(r, "PoolLegTall", new Vector3(tableCenter.x + legSideX * 0.9f, 0f, tableCenter.z + legSideZ * 0.42499998f), new Vector2[9]
                    {
                        new Vector2(0f, 0f),
                        new Vector2(0.07f, 0f),
                        new Vector2(0.07f, 0.06f * legScale),
                        new Vector2(0.045f, 0.1f * legScale),
                        new Vector2(0.06f, 0.2f * legScale),
                        new Vector2(0.04f, 0.32f * legScale),
                        new Vector2(0.05f, 0.45f * legScale),
                        new Vector2(0.07f, 0.54f * legScale),
                        new Vector2(0f, 0.54f * legScale)
                    }, bDarkWood, 1f, 20);
                }
            }
            // Four corner pockets at (±0.95, ±0.475) and two side pockets at z ±0.505 on the long
            // rails; the side pockets sit slightly further out than the corners.
            Vector3[] pocketOffsets = new Vector3[6]
            {
                new Vector3(-0.9499999f, 0f, -0.475f),
                new Vector3(0f, 0f, -0.505f),
                new Vector3(0.9499999f, 0f, -0.475f),
                new Vector3(-0.9499999f, 0f, 0.475f),
                new Vector3(0f, 0f, 0.505f),
                new Vector3(0.9499999f, 0f, 0.475f)
            };
            foreach (Vector3 pocketOffset in pocketOffsets)
            {
                // The hole disc sits at y ≈ 0.883, just above the rail top (0.84 + 0.035 = 0.875),
                // and the net below it runs from y 0.7 up to 0.88, so it fills the space under the
                // hole.
                Decor(r, "PoolPocketHole", tableCenter + pocketOffset + new Vector3(0f, 0.783f, 0f), new Vector3(0.1f, 0.004f, 0.1f), bBlack, PrimitiveType.Cylinder);
                Lathe(r, "PoolPocketNet", tableCenter + pocketOffset + new Vector3(0f, 0.6f, 0f), new Vector2[5]
                {
                    new Vector2(0f, 0f),
                    new Vector2(0.03f, 0.01f),
                    new Vector2(0.055f, 0.08f),
                    new Vector2(0.055f, 0.18f),
                    new Vector2(0f, 0.18f)
                }, Mat(Rgb(50, 32, 22), null, 1f, 1f, 0f, null, 0.2f), 1f, 20);
            }
            // The field keeps only the table's floor position, with y forced to 0.
            poolCenter = new Vector3(tableCenter.x, 0f, tableCenter.z);
            // The click area covers the felt. Its second delegate gives null when no UI is open
            // and an empty string while one is, the same null-or-text form the jukebox zone's
            // check uses.
            ClickZone(r, "PoolZone", tableCenter + new Vector3(0f, 0.82f, 0f), new Vector3(1.9999999f, 0.12f, 1.05f), "Play pool (bet)", OpenPool, () => (openUi == null) ? null : "", 2.8f);
            Transform parent = r;
            // The group sits at Vector3.zero under the old parent, so positions computed from
            // tableCenter are passed to it unchanged; r is swapped here and restored further down
            // after the table items are made.
            r = Group(parent, "PoolRack", Vector3.zero);
            poolRack = r;
            // Registering the group in building.DontMerge keeps the balls, rack, chalk and table
            // cue together as this separate group.
            building.DontMerge.Add(r);
            // A five-row triangle that holds each ball number 1–15 exactly once, with 1 at the
            // apex and 8 in the middle of the third row.
            int[][] rackRows = new int[5][]
            {
                new int[1] { 1 },
                new int[2] { 9, 2 },
                new int[3] { 10, 8, 3 },
                new int[4] { 11, 7, 14, 4 },
                new int[5] { 5, 13, 15, 6, 12 }
            };
            for (int j = 0; j < rackRows.Length; j++)
            {
                for (int k = 0; k < rackRows[j].Length; k++)
                {
                    // Each row j moves 0.0494 further along x, and (k − j / 2) centres it on z =
                    // 0. For row 2, for example, k = 0..2 gives z = −0.058, 0 and 0.058, and ball
                    // 8 lands at x = 0.35 + 2 × 0.0494 ≈ 0.449, z = 0.
                    Vector3 rackBallPos = tableCenter + new Vector3(0.35f + j * 0.0494f, 0.748f, (k - j / 2f) * 0.058f);
                    PoolBall(r, rackBallPos, rackRows[j][k], rackRows[j][k] * 47f);
                }
            }
            // Ball number 0 goes on the opposite half, 0.85 along x from the apex ball.
            PoolBall(r, tableCenter + new Vector3(-0.5f, 0.748f, 0.05f), 0, 0f);
            Material mat = Mat(Rgb(150, 100, 60), null, 1f, 1f, 0f, null, 0.5f);
            // The apex of the wooden rack is 0.032 in front of the first ball at 0.35. Its base at
            // 0.318 + 0.2636 ≈ 0.582 clears the back row at 0.35 + 4 × 0.0494 ≈ 0.548. The
            // half-width of 0.16 also clears that row's outer balls at z ±0.116.
            Vector3 rackApex = tableCenter + new Vector3(0.318f, 0.75f, 0f);
            float rackDepth = 0.2636f;
            float rackHalfWidth = 0.16f;
            // Each rack side runs from the apex at rackApex to a back corner at (+0.2636, ±0.16).
            // Its length is √(0.2636² + 0.16²) ≈ 0.308, its angle is atan2(0.16, 0.2636) ≈ 31.3°,
            // and it is placed at the midpoint of that run.
            float rackSideLength = Mathf.Sqrt(rackDepth * rackDepth + rackHalfWidth * rackHalfWidth);
            float rackSideAngle = Mathf.Atan2(rackHalfWidth, rackDepth) * 57.29578f;
            Decor(r, "RackSideA", rackApex + new Vector3(rackDepth / 2f, 0f, (0f - rackHalfWidth) / 2f), new Vector3(rackSideLength, 0.03f, 0.012f), mat, PrimitiveType.Cube, rackSideAngle);
            Decor(r, "RackSideB", rackApex + new Vector3(rackDepth / 2f, 0f, rackHalfWidth / 2f), new Vector3(rackSideLength, 0.03f, 0.012f), mat, PrimitiveType.Cube, 0f - rackSideAngle);
            // The base spans 2 × 0.16 + 0.02 = 0.34, a little wider than the 0.32 between the side
            // ends, so the corners close.
            Decor(r, "RackBase", rackApex + new Vector3(rackDepth, 0f, 0f), new Vector3(0.012f, 0.03f, rackHalfWidth * 2f + 0.02f), mat);
            Material chalkMat = Mat(Rgb(40, 110, 200), null, 1f, 1f, 0f, null, 0.1f);
            Decor(r, "Chalk", tableCenter + new Vector3(-0.99999994f, 0.79f, 0.2f), Vector3.one * 0.022f, chalkMat);
            Decor(r, "Chalk", tableCenter + new Vector3(0.6f, 0.79f, 0.525f), Vector3.one * 0.022f, chalkMat);
            // Euler z −90 turns the cue's local up axis, along which its parts are stacked, to +x
            // so it lies flat on the felt. Scaling by 0.92 makes its 1.457 length about 1.34.
            Cue(r, tableCenter + new Vector3(-0.85f, 0.737f, 0.3f), Quaternion.Euler(0f, 0f, -90f), 0.92f);
            r = parent;
            // z is the depth line for the wall pieces below, which are set slightly in front of
            // it.
            float z = 8.26f;
            Decor(r, "CueRackTop", new Vector3(-2.2f, 1.55f, z - 0.02f), new Vector3(0.55f, 0.08f, 0.06f), bDarkWood);
            Decor(r, "CueRackBottom", new Vector3(-2.2f, 0.12f, z - 0.03f), new Vector3(0.55f, 0.06f, 0.08f), bDarkWood);
            // Three cues at x −2.38, −2.20 and −2.02 are centred on the rack at −2.2. Each stands
            // from y 0.1 and is tilted 3° about x; its 1.457 length brings the top near the 1.55
            // clip height.
            for (int j = 0; j < 3; j++)
            {
                Cue(r, new Vector3(-2.38f + j * 0.18f, 0.1f, z - 0.14f), Quaternion.Euler(3f, 0f, 0f));
                Decor(r, "CueClip", new Vector3(-2.38f + j * 0.18f, 1.55f, z - 0.06f), new Vector3(0.03f, 0.03f, 0.02f), bBrass);
            }
            Decor(r, "ScoreWire", new Vector3(-0.95f, 2.75f, z - 0.08f), new Vector3(0.008f, 0.9f, 0.008f), bBlack, PrimitiveType.Cylinder, 0f, 0f, 90f);
            for (int j = 0; j < 12; j++)
            {
                // Beads 0–4 are black, at x = −1.75 to −1.51 in 0.06 steps. Beads 5–11 are light,
                // shifted right by 0.6 and spaced by 0.08.
                Decor(r, "ScoreBead", new Vector3(-1.75f + j * ((j < 5) ? 0.06f : 0.08f) + ((j >= 5) ? 1 : 0) * 0.6f, 2.75f, z - 0.08f), new Vector3(0.05f, 0.035f, 0.05f), (j < 5) ? bBlack : Mat(Rgb(240, 235, 220), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Sphere);
            }
            Decor(r, "PoolLampShade", tableCenter + new Vector3(0f, 2.4f, 0f), new Vector3(1.2f, 0.12f, 0.3f), Mat(Rgb(25, 80, 45), null, 1f, 1f, 0f, null, 0.5f));
            Decor(r, "PoolLampGlow", tableCenter + new Vector3(0f, 2.33f, 0f), new Vector3(1.1f, 0.02f, 0.24f), bWarmBulb);
            float[] chainXs = new float[2] { -0.45f, 0.45f };
            // The chains at x ±0.45 hang inside the shade's 0.6 half-width.
            foreach (float chainX in chainXs)
            {
                Decor(r, "PoolLampChain", tableCenter + new Vector3(chainX, 2.95f, 0f), new Vector3(0.015f, 0.5f, 0.015f), bBlack, PrimitiveType.Cylinder);
            }
        }

        /// <summary>
        /// Builds a cue upward along local y: the butt from 0 to 0.45, then the shaft tapering from
        /// 0.015 to 0.0065 up to 1.42, then the ferrule to 1.445 and the tip to 1.457. The rotation
        /// and scale on cueRoot apply to all parts, so the total length is 1.457 × scale.
        /// </summary>
        private void Cue(Transform r, Vector3 bottom, Quaternion rotation, float scale = 1f)
        {
            Transform cueRoot = Group(r, "Cue", bottom);
            cueRoot.localRotation = rotation;
            cueRoot.localScale = Vector3.one * scale;
            Lathe(cueRoot, "CueButt", Vector3.zero, new Vector2[4]
            {
                new Vector2(0f, 0f),
                new Vector2(0.016f, 0f),
                new Vector2(0.016f, 0.45f),
                new Vector2(0f, 0.45f)
            }, bDarkWood, 1f, 10);
            // The grip covers 0.12–0.37 of the butt, with a radius of 0.0165 against the butt's
            // 0.016, so it shows over the wood.
            Lathe(cueRoot, "CueGrip", new Vector3(0f, 0.12f, 0f), new Vector2[4]
            {
                new Vector2(0f, 0f),
                new Vector2(0.0165f, 0f),
                new Vector2(0.0162f, 0.25f),
                new Vector2(0f, 0.25f)
            }, bBlack, 1f, 10);
            Lathe(cueRoot, "CueShaft", new Vector3(0f, 0.45f, 0f), new Vector2[4]
            {
                new Vector2(0f, 0f),
                new Vector2(0.015f, 0f),
                new Vector2(0.0065f, 0.97f),
                new Vector2(0f, 0.97f)
            }, Mat(Rgb(225, 195, 150), null, 1f, 1f, 0f, null, 0.5f), 1f, 10);
            Lathe(cueRoot, "CueFerrule", new Vector3(0f, 1.42f, 0f), new Vector2[4]
            {
                new Vector2(0f, 0f),
                new Vector2(0.0066f, 0f),
                new Vector2(0.0066f, 0.025f),
                new Vector2(0f, 0.025f)
            }, Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.15f), 1f, 10);
            Lathe(cueRoot, "CueTip", new Vector3(0f, 1.445f, 0f), new Vector2[4]
            {
                new Vector2(0f, 0f),
                new Vector2(0.0066f, 0f),
                new Vector2(0.006f, 0.01f),
                new Vector2(0f, 0.012f)
            }, Mat(Rgb(60, 110, 200), null, 1f, 1f, 0f, null, 0.15f), 1f, 10);
        }

        /// <summary>
        /// Called repeatedly; makes at most one bartender line per interval. It does nothing
        /// outside the "Bud's Bar" location, before BuildBartender has created bartenderSpeech,
        /// while budBusy is set, while any UI is open, or before bartenderNextLine.
        /// </summary>
        private void UpdateBartender()
        {
            if (bartenderSpeech == null || current == null || current.GameName != "Bud's Bar" || budBusy || openUi != null || Time.time < bartenderNextLine)
            {
                return;
            }

            // The next time is set before a line is chosen; since every branch below sets budLine,
            // each pass that gets here speaks, then waits 15–25 seconds.
            bartenderNextLine = Time.time + UnityEngine.Random.Range(15f, 25f);
            List<string> list = new List<string>();
            foreach (Visitor visitor in visitors.Values)
            {
                // Only visitors sitting on seats whose instance IDs Stool recorded are counted, so
                // NPCs on chairs never get named in lines.
                if (visitor.state == VisitorState.Sitting && visitor.seat != null && barStoolSeats.Contains(visitor.seat.GetInstanceID()) && visitor.npc != null)
                {
                    string firstName = SafeFirstName(visitor.npc);
                    if (!string.IsNullOrEmpty(firstName))
                    {
                        list.Add(firstName);
                    }
                }
            }

            string budLine;
            // A line aimed at the player needs the player to be sitting on a seat with hipHeight
            // above 0.7. With no named customers that branch is always taken; with customers it
            // has a 50% chance.
            if (sitting && currentSeat != null && currentSeat.hipHeight > 0.7f && (list.Count == 0 || UnityEngine.Random.value < 0.5f))
            {
                budLine = BudToPlayer[UnityEngine.Random.Range(0, BudToPlayer.Length)];
            }
            else if (list.Count > 0)
            {
                // BudToCustomer entries are used as format strings, and a randomly chosen
                // customer's first name fills {0}.
                budLine = string.Format(BudToCustomer[UnityEngine.Random.Range(0, BudToCustomer.Length)], list[UnityEngine.Random.Range(0, list.Count)]);
            }
            else
            {
                budLine = BudAlone[UnityEngine.Random.Range(0, BudAlone.Length)];
            }

            Say(bartenderSpeech, "Bud: \"" + budLine + "\"", 6f);
        }

        /// <summary>
        /// Builds a chrome stool turned 90°. It adds a player seat and an NPC seat, records the NPC
        /// seat's instance ID in barStoolSeats, and maps that ID to a slot in stoolSlotBySeat.
        /// </summary>
        private void Stool(Transform r, Vector3 pos)
        {
            Transform stoolRoot = Group(r, "Stool", pos, 90f);
            Lathe(stoolRoot, "StoolBase", Vector3.zero, new Vector2[5]
            {
                new Vector2(0f, 0f),
                new Vector2(0.21f, 0f),
                new Vector2(0.2f, 0.025f),
                new Vector2(0.05f, 0.05f),
                new Vector2(0f, 0.05f)
            }, bChrome, 1f, 20);
            Block(stoolRoot, "StoolPost", new Vector3(0f, 0.37f, 0f), new Vector3(0.06f, 0.37f, 0.06f), bChrome, PrimitiveType.Cylinder);
            Lathe(stoolRoot, "StoolFootRing", new Vector3(0f, 0.3f, 0f), new Vector2[4]
            {
                new Vector2(0.17f, 0f),
                new Vector2(0.19f, 0f),
                new Vector2(0.19f, 0.015f),
                new Vector2(0.17f, 0.015f)
            }, bChrome, 1f, 20);
            for (int i = 0; i < 4; i++)
            {
                // The angles are 0, 45, 90 and 135. Each 0.36 spoke crosses the centre, so the
                // four together make eight arms under the foot ring.
                Decor(stoolRoot, "StoolFootRingSpoke", new Vector3(0f, 0.307f, 0f), new Vector3(0.36f, 0.01f, 0.012f), bChrome, PrimitiveType.Cube, i * 45f);
            }
            Lathe(stoolRoot, "StoolSeat", new Vector3(0f, 0.7f, 0f), new Vector2[6]
            {
                new Vector2(0f, 0f),
                new Vector2(0.2f, 0f),
                new Vector2(0.215f, 0.03f),
                new Vector2(0.21f, 0.065f),
                new Vector2(0.17f, 0.085f),
                new Vector2(0f, 0.09f)
            }, bLeather, 1f, 20);
            Decor(stoolRoot, "StoolSeatRim", new Vector3(0f, 0.7f, 0f), new Vector3(0.43f, 0.012f, 0.43f), bChrome, PrimitiveType.Cylinder);
            AddSeatAt(StoolHips, stoolRoot, Vector3.zero, 0f, new Vector3(0.45f, 0.5f, 0.45f), new Vector3[1]
            {
                new Vector3(0f, 0f, -0.7f)
            });
            // The NPC seat is 0.82 above the floor, above the leather top at 0.7 + 0.09 = 0.79.
            // The slot is found by exact float match of pos.z in StoolZ, so a z value not in
            // StoolZ stores −1.
            AvatarSeat avatarSeat = AddNpcSeat(r, pos + new Vector3(0f, 0.82f, 0f), 90f);
            if (avatarSeat != null)
            {
                barStoolSeats.Add(avatarSeat.GetInstanceID());
                stoolSlotBySeat[avatarSeat.GetInstanceID()] = Array.IndexOf(StoolZ, pos.z);
            }
        }

        /// <summary>
        /// Builds a wooden chair turned by yaw, with a player seat and an NPC seat. Unlike Stool,
        /// the NPC seat it returns is not recorded, so chair sitters stay out of barStoolSeats.
        /// </summary>
        private void Chair(Transform r, Vector3 pos, float yaw)
        {
            Transform chairRoot = Group(r, "Chair", pos, yaw);
            Block(chairRoot, "ChairSeat", new Vector3(0f, 0.46f, 0f), new Vector3(0.42f, 0.05f, 0.42f), bDarkWood);
            Decor(chairRoot, "ChairCushion", new Vector3(0f, 0.495f, 0.01f), new Vector3(0.38f, 0.035f, 0.36f), bLeather);
            Decor(chairRoot, "ChairCushionPiping", new Vector3(0f, 0.495f, 0.01f), new Vector3(0.385f, 0.012f, 0.365f), Mat(Rgb(90, 15, 20), null, 1f, 1f, 0f, null, 0.4f));
            float[] sideXs = new float[2] { -0.18f, 0.18f };
            foreach (float sideX in sideXs)
            {
                Decor(chairRoot, "ChairBackPost", new Vector3(sideX, 0.75f, -0.19f), new Vector3(0.035f, 0.55f, 0.035f), bDarkWood);
                float[] legZs = new float[2] { -0.18f, 0.18f };
                foreach (float legZ in legZs)
                {
                    Decor(chairRoot, "ChairLeg", new Vector3(sideX, 0.22f, legZ), new Vector3(0.04f, 0.44f, 0.04f), bDarkWood);
                }

                Decor(chairRoot, "ChairStretcherSide", new Vector3(sideX, 0.14f, 0f), new Vector3(0.02f, 0.02f, 0.36f), bDarkWood);
            }
            Decor(chairRoot, "ChairStretcherFront", new Vector3(0f, 0.1f, 0.18f), new Vector3(0.36f, 0.02f, 0.02f), bDarkWood);
            Block(chairRoot, "ChairBackRail", new Vector3(0f, 1f, -0.19f), new Vector3(0.42f, 0.08f, 0.04f), bDarkWood);
            Decor(chairRoot, "ChairBackRailTop", new Vector3(0f, 1.045f, -0.19f), new Vector3(0.44f, 0.02f, 0.05f), bWood);
            for (int j = -1; j <= 1; j++)
            {
                // Three spindles at x −0.09, 0 and 0.09 run between the back posts at ±0.18.
                Decor(chairRoot, "ChairSpindle", new Vector3(j * 0.09f, 0.75f, -0.19f), new Vector3(0.022f, 0.24f, 0.022f), bWood, PrimitiveType.Cylinder);
            }
            AddSeatAt(ChairHips, chairRoot, new Vector3(0f, 0f, 0.02f), 0f, new Vector3(0.45f, 0.4f, 0.45f), new Vector3[1]
            {
                new Vector3(0f, 0f, -0.75f)
            });
            AddNpcSeat(r, pos + new Vector3(0f, 0.59999996f, 0f), yaw);
        }

        /// <summary>
        /// Places the game's jukebox model, or simple blocks if the model can't be copied. It
        /// rebuilds the track list and starts the first track, looping in 3D, then adds the click
        /// zone that opens the song menu.
        /// </summary>
        private void BuildJukebox(Building b, Transform r)
        {
            Vector3 pos = new Vector3(2.3f, 0f, 7.9f);
            Transform jukeboxRoot = Group(r, "Jukebox", pos);
            if (CopyGameModel(jukeboxRoot, "decoration/jukebox/jukebox_built", Vector3.zero, JukeboxYaw, 1.55f) == null)
            {
                SimpleJukebox(jukeboxRoot);
            }

            PointLight(jukeboxRoot, new Vector3(0f, 1f, -0.6f), new Color(1f, 0.4f, 0.7f), 2.5f, 0.6f);
            // Clearing the list and resetting the index means a rebuild doesn't append duplicate
            // tracks.
            jukeTracks.Clear();
            jukeTrack = 0;
            if (b.GameBuilding != null)
            {
                AudioSource[] audioSources = b.GameBuilding.GetComponentsInChildren<AudioSource>(includeInactive: true);
                foreach (AudioSource audioSource in audioSources)
                {
                    if (audioSource != null && audioSource.clip != null && audioSource.loop)
                    {
                        jukeTracks.Add(new JukeTrack
                        {
                            clip = audioSource.clip,
                            name = "Hillbilly Swing"
                        });
                        // Only the first looping AudioSource in the game building is taken, as
                        // track 0 under a fixed name.
                        break;
                    }
                }
            }

            // Reading the prefab's Il2Cpp track list may throw. A failure only logs a warning and
            // keeps the tracks collected so far.
            try
            {
                GameObject jukeboxPrefab = Resources.Load<GameObject>("decoration/jukebox/jukebox_built");
                Jukebox jukebox = ((jukeboxPrefab != null) ? jukeboxPrefab.GetComponentInChildren<Jukebox>(includeInactive: true) : null);
                if (jukebox != null && jukebox.TrackList != null)
                {
                    Il2CppArrayBase<Jukebox.Track> trackList = jukebox.TrackList;
                    foreach (Jukebox.Track track in trackList)
                    {
                        if (track != null && track.Clip != null)
                        {
                            jukeTracks.Add(new JukeTrack
                            {
                                clip = track.Clip,
                                name = (string.IsNullOrEmpty(track.ArtistName) ? track.TrackName : (track.TrackName + " - " + track.ArtistName))
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.LoggerInstance.Warning("Couldn't read the game's jukebox songs: " + ex.Message);
            }

            this.LoggerInstance.Msg($"Bud's Bar jukebox: {jukeTracks.Count} songs.");
            jukeboxSpeech = new GameObject("JukeboxSpeech").transform;
            jukeboxSpeech.SetParent(jukeboxRoot, worldPositionStays: false);
            jukeboxSpeech.localPosition = new Vector3(0f, 1.85f, -0.2f);
            // With no tracks no AudioSource is created here, so jukeboxSource is not set by this
            // call.
            if (jukeTracks.Count > 0)
            {
                GameObject musicObject = new GameObject("JukeboxMusic");
                musicObject.transform.SetParent(jukeboxRoot, worldPositionStays: false);
                musicObject.transform.localPosition = new Vector3(0f, 1f, -0.3f);
                jukeboxSource = musicObject.AddComponent<AudioSource>();
                jukeboxSource.clip = jukeTracks[0].clip;
                jukeboxSource.loop = true;
                jukeboxSource.playOnAwake = true;
                jukeboxSource.volume = 0.45f;
                jukeboxSource.spatialBlend = 1f;
                jukeboxSource.minDistance = 2f;
                jukeboxSource.maxDistance = 14f;
                jukeboxSource.Play();
            }

            // The action needs Camera.main and resets the song list scroll before opening the
            // "jukebox" UI. The check returns text when fewer than two tracks exist, since
            // PlaySong refuses the current track. It also returns text when cash is under $1, and
            // null otherwise, including when no MoneyManager exists.
            ClickZone(jukeboxRoot, "JukeboxButton", new Vector3(0f, 0.8f, -0.05f), new Vector3(0.75f, 1.6f, 0.55f), "Choose a song ($1)", delegate
            {
                if (Camera.main != null)
                {
                    songScroll = Vector2.zero;
                    OpenUi("jukebox", Camera.main.transform.position);
                }
            }, delegate
            {
                if (jukeTracks.Count < 2)
                {
                    return "No other songs";
                }

                return (NetworkSingleton<MoneyManager>.InstanceExists && NetworkSingleton<MoneyManager>.Instance.cashBalance < 1f) ? "You need $1 in cash" : null;
            }, 2.5f);
        }

        /// <summary>
        /// Switches to track index for $1 of cash. An index out of range, the track already
        /// playing, a missing source or too little cash all leave everything unchanged and charge
        /// nothing.
        /// </summary>
        private void PlaySong(int index)
        {
            if (!(jukeboxSource == null) && index >= 0 && index < jukeTracks.Count && index != jukeTrack)
            {
                MoneyManager moneyManager = NetworkSingleton<MoneyManager>.Instance;
                if (moneyManager != null && !(moneyManager.cashBalance < 1f))
                {
                    moneyManager.ChangeCashBalance(-1f, true, true);
                    jukeTrack = index;
                    jukeboxSource.clip = jukeTracks[jukeTrack].clip;
                    jukeboxSource.Play();
                    Say(jukeboxSpeech, "Now playing: " + jukeTracks[jukeTrack].name, 5f);
                    CrowdReactsToSong();
                    // A 35% chance Bud comments on the song; pushing bartenderNextLine to 12
                    // seconds ahead keeps UpdateBartender from talking over it at once.
                    if (bartenderSpeech != null && UnityEngine.Random.value < 0.35f)
                    {
                        Say(bartenderSpeech, "Bud: \"" + BudAboutMusic[UnityEngine.Random.Range(0, BudAboutMusic.Length)] + "\"", 5f);
                        bartenderNextLine = Time.time + 12f;
                    }
                }
            }
        }

        /// <summary>
        /// Fallback jukebox body made of plain shapes, used when the game model can't be copied.
        /// </summary>
        private void SimpleJukebox(Transform g)
        {
            Material mat = Mat(Rgb(140, 25, 30), null, 1f, 1f, 0f, null, 0.6f);
            Block(g, "JukeBody", new Vector3(0f, 0.75f, 0f), new Vector3(0.8f, 1.5f, 0.5f), mat);
            Decor(g, "JukeTop", new Vector3(0f, 1.5f, 0f), new Vector3(0.8f, 0.25f, 0.8f), mat, PrimitiveType.Cylinder, 0f, 90f);
            Decor(g, "JukeWindow", new Vector3(0f, 1.1f, -0.26f), new Vector3(0.5f, 0.35f, 0.02f), Mat(Rgb(255, 120, 200), null, 1f, 1f, 2f, null, 0.15f));
            Decor(g, "JukeGrille", new Vector3(0f, 0.45f, -0.26f), new Vector3(0.55f, 0.45f, 0.02f), Mat(Rgb(200, 160, 70), null, 1f, 1f, 0f, null, 0.8f));
        }

        /// <summary>
        /// Any exception from reading FirstName through the interop layer gives null, which callers
        /// treat as having no name.
        /// </summary>
        private static string SafeFirstName(NPC npc)
        {
            try
            {
                return npc.FirstName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names are tried in order, so the first name in the list that matches any scene NPC wins,
        /// whatever the NPC order. Matches must differ from except and have an Avatar; the result
        /// is null when no name matches.
        /// </summary>
        private static NPC FindNpcLook(string[] names, NPC except)
        {
            Il2CppArrayBase<NPC> sceneNpcs = Object.FindObjectsOfType<NPC>();
            foreach (string lookName in names)
            {
                foreach (NPC candidateNpc in sceneNpcs)
                {
                    if (candidateNpc != null && candidateNpc != except && candidateNpc.Avatar != null && SafeFirstName(candidateNpc) == lookName)
                    {
                        return candidateNpc;
                    }
                }
            }

            return null;
        }

        private void BuildBartender(Transform r)
        {
            // Clearing both fields first means a failed build below leaves UpdateBartender
            // inactive.
            bartender = null;
            bartenderSpeech = null;
            NPC budLook = FindNpcLook(BartenderLooks, null);
            if (budLook == null)
            {
                this.LoggerInstance.Warning("Bud's Bar: no NPC found to copy the bartender's look from.");
                return;
            }

            GameObject budAvatar = CloneAvatarLook(budLook.Avatar, r, new Vector3(2.1f, 0f, 4.3f), BudHomeYaw);
            if (budAvatar == null)
            {
                return;
            }

            // The parent of the cloned avatar becomes the bartender transform, and the speech
            // point is placed 2.15 above it.
            bartender = budAvatar.transform.parent;
            bartenderSpeech = new GameObject("SpeechPoint").transform;
            bartenderSpeech.SetParent(bartender, worldPositionStays: false);
            bartenderSpeech.localPosition = new Vector3(0f, 2.15f, 0f);
            // The first line comes 6 seconds after setup rather than after the usual 15–25 second
            // wait.
            bartenderNextLine = Time.time + 6f;
            this.LoggerInstance.Msg("Bud's Bar: bartender looks like " + SafeFirstName(budLook) + ".");
            SetupBudService(r, budAvatar);
            // Passing budLook as the exclusion keeps the guest from being the same NPC as the
            // bartender.
            NPC guestLook = FindNpcLook(GuestLooks, budLook);
            AddMugshot(photoGuest, budLook, -0.085f, 0f, 0.16f);
            AddMugshot(photoGuest, guestLook, 0.085f, 0f, 0.16f);
            AddMugshot(photoEmployee, budLook, 0f, 0f, 0.27f);
        }
    }
}
