// Stand-in for the game (Il2CppScheduleOne.AvatarFramework): the character avatar, its effects, eyes, emotions, wear and held items, for running the mod outside the game.
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>
    /// A character's body. The host fills the bone and part references when it builds the figure;
    /// the avatar hands them back. Culling is real: the figure counts as culled while the main
    /// camera is further away than the visibility range.
    /// </summary>
    public class Avatar : MonoBehaviour
    {
        public AvatarAnimation Animation;
        public AvatarLookController LookController;
        public AvatarEffects Effects;
        public EyeController Eyes;
        public AvatarEmotionManager EmotionManager;
        public AvatarAppearance Appearance;

        /// <summary>Parent of the rigged body meshes; switched off while the figure is culled.</summary>
        public Transform BodyContainer;
        public Transform HipBone;
        public Transform RightShoulder;
        public Transform LeftShoulder;
        public Transform RightHandContainer;
        public Transform RightHandAlignmentPoint;
        public Transform LeftHandAlignmentPoint;

        // Private in the game (the mod reaches them by reflection); public here so the host can
        // fill them.
        /// <summary>Squared distance from the main camera beyond which the figure is culled.</summary>
        public float _visibilityRangeSqr = 50f * 50f;
        /// <summary>The low-detail stand-in shown instead of the body while culled.</summary>
        public Il2CppScheduleOne.Avatar.Impostors.AvatarImpostor _impostor;

        public AvatarEquippable CurrentEquippable { get; private set; }

        /// <summary>True while the main camera is beyond the visibility range.</summary>
        public bool IsCulled
        {
            get
            {
                Camera cam = Camera.main;
                if (cam == null) return false;
                return (cam.transform.position - transform.position).sqrMagnitude > _visibilityRangeSqr;
            }
        }

        /// <summary>
        /// Puts the item at the Resources path in the right hand, replacing any held one; an
        /// empty path only clears the hand. Null when nothing with an AvatarEquippable is there.
        /// </summary>
        public AvatarEquippable SetEquippable(string assetPath)
        {
            if (CurrentEquippable != null)
            {
                Object.Destroy(CurrentEquippable.gameObject);
                CurrentEquippable = null;
            }
            if (string.IsNullOrEmpty(assetPath)) return null;
            GameObject prefab = Resources.Load<GameObject>(assetPath);
            if (prefab == null) return null;
            GameObject held = Object.Instantiate(prefab, RightHandContainer != null ? RightHandContainer : transform);
            AvatarEquippable equippable = held.GetComponent<AvatarEquippable>();
            if (equippable == null)
            {
                Object.Destroy(held);
                return null;
            }
            CurrentEquippable = equippable;
            return equippable;
        }

        // Shows the body or the impostor by the culling state and wakes or stops the animator.
        private void UpdateAnimationActive()
        {
            bool shown = !IsCulled;
            if (BodyContainer != null) BodyContainer.gameObject.SetActive(shown);
            if (_impostor != null) _impostor.gameObject.SetActive(!shown);
            if (Animation != null) Animation.RefreshAnimatorActive();
        }
    }

    /// <summary>Skin colour, sickness and vomiting on a character.</summary>
    public class AvatarEffects : MonoBehaviour
    {
        private const string SicklyLabel = "sickly";
        private static readonly Color SicklySkin = new Color(0.62f, 0.72f, 0.45f, 1f);

        public Il2CppScheduleOne.Tools.ColorSmoother SkinColorSmoother;
        public ParticleSystem VomitParticles;
        /// <summary>Other figures (mirror images) that copy this one's effects.</summary>
        public AvatarEffects[] MirrorEffectsTo;

        /// <summary>Adds or removes the sickly tint on the skin, here and on the mirrored figures.</summary>
        public void SetSicklySkinColor(bool sickly)
        {
            Tint(SkinColorSmoother, sickly);
            if (MirrorEffectsTo == null) return;
            foreach (AvatarEffects mirror in MirrorEffectsTo)
                if (mirror != null && mirror != this) Tint(mirror.SkinColorSmoother, sickly);
        }

        private static void Tint(Il2CppScheduleOne.Tools.ColorSmoother skin, bool sickly)
        {
            if (skin == null) return;
            if (sickly) skin.AddOverride(SicklySkin, 10, SicklyLabel);
            else skin.RemoveOverride(SicklyLabel);
        }

        /// <summary>Makes the character throw up: the vomit particles play.</summary>
        public void TriggerSick(bool networked)
        {
            if (VomitParticles != null) VomitParticles.Play();
        }
    }

    /// <summary>The two eyes of a character.</summary>
    public class EyeController : MonoBehaviour
    {
        // Private in the game; public here so the host can fill it.
        public Eye _leftEye;
    }

    /// <summary>One eye: ball, pupil and lids. The parts are private in the game; public here so the host can fill them.</summary>
    public class Eye : MonoBehaviour
    {
        /// <summary>How far the lids are open, 0 shut to 1 wide.</summary>
        public struct EyeLidConfiguration
        {
            public float TopLidOpenness;
            public float BottomLidOpenness;
        }

        public EyeLidConfiguration _defaultEyelidRestingPosition;
        public Transform _topLidContainer;
        public Transform _bottomLidContainer;
        public MeshRenderer _eyeballRenderer;
        public SkinnedMeshRenderer _pupilRenderer;
        public Transform _pupilContainer;
        public Transform _lookOrigin;
    }

    /// <summary>The named facial expressions a character can take.</summary>
    public class AvatarEmotionManager : MonoBehaviour
    {
        public List<AvatarEmotionPreset> EmotionPresets = new List<AvatarEmotionPreset>();

        /// <summary>The preset with that name, or null.</summary>
        public AvatarEmotionPreset GetEmotion(string emotionName)
        {
            foreach (AvatarEmotionPreset preset in EmotionPresets)
                if (preset != null && preset.PresetName == emotionName) return preset;
            return null;
        }
    }

    /// <summary>One expression: the lid openness and the face texture.</summary>
    public class AvatarEmotionPreset
    {
        public string PresetName;
        public Eye.EyeLidConfiguration LeftEyeRestingPosition;
        public FaceAvatarObject FaceAvatarObject;
    }

    /// <summary>A face drawing laid over the head.</summary>
    public class FaceAvatarObject : ScriptableObject
    {
        public Texture2D FaceTexture;
    }

    /// <summary>How a character looks: body settings and the clothes worn.</summary>
    public class AvatarAppearance
    {
        /// <summary>0 is fully male, 1 fully female.</summary>
        public float Gender;
        public Color PrimarySkinTone;

        /// <summary>The clothes last applied.</summary>
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Avatar.SerializedAvatarObject> Outfit { get; private set; }

        public void ApplyOutfit(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Avatar.SerializedAvatarObject> outfit)
        {
            Outfit = outfit;
        }
    }

    /// <summary>A worn 3D piece (hat, glasses, shoes...), as a project asset.</summary>
    public class Accessory : MonoBehaviour
    {
        public string Name;
        public string AssetPath;
        public bool ShouldBlockHair;
        public Object AvatarObjectEquivalent;
    }

    /// <summary>A texture layer painted on the body or face (shirts, faces...).</summary>
    public class AvatarLayer : ScriptableObject
    {
        public string Name;
        public string AssetPath;
        public Texture2D Texture;
        public Object AvatarObjectEquivalent;
    }

    /// <summary>
    /// A wearable piece as the newer avatar data describes it, with no accessory or layer
    /// pointing at it: its model or layer texture and how it is worn.
    /// </summary>
    public class AvatarObject : ScriptableObject
    {
        public string Name;
        public string AssetPath;
        public Il2CppScheduleOne.Clothing.EClothingSlot Slot;
        public GameObject Prefab;
        public Texture2D Texture;
        public bool ShouldBlockHair;
        public bool Colorable;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    /// <summary>An item a character holds.</summary>
    public class AvatarEquippable : MonoBehaviour
    {
        public enum EHand { Left, Right }
        public enum ETriggerType { Trigger, Bool }

        /// <summary>The point of the item that sits in the hand's alignment point.</summary>
        public Transform AlignmentPoint;
        public EHand Hand;
        public string AnimationTrigger;
        public ETriggerType TriggerType;
    }
}

namespace Il2CppScheduleOne.Avatar.Impostors
{
    /// <summary>The low-detail figure shown instead of a culled body.</summary>
    public class AvatarImpostor : MonoBehaviour
    {
        public void Disable()
        {
            gameObject.SetActive(false);
        }
    }
}
