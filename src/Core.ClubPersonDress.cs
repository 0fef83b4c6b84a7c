/*
 * Builds nightclub crowd members by copying the look of existing NPC avatars and dressing the
 * copies for a style. AddClubPerson picks a source NPC in rotating order from clubLookSources and
 * clones its avatar. It records the humanoid bones with their rest rotations, finds hand and
 * speech points, then calls DressForClub and adds the result to clubPeople and assignQueue.
 * DressForClub removes LOD switching, then keeps the look, keeps the town look, or recolors it in
 * a palette, hiding workwear and adding pieces through AddGarment. The fields dressingRole and
 * lastDressPupils carry values between AddClubPerson and DressForClub around that call.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Returns null when there are no sources, no usable look, the clone fails, or every retry
        /// fails; otherwise returns the registered ClubPerson. retry counts from 0, and a value of
        /// 3 stops the recursion, so there are at most four attempts.
        /// </summary>
        private ClubPerson AddClubPerson(Transform parent, string role, Vector3 pos, float yaw, float minLevel,
            string style, float weight, float scale = 1f, NPC forced = null, int retry = 0)
        {
            // An empty source list returns at once, which also keeps the modulo below from
            // dividing by zero.
            if (clubLookSources.Count == 0) return null;
            // A forced NPC skips both search loops because they stop as soon as look is set; none
            // of the filters below are applied to it.
            NPC look = forced;
            // First pass: at most Count candidates, read through the shared cursor clubLookNext so
            // successive calls rotate through the sources. With 5 sources and the cursor at 7, the
            // search starts at index 2.
            for (var t = 0; t < clubLookSources.Count && look == null; t++)
            {
                NPC cand = clubLookSources[clubLookNext % clubLookSources.Count];
                clubLookNext++;
                if (cand != null && SafeFirstName(cand) == "Walter") continue;
                // Sources already used are skipped except on the last try of the pass, so when all
                // are used the last candidate can still be picked if painted.
                if (cand != null && clubUsedSources.Contains(cand) && t < clubLookSources.Count - 1) continue;
                // In this pass only avatars accepted by IsPainted qualify.
                if (cand != null && cand.Avatar != null && IsPainted(cand.Avatar)) look = cand;
            }

            // Second pass, reached only when the first found nothing: it drops the painted and
            // reuse rules and takes any avatar except the excluded first name.
            if (look == null)
                for (var t = 0; t < clubLookSources.Count && look == null; t++)
                {
                    // The cursor keeps advancing here too, so later calls don't restart at the
                    // same index.
                    NPC c = clubLookSources[clubLookNext++ % clubLookSources.Count];
                    if (c != null && c.Avatar != null && SafeFirstName(c) != "Walter")
                        look = c;
                }

            if (look == null) return null;

            GameObject clone = null;
            // An exception while cloning is logged and treated like a null clone.
            try { clone = CloneAvatarLook(look.Avatar, parent, pos, yaw); }
            catch (Exception e) { LoggerInstance.Warning("Nightclub: couldn't copy " + SafeFirstName(look) + ": " + e.Message); }
            if (clone == null) return null;

            // holder is the clone's parent, so the clone is expected to sit under its own holder
            // object; lookRest keeps the clone's starting local position.
            var cp = new ClubPerson
                { role = role, sourceName = SafeFirstName(look), holder = clone.transform.parent, look = clone.transform,
                    minLevel = minLevel, basePos = pos, lookRest = clone.transform.localPosition,
                    source = look, style = style, weight = weight };
            // The source is marked used before the animator check; the failure branch below
            // removes it again.
            clubUsedSources.Add(look);
            cp.holder.name = "ClubPerson_" + role;
            // Scale goes on the holder, so the clone and the speech point added later both scale
            // with it.
            if (scale != 1f) cp.holder.localScale = Vector3.one * scale;
            cp.an = null;
            // Inactive children are searched too; the first Animator that has an avatar and is
            // humanoid is taken.
            var ans = clone.GetComponentsInChildren<Animator>(true);
            foreach (Animator a in ans)
                if (a != null && a.avatar != null && a.isHuman)
                {
                    cp.an = a;
                    break;
                }

            // A hips bone is required. On failure the copy is destroyed and the source is dropped
            // from both lists, so a retry can't pick it again. The retry passes a null forced NPC,
            // so it always searches again.
            if (cp.an == null || cp.an.GetBoneTransform(HumanBodyBones.Hips) == null)
            {
                LoggerInstance.Warning("Nightclub: the copy of " + cp.sourceName + " (" + role +
                                       ") can't be animated - another look instead.");
                UnityEngine.Object.Destroy(cp.holder.gameObject);
                clubLookSources.Remove(look);
                clubUsedSources.Remove(look);
                return retry < 3 ? AddClubPerson(parent, role, pos, yaw, minLevel, style, weight, scale, null, retry + 1) : null;
            }

            if (cp.an != null)
            {
                // AlwaysAnimate keeps the animator updating when the person is off screen.
                cp.an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                if (cp.an.isHuman)
                {
                    cp.hips = cp.an.GetBoneTransform(HumanBodyBones.Hips);
                    cp.spine = cp.an.GetBoneTransform(HumanBodyBones.Spine);
                    // UpperChest is optional in a Unity humanoid rig, so Chest is used when it is
                    // missing.
                    cp.chest = cp.an.GetBoneTransform(HumanBodyBones.UpperChest);
                    if (cp.chest == null) cp.chest = cp.an.GetBoneTransform(HumanBodyBones.Chest);
                    cp.head = cp.an.GetBoneTransform(HumanBodyBones.Head);
                    cp.lUp = cp.an.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                    cp.lLow = cp.an.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                    cp.lHand = cp.an.GetBoneTransform(HumanBodyBones.LeftHand);
                    cp.rUp = cp.an.GetBoneTransform(HumanBodyBones.RightUpperArm);
                    cp.rLow = cp.an.GetBoneTransform(HumanBodyBones.RightLowerArm);
                    cp.rHand = cp.an.GetBoneTransform(HumanBodyBones.RightHand);
                    cp.lThigh = cp.an.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                    cp.lCalf = cp.an.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                    cp.lFoot = cp.an.GetBoneTransform(HumanBodyBones.LeftFoot);
                    cp.rThigh = cp.an.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                    cp.rCalf = cp.an.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                    cp.rFoot = cp.an.GetBoneTransform(HumanBodyBones.RightFoot);
                    // Fixed order of 16 bones; rest and written use the same indices. Entries can
                    // be null for bones the rig lacks.
                    cp.bones = new[]
                    {
                        cp.hips, cp.spine, cp.chest, cp.head,
                        cp.lUp, cp.lLow, cp.lHand, cp.rUp, cp.rLow, cp.rHand,
                        cp.lThigh, cp.lCalf, cp.lFoot, cp.rThigh, cp.rCalf, cp.rFoot,
                    };
                    // A null bone leaves its rest and written slots at the default all-zero
                    // quaternion.
                    cp.rest = new Quaternion[cp.bones.Length];
                    cp.written = new Quaternion[cp.bones.Length];
                    for (var bi = 0; bi < cp.bones.Length; bi++)
                        if (cp.bones[bi] != null)
                        {
                            cp.rest[bi] = cp.bones[bi].localRotation;
                            // written starts equal to the rest pose.
                            cp.written[bi] = cp.rest[bi];
                        }
                }
            }

            // When the source avatar exposes a right-hand alignment point, the same relative path
            // is looked up under the clone. A missing path gives null, and the right hand bone is
            // used instead.
            if (Compat.TryGet<Transform>(look.Avatar, "RightHandAlignmentPoint", out Transform hp) &&
                hp != null)
                cp.handPoint = clone.transform.Find(RelativePath(look.Avatar.transform, hp));
            if (cp.handPoint == null) cp.handPoint = cp.rHand;
            if (Compat.TryGet<Transform>(look.Avatar, "LeftHandAlignmentPoint", out Transform clhp) &&
                clhp != null)
                cp.lHandPoint = clone.transform.Find(RelativePath(look.Avatar.transform, clhp));
            if (cp.lHandPoint == null) cp.lHandPoint = cp.lHand;

            // The speech point is a child of the holder, 2.1 units above its origin in the
            // holder's local space.
            cp.speech = new GameObject("SpeechPoint").transform;
            cp.speech.SetParent(cp.holder, false);
            cp.speech.localPosition = new Vector3(0f, 2.1f, 0f);
            // The first spoken line is scheduled 4 to 25 seconds from now.
            cp.nextLine = Time.time + Random.Range(4f, 25f);

            // DressForClub reads dressingRole and sets lastDressPupils. Resetting it here stops a
            // failed dressing from reusing the previous person's value.
            dressingRole = role;
            lastDressPupils = false;
            // The seed depends only on crowd size: the third person (Count 2) gets 2*31+7 = 69. A
            // dressing failure is logged, and the person is still kept.
            try { DressForClub(look.Avatar, clone, style, weight, clubPeople.Count * 31 + 7); }
            catch (Exception d) { LoggerInstance.Warning("Nightclub: dressing " + cp.sourceName + " failed: " + d.Message); }
            // Dilated pupils are only ever applied to roles other than bouncer, cloak and bar.
            if (lastDressPupils && role != "bouncer" && role != "cloak" && role != "bar")
                DilatePupilsOf(clone.transform, Random.Range(70f, 100f));

            // The tunable defaults to 1.0, and the 0.5 threshold makes it an on/off switch;
            // bouncers never get the friendly face.
            if (role != "bouncer" && Tune("club.smiles", 1.0f) > 0.5f)
            {
                // A separate seed (Count*17+3) keeps face choices independent of the dressing
                // random stream.
                try { FriendlyFace(clone, new System.Random(clubPeople.Count * 17 + 3)); }
                catch (Exception d) { LoggerInstance.Warning("Faces: " + d.Message); }
            }

            // Only successful people reach the crowd and the assignment queue.
            clubPeople.Add(cp);
            assignQueue.Add(cp);
            return cp;
        }

        /// <summary>Dress our clone of somebody for the club: their own outfit is recolored in the style's palette,
        /// workwear is hidden, and the style's wardrobe pieces are added on the body. Then the weight is applied.</summary>
        private void DressForClub(Il2CppScheduleOne.AvatarFramework.Avatar source, GameObject clone, string style, float weight, int seed)
        {
            // All choices draw from one generator, so the same seed on the same clone hierarchy
            // gives the same outfit.
            var rnd = new System.Random(seed);
            // Any style other than rave, elegant or bouncer, priest included, uses AltColors.
            Color[] palette = style == "rave" ? RaveColors : style == "elegant" ? ElegantColors : style == "bouncer" ? BouncerColors : AltColors;
            SkinnedMeshRenderer body = null;
            var lodMain = new HashSet<Renderer>();
            var lodExtra = new List<Renderer>();
            // Renderers of LOD 0 go into lodMain and all lower levels into lodExtra. Each LODGroup
            // is then destroyed immediately, so Unity stops switching meshes and later searches no
            // longer find the group.
            foreach (LODGroup lg in clone.GetComponentsInChildren<LODGroup>(true))
            {
                if (lg == null) continue;
                LOD[] lods = lg.GetLODs();
                for (var li = 0; li < lods.Length; li++)
                    foreach (Renderer lr in lods[li].renderers)
                    {
                        if (lr == null) continue;
                        if (li == 0) lodMain.Add(lr); else lodExtra.Add(lr);
                    }
                UnityEngine.Object.DestroyImmediate(lg);
            }

            var lodIsolated = new List<string>();
            // Only renderers that appear in lower levels but not in LOD 0 are hidden; the hidden
            // names are collected for the log.
            foreach (Renderer lr in lodExtra)
            {
                if (lr == null || lodMain.Contains(lr) || !lr.gameObject.activeSelf) continue;
                lr.gameObject.SetActive(false);
                lodIsolated.Add(lr.name);
            }

            // A second, name-based sweep hides LOD and impostor meshes that belonged to no
            // LODGroup; renderers in LOD 0 are never touched.
            foreach (Renderer lr in clone.GetComponentsInChildren<Renderer>(true))
            {
                string ln = lr != null ? lr.name : "";
                if (lodMain.Contains(lr)) continue;
                if ((ln.Contains("LOD1") || ln.Contains("LOD2") || ln.Contains("LOD3") || ln.Contains("Impostor")) && lr.gameObject.activeSelf)
                {
                    lr.gameObject.SetActive(false);
                    lodIsolated.Add(ln);
                }
            }
            // The visible and hidden renderer names are logged for the first three dressings only.
            if (dressLogged < 3)
            {
                dressLogged++;
                var shown = new List<string>();
                foreach (Renderer lr in clone.GetComponentsInChildren<Renderer>(true))
                    if (lr != null && lr.enabled && lr.gameObject.activeSelf) shown.Add(lr.name);
                LoggerInstance.Msg("Nightclub look check (" + source.name + "): shown [" + string.Join(", ", shown.ToArray()) + "] hidden as LOD ["
                    + string.Join(", ", lodIsolated.ToArray()) + "]");
            }

            // Does this person keep the look they came in with?
            string own = KeepsOwnLook(clone);
            // Keeping the own look skips recoloring and garments. It also skips the weight blend
            // shape, which runs only in the else branch.
            if (own != null)
            {
                LoggerInstance.Msg("Nightclub: " + source.name + " keeps the look from town (" + own + ")");
            }
            else
            {
                // Some guests come as they look in town.
                if (townLooksLeft > 0 && IsGuestRole(dressingRole) && style != "bouncer" && style != "priest" && rnd.NextDouble() < Tune("club.town_look_chance", 0.3f))
                {
                    townLooksLeft--;
                    LoggerInstance.Msg("Nightclub: " + source.name + " comes as in town (a known face, " + dressingRole + ")");
                }
                else
                {
                    // Only rave and alt can get the noname look; lastDressNoname is stored for
                    // other code to read.
                    bool nonameLook = (style == "rave" || style == "alt") && rnd.NextDouble() < Tune("club.noname_share", 0.4f);
                    lastDressNoname = nonameLook;

                    if (style == "priest")
                    {
                        // the priest wears a cassock - their own if they have one, otherwise one is added.
                        bool cassock = false;
                        // The priest path only picks the body renderer and looks for an existing
                        // cassock; it does no recoloring.
                        foreach (Renderer cr in clone.GetComponentsInChildren<Renderer>(true))
                        {
                            if (cr == null) continue;
                            // The body is the first renderer with a layered material that isn't
                            // named Face; it is what added garments are bound to.
                            if (body == null && cr.sharedMaterial != null
                                && cr.sharedMaterial.HasProperty("_Layer_1_Color")
                                && !(cr.sharedMaterial.name ?? "").StartsWith("Face")) body = cr as SkinnedMeshRenderer ?? cr.TryCast<SkinnedMeshRenderer>();
                            // A cassock counts only if a workwear renderer whose name or material
                            // contains "priest" is still active.
                            if (IsWorkwear(cr))
                                if (((cr.name + " " + (cr.sharedMaterial != null ? cr.sharedMaterial.name : "")).ToLowerInvariant().Contains("priest")
                                    ? cr.gameObject.activeSelf : false)) cassock = true;
                        }
                        if (!cassock) AddGarment(clone, body, new ClubGarment { path = "Avatar/Accessories/Waist/PriestGown/PriestGown", chance = 1f }, Color.black);
                        LoggerInstance.Msg("Nightclub: the priest looks like " + source.name + (cassock ? " (his own cassock)" : " (cassock added)"));
                    }
                    else
                    {
                        foreach (Renderer rend in clone.GetComponentsInChildren<Renderer>(true))
                        {
                            if (rend == null || rend.sharedMaterial == null) continue;
                            Material sm = rend.sharedMaterial;
                            string nm = sm.name ?? "";
                            // Layered materials are the avatar's own outfit. A copy is made so the
                            // shared original, which other NPCs may use, keeps its colours.
                            if (sm.HasProperty("_Layer_1_Color"))
                            {
                                if (nm.StartsWith("Face")) continue;
                                // Their own outfit's layers are all recolored in the crowd's palette.
                                var clm = new Material(sm);
                                // Each layer 0 to 9 that has both properties and a texture gets a
                                // random palette colour, keeping the layer's own alpha.
                                for (var li = 0; li <= 9; li++)
                                {
                                    string t = "_Layer_" + li + "_Texture", col = "_Layer_" + li + "_Color";
                                    if (!clm.HasProperty(t) || !clm.HasProperty(col) || clm.GetTexture(t) == null) continue;
                                    Color drawn = clm.GetColor(col), pick = palette[rnd.Next(palette.Length)];
                                    clm.SetColor(col, new Color(pick.r, pick.g, pick.b, drawn.a));
                                }
                                rend.sharedMaterial = clm;
                                SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer ?? rend.TryCast<SkinnedMeshRenderer>();
                                // The first skinned, layered, non-face renderer becomes the body
                                // for garment binding.
                                if (smr != null && body == null) body = smr;
                            }
                            else
                            {
                                // Renderers without layers are accessories: face parts are left
                                // alone, and workwear is hidden.
                                if (IsFacePart(rend.transform, clone.transform)) continue;
                                if (IsWorkwear(rend))
                                {
                                    rend.gameObject.SetActive(false);
                                    continue;
                                }
                                // Elegant guests keep about 40% of their accessories in their
                                // original colours.
                                if (style == "elegant" && rnd.NextDouble() < 0.4) continue;
                                if (style == "bouncer" && IsHairLike(rend)) continue;
                                if (!sm.HasProperty("_BaseColor")) continue;
                                if (IsHairLike(rend)) continue;       // their own hair keeps its colour
                                Il2CppReferenceArray<Material> shared = rend.sharedMaterials;
                                for (var i = 0; i < shared.Length; i++)
                                {
                                    if (shared[i] == null || !shared[i].HasProperty("_BaseColor")) continue;
                                    var cm = new Material(shared[i]);
                                    // Rave has a 50% chance of a pure palette colour; otherwise
                                    // the colour moves 85% toward a palette colour. White (1,1,1)
                                    // toward red (1,0,0) gives (1,0.15,0.15).
                                    Color c = (style == "rave" && rnd.NextDouble() < 0.5) ? palette[rnd.Next(palette.Length)] : Color.Lerp(cm.GetColor("_BaseColor"), palette[rnd.Next(palette.Length)], 0.85f);
                                    cm.SetColor("_BaseColor", c);
                                    shared[i] = cm;
                                }
                                // The modified array is assigned back, since Unity's
                                // sharedMaterials getter returns a copy.
                                rend.sharedMaterials = shared;
                            }
                        }

                        // Order matters: hair, punk kit, the style rack, then extra wear.
                        // AddGarment hides whatever already fills a slot, so later pieces win.
                        if (nonameLook) NonameHair(clone, body, rnd);
                        try { PunkKit(clone, body, nonameLook, rnd, palette); }
                        catch (Exception ex) { LoggerInstance.Warning("Nightclub: punk kit failed: " + ex.Message); }
                        // Each rack garment is rolled on its own chance, and its colour is drawn
                        // only when it is chosen.
                        if (ClubWardrobe.TryGetValue(style, out ClubGarment[] rack))
                            foreach (ClubGarment g in rack)
                                if (rnd.NextDouble() < g.chance) AddGarment(clone, body, g, palette[rnd.Next(palette.Length)]);
                        try { ClubExtraWear(clone, body, style, rnd, palette); }
                        catch (Exception ex) { LoggerInstance.Warning("Nightclub: extra clothes failed: " + ex.Message); }

                        // This is read by AddClubPerson right after the call; elegant never gets
                        // big pupils.
                        lastDressPupils = style != "elegant" && rnd.NextDouble() < Tune("club.big_pupils_share", 0.35f);
                    }
                }

                // The weight slider drives the second blend shape of every skinned renderer; the face is kept.
                float wPct = Mathf.Clamp01(weight) * 100f;
                // Clamp01 bounds the slider, so a weight of 0.5 gives 50, and 1.4 gives 100.
                foreach (SkinnedMeshRenderer xr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Meshes with fewer than two blend shapes have no weight shape at index 1 and
                    // are skipped.
                    if (xr == null || xr.sharedMesh == null || xr.sharedMesh.blendShapeCount < 2) continue;
                    if (xr.sharedMaterial != null && (xr.sharedMaterial.name ?? "").StartsWith("Face")) continue;
                    xr.SetBlendShapeWeight(1, wPct);
                }
            }
        }

        // Workwear doesn't belong at the club: hazmat, respirators, gas masks, the priest's gown, police and tactical gear, hard hats.
        private static bool IsWorkwear(Renderer rend)
        {
            // Matches on the renderer name plus its material name, lowercased. Priest gowns count
            // as workwear, so the non-priest path hides them.
            string s = (rend.name + " " + (rend.sharedMaterial != null ? rend.sharedMaterial.name : "")).ToLowerInvariant();
            return s.Contains("hazmat") || s.Contains("respirator") || s.Contains("gas mask") || s.Contains("gasmask")
                || s.Contains("priest") || s.Contains("police") || s.Contains("tactical") || s.Contains("hard hat")
                || s.Contains("hardhat");
        }

        /// <summary>What kind of thing this is, so one clone never wears two things in the same slot.</summary>
        private static string ClothingSlot(string name)
        {
            // The first match wins, so the check order decides ties: a name with both "boot" and
            // "cap" is feet. null means no slot, and nothing gets hidden.
            string s = name.ToLowerInvariant();
            // shoes first
            if (s.Contains("shoe") || s.Contains("boot") || s.Contains("sneaker") || s.Contains("sandal") || s.Contains("flats") || s.Contains("heel")) return "feet";
            if (s.Contains("jacket") || s.Contains("blazer") || s.Contains("coat") || s.Contains("hoodie") || s.Contains("vest")) return "jacket";
            if (s.Contains("hat") || s.Contains("cap") || s.Contains("beanie") || s.Contains("helmet") || s.Contains("bandana")) return "head";
            if (s.Contains("glass") || s.Contains("shade") || s.Contains("oakley") || s.Contains("aviator")) return "eyes";
            if (s.Contains("chain") || s.Contains("tie")) return "neck";
            return null;
        }

        /// <summary>True for hair, beards and moustaches, and for anything under one of the game's hair roots.</summary>
        private static bool IsHairLike(Renderer rend)
        {
            // Checks the renderer and up to three ancestors, four transforms in all. It returns
            // early on a game hair root and otherwise adds each name to the text it searches.
            string s = (rend.name + " " + (rend.sharedMaterial != null ? rend.sharedMaterial.name : "")).ToLowerInvariant();
            Transform up = rend.transform;
            for (var i = 0; i < 4 && up != null; up = up.parent, i++)
            {
                if (IsGameHairRoot(up)) return true;
                s += " " + up.name.ToLowerInvariant();
            }
            return s.Contains("hair") || s.Contains("beard") || s.Contains("mustache") || s.Contains("moustache");
        }

        /// <summary>True when t sits on an eye, brow, lash, teeth, tongue, mouth or face part below root.</summary>
        private static bool IsFacePart(Transform t, Transform root)
        {
            // Walks up to, but not including, root, so the clone root's own name never counts; any
            // matching ancestor on the way does.
            for (Transform up = t; up != null && up != root; up = up.parent)
            {
                string n = up.name.ToLowerInvariant();
                if (n.Contains("eye") || n.Contains("brow") || n.Contains("lash") || n.Contains("teeth") || n.Contains("tongue") || n.Contains("mouth") || n.Contains("face")) return true;
            }
            return false;
        }

        /// <summary>Put a club outfit piece (from the game's prefab, looked up by its asset path) onto our clone,
        /// with the body's shape and bones. recolor = paint it in the crowd's colour. LOD children are dropped.
        /// Returns false when the item isn't found or can't be fitted, so the caller can fall back.</summary>
        private bool AddGarment(GameObject clone, SkinnedMeshRenderer body, ClubGarment g, Color color, GameObject prefab = null)
        {
            // An explicit prefab takes precedence over the path. Load exceptions are swallowed and
            // treated as not found.
            if (prefab == null && !string.IsNullOrEmpty(g.path))
            {
                try { prefab = Resources.Load<GameObject>(g.path); } catch (Exception) { }
            }

            // Only the first ten misses are logged, to keep the log short.
            if (prefab == null) { if (garmentMissLogged++ < 10) LoggerInstance.Warning("Nightclub: no such clothes in the game: " + g.path); return false; }
            // One clothing slot per clone: whatever already sits in the same slot is hidden, the new piece wins.
            string slot = ClothingSlot(string.IsNullOrEmpty(g.path) ? prefab.name : g.path.Substring(g.path.LastIndexOf('/') + 1) + " " + prefab.name);
            if (slot != null)
                foreach (Renderer cand in clone.GetComponentsInChildren<Renderer>(true))
                {
                    // The body and earlier garment roots are never hidden; a candidate's slot also
                    // uses its parent's name.
                    if (cand == null || cand == body || cand.name.StartsWith("Garment")) continue;
                    if (ClothingSlot(cand.name + " " + (cand.transform.parent != null ? cand.transform.parent.name : "")) == slot) cand.gameObject.SetActive(false);
                }
            // Put it under its own inactive holder, so it's built and rigged before it shows up.
            var holder = new GameObject("GarmentHolder");
            // The holder starts inactive, so the instance's components don't wake up before
            // StripScripts and the cleanup below run.
            holder.SetActive(false);
            holder.transform.SetParent(clone.transform, false);
            GameObject inst = UnityEngine.Object.Instantiate(prefab, holder.transform);
            inst.name = "Garment_" + prefab.name;
            StripScripts(inst);
            foreach (LODGroup l in inst.GetComponentsInChildren<LODGroup>(true)) if (l != null) UnityEngine.Object.DestroyImmediate(l);
            // The clothing piece's own colliders are removed; the body has its own.
            foreach (Collider coll in inst.GetComponentsInChildren<Collider>(true)) if (coll != null) UnityEngine.Object.DestroyImmediate(coll);
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string rn = r.name.ToUpperInvariant();
                // Lower-LOD meshes of the garment are hidden, since its LODGroup is gone and would
                // no longer switch them.
                if (rn.Contains("LOD1") || rn.Contains("LOD2") || rn.Contains("LOD3")) { r.gameObject.SetActive(false); continue; }
                // Recoloring copies each material that has _BaseColor, so the prefab's shared
                // materials keep their colours.
                if (g.recolor)
                {
                    Il2CppReferenceArray<Material> shared = r.sharedMaterials;
                    for (var i = 0; i < shared.Length; i++)
                        if (shared[i] != null && shared[i].HasProperty("_BaseColor"))
                        {
                            shared[i] = new Material(shared[i]);
                            shared[i].SetColor("_BaseColor", color);
                        }
                    r.sharedMaterials = shared;
                }
            }

            // anyBound records whether any part will follow the body; without one, the garment is
            // discarded.
            bool anyBound = false;
            foreach (SkinnedMeshRenderer sr in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sr == null || sr.sharedMesh == null) continue;
                // A mesh that needs more bind poses than the body has bones is hidden. Only the
                // count is checked, so bone indices must follow the body's bone order.
                if (body == null || body.bones == null || body.bones.Length < sr.sharedMesh.bindposes.Length)
                {
                    sr.gameObject.SetActive(false);
                    continue;
                }
                // Share the body's bones and rootBone so the piece bends and draws with the body.
                sr.bones = body.bones;
                sr.rootBone = body.rootBone;
                sr.updateWhenOffscreen = true;
                anyBound = true;
            }
            // The root is rotated by head * inverse(align) * root, so the alignment point takes
            // the head's rotation. It is then shifted by head minus align: with the head at
            // (0,1.7,0), align at (0,0.1,0) and the root at the origin, the root moves to
            // (0,1.6,0), and align lands on the head.
            if (g.head)
            {
                // An item that sits on the head is placed by its Alignment Point; its root is moved onto our
                // body's head bone so the item sits where it did.
                Animator homeAn = clone.GetComponentInChildren<Animator>(true);
                // The first Animator in the clone supplies the head; without a humanoid one, the
                // head placement is skipped.
                Transform homeHead = homeAn != null && homeAn.isHuman ? homeAn.GetBoneTransform(HumanBodyBones.Head) : null;
                Transform itemRoot = null, itemAlign = null;
                foreach (Transform t in inst.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Alignment Point") { itemAlign = t; itemRoot = t.parent; break; }
                if (homeHead != null && itemRoot != null)
                {
                    itemRoot.SetParent(homeHead, true);
                    itemRoot.rotation = homeHead.rotation * Quaternion.Inverse(itemAlign.rotation) * itemRoot.rotation;
                    itemRoot.position = homeHead.position - itemAlign.position + itemRoot.position;
                    anyBound = true;
                }
            }
            // With nothing bound or placed, the holder is destroyed and false is returned;
            // otherwise it is activated, so the finished garment appears all at once.
            if (!anyBound) { UnityEngine.Object.Destroy(holder); return false; }
            holder.SetActive(true);
            return true;
        }
    }
}
