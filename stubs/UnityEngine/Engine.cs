// Stand-in for the Unity engine: the host's controls (frame loop, time, coroutines, input, IMGUI capture, scene, resources), for running the mod outside the game.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace StubHost
{
    /// <summary>
    /// What the game's engine does around the mod, driven by the host. Per frame the host calls:
    /// Frame(dt) (time, input, coroutines), the mod's OnUpdate and OnLateUpdate, BeginGui(), the
    /// mod's OnGUI, EndGui() (end-of-frame coroutines, destroys).
    /// </summary>
    public static class Engine
    {
        // ---- coroutines ----

        static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>Starts a coroutine; it runs to its first yield at once, as in Unity.</summary>
        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        public static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            co.stack.Clear();
            running.Remove(co);
        }

        /// <summary>Number of coroutines still running.</summary>
        internal static int RunningCoroutines => running.Count;

        static void Step(Coroutine co)
        {
            co.waitUntil = float.NegativeInfinity;
            co.waitEndOfFrame = false;
            co.waitFor = null;
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    co.done = true;
                    running.Remove(co);
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("[Engine] coroutine failed: " + ex);
                    co.done = true;
                    co.stack.Clear();
                    running.Remove(co);
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        co.waitUntil = Time.time + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.waitEndOfFrame = true;
                        return;
                    case Coroutine other:
                        if (!other.done) { co.waitFor = other; return; }
                        continue;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        return; // null or anything else: the next frame
                }
            }
        }

        static void ResumeDue(bool endOfFrame)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done) continue;
                if (endOfFrame)
                {
                    if (co.waitEndOfFrame) Step(co);
                    continue;
                }
                if (co.waitEndOfFrame) continue;
                if (co.waitFor != null && !co.waitFor.done) continue;
                if (Time.time < co.waitUntil) continue;
                Step(co);
            }
        }

        // ---- frames ----

        /// <summary>Starts a frame: advances time by dt seconds, takes in the queued input, resumes coroutines.</summary>
        public static void Frame(float dt)
        {
            Object.FlushDestroys();
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            TakeInput();
            InputTaken?.Invoke();
            ResumeDue(false);
        }

        /// <summary>Runs each frame right after the input is taken in (the game's own input handling, e.g. the hotbar keys).</summary>
        public static event System.Action InputTaken;

        /// <summary>Call before the mod's OnGUI: starts a fresh record of what is drawn.</summary>
        public static void BeginGui()
        {
            GUI.BeginPass();
        }

        /// <summary>Call after the mod's OnGUI: ends the frame (end-of-frame coroutines, due destroys).</summary>
        public static void EndGui()
        {
            GUI.EndPass();
            ResumeDue(true);
            Object.FlushDestroys();
        }

        /// <summary>What the mod drew in the last OnGUI, one line per label, button, box or slider with text.</summary>
        public static IReadOnlyList<string> Drawn => GUI.drawn;

        /// <summary>Clicks the first enabled GUI.Button, in the next OnGUI, whose text contains this text.</summary>
        public static void QueueClick(string text) => GUI.queuedClick = text;

        /// <summary>The text of a queued click that the last OnGUI had no matching button for, else null.</summary>
        public static string UnmatchedClick => GUI.unmatchedClick;

        // ---- input ----

        static readonly HashSet<KeyCode> queuedKeys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> downKeys = new HashSet<KeyCode>();
        static readonly Dictionary<int, float> queuedHolds = new Dictionary<int, float>();
        static readonly MouseButton[] mouse = { new MouseButton(), new MouseButton(), new MouseButton() };

        sealed class MouseButton
        {
            public bool held, down, up;
            public float until;
        }

        /// <summary>Presses a key for the next frame (GetKeyDown is true during that frame).</summary>
        public static void PressKey(KeyCode key) => queuedKeys.Add(key);

        /// <summary>Presses mouse button 0, 1 or 2 from the next frame on, and releases it after the given seconds.</summary>
        public static void HoldMouse(int button, float seconds)
        {
            if (button < 0 || button >= mouse.Length) return;
            queuedHolds[button] = seconds;
        }

        /// <summary>Puts the mouse at a screen position in pixels, from the bottom-left corner.</summary>
        public static void SetMouse(Vector2 position) => MousePosition = new Vector3(position.x, position.y, 0f);

        internal static Vector3 MousePosition { get; private set; }

        /// <summary>Scrolls the wheel by the given notches in the next frame (positive away from the user).</summary>
        public static void Scroll(float notches) => queuedScroll += notches;

        static float queuedScroll;
        static Vector3 lastFrameMouse;

        /// <summary>How far the mouse moved since the previous frame, in pixels.</summary>
        internal static Vector2 MouseDelta { get; private set; }

        internal static float ScrollThisFrame { get; private set; }

        internal static bool KeyDown(KeyCode key) => downKeys.Contains(key);

        internal static bool MouseHeld(int button) => button >= 0 && button < mouse.Length && mouse[button].held;

        internal static bool MouseDown(int button) => button >= 0 && button < mouse.Length && mouse[button].down;

        internal static bool MouseUp(int button) => button >= 0 && button < mouse.Length && mouse[button].up;

        static void TakeInput()
        {
            downKeys.Clear();
            downKeys.UnionWith(queuedKeys);
            queuedKeys.Clear();
            ScrollThisFrame = queuedScroll;
            queuedScroll = 0f;
            MouseDelta = MousePosition - lastFrameMouse;
            lastFrameMouse = MousePosition;
            for (int b = 0; b < mouse.Length; b++)
            {
                MouseButton m = mouse[b];
                m.down = false;
                m.up = false;
                if (m.held && Time.unscaledTime >= m.until)
                {
                    m.held = false;
                    m.up = true;
                }
                if (queuedHolds.TryGetValue(b, out float seconds))
                {
                    m.held = true;
                    m.down = true;
                    m.up = false;
                    m.until = Time.unscaledTime + seconds;
                }
            }
            queuedHolds.Clear();
        }

        // ---- screen, scene, layers, resources ----

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        /// <summary>Name of the active scene (SceneManager.GetActiveScene); the host sets it when it loads one.</summary>
        public static string ActiveSceneName { get; set; }

        /// <summary>Layer names by index (LayerMask.NameToLayer / LayerToName); the host may name more.</summary>
        public static readonly string[] LayerNames = DefaultLayers();

        static string[] DefaultLayers()
        {
            var n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            return n;
        }

        /// <summary>
        /// Registers an asset for Resources.Load under a path. A GameObject becomes a prefab: it
        /// leaves the scene and FindObjectsOfType no longer sees it; Instantiate makes scene copies.
        /// </summary>
        public static void AddResource(string path, Object asset)
        {
            if (asset is GameObject go) go.MarkAsset();
            Resources.Add(path, asset);
        }

        /// <summary>Forgets every object, coroutine, resource, input and GUI record, and sets time back to 0 (for tests).</summary>
        public static void Reset()
        {
            Object.ResetAll();
            Resources.entries.Clear();
            running.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0;
            queuedKeys.Clear();
            downKeys.Clear();
            queuedHolds.Clear();
            foreach (MouseButton m in mouse) { m.held = m.down = m.up = false; m.until = 0f; }
            MousePosition = lastFrameMouse = Vector3.zero;
            MouseDelta = Vector2.zero;
            queuedScroll = ScrollThisFrame = 0f;
            GUI.ResetState();
            UnityEngine.Random.InitState(0);
        }
    }
}
