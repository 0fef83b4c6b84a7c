using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // One drink on Bud's menu or the club bar's menu.
    internal class DrinkDef
    {
        public string name;
        public float price;
        public Prep prep;
        // Bottle model for TempBottle; read only for Prep.Bottle drinks.
        public int bottle;
        public GlassType glass;
        public Color liquid;
        // Liquid opacity for drinks that leave it unset.
        public float alpha = 0.85f;
        public bool ice, straw, olive, lime, cherry, passionFruit, coffeeLayer;
        // Drunkenness a whole drink adds; 1 unless the table says otherwise (0 for cola and water).
        public float alcohol = 1f;
        // What the bartender says when serving it.
        public string line;
    }
}
