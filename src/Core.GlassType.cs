/*
 * Names seven glass kinds as an enum nested in Core.
 */
namespace SyroNor;

public partial class Core
{
    internal enum GlassType
    {
        Mug,
        Highball,
        Rocks,
        Martini,
        Coupe,
        SakeCup,
        Shot
    }
}
