// Stand-in for the game (Il2CppScheduleOne.NPCs, .Dialogue, .VoiceOver, .Police, and the map regions NPCs live in): non-player characters, their behaviour, schedule, talk and voice, for running the mod outside the game.
using System.Collections.Generic;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>
    /// A non-player character. The host fills its name, avatar and parts when it builds the town;
    /// EnterBuilding and ExitBuilding move it in and out of a game building.
    /// </summary>
    public class NPC : MonoBehaviour
    {
        public string FirstName;
        public string LastName;
        public string ID;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public NPCActions Actions;
        public DialogueHandler DialogueHandler;
        public NPCBehaviour Behaviour;
        public VOEmitter VoiceOverEmitter;
        public Sprite MugshotSprite;
        public EMapRegion Region;

        /// <summary>Awake and able to act; false while knocked out or dead.</summary>
        public bool IsConscious { get; set; } = true;

        /// <summary>The game building the character is inside, or null when out in the world.</summary>
        public NPCEnterableBuilding CurrentBuilding { get; private set; }

        public bool isInBuilding => CurrentBuilding != null;

        /// <summary>First and last name, or the first name alone when there is no last name.</summary>
        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;

        /// <summary>Goes into the building: the character is hidden from the world while inside.</summary>
        public void EnterBuilding(NPCEnterableBuilding building)
        {
            CurrentBuilding = building;
            if (Avatar != null) Avatar.gameObject.SetActive(building == null);
        }

        /// <summary>Comes out of the current building and is shown again.</summary>
        public void ExitBuilding()
        {
            CurrentBuilding = null;
            if (Avatar != null) Avatar.gameObject.SetActive(true);
        }
    }

    /// <summary>Small things a character may do on its own, such as opening an umbrella in the rain.</summary>
    public class NPCActions : MonoBehaviour
    {
        // Private in the game (the mod reads it by reflection); public here so the host can set it.
        public bool _canUseUmbrella = true;

        public void SetCanUseUmbrella(bool canUse)
        {
            _canUseUmbrella = canUse;
        }
    }

    /// <summary>The character's own animation driver (walk cycles, gestures).</summary>
    public class NPCAnimation : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>The character's behaviours and its daily schedule.</summary>
    public class NPCBehaviour : MonoBehaviour
    {
        public Il2CppScheduleOne.NPCs.Schedules.NPCScheduleManager ScheduleManager;
        public GenericDialogueBehaviour GenericDialogueBehaviour;
    }

    /// <summary>The behaviour that holds the character still while it talks to someone.</summary>
    public class GenericDialogueBehaviour : MonoBehaviour
    {
        /// <summary>True while the behaviour runs.</summary>
        public bool Active { get; set; }
    }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    /// <summary>Runs the character's daily plan; ActiveAction is the entry being carried out now.</summary>
    public class NPCScheduleManager : MonoBehaviour
    {
        public NPCAction ActiveAction { get; set; }
    }

    /// <summary>One entry of a daily schedule.</summary>
    public class NPCAction : MonoBehaviour
    {
    }

    /// <summary>A schedule entry: stay inside a building for a while.</summary>
    public class NPCEvent_StayInBuilding : NPCAction
    {
        public NPCEnterableBuilding Building;
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    /// <summary>Runs conversations with the player.</summary>
    public class DialogueHandler : MonoBehaviour
    {
        /// <summary>True while a conversation is open.</summary>
        public bool IsDialogueInProgress { get; set; }
        /// <summary>The point the player's camera looks at while talking to this character.</summary>
        public Transform LookPosition;
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    /// <summary>Kinds of voice line a character can say.</summary>
    public enum EVOLineType
    {
        Surrender,
        Realization,
        IndirectThreat,
        DemandPay_High,
        Dism_Effort,
        Dism_Acknowledge,
        ForcingTarget_EndEncounter,
        BattleOutcome_Justified_1,
        EncounterOutcome_SecondChanceGranted,
    }

    /// <summary>A voice: sound clips for each kind of line.</summary>
    public class VODatabase : ScriptableObject
    {
        /// <summary>The clips for one kind of line.</summary>
        public class Entry
        {
            public EVOLineType LineType;
            public AudioClip[] Clips;
        }

        public List<Entry> Entries = new List<Entry>();

        /// <summary>One of the clips for the line type, picked at random; null when there is none.</summary>
        public AudioClip GetRandomClip(EVOLineType lineType)
        {
            foreach (Entry entry in Entries)
                if (entry != null && entry.LineType == lineType && entry.Clips != null && entry.Clips.Length > 0)
                    return entry.Clips[Random.Range(0, entry.Clips.Length)];
            return null;
        }
    }

    /// <summary>Plays a character's voice lines.</summary>
    public class VOEmitter : MonoBehaviour
    {
        // Private in the game (the mod reads them by reflection); public here so the host can set them.
        public VODatabase _defaultVODatabase;
        public VODatabase _currentDatabase;
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>The boroughs of the map.</summary>
    public enum EMapRegion
    {
        Northtown,
        Westville,
        Downtown,
        Docks,
        Suburbia,
        Uptown,
    }
}

namespace Il2CppScheduleOne.Police
{
    /// <summary>A police officer: an NPC listed in Officers.</summary>
    public class PoliceOfficer : Il2CppScheduleOne.NPCs.NPC
    {
        /// <summary>Every officer in the world; the host adds the ones it creates.</summary>
        public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new Il2CppSystem.Collections.Generic.List<PoliceOfficer>();
    }
}
