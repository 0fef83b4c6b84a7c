using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A speech bubble over a speaker, drawn until Time.time passes until.
    internal class Bubble
    {
        public Transform anchor;
        public string text;
        public float until;
        // -1 so the first draw checks whether the speaker can be seen.
        public float checkedAt = -1f;
        public bool visible;
    }
}
