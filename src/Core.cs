/*
 * Registers Core with MelonLoader as the mod's entry type, with the mod name given as a literal
 * and the version and author taken from ModInfo. It also declares the state the class's methods
 * share, grouped by feature. In the QA routine, StartQa arms a timed run, and UpdateQa drives it
 * every frame: it samples at a fixed gap, logs a progress bar, and hands off to FinishQa when the
 * window closes. QaFlag is the only writer of the qa results shown here, building one record per
 * ClubPerson with one entry per issue key. A negative qaUntil means no run is active, and every QA
 * method relies on that.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Console_Commands;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.ScriptableObjects;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Casino;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.VoiceOver;
using Il2CppTMPro;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

[assembly: MelonInfo(typeof(SyroNor.Core), "SyroNor", SyroNor.ModInfo.Version, SyroNor.ModInfo.Author)]

namespace SyroNor;

public partial class Core : MelonMod
{
    // Dev mode: press F11 while standing in the club for a 60 s check of every person,
    // sampled twice a second, then record the worst ones to read afterwards.
    float qaNextSample;
    /// <summary>
    /// Time.time when the current run began; QaFlag stores issue times relative to it, and the
    /// progress bar measures elapsed time from it.
    /// </summary>
    float qaStartedAt;
    /// <summary>
    /// Reset to zero per run; UpdateQa prints the progress bar only on samples where this counter
    /// is a multiple of 20.
    /// </summary>
    int qaSamples;

    /// <summary>
    /// Arms a run only while current is the building whose GameName is "Nightclub"; otherwise it
    /// logs a hint and leaves all QA state untouched.
    /// </summary>
    void StartQa()
    {
        if (current == null || current.GameName != "Nightclub")
            { LoggerInstance.Msg("QA: go into the nightclub first."); return; }
        // Clears earlier results, so findings from a previous run are lost as soon as a new one
        // starts.
        qa.Clear();
        qaSamples = 0;
        qaStartedAt = Time.time;
        // A non-negative qaUntil marks the run active; UpdateQa ends the run once Time.time
        // reaches it.
        qaUntil = Time.time + QaSeconds;
        // Set to now, so the first sample happens on the very next UpdateQa rather than half a
        // second later.
        qaNextSample = Time.time;
        LoggerInstance.Msg($"QA: inspecting every person for {QaSeconds:0} s, then recording the worst ones...");
    }

    /// <summary>
    /// Runs once per frame: starts a run on F11, aborts if the player leaves the club, takes a
    /// sample whenever qaNextSample has passed, and finishes at qaUntil.
    /// </summary>
    void UpdateQa()
    {
        // F11 starts a run only with DevMode on, no run active and tourIndex negative, so pressing
        // it again mid-run neither restarts nor clears the run.
        if (DevMode && Input.GetKeyDown(KeyCode.F11) && qaUntil < 0f && tourIndex < 0) StartQa();
        // Idle exit: with no active run, nothing below executes.
        if (qaUntil < 0f) return;
        // Leaving the club ends the run without calling FinishQa, so the collected issues stay in
        // qa unreported until the next StartQa clears them.
        if (current == null || current.GameName != "Nightclub")
            { qaUntil = -1f; LoggerInstance.Msg("QA: stopped (left the club)."); return; }
        if (Time.time >= qaNextSample)
        {
            // Scheduled from the current time rather than from the previous target, so a slow
            // frame delays later samples instead of firing several back to back.
            qaNextSample = Time.time + QaGap;
            // A sample that throws is logged as a warning and skipped; the run carries on.
            try { QaSample(); } catch (Exception e) { LoggerInstance.Warning("QA: " + e.Message); }
            // Percent of the window elapsed, clamped to 0..100. At 30 s of 60, floor(100*30/60) =
            // 50, which becomes ten '#' and ten '.' in the 20-character bar.
            int shown = Mathf.Clamp(Mathf.FloorToInt(100f * (Time.time - qaStartedAt) / QaSeconds), 0, 100);
            if (qaSamples % 20 == 0)
                LoggerInstance.Msg($"QA: [{new string('#', shown / 5)}{new string('.', 20 - shown / 5)}] {shown,3}% inspecting");
        }
        // Checked every frame, not only on sample frames, so the run ends within a frame of the
        // deadline. qaUntil is cleared before FinishQa, so a throw inside it cannot make it run
        // again on the next frame.
        if (Time.time >= qaUntil) { qaUntil = -1f; FinishQa(); }
    }

    /// <summary>
    /// Records one sighting of an issue for a person. The person's record and the issue entry are
    /// created on first sight. The count grows on every call, example keeps only the latest text,
    /// and first and last are seconds since the run began. Flagging the same key at 2.0 s and 5.5 s
    /// leaves count 2, first 2.0 and last 5.5.
    /// </summary>
    void QaFlag(ClubPerson p, string key, string example)
    {
        if (!qa.TryGetValue(p, out QaPerson rec)) { rec = new QaPerson { p = p }; qa[p] = rec; }
        if (!rec.issues.TryGetValue(key, out QaIssue iss))
            { iss = new QaIssue { first = Time.time - qaStartedAt }; rec.issues[key] = iss; }
        iss.count++;
        iss.example = example;
        iss.last = Time.time - qaStartedAt;
    }

    /// <summary>
    /// Formats a person's holder position as x and z to one decimal, dropping the height. It uses
    /// the parent's local space when there is a parent, so a spot reads the same wherever the
    /// parent is placed, and world space otherwise.
    /// </summary>
    static string Where(ClubPerson p)
    {
        Vector3 at = p.holder.parent != null ? p.holder.parent.InverseTransformPoint(p.holder.position) : p.holder.position;
        return $"({at.x:F1}, {at.z:F1})";
    }

    /// <summary>
    /// Length of a run in seconds; also the divisor for the progress percentage.
    /// </summary>
    const float QaSeconds = 60f;
    /// <summary>
    /// Seconds between samples, which gives roughly 120 samples over a full run; slow frames give
    /// fewer, because each gap counts from the frame that sampled.
    /// </summary>
    const float QaGap = 0.5f;


    const float BarWidth = 5.9f;
    const float BarDepth = 8.3f;
    const float BarHeight = 3.6f;
    const float StarZ = 3.9f;
    const float StoolHips = 0.8f;
    const float ChairHips = 0.58f;
    Material bWall;
    Material bWainscot;
    Material bFloor;
    Material bCeiling;
    Material bWood;
    Material bDarkWood;
    Material bCounterTop;
    Material bBrass;
    Material bChrome;
    Material bBlack;
    Material bLeather;
    Material bFelt;
    Material bMirror;
    Material bGlassDark;
    Material bNeonRed;
    Material bNeonYellow;
    Material bWarmBulb;
    Transform photoGuest;
    Transform photoEmployee;
    Renderer happyHourSign;
    Material happyHourOn;
    Material happyHourOff;
    AudioSource jukeboxSource;
    Transform jukeboxSpeech;
    int jukeTrack;
    const float JukeboxYaw = 180f;
    Transform bartender;
    Transform bartenderSpeech;
    float bartenderNextLine;
    Transform fpHand;
    PlayerDrink held;
    bool sipApplied;
    DrinkArmPose drinkArm;
    const float SipSeconds = 2.2f;
    MxBinding playerMx;
    Animator playerMxAn;
    bool playerHoldOn;
    Vector3 playerMouthLocal;
    bool playerMouthOk;
    bool drinkLeft;
    bool cigLeft;
    const string FlushLabel = "syronor_drunk";
    float gameBet;
    string opponent;
    Vector3 dartCenter;
    const float DartboardRadius = 0.225f;
    DartsPhase dartsPhase;
    int dartsThrown;
    int playerDarts;
    int oppDarts;
    Vector2 aimNoise;
    GameObject flyingDart;
    Vector3 flyFrom;
    Vector3 flyTo;
    int flyScore;
    string flyLabel;
    bool flyByPlayer;
    float dartsWon;
    Vector3 poolCenter;
    const float PoolFeltY = 0.848f;
    const float BallR = 0.0285f;
    const float PoolHalfX = 0.935f;
    const float PoolHalfZ = 0.46f;
    Transform poolRack;
    Transform poolGroup;
    Transform poolCueStick;
    Transform poolAimLine;
    PoolPhase poolPhase;
    int poolShots;
    int poolPotted;
    float poolPower;
    float poolWon;
    Transform micOnStand;
    Transform karaokeScreen;
    GameObject heldMic;
    bool micHeld;
    bool singing;
    int songIndex;
    int songLine;
    float songLineStart;
    float nextVoice;
    float nextCheer;
    TextMeshPro screenTitle;
    float singBlend;
    Renderer projectorLens;
    Material lensOn;
    Material lensOff;
    AudioSource singVoice;
    VODatabase singDatabase;
    Transform micSpeech;
    const float SongLineSeconds = 3.8f;
    const float TitleSize = 0.011f;
    const float LineSize = 0.0075f;
    Transform micHand;
    bool micBonesLogged;
    int micSingAnim;
    MxBinding playerSingBind;
    Animator playerSingAn;
    float singHyW;
    Vector3 micMouthLocal;
    bool micMouthOk;
    const int QuestDone = 6;
    const int LaunderUnlocked = 7;
    float nextDealHook;
    bool wasInBar;
    bool wasHappyHour;
    const float BudHomeYaw = -90f;
    Transform shaker;
    Vector3 shakerHome;
    Animator budAnimator;
    ArmIK budRight;
    ArmIK budLeft;
    Transform budRoot;
    bool budBusy;
    int budJob;
    GameObject servedDrink;
    float nextNpcOrder;
    Transform madeDrink;
    const float ToiletWallX = 1.05f;
    const float ToiletWallZ = 1.78f;
    const float WallT = 0.08f;
    const float DoorOpenYaw = -95f;
    Transform toiletDoor;
    Collider toiletDoorLeaf;
    string openUi;
    Vector3 uiAnchor;
    Vector2 songScroll;
    GUIStyle uiTitle;
    GUIStyle uiRow;
    GUIStyle uiSmall;
    Texture2D[] drinkIcons;
    const string UiName = "SyroNor";
    const float SprayUiHeight = 110f;
    const int VomitAfterShots = 3;
    const float NpcShotChance = 0.1f;
    bool playerThrowingUp;
    string playerVomitSpot;
    Building church;
    const float SeatPointHeight = 0.6f;
    const float HipsOnPew = 0.58f;
    Material mWall;
    Material mWall2;
    Material mCeiling;
    Material mFloor;
    Material mWood;
    Material mDarkWood;
    Material mGold;
    Material mGlowingGold;
    Material mRed;
    Material mVelvet;
    Material mWhite;
    Material mMarble;
    Material mStone;
    Material mWater;
    Material mWax;
    Material mFlame;
    Material mBrass;
    Material mIron;
    GameObject chapelPicture;
    ClubPerson beggar;
    float begUntil;
    int begStep;
    bool coatHidden;
    ParticleSystem[] fogLow;
    ParticleSystem[] fogJet;
    Material fogMat;
    const float JointLen = 0.088f;
    const string HipHopClip = "anim_hiphop_mx.txt";
    const string HySmokeClip = "anim_smoke_hy.txt";
    const float TechnoBeatSec = 0.5f;
    const float TechnoBeatBlend = 0.2f;
    float djHandsUpUntil;
    float priestPauseUntil;
    bool priestStopped;
    bool priestBackLine;
    /// <summary>
    /// Public const, so its value is compiled into any assembly that reads it; changing it means
    /// rebuilding those readers too.
    /// </summary>
    public const string ClubName = "KONTROLLVERLUST";
    const float CW = 13f;
    const float CD = 20f;
    const float CH = 5f;
    const float FrontZ = 5f;
    const float LowCeil = 3.2f;
    Material cWall;
    Material cFloor;
    Material cCeil;
    Material cBlack;
    Material cSteel;
    Material cChrome;
    Material cVelvet;
    Material cLeather;
    Material cWoodDark;
    Material cNeonPink;
    Material cNeonCyan;
    Material cTileWall;
    Material cGlass;
    Transform clubRoot;
    Material djWallMat;
    Transform laserGroup;
    bool coatChecked;
    int coatTicket;
    const float ClubStoolHips = 0.8f;
    /// <summary>
    /// Static, so one menu array is shared by every Core instance and lives for the whole process
    /// rather than per instance.
    /// </summary>
    static DrinkDef[] clubMenu;
    Transform clubBarRoot;
    DrinkDef clubOrder;
    float clubOrderAt;
    Vector3 clubOrderSpot;
    GameObject cig;
    Transform cigModel;
    Transform cigAlign;
    bool cigTp;
    float cigTpMinDist;
    Transform cigPaper;
    Transform cigEmber;
    Transform cigAsh;
    Material cigEmberMat;
    int cigPuffsLeft;
    float cigNextWisp;
    bool cigExhaled;
    const int CigPuffs = 4;
    const float CigPuffSeconds = 3.6f;
    const float CigPaperLen = 0.07f;
    const float CigFilterLen = 0.022f;
    const float CigRadius = 0.0048f;
    float cigExhaleUntil;
    float cigNextExhale;
    static Material smokeMat;
    MxBinding playerSmokeBind;
    Animator playerSmokeAn;
    ClubBuyer clubBuyer;
    bool clubOfferOpen;
    float clubOfferWarnAt;
    const float ClubEasyMultiplier = 2f;
    const float ClubMaxMultiplier = 3f;
    const float ClubNoMultiplier = 3.6f;
    const int ClubMaxBaggies = 3;
    const int ClubMaxSoftUnits = 5;
    float nextBuyerTopUp;
    float nextBuyerLine;
    const float NpcSipSeconds = 2.2f;
    Vector3 queueDoorPoint;
    Building queueOutsideBuilding;
    Transform clubInsideRoot;
    float nextArrivalSpawn;
    const float QueueEvery = 60f;
    const int MaxArrivalsInside = 5;
    ClubPerson mensVisitor;
    ClubPerson followP;
    string followMode;
    string followDir;
    string followWho;
    float followStart;
    float followUntil;
    float followNextShot;
    float followAbortAt;
    int followFrame;
    int followTsMax;
    bool followActive;
    bool followWaitArrival;
    bool followLeftLine;
    Camera followCam;
    RenderTexture followRt;
    Texture2D followTex;
    Vector3 followCamPos;
    bool followCamInit;
    Vector3 followLastPos;
    Vector3 followLastL;
    Vector3 followLastR;
    Vector3 followLastHips;
    bool followHasLast;
    float followLastStateT;
    string followLastState;
    int followStateChanges;
    int followRestarts;
    Transform mirrorBall;
    Material laptopWave;
    Transform mirrorDisc;
    float mirrorRadius;
    Camera mirrorCam;
    /// <summary>
    /// Static while mirrorCam is an instance field, so the texture outlives any single instance and
    /// is shared by all of them.
    /// </summary>
    static RenderTexture mirrorRt;
    int mirrorFrame;
    bool lastDressNoname;
    int nonameLogged;
    static AudioClip[] technoClips;
    AudioSource clubMusic;
    AudioSource clubBass;
    AudioLowPassFilter clubMusicFilter;
    int lastClubSamples;
    bool clubOutsideBuilt;
    float nextOutsideCheck;
    const float DropBuildSeconds = 8f;
    float nextDropAt;
    bool dropBuilding;
    /// <summary>
    /// Static clips are loaded into shared fields that keep their value across instances.
    /// </summary>
    static AudioClip riserClip;
    static AudioClip impactClip;
    float nextVoxAt;
    static int clubSampleState;
    static int dressLogged;
    static bool poseMixBroken;
    Transform clubQueueRoot;
    Building clubBuilding;
    float nextClubCrowdCheck;
    float nextClubChatter;
    int clubLookNext;
    int sitterCount;
    int garmentMissLogged;
    Transform skaterBoard;
    ClubPerson skater;
    /// <summary>
    /// Static, so a single array is shared by all instances.
    /// </summary>
    static float[] restMuscles;
    AnimationClip walkClip;
    bool walkClipLooked;
    const float ClubWalkSpeed = 1.2f;
    const float SkatePeriod = 3.3f;
    int skTrick;
    float skTheta;
    float skA;
    float skNextA;
    float skT;
    float skBoardV;
    float skCrouch;
    bool skLands;
    bool skGoDeck;
    Vector3 skBoardFrom;
    float skD;
    float skYaw;
    const float SkLaneLo = 7.1f;
    const float SkLaneHi = 9f;
    const float SkClear = 0.6f;
    int skAttempts;
    float skLookSide;
    const float RampCopingTop = 1.3619999f;
    const float RampLift = 0.012f;
    static Mesh hangingTowelMesh;
    int wallStory;
    int wallLine;
    float smokeConvoQuietUntil;
    ClubPerson smokeReplyBy;
    float smokeReplyAt;
    bool clubQuiet;
    int townLooksLeft;
    const float WcWomenX0 = 3.075f;
    const float WcWall1 = 7f;
    const float WcWall2 = 10.95f;
    const float WcT = 0.1f;
    static Mesh urinalOuter;
    static Mesh urinalInner;
    const float RampX = 9.1f;
    const float RampZ = 8.5f;
    const float RampDepth = 3.4f;
    const float RampFlat = 1.4f;
    const float RampR = 1.3f;
    const float RampDeck = 0.8f;
    Transform rampRoot;
    const float SmokeX0 = 5.4f;
    const float SmokeZ0 = 14f;
    Transform smokeFan;
    static Mesh fanMesh;
    float smokeNextAt;
    float smokeRoomBubbleUntil;
    float lineTalkNextAt;
    float lineTalkNextConvo;
    static List<GameWear> wearCatalog;
    int shadesInside;
    int shadesQueue;
    string dressingRole;
    int wearLogged;
    static int wearDumps;
    static List<Texture> exprTex;
    static List<Texture> smileTex;
    /// <summary>
    /// The building the player is in, or null; the QA code treats null the same as any building
    /// other than the club.
    /// </summary>
    Building current;
    bool doorsFound;
    float nextDoorSearch;
    Vector3 savedPosition;
    Quaternion savedRotation;
    /// <summary>
    /// Internal static, so it is one process-wide switch readable anywhere in the assembly;
    /// UpdateQa reads it to gate the F11 key.
    /// </summary>
    internal static bool DevMode;
    FrameStep[] updateSteps;
    FrameStep[] lateSteps;
    FrameStep[] guiSteps;
    Camera rangeChangedCamera;
    float savedCameraRange;
    GUIStyle prayerStyle;
    GUIStyle visitorStyle;
    static AudioClip waterClip;
    const int FlagW = 640;
    const int FlagH = 360;
    const int FlagFps = 2;
    const int FlagSeconds = 5;
    Camera flagCam;
    RenderTexture flagRt;
    Texture2D flagTex;
    FlagJob flagRendering;
    float flagNextGrab;
    int flagCount;
    bool flagRequested;
    string flagDir;
    int flagAfterLeft;
    int flagAfterIndex;
    Shader shader;
    int floorLayer;
    int interactLayer;
    Building building;
    LaunderFront uiFront;
    float launderPick;
    float nextLaunderCheck;
    float nextTuneCheck;
    DateTime tuneStamp;
    bool tuneDirty;
    float tuneErrorAt;
    /// <summary>
    /// Static flags keep one value for the whole process, shared by every instance.
    /// </summary>
    static bool tuneMissing;
    static bool tuneWrittenLoaded;
    static bool tuneReconcile;
    double msUpdate;
    double msLate;
    double msGui;
    int measuredFrames;
    int perfGcStart;
    int timedFrames;
    double cpuMs;
    double gpuMs;
    float perfFrom;
    int renderFrames;
    float renderPhaseStart;
    const float RenderPhaseSeconds = 3f;
    const float RenderWarmup = 0.6f;
    bool flagPaused;
    float lastBaselineFps;
    string abName;
    int abFrames;
    float abStart;
    Action<bool> abToggle;
    const float AbWindow = 4f;
    const float AbWarmup = 0.6f;
    const int AbRounds = 4;
    bool playerDancing;
    int playerDanceIdx;
    float playerDanceT0;
    float playerDanceKeyAt;
    float playerDanceFloorY;
    Vector3 danceOrbitCenter;
    MxClip playerDanceClip;
    MxBinding playerDanceBind;
    Animator playerDanceAn;
    GUIStyle danceHintStyle;
    bool playerWashing;
    float washStart;
    float washEnd;
    Vector3 washBasin;
    Vector3 washOrbitCenter;
    bool kneeling;
    float prayerEnd;
    Vector3 kneelPoint;
    Vector3 kneelForward;
    PrayerPose playerPose;
    string message;
    float messageUntil;
    float camYaw;
    float camPitch;
    string progFile;
    int saveHookedTo;
    /// <summary>
    /// Static counter, so its value carries across instances instead of resetting with each one.
    /// </summary>
    static int eyeFixLogged;
    bool lastDressPupils;
    static Material shroomEyeMat;
    int eyeRestMode;
    GUIStyle bubbleStyle;
    bool recordingMode;
    static Mesh seatFitMesh;
    static System.Text.StringBuilder seatFitDebug;
    /// <summary>
    /// Static, so the value persists as long as the process does and is seen by every instance.
    /// </summary>
    static bool restarting;
    int autoStage;
    float autoAt;
    float autoCheckAt;
    int sitFitStage;
    float sitFitAt;
    bool sitting;
    float sitInputFrom;
    SeatSpot currentSeat;
    float seatHipY;
    Vector3 seatPoint;
    Quaternion seatRotation;
    Vector3 savedAvatarPos;
    Quaternion savedAvatarRot;
    Vector3 sitOrbitCenter;
    const float SeatedEyeAboveHips = 0.57f;
    bool sitFirstPerson;
    float fpYaw;
    float fpPitch;
    SprayCanvas spray;
    Transform sprayCanvas;
    bool sprayDirty;
    bool sprayPainted;
    bool sprayLastValid;
    Vector2 sprayLast;
    int sprayColor;
    RenderTexture clipRtBig;
    Texture2D clipTexBig;
    const int ClipFrames = 48;
    const float ClipFrameGap = 0.083333336f;
    RenderTexture clipRt;
    Texture2D clipTex;
    float clipNextFrameAt;
    string clipDir;
    int tourFrame;
    float tourNextAt;
    Camera tourCam;
    RenderTexture tourRt;
    Texture2D tourTex;
    string tourDir;
    float tourFpsSum;
    int tourFpsCount;
    const int TourFrames = 3;
    const float TourFrameGap = 0.35f;
    Vector3 aimFixedPos;
    Vector3 aimFixedC;
    Transform aimFixedFor;
    float tourStartedAt;
    int tourLastPct;
    bool tourFocusOnly;
    string filmRole;
    float nextCheck;
    const float WalkSpeed = 1.3f;
    const string BeerEquippable = "Avatar/Equippables/Beer";
    int motionFramesLeft;
    /// <summary>
    /// Volatile, so a value written on one thread is read fresh on another without a stale cached
    /// copy; the next field holds a Thread object that can do such reading.
    /// </summary>
    static volatile int frameTick;
    /// <summary>
    /// Static, so the process holds one thread reference shared by all instances.
    /// </summary>
    static System.Threading.Thread watchdog;
    bool rainHidden;
    float nextRainCheck;
    float nextRainSearch;
}
