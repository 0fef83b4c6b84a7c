// Stand-in for the game: the small town the stand-in game sets up when scene "Main" loads (the
// player, three enterable buildings with their doors, townspeople, managers, HUD, items), for
// running the mod outside the game. The start and the tests share this setup.
using System.Collections.Generic;
using System.IO;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.Weather;
using UnityEngine;

namespace StubHost
{
    /// <summary>
    /// The town: three buildings in a row along +x, 30 m apart, their fronts (and doors) facing -z
    /// onto a street; the townspeople stand on the street; the player starts on the street in
    /// front of Bud's Bar. The clock starts at 07:00 on day 0 (a Monday).
    /// </summary>
    internal static class Town
    {
        /// <summary>Height of the player's eyes (the camera) above the feet.</summary>
        internal const float EyeHeight = 1.65f;

        // The nightclub stands where the mod dresses its outside (signs, queue, bass): its door in
        // the east wall at (-43.55, -4.1, 157), facing +x, its west wall at x -60.45.
        internal static readonly (string name, Vector3 at, Vector3 size, float yaw)[] Buildings =
        {
            ("Church", new Vector3(0f, 0f, 0f), new Vector3(14f, 9f, 20f), 0f),
            ("Bud's Bar", new Vector3(30f, 0f, 0f), new Vector3(12f, 5f, 10f), 0f),
            ("Nightclub", new Vector3(-43.55f, -4.1f, 157f), new Vector3(14f, 7f, 16.9f), -90f),
        };

        /// <summary>Where the player's feet are at the start (his position, the capsule's centre, is above them).</summary>
        internal static readonly Vector3 PlayerStart = new Vector3(30f, 0f, -14f);

        /// <summary>The save folder the town's game is loaded from.</summary>
        internal static string SaveFolder => Path.Combine(Path.GetTempPath(), "SyroNorTown", "Saves", "SaveGame_1");

        // first, last, region, position, facing (deg), skin, clothes, gender, customer (0 none, 1 unlocked, 2 locked), addiction
        static readonly (string first, string last, EMapRegion region, Vector3 at, float yaw, Color skin, Color clothes, float gender, int customer, float addiction)[] People =
        {
            ("Hank", "Dowell", EMapRegion.Downtown, new Vector3(24f, 0f, -6f), 90f, new Color(0.87f, 0.70f, 0.58f), new Color(0.35f, 0.25f, 0.2f), 0f, 0, 0f),
            ("Bruce", "Kettle", EMapRegion.Downtown, new Vector3(56f, 0f, -5f), 0f, new Color(0.45f, 0.32f, 0.24f), new Color(0.1f, 0.1f, 0.12f), 0f, 0, 0f),
            ("Frank", "Morrow", EMapRegion.Westville, new Vector3(36f, 0f, -7f), 270f, new Color(0.92f, 0.76f, 0.65f), new Color(0.2f, 0.35f, 0.6f), 0f, 1, 0.35f),
            ("Jack", "Pryor", EMapRegion.Downtown, new Vector3(33f, 0f, -10f), 180f, new Color(0.80f, 0.62f, 0.50f), new Color(0.55f, 0.15f, 0.12f), 0f, 1, 0.6f),
            ("Ray", "Tolliver", EMapRegion.Docks, new Vector3(44f, 0f, -9f), 200f, new Color(0.62f, 0.45f, 0.33f), new Color(0.3f, 0.45f, 0.3f), 0f, 1, 0.2f),
            ("Keith", "Ambrose", EMapRegion.Northtown, new Vector3(64f, 0f, -9f), 120f, new Color(0.95f, 0.80f, 0.70f), new Color(0.6f, 0.6f, 0.55f), 0f, 1, 0.8f),
            ("Harold", "Webb", EMapRegion.Suburbia, new Vector3(12f, 0f, -8f), 300f, new Color(0.85f, 0.68f, 0.57f), new Color(0.4f, 0.3f, 0.45f), 0f, 2, 0f),
            ("Walter", "Pike", EMapRegion.Downtown, new Vector3(2f, 0f, -5f), 180f, new Color(0.90f, 0.75f, 0.66f), new Color(0.05f, 0.05f, 0.05f), 0f, 0, 0f),
        };

