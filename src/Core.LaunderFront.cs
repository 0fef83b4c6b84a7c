namespace SyroNor;

public partial class Core
{
    // A business that launders money: capacity at a time, the partner keeps cut (0..1).
    internal class LaunderFront
    {
        public string id;
        public string name;
        public string partner;
        public float capacity;
        public float cut;
    }
}
