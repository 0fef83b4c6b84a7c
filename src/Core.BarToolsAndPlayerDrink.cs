/*
 * Builds the bar's small props (shaker, jigger, towel, pickles, pool balls, pendant lamps) from
 * Lathe and Decor primitives, and runs the player's drink loop. RegisterPlayerDrink adds a drink
 * to playerDrinks with a click zone. TakeDrink moves it into held, and UpdateHeldDrink turns a
 * mouse click into a timed sip. StartSip sets sipStart and sipLen. UpdateHeldDrink fires TakeSip
 * once at the halfway point and, at the end, calls FinishHeldDrink when no sips remain. The held,
 * sipStart, sipLen and sipApplied fields are shared across these methods, and sipStart below zero
 * means no sip is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Construction;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Parts are stacked by their offsets: the seam ring sits at 0.122, just above the
        /// 0.12-tall body. The cap starts at 0.124 and is 0.07 tall, so the top begins at 0.124 +
        /// 0.07 = 0.194.
        /// </summary>
        private void Shaker(Transform g)
        {
            Material chrome = Mat(Rgb(150, 155, 162), null, metal: 1.0f, smoothness: 0.88f);
            Lathe(g, "ShakerBody", Vector3.zero, new[] {
                new Vector2(0, 0), new Vector2(0.034f, 0), new Vector2(0.036f, 0.004f),
                new Vector2(0.042f, 0.12f), new Vector2(0, 0.12f)
            }, chrome);
            Decor(g, "ShakerSeam", new Vector3(0, 0.122f, 0), new Vector3(0.088f, 0.004f, 0.088f),
                  Mat(Rgb(110, 114, 120), null, metal: 1.0f, smoothness: 0.8f), PrimitiveType.Cylinder);
            Lathe(g, "ShakerCap", new Vector3(0, 0.124f, 0), new[] {
                new Vector2(0, 0), new Vector2(0.043f, 0), new Vector2(0.04f, 0.01f),
                new Vector2(0.026f, 0.05f), new Vector2(0.016f, 0.07f), new Vector2(0, 0.07f)
            }, chrome);
            Lathe(g, "ShakerTop", new Vector3(0, 0.194f, 0), new[] {
                new Vector2(0, 0), new Vector2(0.018f, 0), new Vector2(0.018f, 0.022f),
                new Vector2(0.014f, 0.026f), new Vector2(0, 0.026f)
            }, Mat(Rgb(120, 124, 130), null, metal: 1.0f, smoothness: 0.85f));
        }

        /// <summary>
        /// Places two chrome cups at p. The big cup starts 0.03 up, exactly the small cup's profile
        /// height, and the thin waist ring hides the join at that height.
        /// </summary>
        private void Jigger(Transform r, Vector3 p)
        {
            Material chrome = Mat(Rgb(150, 155, 162), null, metal: 1.0f, smoothness: 0.88f);
            Lathe(r, "JiggerSmall", p, new[] {
                new Vector2(0, 0), new Vector2(0.021f, 0), new Vector2(0.019f, 0.002f),
                new Vector2(0.008f, 0.03f), new Vector2(0, 0.03f)
            }, chrome);
            Lathe(r, "JiggerBig", p + new Vector3(0, 0.03f, 0), new[] {
                new Vector2(0, 0), new Vector2(0.008f, 0), new Vector2(0.024f, 0.042f),
                new Vector2(0.025f, 0.045f), new Vector2(0.021f, 0.045f),
                new Vector2(0.008f, 0.006f), new Vector2(0, 0.006f)
            }, chrome);
            Decor(r, "JiggerWaist", p + new Vector3(0, 0.03f, 0), new Vector3(0.019f, 0.003f, 0.019f),
                  Mat(Rgb(110, 114, 120), null, metal: 1.0f, smoothness: 0.8f), PrimitiveType.Cylinder);
        }

        /// <summary>
        /// Draws a folded towel as two cloth slabs, the upper one shifted and turned 3 degrees. The
        /// two stripes use the same 3-degree turn so they stay on the upper slab. Nine fringe
        /// strands are spaced 0.012 apart, from -0.048 to 0.048, along the x = 0.09 edge.
        /// </summary>
        private void BarTowel(Transform r, Vector3 p, float yaw)
        {
            Transform t = Group(r, "BarTowel", p, yaw);
            Material cloth = Mat(Rgb(232, 230, 220), null, smoothness: 0.02f);
            Material stripeM = Mat(Rgb(190, 35, 40), null, smoothness: 0.02f);
            Decor(t, "TowelBottom", new Vector3(0, 0.004f, 0), new Vector3(0.17f, 0.008f, 0.11f), cloth, PrimitiveType.Cube);
            Decor(t, "TowelTop", new Vector3(-0.012f, 0.0115f, 0.004f), new Vector3(0.15f, 0.007f, 0.105f), cloth, PrimitiveType.Cube, rotY: 3);
            foreach (float sz in new[] { -0.055f, 0.045f })
                Decor(t, "TowelStripe", new Vector3(sz, 0.0153f, 0.004f), new Vector3(0.012f, 0.001f, 0.105f), stripeM, PrimitiveType.Cube, rotY: 3);
            for (int i = 0; i < 9; i++)
                Decor(t, "TowelFringe", new Vector3(0.09f, 0.004f, -0.048f + i * 0.012f), new Vector3(0.014f, 0.003f, 0.003f), cloth, PrimitiveType.Cube);
        }

        private void Pickle(Transform r, Vector3 p, float yaw)
        {
            Transform t = Group(r, "Pickle", p, yaw);
            // Replaces the rotation set by Group, adding a 90 degree turn about X before the yaw
            // so the lathe's vertical profile lies on its side.
            t.localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f);
            Material skin = Mat(Rgb(78, 104, 38), null, smoothness: 0.75f);
            Material groove = Mat(Rgb(48, 68, 22), null, smoothness: 0.6f);
            Material mote = Mat(Rgb(118, 140, 60), null, smoothness: 0.75f);
            Lathe(t, "PickleBody", new Vector3(0, -0.034f, 0), new[] {
                new Vector2(0f, 0f), new Vector2(0.006f, 0.002f), new Vector2(0.01f, 0.008f),
                new Vector2(0.0125f, 0.02f), new Vector2(0.0128f, 0.036f), new Vector2(0.0122f, 0.05f),
                new Vector2(0.0098f, 0.062f), new Vector2(0.0055f, 0.068f), new Vector2(0f, 0.07f)
            }, skin, segments: 14);
            // Four streaks sit at quarter turns offset by 0.4 rad on a 0.0118 radius and alternate
            // between light and dark material.
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI / 2 + 0.4f;
                Decor(t, "PickleStreak", new Vector3(Mathf.Cos(a) * 0.0118f, 0.001f, Mathf.Sin(a) * 0.0118f),
                      new Vector3(0.004f, 0.026f, 0.004f), i % 2 == 0 ? mote : groove, PrimitiveType.Sphere);
            }
            // The seed comes from the yaw, so a pickle placed with the same yaw always gets the
            // same warts; yaw 35 gives seed 350.
            var rng = new System.Random((int)(yaw * 10));
            for (int i = 0; i < 22; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float h = Mathf.Lerp(-0.026f, 0.026f, (float)rng.NextDouble());
                // Pulls warts inward toward the ends so they follow the tapering body. At h = 0
                // the radius is 0.0126. At h = 0.026, (0.026/0.036)^4 ≈ 0.272, so the radius is
                // about 0.0092.
                float env = 0.0126f * (1f - Mathf.Pow(Mathf.Abs(h) / 0.036f, 4f));
                Decor(t, "PickleWart", new Vector3(Mathf.Cos(a) * env, h, Mathf.Sin(a) * env),
                      Vector3.one * (0.0022f + (float)rng.NextDouble() * 0.0016f), groove, PrimitiveType.Sphere);
            }
            Decor(t, "PickleStem", new Vector3(0, 0.037f, 0), new Vector3(0.004f, 0.003f, 0.004f),
                  Mat(Rgb(120, 110, 60), null, smoothness: 0.3f), PrimitiveType.Cylinder);
            Decor(t, "PickleBlossomEnd", new Vector3(0, -0.034f, 0), Vector3.one * 0.006f,
                  Mat(Rgb(90, 80, 40), null, smoothness: 0.4f), PrimitiveType.Sphere);
        }

        private void PickleSlice(Transform r, Vector3 p, float tilt)
        {
            // Group gets yaw tilt*7, and the next line then also tilts the slice by tilt about X.
            Transform t = Group(r, "PickleSlice", p, tilt * 7);
            t.localRotation = Quaternion.Euler(tilt, tilt * 7f, 0f);
            Decor(t, "SliceRind", Vector3.zero, new Vector3(0.026f, 0.0025f, 0.026f),
                  Mat(Rgb(60, 90, 30), null, smoothness: 0.5f), PrimitiveType.Cylinder);
            Decor(t, "SliceFlesh", Vector3.zero, new Vector3(0.022f, 0.0028f, 0.022f),
                  Mat(Rgb(185, 195, 110), null, smoothness: 0.6f), PrimitiveType.Cylinder);
            Material seed = Mat(Rgb(235, 230, 190), null, smoothness: 0.4f);
            // Six seeds sit at 60 degree steps on a 0.005 radius ring, each turned to face along
            // its own angle.
            for (int i = 0; i < 6; i++)
            {
                float a = i * (360f / 6f) * Mathf.Deg2Rad;
                Decor(t, "SliceSeed", new Vector3(Mathf.Cos(a) * 0.005f, 0.003f, Mathf.Sin(a) * 0.005f),
                      new Vector3(0.0025f, 0.001f, 0.0018f), seed, PrimitiveType.Sphere, rotY: i * 60f);
            }
        }

        /// <summary>
        /// Ball 0 gets a plain off-white material. Any other number gets a white material with the
        /// texture budsbar_ball_{number}.png. The diameter is twice BallR, and all three trailing
        /// angles come from spin, so each spin value gives a different orientation of the printed
        /// face.
        /// </summary>
        private GameObject PoolBall(Transform r, Vector3 p, int number, float spin)
        {
            Material mat = number == 0
                ? Mat(Rgb(248, 246, 238), null, smoothness: 0.92f)
                : Mat(Color.white, $"budsbar_ball_{number}.png", smoothness: 0.92f);
            return Decor(r, "PoolBall", p, Vector3.one * BallR * 2f, mat, PrimitiveType.Sphere,
                         spin * 0.25f - 60f, spin, spin * 0.5f);
        }

        /// <summary>
        /// Hangs three pendants along x = 1.25 and two along x = -1.75, then adds five point
        /// lights, one of them red at StarZ.
        /// </summary>
        private void BuildBarLights(Transform r)
        {
            foreach (float bz in new[] { 2.5f, 3.75f, 5f }) Pendant(r, new Vector3(1.25f, 0, bz));
            foreach (float bz in new[] { 2.6f, 5f }) Pendant(r, new Vector3(-1.75f, 0, bz));
            PointLight(r, new Vector3(1.1f, 2.6f, 3.75f), new Color(1f, 0.78f, 0.5f), 5.5f, 1.30f);
            PointLight(r, new Vector3(-1.6f, 2.5f, 3.8f), new Color(1f, 0.75f, 0.5f), 5.0f, 1.00f);
            PointLight(r, new Vector3(-0.95f, 2.1f, 7.05f), new Color(1f, 0.85f, 0.6f), 3.5f, 1.10f);
            PointLight(r, new Vector3(2.4f, 2.9f, StarZ), new Color(1f, 0.15f, 0.15f), 3.0f, 0.90f);
            PointLight(r, new Vector3(0, 2.8f, 1f), new Color(1f, 0.8f, 0.6f), 4f, 0.6f);
        }

        /// <summary>
        /// The cord, shade, shade top and bulb are stacked downward from 3.25 to 2.76 above pos, so
        /// the bulb hangs just below the shade.
        /// </summary>
        private void Pendant(Transform r, Vector3 pos)
        {
            Decor(r, "PendantCord", pos + new Vector3(0, 3.25f, 0), new Vector3(0.012f, 0.35f, 0.012f), bBlack, PrimitiveType.Cylinder);
            Decor(r, "PendantShade", pos + new Vector3(0, 2.85f, 0), new Vector3(0.32f, 0.08f, 0.32f), bBrass, PrimitiveType.Cylinder);
            Decor(r, "PendantShadeTop", pos + new Vector3(0, 2.92f, 0), new Vector3(0.14f, 0.06f, 0.14f), bBrass, PrimitiveType.Sphere);
            Decor(r, "PendantBulb", pos + new Vector3(0, 2.76f, 0), Vector3.one * 0.09f, bWarmBulb, PrimitiveType.Sphere);
        }

        /// <summary>
        /// Builds the hand once and caches it in fpHand, then reparents it to whichever glass is
        /// passed. h is the glass height, and show = false only deactivates the hand.
        /// </summary>
        void FirstPersonHand(Transform glass, float h, bool show)
        {
            if (!show) { if (fpHand != null && fpHand.gameObject.activeSelf) fpHand.gameObject.SetActive(false); return; }
            if (fpHand == null)
            {
                Color skin = Rgb(222, 170, 138);
                // Reads the avatar's skin tone by reflection. Any failure, or a fully transparent
                // tone, keeps the fixed fallback colour.
                try
                {
                    object look;
                    Color tone;
                    if (Player.Local != null && Player.Local.Avatar != null
                        && Compat.TryGet<object>(Player.Local.Avatar, "Appearance", out look) && look != null
                        && Compat.TryGet<Color>(look, "PrimarySkinTone", out tone) && tone.a > 0f)
                        skin = tone;
                }
                catch { }
                Material hm = Mat(skin, null, smoothness: 0.25f);
                fpHand = new GameObject("FirstPersonHand").transform;
                Decor(fpHand, "Palm", new Vector3(0.054f, 0, 0), new Vector3(0.026f, 0.085f, 0.08f), hm, PrimitiveType.Cube, 0f, 0f, -6f);
                for (int i = 0; i < 4; i++)
                {
                    // The outer fingers (i = 0 and 3) are 0.06 long and the middle two 0.07, with
                    // rows stepping 0.022 downward from 0.030.
                    float fy = 0.030f - i * 0.022f, len = i == 0 || i == 3 ? 0.06f : 0.07f;
                    Decor(fpHand, "Finger", new Vector3(0.010f, fy, 0.05f), new Vector3(0.018f, len / 2f, 0.018f), hm, PrimitiveType.Capsule, 0f, 0f, 90f);
                    Decor(fpHand, "Fingertip", new Vector3(-0.0252f, fy, 0.0294f), new Vector3(0.017f, 0.017f, 0.017f), hm, PrimitiveType.Sphere);
                }
                Decor(fpHand, "Thumb", new Vector3(0.015f, 0.025f, -0.048f), new Vector3(0.02f, 0.03f, 0.02f), hm, PrimitiveType.Capsule, 0f, 0f, 65f);
                Decor(fpHand, "Wrist", new Vector3(0.102f, -0.070f, -0.02f), new Vector3(0.05f, 0.09f, 0.05f), hm, PrimitiveType.Capsule, 0f, 0f, 35f);
                // Strips every collider and turns off shadows, so the hand adds only visuals and
                // casts no shadow.
                foreach (var c in fpHand.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
                foreach (var rr in fpHand.GetComponentsInChildren<Renderer>(true))
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The width fit runs only when the glass changes. It takes the widest of the glass's
            // renderers, skipping the hand's own, and clamps the radius to 0.03–0.075. For
            // example, a 0.06 extent scales the hand's x and z by 0.06/0.042 ≈ 1.43.
            if (fpHand.parent != glass)
            {
                fpHand.SetParent(glass, false);
                float fitR = 0.042f;
                foreach (var r2 in glass.GetComponentsInChildren<Renderer>())
                    if (!r2.transform.IsChildOf(fpHand)) fitR = Mathf.Max(fitR, Mathf.Min(r2.bounds.extents.x, r2.bounds.extents.z));
                fitR = Mathf.Clamp(fitR, 0.03f, 0.075f);
                fpHand.localScale = new Vector3(fitR / 0.042f, 1f, fitR / 0.042f);
            }
            // Grips 42% of the way up the glass. A Rocks glass (h 0.09) puts the hand at about
            // 0.038.
            fpHand.localPosition = new Vector3(0f, h * 0.42f, 0f);
            fpHand.localRotation = Quaternion.identity;
            if (!fpHand.gameObject.activeSelf) fpHand.gameObject.SetActive(true);
        }

        // ---------- drinks ----------

        static int SipsFor(DrinkDef d)
        {
            // Sip count per glass: a shot takes 1 sip, a sake cup 2, a highball 4, a mug 5 and
            // every other glass 3.
            switch (d.glass)
            {
                case GlassType.Shot: return 1;
                case GlassType.SakeCup: return 2;
                case GlassType.Mug: return 5;
                case GlassType.Highball: return 4;
                default: return 3;
            }
        }

        /// <summary>
        /// Martini and any unlisted glass return 0.16. Callers use this as the h passed to
        /// FirstPersonHand.
        /// </summary>
        static float GlassHeight(GlassType g)
        {
            switch (g)
            {
                case GlassType.Mug: return 0.15f;
                case GlassType.Martini: return 0.16f;
                case GlassType.Coupe: return 0.14f;
                case GlassType.Rocks: return 0.09f;
                case GlassType.SakeCup: return 0.04f;
                case GlassType.Shot: return 0.062f;
                default: return 0.16f;
            }
        }

        /// <summary>
        /// Looks up the child objects named Level and Garnish by name, so either may be null. The
        /// tall flag chooses how TakeSip shrinks the liquid.
        /// </summary>
        void RegisterPlayerDrink(Transform drink, DrinkDef d)
        {
            Transform garnish = drink.Find("Garnish");
            PlayerDrink p = new PlayerDrink
            {
                go = drink.gameObject,
                def = d,
                level = drink.Find("Level"),
                garnish = garnish != null ? garnish.gameObject : null,
                sipsTotal = SipsFor(d),
                tall = d.glass == GlassType.Highball || d.glass == GlassType.Rocks || d.glass == GlassType.Mug
                       || d.glass == GlassType.SakeCup || d.glass == GlassType.Shot
            };
            p.sipsLeft = p.sipsTotal;
            playerDrinks.Add(p);
            // The click zone refuses with "Your hands are full" while a drink or the mic is held.
            // TakeDrink checks the same condition again.
            ClickZone(drink, "DrinkZone", new Vector3(0f, 0.08f, 0f), new Vector3(0.14f, 0.2f, 0.14f), "Take drink",
                      () => TakeDrink(p), () => held != null || micHeld ? "Your hands are full" : null, 3.5f, true, null);
        }

        void TakeDrink(PlayerDrink p)
        {
            // Unlinks the drink from barDrinks and servedDrink and destroys its click zone, so it
            // cannot be taken again once held.
            if (p == null || p.go == null || held != null || micHeld) return;
            for (int i = 0; i < barDrinks.Length; i++)
                if (barDrinks[i] != null && barDrinks[i].gameObject == p.go) barDrinks[i] = null;
            if (servedDrink == p.go) servedDrink = null;
            Transform zone = p.go.transform.Find("DrinkZone");
            if (zone != null) Object.Destroy(zone.gameObject);
            playerDrinks.Remove(p);
            held = p;
            sipStart = -1f;
            // If a cigarette is already held, the drink goes to the left hand.
            drinkLeft = cig != null;
        }

        bool DrinkInLeftHand() => held != null && drinkLeft && cig != null;
        bool CigInLeftHand() => cig != null && cigLeft && held != null;
        /// <summary>
        /// The left hand uses mouse button 2 (middle) and the right hand button 1 (right), so a
        /// drink and a cigarette get separate buttons.
        /// </summary>
        int DrinkButton() => DrinkInLeftHand() ? 2 : 1;
        int CigButton() => CigInLeftHand() ? 2 : 1;
        Transform PlayerLeftHandPoint()
        {
            Player p = Player.Local;
            Il2CppScheduleOne.AvatarFramework.Avatar av = p != null ? p.Avatar : null;
            if (av == null) return null;
            Transform point;
            // Uses the avatar's alignment point when reflection finds one, otherwise the humanoid
            // left-hand bone. Returns null if neither exists.
            if (Compat.TryGet<Transform>(av, "LeftHandAlignmentPoint", out point) && point != null) return point;
            Animator an = av.GetComponentInChildren<Animator>(true);
            return an != null && an.isHuman ? an.GetBoneTransform(HumanBodyBones.LeftHand) : null;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt on destroyed drinks does not skip entries. Drinks
        /// more than 1.6 above or below are ignored. Distance is measured on the horizontal plane
        /// only and must be strictly below maxDistance.
        /// </summary>
        PlayerDrink NearestPlayerDrink(float maxDistance)
        {
            if (!PlayerSingleton<PlayerMovement>.InstanceExists) return null;
            Vector3 me = PlayerSingleton<PlayerMovement>.Instance.transform.position;
            PlayerDrink best = null;
            float bestDist = maxDistance;
            for (int i = playerDrinks.Count - 1; i >= 0; i--)
            {
                PlayerDrink pd = playerDrinks[i];
                if (pd.go == null) { playerDrinks.RemoveAt(i); continue; }
                Vector3 d = pd.go.transform.position - me;
                if (Mathf.Abs(d.y) > 1.6f) continue;
                d.y = 0f;
                if (d.magnitude < bestDist) { bestDist = d.magnitude; best = pd; }
            }
            return best;
        }

        void UpdateHeldDrink()
        {
            // Drinks can be held only in these two venues. Anywhere else a held drink is
            // destroyed.
            bool canHold = current != null && (current.GameName == "Bud's Bar" || current.GameName == "Nightclub");
            if (!canHold) { if (held != null) DropHeldDrink(); return; }

            // Clears a held drink whose object was destroyed elsewhere.
            if (held != null && held.go == null) { held = null; EndDrinkArm(); sipStart = -1f; }

            bool clicked = openUi == null && !micHeld && !GameInput.IsTyping
                           && Input.GetMouseButtonDown(held != null ? DrinkButton() : 1);
            // Clicks during a running sip are ignored. With empty hands and no cigarette, a click
            // grabs the nearest drink within 1.5 and starts sipping at once.
            if (clicked && sipStart < 0f)
            {
                if (held == null && cig == null)
                {
                    PlayerDrink pd = NearestPlayerDrink(1.5f);
                    if (pd != null) { TakeDrink(pd); StartSip(); }
                }
                else if (held != null) StartSip();
            }
            if (sipStart < 0f || held == null) return;

            float f = (Time.time - sipStart) / sipLen;
            // Applies the sip only once per sip, when the sip is halfway through.
            if (!sipApplied && f >= 0.5f) { sipApplied = true; TakeSip(); }
            if (f >= 1f)
            {
                sipStart = -1f;
                EndDrinkArm();
                if (held != null && held.sipsLeft <= 0) FinishHeldDrink();
            }
        }

        void StartSip()
        {
            if (held == null) return;
            // Uses the animation clip only when the tuning flag is on and the player body is seen.
            // Its length is divided by the speed tuning, floored at 0.2. A 2 s clip at speed 1.25
            // lasts 1.6 s.
            MxClip clip = Tune("drink.mixamo", 1f) > 0.5f && PlayerBodySeen() ? DrinkClip() : null;
            sipLen = clip != null ? clip.Length / Mathf.Max(0.2f, Tune("drink.mx_player_speed", 1f)) : SipSeconds;
            // A shot without a clip starts 0.33 s into the sip, which shortens it.
            sipStart = Time.time - (held.def.glass == GlassType.Shot && clip == null ? 0.33f : 0f);
            sipApplied = false;
        }

        void TakeSip()
        {
            if (held == null) return;
            // The first sip hides the foam, ice and passion garnish children.
            bool first = held.sipsLeft == held.sipsTotal;
            held.sipsLeft--;
            // Tall glasses scale only the level's height. Others scale all three axes by the cube
            // root of the remaining fraction, so the volume follows it: half left gives a scale of
            // about 0.794.
            float frac = Mathf.Clamp01((float)held.sipsLeft / held.sipsTotal);
            if (held.level != null)
            {
                if (frac <= 0f) held.level.gameObject.SetActive(false);
                else held.level.localScale = held.tall ? new Vector3(1f, frac, 1f) : Vector3.one * Mathf.Pow(frac, 1f/3f);
            }
            if (first && held.garnish != null)
                for (int i = 0; i < held.garnish.transform.childCount; i++)
                {
                    GameObject c = held.garnish.transform.GetChild(i).gameObject;
                    if (c.name.StartsWith("MugFoam") || c.name.StartsWith("Ice") || c.name.StartsWith("Passion")) c.SetActive(false);
                }
            // Each sip adds the drink's alcohol divided by its total sip count.
            if (Player.Local != null) AddDrunk(Player.Local.Avatar, held.def.alcohol / held.sipsTotal, 1.5f);
        }

        void FinishHeldDrink()
        {
            if (playerHoldOn) PlayerHold(false);
            if (held != null && held.go != null) Object.Destroy(held.go);
            held = null;
            // When Bud is present, there is a 50% chance he remarks on the empty glass, and his
            // next line is pushed 12 s out.
            if (bartenderSpeech != null && current != null && current.GameName == "Bud's Bar" && Random.value < 0.5f)
            {
                Say(bartenderSpeech, "Bud: \"" + BudEmptyGlass[Random.Range(0, BudEmptyGlass.Length)] + "\"", 4f);
                bartenderNextLine = Time.time + 12f;
            }
        }

        /// <summary>
        /// Unlike FinishHeldDrink, this also cancels any running sip and ends the arm pose, because
        /// it can be called in the middle of a sip.
        /// </summary>
        void DropHeldDrink()
        {
            if (playerHoldOn) PlayerHold(false);
            if (held != null && held.go != null) Object.Destroy(held.go);
            held = null;
            sipStart = -1f;
            EndDrinkArm();
        }

        /// <summary>
        /// Ramps from 0 to 1 over the first 30% of the sip, holds, then falls over the last 28%,
        /// with smoothstep easing. At u = 0.15, env is 0.5 and the weight is 0.5·0.5·2 = 0.5.
        /// </summary>
        float SipWeight()
        {
            if (sipStart < 0f) return 0f;
            float u = Mathf.Clamp01((Time.time - sipStart) / sipLen);
            float env = u < 0.30f ? u / 0.30f : u > 0.72f ? (1f - u) / 0.28f : 1f;
            return env * env * (3f - 2f * env);
        }
    }
}