        /// <summary>What each of the townspeople wears (clothing IDs of worn pieces).</summary>
        static readonly Dictionary<string, string[]> Outfits = new Dictionary<string, string[]>
        {
            { "Hank", new[] { "dressshoes", "collarjacket" } }, { "Bruce", new[] { "combatboots", "blazer", "legendsunglasses" } },
            { "Frank", new[] { "sneakers", "cap" } }, { "Jack", new[] { "sneakers", "jacket" } }, { "Ray", new[] { "combatboots", "goldchain" } },
            { "Keith", new[] { "dressshoes", "polex" } }, { "Harold", new[] { "dressshoes", "blazer" } }, { "Walter", new[] { "dressshoes", "priestgown" } },
            { "Dana", new[] { "combatboots", "cap" } },
        };

        /// <summary>Who is inside which building when the town loads (their schedule's current stay).</summary>
        static readonly (string who, string where)[] Staying = { ("Ray", "Bud's Bar"), ("Keith", "Bud's Bar"), ("Harold", "Church") };

        /// <summary>Forgets the town-wide lists of the previous scene.</summary>
        internal static void Clear()
        {
            Customer.UnlockedCustomers = new Il2CppSystem.Collections.Generic.List<Customer>();
            Customer.LockedCustomers = new Il2CppSystem.Collections.Generic.List<Customer>();
            PoliceOfficer.Officers = new Il2CppSystem.Collections.Generic.List<PoliceOfficer>();
            LoadManager.LastPlayedGame = null;
        }

        internal static void Build()
        {
            NameLayers();
            FaceLayers();
            Items();
            Managers();
            Ui();
            Ground();
            foreach (var (name, at, size, yaw) in Buildings) Building(name, at, size, yaw);
            WeatherEffects();
            Assets();
            var npcController = Figures.Controller(false);
            var people = new Dictionary<string, NPC>();
            foreach (var p in People) people[p.first] = Person(p, npcController);
            Officer(npcController);
            // Where the day's schedules have people now: some are inside the buildings.
            foreach (var (who, where) in Staying) Stay(people[who], Game.Building(where));
            BuildPlayer();
        }

        /// <summary>The schedule keeps the NPC in the building: its stay there is its active entry, and it goes in.</summary>
        internal static void Stay(NPC npc, NPCEnterableBuilding building)
        {
            var stay = npc.Behaviour.gameObject.GetComponent<NPCEvent_StayInBuilding>() ?? npc.Behaviour.gameObject.AddComponent<NPCEvent_StayInBuilding>();
            stay.Building = building;
            npc.Behaviour.ScheduleManager.ActiveAction = stay;
            npc.EnterBuilding(building);
        }

        // ---- layers ----

        internal static int PlayerLayer, InteractionLayer;

        static void NameLayers()
        {
            Engine.LayerNames[6] = "Player";
            Engine.LayerNames[7] = "Invisible";
            Engine.LayerNames[8] = "Interaction";
            PlayerLayer = 6;
            InteractionLayer = 8;
        }

        // ---- items ----

