using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A drink served to the player, on the bar or in hand.
    internal class PlayerDrink
    {
        public GameObject go;
        public DrinkDef def;
        // The liquid, scaled down as it is drunk; null when the glass has none.
        public Transform level;
        public GameObject garnish;
        public int sipsTotal, sipsLeft;
        // Tall glasses lower their liquid in height only.
        public bool tall;
    }
}
