using Il2CppScheduleOne.NPCs;

namespace SyroNor;

public partial class Core
{
    // Someone who reached the club door and waits to be spawned inside.
    internal class PendingArrival
    {
        public NPC src;
        public string style;
        public float weight;
    }
}
