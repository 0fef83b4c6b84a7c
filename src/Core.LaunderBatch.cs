namespace SyroNor;

public partial class Core
{
    // Money put down a front; start is the game minute it went in.
    internal class LaunderBatch
    {
        public float amount;
        public int start;
    }
}
