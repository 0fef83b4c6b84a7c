/*
 * Drives the bar's on-screen menus and the drunk-vomiting scenes, and defines the church building.
 * Each frame, UpdateUi closes the open window or handles number-key orders, and DrawUi draws the
 * window picked by the same openUi string. NpcOrdered counts shots per NPC and arms a deadline in
 * vomitDue. UpdateVomiting walks one due, seated visitor to the stall. The walk, the NPC kneel and
 * the player's own throw-up all claim a key in takenKneelSpots, so one spot never holds two
 * people. StartVomitFx moves the particle object under a temporary holder that FollowVomit tracks
 * and later undoes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.Sleeping;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Gambling;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Phone.Messages;
using Object = UnityEngine.Object;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Runs every frame while a window is open. Darts, pool and spray are "nearBar" windows and
        /// skip the 4.5 m distance check, and spray also skips the building check. For the club and
        /// Bud's menu, number keys order directly. The jukebox, launder and songs windows only get
        /// the close checks here, since their own buttons handle input.
        /// </summary>
        private void UpdateUi()
        {
            if (openUi == null) return;
            bool inClub = openUi == "club";
            bool nearBar = openUi == "darts" || openUi == "pool" || openUi == "spray";
            String barName = inClub ? "Nightclub" : "Bud's Bar";
            // Any one condition closes the window. For example, with Bud's menu open and the
            // camera 5 m from uiAnchor, 5 > 4.5 closes it. Escape always closes.
            if (current == null || (openUi != "spray" && current.GameName != barName)
                || Camera.main == null || (!nearBar && Vector3.Distance(Camera.main.transform.position, uiAnchor) > 4.5f)
                || Input.GetKeyDown(KeyCode.Escape))
            { CloseUi(); return; }
            if (inClub)
            {
                // KeyCode.Alpha1 + i works because Alpha1..Alpha9 and Keypad1..Keypad9 are
                // consecutive enum values. The cap of 9 keeps i inside them. The window closes
                // before the order is placed.
                for (int i = 0; i < ClubDrinks.Length && i < 9; i++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                    { CloseUi(); OrderClubDrink(i); return; }
                return;
            }
            if (openUi != "bud") return;
            for (int i = 0; i < Drinks.Length && i < 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                { CloseUi(); OrderForPlayer(i); return; }
            // Key 0 is the tenth slot (index 9), matching the "(i + 1) % 10" label in
            // DrawBudWindow. Drinks past the tenth have no key and can only be clicked.
            if (Drinks.Length > 9 && (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0)))
            { CloseUi(); OrderForPlayer(9); }
        }

        /// <summary>
        /// Reads 0 when no MoneyManager exists, so every affordability check simply fails instead
        /// of touching a missing instance.
        /// </summary>
        private float Cash
        {
            get { return NetworkSingleton<MoneyManager>.InstanceExists ? NetworkSingleton<MoneyManager>.Instance.cashBalance : 0f; }
        }

        #region Bud's interactive menu (browse, then order)

        /// <summary>
        /// Builds the styles and icons once; a non-null uiTitle marks that this is done. It must
        /// run inside OnGUI because GUI.skin is only usable there, which is why DrawUi calls it.
        /// The 64 px left padding keeps row text clear of the icon, which is at most 40 px wide at
        /// x + 8.
        /// </summary>
        private void SetupUiStyles()
        {
            if (uiTitle != null) return;
            uiTitle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            uiTitle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            uiRow = new GUIStyle(GUI.skin.button) { fontSize = 20, alignment = TextAnchor.MiddleLeft, wordWrap = true,
                padding = new RectOffset(64, 12, 4, 4) };
            uiSmall = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            uiSmall.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            // One shared custom icon per drink, drawn at the left of its row.
            drinkIcons = new Texture2D[Drinks.Length];
            for (int i = 0; i < Drinks.Length; i++) drinkIcons[i] = LoadTexture("budsbar_drink_" + i + ".png");
        }

        /// <summary>
        /// Styles are ensured before any window draws. An openUi value with no matching branch
        /// draws nothing.
        /// </summary>
        private void DrawUi()
        {
            if (openUi == null) return;
            SetupUiStyles();
            if (openUi == "bud") DrawBudWindow();
            else if (openUi == "jukebox") DrawJukeboxWindow();
            else if (openUi == "spray") DrawSprayWindow();
            else if (openUi == "launder") DrawLaunderWindow();
            else if (openUi == "darts") DrawDartsWindow();
            else if (openUi == "pool") DrawPoolWindow();
            else if (openUi == "songs") DrawSongWindow();
            else if (openUi == "club") DrawClubBarWindow();
        }

        /// <summary>
        /// Example: on a 1920x1080 screen, a 640x600 window starts at (640, 240).
        /// </summary>
        private static Rect Centered(float w, float h)
        {
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        /// <summary>
        /// Three identical boxes are stacked so the default semi-transparent box background looks
        /// more solid.
        /// </summary>
        private void Panel(Rect r)
        {
            GUI.Box(r, "");
            GUI.Box(r, "");
            GUI.Box(r, "");
        }

        /// <summary>
        /// The row height fits all drinks plus the "Just chatting" and "Never mind" rows, clamped
        /// to 30-46 px. At 1080 px with 10 drinks, (940 / 12) - 6 ≈ 72, which clamps to 46, so h =
        /// 70 + 12 * 52 + 30 = 724. At 720 px, rowH ≈ 42.3. The left 55% is the menu, and the rest
        /// shows quests, today's request, rumors, loyalty and deals.
        /// </summary>
        private void DrawBudWindow()
        {
            EnsureTodaysRequest();
            float rowH = Mathf.Clamp((Screen.height - 140f) / (Drinks.Length + 2) - 6f, 30f, 46f);
            float h = 70f + (Drinks.Length + 2) * (rowH + 6f) + 30f;
            float w = Mathf.Min(Screen.width - 20f, 1240f); // wide: menu on the left, Bud's jobs on the right
            Rect r = Centered(w, h);
            Panel(r);
            GUI.Label(new Rect(r.x, r.y + 10f, r.width, 40f), "Bud: \"What'll it be?\"", uiTitle);
            float menuW = w * 0.55f;
            float y = r.y + 62f;
            // Nine stamps mean the next drink is the tenth, which is free. Without a loaded save,
            // no drink is free.
            bool free = HasProgress && PInt("loyal.stamps", 0) >= 9;
            for (int i = 0; i < Drinks.Length; i++)
            {
                DrinkDef d = Drinks[i];
                Rect row = new Rect(r.x + 20f, y, menuW - 30f, rowH);
                float price = DrinkPrice(d);
                // A disabled button is grayed and ignores clicks. GUI.enabled is reset after each
                // row so the icon and later controls are not grayed too.
                GUI.enabled = free || Cash >= price;
                string label = free ? "FREE" : (IsHappyHour ? $"${price:0} (happy hour)" : $"${price:0}");
                // (i + 1) % 10 labels the rows 1..9, then 0 for the tenth. Returning right after
                // an order skips the rest of the window this frame.
                if (GUI.Button(row, $"{(i + 1) % 10}.  {d.name}   -   {label}", uiRow))
                { CloseUi(); OrderForPlayer(i); return; }
                GUI.enabled = true;
                if (drinkIcons[i] != null)
                    GUI.DrawTexture(new Rect(row.x + 8f, row.y + 3f, rowH - 6f, rowH - 6f), drinkIcons[i], ScaleMode.ScaleToFit);
                y += rowH + 6f;
            }
            if (GUI.Button(new Rect(r.x + 20f, y, menuW - 30f, rowH), "Just chatting", uiRow))
            {
                CloseUi();
                Say(bartenderSpeech, "Bud: \"" + BudChat[UnityEngine.Random.Range(0, BudChat.Length)] + "\"", 6f);
                bartenderNextLine = Time.time + 15f;
                return;
            }
            y += rowH + 6f;
            if (GUI.Button(new Rect(r.x + 20f, y, menuW - 30f, rowH), "Never mind", uiRow)) { CloseUi(); return; }
            GUI.Label(new Rect(r.x, r.y + h - 30f, menuW, 24f), $"cash: ${Cash:0}   (gray = not enough cash)", uiSmall);

            // Right side: Bud's extra jobs.
            float sx = r.x + menuW + 10f, sw = w - menuW - 30f;
            float sy = r.y + 62f;
            GUIStyle head = new GUIStyle(uiSmall) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            head.normal.textColor = new Color(1f, 0.85f, 0.4f);
            GUIStyle txt = new GUIStyle(uiSmall) { fontSize = 16, alignment = TextAnchor.UpperLeft, wordWrap = true };
            // Compact row: narrower label padding so longer text fits before truncating.
            GUIStyle compact = new GUIStyle(uiRow) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2), fontSize = 17 };
            // Without a save, only this hint shows and the rest of the column is skipped.
            if (!HasProgress)
            {
                GUI.Label(new Rect(sx, sy, sw, 60f), "(load a save to see Bud's jobs)", txt);
                return;
            }
            // BudStage 0 offers the jobs. Stages 1..5 index BudQuests[st - 1], so stage 3 shows
            // BudQuests[2] as "3/5". QuestDone offers the laundering deal, and any other value is
            // treated as all done.
            int st = BudStage;
            GUI.Label(new Rect(sx, sy, sw, 26f), "Bud's jobs", head);
            sy += 28f;
            if (st == 0)
            {
                GUI.Label(new Rect(sx, sy, sw, 44f), "Bud looks like he could use a hand with something.", txt);
                sy += 44f;
                if (GUI.Button(new Rect(sx, sy, sw, 36f), "\"Need a hand, Bud?\"", compact))
                    AcceptBudJobs();
                sy += 44f;
            }
            else if (st >= 1 && st <= 5)
            {
                BudQuest q = BudQuests[st - 1];
                // The reward is appended only when it is above zero.
                GUI.Label(new Rect(sx, sy, sw, 44f), $"{st}/5  {q.title}: {q.need}" + (q.reward > 0f ? $" (${q.reward:N0})" : ""), txt);
                sy += 44f;
                GUI.Label(new Rect(sx, sy, sw, 22f), QuestProgress(st), txt);
                sy += 24f;
                GUI.enabled = QuestReady(st);
                // The turn-in button is enabled only when QuestReady(st) is true. Its label is
                // fixed per stage: 1 and 5 name the items, and the others say "Done!".
                if (GUI.Button(new Rect(sx, sy, sw, 36f), st == 1 ? "Give 6 Cuke" : st == 5 ? "Give 5 packs" : "Done!", compact))
                    TurnInQuest();
                GUI.enabled = true;
                sy += 44f;
            }
            else if (st == QuestDone)
            {
                // The cut is a fraction shown as a percent, so a cut of 0.25 prints as "25%".
                GUI.Label(new Rect(sx, sy, sw, 44f), $"Bud wants to talk business: he can run your cash through his register for {BudsFront.cut * 100f:0}%.", txt);
                sy += 46f;
                if (GUI.Button(new Rect(sx, sy, sw, 36f), $"Deal ({BudsFront.cut * 100f:0}% for Bud)", compact))
                    AcceptLaunderingDeal();
                sy += 44f;
            }
            else
            {
                GUI.Label(new Rect(sx, sy, sw, 44f), $"All jobs done. Launder cash at the register (${BudsFront.capacity:N0} at a time, {BudsFront.cut * 100f:0}% for Bud).", txt);
                sy += 50f;
            }
            // The regular's request for today.
            GUI.Label(new Rect(sx, sy, sw, 26f), "Note on the bar", head);
            sy += 28f;
            RequestDef req = TodaysRequest;
            // A non-zero "req.done" marks today's request as fulfilled. Otherwise the story text
            // is formatted with the requester's name as {0}.
            if (PInt("req.done", 0) != 0)
            {
                GUI.Label(new Rect(sx, sy, sw, 22f), "Done for today. Come back tomorrow.", txt);
                sy += 30f;
            }
            else
            {
                string who = PStr("req.who", "A regular");
                GUI.Label(new Rect(sx, sy, sw, 44f), string.Format(req.story, who) + $" {who} needs {req.qty} x {req.itemName}, pays ${RequestReward(req):N0}.", txt);
                sy += 46f;
                // Giving is allowed only when the inventory holds at least the requested quantity.
                GUI.enabled = ItemCount(req.item) >= req.qty;
                if (GUI.Button(new Rect(sx, sy, sw, 36f), $"Give {req.qty} x {req.itemName} (you have {ItemCount(req.item)})", compact))
                    DeliverRequest();
                GUI.enabled = true;
                sy += 44f;
            }
            // A paid rumor (one per in-game hour).
            bool topicHas = PInt("rumor.hour", -1) == GameMinutes / 60;
            GUI.enabled = !topicHas && Cash >= 10f;
            if (GUI.Button(new Rect(sx, sy, sw, 36f), topicHas ? "Rumors: nothing new this hour" : "\"Heard anything?\" ($10)", compact)) { CloseUi(); BuyRumor(); return; }
            else { GUI.enabled = true; sy += 46f; }
            // Loyalty card: the 10th drink is free.
            int stamps = PInt("loyal.stamps", 0);
            string dots = "";
            // Ten boxes, filled for each stamp. With 3 stamps, 3 are filled and 7 are empty.
            for (int i = 0; i < 10; i++) dots += (i < stamps ? "\u25a0 " : "\u25a1 ");
            GUI.Label(new Rect(sx, sy, sw, 26f), "Loyalty card", head);
            sy += 26f;
            GUI.Label(new Rect(sx, sy, sw, 22f), dots + (free ? " next drink FREE!" : " (10th drink free)"), txt);
            sy += 22f;
            GUI.Label(new Rect(sx, sy, sw, 22f), IsRegular ? "Regular: bottles 10% cheaper" : $"Visits: {PInt("loyal.days", 0)}/5 days to become a regular", txt);
            sy += 28f;
            // Today's daily deal.
            BottleDeal deal = BottleDeals[DailyDealIndex];
            string dealLine = $"Today's deal: {deal.name} ${BottlePrice(deal):N0}.";
            if (IsHappyHour) dealLine += " Happy hour until 8 PM!";
            if (IsKaraokeNight) dealLine += " Karaoke night!";
            else if (WeekDay == EDay.Friday) dealLine += " Karaoke tonight from 8 PM.";
            if (IsDartsTournament) dealLine += " Darts tournament: triple winnings!";
            GUI.Label(new Rect(sx, sy, sw, 44f), dealLine, txt);
        }

        /// <summary>
        /// Each track takes 44 px of scroll content and is drawn 40 px tall, leaving a 4 px gap.
        /// The 24 px width cut leaves room for the vertical scrollbar. The playing track is marked
        /// and disabled, and every row is disabled below $1. Picking a song leaves the window open.
        /// </summary>
        private void DrawJukeboxWindow()
        {
            Rect r = Centered(640f, 600f);
            Panel(r);
            GUI.Label(new Rect(r.x, r.y + 10f, r.width, 40f), "Pick a song - $1", uiTitle);
            Rect view = new Rect(r.x + 15f, r.y + 60f, r.width - 30f, r.height - 130f);
            Rect content = new Rect(0f, 0f, view.width - 24f, jukeTracks.Count * 44f);
            songScroll = GUI.BeginScrollView(view, songScroll, content);
            bool canAfford = Cash >= 1f;
            for (int i = 0; i < jukeTracks.Count; i++)
            {
                GUI.enabled = canAfford && i != jukeTrack;
                string label = (i == jukeTrack ? "▶  " : "") + jukeTracks[i].name;
                GUIStyle row = new GUIStyle(uiRow) { padding = new RectOffset(14, 10, 4, 4) };
                if (GUI.Button(new Rect(0f, i * 44f, content.width, 40f), label, row))
                {
                    PlaySong(i);
                }
            }
            GUI.enabled = true;
            GUI.EndScrollView();
            if (GUI.Button(new Rect(r.x + r.width / 2f - 100f, r.y + r.height - 60f, 200f, 44f), "Close", new GUIStyle(uiRow) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 4, 4) }))
                CloseUi();
        }

        // Spray-paint toolbar: palette and brush sizes along the bottom.
        private void DrawSprayWindow()
        {
            float w = Mathf.Min(Screen.width - 20f, 1000f);
            // The bar sits SprayUiHeight above the bottom edge and is 102 px tall.
            Rect r = new Rect((Screen.width - w) / 2f, Screen.height - SprayUiHeight, w, 102f);
            Panel(r);
            GUI.Label(new Rect(r.x, r.y + 2f, r.width, 26f), "Spray paint", uiSmall);
            float x = r.x + 16f, y = r.y + 34f, sz = 42f;
            for (int i = 0; i < SprayPalette.Length; i++)
            {
                Rect sw = new Rect(x, y, sz, sz);
                // The selected swatch gets a white frame 4 px wider on each side, drawn before the
                // swatch so the colour covers its centre.
                if (i == sprayColor)
                {
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(sw.x - 4f, sw.y - 4f, sw.width + 8f, sw.height + 8f), Texture2D.whiteTexture);
                }
                // GUI.color tints the white texture into the swatch colour. It is reset to white
                // so later controls are not tinted. An invisible button over the swatch selects
                // it.
                GUI.color = SprayPalette[i];
                GUI.DrawTexture(sw, Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (GUI.Button(sw, GUIContent.none, GUIStyle.none)) sprayColor = i;
                x += sz + 8f;
            }
            x += 14f;
            GUIStyle tog = new GUIStyle(uiRow) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(2, 2, 2, 2), fontSize = 18 };
            // These labels are indexed by brush, so SprayBrushes needs no more than three entries.
            string[] names = { "Thin", "Medium", "Fat" };
            for (int i = 0; i < SprayBrushes.Length; i++)
            {
                // The active brush's button is disabled. Approximately is used because the sizes
                // are floats.
                GUI.enabled = !Mathf.Approximately(sprayBrush, SprayBrushes[i]);
                if (GUI.Button(new Rect(x, y, 78f, sz), names[i], tog)) sprayBrush = SprayBrushes[i];
                x += 84f;
            }
            GUI.enabled = true;
            x += 10f;
            // The remaining width is split into Clear (45%) and Done (50%) with a 5% gap. With
            // rest = 200, Clear is 90 px wide and Done starts 100 px in and is 100 px wide.
            float rest = r.xMax - x - 16f;
            if (GUI.Button(new Rect(x, y, rest * 0.45f, sz), "Clear", tog)) ClearSpray();
            if (GUI.Button(new Rect(x + rest * 0.5f, y, rest * 0.5f, sz), "Done", tog)) CloseUi();
        }

        // Leaving a UI can leave IsTyping stuck true in this version, which freezes
        // the player. Make sure gameplay unblocks as soon as our UI closes.
        private static void ScheduleOneGameInputReset()
        {
            Il2CppScheduleOne.GameInput.IsTyping = false;
        }

        #endregion

        #region Bar floor: NPC shots and the toilet

        /// <summary>
        /// Counts shots per NPC ID; other glass types and NPCs without an ID are ignored. Reaching
        /// VomitAfterShots arms a 35 s deadline. Because the ContainsKey check skips NPCs already
        /// armed, further shots never push that deadline back. UpdateVomiting resets the count to 0
        /// when the NPC heads off.
        /// </summary>
        private void NpcOrdered(Visitor who, DrinkDef d)
        {
            if (who == null || who.npc == null || d.glass != GlassType.Shot) return;
            string id = who.npc.ID;
            if (string.IsNullOrEmpty(id)) return;
            int c = (npcShots.ContainsKey(id) ? npcShots[id] : 0) + 1;
            npcShots[id] = c;
            if (c >= VomitAfterShots && !vomitDue.ContainsKey(id)) vomitDue[id] = Time.time + 35f;
        }

        // The third shot starts a ~35s countdown; when it runs out, a seated
        // visitor heads for the toilet stall (only one at a time).
        private void UpdateVomiting()
        {
            // Nothing starts while the toilet spot is claimed, by an NPC or by the player.
            if ((current == null || current.GameName != "Bud's Bar") || vomitDue.Count == 0) return;
            if (takenKneelSpots.Contains("toilet")) return;
            string due = null;
            // Only the first expired entry in dictionary order is handled, so at most one visitor
            // leaves per frame.
            foreach (KeyValuePair<string, float> kv in vomitDue)
                if (Time.time >= kv.Value) { due = kv.Key; break; }
            if (due == null) return;
            // The deadline is removed even if that NPC is not seated here. Their shot count stays,
            // so the next shot (count above the threshold, no deadline) arms a new one.
            vomitDue.Remove(due);
            foreach (Visitor v in visitors.Values)
                if (v.npc != null && v.npc.ID == due && v.state == VisitorState.Sitting && v.b == current)
                {
                    npcShots[due] = 0;
                    StartGoingToVomit(v);
                    return;
                }
        }

        // Route from the seat to the toilet stall.
        private void StartGoingToVomit(Visitor w)
        {
            Building b = w.b;
            Vector3 seatWorld = w.seat.transform.position - w.seat.transform.forward * 0.55f;
            seatWorld.y = b.Origin.y;
            List<Vector3> route = new List<Vector3>
            {
                seatWorld,
                new Vector3(seatWorld.x, b.Origin.y, b.Origin.z + 1.5f), // back of the seat row
                b.L(0.45f, 0.65f),
                b.L(1f, 0.65f),
                b.L(2f, 0.62f),
                b.L(2f, 1.2f)   // toilet stall
            };
            w.kneelSpot = "toilet";
            takenKneelSpots.Add("toilet");
            w.route = route;
            w.step = 0;
            w.forward = Vector3.right; // through the door, toward the toilet
            // The kneel point is lifted 0.1 m above the last waypoint.
            w.knees = route[route.Count - 1] + Vector3.up * 0.1f;
            w.state = VisitorState.GoingToKneel;
            Vector3 seatWp = w.seat.transform.position;
            w.point = new Vector3(seatWp.x, b.Origin.y, seatWp.z);
            w.facing = w.seat.transform.rotation;
            w.npc.Avatar.Animation.SetSeat(null, null, 0.3f);
            w.npc.Avatar.SetEquippable(string.Empty);
            // Open the bathroom door.
            if (toiletDoorTarget == 0f) toiletDoorTarget = DoorOpenYaw;
            string first = SafeFirstName(w.npc) ?? "pal";
            Transform head = HeadOf(w.npc);
            // VomitWords entries from index 2 on are walking lines, so the array needs at least
            // three entries; indexes 0 and 1 are used at the bowl. BudVomitLines take the first
            // name as {0}.
            if (head != null) Say(head, first + ": \"" + VomitWords[UnityEngine.Random.Range(2, VomitWords.Length)] + "\"", 4f);
            BudSays(string.Format(BudVomitLines[UnityEngine.Random.Range(0, BudVomitLines.Length)], first), 5f);
            LoggerInstance.Msg(w.npc.FullName + " had too much Puszczalska - off to the toilet.");
        }

        // Visitor at the bowl: leans over it with sickly skin and the vomit effect for 10s.
        private void KneelAtToilet(Visitor w)
        {
            w.state = VisitorState.Kneeling;
            w.point = w.route[w.route.Count - 1];
            w.facing = Quaternion.LookRotation(w.forward);
            w.npc.Avatar.Animation.SetMotion(Vector3.zero, false);
            w.pose = new PrayerPose(w.npc.Avatar, w.knees, w.forward, LoggerInstance);
            w.pose.SetOverBowl();   // keep leaning over the bowl, never sit
            w.pose.Update(w.knees, w.forward);
            w.words = null;
            w.prayerEnd = Time.time + 10f; // vomiting hold
            try { if (w.npc.Avatar.Effects != null) { w.npc.Avatar.Effects.SetSicklySkinColor(true); StartVomitFx(w.npc.Avatar); } }
            catch (Exception ex) { LoggerInstance.Warning("Vomit effect failed: " + ex.Message); }
            Transform head = HeadOf(w.npc);
            if (head != null) Say(head, VomitWords[UnityEngine.Random.Range(0, 2)], 4f);
        }

        /// <summary>
        /// Removes the sickly skin override and has the visitor speak a line if a head transform is
        /// found.
        /// </summary>
        private void AfterVomit(Visitor w)
        {
            if (w.npc != null && w.npc.Avatar != null) ClearSicklySkin(w.npc.Avatar.Effects, 0);
            Transform head = w.npc != null ? HeadOf(w.npc) : null;
            if (head != null) Say(head, "I'm fine. I'm FINE.", 3f);
        }

        // Drops the sickly skin override, also on the mirrored avatars.
        private static void ClearSicklySkin(AvatarEffects fx, int depth = 0)
        {
            if (fx == null) return;
            try
            {
                if (Compat.TryGet<object>(fx, "SkinColorSmoother", out object smoother) && smoother != null)
                {
                    MethodInfo remove = smoother.GetType().GetMethod("RemoveOverride");
                    if (remove != null) remove.Invoke(smoother, new object[] { "sickly" });
                }
                if (depth == 0 && fx.MirrorEffectsTo != null)
                {
                    for (int i = 0; i < fx.MirrorEffectsTo.Length; i++) ClearSicklySkin(fx.MirrorEffectsTo[i], 1);
                }
            }
            catch
            {
            }
        }

        // The vomit particles hang under a holder that follows their old parent,
        // so the pose doesn't bend the spray; they are put back afterwards.
        private void StartVomitFx(Il2CppScheduleOne.AvatarFramework.Avatar avatar)
        {
            // The holder takes the particles' current world position and rotation, plus the
            // parent's lossyScale. That lets the particles keep their original local scale and
            // world size. The tracking lasts 13 s, longer than the 10 s kneel. TriggerSick runs
            // even when no particle object was found.
            AvatarEffects fx = avatar != null ? avatar.Effects : null;
            if (fx == null) return;
            if (Compat.TryGet<Component>(fx, "VomitParticles", out Component particles) && particles != null && particles.transform.parent != null)
            {
                Transform pt = particles.transform;
                Transform oldParent = pt.parent;
                Vector3 lp = pt.localPosition;
                Vector3 ls = pt.localScale;
                Quaternion lr = pt.localRotation;
                Transform holder = new GameObject("SyroNor_VomitFollow").transform;
                holder.position = oldParent.TransformPoint(lp);
                holder.rotation = oldParent.rotation * lr;
                holder.localScale = oldParent.lossyScale;
                pt.SetParent(holder, false);
                pt.localPosition = Vector3.zero;
                pt.localRotation = Quaternion.identity;
                pt.localScale = ls;
                MelonCoroutines.Start(FollowVomit(pt, holder, oldParent, lp, lr, ls, Time.time + 13f));
            }
            fx.TriggerSick(false);
        }

        /// <summary>
        /// Waiting for the end of the frame copies the parent's pose after animation has run. Null
        /// checks repeat after each yield because objects may be destroyed while waiting. On exit,
        /// the particles return to their old parent with their saved local values and the holder is
        /// destroyed. If the parent is gone, the particles are destroyed along with the holder.
        /// </summary>
        private IEnumerator FollowVomit(Transform pt, Transform holder, Transform oldParent, Vector3 lp, Quaternion lr, Vector3 ls, float until)
        {
            while (Time.time < until && pt != null && holder != null && oldParent != null)
            {
                yield return new WaitForEndOfFrame();
                if (pt == null || holder == null || oldParent == null) break;
                holder.position = oldParent.TransformPoint(lp);
                holder.rotation = oldParent.rotation * lr;
                holder.localScale = oldParent.lossyScale;
            }
            if (pt != null && oldParent != null)
            {
                pt.SetParent(oldParent, false);
                pt.localPosition = lp;
                pt.localRotation = lr;
                pt.localScale = ls;
            }
            if (holder != null) Object.Destroy(holder.gameObject);
        }

        /// <summary>
        /// Uses the same stall point as the NPC walk, at yaw 90. Bud reacts only when the kneel
        /// succeeded and his speech transform exists, with a 70% chance.
        /// </summary>
        private void PlayerThrowUp()
        {
            if (current == null) return;
            if (PlayerThrowUpAt(current.L(2f, 1.2f), 90f, "toilet", PlayerVomitTexts)
                && bartenderSpeech != null && UnityEngine.Random.value < 0.7f)
                BudSays("I heard that! Don't miss the bowl!", 5f);
        }

        /// <summary>
        /// Refuses when the player is already kneeling, outside a building or the spot is taken.
        /// KneelAt can still fail, so kneeling and playerPose are checked before the spot is
        /// claimed. The key is stored so AfterPlayerThrowUp releases the same spot. Returns true
        /// only on success.
        /// </summary>
        private bool PlayerThrowUpAt(Vector3 worldSpot, float rotY, string spotKey, string[] texts)
        {
            if (kneeling || current == null || takenKneelSpots.Contains(spotKey)) return false;
            Player player = Player.Local;
            if (player == null || player.Avatar == null) return false;
            KneelAt(worldSpot, rotY, texts);
            if (!kneeling || playerPose == null) return false;
            playerThrowingUp = true;
            playerVomitSpot = spotKey;
            takenKneelSpots.Add(spotKey);
            playerPose.SetOverBowl();
            try
            {
                if (player.Avatar.Effects != null)
                {
                    player.Avatar.Effects.SetSicklySkinColor(true);
                    StartVomitFx(player.Avatar);
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("Vomit effect failed: " + ex.Message); }
            return true;
        }

        private void AfterPlayerThrowUp()
        {
            // The flag stops a repeated call from releasing a spot that an NPC has since claimed.
            if (!playerThrowingUp) return;
            playerThrowingUp = false;
            takenKneelSpots.Remove(playerVomitSpot ?? "toilet");
            if (Player.Local != null && Player.Local.Avatar != null) ClearSicklySkin(Player.Local.Avatar.Effects, 0);
        }

        /// <summary>
        /// The building is stored in the church field and also returned. The enclosure depth is 17
        /// m.
        /// </summary>
        private Building CreateChurch(Vector3 center)
        {
            church = new Building
            {
                GameName = "Church",
                EnterText = "Enter church",
                ExitText = "Leave church",
                Origin = center,
                Entrance = new Vector3(0f, 1.1f, 1.6f),
                EntranceYaw = 0f,
                InsideDoor = new Vector3(0f, 0.0f, 0.3f),
                SeatHipHeight = HipsOnPew,
                EnclosureCenter = new Vector3(-1.5f, 3f, 8f),
                EnclosureSize = new Vector3(13f, 6.5f, 20f - 3f),
                IsChurch = true,
                Build = BuildChurch,
                Route = (b, m) =>
                {
                    // Walks from in front of seat m to the centre aisle at the seat's depth, then
                    // along it to local points (0, 0.9) and (0, 0.3).
                    Vector3 seat = InFrontOfSeat(b, m);
                    return new List<Vector3>
                    {
                        seat,
                        new Vector3(b.Origin.x, b.Origin.y, seat.z),
                        b.L(0f, 0.9f),
                        b.L(0f, 0.3f)
                    };
                }
            };
            return church;
        }

        #endregion
    }
}
