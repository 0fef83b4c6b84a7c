namespace SyroNor;

public partial class Core
{
    // An accessory a clone may wear: the resource path, the chance it is put on, whether it is
    // recoloured and whether it goes on the head.
    internal class ClubGarment
    {
        public string path;
        public float chance;
        public bool recolor;
        public bool head;
    }
}
