/*
 * Declares the five DartsPhase values, Bet through Result, numbered zero to four.
 */
namespace SyroNor;

public partial class Core
{
    internal enum DartsPhase
    {
        Bet,
        Player,
        Flying,
        Opponent,
        Result
    }
}
