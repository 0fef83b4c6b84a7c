namespace SyroNor;

public partial class Core
{
    // How Bud makes a drink. Bottle comes first: drinks that do not set prep (the club specials)
    // are poured from a bottle.
    internal enum Prep
    {
        Bottle,
        Beer,
        Shaker
    }
}
