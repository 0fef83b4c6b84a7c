/*
 * Records diagnostics and keeps rain out of the mod's buildings. Measure writes per-frame position
 * and pose lines for up to three visitors and the seated player into motionLog, while a limited
 * frame count remains. Crumb marks the latest two steps reached, and a background watchdog thread
 * compares frameTick once a second and logs those crumbs if frames stop advancing. AddEnclosure
 * registers a weather box per house. UpdateRain is fed an inside flag: it finds rain renderers,
 * disables them and remembers them in hiddenRain, and ShowRain turns those back on once the player
 * leaves.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using Il2CppTMPro;

namespace SyroNor;

public partial class Core : MelonMod
{
	float lastSitHover = -10f;
	private float enableLookAt = -1f;

	// ---- Motion measurement ----
	void Measure(string stage)
	{
		// Logs only while the remaining-frame count is positive.
		if (motionFramesLeft <= 0) return;
		int n = 0;
		foreach (var v in visitors.Values)
		{
			// The short-circuit means n counts only visitors with a live NPC and avatar, so the
			// first three such visitors are logged and ones with a null NPC don't use up a slot.
			if (v.npc == null || v.npc.Avatar == null || n++ >= 3) continue;
			var av = v.npc.Avatar;
			var t = av.transform;
			// Fixed-width columns keep lines from different frames aligned; hipY reads 0 when
			// there is no hip bone.
			motionLog.AppendLine(
				$"f{Time.frameCount} {stage,-11} {v.npc.FirstName,-8} {v.state,-11} " +
				$"pos={t.position.x:F3},{t.position.y:F3},{t.position.z:F3} rotY={t.eulerAngles.y:F2} " +
				$"hipY={(av.HipBone != null ? av.HipBone.position.y : 0f):F3} " +
				$"seat={av.Animation != null && av.Animation.CurrentSeat != null} " +
				$"look={av.LookController != null && av.LookController.enabled} " +
				$"culled={av.IsCulled}");
		}
		// The local player while seated.
		var lp = Player.Local;
		// The player line is added only while seated.
		if (sitting && lp != null && lp.Avatar != null)
		{
			var t = lp.Avatar.transform;
			motionLog.AppendLine(
				$"f{Time.frameCount} {stage,-11} PLAYER   sitting     " +
				$"pos={t.position.x:F3},{t.position.y:F3},{t.position.z:F3} rotY={t.eulerAngles.y:F2} " +
				$"hipY={(lp.Avatar.HipBone != null ? lp.Avatar.HipBone.position.y : 0f):F3}");
		}
	}

	// ---- Crash-site scan ---------------------------------------------
	// The last two steps reached, to locate a hard freeze.
	private static void Crumb(string where)
	{
		// Shifting before overwriting keeps the step before the current one, which the watchdog
		// warning reports beside it.
		crumbPrev = crumb;
		crumb = where;
	}

	// Started once, on the first frame: a background thread that looks at frameTick every second.
	// When no frame has come back for 15 s the main thread is stuck, and the crumbs tell where.
	void StartWatchdog()
	{
		// A second call does nothing, so only one watchdog thread exists.
		if (watchdog != null) return;
		// The logger is captured into a local so the thread's closure uses it directly.
		var log = LoggerInstance;
		watchdog = new System.Threading.Thread(() =>
		{
			// still counts consecutive one-second checks in which frameTick did not change.
			int last = frameTick, still = 0;
			while (true)
			{
				System.Threading.Thread.Sleep(1000);
				int now = frameTick;
				// Because the warning tests ++still == 15 rather than >= 15, it fires on the
				// fifteenth idle second only; the recovery message then fires when the tick moves
				// again, and both counters reset.
				if (now != last)
				{
					if (still >= 15) log.Msg("Watchdog: frames are back after " + still + " s.");
					last = now;
					still = 0;
				}
				// Reported once per hang.
				else if (++still == 15)
					log.Warning("Watchdog: no frame for 15 s. Stuck in: " + crumb + " (after: " + crumbPrev + "), last person: " + crumbPerson);
			}
		}) { IsBackground = true, Name = "SyroNor watchdog" };
		// As a background thread it does not keep the process alive on exit.
		watchdog.Start();
	}

	// One weather enclosure per house, so the game treats the room as indoors.
	void AddEnclosure(Transform r, Vector3 center, Vector3 size)
	{
		// Everything that touches game fields by name sits in the try, so any failure only skips
		// this house's enclosure.
		try
		{
			// Inactive while its fields are set, so Awake runs with them in place.
			var go = new GameObject("WeatherEnclosure"); go.SetActive(false);
			// With worldPositionStays false the object sits at the house root's origin, so center
			// and size are taken in the room's frame.
			go.transform.SetParent(r, false);
			var enc = go.AddComponent<BasicEnclosure>();
			Compat.Set(enc, "_center", center);
			Compat.Set(enc, "_size", size);
			Compat.Set(enc, "_isBlendZone", false);
			var tile = go.AddComponent<WeatherEnclosure>();
			// The box is appended to the WeatherEnclosure's own _enclosures list, tying the two
			// components on this object together.
			Compat.AddToList(Compat.Get<object>(tile, "_enclosures"), enc);
			// Activating last is what lets Awake see the fields set above.
			go.SetActive(true);
		}
		// The absence of rain indoors is not worth a crash if a field name
		// ever shifts in a game update.
		catch (System.Exception e) { LoggerInstance.Warning("Weather enclosure not added: " + e.Message); }
	}

	// Indoors means indoors: the game's rain particles don't know our room
	// exists and keep falling through the ceiling. Hide the rain renderers
	// while the player is inside any of our buildings; restore them on leaving.
	void UpdateRain(bool inside)
	{
		// Outdoors nothing is scanned; rain is restored only if it had been hidden.
		if (!inside) { if (rainHidden) ShowRain(); return; }
		// Once hidden, the work repeats at most every 0.5 s; the first call indoors runs at once
		// because rainHidden is still false.
		if (rainHidden && Time.time < nextRainCheck) return;
		nextRainCheck = Time.time + 0.5f;
		rainHidden = true;
		// rescan for rain renderers every 90s
		if (Time.time > nextRainSearch)
		{
			// Clearing and rebuilding drops renderers that were destroyed. After ShowRain sets
			// nextRainSearch to 0, the first indoor frame scans immediately, then again 90 s
			// later.
			nextRainSearch = Time.time + 90f;
			rainRenderers.Clear();
			// Renderers under each controller, including ones its effect lists point to, are added
			// with duplicates filtered out.
			foreach (var wec in UnityEngine.Object.FindObjectsOfType<WeatherEffectController>())
				foreach (var r in RainRenderers(wec))
					if (r != null && !rainRenderers.Contains(r)) rainRenderers.Add(r);
			// both the mesh particles and any VisualEffect (GPU-driven) drops
			foreach (var pr in UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>()) AddIfRainEffect(pr);
			// A VisualEffect's Renderer may be missing; AddIfRainEffect returns on null.
			foreach (var ve in UnityEngine.Object.FindObjectsOfType<UnityEngine.VFX.VisualEffect>()) if (ve != null) AddIfRainEffect(ve.GetComponent<Renderer>());
		}
		// Repeating the disable every check catches renderers switched back on in between.
		// hiddenRain holds only renderers this code turned off, so ShowRain won't enable ones that
		// were already off.
		foreach (var r in rainRenderers)
			if (r != null && r.enabled) { r.enabled = false; if (!hiddenRain.Contains(r)) hiddenRain.Add(r); }
	}

	// name-match new rain-ish particle renderers by their own or parent name
	void AddIfRainEffect(Renderer rend)
	{
		if (rend == null) return;
		// A renderer with no parent gets an empty parent name, which never matches.
		string n = rend.name, p = rend.transform.parent != null ? rend.transform.parent.name : "";
		// Matching is case-insensitive on substrings; for example, a renderer named "Puddle" under
		// a parent named "RainFX" matches through the parent.
		if (!NameHas(n, "rain") && !NameHas(n, "drip") && !NameHas(n, "splash") &&
			!NameHas(p, "rain") && !NameHas(p, "drip") && !NameHas(p, "splash")) return;
		// Objects whose root name starts with SyroNor belong to the mod and are left visible.
		if (rend.transform.root.name.StartsWith("SyroNor")) return;
		if (!rainRenderers.Contains(rend)) rainRenderers.Add(rend);
	}
	/// <summary>
	/// A null name counts as no match.
	/// </summary>
	static bool NameHas(string s, string part) { return s != null && s.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0; }

	void ShowRain()
	{
		// Renderers destroyed while hidden are skipped, and the list is emptied so the next hide
		// starts fresh.
		foreach (var r in hiddenRain) if (r != null) r.enabled = true;
		hiddenRain.Clear();
		rainHidden = false;
		nextRainSearch = 0f;   // force the next scan (it may have been skipped while indoors)
	}

	/// <summary>
	/// Yields lazily, possibly the same renderer more than once; the caller removes duplicates.
	/// Inactive children are included via the true argument.
	/// </summary>
	static IEnumerable<Renderer> RainRenderers(WeatherEffectController c)
	{
		foreach (var r in c.GetComponentsInChildren<Renderer>(true)) yield return r;
		foreach (var field in new[] { "particleEffects", "visualEffects" })
		{
			// A missing or null field is skipped, so a renamed game field shrinks the result
			// instead of throwing.
			if (!Compat.TryGet(c, field, out object list) || list == null) continue;
			foreach (var o in Compat.Items(list))
			{
				// List entries that aren't Components are ignored.
				var comp = o as UnityEngine.Component;
				if (comp == null) continue;
				foreach (var r in comp.GetComponentsInChildren<Renderer>(true)) yield return r;
			}
		}
	}

	// ---- State ----
	readonly Dictionary<ClubPerson, QaPerson> qa = new();
	float qaUntil = -1f;
	readonly Transform[] barDrinks = new Transform[4];
	readonly Dictionary<int, int> stoolSlotBySeat = new();
	readonly List<JukeTrack> jukeTracks = new();
	readonly HashSet<int> barStoolSeats = new();
	readonly List<PlayerDrink> playerDrinks = new();
	float sipStart = -1f;
	float sipLen = SipSeconds;
	readonly List<Flush> flushes = new();
	readonly List<string> playerHits = new();
	readonly List<string> oppHits = new();
	readonly List<GameObject> thrownDarts = new();
	readonly List<PoolBallState> poolBalls = new();
	float poolPowerStart = -1f;
	Vector2 poolAimDir = Vector2.right;
	readonly TextMeshPro[] screenLines = new TextMeshPro[4];
	float singHyT0 = -1f;
	readonly HashSet<string> dealHooked = new();
	int barCallStage = -1;
	readonly List<Transform> tapHandles = new();
	readonly List<GameObject> budTemp = new();
	float toiletDoorAngle = -95f;
	float toiletDoorTarget = -95f;
	readonly Dictionary<string, int> npcShots = new();
	readonly Dictionary<string, float> vomitDue = new();
	float nextBegAt = -1f;
	float nextFogBurst = -1f;
	readonly Material[] ledFloor = new Material[4];
	readonly Material[] ledWall = new Material[4];
	int djWallHard = -1;
	readonly List<Transform> beamPivots = new();
	readonly List<Transform> laserPivots = new();
	readonly List<Light> danceLights = new();
	readonly Dictionary<Transform, int> cigLayers = new();
	float cigPuffStart = -1f;
	float cigGiveAt = -1f;
	readonly List<SmokeBlob> smokeBlobs = new();
	readonly List<ClubBuyer> clubBuyers = new();
	readonly Dictionary<ClubPerson, float> clubBuyerRest = new();
	readonly HashSet<NPC> clubUsedSources = new();
	readonly HashSet<string> clubEntered = new();
	readonly List<PendingArrival> clubPending = new();
	readonly List<Vector3> queueSlots = new();
	float nextQueueAdvance = -1f;
	float nextMensVisit = -1f;
	float followSettledAt = -1f;
	readonly List<FollowSample> followSamples = new();
	readonly System.Text.StringBuilder followEvents = new();
	readonly Dictionary<string, float> followLastEvent = new();
	readonly Dictionary<string, int> followEventCount = new();
	float followStillSince = -1f;
	int clubTrack;
	readonly List<ClubPerson> clubQueue = new();
	readonly List<AudioSource> mutedGameMusic = new();
	int lastVoxBar = -1;
	readonly List<ClubPerson> clubPeople = new();
	readonly List<ClubPerson> assignQueue = new();
	float clubEnteredAt = -1f;
	readonly List<NPC> clubLookSources = new();
	readonly List<ClubPerson> toiletLine = new();
	float walkRate = -1f;
	int skState = 6;
	float skNextAsk = -1f;
	float skTrickAt = -1f;
	float skStallSide = 1f;
	float skStepT = 1f;
	float skNextShove = -1f;
	float skNextDeck = 25f;
	float skZc = 8.5f;
	float skDA = 1f;
	float skZTop = 8.5f;
	readonly List<KeyValuePair<ClubPerson, KeyValuePair<float, string>>> smokeConvo = new();
	readonly Dictionary<string, List<int>> smokeDecks = new();
	readonly Dictionary<string, int> smokeLastPlayed = new();
	readonly Dictionary<string, int> smokeOpener = new();
	string smokeLastGroup = "";
	float clubClosingSince = -1f;
	readonly List<ClubDoor> clubDoors = new();
	readonly List<ClubStall> clubStalls = new();
	float smokeLastEnded = -100f;
	bool smokeTopicPhilo = true;
	readonly List<KeyValuePair<ClubPerson, string>> lineTalk = new();
	readonly List<string> clipFrameLog = new();
	readonly List<Building> buildings = new();
	readonly Dictionary<string, float> stepErrorAt = new();
	readonly List<Faucet> faucets = new();
	readonly Queue<byte[]> flagBefore = new();
	readonly Queue<FlagJob> flagJobs = new();
	readonly List<string> flagCandidates = new();
	readonly Dictionary<string, Material> materials = new();
	readonly List<LiveMirror> mirrors = new();
	readonly System.Diagnostics.Stopwatch stopwatch = new();
	readonly System.Diagnostics.Stopwatch stepWatch = new();
	readonly Dictionary<string, double> stepMs = new();
	readonly FrameTiming[] frameTimings = new FrameTiming[1];
	float perfUntil = -1f;
	readonly List<RenderGroup> renderGroups = new();
	int renderPhase = -1;
	readonly List<string> renderResults = new();
	int abStep = -1;
	readonly double[] abFps = new double[2];
	float camDistance = 2.2f;
	float orbitFrom = -1f;
	readonly Dictionary<string, string> prog = new();
	readonly List<CloneLids> cloneLids = new();
	readonly Dictionary<Transform, CloneLids> lidsByRoot = new();
	readonly List<Bubble> bubbles = new();
	float sprayBrush = 14f;
	readonly List<TourShot> tourShots = new();
	int tourIndex = -1;
	readonly System.Text.StringBuilder tourReport = new();
	int aimFixedIndex = -1;
	float aimBlockedSince = -1f;
	/// <summary>
	/// Keyed by int; Measure reads its values for the motion log.
	/// </summary>
	readonly Dictionary<int, Visitor> visitors = new();
	readonly HashSet<string> takenKneelSpots = new();
	bool firstCheck = true;
	/// <summary>
	/// Filled by Measure, one line per logged avatar per call.
	/// </summary>
	readonly System.Text.StringBuilder motionLog = new();
	/// <summary>
	/// Renderers currently disabled by UpdateRain, to be re-enabled by ShowRain.
	/// </summary>
	readonly List<Renderer> hiddenRain = new();
	/// <summary>
	/// Result of the last rain scan, rebuilt every 90 s while indoors.
	/// </summary>
	readonly List<Renderer> rainRenderers = new();
}
