namespace SyroNor;

public partial class Core
{
    // Where a game NPC visiting one of the buildings is in its visit.
    internal enum VisitorState
    {
        Entering,
        Sitting,
        GoingToKneel,
        Kneeling,
        Returning,
        Leaving
    }
}
