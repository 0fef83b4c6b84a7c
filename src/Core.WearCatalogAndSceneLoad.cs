/*
 * Drives background chatter in two spots, dresses club visitors in the game's own clothing, and
 * clears per-scene state when a scene loads. Smoke-room and toilet-queue talk each keep a queue of
 * (speaker, line) turns; each call either plays the next turn once its timer allows, or builds a
 * fresh conversation when the queue is empty. BuildWearCatalog fills wearCatalog and topTextures
 * from the game's loaded accessory, layer and clothing assets. ClubExtraWear, PutOnShirt and
 * SkaterHelmet then pick garments from that catalog through name-based predicates.
 * OnSceneWasLoaded nulls wearCatalog, so the catalog is rebuilt lazily on first use in each scene,
 * and it resets the talk timers and queues too.
 */
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Player.CharacterController;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Equipping;
using Il2CppInterop.Runtime.Injection;
using UnityEngine.InputSystem.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace SyroNor
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Has two phases. While smokeConvo holds turns, each call plays at most one line, spaced
        /// by bubble timers. Once the queue is empty and the player is in the smoke room, it picks
        /// a smoking group and queues a whole new thread of lines for that group's members.
        /// </summary>
        private void UpdateSmokeRoomTalk()
        {
            // Without a main camera or the club interior root there is no room to test against, so
            // the call does nothing.
            Camera cam = Camera.main; if (cam == null || clubInsideRoot == null) return;
            // The player counts as present if the camera is inside the room, or if they are seated
            // at a seatPoint that lies inside it.
            bool playerHere = InSmokeRoom(cam.transform.position) || (sitting && InSmokeRoom(seatPoint));

            if (smokeConvo.Count > 0)
            {
                // Both timers hold the next line back until the previous speech bubble has had its
                // time.
                if (Time.time < smokeNextAt || Time.time < smokeRoomBubbleUntil) return;
                var item = smokeConvo[0];
                ClubPerson who = item.Key; string line = item.Value.Value;
                // The turn is removed before the speaker is checked. A speaker who is gone or
                // inactive only loses this one line, and the rest of the thread goes on in later
                // calls.
                smokeConvo.RemoveAt(0);
                if (who == null || who.speech == null || who.holder == null || !who.holder.gameObject.activeInHierarchy) return;
                // Bubble time grows with length: a 40-character line shows for 1.7 + 40 × 0.045 =
                // 3.5 seconds.
                float shown = 1.7f + line.Length * 0.045f;
                Say(who.speech, line, shown); who.talkUntil = Time.time + shown;
                float nextWait = BubbleSeconds(line, shown);
                // The next line waits for BubbleSeconds plus 0.2 seconds. smokeRoomBubbleUntil is
                // given the same moment, so both gates open together.
                smokeNextAt = Time.time + nextWait + 0.2f;
                smokeRoomBubbleUntil = smokeNextAt;
                // When the last line of a thread is played, smokeLastEnded records when that
                // line's wait runs out.
                if (smokeConvo.Count == 0) smokeLastEnded = smokeNextAt;
                return;
            }

            // The pause before a new thread is 0.1 seconds when the player sits in the room and
            // 0.6 seconds otherwise. It is added on top of both timers.
            float beat = (sitting && InSmokeRoom(seatPoint)) ? 0.1f : 0.6f;
            if (!playerHere || Time.time < smokeNextAt + beat || Time.time < smokeRoomBubbleUntil + beat) return;

            var groups = new List<Transform>();
            // Collects each distinct look-at target whose name starts with "SmokeGroup" and that
            // has at least one active person with a speech bubble.
            foreach (var pz in clubPeople) if (pz.lookAt != null && pz.lookAt.name.StartsWith("SmokeGroup") && pz.speech != null && pz.holder != null && pz.holder.gameObject.activeInHierarchy && !groups.Contains(pz.lookAt)) groups.Add(pz.lookAt);
            if (groups.Count == 0) return;
            // A group other than the last one used is preferred. For example, with groups A and B
            // and A used last, B is chosen; a lone group always repeats.
            Transform g = groups.Find(x => x.name != smokeLastGroup) ?? groups[0];
            List<ClubPerson> crowd = new();
            // The crowd uses the same activity tests as the group search, so the chosen group
            // always yields at least one speaker.
            foreach (var pz in clubPeople) if (pz.lookAt == g && pz.speech != null && pz.holder != null && pz.holder.gameObject.activeInHierarchy) crowd.Add(pz);
            // Sorting by phase fixes the speaking order within a group from one thread to the
            // next.
            crowd.Sort((x, y) => x.phase.CompareTo(y.phase));
            // smokeOpener counts the threads started per group, and that count rotates who opens.
            // With 3 people and 4 earlier threads, start = 4 % 3 = 1.
            smokeOpener.TryGetValue(g.name, out int opens); smokeOpener[g.name] = opens + 1;
            int start = opens % Mathf.Max(1, crowd.Count);
            // A seated player in the room always hears philosophy. Otherwise the stored flag
            // decides, and it is then flipped, so topics alternate. Starting from true:
            // philosophy, gossip, philosophy, and so on.
            bool philo = (sitting && InSmokeRoom(seatPoint)) || smokeTopicPhilo;
            smokeTopicPhilo = !philo;
            var deckLines = philo ? SmokePhilosophy : SmokeGossip;
            // SmokeDeck gives an index into the chosen deck, keyed by deck name and size.
            var thread = deckLines[SmokeDeck(philo ? "philo" : "gossip", deckLines.Length)];
            // Line j goes to crowd member (start + j) mod crowd size. With 3 people, start 1 and a
            // four-line thread, the speakers are 1, 2, 0, 1.
            for (int j = 0; j < thread.Length; j++)
                smokeConvo.Add(new KeyValuePair<ClubPerson, KeyValuePair<float, string>>(
                    crowd[(start + j) % crowd.Count], new KeyValuePair<float, string>(0f, thread[j])));
            smokeLastGroup = g.name;
        }

        /// <summary>
        /// Same turn-queue pattern for two neighbours in the toilet queue, with stricter rules. If
        /// a speaker vanishes or is no longer a plain queuer (ts not 0), the whole conversation is
        /// dropped. After the last line there is a random rest of 6 to 12 seconds.
        /// </summary>
        private void UpdateToiletLineTalk()
        {
            Camera cam = Camera.main; if (cam == null) return;
            if (lineTalk.Count > 0)
            {
                if (Time.time < lineTalkNextAt) return;
                var turn = lineTalk[0];
                ClubPerson who = turn.Key; string line = turn.Value;
                lineTalk.RemoveAt(0);
                if (who == null || who.speech == null || who.holder == null || !who.holder.gameObject.activeInHierarchy)
                { lineTalk.Clear(); return; }
                // A speaker whose ts has left 0 is no longer just waiting in line, so the rest of
                // the exchange is discarded rather than played half.
                if (who.ts != 0) { lineTalk.Clear(); return; }
                // Line bubbles stay a bit longer than the smoke-room ones: a 20-character line
                // shows for 2.2 + 20 × 0.05 = 3.2 seconds.
                float shown = 2.2f + line.Length * 0.05f;
                Say(who.speech, line, shown); who.talkUntil = Time.time + shown;
                lineTalkNextAt = Time.time + BubbleSeconds(line, shown) + 0.35f;
                // The float Random.Range includes both ends, so the next conversation can start 6
                // to 12 seconds after the last line's wait.
                if (lineTalk.Count == 0) lineTalkNextConvo = lineTalkNextAt + UnityEngine.Random.Range(6f, 12f);
                return;
            }
            if (Time.time < lineTalkNextConvo) return;
            // The queuers (ts 0), only when the player is close enough to hear.
            List<ClubPerson> queue = toiletLine.FindAll(q => q != null && q.ts == 0 && q.holder != null && q.holder.gameObject.activeInHierarchy && q.speech != null && q.path.Count == 0);
            // A conversation needs at least two standing queuers.
            if (queue.Count < 2) return;
            // Only the first queuer's distance is measured; beyond 10 units nothing starts.
            if (Vector3.Distance(cam.transform.position, queue[0].holder.position) > 10f) return;
            // The integer Random.Range excludes its upper bound, so i + 1 is always a valid index.
            // With 4 queuers, i is 0, 1 or 2.
            int i = UnityEngine.Random.Range(0, queue.Count - 1);
            ClubPerson a = queue[i], b = queue[i + 1];
            string[] convo = LineTalkConvos[SmokeDeck("line", LineTalkConvos.Length)];
            // Even-numbered lines go to the first speaker and odd ones to the second, so the two
            // alternate.
            for (int j = 0; j < convo.Length; j++) lineTalk.Add(new KeyValuePair<ClubPerson, string>(j % 2 == 0 ? a : b, convo[j]));
            lineTalkNextAt = Time.time; // first line right away
        }

        /// <summary>
        /// Builds the catalog once per scene, in three passes: accessory models, layer textures,
        /// then the game's clothing definitions. The third pass joins each definition to an entry
        /// from the first two through byEquivalent, keyed on the avatar object. Each pass catches
        /// its own exceptions, so a failure in one still leaves the others' entries. Summaries are
        /// logged at the end.
        /// </summary>
        private void BuildWearCatalog()
        {
            if (wearCatalog != null) return;
            wearCatalog = new List<GameWear>();
            // AvatarLayer assets live under Resources/Avatar/Layers/...
            try { Resources.LoadAll<Object>("Avatar"); } catch { }
            var byEquivalent = new Dictionary<Object, GameWear>();
            try
            {
                foreach (var a in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.AvatarFramework.Accessory>())
                {
                    if (a == null || a.gameObject.scene.IsValid()) continue; // project assets only
                    var w = new GameWear { name = a.Name ?? a.gameObject.name, path = a.AssetPath, prefab = a.gameObject, blockHair = a.ShouldBlockHair };
                    wearCatalog.Add(w);
                    // Keyed on the avatar object so a clothing definition pointing at it reuses
                    // this entry; a later asset with the same key overwrites it.
                    if (a.AvatarObjectEquivalent != null) byEquivalent[a.AvatarObjectEquivalent] = w;
                }
            }
            catch (System.Exception ex) { LoggerInstance.Warning("Wardrobe: accessories - " + ex.Message); }
            try
            {
                foreach (var l in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.AvatarFramework.AvatarLayer>())
                {
                    // A layer without a texture has nothing to wear, so it is skipped.
                    if (l == null || l.Texture == null) continue;
                    var w = new GameWear { name = l.Name ?? l.name, path = l.AssetPath, layerTex = l.Texture };
                    string p = l.AssetPath ?? "";
                    // A path containing "Top" marks a top layer. Its texture goes into
                    // topTextures, which PutOnShirt uses to recognise a top already worn on a
                    // body.
                    if (p.Contains("/Top/") || p.Contains("Top")) { w.slot = "top"; topTextures.Add(l.Texture); }
                    wearCatalog.Add(w);
                    if (l.AvatarObjectEquivalent != null) byEquivalent[l.AvatarObjectEquivalent] = w;
                }
            }
            catch (System.Exception ex) { LoggerInstance.Warning("Wardrobe: layers - " + ex.Message); }
            // The game's own ItemDefinitions (hats, jackets, trousers...), joined to their avatar objects.
            var unresolved = new List<string>();
            var byAssetT = new List<string>();
            try
            {
                foreach (var d in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Clothing.ClothingDefinition>())
                {
                    if (d == null) continue;
                    GameWear w;
                    // Compat.TryGet reads the member by name. When the avatar object is already in
                    // the catalog, that entry is reused and updated below.
                    if (Compat.TryGet<Object>(d, "ClothingAvatarObject", out var av) && av != null && byEquivalent.TryGetValue(av, out w)) { }
                    else
                    {
                        // Unknown avatar objects are resolved by reflection. Only the first two
                        // get a member dump, because wearDumps++ < 2 holds for 0 and 1.
                        w = av != null ? ResolveAvatarObject(av, wearDumps++ < 2) : null;
                        // At most 40 names are kept for the log line.
                        if (w != null && byAssetT.Count < 40) byAssetT.Add(w.name + (w.prefab != null ? " (model " + w.prefab.name + ")" : " (layer)"));
                        // Definitions without a usable model or texture are recorded for the log
                        // and left out of the catalog.
                        if (w == null) { unresolved.Add(d.Name + " (" + d.Slot + ") -> " + (av == null ? "null" : av.GetType().Name + " '" + av.name + "'")); continue; }
                        // Registering av makes a second definition with the same avatar object
                        // reuse this entry.
                        wearCatalog.Add(w); byEquivalent[av] = w;
                    }
                    // The definition's slot and colorable flag override anything set from the
                    // asset path. The slot enum is lowercased so it compares against names like
                    // "top".
                    w.slot = d.Slot.ToString().ToLowerInvariant();
                    w.colorable = d.Colorable;
                    // A non-empty definition name replaces the asset name.
                    if (!string.IsNullOrEmpty(d.Name)) w.name = d.Name;
                    // Layers that only their definition marks as tops are also added, so
                    // PutOnShirt can recognise them.
                    if (w.slot == "top" && w.layerTex != null) topTextures.Add(w.layerTex);
                }
            }
            catch (System.Exception ex) { LoggerInstance.Warning("Wardrobe: clothing items - " + ex.Message); }
            var summary = new List<string>();
            // Each entry logs as "name [slot,acc|layer,nohair,col] path", with "-" for a missing
            // slot.
            foreach (var wr in wearCatalog) summary.Add($"{wr.name} [{wr.slot ?? "-"}{(wr.prefab != null ? ",acc" : ",layer")}{(wr.blockHair ? ",nohair" : "")}{(wr.colorable ? ",col" : "")}] {wr.path}");
            LoggerInstance.Msg($"Wardrobe: {wearCatalog.Count} game clothes: " + string.Join(" | ", summary.ToArray()));
            LoggerInstance.Msg($"Wardrobe: {unresolved.Count} clothing items without a loaded model: " + string.Join(" | ", unresolved.ToArray()));
            LoggerInstance.Msg("Wardrobe: found through the newer avatar objects: " + string.Join(" | ", byAssetT.ToArray()));
        }

        // A newer avatar object with no older accessory or layer pointing at it. Its type differs
        // between game versions, so its members are read by name; it counts only with a model or a
        // layer texture. With dump set, every member it has is logged, to see what a version offers.
        private GameWear ResolveAvatarObject(Object o, bool dump)
        {
            // The dump walks from the runtime type up to, but not including, UnityEngine.Object.
            // It lists each public instance field and property declared at each level whose value
            // Compat.TryGet can read.
            if (dump)
            {
                var fields = new List<string>();
                for (var t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var m in t.GetMembers(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                        if ((m is System.Reflection.FieldInfo || m is System.Reflection.PropertyInfo) && Compat.TryGet<object>(o, m.Name, out var v))
                            fields.Add(m.Name + "=" + (v ?? "null"));
                LoggerInstance.Msg("Wardrobe: avatar object " + o.GetType().Name + " '" + o.name + "': " + string.Join(", ", fields.ToArray()));
            }
            // Each value is read by member name through Compat.Get. A null Slot leaves slot null
            // thanks to the ?. operator.
            var w = new GameWear
            {
                name = Compat.Get<string>(o, "Name") ?? o.name,
                path = Compat.Get<string>(o, "AssetPath"),
                slot = Compat.Get<object>(o, "Slot")?.ToString().ToLowerInvariant(),
                prefab = Compat.Get<GameObject>(o, "Prefab"),
                layerTex = Compat.Get<Texture>(o, "Texture"),
                blockHair = Compat.Get<bool>(o, "ShouldBlockHair"),
                colorable = Compat.Get<bool>(o, "Colorable")
            };
            // Without a model or a texture the result is null, and BuildWearCatalog counts the
            // definition as unresolved.
            return w.prefab != null || w.layerTex != null ? w : null;
        }

        // Garment selection helpers. Names come out of the game's item database ("Cowboy Hat", "Jet Helmet",
        // "Face Visor", "Polo Shirt - Blue Checker"), paths are its resources addresses.
        private static string Lc(GameWear w) { return (w.name + " " + w.path).ToLowerInvariant(); }
        private static bool IsSunglasses(GameWear w)
        {
            string s = Lc(w);
            // Only models count as shades, and "visor" puts face visors in this group too.
            return w.prefab != null && (s.Contains("sunglass") || s.Contains("oakley") || s.Contains("shades") || s.Contains("aviator") || s.Contains("visor"));
        }
        private static bool IsClubHat(GameWear w)
        {
            if (w.prefab == null) return false;
            string s = Lc(w);
            // A hat is a model that looks like headwear by path, slot or name. Glasses are
            // excluded here even when they sit on the head.
            if (!(s.Contains("/head/") || w.slot == "head" || s.Contains("hat") || s.Contains("cap") || s.Contains("helmet"))) return false;
            if (s.Contains("glass") || IsSunglasses(w)) return false;
            // Any item whose name or path contains one of these words is never chosen as a club
            // hat.
            foreach (string bad in new[] { "police", "chef", "santa", "saucepan", "respirator", "crown", "hazmat", "fastfood", "cowboy", "porkpie" }) if (s.Contains(bad)) return false;
            return true;
        }
        // A printed top layer: not dirty, stained, a singlet or one of the plain tops.
        private static bool IsCoolShirt(GameWear w)
        {
            if (w.layerTex == null || w.slot != "top") return false;
            // an is the file name after the last '/'. With no '/', LastIndexOf gives -1 and the
            // whole path is used; for example "Avatar/Layers/Top/X" gives "X".
            string p = (w.path ?? ""), an = p.Substring(p.LastIndexOf('/') + 1), s = Lc(w);
            if (s.Contains("dirty") || s.Contains("stained") || s.Contains("singlet")) return false;
            // A top is plain if either its file name or its display name is in plainTops.
            return !plainTops.Contains(an) && !plainTops.Contains(w.name ?? "");
        }
        /// <summary>
        /// Before the catalog exists this returns an empty list, so callers simply find nothing.
        /// </summary>
        private static List<GameWear> WearWhere(System.Predicate<GameWear> f) { return wearCatalog == null ? new List<GameWear>() : wearCatalog.FindAll(f); }

        // Places game garments on a visitor: shirts swap the top layer texture, hats and shades go on the head
        // (shades are capped at 2 in the queue and 3 inside).
        private void ClubExtraWear(GameObject clone, SkinnedMeshRenderer body, string style, System.Random rnd, Color[] palette)
        {
            BuildWearCatalog();
            // Bouncers and priests never get extra game clothing.
            if (wearCatalog.Count == 0 || style == "bouncer" || style == "priest") return;
            // dressingRole chooses which shades counter applies: the queue outside or the crowd
            // inside.
            bool queue = dressingRole == "queue";
            // Shirt odds by style are rave 55%, alt 30% and others 10%. Hats come at 30% for rave,
            // 20% for alt and never otherwise.
            double shirtChance = style == "rave" ? 0.55 : style == "alt" ? 0.30 : 0.10;
            if (body != null && rnd.NextDouble() < shirtChance)
            {
                var shirts = WearWhere(IsCoolShirt);
                if (shirts.Count > 0) PutOnShirt(body, shirts[rnd.Next(shirts.Count)], palette[rnd.Next(palette.Length)]);
            }
            double hatChance = style == "rave" ? 0.30 : style == "alt" ? 0.20 : 0.0;
            if (rnd.NextDouble() < hatChance)
            {
                var hats = WearWhere(IsClubHat);
                var heavy = hats.FindAll(x => Lc(x).Contains("helmet")); // half the time, a helmet
                // When any helmet exists, the choice is narrowed to helmets half of the time.
                if (heavy.Count > 0 && rnd.NextDouble() < 0.5) hats = heavy;
                if (hats.Count > 0)
                {
                    GameWear hat = hats[rnd.Next(hats.Count)];
                    // A hat is only tried if it hides hair or the visitor has no tall hairstyle,
                    // so tall hair never pokes through. Hair is hidden only when AddGarment
                    // reports success.
                    if ((hat.blockHair || !HasTallHair(clone)) && AddGarment(clone, body, new ClubGarment { path = hat.path, chance = 1f, head = true, recolor = hat.colorable }, palette[rnd.Next(palette.Length)], hat.prefab))
                        if (hat.blockHair) HideHairUnderHat(clone);
                }
            }
            // Remaining shades budget, for example: a queue with 1 pair already gives 2 - 1 = 1;
            // inside with 3 already gives 0, so none are added.
            int shadesLeft = queue ? 2 - shadesQueue : 3 - shadesInside;
            if (shadesLeft > 0 && rnd.NextDouble() < (style == "rave" ? 0.35 : 0.20))
            {
                var shades = WearWhere(IsSunglasses);
                if (shades.Count > 0)
                {
                    GameWear g = shades[rnd.Next(shades.Count)];
                    // Shades are recoloured only for the rave style, and the counter goes up only
                    // when the garment was actually added.
                    if (AddGarment(clone, body, new ClubGarment { path = g.path, chance = 1f, head = true, recolor = g.colorable && style == "rave" }, palette[rnd.Next(palette.Length)], g.prefab))
                    { if (queue) shadesQueue++; else shadesInside++; }
                }
            }
        }

        // Swaps the first top texture the body material uses for the game shirt's layer texture.
        private void PutOnShirt(SkinnedMeshRenderer body, GameWear shirt, Color color)
        {
            // Works on the renderer's shared material.
            Material m = body.sharedMaterial;
            if (m == null) return;
            // Scans layer slots 0 to 9 and replaces only the first one whose texture is a known
            // top.
            for (int i = 0; i <= 9; i++)
            {
                string texProp = "_Layer_" + i + "_Texture", colProp = "_Layer_" + i + "_Color";
                if (!m.HasProperty(texProp)) continue;
                Texture cur = m.GetTexture(texProp);
                if (cur == null || !topTextures.Contains(cur)) continue;
                // Never touch tattoo, nipple or chest-hair artwork.
                string curName = cur.name ?? "";
                if (curName.Contains("Nipples") || curName.Contains("ChestHair") || curName.Contains("Tattoo")) continue;
                m.SetTexture(texProp, shirt.layerTex);
                // Non-colourable shirts are tinted white, which leaves their printed texture
                // colours as they are.
                Color c = shirt.colorable ? color : Color.white;
                // Only RGB is replaced; the layer's existing alpha is kept.
                if (m.HasProperty(colProp)) m.SetColor(colProp, new Color(c.r, c.g, c.b, m.GetColor(colProp).a));
                // Only the first 8 shirt swaps are logged.
                if (wearLogged++ < 8) LoggerInstance.Msg($"Wardrobe: shirt {shirt.name} on layer {i} (was {curName})");
                return;
            }
        }

        // Hides the hair renderers, leaving beards and garments alone.
        private static void HideHairUnderHat(GameObject clone)
        {
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Skips renderers that are not hair, beards, anything named Garment, and anything
                // under a Garment-named ancestor.
                if (r == null || !IsHairLike(r) || IsGameBeard(r) || r.name.StartsWith("Garment") || InGarment(r.transform)) continue;
                r.gameObject.SetActive(false);
            }
        }

        // A visitor's face is swapped for one of the game's friendly expressions (smiles), picked at random
        // per NPC. Only the game's own Face layer textures go in, through a property block or a material copy,
        // so the swap is per NPC, never asset-wide.
        private void FriendlyFace(GameObject clone, System.Random rnd)
        {
            // The expression textures are loaded once and cached. Missing ones are skipped, and
            // three of them are also kept as smiles.
            if (exprTex == null)
            {
                exprTex = new List<Texture>(); smileTex = new List<Texture>();
                foreach (string e in new[] { "Agape", "Agitated", "FrownPout", "Neutral", "NeutralPout", "OpenMouthSmile", "Scared", "SlightFrown", "SlightSmile", "Smile", "SmugPout", "Surprised" })
                {
                    Il2CppScheduleOne.AvatarFramework.AvatarLayer l = null;
                    try { l = Resources.Load<Il2CppScheduleOne.AvatarFramework.AvatarLayer>("Avatar/Layers/Face/Face_" + e); } catch { }
                    if (l == null || l.Texture == null) { continue; } exprTex.Add(l.Texture);
                    if (e == "SlightSmile" || e == "Smile" || e == "OpenMouthSmile") smileTex.Add(l.Texture);
                }
                LoggerInstance.Msg($"Faces: {exprTex.Count} expressions, {smileTex.Count} smiles");
            }
            // With no smile texture loaded, faces stay as they are.
            if (smileTex.Count == 0) return;
            Texture smile = smileTex[rnd.Next(smileTex.Count)];
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material m0 = r != null ? r.sharedMaterial : null;
                // Only face materials are considered: the name starts with "Face" and the material
                // has layer textures.
                if (m0 == null || (m0.name ?? "").StartsWith("Face") == false || !m0.HasProperty("_Layer_1_Texture")) continue;
                var pb = new MaterialPropertyBlock(); r.GetPropertyBlock(pb);
                // First the renderer's property block is tried. Any slot holding a known
                // expression is set to the smile, which affects only this renderer.
                bool did = false; for (int i = 0; i <= 9; i++) { Texture cur = pb.GetTexture("_Layer_" + i + "_Texture"); if (cur != null && exprTex.Contains(cur)) { pb.SetTexture("_Layer_" + i + "_Texture", smile); did = true; } }
                if (did) { r.SetPropertyBlock(pb); return; }
                // Otherwise the first expression slot on the material is used. If it already shows
                // the chosen smile, nothing changes; if not, a copy of the material gets the smile
                // and is given to this renderer alone. Either way the method ends after the first
                // face handled.
                var m = m0; for (int i = 0; i <= 9; i++) { string prop = "_Layer_" + i + "_Texture"; if (!m.HasProperty(prop)) continue; Texture cur = m.GetTexture(prop); if (cur == null || !exprTex.Contains(cur)) continue; if (cur == smile) return; m = new Material(m); m.SetTexture(prop, smile); r.sharedMaterial = m; return; }
            }
        }

        // The skater's helmet (a jet helmet when there is one): head garments come off, the helmet goes on and
        // the hair under it is hidden.
        private void SkaterHelmet(ClubPerson p)
        {
            try
            {
                // The catalog is built here too, since the skater may be dressed before any
                // visitor.
                BuildWearCatalog();
                if (p == null || p.look == null) return;
                GameObject clone = p.look.gameObject;
                var helmets = WearWhere(w => w.prefab != null && Lc(w).Contains("helmet"));
                if (helmets.Count == 0) return;
                // A helmet whose name or path contains "jet" is preferred; otherwise the first
                // helmet is used.
                GameWear helmet = helmets.Find(w => Lc(w).Contains("jet")) ?? helmets[0];
                SkinnedMeshRenderer body = null;
                // The body is the first skinned mesh with layer colours that is not a face mesh;
                // it stays null when none matches.
                foreach (var r in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (r != null && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Layer_1_Color") && !(r.sharedMaterial.name ?? "").StartsWith("Face")) { body = r; break; }
                // Head garments already worn are deactivated so they don't clash with the helmet.
                foreach (var hidden in clone.GetComponentsInChildren<Transform>(true)) if (hidden.name.StartsWith("Garment") && ClothingSlot(hidden.name) == "head") hidden.gameObject.SetActive(false);
                // A fixed pink is passed as the colour, used when the helmet is recolourable.
                if (AddGarment(clone, body, new ClubGarment { path = helmet.path, chance = 1f, head = true, recolor = helmet.colorable }, new Color(0.95f, 0.2f, 0.55f), helmet.prefab))
                { HideHairUnderHat(clone); LoggerInstance.Msg("Nightclub: the skater wears the " + helmet.name); }
            }
            catch (System.Exception ex) { LoggerInstance.Warning("Skater helmet: " + ex.Message); }
        }
        private static bool HasTallHair(GameObject clone)
        {
            // Tall hair is found by the base name of any child transform matching one of these
            // hairstyles.
            foreach (var t in clone.GetComponentsInChildren<Transform>(true)) { string b = BaseName(t.name); if (b == "Mohawk" || b == "Afro" || b == "Spiky" || b == "DoubleTopKnot" || b == "HighBun" || b == "Bun" || b == "LongCurly" || b == "Peaked") return true; }
            return false;
        }
        /// <summary>
        /// Checks the transform itself and then each ancestor for a name starting with "Garment".
        /// </summary>
        private static bool InGarment(Transform t) { while (t != null) { if (t.name.StartsWith("Garment")) return true; t = t.parent; } return false; }

        private void ClipAudioReset()
        {
            clipFrameLog.Clear();
        }
        private void ClipAudioStart()
        {
            clipFrameLog.Clear();
        }
        private void ClipAudioFrame(int frame)
        {
        }
        private void ClipAudioStop(string dir)
        {
        }

        /// <summary>
        /// Registers the buildings and logs how many there are.
        /// </summary>
        public override void OnInitializeMelon()
        {
            DevMode = false;
            RegisterBuildings();
            LoggerInstance.Msg($"SyroNor {"0.8.4"} loaded ({buildings.Count} buildings){(DevMode ? " - DEV MODE (dev.txt)" : "")}.");
        }

        /// <summary>
        /// Clearing first keeps repeated calls from adding duplicates. The three origins lie 100
        /// units apart on x at height 300, so with FindPlayerBuilding's 40-unit radius no spot is
        /// ever near two of them.
        /// </summary>
        private void RegisterBuildings()
        {
            buildings.Clear();
            buildings.Add(CreateChurch(new Vector3(-1500, 300, -1500)));
            buildings.Add(CreateBudsBar(new Vector3(-1600, 300, -1500)));
            buildings.Add(CreateNightclub(new Vector3(-1700, 300, -1500)));
        }

        /// <summary>
        /// Clears all per-scene state on every scene load, so objects from the previous scene are
        /// not reused. Buildings are reset first and the catalog is set to null, so it is rebuilt
        /// on first use.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            foreach (var b in buildings) b.Reset();
            current = null;
            doorsFound = false;
            nextDoorSearch = 0f;
            kneeling = false; sitting = false;
            message = null; messageUntil = 0f;
            clubPending.Clear();
            coatChecked = false; coatTicket = 0; clubOrderAt = 0f; clubOfferOpen = false;
            clubBuyer = null; clubBuyers.Clear(); clubBuyerRest.Clear(); nextBuyerTopUp = 0f; nextBuyerLine = 0f;
            playerThrowingUp = false; playerVomitSpot = null; tuneDirty = false;
            flagRequested = false; tourQaShots = null;
            ClipAudioReset();
            // The mirrors' render textures are released here, before the mirrors list itself is
            // cleared further down.
            foreach (var mr in mirrors) if (mr != null && mr.rt != null) mr.rt.Release();
            stepErrorAt.Clear();
            visitors.Clear(); takenKneelSpots.Clear(); bubbles.Clear();
            cloneLids.Clear(); lidsByRoot.Clear();
            ResetFlag();
            ResetPerformance();
            priestInside = false;
            clubEntered.Clear();
            nonameLogged = 0;
            // An active follow is finished while its samples still exist; only then is that data
            // cleared.
            if (followActive) FinishFollow("scene loaded");
            followActive = false; followP = null; followSamples.Clear();
            followEvents.Length = 0; followLastEvent.Clear(); followEventCount.Clear();
            nextDropAt = 0f; dropBuilding = false;
            smokeConvo.Clear(); playerWashing = false; sitFirstPerson = false;
            smokeLastGroup = ""; smokeConvoQuietUntil = 0f;
            shadesInside = 0; shadesQueue = 0; dressingRole = null; lastDressPupils = false;
            // Setting wearCatalog to null makes the next BuildWearCatalog call run all three
            // passes again, with an empty topTextures.
            wearLogged = 0; garmentMissLogged = 0; eyeFixLogged = 0; wearCatalog = null; topTextures.Clear();
            budJob++; budBusy = false;
            openUi = null; ScheduleOneGameInputReset();
            budTemp.Clear();
            servedDrink = null; playerDrinks.Clear(); held = null; sipStart = -1f; drinkArm = null;
            flushes.Clear(); sprayCanvas = null; toiletDoor = null; dealHooked.Clear();
            progFile = null; prog.Clear(); wasInBar = false; barCallStage = -1;
            clubClosingSince = -1f; singing = false; poolGroup = null; poolBalls.Clear(); poolRack = null;
            thrownDarts.Clear(); flyingDart = null; micSpeech = null; micHeld = false; heldMic = null; micHand = null; micBonesLogged = false; micSingAnim = 0;
            playerMx = null; playerMxAn = null; playerHoldOn = false; playerMouthOk = false;
            exactMouths.Clear(); exactMouthFailed.Clear();
            drinkLeft = false; cigLeft = false; coatHidden = false;
            clubQuiet = false; djHandsUpUntil = 0f; priestPauseUntil = 0f; priestStopped = false; priestBackLine = false;
            beggar = null; nextBegAt = -1f;
            fogLow = null; fogJet = null; nextFogBurst = -1f;
            playerDancing = false; playerDanceIdx = 0; playerDanceClip = null;
            playerDanceBind = null; playerDanceAn = null; playerSingBind = null; playerSingAn = null;
            playerSmokeBind = null; playerSmokeAn = null;
            micOnStand = null; karaokeScreen = null; singVoice = null; mirrors.Clear(); spray = null;
            npcShots.Clear(); vomitDue.Clear(); happyHourSign = null;
            clubPeople.Clear(); clubQueue.Clear(); clubLookSources.Clear(); mutedGameMusic.Clear(); clubQueueRoot = null; clubOutsideBuilt = false; clubMusic = null; clubBass = null;
            skaterBoard = null; skater = null;
            nextVoxAt = 0f; lastVoxBar = -1; wallStory = 0; wallLine = 0;
            // smokeTopicPhilo starts true, so the first smoke-room thread of a scene is
            // philosophy.
            smokeNextAt = 0f; smokeLastEnded = -100f; smokeRoomBubbleUntil = 0f; smokeTopicPhilo = true; lineTalk.Clear(); lineTalkNextAt = 0f; lineTalkNextConvo = 0f;
            skNextDeck = 0f; skGoDeck = false; smokeDecks.Clear(); smokeLastPlayed.Clear(); smokeOpener.Clear(); skState = 6; skT = 0f; skNextAsk = -1f; skTrickAt = -1f; skAttempts = 0;
            skLookSide = 0f; skZc = RampZ; skD = 0f; skDA = 1f; skYaw = 0f; skZTop = RampZ;
            rampRoot = null; smokeFan = null;
            clubRoot = null; laserGroup = null; clubEnteredAt = -1; bartender = null; bartenderSpeech = null; materials.Clear();
            hiddenRain.Clear(); rainRenderers.Clear(); rainHidden = false; nextRainSearch = 0f;
            rangeChangedCamera = null; savedPosition = Vector3.zero;
        }

        // ========================= Current building =========================

        private Building FindPlayerBuilding()
        {
            // Without a player there is no building.
            if (!PlayerSingleton<PlayerMovement>.InstanceExists) return null;
            Vector3 pos = PlayerSingleton<PlayerMovement>.Instance.transform.position;
            foreach (var b in buildings)
                if (b.Interior != null && Vector3.Distance(pos, b.Origin) < 40f) return b;
            return null;
        }

    }
}
