/*
 * Builds a bar counter and the props on it out of scaled primitives and lathe profiles, all
 * parented under the transform passed in. BuildBarCounter is the entry point: it lays out the
 * counter, then calls the register, bottle-deal, drink and stool helpers at fixed positions along
 * the z run. It fills the barDrinks array, one group per entry in StoolZ, and lists those groups
 * in building.DontMerge. Two kinds of click zones link the scene to game state: the register opens
 * the laundering window, gated on BudStage, and each bottle zone runs CantBuyReason for its gate
 * and BuyBottle for the purchase. BuyBottle checks inventory space and cash before it moves money
 * or items.
 */
using System;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
namespace SyroNor;
public partial class Core : MelonMod
{
    /// <summary>
    /// Draws a window split into three equal rows with one centre mullion, centred on center and
    /// facing -z. The four horizontal bars sit at h/2 - 0.03, h/6, -h/6 and -h/2 + 0.03, so the row
    /// spacing is h/3. For h = 1.2 that gives bars at 0.57, 0.2, -0.2 and -0.57.
    /// </summary>
    private void BarWindow(Transform r, Vector3 center, float w, float h)
    {
        Decor(r, "WindowGlass", center + new Vector3(0f, 0f, -0.05f), new Vector3(w, h, 0.02f), bGlassDark);
        // The sill's z is a fixed 0.08 and does not follow center.z. Its y puts it just under the
        // bottom edge, and it is 0.15 wider than the glass.
        Decor(r, "WindowSill", new Vector3(center.x, center.y - h / 2f - 0.03f, 0.08f), new Vector3(w + 0.15f, 0.05f, 0.2f), bDarkWood);
        foreach (float sideSign in new float[2] { -1f, 1f })
        {
            // Side stiles are inset by their own half-width (0.03), so their outer faces line up
            // with the glass edges.
            Decor(r, "WindowFrameSide", center + new Vector3(sideSign * (w / 2f - 0.03f), 0f, -0.02f), new Vector3(0.06f, h, 0.05f), Mat(Rgb(30, 60, 40), null, 1f, 1f, 0f, null, 0.3f));
        }
        foreach (float barY in new float[4] { h / 2f - 0.03f, h / 6f, (0f - h) / 6f, (0f - h) / 2f + 0.03f })
        {
            Decor(r, "WindowFrameH", center + new Vector3(0f, barY, -0.02f), new Vector3(w, 0.05f, 0.05f), Mat(Rgb(30, 60, 40), null, 1f, 1f, 0f, null, 0.3f));
        }
        Decor(r, "WindowFrameV", center + new Vector3(0f, 0f, -0.02f), new Vector3(0.05f, h, 0.05f), Mat(Rgb(30, 60, 40), null, 1f, 1f, 0f, null, 0.3f));
    }

