// Stand-in for the game: the character figures of the stand-in town (a humanoid bone hierarchy, a
// skinned body, eyes, an animator with named clips of placeholder motion, the avatar's parts and
// its biped IK), for running the mod outside the game.
using System.Collections.Generic;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Avatar.Impostors;
using Il2CppScheduleOne.Tools;
using UnityEngine;
using GameAvatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace StubHost
{
    /// <summary>
    /// Builds one character: Avatar object (the avatar's components) with a "Model" child holding
    /// the Animator, the bone hierarchy from "Hips" down and the "BodyContainer" with the skinned
    /// body. Bones carry the names of Unity's humanoid rig; fingers are named like
    /// "LeftHandIndex1" (1 proximal, 2 intermediate, 3 distal).
    /// </summary>
    internal static class Figures
    {
        // The game's layered avatar shader (skin, clothing layers, face layers) that body and face wear.
        const string AvatarShader = "Shader Graphs/Avatar";
        /// <summary>The game's face drawings by expression, as the town loaded them (Avatar/Layers/Face/Face_*).</summary>
        internal static readonly Dictionary<string, Texture2D> FaceTextures = new Dictionary<string, Texture2D>();

        /// <summary>Standing height of a figure at scale 1 (top of the head), in metres.</summary>
        internal const float Height = 1.78f;

        // name, parent ("" = the Model object), local position at scale 1, human bone (or -1).
        static readonly List<(string name, string parent, Vector3 pos, int bone)> Skeleton = BuildSkeleton();

        static List<(string, string, Vector3, int)> BuildSkeleton()
        {
            var s = new List<(string, string, Vector3, int)>
            {
                ("Hips", "", new Vector3(0f, 0.98f, 0f), (int)HumanBodyBones.Hips),
                ("Spine", "Hips", new Vector3(0f, 0.10f, 0f), (int)HumanBodyBones.Spine),
                ("Chest", "Spine", new Vector3(0f, 0.13f, 0f), (int)HumanBodyBones.Chest),
                ("UpperChest", "Chest", new Vector3(0f, 0.13f, 0f), (int)HumanBodyBones.UpperChest),
                ("Neck", "UpperChest", new Vector3(0f, 0.16f, 0f), (int)HumanBodyBones.Neck),
                ("Head", "Neck", new Vector3(0f, 0.09f, 0.01f), (int)HumanBodyBones.Head),
                ("Jaw", "Head", new Vector3(0f, 0.01f, 0.05f), (int)HumanBodyBones.Jaw),
                ("LeftEye", "Head", new Vector3(-0.032f, 0.075f, 0.085f), (int)HumanBodyBones.LeftEye),
                ("RightEye", "Head", new Vector3(0.032f, 0.075f, 0.085f), (int)HumanBodyBones.RightEye),
            };
            foreach (string side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -1f : 1f;
                HumanBodyBones B(string n) => (HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones), side + n);
                s.Add((side + "Shoulder", "UpperChest", new Vector3(0.04f * x, 0.12f, 0f), (int)B("Shoulder")));
                s.Add((side + "UpperArm", side + "Shoulder", new Vector3(0.13f * x, 0f, 0f), (int)B("UpperArm")));
                s.Add((side + "LowerArm", side + "UpperArm", new Vector3(0.27f * x, 0f, 0f), (int)B("LowerArm")));
                s.Add((side + "Hand", side + "LowerArm", new Vector3(0.25f * x, 0f, 0f), (int)B("Hand")));
                // Fingers: Unity's Proximal/Intermediate/Distal are 1/2/3; Little is "Pinky".
                var fingers = new[] { ("Thumb", "Thumb", new Vector3(0.025f, -0.012f, 0.03f)), ("Index", "Index", new Vector3(0.09f, 0f, 0.03f)),
                    ("Middle", "Middle", new Vector3(0.095f, 0f, 0.01f)), ("Ring", "Ring", new Vector3(0.09f, 0f, -0.01f)), ("Little", "Pinky", new Vector3(0.08f, 0f, -0.03f)) };
                string[] joints = { "Proximal", "Intermediate", "Distal" };
                foreach (var (human, rig, basePos) in fingers)
                {
                    string parent = side + "Hand";
                    for (int j = 0; j < 3; j++)
                    {
                        string name = side + "Hand" + rig + (j + 1);
                        Vector3 p = j == 0 ? new Vector3(basePos.x * x, basePos.y, basePos.z) : new Vector3((human == "Thumb" ? 0.028f : 0.032f) * x, 0f, 0f);
                        s.Add((name, parent, p, (int)B(human + joints[j])));
                        parent = name;
                    }
                }
                s.Add((side + "UpperLeg", "Hips", new Vector3(0.09f * x, -0.05f, 0f), (int)B("UpperLeg")));
                s.Add((side + "LowerLeg", side + "UpperLeg", new Vector3(0f, -0.42f, 0f), (int)B("LowerLeg")));
                s.Add((side + "Foot", side + "LowerLeg", new Vector3(0f, -0.42f, 0f), (int)B("Foot")));
                s.Add((side + "Toes", side + "Foot", new Vector3(0f, -0.06f, 0.12f), (int)B("Toes")));
            }
            return s;
        }

        /// <summary>The clips every character's animator holds (name, seconds, root speed m/s forward, loops).</summary>
        static readonly (string name, float length, float speed, bool loop)[] ClipTable =
        {
            ("MaleIdle", 4f, 0f, true), ("FemaleIdle", 4f, 0f, true), ("BasicMotions@Walk01 - Forwards", 1.1f, 1.4f, true), ("Run", 0.8f, 4f, true),
            ("House Dancing", 8f, 0f, true), ("Shuffling", 6f, 0f, true), ("Silly Dancing", 7f, 0f, true),
            ("Sitting", 5f, 0f, true), ("Sitting Idle", 6f, 0f, true), ("Stand up from back", 3f, 0f, false),
            ("ConversationGesture1", 3f, 0f, false), ("Thumbs Up", 1.5f, 0f, false), ("Nod", 1f, 0f, false), ("DisagreeWave", 2f, 0f, false),
            ("GrabItem", 1.2f, 0f, false), ("Snort", 2f, 0f, false), ("Eat", 2.5f, 0f, false), ("Smoke", 6f, 0f, true), ("Drink", 3f, 0f, false),
            ("Typing", 4f, 0f, true), ("PourItem", 2.5f, 0f, false), ("Pissing", 8f, 0f, true), ("NewPissing", 8f, 0f, true),
            ("Vomiting", 4f, 0f, true), ("NewVomiting", 4f, 0f, true), ("Skateboard_Idle", 4f, 0f, true),
        };

        /// <summary>
        /// Placeholder motion, not the game's art: every clip turns these bones (local axis, degrees)
        /// back and forth once over its length, each bone at its own phase, shifted per clip.
        /// </summary>
        static readonly (string bone, Vector3 axis, float degrees)[] ClipBones =
        {
            ("Spine", Vector3.right, 3f), ("UpperChest", Vector3.up, 4f), ("Head", Vector3.right, 5f),
            ("LeftUpperArm", Vector3.forward, 6f), ("RightUpperArm", Vector3.forward, -6f),
            ("LeftLowerArm", Vector3.up, 8f), ("RightLowerArm", Vector3.up, -8f),
        };

        /// <summary>Keys per bone curve (both ends included, so a looping clip joins up).</summary>
        const int ClipKeys = 9;

        static AnimationClip PlaceholderClip(int index)
        {
            var (name, length, speed, loop) = ClipTable[index];
            AnimationClip clip = Media.Clip(name, length, new Vector3(0f, 0f, speed), loop);
            for (int b = 0; b < ClipBones.Length; b++)
            {
                var (bone, axis, degrees) = ClipBones[b];
                float phase = index + b * 2f * Mathf.PI / ClipBones.Length;
                var times = new float[ClipKeys];
                var rotations = new Quaternion[ClipKeys];
                for (int k = 0; k < ClipKeys; k++)
                {
                    times[k] = length * k / (ClipKeys - 1);
                    rotations[k] = Quaternion.AngleAxis(degrees * Mathf.Sin(2f * Mathf.PI * k / (ClipKeys - 1) + phase), axis);
                }
                Media.RotationKeys(clip, bone, times, rotations);
            }
            // As a humanoid clip poses the whole body, the other bones below the hips (not the eyes
            // and jaw) are held at rest.
            foreach (var (joint, _, _, human) in Skeleton)
                if (human > (int)HumanBodyBones.Hips && (human < (int)HumanBodyBones.LeftEye || human > (int)HumanBodyBones.Jaw)
                    && System.Array.FindIndex(ClipBones, c => c.bone == joint) < 0)
                    Media.RotationKeys(clip, joint, new[] { 0f, length }, new[] { Quaternion.identity, Quaternion.identity });
            return clip;
        }

        static readonly (string name, AnimatorControllerParameterType type)[] NpcParameters =
        {
            ("Direction", AnimatorControllerParameterType.Float), ("Sitting", AnimatorControllerParameterType.Bool),
            ("IsCasualSitting", AnimatorControllerParameterType.Bool), ("IsDancing1", AnimatorControllerParameterType.Bool),
            ("IsDancing2", AnimatorControllerParameterType.Bool), ("IsDancing3", AnimatorControllerParameterType.Bool),
            ("SkateIdle", AnimatorControllerParameterType.Bool), ("IsPissing", AnimatorControllerParameterType.Bool),
            ("IsVomiting", AnimatorControllerParameterType.Bool), ("Smoking", AnimatorControllerParameterType.Bool),
            ("Drinking", AnimatorControllerParameterType.Bool), ("IsTyping", AnimatorControllerParameterType.Bool),
            ("PourItem", AnimatorControllerParameterType.Bool), ("ConversationGesture1", AnimatorControllerParameterType.Trigger),
            ("ThumbsUp", AnimatorControllerParameterType.Trigger), ("Nod", AnimatorControllerParameterType.Trigger),
            ("DisagreeWave", AnimatorControllerParameterType.Trigger), ("GrabItem", AnimatorControllerParameterType.Trigger),
            ("Snort", AnimatorControllerParameterType.Trigger), ("Eat", AnimatorControllerParameterType.Trigger),
        };

        static readonly (string name, AnimatorControllerParameterType type)[] PlayerParameters =
        {
            ("Sitting", AnimatorControllerParameterType.Bool), ("Drinking", AnimatorControllerParameterType.Bool),
            ("Smoking", AnimatorControllerParameterType.Bool), ("RightArm_HoldPhone_Raised", AnimatorControllerParameterType.Bool),
            ("RightArm_HoldPhone_Lowered", AnimatorControllerParameterType.Bool), ("RightArm_Hold_ClosedHand", AnimatorControllerParameterType.Trigger),
            ("RightArm_Hold_OpenHand", AnimatorControllerParameterType.Trigger), ("EndAction", AnimatorControllerParameterType.Trigger),
        };

        // The NPC controller's base layer: "Standing" (idle and walking by Direction) and the poses its bools lead to.
        static readonly (string parameter, string state)[] NpcPoseStates =
        {
            ("IsDancing1", "Dancing"), ("IsDancing2", "Shuffling"), ("IsDancing3", "House Dancing"), ("IsCasualSitting", "Sitting Idle"),
            ("Sitting", "Sitting"), ("SkateIdle", "Skate Idle"), ("IsPissing", "Pissing"), ("IsVomiting", "Vomiting"),
        };

        // The NPC controller's states that play a clip of another name.
        static readonly (string state, string clip)[] NpcStateClips =
        {
            ("Standing", "MaleIdle"), ("Dancing", "Silly Dancing"), ("Skate Idle", "Skateboard_Idle"), ("Get Up (Back)", "Stand up from back"),
        };

        /// <summary>The animator controller of the town's characters (player: the player's own one).</summary>
        internal static RuntimeAnimatorController Controller(bool player)
        {
            var clips = new AnimationClip[ClipTable.Length];
            for (int i = 0; i < clips.Length; i++) clips[i] = PlaceholderClip(i);
            var table = player ? PlayerParameters : NpcParameters;
            var parameters = new AnimatorControllerParameter[table.Length];
            for (int i = 0; i < table.Length; i++) parameters[i] = new AnimatorControllerParameter { name = table[i].name, type = table[i].type };
            return Media.Controller(player ? "PlayerAnimator" : "NPCAnimator", clips,
                new[] { "Base Layer", "Upper Body" }, new[] { player ? "MaleIdle" : "Standing", "Empty" }, parameters,
                player ? null : NpcPoseStates, player ? null : NpcStateClips);
        }

        /// <summary>
        /// A character under parent, facing the parent's +z, feet at its origin. skin and clothes
        /// colour the body material; scale sizes the whole figure.
        /// </summary>
        internal static GameAvatar Build(Transform parent, string name, Color skin, Color clothes, float gender,
            RuntimeAnimatorController controller, float scale = 1f)
        {
            var root = new GameObject("Avatar");
            root.transform.SetParent(parent, false);
            var avatar = root.AddComponent<GameAvatar>();

            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            model.transform.localScale = new Vector3(scale, scale, scale);

            // bones
            var bones = new Dictionary<string, Transform>();
            var boneNames = new Dictionary<HumanBodyBones, string>();
            foreach (var (boneName, parentName, pos, bone) in Skeleton)
            {
                var t = new GameObject(boneName).transform;
                t.SetParent(parentName == "" ? model.transform : bones[parentName], false);
                t.localPosition = pos;
                bones[boneName] = t;
                if (bone >= 0) boneNames[(HumanBodyBones)bone] = boneName;
            }

            var animator = model.AddComponent<Animator>();
            animator.avatar = Media.HumanAvatar(name + "Avatar", boneNames, scale);
            animator.runtimeAnimatorController = controller;
            foreach (var kv in boneNames) Media.SetBone(animator, kv.Key, bones[kv.Value]);

            // hands: what is held sits in the right hand's container
            var rightContainer = Child(bones["RightHand"], "RightHandContainer", new Vector3(0.08f, -0.02f, 0f));
            var rightAlign = Child(rightContainer, "RightHandAlignmentPoint", Vector3.zero);
            var leftAlign = Child(bones["LeftHand"], "LeftHandAlignmentPoint", new Vector3(-0.08f, -0.02f, 0f));

            // body
            var bodyContainer = Child(model.transform, "BodyContainer", Vector3.zero);
            var bodyMat = new Material(Shader.Find(AvatarShader)) { name = "Body" };
            bodyMat.SetColor("_BaseColor", skin);
            bodyMat.SetColor("_SkinColor", skin);
            bodyMat.SetColor("_Layer_1_Color", clothes);
            bodyMat.SetColor("_Layer_2_Color", new Color(clothes.r * 0.6f, clothes.g * 0.6f, clothes.b * 0.6f, 1f));
            var body = Child(bodyContainer, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            var bodyBones = new Transform[BodyBones.Length];
            for (int i = 0; i < bodyBones.Length; i++) bodyBones[i] = bones[BodyBones[i]];
            body.sharedMesh = BodyMesh();
            body.bones = bodyBones;
            body.rootBone = bones["Hips"];
            body.sharedMaterial = bodyMat;
            // the face: a layer texture of the game's faces on the front of the head
            var faceMat = new Material(Shader.Find(AvatarShader)) { name = "Face" };
            faceMat.SetColor("_Layer_0_Color", skin);
            if (FaceTextures.TryGetValue("Neutral", out Texture2D neutral)) faceMat.SetTexture("_Layer_1_Texture", neutral);
            var face = Child(bodyContainer, "Face", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            face.sharedMesh = FaceMesh();
            face.bones = bodyBones;
            face.rootBone = bones["Hips"];
            face.sharedMaterial = faceMat;

            // eyes
            var leftEye = BuildEye(bones["LeftEye"], "LeftEye");
            BuildEye(bones["RightEye"], "RightEye");

            // the low-detail stand-in shown while culled
            var impostorGo = Child(root.transform, "Impostor", Vector3.zero).gameObject;
            impostorGo.AddComponent<AvatarImpostor>();
            impostorGo.SetActive(false);

            // the avatar's parts
            avatar.Animation = root.AddComponent<AvatarAnimation>();
            avatar.LookController = root.AddComponent<AvatarLookController>();
            avatar.LookController.Aim = root.AddComponent<AimIK>();
            avatar.Effects = root.AddComponent<AvatarEffects>();
            var skinSmoother = root.AddComponent<ColorSmoother>();
            skinSmoother.Default = skin;
            avatar.Effects.SkinColorSmoother = skinSmoother;
            var vomit = Child(bones["Head"], "VomitParticles", new Vector3(0f, 0f, 0.1f)).gameObject.AddComponent<ParticleSystem>();
            avatar.Effects.VomitParticles = vomit;
            // the eye controller sits between the eyes, on the head bone, as on the game's avatars
            avatar.Eyes = Child(bones["Head"], "Eyes", (bones["LeftEye"].localPosition + bones["RightEye"].localPosition) / 2f).gameObject.AddComponent<EyeController>();
            avatar.Eyes._leftEye = leftEye;
            avatar.EmotionManager = root.AddComponent<AvatarEmotionManager>();
            foreach (var (preset, expression, top, bottom) in new[] { ("Neutral", "Neutral", 0.5f, 0.5f), ("Happy", "Smile", 0.45f, 0.6f),
                ("Meth", "Agitated", 0.15f, 0.5f), ("Cocaine", "Surprised", 0.8f, 0.6f), ("Shroom", "Agape", 0.6f, 0.4f) })
            {
                var faceObject = new FaceAvatarObject { name = "Face_" + preset };
                faceObject.FaceTexture = FaceTextures.TryGetValue(expression, out Texture2D t) ? t : null;
                avatar.EmotionManager.EmotionPresets.Add(new AvatarEmotionPreset
                {
                    PresetName = preset,
                    LeftEyeRestingPosition = new Eye.EyeLidConfiguration { TopLidOpenness = top, BottomLidOpenness = bottom },
                    FaceAvatarObject = faceObject,
                });
            }
            avatar.Appearance = new AvatarAppearance { Gender = gender, PrimarySkinTone = skin };

            var ikController = root.AddComponent<AvatarIKController>();
            var ik = root.AddComponent<BipedIK>();
            ik.references.leftThigh = bones["LeftUpperLeg"];
            ik.references.leftCalf = bones["LeftLowerLeg"];
            ik.references.leftFoot = bones["LeftFoot"];
            ik.references.leftHand = bones["LeftHand"];
            ik.references.rightHand = bones["RightHand"];
            ik.enabled = false;
            ikController.BodyIK = ik;

            avatar.BodyContainer = bodyContainer;
            avatar.HipBone = bones["Hips"];
            avatar.LeftShoulder = bones["LeftShoulder"];
            avatar.RightShoulder = bones["RightShoulder"];
            avatar.RightHandContainer = rightContainer;
            avatar.RightHandAlignmentPoint = rightAlign;
            avatar.LeftHandAlignmentPoint = leftAlign;
            avatar._impostor = impostorGo.GetComponent<AvatarImpostor>();
            return avatar;
        }

        static Transform Child(Transform parent, string name, Vector3 localPos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            return t;
        }

        static Eye BuildEye(Transform bone, string name)
        {
            var go = Child(bone, name + "Ball", Vector3.zero).gameObject;
            var eye = go.AddComponent<Eye>();
            eye._defaultEyelidRestingPosition = new Eye.EyeLidConfiguration { TopLidOpenness = 0.5f, BottomLidOpenness = 0.5f };
            eye._topLidContainer = Child(go.transform, "TopLidContainer", Vector3.zero);
            eye._bottomLidContainer = Child(go.transform, "BottomLidContainer", Vector3.zero);
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ball.name = "Eyeball";
            Object.DestroyImmediate(ball.GetComponent<Collider>());
            ball.transform.SetParent(go.transform, false);
            ball.transform.localScale = new Vector3(0.024f, 0.024f, 0.024f);
            var white = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Eyeball" };
            white.SetColor("_BaseColor", Color.white);
            eye._eyeballRenderer = ball.GetComponent<MeshRenderer>();
            eye._eyeballRenderer.sharedMaterial = white;
            eye._pupilContainer = Child(go.transform, "PupilContainer", new Vector3(0f, 0f, 0.011f));
            var pupil = Child(eye._pupilContainer, "Pupil", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            var black = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Pupil" };
            black.SetColor("_BaseColor", Color.black);
            pupil.sharedMaterial = black;
            eye._pupilRenderer = pupil;
            eye._lookOrigin = Child(go.transform, "LookOrigin", Vector3.zero);
            return eye;
        }

        /// <summary>The bones the body (and every worn piece) is skinned to, in this order.</summary>
        internal static readonly string[] BodyBones =
        {
            "Hips", "Chest", "Head", "LeftUpperLeg", "RightUpperLeg", "LeftLowerLeg", "RightLowerLeg",
            "LeftUpperArm", "RightUpperArm", "LeftLowerArm", "RightLowerArm", "LeftHand", "RightHand",
        };

        /// <summary>Where a bone sits in the Model's space in the rest pose (all bones unrotated).</summary>
        internal static Vector3 Rest(string bone)
        {
            foreach (var (name, parent, pos, _) in Skeleton)
                if (name == bone) return parent == "" ? pos : Rest(parent) + pos;
            throw new System.ArgumentException("no bone " + bone);
        }

        static int BoneIndex(string bone) => System.Array.IndexOf(BodyBones, bone);

        /// <summary>
        /// A blocky mesh in the Model's space, skinned to BodyBones and bound in the rest pose:
        /// each box runs from one point to another and moves with one bone.
        /// </summary>
        internal static Mesh RestMesh(string name, params (string bone, Vector3 from, Vector3 to, float width, float depth)[] boxes)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var weights = new List<BoneWeight>();
            foreach (var (bone, a, b, width, depth) in boxes)
            {
                Vector3 axis = b - a;
                Vector3 side = Mathf.Abs(axis.normalized.y) > 0.7f ? Vector3.right : Vector3.up;
                Vector3 w = side * (width * 0.5f), d = Vector3.forward * (depth * 0.5f);
                int start = verts.Count;
                foreach (Vector3 end in new[] { a, b })
                {
                    verts.Add(end - w - d); verts.Add(end + w - d); verts.Add(end + w + d); verts.Add(end - w + d);
                }
                int[] faces = { 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7, 0, 3, 2, 0, 2, 1, 4, 5, 6, 4, 6, 7 };
                foreach (int f in faces) tris.Add(start + f);
                int index = BoneIndex(bone);
                for (int i = 0; i < 8; i++) weights.Add(new BoneWeight { boneIndex0 = index, weight0 = 1f });
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.boneWeights = weights.ToArray();
            var binds = new Matrix4x4[BodyBones.Length];
            for (int i = 0; i < binds.Length; i++) binds[i] = Matrix4x4.TRS(-Rest(BodyBones[i]), Quaternion.identity, Vector3.one);
            mesh.bindposes = binds;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh BodyMesh()
        {
            Vector3 R(string b) => Rest(b);
            Vector3 down = Vector3.down, up = Vector3.up;
            Vector3 HandEnd(string side) => R(side + "Hand") + (R(side + "Hand") - R(side + "LowerArm")).normalized * 0.17f;
            return RestMesh("Body",
                ("Hips", R("Hips") + down * 0.08f, R("Chest"), 0.34f, 0.2f),
                ("Chest", R("Chest"), R("Head") + down * 0.12f, 0.4f, 0.24f),
                ("Head", R("Head") + down * 0.02f, R("Head") + up * 0.2f, 0.18f, 0.2f),
                ("LeftUpperLeg", R("LeftUpperLeg"), R("LeftLowerLeg"), 0.15f, 0.16f),
                ("RightUpperLeg", R("RightUpperLeg"), R("RightLowerLeg"), 0.15f, 0.16f),
                ("LeftLowerLeg", R("LeftLowerLeg"), R("LeftFoot"), 0.12f, 0.13f),
                ("RightLowerLeg", R("RightLowerLeg"), R("RightFoot"), 0.12f, 0.13f),
                ("LeftUpperArm", R("LeftUpperArm"), R("LeftLowerArm"), 0.1f, 0.1f),
                ("RightUpperArm", R("RightUpperArm"), R("RightLowerArm"), 0.1f, 0.1f),
                ("LeftLowerArm", R("LeftLowerArm"), R("LeftHand"), 0.085f, 0.085f),
                ("RightLowerArm", R("RightLowerArm"), R("RightHand"), 0.085f, 0.085f),
                ("LeftHand", R("LeftHand"), HandEnd("Left"), 0.09f, 0.03f),
                ("RightHand", R("RightHand"), HandEnd("Right"), 0.09f, 0.03f));
        }

        static Mesh FaceMesh()
        {
            Vector3 head = Rest("Head");
            return RestMesh("Face", ("Head", head + new Vector3(0f, 0.0f, 0.1f), head + new Vector3(0f, 0.17f, 0.1f), 0.16f, 0.01f));
        }

        /// <summary>
        /// Puts a worn piece on the figure as the game's avatar does when it applies an outfit: a
        /// copy of the prefab under the body container, its skinned meshes bent by the body's bones.
        /// </summary>
        internal static GameObject Wear(GameAvatar avatar, GameObject prefab)
        {
            SkinnedMeshRenderer body = null;
            foreach (var r in avatar.BodyContainer.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "Body") { body = r; break; }
            GameObject piece = Object.Instantiate(prefab, avatar.BodyContainer);
            piece.name = prefab.name;
            foreach (var r in piece.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (body == null) continue;
                r.bones = body.bones;
                r.rootBone = body.rootBone;
            }
            return piece;
        }
    }
}
