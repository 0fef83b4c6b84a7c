namespace SyroNor;

public partial class Core
{
    /// <summary>
    /// Bet is the first member, so a PoolPhase field that was never assigned reads as Bet.
    /// </summary>
    internal enum PoolPhase
    {
        Bet,
        Aim,
        Rolling,
        Result
    }
}