    private void BuildBarCounter(Transform r)
    {
        // The counter is centred at z = 3.8 and is about 3.8 long, so it runs from z ≈ 1.9 to 5.7.
        // The stile, bracket and prop positions below all assume this span.
        float counterLength = 3.7999997f;
        float counterZ = 3.8f;
        Block(r, "CounterBody", new Vector3(1.45f, 0.52f, counterZ), new Vector3(0.6f, 1.04f, counterLength), bDarkWood);
        // The top overhangs each end by 0.06 (counterLength + 0.12) and sits slightly toward the
        // customer side (x 1.40 against the body's 1.45).
        Decor(r, "CounterTop", new Vector3(1.4000001f, 1.075f, counterZ), new Vector3(0.78f, 0.06f, counterLength + 0.12f), bCounterTop);
        Decor(r, "CounterTopEdge", new Vector3(1.01f, 1.06f, counterZ), new Vector3(0.05f, 0.08f, counterLength + 0.12f), bDarkWood);
        // i runs from 0 through 6, giving seven stiles at 1.9 + L·i/6. That places one at each end
        // and a stile about every 0.633 between them.
        for (int i = 0; i <= 6; i++)
        {
            Decor(r, "CounterStile", new Vector3(1.1400001f, 0.55f, 1.9f + counterLength * i / 6f), new Vector3(0.03f, 0.95f, 0.07f), bWood);
        }
        Decor(r, "CounterRailTop", new Vector3(1.1400001f, 0.98f, counterZ), new Vector3(0.03f, 0.05f, counterLength), bWood);
        Decor(r, "CounterKick", new Vector3(1.1400001f, 0.06f, counterZ), new Vector3(0.04f, 0.12f, counterLength), bBlack);
        // A Unity cylinder is 2 units tall at scale 1, so a y scale of counterLength / 2 gives a rail as
        // long as the counter.
        Decor(r, "FootRail", new Vector3(0.97f, 0.2f, counterZ), new Vector3(0.05f, counterLength / 2f, 0.05f), bBrass, PrimitiveType.Cylinder, 0f, 90f, 0f);
        // Four brackets at 2.1 + (L - 0.4)·j/3, which is z ≈ 2.1, 3.23, 4.37 and 5.5, so the first
        // and last are inset 0.2 from the counter ends.
        for (int j = 0; j <= 3; j++)
        {
            Decor(r, "FootRailBracket", new Vector3(1.0500001f, 0.2f, 2.1f + (counterLength - 0.4f) * j / 3f), new Vector3(0.16f, 0.03f, 0.03f), bBrass);
        }
        // A thin end panel at z 1.86 closes the low end of the counter, just past its start at
        // 1.9.
        Block(r, "CounterEnd", new Vector3(1.5f, 0.52f, 1.86f), new Vector3(0.7f, 1.04f, 0.08f), bDarkWood);
        BeerTaps(r, new Vector3(1.5f, 1.105f, 3.35f));
        CashRegister(r, new Vector3(1.5500001f, 1.105f, 4.95f));
        BuildBottleDeals(r, 1.45f, 1.105f);
        float matX = 1.1500001f;
        float[] matYaws = new float[4] { 8f, -12f, 20f, -5f };
        // Each stool gets a beer mat and an empty drink group. matYaws holds four angles, and the
        // fixed drink setup below fills barDrinks[0] to [3], so this layout expects StoolZ to have
        // four entries.
        for (int k = 0; k < StoolZ.Length; k++)
        {
            BeerMat(r, new Vector3(matX, 1.105f, StoolZ[k]), matYaws[k]);
            // The drink group's y of 1.109 is the counter surface (1.105) plus the mat's 0.004
            // thickness, so glasses placed at Vector3.zero rest on the mat.
            barDrinks[k] = Group(r, "DrinkSpot" + k, new Vector3(matX, 1.109f, StoolZ[k]));
            building.DontMerge.Add(barDrinks[k]);
        }
        BeerMug(barDrinks[0], Vector3.zero);
        ShotGlass(barDrinks[0], new Vector3(0.12f, -0.004f, 0.2f), Rgb(180, 110, 30));
        ShotGlass(barDrinks[0], new Vector3(0.16f, -0.004f, 0.28f), Rgb(180, 110, 30));
        Martini(barDrinks[1], Vector3.zero, Rgb(255, 80, 150), cherry: true);
        Highball(barDrinks[2], Vector3.zero, Rgb(255, 140, 30));
        BeerMug(barDrinks[3], Vector3.zero);
        Martini(barDrinks[3], new Vector3(0.08f, -0.004f, 0.11f), Rgb(230, 238, 225), cherry: false);
        Lathe(r, "PeanutBowl", new Vector3(matX + 0.1f, 1.105f, 3.6f), new Vector2[6]
        {
            new Vector2(0f, 0f),
            new Vector2(0.05f, 0f),
            new Vector2(0.08f, 0.05f),
            new Vector2(0.075f, 0.05f),
            new Vector2(0.045f, 0.008f),
            new Vector2(0f, 0.008f)
        }, bChrome, 1f, 20);
        Material peanutMat = Mat(Rgb(196, 150, 92), null, 1f, 1f, 0f, null, 0.2f);
        Material darkPeanutMat = Mat(Rgb(170, 125, 75), null, 1f, 1f, 0f, null, 0.1f);
        // Twelve peanuts are spread around the bowl centre. The angle steps by 2.4 rad and the
        // radius cycles through 0.012, 0.021, 0.030 and 0.039 (l % 4), so they scatter instead of
        // lining up. For example, l = 5 gives angle 12.0 rad, radius 0.021 and height 1.127 +
        // 2·0.006 = 1.139.
        for (int l = 0; l < 12; l++)
        {
            float nutAngle = l * 2.4f;
            float nutRadius = 0.012f + l % 4 * 0.009f;
            // Every third nut (l % 3 == 0, that is l = 0, 3, 6 and 9) is drawn larger and in the
            // darker material.
            Decor(r, "Peanut", new Vector3(matX + 0.1f + Mathf.Cos(nutAngle) * nutRadius, 1.127f + l % 3 * 0.006f, 3.6f + Mathf.Sin(nutAngle) * nutRadius), (l % 3 != 0) ? new Vector3(0.016f, 0.011f, 0.011f) : new Vector3(0.026f, 0.013f, 0.013f), (l % 3 != 0) ? peanutMat : darkPeanutMat, PrimitiveType.Sphere, l * 40f);
        }
        for (int m = 0; m < 3; m++)
        {
            Decor(r, "PeanutShell", new Vector3(matX + 0.02f + m * 0.03f, 1.1110001f, 3.45f - m * 0.02f), new Vector3(0.026f, 0.01f, 0.014f), darkPeanutMat, PrimitiveType.Sphere, m * 70f);
        }
        foreach (float z in StoolZ)
        {
            // Stools stand at x 0.62, on the customer side of the foot rail (x 0.97) and the
            // counter face.
            Stool(r, new Vector3(0.62f, 0f, z));
        }
    }

