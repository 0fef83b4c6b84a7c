// Stand-in for the Unity engine (UnityEngine): renderers, skinning, lights, particles and frame timings, for running the mod outside the game. Nothing is drawn.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    /// <summary>The asset of a scriptable render pipeline.</summary>
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>The pipeline asset in use; null (the built-in pipeline) unless the host sets one.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.VFX
{
    /// <summary>A GPU particle effect. Nothing is simulated.</summary>
    public class VisualEffect : Behaviour
    {
    }
}

namespace UnityEngine
{
    /// <summary>Base of every renderer: materials, property blocks, shadow mode and the world box.</summary>
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        Material[] instanced = new Material[0];
        Dictionary<int, PropertySheet> blocks = new Dictionary<int, PropertySheet>();

        /// <summary>Whole-renderer block key (the per-material ones use the material index).</summary>
        const int AllMaterials = -1;

        public bool enabled { get; set; } = true;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) mats = new Material[1];
                else mats = (Material[])mats.Clone();
                mats[0] = value;
            }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => mats;
            set => mats = value != null ? (Material[])value : new Material[0];
        }

        /// <summary>
        /// This renderer's own copy of its first material, made on first use and put in its place,
        /// as Unity does.
        /// </summary>
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                if (m == null) return null;
                if (Array.IndexOf(instanced, m) >= 0) return m;
                var copy = new Material(m) { name = m.name + " (Instance)" };
                sharedMaterial = copy;
                instanced = new List<Material>(instanced) { copy }.ToArray();
                return copy;
            }
        }

        public bool HasPropertyBlock() => blocks.Count > 0;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => Get(properties, AllMaterials);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => Get(properties, materialIndex);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => Set(properties, AllMaterials);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => Set(properties, materialIndex);

        void Get(MaterialPropertyBlock pb, int key)
        {
            if (blocks.TryGetValue(key, out PropertySheet s)) pb.sheet.CopyFrom(s);
            else pb.Clear();
        }

        void Set(MaterialPropertyBlock pb, int key)
        {
            if (pb == null || pb.sheet.IsEmpty) { blocks.Remove(key); return; }
            var s = new PropertySheet();
            s.CopyFrom(pb.sheet);
            blocks[key] = s;
        }

        /// <summary>The world-space box around what this renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                if (t == null) return default;
                if (!LocalBox(out Bounds local, out Transform space)) return new Bounds(t.position, Vector3.zero);
                return TransformBox(local, space.localToWorldMatrix);
            }
        }

        /// <summary>The box in some transform's space (the renderer's own by default); false when there is nothing drawn.</summary>
        internal virtual bool LocalBox(out Bounds box, out Transform space)
        {
            box = default;
            space = transform;
            return false;
        }

        internal static Bounds TransformBox(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        protected override Component CloneComponent()
        {
            var r = (Renderer)base.CloneComponent();
            r.mats = (Material[])mats.Clone();
            r.instanced = new Material[0];
            r.blocks = new Dictionary<int, PropertySheet>();
            foreach (var kv in blocks)
            {
                var s = new PropertySheet();
                s.CopyFrom(kv.Value);
                r.blocks[kv.Key] = s;
            }
            return r;
        }
    }

    /// <summary>Draws the mesh of the MeshFilter on the same GameObject.</summary>
    public class MeshRenderer : Renderer
    {
        internal override bool LocalBox(out Bounds box, out Transform space)
        {
            space = transform;
            MeshFilter f = GetComponent<MeshFilter>();
            box = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default;
            return f != null && f.sharedMesh != null;
        }
    }

    /// <summary>A mesh bent by bones. BakeMesh does real linear blend skinning of the current pose.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        float[] shapeWeights = new float[0];
        Bounds? ownBounds;

        public Mesh sharedMesh { get; set; }

        public Il2CppReferenceArray<Transform> bones
        {
            get => boneList;
            set => boneList = value != null ? (Transform[])value : new Transform[0];
        }

        public Transform rootBone { get; set; }

        public bool updateWhenOffscreen { get; set; }

        /// <summary>The box in the root bone's space (the mesh's own box until set).</summary>
        public Bounds localBounds
        {
            get => ownBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => ownBounds = value;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            if (index >= shapeWeights.Length) Array.Resize(ref shapeWeights, index + 1);
            shapeWeights[index] = value;
        }

        internal override bool LocalBox(out Bounds box, out Transform space)
        {
            space = rootBone != null ? rootBone : transform;
            box = localBounds;
            return sharedMesh != null;
        }

        /// <summary>
        /// The mesh in its current pose, in this renderer's space (position and rotation, no
        /// scale), as Unity bakes it. Vertices without bones or weights stay where they are.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = sharedMesh;
            if (src == null) { mesh.SetBaked(new Mesh(), new Vector3[0], new Vector3[0]); return; }
            Vector3[] v = src.RawVertices, n = src.RawNormals;
            BoneWeight[] w = src.RawWeights;
            Matrix4x4[] binds = src.RawBindposes;
            Transform t = transform;
            Matrix4x4 toLocal = Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            var outV = new Vector3[v.Length];
            var outN = new Vector3[n.Length == v.Length ? v.Length : 0];
            bool skinned = w.Length == v.Length && binds.Length > 0 && boneList.Length > 0;
            Matrix4x4[] skin = null;
            if (skinned)
            {
                skin = new Matrix4x4[Math.Min(binds.Length, boneList.Length)];
                for (int i = 0; i < skin.Length; i++)
                    skin[i] = boneList[i] != null ? toLocal * boneList[i].localToWorldMatrix * binds[i] : Matrix4x4.identity;
            }
            Matrix4x4 rigid = toLocal * t.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++)
            {
                if (!skinned)
                {
                    outV[i] = rigid.MultiplyPoint3x4(v[i]);
                    if (outN.Length > 0) outN[i] = rigid.MultiplyVector(n[i]).normalized;
                    continue;
                }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, d = Vector3.zero;
                float total = 0f;
                Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                if (total <= 0f) { p = rigid.MultiplyPoint3x4(v[i]); d = outN.Length > 0 ? rigid.MultiplyVector(n[i]) : Vector3.zero; }
                outV[i] = p;
                if (outN.Length > 0) outN[i] = d.normalized;

                void Add(int bone, float weight)
                {
                    if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                    p += skin[bone].MultiplyPoint3x4(v[i]) * weight;
                    if (outN.Length > 0) d += skin[bone].MultiplyVector(n[i]) * weight;
                    total += weight;
                }
            }
            mesh.SetBaked(src, outV, outN);
        }

        protected override Component CloneComponent()
        {
            var r = (SkinnedMeshRenderer)base.CloneComponent();
            r.boneList = (Transform[])boneList.Clone();
            r.shapeWeights = (float[])shapeWeights.Clone();
            return r;
        }
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4,
    }

    /// <summary>
    /// A particle emitter: it keeps its settings (the modules are views that write through to the
    /// system, as in Unity), whether it plays and how many particles were emitted. Nothing is
    /// simulated or drawn. Unity gives every particle system a ParticleSystemRenderer; here it is
    /// added on the system's first use.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        /// <summary>A value that is a constant or a random pick between two constants.</summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }

            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public float constantMin { get; set; }

            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour (a gradient in Unity; a single colour here).</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; }

            public Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public bool loop { get => ps.loop; set => ps.loop = value; }

            public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }

            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }

            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }

            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }

            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }

            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }

            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }

            public float angle { get => ps.shapeAngle; set => ps.shapeAngle = value; }

            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
        }

        bool loop = true;
        ParticleSystemSimulationSpace space;
        int maxParticles = 1000;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
        MinMaxGradient startColor = Color.white;
        bool emissionOn = true;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        float shapeAngle = 25f, shapeRadius = 1f;
        bool playing;
        internal long emitted;

        ParticleSystem WithRenderer()
        {
            if (gameObject != null && GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            return this;
        }

        public MainModule main => new MainModule(WithRenderer());

        public EmissionModule emission => new EmissionModule(WithRenderer());

        public ShapeModule shape => new ShapeModule(WithRenderer());

        public bool isPlaying => playing;

        public void Play() => WithRenderer().playing = true;

        /// <summary>Emits this many particles at once (counted; nothing is simulated).</summary>
        public void Emit(int count)
        {
            WithRenderer();
            if (count > 0) emitted += count;
        }
    }

    /// <summary>Draws the particles of a ParticleSystem.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    /// <summary>A light's settings (nothing is lit).</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    /// <summary>Frame timings come from the GPU driver; nothing is rendered here, so none are ever available.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
