namespace SyroNor;

public partial class Core
{
    // One of Bud's jobs: the title, what is needed, Bud's ask and his thanks.
    internal class BudQuest
    {
        public string title;
        public float reward;
        public string need;
        public string ask;
        public string done;
    }
}
