// Stand-in for the game (Il2CppScheduleOne: Interaction, Doors, Map, Weather, ObjectScripts, Skating, Tools): interaction prompts, doors, enterable buildings, weather, jukebox and skateboard data, for running the mod outside the game.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Interaction
{
    /// <summary>
    /// Something the player can look at and use. The game calls Hovered while the player looks at
    /// it in reach (the prompt then shows message, unless the state is Disabled) and StartInteract
    /// when the interact key is pressed.
    /// </summary>
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState
        {
            Default = 0,
            Invalid = 1,
            Disabled = 2,
            Label = 3,
        }

        public string message = "<Message>";

        public float MaxInteractionRange = 5f;

        public UnityEvent onHovered = new UnityEvent();

        public UnityEvent onInteractStart = new UnityEvent();

        public EInteractableState interactionState { get; private set; } = EInteractableState.Default;

        public void SetMessage(string m) => message = m;

        public void SetInteractableState(EInteractableState state) => interactionState = state;

        public void Hovered() => onHovered.Invoke();

        public void StartInteract() => onInteractStart.Invoke();

        protected override Component CloneComponent()
        {
            // Listeners added at run time stay with the original, as in Unity.
            var copy = (InteractableObject)base.CloneComponent();
            copy.onHovered = new UnityEvent();
            copy.onInteractStart = new UnityEvent();
            return copy;
        }
    }
}

namespace Il2CppScheduleOne.Doors
{
    /// <summary>A door that does not open: using it takes you through (or knocks).</summary>
    public class StaticDoor : MonoBehaviour
    {
        public InteractableObject IntObj;

        /// <summary>Where a character stands to use the door, facing it.</summary>
        public Transform AccessPoint;

        public bool CanKnock = true;
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>A building NPCs can go into, found by its name; its doors lead inside.</summary>
    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName;

        public Il2CppReferenceArray<Il2CppScheduleOne.Doors.StaticDoor> Doors;

        /// <summary>The NPCs inside now: those whose current building is this one.</summary>
        public Il2CppSystem.Collections.Generic.List<NPC> GetOccupants()
        {
            var list = new Il2CppSystem.Collections.Generic.List<NPC>();
            foreach (NPC npc in Object.FindObjectsOfType<NPC>())
                if (npc != null && npc.CurrentBuilding == this) list.Add(npc);
            return list;
        }
    }
}

namespace Il2CppScheduleOne.Weather
{
    /// <summary>One weather effect (rain...), with its particle and visual effects.</summary>
    public class WeatherEffectController : MonoBehaviour
    {
        public List<ParticleSystem> particleEffects = new List<ParticleSystem>();

        public List<UnityEngine.VFX.VisualEffect> visualEffects = new List<UnityEngine.VFX.VisualEffect>();

        protected override Component CloneComponent()
        {
            var copy = (WeatherEffectController)base.CloneComponent();
            copy.particleEffects = new List<ParticleSystem>(particleEffects);
            copy.visualEffects = new List<UnityEngine.VFX.VisualEffect>(visualEffects);
            return copy;
        }
    }
}

namespace Il2CppScheduleOne.Core.Weather
{
    /// <summary>A box, centred on its object, inside which there is no weather.</summary>
    public class BasicEnclosure : MonoBehaviour
    {
        Vector3 _center;
        Vector3 _size = Vector3.one;
        bool _isBlendZone;
    }

    /// <summary>Groups the enclosures of one place; a point inside any of them is indoors.</summary>
    public class WeatherEnclosure : MonoBehaviour
    {
        Il2CppSystem.Collections.Generic.List<BasicEnclosure> _enclosures = new Il2CppSystem.Collections.Generic.List<BasicEnclosure>();

        protected override Component CloneComponent()
        {
            var copy = (WeatherEnclosure)base.CloneComponent();
            copy._enclosures = new Il2CppSystem.Collections.Generic.List<BasicEnclosure>();
            return copy;
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>The game's jukebox and the tracks it holds.</summary>
    public class Jukebox : MonoBehaviour
    {
        public class Track : Il2CppObjectBase
        {
            public string TrackName;
            public string ArtistName;
            public AudioClip Clip;
        }

        public Il2CppReferenceArray<Track> TrackList;
    }
}

namespace Il2CppScheduleOne.Skating
{
    public class Skateboard : MonoBehaviour
    {
        /// <summary>The layers the board rides on.</summary>
        public LayerMask GroundDetectionMask;
    }
}

namespace Il2CppScheduleOne.Tools
{
    /// <summary>
    /// A colour with labelled overrides: the value is the override of highest priority (the latest
    /// among equals), or Default when there is none.
    /// </summary>
    public class ColorSmoother : MonoBehaviour
    {
        class Entry
        {
            public Color color;
            public int priority;
            public string label;
        }

        List<Entry> overrides = new List<Entry>();

        public Color Default = Color.white;

        public Color Value
        {
            get
            {
                Entry best = null;
                foreach (Entry e in overrides)
                    if (best == null || e.priority >= best.priority) best = e;
                return best != null ? best.color : Default;
            }
        }

        /// <summary>Sets the override with this label (replacing one with the same label).</summary>
        public void AddOverride(Color value, int priority, string label)
        {
            RemoveOverride(label);
            overrides.Add(new Entry { color = value, priority = priority, label = label });
        }

        public void RemoveOverride(string label) => overrides.RemoveAll(e => e.label == label);

        protected override Component CloneComponent()
        {
            var copy = (ColorSmoother)base.CloneComponent();
            copy.overrides = new List<Entry>(overrides);
            return copy;
        }
    }
}