        static void Items()
        {
            // Bud's bottles and the things Bud asks for.
            foreach (var (id, name, stack) in new[]
            {
                ("oldmanjimmys", "Ol' Man Jimmy's", 10), ("chateaulapeepee", "Chateau La Peepee", 10), ("brutdugloop", "Brut du Gloop", 10),
                ("banana", "Banana", 20), ("cuke", "Cuke", 20), ("flumedicine", "Flu Medicine", 20), ("motoroil", "Motor Oil", 10),
                ("horsesemen", "Horse Semen", 10), ("donut", "Donut", 20), ("paracetamol", "Paracetamol", 20),
                ("energydrink", "Energy Drink", 20), ("chili", "Chili", 20), ("mouthwash", "Mouth Wash", 20),
                ("spraypaint", "Spray Paint", 10), ("cigarette", "Cigarette", 20),
            })
                Registry.AddToRegistry(new ItemDefinition { ID = id, Name = name, StackLimit = stack, name = name });

            // Product.
            Registry.AddToRegistry(new ProductDefinition { ID = "ogkush", Name = "OG Kush", DrugType = EDrugType.Marijuana, Price = 38f, StackLimit = 20, name = "OG Kush" });
            Registry.AddToRegistry(new ProductDefinition { ID = "meth", Name = "Meth", DrugType = EDrugType.Methamphetamine, Price = 70f, StackLimit = 20, name = "Meth" });
            Registry.AddToRegistry(new ProductDefinition { ID = "cocaine", Name = "Cocaine", DrugType = EDrugType.Cocaine, Price = 150f, StackLimit = 20, name = "Cocaine" });
            var eyes = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "ShroomEyeball" };
            eyes.SetColor("_BaseColor", new Color(0.75f, 0.4f, 0.9f));
            Registry.AddToRegistry(new ShroomDefinition { ID = "shroom", Name = "Shroom", DrugType = EDrugType.Shrooms, Price = 45f, StackLimit = 20, EyeballMaterial = eyes, name = "Shroom" });

            // Clothes: layers painted on the body, and worn pieces.
            AddClothing("buttonup", "Button-Up Shirt", EClothingSlot.Top, true, Layer("Button-Up Shirt", "Avatar/Layers/Top/ButtonUp", new Color(0.8f, 0.8f, 0.85f)));
            AddClothing("tshirt", "T-Shirt", EClothingSlot.Top, true, Layer("T-Shirt", "Avatar/Layers/Top/T-Shirt", new Color(0.9f, 0.9f, 0.9f)));
            AddClothing("jeans", "Jeans", EClothingSlot.Bottom, true, Layer("Jeans", "Avatar/Layers/Bottom/Jeans", new Color(0.2f, 0.3f, 0.5f)));
            foreach (var (id, name, slot, colorable, path, color, blocksHair) in Pieces)
                AddClothing(id, name, slot, colorable, Piece(name, path, color, blocksHair, PieceBoxes(path)));
            // A shirt known only through the newer avatar data.
            var flannel = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Flannel Shirt" };
            AddClothing("flannelshirt", "Flannel Shirt", EClothingSlot.Top, true, new AvatarObject
            { Name = "Flannel Shirt", AssetPath = "Avatar/Layers/Top/FlannelShirt", Slot = EClothingSlot.Top, Texture = flannel, Colorable = true, name = "Flannel Shirt" });
        }

        /// <summary>The worn pieces of the game the town has (id, name, slot, colorable, asset path, colour, hides hair).</summary>
        static readonly (string id, string name, EClothingSlot slot, bool colorable, string path, Color color, bool blocksHair)[] Pieces =
        {
            ("sneakers", "Sneakers", EClothingSlot.Feet, true, "Avatar/Accessories/Feet/Sneakers/Sneakers", new Color(0.95f, 0.95f, 0.95f), false),
            ("combatboots", "Combat Boots", EClothingSlot.Feet, false, "Avatar/Accessories/Feet/CombatBoots/CombatBoots", new Color(0.08f, 0.08f, 0.08f), false),
            ("dressshoes", "Dress Shoes", EClothingSlot.Feet, false, "Avatar/Accessories/Feet/DressShoes/DressShoes", new Color(0.2f, 0.12f, 0.07f), false),
            ("jacket", "Jacket", EClothingSlot.Outerwear, true, "Avatar/Accessories/Chest/Jacket/Jacket", new Color(0.25f, 0.3f, 0.2f), false),
            ("blazer", "Blazer", EClothingSlot.Outerwear, true, "Avatar/Accessories/Chest/Blazer/Blazer", new Color(0.12f, 0.12f, 0.15f), false),
            ("collarjacket", "Collar Jacket", EClothingSlot.Outerwear, true, "Avatar/Accessories/Chest/CollarJacket/CollarJacket", new Color(0.45f, 0.3f, 0.18f), false),
            ("cap", "Cap", EClothingSlot.Head, true, "Avatar/Accessories/Head/Cap/Cap", new Color(0.6f, 0.1f, 0.1f), true),
            ("legendsunglasses", "Legend Sunglasses", EClothingSlot.Head, false, "Avatar/Accessories/Head/LegendSunglasses/LegendSunglasses", new Color(0.02f, 0.02f, 0.02f), false),
            ("goldchain", "Gold Chain", EClothingSlot.Top, false, "Avatar/Accessories/Neck/GoldChain/GoldChain", new Color(0.9f, 0.75f, 0.2f), false),
            ("polex", "Polex", EClothingSlot.Top, false, "Avatar/Accessories/Hands/Polex/Polex", new Color(0.8f, 0.8f, 0.8f), false),
            ("priestgown", "Priest Gown", EClothingSlot.Outerwear, false, "Avatar/Accessories/Waist/PriestGown/PriestGown", new Color(0.03f, 0.03f, 0.03f), false),
        };

