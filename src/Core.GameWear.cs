using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A piece of the game's clothing: an accessory model (prefab) or a body layer texture.
    internal class GameWear
    {
        public string name;
        public string path;
        public string slot;
        public GameObject prefab;
        public Texture layerTex;
        public bool blockHair;
        public bool colorable;
    }
}
