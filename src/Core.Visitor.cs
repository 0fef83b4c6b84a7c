using System.Collections.Generic;
using UnityEngine;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.NPCs;

namespace SyroNor;

public partial class Core
{
    // A game NPC the mod walks into a building, seats, lets pray and walks out again. Changed in
    // place while it walks, so a class.
    internal class Visitor
    {
        public NPC npc;
        public Building b;
        public AvatarSeat seat;
        public VisitorState state;

        // The avatar's local transform and the settings taken over in Admit, put back in Release.
        public Vector3 localPos;
        public Quaternion rotation;
        public NPCAnimation npcAnimation;
        public AvatarLookController lookController;
        public bool lookWasOn;
        public AimIK aim;
        public bool aimWasOn;
        public bool umbrellaWasAllowed;
        public Transform savedTalkPoint;
        public Transform talkPoint;
        public float savedVisibility;

        // Walking: the route, the step being walked to, where he is and which way he faces.
        public List<Vector3> route;
        public int step;
        public Vector3 point;
        public Quaternion facing;
        public float speed;
        public float holdUntil;

        // Kneeling (praying, or at the toilet).
        public string kneelSpot;
        public Vector3 knees;
        public Vector3 forward;
        public PrayerPose pose;
        public string[] words;
        public float prayerEnd;
        public float nextPrayer;
        // Never talked yet: long enough ago to pray or leave at once.
        public float lastTalk = -100f;
    }
}
