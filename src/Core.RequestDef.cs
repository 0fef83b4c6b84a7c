namespace SyroNor;

public partial class Core
{
    // A daily request: qty of item for a regular; story takes the regular's name as {0}.
    internal class RequestDef
    {
        public string item;
        public string itemName;
        public int qty;
        public float unitPrice;
        public string story;
    }
}
