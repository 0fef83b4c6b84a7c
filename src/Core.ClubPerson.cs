using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.NPCs;

namespace SyroNor;

public partial class Core
{
    // A cloned NPC in the nightclub (or its queue): the clone, its bones, what it does and where it
    // goes. Everything here is changed in place every frame.
    internal class ClubPerson
    {
        // ---- who and where ----
        public string role;
        public string style;
        public float weight;
        // The game NPC the look was copied from.
        public NPC source;
        public string sourceName;
        // Shown only from this crowd level up.
        public float minLevel;
        public Transform holder;
        public Transform look;
        public Vector3 basePos;
        public Vector3 lookRest;
        public Quaternion lookRestRot;
        public bool lookRotKnown;
        public Transform speech;
        public bool broken;
        public bool problemLogged;
        // -1 unknown yet, 0 female, 1 male.
        public int male = -1;

        // ---- rig ----
        public Animator an;
        public bool useAnim;
        public string animBody;
        public bool animHold;
        public bool animStarted;
        public Vector3 anRestPos;
        public Quaternion anRestRot;
        public Transform hips, spine, chest, head;
        public Transform lUp, lLow, lHand, rUp, rLow, rHand;
        public Transform lThigh, lCalf, lFoot, rThigh, rCalf, rFoot;
        public Transform rFinger, rMiddle, rLittle;
        public Transform handPoint, lHandPoint;
        // bones in a fixed order; rest and written are indexed with it.
        public Transform[] bones;
        public Quaternion[] rest;
        public Quaternion[] written;

        // ---- clips ----
        public AnimationClip clip;
        public AnimationClip alt;
        public float altEvery;
        public AnimationClip lastClip;
        public string lastAltName;
        public string lastOvName;
        public AnimationClip overrideClip;
        public float overrideStart;
        public float overrideUntil;
        // Playback rate of clip.
        public float speed = 1f;
        public float phase;
        public int move;
        public HumanPoseHandler poseHandler;
        public HumanPose poseA, poseB, poseC;
        public float[] blendFrom;
        public Vector3 blendBodyPos;
        public Quaternion blendBodyRot;
        public float blendStart;
        // Length of the blend into a new clip.
        public float blendDur = 0.3f;

        // ---- Mixamo moves ----
        public int pmKind;
        public string pmFile;
        public string pmCurFile;
        public MxClip pm;
        public MxBinding pmBind;
        public bool pmBound;
        public float pmT0;
        public float pmNext;
        public float pmStart;
        public float pmSwitch;
        public MxBinding mxBind;
        public bool mxBound;
        public bool mxHold;
        public bool mxLogged;

        // ---- walking and facing ----
        public List<Vector3> path = new List<Vector3>();
        public float walkV;
        public float walkTime;
        public float yawNow;
        // NaN: nothing to face.
        public float faceYaw = float.NaN;
        public float destYaw;
        public string dest;
        public float excuseAt;
        public float passUntil;
        public bool arrival;
        public bool outside;
        public bool gone;
        // Toilet state and when it ends.
        public int ts;
        public float tsUntil;
        public ClubStall stall;
        // -1: none claimed.
        public int sink = -1;
        public int spot = -1;
        public int urinal;
        // Where a role change returns to.
        public string homeRole;
        public int homeMove;
        public Vector3 homePos;
        public float homeYaw;
        // What the queue had before going in.
        public int qMove;
        public AnimationClip qClip;
        public AnimationClip qAlt;

        // ---- seat ----
        public Vector3 hipsTarget;
        public bool anchorHips;
        public bool anchorWas;
        public float anchorAt = -1f;   // negative until anchorHips first changes: full weight, no easing
        public bool casualSit;
        public int casualMiss;
        public bool sitForced;
        public bool seatChecked;
        public float checkAt;
        public int seatFit;
        public float seatFitAt;
        // Local heights of the seat and its front edge; NaN when not set.
        public float seatTop = float.NaN;
        public float seatEdgeTop = float.NaN;

        // ---- looking and talking ----
        public Transform lookAt;
        public Vector3 lookSmooth;
        public int lookSmoothFrame = -1;
        public int glance;
        public float glanceUntil;
        public float nextLine;
        public float talkStart;
        public float talkUntil;
        public float lastTalkUntil;
        public bool quietNow;
        public bool faza;

        // ---- drinks, smoke and highs ----
        public Transform drink;
        public int drinkKind;
        public float drinkH;
        public float drinkR;
        // -1: not sipping.
        public float sipStart = -1f;
        public float sipNext;
        public bool sipLogged;
        public float landMax;
        public float landMiss;
        public Vector3 mouthLocal;
        public bool mouthOk;
        public Transform[] gripBones;
        public Vector3[] gripAxis;
        public Quaternion[] gripRest;
        public bool gripLooked;
        public bool waitingDrink;
        public bool impatient;
        public float waitDrinkAt;
        public bool waitPlayer;
        public float waitSince;
        public Transform glass;
        public Transform rag;
        public Transform propLip;
        public Transform[] djTipsL, djTipsR;
        public Transform jointTip;
        public float jointWisp;
        public float deepW;
        public bool deepPeak;
        public float deepExhaleUntil;
        public float deepNextPuff;
        public bool smokeDesynced;
        public string highOn;
        public float highAt;
        public int highDrug;
        public bool lateHigh;
        public bool stoned;
        public bool tripping;
        public bool shroomEyes;
        public float shroomTryAt;

        // -1: not leaving.
        public float leaveAt = -1f;
    }
}
