// Stand-in for the Unity engine (UnityEngine): coroutine yield instructions, run by the host's frame loop (StubHost.Engine), for running the mod outside the game.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class YieldInstruction : Il2CppObjectBase
    {
    }

    /// <summary>Waits the given seconds of game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Resumes after the frame's OnGUI (at StubHost.Engine.EndGui).</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A running coroutine: a stack of enumerators, the innermost on top.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float waitUntil = float.NegativeInfinity;
        internal bool waitEndOfFrame;
        internal Coroutine waitFor;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }
    }
}
