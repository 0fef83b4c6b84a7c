// Stand-in for the Unity engine (UnityEngine): LODGroup and LOD (which renderers each detail level shows), for running the mod outside the game.
using System;

namespace UnityEngine
{
    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    /// <summary>Keeps the detail levels it was given; nothing switches, as nothing is drawn.</summary>
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] scrLODs) => lods = scrLODs != null ? (LOD[])scrLODs.Clone() : new LOD[0];

        protected override Component CloneComponent()
        {
            var g = (LODGroup)base.CloneComponent();
            g.lods = (LOD[])lods.Clone();
            return g;
        }

        internal override void RemapAfterClone(Func<Object, Object> map)
        {
            for (int i = 0; i < lods.Length; i++)
            {
                Renderer[] rs = lods[i].renderers;
                if (rs == null) continue;
                var copy = new Renderer[rs.Length];
                for (int j = 0; j < rs.Length; j++) copy[j] = (Renderer)map(rs[j]);
                lods[i].renderers = copy;
            }
        }
    }
}
