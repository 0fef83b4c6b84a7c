/*
 * Pairs an AudioClip with a name string and holds no behaviour.
 */
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    internal class JukeTrack
    {
        public AudioClip clip;
        public string name;
    }
}
