using AvatarEffects = Il2CppScheduleOne.AvatarFramework.AvatarEffects;
using ColorSmoother = Il2CppScheduleOne.Tools.ColorSmoother;

namespace SyroNor;

public partial class Core
{
    // The drunk flush on one avatar's skin.
    internal class Flush
    {
        public AvatarEffects fx;
        public ColorSmoother skin;
        public float level;
        public float startAt;
        // The tint strength last pushed to the skin; -1 until the first one.
        public float applied = -1f;
    }
}