        /// <summary>Blocks of a piece around the bones it covers, by where it is worn (the path's third part).</summary>
        static (string bone, Vector3 from, Vector3 to, float width, float depth)[] PieceBoxes(string path)
        {
            Vector3 R(string b) => Figures.Rest(b);
            Vector3 up = Vector3.up, fwd = Vector3.forward;
            switch (path.Split('/')[2])
            {
                case "Feet":
                    return new[]
                    {
                        ("LeftLowerLeg", R("LeftFoot") + up * 0.03f - fwd * 0.05f, R("LeftToes") + fwd * 0.06f - up * 0.03f, 0.11f, 0.1f),
                        ("RightLowerLeg", R("RightFoot") + up * 0.03f - fwd * 0.05f, R("RightToes") + fwd * 0.06f - up * 0.03f, 0.11f, 0.1f),
                    };
                case "Chest":
                    return new[]
                    {
                        ("Chest", R("Chest") + Vector3.down * 0.05f, R("Head") + Vector3.down * 0.1f, 0.44f, 0.28f),
                        ("LeftUpperArm", R("LeftUpperArm"), R("LeftLowerArm"), 0.12f, 0.12f),
                        ("RightUpperArm", R("RightUpperArm"), R("RightLowerArm"), 0.12f, 0.12f),
                        ("LeftLowerArm", R("LeftLowerArm"), R("LeftHand") - (R("LeftHand") - R("LeftLowerArm")).normalized * 0.03f, 0.1f, 0.1f),
                        ("RightLowerArm", R("RightLowerArm"), R("RightHand") - (R("RightHand") - R("RightLowerArm")).normalized * 0.03f, 0.1f, 0.1f),
                    };
                case "Head":
                    return path.Contains("Sunglasses")
                        ? new[] { ("Head", R("LeftEye") + new Vector3(-0.03f, -0.015f, 0.03f), R("RightEye") + new Vector3(0.03f, -0.015f, 0.03f), 0.035f, 0.01f) }
                        : new[] { ("Head", R("Head") + up * 0.15f, R("Head") + up * 0.23f, 0.21f, 0.23f) };
                case "Neck":
                    return new[] { ("Chest", R("Neck") + Vector3.down * 0.05f, R("Neck") + Vector3.down * 0.02f, 0.16f, 0.17f) };
                case "Hands":
                    return new[] { ("LeftLowerArm", R("LeftHand") + Vector3.right * 0.04f, R("LeftHand") + Vector3.right * 0.01f, 0.095f, 0.095f) };
                default: // Waist: a gown from the chest to the shins
                    return new[] { ("Hips", R("LeftLowerLeg") + Vector3.down * 0.25f + Vector3.right * 0.09f, R("Chest") + up * 0.25f, 0.48f, 0.3f) };
            }
        }

        static void AddClothing(string id, string name, EClothingSlot slot, bool colorable, Object avatarObject) =>
            Registry.AddToRegistry(new ClothingDefinition { ID = id, Name = name, Slot = slot, Colorable = colorable, ClothingAvatarObject = avatarObject, StackLimit = 1, name = name });

