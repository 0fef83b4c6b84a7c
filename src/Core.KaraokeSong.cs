/*
 * Holds a title, a parodyOf string and an array of lines.
 */
namespace SyroNor;

public partial class Core
{
    internal class KaraokeSong
    {
        public string title;
        public string parodyOf;
        public string[] lines;
    }
}
