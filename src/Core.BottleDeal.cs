namespace SyroNor;

public partial class Core
{
    // A bottle Bud sells under the counter.
    internal class BottleDeal
    {
        public string itemId;
        public string name;
        public string model;
        public float price;
        public float height;
    }
}