        static AvatarLayer Layer(string name, string path, Color color)
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) tex.SetPixel(x, y, color);
            tex.Apply();
            var layer = new AvatarLayer { Name = name, AssetPath = path, Texture = tex, name = name };
            layer.AvatarObjectEquivalent = layer;
            Engine.AddResource(path, layer);
            return layer;
        }

        /// <summary>A worn piece as the game keeps it: a prefab with its Accessory and a skinned mesh bent by the body's bones.</summary>
        static GameObject Piece(string name, string path, Color color, bool blocksHair,
            (string bone, Vector3 from, Vector3 to, float width, float depth)[] boxes)
        {
            string baseName = path.Substring(path.LastIndexOf('/') + 1);
            var go = new GameObject(baseName);
            var mesh = new GameObject(baseName + "_Mesh");
            mesh.transform.SetParent(go.transform, false);
            var r = mesh.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = Figures.RestMesh(baseName, boxes);
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = baseName };
            mat.SetColor("_BaseColor", color);
            r.sharedMaterial = mat;
            var acc = go.AddComponent<Accessory>();
            acc.Name = name;
            acc.AssetPath = path;
            acc.ShouldBlockHair = blocksHair;
            acc.AvatarObjectEquivalent = go;
            Engine.AddResource(path, go);
            return go;
        }

        /// <summary>The game's face drawings, one per expression (Avatar/Layers/Face/Face_*).</summary>
        static void FaceLayers()
        {
            Figures.FaceTextures.Clear();
            // expression, mouth curve (+ smiles), mouth open, brows
            foreach (var (expr, curve, open) in new[]
            {
                ("Agape", 0, 3), ("Agitated", -1, 0), ("FrownPout", -2, 0), ("Neutral", 0, 0), ("NeutralPout", 0, 1), ("OpenMouthSmile", 2, 2),
                ("Scared", -1, 2), ("SlightFrown", -1, 0), ("SlightSmile", 1, 0), ("Smile", 2, 0), ("SmugPout", 1, 1), ("Surprised", 0, 2),
            })
            {
                var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Face_" + expr };
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) tex.SetPixel(x, y, Color.clear);
                foreach (int ex in new[] { 10, 21 }) for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) tex.SetPixel(ex + dx, 20 + dy, Color.black);
                for (int x = 11; x <= 20; x++)
                {
                    float u = (x - 15.5f) / 4.5f;
                    int y = 9 + Mathf.RoundToInt(curve * u * u);
                    for (int k = 0; k <= open; k++) tex.SetPixel(x, y - k, new Color(0.35f, 0.1f, 0.1f));
                }
                tex.Apply();
                Figures.FaceTextures[expr] = tex;
                var layer = new AvatarLayer { Name = "Face_" + expr, AssetPath = "Avatar/Layers/Face/Face_" + expr, Texture = tex, name = "Face_" + expr };
                layer.AvatarObjectEquivalent = layer;
                Engine.AddResource(layer.AssetPath, layer);
            }
        }

        // ---- managers and screens ----

        static void Managers()
        {
            var go = new GameObject("Managers");
            var money = go.AddComponent<MoneyManager>();
            money.LaunderingNotificationIcon = Icon("LaunderingIcon", new Color(0.3f, 0.8f, 0.3f));
            money.ChangeCashBalance(500f, false, false);
            var time = go.AddComponent<TimeManager>();
            time.ElapsedDays = 0;
            time.SetTime_Server(700);
            go.AddComponent<SaveManager>();
            var load = go.AddComponent<LoadManager>();
            Directory.CreateDirectory(SaveFolder);
            var save = new SaveInfo(SaveFolder);
            load.StartGame(save, false, false);
        }

        static void Ui()
        {
            var go = new GameObject("UI");
            var hud = go.AddComponent<HUD>();
            hud.canvas = Child(go.transform, "HUDCanvas", Vector3.zero).gameObject.AddComponent<Canvas>();
            go.AddComponent<NotificationsManager>();
            var compass = go.AddComponent<CompassManager>();
            compass.Canvas = Child(go.transform, "CompassCanvas", Vector3.zero).gameObject.AddComponent<Canvas>();
            go.AddComponent<HandoverScreen>();
        }

        static Sprite Icon(string name, Color color)
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) tex.SetPixel(x, y, color);
            tex.Apply();
            var s = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        // ---- places ----

        static void Ground()
        {
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.transform.position = new Vector3(30f, 0f, 0f);
            ground.transform.localScale = new Vector3(20f, 1f, 20f);
            // The street at the nightclub, lower down.
            var street = GameObject.CreatePrimitive(PrimitiveType.Plane);
            street.name = "Ground";
            street.transform.position = new Vector3(-52f, -4.1f, 157f);
            street.transform.localScale = new Vector3(6f, 1f, 6f);
        }

        /// <summary>
        /// A building: its shell behind the origin (+z), and one static door in the front wall at
        /// the origin, with the interaction prompt at hand height and the access point 1.2 m out
        /// in the street, facing the door.
        /// </summary>
        static void Building(string name, Vector3 at, Vector3 size, float yaw)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var building = root.AddComponent<NPCEnterableBuilding>();
            building.BuildingName = name;

            var shell = GameObject.CreatePrimitive(PrimitiveType.Cube);
            shell.name = "Shell";
            shell.transform.SetParent(root.transform, false);
            shell.transform.localPosition = new Vector3(0f, size.y * 0.5f, size.z * 0.5f);
            shell.transform.localScale = size;

            var doorGo = new GameObject("Door");
            doorGo.transform.SetParent(root.transform, false);
            var door = doorGo.AddComponent<StaticDoor>();
            var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            panel.name = "DoorPanel";
            panel.transform.SetParent(doorGo.transform, false);
            panel.transform.localPosition = new Vector3(0f, 1.05f, -0.03f);
            panel.transform.localScale = new Vector3(1f, 2.1f, 0.06f);

            var intGo = new GameObject("IntObj");
            intGo.layer = InteractionLayer;
            intGo.transform.SetParent(doorGo.transform, false);
            intGo.transform.localPosition = new Vector3(0f, 1.2f, -0.08f);
            var io = intGo.AddComponent<InteractableObject>();
            io.MaxInteractionRange = 3f;
            door.IntObj = io;
            // The game's own door prompt (until the mod takes the door): knock when allowed, else hidden.
            io.onHovered.AddListener(() =>
            {
                if (door.CanKnock) { io.SetMessage("Knock"); io.SetInteractableState(InteractableObject.EInteractableState.Default); }
                else io.SetInteractableState(InteractableObject.EInteractableState.Disabled);
            });

            door.AccessPoint = Child(doorGo.transform, "AccessPoint", new Vector3(0f, 0f, -1.2f));
            building.Doors = new[] { door };
            if (name == "Nightclub") BuildingMusic(root.transform, size);
        }

        // The game's own music playing in the club building (a second of silence, looped).
        static void BuildingMusic(Transform building, Vector3 size)
        {
            var music = Child(building, "Music", new Vector3(0f, 2f, size.z * 0.5f)).gameObject.AddComponent<AudioSource>();
            music.clip = AudioClip.Create("nightclub_music_muffled", 44100, 1, 44100, false);
            music.loop = true;
            music.Play();
        }

        static void WeatherEffects()
        {
            var go = new GameObject("Weather");
            var wec = go.AddComponent<WeatherEffectController>();
            var rain = Child(go.transform, "Rain", new Vector3(30f, 25f, 0f)).gameObject.AddComponent<ParticleSystem>();
            rain.Play();
            wec.particleEffects.Add(rain);
        }

        /// <summary>What the game loads from Resources: the bottle of beer characters hold.</summary>
        static void Assets()
        {
            var beer = new GameObject("Beer");
            var eq = beer.AddComponent<AvatarEquippable>();
            eq.Hand = AvatarEquippable.EHand.Right;
            eq.AnimationTrigger = "RightArm_Hold_ClosedHand";
            eq.TriggerType = AvatarEquippable.ETriggerType.Trigger;
            eq.AlignmentPoint = Child(beer.transform, "AlignmentPoint", new Vector3(0f, 0.08f, 0f));
            var bottle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bottle.name = "BeerBottle";
            Object.DestroyImmediate(bottle.GetComponent<Collider>());
            bottle.transform.SetParent(beer.transform, false);
            bottle.transform.localPosition = new Vector3(0f, 0.11f, 0f);
            bottle.transform.localScale = new Vector3(0.065f, 0.11f, 0.065f);
            var glass = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "BeerGlass" };
            glass.SetColor("_BaseColor", new Color(0.37f, 0.22f, 0.08f, 0.9f));
            bottle.GetComponent<MeshRenderer>().sharedMaterial = glass;
            Engine.AddResource("Avatar/Equippables/Beer", beer);

            // The game's jukebox prefab and the songs it holds (a second of silence each).
            var juke = new GameObject("jukebox_built").AddComponent<Il2CppScheduleOne.ObjectScripts.Jukebox>();
            juke.TrackList = System.Array.ConvertAll(new[] { ("Hillside Hoedown", "The Westville Pickers"), ("Neon Highway", "Kara Volt") },
                t => new Il2CppScheduleOne.ObjectScripts.Jukebox.Track
                { TrackName = t.Item1, ArtistName = t.Item2, Clip = AudioClip.Create(t.Item1, 44100, 1, 44100, false) });
            Engine.AddResource("decoration/jukebox/jukebox_built", juke.gameObject);
        }

        // ---- people ----

        static NPC Person((string first, string last, EMapRegion region, Vector3 at, float yaw, Color skin, Color clothes, float gender, int customer, float addiction) p,
            RuntimeAnimatorController controller, bool officer = false)
        {
            var go = new GameObject(p.first + " " + p.last);
            go.transform.position = p.at;
            go.transform.rotation = Quaternion.Euler(0f, p.yaw, 0f);
            NPC npc = officer ? go.AddComponent<PoliceOfficer>() : go.AddComponent<NPC>();
            npc.FirstName = p.first;
            npc.LastName = p.last;
            npc.ID = (p.first + "_" + p.last).ToLowerInvariant();
            npc.Region = p.region;
            npc.Avatar = Figures.Build(go.transform, p.first, p.skin, p.clothes, p.gender, controller);
            if (Outfits.TryGetValue(p.first, out string[] worn))
                foreach (string id in worn)
                    Figures.Wear(npc.Avatar, (GameObject)((ClothingDefinition)Registry.GetItem(id)).ClothingAvatarObject);
            npc.Actions = go.AddComponent<NPCActions>();
            npc.DialogueHandler = go.AddComponent<DialogueHandler>();
            npc.DialogueHandler.LookPosition = Child(go.transform, "LookPosition", new Vector3(0f, 1.6f, 0f));
            npc.Behaviour = Child(go.transform, "Behaviour", Vector3.zero).gameObject.AddComponent<NPCBehaviour>();
            npc.Behaviour.ScheduleManager = npc.Behaviour.gameObject.AddComponent<NPCScheduleManager>();
            npc.Behaviour.GenericDialogueBehaviour = npc.Behaviour.gameObject.AddComponent<GenericDialogueBehaviour>();
            npc.VoiceOverEmitter = go.AddComponent<VOEmitter>();
            npc.VoiceOverEmitter._defaultVODatabase = Voice(npc.ID, 0.8f + 0.05f * (npc.ID.Length % 8));
            npc.VoiceOverEmitter._currentDatabase = npc.VoiceOverEmitter._defaultVODatabase;
            npc.MugshotSprite = Icon(npc.ID + "_Mugshot", p.skin);
            if (p.customer != 0)
            {
                var c = go.AddComponent<Customer>();
                c.CustomerData = new CustomerData { name = npc.ID + "_Data" };
                foreach (string prop in p.addiction > 0.5f ? new[] { "Energizing", "Euphoric" } : new[] { "Calming" })
                    c.CustomerData.PreferredProperties.Add(new Il2CppScheduleOne.Properties.Property { Name = prop, name = prop });
                c.CurrentAddiction = p.addiction;
                (p.customer == 1 ? Customer.UnlockedCustomers : Customer.LockedCustomers).Add(c);
            }
            return npc;
        }

        static void Officer(RuntimeAnimatorController controller)
        {
            var npc = Person(("Dana", "Cole", EMapRegion.Downtown, new Vector3(48f, 0f, -16f), 0f, new Color(0.7f, 0.55f, 0.45f),
                new Color(0.1f, 0.15f, 0.35f), 1f, 0, 0f), controller, officer: true);
            PoliceOfficer.Officers.Add((PoliceOfficer)npc);
        }

        /// <summary>A voice: one short vowel-like sound for each kind of line, at this pitch.</summary>
        static VODatabase Voice(string id, float pitch)
        {
            var db = new VODatabase { name = id + "_Voice" };
            int rate = 22050;
            foreach (EVOLineType type in System.Enum.GetValues(typeof(EVOLineType)))
            {
                int n = rate * 6 / 10;
                var data = new float[n];
                float f0 = 120f * pitch * (1f + 0.04f * (int)type);
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / rate;
                    float env = Mathf.Sin(Mathf.PI * i / n);
                    data[i] = env * 0.3f * (Mathf.Sin(2f * Mathf.PI * f0 * t) + 0.5f * Mathf.Sin(4f * Mathf.PI * f0 * t) + 0.25f * Mathf.Sin(6f * Mathf.PI * f0 * t));
                }
                var clip = AudioClip.Create(id + "_" + type, n, 1, rate, false);
                clip.SetData(data, 0);
                db.Entries.Add(new VODatabase.Entry { LineType = type, Clips = new[] { clip } });
            }
            return db;
        }

        // ---- the player ----

        static void BuildPlayer()
        {
            // The player's object is the capsule controller: its position is the capsule's centre.
            // It has no collider here, so the mod's queries never meet the player's own body.
            var go = new GameObject("Player");
            go.layer = PlayerLayer;
            go.transform.position = PlayerStart + Vector3.up * PlayerMovement.CentreHeight;
            var player = go.AddComponent<Player>();
            go.AddComponent<PlayerMovement>();
            go.AddComponent<PlayerInventory>();
            StubHost.Engine.InputTaken -= PlayerInventory.TakeHotbarKeys;
            StubHost.Engine.InputTaken += PlayerInventory.TakeHotbarKeys;
            StubHost.Engine.InputTaken -= PlayerMovement.Settle;
            StubHost.Engine.InputTaken += PlayerMovement.Settle;
            player.Clothing = go.AddComponent<PlayerClothing>();

            var camContainer = Child(go.transform, "CameraContainer", new Vector3(0f, EyeHeight - PlayerMovement.CentreHeight, 0f));
            camContainer.gameObject.AddComponent<PlayerCamera>();
            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            camGo.transform.SetParent(camContainer, false);
            camGo.AddComponent<Camera>().fieldOfView = 70f;

            player.Avatar = Figures.Build(go.transform, "Player", new Color(0.88f, 0.72f, 0.6f), new Color(0.8f, 0.8f, 0.85f), 0f, Figures.Controller(true));
            player.Avatar.transform.localPosition = Vector3.down * PlayerMovement.CentreHeight; // the body stands on the feet
            foreach (var l in player.Avatar.GetComponentsInChildren<Transform>(true)) l.gameObject.layer = PlayerLayer;

            // dressed: shirt, jeans, sneakers, jacket
            var outfit = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Avatar.SerializedAvatarObject>();
            foreach (var (slot, id) in new[] { (EClothingSlot.Top, "buttonup"), (EClothingSlot.Bottom, "jeans"), (EClothingSlot.Feet, "sneakers"), (EClothingSlot.Outerwear, "jacket") })
            {
                var item = (ClothingInstance)Registry.GetItem(id).GetDefaultInstance(1);
                player.Clothing.GetClothingSlot(slot).SetStoredItem(item);
                outfit.Add(item.GetSerializedAvatarObject());
            }
            player.Avatar.Appearance.ApplyOutfit(outfit);
            player.SetThirdPersonMeshesVisibility(false);
        }

        static Transform Child(Transform parent, string name, Vector3 localPos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            return t;
        }
    }
}
