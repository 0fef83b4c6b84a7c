/*
 * Builds the club's DJ area out of primitive shapes: a stage and booth, two media players and a
 * mixer on the booth top, desk props, cables and lamps, a framed LED wall and a fan of laser
 * beams. The detailed players and mixer come from MediaPlayer and DjMixer, which build in the
 * local space of a group transform that BuildDjBooth has already placed and turned. ClubBarFridge
 * uses the same helpers to build a stocked glass-door fridge at any given position. BuildDjBooth
 * also fills shared state: it creates djWallMat, resets djWallHard, and sets up laserGroup and
 * laserPivots, and it adds the laser group to building.DontMerge.
 */
using MelonLoader;
using UnityEngine;

namespace SyroNor;

public partial class Core : MelonMod
{
	// ------------------------------------------------------------------ DJ booth

	private void BuildDjBooth(Transform r)
	{
		Box(r, "Stage", new Vector3(-6f, 0f, 16.2f), new Vector3(2f, 0.45f, CD), cBlack);
		Decor(r, "StageEdgeLed", new Vector3(-2f, 0.43f, 16.19f), new Vector3(8f, 0.02f, 0.01f), cNeonCyan, PrimitiveType.Cube);
		Box(r, "Booth", new Vector3(-4.2f, 0.45f, 16.5f), new Vector3(0.2f, 1.5f, 17.2f), cBlack);
		Decor(r, "BoothFront", new Vector3(-2f, 0.98f, 16.49f), new Vector3(4f, 1f, 1f), NeonMat("club_logo_hd.png", 1.6f), PrimitiveType.Quad);
		// Height of the booth's working surface; every desk item below is placed relative to it.
		float surface = 1.5f;
		Decor(r, "BoothTop", new Vector3(-2f, surface + 0.02f, 16.85f), new Vector3(4.5f, 0.04f, 0.8f),
			Mat(Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cube);
		// The BoothTop cube is 0.04 thick and centred at surface + 0.02, so it spans 1.5 to 1.54,
		// and boothTop = 1.54 puts gear exactly on its upper face.
		float boothTop = surface + 0.04f;
		// The two players sit 0.62 either side of the mixer at x = -2.
		foreach (float cx in new[] { -2.62f, -1.38f })
			MediaPlayer(Group(r, "Cdj", new Vector3(cx, boothTop, 16.88f), 180f), cx < -2f ? 0 : 1);
		DjMixer(Group(r, "Mixer", new Vector3(-2f, boothTop, 16.88f), 180f));
		Laptop(Group(r, "Laptop", new Vector3(-0.55f, boothTop, 16.9f), 160f));
		Headphones(Group(r, "Headphones", new Vector3(-3.35f, boothTop, 16.85f), 200f));
		Highball(r, new Vector3(-3.75f, boothTop, 17f), Rgb(255, 80, 200));
		Lathe(r, "WaterBottle", new Vector3(-3.6f, boothTop, 17.12f),
			new Vector2[] { new(0f, 0f), new(0.032f, 0f), new(0.034f, 0.16f), new(0.014f, 0.2f), new(0.014f, 0.22f), new(0f, 0.22f) },
			Glass(Rgb(190, 220, 240), 0.4f, 0.95f, 0f), 1f, 14);
		Decor(r, "WaterBottleCap", new Vector3(-3.6f, boothTop + 0.228f, 17.12f), new Vector3(0.03f, 0.008f, 0.03f),
			Mat(Rgb(30, 120, 255), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cylinder);
		Material cableMat = Mat(Rgb(12, 12, 14), null, 1f, 1f, 0f, null, 0.35f);
		// One cable per device: the two players, both sides of the mixer (-2 ± 0.05) and the
		// laptop, each shifted 0.03 in x.
		foreach (float cx in new[] { -2.62f, -2.05f, -1.95f, -1.38f, -0.55f })
		{
			Decor(r, "Cable", new Vector3(cx + 0.03f, boothTop + 0.006f, 17.16f),
				new Vector3(0.008f, 0.03f, 0.008f), cableMat, PrimitiveType.Cylinder, 0f, 90f, 0f);
			// The cylinder is 2 * 0.35 tall and centred 0.35 below boothTop, so
			// its top end meets the booth surface.
			Decor(r, "CableDown", new Vector3(cx + 0.03f, boothTop - 0.35f, 17.24f),
				new Vector3(0.008f, 0.35f, 0.008f), cableMat, PrimitiveType.Cylinder, 0f, 8f, 0f);
		}
		foreach (float cx in new[] { -3.05f, -0.95f })
		{
			Decor(r, "BoothLampClip", new Vector3(cx, boothTop + 0.02f, 17.22f), new Vector3(0.05f, 0.04f, 0.04f), cBlack, PrimitiveType.Cube);
			// Five segments form a curved neck: each rises 0.045, is pulled back by i*i*0.006 (0,
			// 0.006, 0.024, 0.054, 0.096) and tilts a further 12 degrees, so the curve steepens
			// towards the head.
			for (int i = 0; i < 5; i++)
				Decor(r, "BoothLampNeck", new Vector3(cx, boothTop + 0.06f + i * 0.045f, 17.21f - i * i * 0.006f),
					new Vector3(0.012f, 0.025f, 0.012f), cChrome, PrimitiveType.Cylinder, 0f, -i * 12f, 0f);
			// The head sits above the last neck segment (boothTop + 0.24) and is tilted 60
			// degrees, continuing the neck's bend.
			Decor(r, "BoothLampHead", new Vector3(cx, boothTop + 0.29f, 17.03f), new Vector3(0.045f, 0.03f, 0.045f), cBlack, PrimitiveType.Cylinder, 0f, -60f, 0f);
			Decor(r, "BoothLampBulb", new Vector3(cx, boothTop + 0.275f, 17.01f), new Vector3(0.034f, 0.004f, 0.034f),
				Mat(Rgb(200, 140, 255), null, 1f, 1f, 3f, null, 0.15f), PrimitiveType.Cylinder, 0f, -60f, 0f);
			// Each lamp also adds a small real light just above the desk, tinted to match the
			// bulb.
			PointLight(r, new Vector3(cx, boothTop + 0.15f, 16.9f), new Color(0.75f, 0.55f, 1f), 0.9f, 1.2f);
		}
		Decor(r, "BoothLipLed", new Vector3(-2f, surface - 0.01f, 16.47f), new Vector3(4.4f, 0.012f, 0.012f), cNeonPink, PrimitiveType.Cube);
		// new Material copies what Mat returns, so djWallMat is a separate instance and changes
		// made through it affect only this wall.
		djWallMat = new Material(Mat(Color.black, "club_djwall.png", 1f, 1f, 1f, "club_djwall.png", 0.2f));
		djWallHard = -1;
		// The 8 x 4 quad centred at (-2, 2.5) spans x -6 to 2 and y 0.5 to 4.5; the frame and
		// bolts below are sized from these edges.
		Decor(r, "LedWallTunnel", new Vector3(-2f, 2.5f, 19.98f), new Vector3(8f, 4f, 1f), djWallMat, PrimitiveType.Quad);
		Material frameMat = Mat(Rgb(22, 22, 24), null, 1f, 1f, 0f, null, 0.4f);
		Material rivetMat = Mat(Rgb(90, 90, 96), null, 1f, 1f, 0f, null, 0.7f);
		// Top and bottom bars sit 0.03 outside the wall edges, and their 8.12 length reaches the
		// outer faces of the 0.06 side posts at -6.03 and 2.03.
		Decor(r, "LedWallFrameTop", new Vector3(-2f, 4.53f, 19.96f), new Vector3(8.12f, 0.06f, 0.06f), frameMat, PrimitiveType.Cube);
		Decor(r, "LedWallFrameBottom", new Vector3(-2f, 0.47f, 19.96f), new Vector3(8.12f, 0.06f, 0.06f), frameMat, PrimitiveType.Cube);
		foreach (float fx in new[] { -6.03f, 2.03f })
			Decor(r, "LedWallFrameSide", new Vector3(fx, 2.5f, 19.96f), new Vector3(0.06f, 4.12f, 0.06f), frameMat, PrimitiveType.Cube);
		// Seventeen bolts at 0.5 spacing run from x = -6 (i = 0) to x = 2 (i = 16), one row on the
		// top bar and one on the bottom, 34 in all.
		for (int i = 0; i < 17; i++)
		{
			float bx = -6f + i * 0.5f;
			foreach (float by in new[] { 4.53f, 0.47f })
				Decor(r, "LedWallBolt", new Vector3(bx, by, 19.925f), new Vector3(0.014f, 0.005f, 0.014f), rivetMat, PrimitiveType.Cylinder, 0f, 90f, 0f);
		}
		Decor(r, "LedWallLogo", new Vector3(-2f, 3.4f, 19.94f), new Vector3(4.4f, 1.1f, 1f),
			NeonMat("club_logo_hd.png", 2.2f), PrimitiveType.Quad);
		// The laser group is added to building.DontMerge and each pivot is stored in laserPivots,
		// so the pivots stay reachable as their own transforms after the build.
		laserGroup = Group(r, "Lasers", new Vector3(-2f, 1.8f, 16.6f), 0f);
		building.DontMerge.Add(laserGroup);
		Material laserGlow = Glass(Rgb(80, 255, 90), 0.55f, 0.5f, 4f);
		// Seven pivots are fanned 12 degrees apart, from -36 (p = 0) to +36 (p = 6), so the fan is
		// symmetric about the group's facing.
		for (int p = 0; p < 7; p++)
		{
			Transform pivot = Group(laserGroup, "LaserPivot", Vector3.zero, -36f + p * 12f);
			// A cylinder scaled 7 along its length is 14 units long, and centring it 7 units out
			// places one end at the pivot, so rotating the pivot sweeps the beam about its source.
			GameObject beam = Decor(pivot, "Laser", new Vector3(0f, 0f, -7f), new Vector3(0.012f, 7f, 0.012f), laserGlow, PrimitiveType.Cylinder, 0f, 90f, 0f);
			// Writing localPosition directly places the beam in the pivot's own space, so the
			// pivot's angle decides where the beam points.
			beam.transform.localPosition = new Vector3(0f, 0f, -7f);
			laserPivots.Add(pivot);
		}
		Decor(r, "LaserBox", new Vector3(-2f, 1.62f, 16.62f), new Vector3(0.2f, 0.12f, 0.2f), cBlack, PrimitiveType.Cube);
	}

	/// <summary>
	/// Builds a glass-door drinks fridge inside its own group, turned -90 degrees, at pos: a body
	/// with posts, feet and a lit header, a glowing back panel, four shelves of cans, and a
	/// chrome-framed glass door with handle.
	/// </summary>
	private void ClubBarFridge(Transform r, Vector3 pos)
	{
		Transform fridge = Group(r, "Fridge", pos, -90f);
		Material bodyMat = Mat(Rgb(26, 27, 31), null, 1f, 1f, 0f, null, 0.55f);
		Material linerMat = Mat(Rgb(205, 212, 218), null, 1f, 1f, 0f, null, 0.4f);
		Material glowMat = Mat(Rgb(200, 240, 255), null, 1f, 1f, 1.5f, null, 0.15f);
		Material rubberMat = Mat(Rgb(14, 14, 15), null, 1f, 1f, 0f, null, 0.2f);
		Material lidMat = Mat(Rgb(196, 198, 202), null, 1f, 1f, 0f, null, 0.85f);
		Block(fridge, "FridgeBody", new Vector3(0f, 0.93f, 0.06f), new Vector3(0.6f, 1.74f, 0.48f), bodyMat, PrimitiveType.Cube, 0f, 0f, 0f);
		foreach (float sx in new[] { -1f, 1f })
		{
			Decor(fridge, "FridgePost", new Vector3(sx * 0.275f, 0.95f, -0.24f), new Vector3(0.05f, 1.62f, 0.12f), bodyMat, PrimitiveType.Cube);
			foreach (float fz in new[] { -0.24f, 0.24f })
				Decor(fridge, "FridgeFoot", new Vector3(sx * 0.25f, 0.03f, fz), new Vector3(0.05f, 0.03f, 0.05f), cChrome, PrimitiveType.Cylinder);
		}
		Decor(fridge, "FridgeHeader", new Vector3(0f, 1.78f, -0.24f), new Vector3(0.6f, 0.04f, 0.12f), bodyMat, PrimitiveType.Cube);
		Decor(fridge, "FridgeHeaderLight", new Vector3(0f, 1.755f, -0.24f), new Vector3(0.48f, 0.008f, 0.06f), glowMat, PrimitiveType.Cube);
		Decor(fridge, "FridgePlinth", new Vector3(0f, 0.1f, -0.24f), new Vector3(0.6f, 0.08f, 0.12f), bodyMat, PrimitiveType.Cube);
		for (int i = 0; i < 6; i++)
			Decor(fridge, "FridgeVentSlat", new Vector3(-0.2f + i * 0.08f, 0.1f, -0.302f), new Vector3(0.05f, 0.045f, 0.004f), rubberMat, PrimitiveType.Cube);
		Decor(fridge, "FridgeInside", new Vector3(0f, 0.95f, -0.178f), new Vector3(0.5f, 1.6f, 0.005f), glowMat, PrimitiveType.Cube);
		// Liners at ±0.2485 with 0.003 thickness have inner faces at ±0.247, matching the
		// 0.494-wide shelf rails so the rails meet the side walls.
		foreach (float sx in new[] { -1f, 1f })
			Decor(fridge, "FridgeLiner", new Vector3(sx * 0.2485f, 0.95f, -0.24f), new Vector3(0.003f, 1.6f, 0.118f), linerMat, PrimitiveType.Cube);
		// The lathe profile gives a can of radius 0.03 and height 0.113, with a narrower shoulder
		// and rim at the top.
		Vector2[] canProfile =
		{
			new(0f, 0.003f), new(0.024f, 0.003f), new(0.027f, 0f), new(0.03f, 0.008f), new(0.03f, 0.098f),
			new(0.026f, 0.11f), new(0.0245f, 0.115f), new(0.023f, 0.113f), new(0f, 0.113f)
		};
		Material[] canMats =
		{
			Mat(Rgb(30, 160, 220), null, 1f, 1f, 0f, null, 0.8f),
			Mat(Rgb(240, 200, 40), null, 1f, 1f, 0f, null, 0.8f)
		};
		Material[] bandMats =
		{
			Mat(Rgb(245, 245, 240), null, 1f, 1f, 0f, null, 0.6f),
			Mat(Rgb(200, 40, 50), null, 1f, 1f, 0f, null, 0.6f)
		};
		// Shelves sit at y = 0.2, 0.6, 1.0 and 1.4, each holding five cans at x = -0.2 to 0.2 in
		// steps of 0.1.
		for (int shelf = 0; shelf < 4; shelf++)
		{
			float y = 0.2f + shelf * 0.4f;
			foreach (float rz in new[] { -0.27f, -0.21f })
				Decor(fridge, "FridgeShelfRail", new Vector3(0f, y, rz), new Vector3(0.494f, 0.006f, 0.006f), cChrome, PrimitiveType.Cube);
			for (int c = 0; c < 5; c++)
			{
				Vector3 at = new Vector3(-0.2f + c * 0.1f, y + 0.004f, -0.24f);
				// Indexing by (shelf + c) % 2 alternates colours in a checkerboard: shelf 0 starts
				// with the first colour and shelf 1 with the second.
				Lathe(fridge, "FridgeCan", at, canProfile, canMats[(shelf + c) % 2], 1f, 16);
				// The band's 0.0303 radius is just above the can's 0.03, so it shows over the body
				// from 0.035 to 0.065 up the can.
				Lathe(fridge, "FridgeCanBand", at + new Vector3(0f, 0.035f, 0f),
					new Vector2[] { new(0.0303f, 0f), new(0.0303f, 0.03f) }, bandMats[(shelf + c) % 2], 1f, 16);
				// The lid's 0.044 diameter (radius 0.022) fits inside the 0.023 rim and sits just
				// above the can's 0.113 top.
				Decor(fridge, "FridgeCanLid", at + new Vector3(0f, 0.1135f, 0f), new Vector3(0.044f, 0.0006f, 0.044f), lidMat, PrimitiveType.Cylinder);
				Decor(fridge, "FridgeCanPull", at + new Vector3(0f, 0.115f, -0.008f), new Vector3(0.008f, 0.0012f, 0.016f), lidMat, PrimitiveType.Cube);
			}
		}
		Decor(fridge, "FridgeGlass", new Vector3(0f, 0.95f, -0.306f), new Vector3(0.5f, 1.6f, 0.008f), cGlass, PrimitiveType.Cube);
		Decor(fridge, "FridgeGasket", new Vector3(0f, 0.95f, -0.3005f), new Vector3(0.515f, 1.615f, 0.002f), rubberMat, PrimitiveType.Cube);
		foreach (float s in new[] { -1f, 1f })
		{
			Decor(fridge, "FridgeDoorFrameSide", new Vector3(s * 0.258f, 0.95f, -0.308f), new Vector3(0.018f, 1.636f, 0.014f), cChrome, PrimitiveType.Cube);
			// With s = ±1 the bars land at 0.141 and 1.759, just outside the glass, which spans
			// 0.15 to 1.75. Hinges and handle standoffs are mirrored in the same way.
			Decor(fridge, "FridgeDoorFrameBar", new Vector3(0f, 0.95f + s * 0.809f, -0.308f), new Vector3(0.534f, 0.018f, 0.014f), cChrome, PrimitiveType.Cube);
			Decor(fridge, "FridgeHinge", new Vector3(-0.272f, 0.95f + s * 0.7f, -0.31f), new Vector3(0.016f, 0.03f, 0.016f), cChrome, PrimitiveType.Cylinder);
			Decor(fridge, "FridgeHandleStandoff", new Vector3(0.215f, 0.95f + s * 0.2f, -0.324f), new Vector3(0.012f, 0.012f, 0.022f), cChrome, PrimitiveType.Cube);
		}
		Decor(fridge, "FridgeHandle", new Vector3(0.215f, 0.95f, -0.34f), new Vector3(0.016f, 0.25f, 0.016f), cChrome, PrimitiveType.Cylinder);
	}

	/// <summary>
	/// Builds one media player in g's local space; side (0 or 1) changes only the jog ring colour
	/// and the pad brightness pattern.
	/// </summary>
	private void MediaPlayer(Transform g, int side)
	{
		Material bodyMat = Mat(Rgb(34, 34, 38), null, 1f, 1f, 0f, null, 0.5f);
		Material plateMat = Mat(Rgb(52, 52, 58), null, 1f, 1f, 0f, null, 0.6f);
		Material darkMat = Mat(Rgb(20, 20, 22), null, 1f, 1f, 0f, null, 0.2f);
		Decor(g, "CdjBody", new Vector3(0f, 0.04f, 0f), new Vector3(0.32f, 0.08f, 0.4f), bodyMat, PrimitiveType.Cube);
		Decor(g, "CdjPlate", new Vector3(0f, 0.082f, -0.02f), new Vector3(0.31f, 0.004f, 0.35f), plateMat, PrimitiveType.Cube);
		Decor(g, "CdjScreenHousing", new Vector3(0f, 0.11f, 0.16f), new Vector3(0.32f, 0.07f, 0.08f), bodyMat, PrimitiveType.Cube, 0f, 20f, 0f);
		Decor(g, "CdjScreen", new Vector3(0f, 0.12f, 0.118f), new Vector3(0.15f, 0.094f, 1f),
			Mat(Color.white, "club_cdj_screen.png", 1f, 1f, 1.4f, "club_cdj_screen.png", 0.15f), PrimitiveType.Quad, 0f, 32f, 0f);
		// The jog parts stack on one centre, each narrower and higher than the last (0.215, 0.2,
		// 0.185, 0.06), so every lower ring shows as a rim around the one above.
		Vector3 jog = new Vector3(0f, 0.086f, -0.05f);
		Decor(g, "CdjJogRing", jog, new Vector3(0.215f, 0.003f, 0.215f),
			Mat(side == 0 ? Rgb(40, 200, 255) : Rgb(255, 60, 170), null, 1f, 1f, 2.5f, null, 0.15f), PrimitiveType.Cylinder);
		Decor(g, "CdjJogEdge", jog + new Vector3(0f, 0.004f, 0f), new Vector3(0.2f, 0.006f, 0.2f), cChrome, PrimitiveType.Cylinder);
		Decor(g, "CdjJogPlatter", jog + new Vector3(0f, 0.008f, 0f), new Vector3(0.185f, 0.006f, 0.185f),
			Mat(Rgb(16, 16, 18), null, 1f, 1f, 0f, null, 0.85f), PrimitiveType.Cylinder);
		Decor(g, "CdjJogCenter", jog + new Vector3(0f, 0.0125f, 0f), new Vector3(0.06f, 0.003f, 0.06f),
			Mat(Rgb(20, 60, 120), null, 1f, 1f, 1.2f, null, 0.15f), PrimitiveType.Cylinder);
		Decor(g, "CdjJogMarker", jog + new Vector3(0.018f, 0.0145f, 0.005f), new Vector3(0.018f, 0.001f, 0.003f),
			Mat(Color.white, null, 1f, 1f, 2f, null, 0.15f), PrimitiveType.Cube, 30f, 0f, 0f);
		Decor(g, "CdjCue", new Vector3(-0.12f, 0.088f, -0.115f), new Vector3(0.036f, 0.008f, 0.036f),
			Mat(Rgb(255, 150, 30), null, 1f, 1f, 1.8f, null, 0.15f), PrimitiveType.Cylinder);
		Decor(g, "CdjPlay", new Vector3(-0.12f, 0.088f, -0.165f), new Vector3(0.036f, 0.008f, 0.036f),
			Mat(Rgb(60, 255, 90), null, 1f, 1f, 1.8f, null, 0.15f), PrimitiveType.Cylinder);
		Decor(g, "CdjPitchSlot", new Vector3(0.125f, 0.0845f, -0.06f), new Vector3(0.008f, 0.002f, 0.15f), darkMat, PrimitiveType.Cube);
		Decor(g, "CdjPitchCap", new Vector3(0.125f, 0.092f, -0.05f), new Vector3(0.03f, 0.014f, 0.016f), plateMat, PrimitiveType.Cube);
		Decor(g, "CdjPitchLed", new Vector3(0.105f, 0.085f, -0.06f), new Vector3(0.004f, 0.002f, 0.004f),
			Mat(Rgb(60, 255, 90), null, 1f, 1f, 2f, null, 0.15f), PrimitiveType.Cube);
		Color[] padColors =
		{
			Rgb(255, 40, 60), Rgb(255, 140, 20), Rgb(255, 230, 40), Rgb(60, 255, 90),
			Rgb(40, 220, 255), Rgb(60, 90, 255), Rgb(180, 60, 255), Rgb(255, 60, 200)
		};
		// Eight pads run from x = -0.105 to 0.105. Pads with (i + side) % 3 == 0 get 1.6 instead
		// of 0.4 in Mat's fifth argument: i = 0, 3, 6 for side 0 and i = 2, 5 for side 1.
		for (int i = 0; i < 8; i++)
			Decor(g, "CdjPad", new Vector3(-0.105f + i * 0.03f, 0.087f, 0.085f), new Vector3(0.024f, 0.006f, 0.018f),
				Mat(padColors[i] * 0.8f, null, 1f, 1f, (i + side) % 3 == 0 ? 1.6f : 0.4f, null, 0.15f), PrimitiveType.Cube);
		Decor(g, "CdjBrowse", new Vector3(0.125f, 0.094f, 0.06f), new Vector3(0.03f, 0.012f, 0.03f), cChrome, PrimitiveType.Cylinder);
		for (int i = 0; i < 4; i++)
			Decor(g, "CdjButton", new Vector3(-0.13f, 0.087f, 0.04f - i * 0.035f), new Vector3(0.022f, 0.005f, 0.014f), darkMat, PrimitiveType.Cube);
		Decor(g, "CdjUsbSlot", new Vector3(-0.13f, 0.12f, 0.13f), new Vector3(0.02f, 0.006f, 0.004f),
			Mat(Rgb(5, 5, 5), null, 1f, 1f, 0f, null, 0.15f), PrimitiveType.Cube, 0f, 20f, 0f);
		Decor(g, "CdjUsbStick", new Vector3(-0.13f, 0.124f, 0.115f), new Vector3(0.016f, 0.005f, 0.035f),
			Mat(Rgb(200, 40, 40), null, 1f, 1f, 0f, null, 0.6f), PrimitiveType.Cube, 0f, 20f, 0f);
		// One foot per corner, from all four sign pairs, placed just below the body.
		foreach (float sx in new[] { -1f, 1f })
			foreach (float sz in new[] { -1f, 1f })
				Decor(g, "CdjFoot", new Vector3(sx * 0.14f, -0.002f, sz * 0.18f), new Vector3(0.025f, 0.004f, 0.025f), darkMat, PrimitiveType.Cylinder);
	}

	/// <summary>
	/// Builds a four-channel mixer in g's local space, with per-channel knobs, level meters, faders
	/// and cue buttons, plus a crossfader and master section.
	/// </summary>
	private void DjMixer(Transform g)
	{
		Material bodyMat = Mat(Rgb(30, 30, 34), null, 1f, 1f, 0f, null, 0.5f);
		Material plateMat = Mat(Rgb(48, 48, 54), null, 1f, 1f, 0f, null, 0.65f);
		Material slotMat = Mat(Rgb(15, 15, 17), null, 1f, 1f, 0f, null, 0.2f);
		Material knobMat = Mat(Rgb(25, 25, 28), null, 1f, 1f, 0f, null, 0.4f);
		Material knobRedMat = Mat(Rgb(150, 30, 40), null, 1f, 1f, 0f, null, 0.4f);
		Material markMat = Mat(Color.white, null, 1f, 1f, 1f, null, 0.15f);
		Material vuGreen = Mat(Rgb(60, 255, 90), null, 1f, 1f, 2f, null, 0.15f);
		Material vuYellow = Mat(Rgb(255, 220, 40), null, 1f, 1f, 2f, null, 0.15f);
		Material vuRed = Mat(Rgb(255, 40, 40), null, 1f, 1f, 2f, null, 0.15f);
		Material vuOff = Mat(Rgb(25, 35, 25), null, 1f, 1f, 0f, null, 0.15f);
		Decor(g, "MixerBody", new Vector3(0f, 0.045f, 0f), new Vector3(0.34f, 0.09f, 0.4f), bodyMat, PrimitiveType.Cube);
		Decor(g, "MixerPlate", new Vector3(0f, 0.092f, 0f), new Vector3(0.33f, 0.004f, 0.39f), plateMat, PrimitiveType.Cube);
		// The fixed seed gives the same knob angles, meter levels and fader positions on every
		// build. Calls are drawn in a fixed order, so adding or moving an rng call shifts every
		// value after it.
		System.Random rng = new System.Random(7);
		for (int ch = 0; ch < 4; ch++)
		{
			// Channels sit at x = -0.12, -0.04, 0.04 and 0.12.
			float x = -0.12f + ch * 0.08f;
			for (int k = 0; k < 4; k++)
			{
				Vector3 knobPos = new Vector3(x, 0.1f, 0.16f - k * 0.045f);
				Decor(g, "MixerKnob", knobPos, new Vector3(0.024f, 0.008f, 0.024f), k == 0 ? knobRedMat : knobMat, PrimitiveType.Cylinder);
				// Each knob mark is turned by a random angle between -100 and 100 degrees, so the
				// knobs look set to different values.
				Decor(g, "MixerKnobMark", knobPos + new Vector3(0f, 0.009f, 0.006f), new Vector3(0.002f, 0.001f, 0.01f), markMat,
					PrimitiveType.Cube, (float)rng.NextDouble() * 200f - 100f, 0f, 0f);
			}
			// level is 5 to 8, the number of meter segments lit from the bottom.
			int level = 5 + rng.Next(4);
			// With level 7, segments 0 to 5 are green, segment 6 is yellow and segments 7 to 9 use
			// vuOff.
			for (int i = 0; i < 10; i++)
				Decor(g, "MixerVu", new Vector3(x + 0.03f, 0.0945f, -0.14f + i * 0.012f), new Vector3(0.008f, 0.002f, 0.007f),
					i >= level ? vuOff : i < 6 ? vuGreen : i < 8 ? vuYellow : vuRed, PrimitiveType.Cube);
			Decor(g, "MixerFaderSlot", new Vector3(x, 0.0945f, -0.08f), new Vector3(0.006f, 0.002f, 0.1f), slotMat, PrimitiveType.Cube);
			// The slot spans z -0.13 to -0.03, and the cap is placed between -0.1 and -0.04, so it
			// always stays within the slot.
			Decor(g, "MixerFaderCap", new Vector3(x, 0.1f, -0.1f + (float)rng.NextDouble() * 0.06f), new Vector3(0.024f, 0.012f, 0.014f),
				ch == 1 ? Mat(Rgb(200, 200, 205), null, 1f, 1f, 0f, null, 0.7f) : plateMat, PrimitiveType.Cube);
			// Channels 0 and 2 get 1.6 in Mat's fifth argument and channels 1 and 3 get 0.2, so
			// alternate cue buttons differ.
			Decor(g, "MixerCueButton", new Vector3(x, 0.096f, -0.015f), new Vector3(0.018f, 0.004f, 0.012f),
				Mat(Rgb(255, 150, 30), null, 1f, 1f, ch % 2 == 0 ? 1.6f : 0.2f, null, 0.15f), PrimitiveType.Cube);
		}
		Decor(g, "MixerXfaderSlot", new Vector3(0f, 0.0945f, -0.17f), new Vector3(0.15f, 0.002f, 0.006f), slotMat, PrimitiveType.Cube);
		Decor(g, "MixerXfaderCap", new Vector3(0.02f, 0.1f, -0.17f), new Vector3(0.016f, 0.014f, 0.026f),
			Mat(Rgb(200, 200, 205), null, 1f, 1f, 0f, null, 0.7f), PrimitiveType.Cube);
		Decor(g, "MixerMaster", new Vector3(0.15f, 0.1f, 0.16f), new Vector3(0.03f, 0.01f, 0.03f), cChrome, PrimitiveType.Cylinder);
		Decor(g, "MixerFxScreen", new Vector3(0.15f, 0.0945f, 0.08f), new Vector3(0.025f, 0.002f, 0.05f),
			Mat(Rgb(255, 120, 30), null, 1f, 1f, 1.4f, null, 0.15f), PrimitiveType.Cube);
		Decor(g, "MixerPhonesJack", new Vector3(-0.14f, 0.05f, -0.201f), new Vector3(0.012f, 0.004f, 0.012f), cChrome, PrimitiveType.Cylinder, 0f, 90f, 0f);
	}
}
