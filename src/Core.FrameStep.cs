namespace SyroNor;

public partial class Core
{
    // One named piece of the per-frame work.
    internal class FrameStep
    {
        public string name;
        public System.Action run;
    }
}