    private void BeerMat(Transform r, Vector3 pos, float yaw)
    {
        // The board is 0.004 thick and raised by half of that, so its underside sits exactly at
        // pos.y.
        Decor(r, "BeerMatBoard", pos + new Vector3(0f, 0.002f, 0f), new Vector3(0.1f, 0.004f, 0.1f), Mat(Rgb(225, 214, 188), null, 1f, 1f, 0f, null, 0.05f), PrimitiveType.Cube, yaw);
        // The printed quad is pitched 90° to face up. It sits at 0.0042, just above the board's
        // top face at 0.004, so the two surfaces do not overlap, and it shares the same yaw.
        Decor(r, "BeerMatPrint", pos + new Vector3(0f, 0.0042f, 0f), new Vector3(0.099f, 0.099f, 1f), Mat(Color.white, "budsbar_beermat.png", 1f, 1f, 0f, null, 0.1f), PrimitiveType.Quad, yaw, 90f);
    }

    private void CashRegister(Transform r, Vector3 p)
    {
        Material emphMat2 = Mat(Rgb(70, 72, 78), null, 1f, 1f, 0f, null, 0.45f);
        Material paper2 = Mat(Rgb(235, 230, 215), null, 1f, 1f, 0f, null, 0.3f);
        Decor(r, "RegisterDrawer", p + new Vector3(0f, 0.055f, 0f), new Vector3(0.42f, 0.11f, 0.42f), bBlack);
        Decor(r, "RegisterDrawerFront", p + new Vector3(-0.211f, 0.055f, 0f), new Vector3(0.004f, 0.08f, 0.38f), emphMat2);
        Decor(r, "RegisterHandle", p + new Vector3(-0.218f, 0.06f, 0f), new Vector3(0.012f, 0.014f, 0.12f), bChrome);
        Decor(r, "RegisterBody", p + new Vector3(0.04f, 0.17f, 0f), new Vector3(0.34f, 0.12f, 0.38f), emphMat2);
        // The group is created with a -90 yaw, and its rotation is then replaced by that yaw
        // combined with a -20° tilt about the local x axis, which leans the key panel back toward
        // the operator.
        Transform keyPanel = Group(r, "RegisterKeys", p + new Vector3(0.12f, 0.245f, 0f), -90f);
        keyPanel.localRotation = Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(-20f, 0f, 0f);
        Decor(keyPanel, "KeyPanel", Vector3.zero, new Vector3(0.34f, 0.012f, 0.16f), emphMat2);
        Color[] keyColors = new Color[3] { Rgb(200, 40, 40), Rgb(40, 140, 60), Rgb(230, 190, 40) };
        // Keys form a 4-row by 6-column grid. Columns 0–2 use the paper material, and columns 3–5
        // cycle red, green and yellow through (i + j) % 3, so the colours shift diagonally. For
        // example, row 1, column 3 gives index 1, which is green.
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 6; j++)
            {
                Material mat = ((j < 3) ? paper2 : Mat(keyColors[(i + j) % 3], null, 1f, 1f, 0f, null, 0.3f));
                Decor(keyPanel, "Key", new Vector3(-0.13f + j * 0.05f, 0.01f, -0.055f + i * 0.037f), new Vector3(0.036f, 0.012f, 0.028f), mat);
            }
        }
        Decor(r, "DisplayPost", p + new Vector3(0.1f, 0.3f, 0.12f), new Vector3(0.025f, 0.12f, 0.025f), emphMat2);
        Decor(r, "DisplayBox", p + new Vector3(0.1f, 0.38f, 0.12f), new Vector3(0.06f, 0.06f, 0.16f), emphMat2);
        // The two digit faces sit 0.002 outside the display box's ±0.03 x faces (0.068 and 0.132
        // against a centre of 0.1), one readable from each side.
        Decor(r, "DisplayDigitsFront", p + new Vector3(0.068f, 0.38f, 0.12f), new Vector3(0.004f, 0.035f, 0.13f), Mat(Rgb(90, 255, 120), null, 1f, 1f, 1.6f, null, 0.15f));
        Decor(r, "DisplayDigitsBack", p + new Vector3(0.132f, 0.38f, 0.12f), new Vector3(0.004f, 0.035f, 0.13f), Mat(Rgb(90, 255, 120), null, 1f, 1f, 1.6f, null, 0.15f));
        Decor(r, "ReceiptRoll", p + new Vector3(0f, 0.25f, -0.15f), new Vector3(0.05f, 0.03f, 0.05f), Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cylinder, 0f, 0f, 90f);
        Decor(r, "Receipt", p + new Vector3(-0.04f, 0.25f, -0.15f), new Vector3(0.002f, 0.06f, 0.05f), Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, 0f, 0f, 30f);
        Decor(r, "NoSaleFlag", p + new Vector3(0f, 0.3f, 0.06f), new Vector3(0.004f, 0.035f, 0.07f), Mat(Rgb(220, 40, 40), null, 1f, 1f, 0.3f, null, 0.15f));
        // The click zone's box covers the drawer and body. The second delegate works like
        // CantBuyReason: null lets the action run. Before HasProgress it returns an empty string,
        // and before BudStage reaches LaunderUnlocked it returns Bud's refusal line.
        ClickZone(r, "LaunderZone", p + new Vector3(0.04f, 0.2f, 0f), new Vector3(0.46f, 0.42f, 0.46f), "Launder cash", delegate
        {
            OpenLaunderWindow(BudsFront);
        }, delegate
        {
            if (!HasProgress)
            {
                return "";
            }
            if (BudStage < LaunderUnlocked)
            {
                return "Bud: \"Register's for paying customers.\"";
            }
            return null;
        }, 2.8f, allowWhileSitting: true);
    }

    private void BuildBottleDeals(Transform r, float x, float top)
    {
        // The menu board is a small easel turned 90° toward the customer side. The face is pitched
        // -12° and the back leg +14°, so the two lean against each other.
        Transform dealsBoard = Group(r, "DealsBoard", new Vector3(x + 0.15f, top, 5.47f), 90f);
        Decor(dealsBoard, "BoardFrame", new Vector3(0f, 0.15f, 0f), new Vector3(0.4f, 0.3f, 0.02f), bWood, PrimitiveType.Cube, 0f, -12f);
        // The chalk quad sits 0.012 in front of the frame's centre, just past the frame's 0.01
        // half-depth, so the texture shows on the front face.
        Decor(dealsBoard, "BoardChalk", new Vector3(0f, 0.152f, -0.012f), new Vector3(0.37f, 0.27f, 1f), Mat(Color.white, "budsbar_menu_board.png", 1f, 1f, 0f, null, 0.05f), PrimitiveType.Quad, 0f, -12f);
        Decor(dealsBoard, "BoardLegBack", new Vector3(0f, 0.14f, 0.06f), new Vector3(0.38f, 0.28f, 0.015f), bWood, PrimitiveType.Cube, 0f, 14f);
        for (int i = 0; i < BottleDeals.Length; i++)
        {
            // Copying the element into a per-iteration local means each lambda below captures its
            // own deal. The shared loop variable i would be past the end by the time a click runs.
            BottleDeal deal = BottleDeals[i];
            // Bottles line up 0.17 apart from z 5.3, on the counter top and slightly behind the
            // menu board.
            Vector3 pos = new Vector3(x - 0.08f, top, 5.3f + i * 0.17f);
            // A null return from CopyGameModel means the game model could not be cloned. A
            // procedural LiquorBottle, chosen by index, stands in its place.
            if (CopyGameModel(r, deal.model, pos, 90f, deal.height) == null)
            {
                LiquorBottle(r, pos, i);
            }
            Decor(r, "PriceTag", pos + new Vector3(-0.06f, 0.012f, 0f), new Vector3(0.05f, 0.022f, 0.004f), Mat(Rgb(250, 240, 200), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, 90f, -50f);
            // The zone is centred at half the bottle's height and padded 0.04 taller than it. Its
            // label function is evaluated with the current DailyDealIndex, so the "TODAY'S DEAL"
            // tag follows that index by item id.
            ClickZone(r, "Buy_" + deal.itemId, pos + new Vector3(0f, deal.height / 2f, 0f), new Vector3(0.12f, deal.height + 0.04f, 0.14f), "Buy " + deal.name, delegate
            {
                BuyBottle(deal);
            }, () => CantBuyReason(deal), 2.6f, allowWhileSitting: false, () => $"Buy {deal.name} - ${BottlePrice(deal):N0}" + ((BottleDeals[DailyDealIndex].itemId == deal.itemId) ? " (TODAY'S DEAL)" : " (Bud's price)"));
        }
    }

    private string CantBuyReason(BottleDeal deal)
    {
        // With no MoneyManager present the purchase is not blocked here, and BuyBottle then
        // handles the missing cash state.
        if (!NetworkSingleton<MoneyManager>.InstanceExists)
        {
            return null;
        }
        // Returns a message when cash is below the price, formatted with N0. For example, a price
        // of 1200 with 900 cash gives "Name: $1,200 - not enough cash".
        if (NetworkSingleton<MoneyManager>.Instance.cashBalance < BottlePrice(deal))
        {
            return $"{deal.name}: ${BottlePrice(deal):N0} - not enough cash";
        }
        return null;
    }

    private void BuyBottle(BottleDeal deal)
    {
        try
        {
            ItemDefinition item = Registry.GetItem(deal.itemId);
            if (item == null)
            {
                LoggerInstance.Warning("Item not found in the game: " + deal.itemId);
                return;
            }
            ItemInstance bottleInstance = item.GetDefaultInstance(1);
            PlayerInventory playerInventory = PlayerSingleton<PlayerInventory>.Instance;
            // Space is checked before any money moves, so a full inventory never costs the player
            // cash.
            if (!playerInventory.CanItemFitInInventory(bottleInstance, 1))
            {
                if (bartenderSpeech != null)
                {
                    Say(bartenderSpeech, "Bud: \"Your pockets are full. Come back with emptier pockets.\"", 5f);
                }
                return;
            }
            MoneyManager moneyManager = NetworkSingleton<MoneyManager>.Instance;
            float bottleCost = BottlePrice(deal);
            // Cash is checked again at click time because the balance can change after the label
            // or gate was last evaluated. This branch returns without a message.
            if (moneyManager.cashBalance < bottleCost)
            {
                return;
            }
            // Money is deducted before the item is added. An exception between the two would be
            // caught below, leaving the cash already spent.
            moneyManager.ChangeCashBalance(0f - bottleCost, true, true);
            playerInventory.AddItemToInventory(bottleInstance);
            LoggerInstance.Msg($"Bought {deal.name} for ${bottleCost}.");
            if (bartenderSpeech != null)
            {
                // Random.Range with int arguments excludes the upper bound, so any BudAfterSale
                // index can be picked. Setting bartenderNextLine 12 seconds ahead keeps this line
                // from being immediately followed by another.
                Say(bartenderSpeech, "Bud: \"" + BudAfterSale[UnityEngine.Random.Range(0, BudAfterSale.Length)] + "\"", 6f);
                bartenderNextLine = Time.time + 12f;
            }
        }
        catch (Exception ex)
        {
            LoggerInstance.Error("Buying failed: " + ex);
        }
    }

    private void BeerMug(Transform r, Vector3 pos)
    {
        Material glass = Glass(Rgb(220, 235, 240), 0.28f, 0.95f, 0f);
        Material beer = Glass(Rgb(235, 150, 25), 0.85f, 0.9f, 0.25f);
        Material foamMat = Mat(Rgb(250, 245, 230), null, 1f, 1f, 0f, null, 0.1f);
        // The glass profile has a floor up to 0.022 and walls about 0.006 thick, from an outer
        // radius of 0.046 at the rim to an inner radius of 0.04.
        Lathe(r, "MugGlass", pos, new Vector2[7]
        {
            new Vector2(0f, 0f),
            new Vector2(0.042f, 0f),
            new Vector2(0.044f, 0.02f),
            new Vector2(0.046f, 0.15f),
            new Vector2(0.04f, 0.15f),
            new Vector2(0.038f, 0.022f),
            new Vector2(0f, 0.022f)
        }, glass);
        // The beer fills from the inner floor (0.022) to 0.125 and stays just inside the glass's
        // inner wall radius.
        Lathe(r, "MugBeer", pos, new Vector2[4]
        {
            new Vector2(0f, 0.022f),
            new Vector2(0.037f, 0.022f),
            new Vector2(0.039f, 0.125f),
            new Vector2(0f, 0.125f)
        }, beer);
        // The foam starts 0.001 below the beer's top so no gap shows, then domes to 0.162, above
        // the 0.15 rim.
        Lathe(r, "MugFoam", pos, new Vector2[6]
        {
            new Vector2(0f, 0.124f),
            new Vector2(0.039f, 0.124f),
            new Vector2(0.041f, 0.14f),
            new Vector2(0.044f, 0.152f),
            new Vector2(0.03f, 0.16f),
            new Vector2(0f, 0.162f)
        }, foamMat);
        Decor(r, "FoamDrip", pos + new Vector3(0.045f, 0.137f, 0.012f), new Vector3(0.008f, 0.03f, 0.012f), foamMat, PrimitiveType.Sphere);
        Material emitMat = Mat(Rgb(255, 225, 150), null, 1f, 1f, 0f, null, 0.9f);
        for (int i = 0; i < 6; i++)
        {
            // Six bubbles spiral upward at radius 0.03, stepping 1.7 rad and 0.014 in height each,
            // from 0.04 to 0.11.
            Decor(r, "BeerBubble", pos + new Vector3(Mathf.Cos(i * 1.7f) * 0.03f, 0.04f + i * 0.014f, Mathf.Sin(i * 1.7f) * 0.03f), Vector3.one * 0.004f, emitMat, PrimitiveType.Sphere);
        }
        Material dropMat = Glass(Rgb(240, 250, 255), 0.5f, 0.95f, 0f);
        for (int j = 0; j < 7; j++)
        {
            float dropAngle = 0.6f + j * 0.75f;
            // Droplets sit at radius 0.047, just outside the 0.046 outer wall. Because 37 mod 9 is
            // 1, (j·37) % 9 equals j for j < 9, so heights step by 0.011. For example, j = 3 gives
            // 0.073.
            Decor(r, "Condensation", pos + new Vector3(Mathf.Cos(dropAngle) * 0.047f, 0.04f + j * 37 % 9 * 0.011f, Mathf.Sin(dropAngle) * 0.047f), new Vector3(0.004f, 0.006f, 0.004f), dropMat, PrimitiveType.Sphere);
        }
        // The handle is built on the -z side from two horizontal bars, a vertical post at z
        // -0.074, and spheres that round the two corners.
        Decor(r, "MugHandleTop", pos + new Vector3(0f, 0.125f, -0.06f), new Vector3(0.016f, 0.016f, 0.03f), glass);
        Decor(r, "MugHandleSide", pos + new Vector3(0f, 0.08f, -0.074f), new Vector3(0.016f, 0.09f, 0.016f), glass);
        Decor(r, "MugHandleBottom", pos + new Vector3(0f, 0.035f, -0.06f), new Vector3(0.016f, 0.016f, 0.03f), glass);
        Decor(r, "MugHandleCornerTop", pos + new Vector3(0f, 0.122f, -0.073f), Vector3.one * 0.019f, glass, PrimitiveType.Sphere);
        Decor(r, "MugHandleCornerBottom", pos + new Vector3(0f, 0.038f, -0.073f), Vector3.one * 0.019f, glass, PrimitiveType.Sphere);
    }

    private void Martini(Transform r, Vector3 pos, Color drink, bool cherry)
    {
        Material glass = Glass(Rgb(225, 240, 245), 0.3f, 0.95f, 0f);
        // The profile runs from the foot (radius 0.035) up a thin stem to 0.085, flares to a 0.06
        // rim at 0.16, and then comes back inside to the bowl bottom at 0.092.
        Lathe(r, "MartiniGlass", pos, new Vector2[9]
        {
            new Vector2(0f, 0f),
            new Vector2(0.035f, 0f),
            new Vector2(0.034f, 0.006f),
            new Vector2(0.005f, 0.01f),
            new Vector2(0.004f, 0.085f),
            new Vector2(0.06f, 0.16f),
            new Vector2(0.056f, 0.16f),
            new Vector2(0.003f, 0.092f),
            new Vector2(0f, 0.092f)
        }, glass);
        // The cherry variant uses denser, more opaque settings for a coloured cocktail. The other
        // variant uses nearly clear settings.
        Material mat = (cherry ? Glass(drink, 0.8f, 0.9f, 0.4f) : Glass(drink, 0.35f, 0.98f, 0.05f));
        // The drink is a cone from 0.093 to 0.148, 0.001 above the inner bowl bottom, with radius
        // 0.046 below the rim.
        Lathe(r, cherry ? "MartiniDrink" : "MartiniClear", pos, new Vector2[3]
        {
            new Vector2(0f, 0.093f),
            new Vector2(0.046f, 0.148f),
            new Vector2(0f, 0.148f)
        }, mat);
        if (cherry)
        {
            Decor(r, "Cherry", pos + new Vector3(0.02f, 0.155f, 0.01f), Vector3.one * 0.018f, Mat(Rgb(200, 10, 30), null, 1f, 1f, 0f, null, 0.9f), PrimitiveType.Sphere);
            Decor(r, "CherryStem", pos + new Vector3(0.022f, 0.17f, 0.012f), new Vector3(0.002f, 0.012f, 0.002f), Mat(Rgb(60, 110, 40), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cylinder, 0f, 20f);
            Decor(r, "OrangePeel", pos + new Vector3(-0.055f, 0.15f, 0f), new Vector3(0.006f, 0.03f, 0.014f), Mat(Rgb(byte.MaxValue, 140, 20), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cube, 0f, 0f, 15f);
            // Returns early so the cherry variant never gets the olive garnish below.
            return;
        }
        Material oliveMat = Mat(Rgb(105, 135, 45), null, 1f, 1f, 0f, null, 0.7f);
        Material pimentoMat = Mat(Rgb(210, 30, 25), null, 1f, 1f, 0f, null, 0.6f);
        foreach (float oliveX in new float[2] { -0.012f, 0.012f })
        {
            // Two olives sit at x = ±0.012, with the right one 0.008 higher. Each pimento is
            // placed on the olive's outer side.
            Vector3 olivePos = pos + new Vector3(oliveX, 0.122f + ((oliveX > 0f) ? 0.008f : 0f), 0f);
            Decor(r, "Olive", olivePos, new Vector3(0.017f, 0.014f, 0.014f), oliveMat, PrimitiveType.Sphere);
            Decor(r, "Pimento", olivePos + new Vector3((oliveX > 0f) ? 0.008f : (-0.008f), 0f, 0f), Vector3.one * 0.006f, pimentoMat, PrimitiveType.Sphere);
        }
        // The cylinder is 0.1 long at scale 0.05. Tilted 62°, each end lies about 0.044 sideways
        // and 0.023 vertically from the centre at 0.135.
        Decor(r, "CocktailPick", pos + new Vector3(0f, 0.135f, 0f), new Vector3(0.002f, 0.05f, 0.002f), bWood, PrimitiveType.Cylinder, 0f, 0f, 62f);
        Decor(r, "PickEnd", pos + new Vector3(0.045f, 0.158f, 0f), Vector3.one * 0.006f, Mat(Rgb(220, 30, 30), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Sphere);
    }

    private void Highball(Transform r, Vector3 pos, Color drink)
    {
        Material glass = Glass(Rgb(225, 240, 245), 0.25f, 0.95f, 0f);
        // The glass has a 0.012 floor and a wall about 0.003 thick, rising to a 0.034 outer rim at
        // 0.16.
        Lathe(r, "HighballGlass", pos, new Vector2[6]
        {
            new Vector2(0f, 0f),
            new Vector2(0.032f, 0f),
            new Vector2(0.034f, 0.16f),
            new Vector2(0.031f, 0.16f),
            new Vector2(0.029f, 0.012f),
            new Vector2(0f, 0.012f)
        }, glass);
        // The drink fills from the inner floor to 0.13, leaving 0.03 of empty glass below the rim.
        Lathe(r, "HighballDrink", pos, new Vector2[4]
        {
            new Vector2(0f, 0.012f),
            new Vector2(0.029f, 0.012f),
            new Vector2(0.031f, 0.13f),
            new Vector2(0f, 0.13f)
        }, Glass(drink, 0.6f, 0.9f, 0.3f));
        Material mat = Glass(Rgb(235, 245, 255), 0.65f, 0.98f, 0.1f);
        for (int i = 0; i < 4; i++)
        {
            // i % 2 and (i + 1) % 2 put the four cubes on opposite corners in x (±0.01) and z
            // (±0.008), and i / 2 (integer division) stacks them in two layers at 0.118 and 0.134.
            // For example, i = 3 gives (0.01, 0.134, -0.008).
            Decor(r, "Ice", pos + new Vector3(((i % 2) - 0.5f) * 0.02f, 0.118f + i / 2 * 0.016f, (((i + 1) % 2) - 0.5f) * 0.016f), Vector3.one * 0.019f, mat, PrimitiveType.Cube, i * 25f, i * 15f);
        }
        Transform strawGroup = Group(r, "Straw", pos + new Vector3(0.01f, 0.09f, 0.006f));
        // The group is tilted -12° about z, so every segment below leans together as one straw.
        strawGroup.localRotation = Quaternion.Euler(0f, 0f, -12f);
        for (int j = 0; j < 6; j++)
        {
            // Each cylinder is 0.022 tall (scale 0.011) and spaced 0.022 apart, so the six
            // alternating red and white segments touch end to end, 0.132 in total.
            Decor(strawGroup, "StrawPart", new Vector3(0f, j * 0.022f, 0f), new Vector3(0.006f, 0.011f, 0.006f), (j % 2 == 0) ? Mat(Rgb(230, 40, 60), null, 1f, 1f, 0f, null, 0.5f) : Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.5f), PrimitiveType.Cylinder);
        }
        // The lime wheel sits on the -x rim, yawed 90°.
        LimeWheel(r, pos + new Vector3(-0.03f, 0.155f, 0f), 90f);
    }

    private void LimeWheel(Transform r, Vector3 center, float yaw)
    {
        Transform limeGroup = Group(r, "LimeWheel", center, yaw);
        // Rind and flesh are discs pitched upright. The flesh is smaller across (0.04 against
        // 0.046) but thicker (0.0042 against 0.0035), so it shows through both faces of the rind.
        Decor(limeGroup, "LimeRind", Vector3.zero, new Vector3(0.046f, 0.0035f, 0.046f), Mat(Rgb(70, 140, 30), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cylinder, 0f, 90f);
        Decor(limeGroup, "LimeFlesh", Vector3.zero, new Vector3(0.04f, 0.0042f, 0.04f), Mat(Rgb(200, 232, 120), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cylinder, 0f, 90f);
        Material mat = Mat(Rgb(240, 245, 220), null, 1f, 1f, 0f, null, 0.3f);
        // Each bar crosses the centre, so four bars rotated in 45° steps draw eight segment lines.
        for (int i = 0; i < 4; i++)
        {
            Decor(limeGroup, "LimeSegmentLine", Vector3.zero, new Vector3(0.038f, 0.0016f, 0.0095f), mat, PrimitiveType.Cube, 0f, 0f, i * 45f);
        }
        Decor(limeGroup, "LimeCore", Vector3.zero, new Vector3(0.007f, 0.007f, 0.0098f), mat, PrimitiveType.Sphere);
    }
}
