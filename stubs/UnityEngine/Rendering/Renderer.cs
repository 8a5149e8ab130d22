// Stand-in for Unity's renderers (mesh, skinned mesh, line, trail), MeshFilter and the rendering enums: they keep their values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private bool[] instanced = new bool[0];
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { if (mats.Length == 0) sharedMaterials = new[] { value }; else { SetSlot(0, value, false); } }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = (Material[])(value ?? new Material[0]).Clone(); instanced = new bool[mats.Length]; }
        }
        // Like Unity: the first read gives this renderer its own copy of each shared material.
        public Material material
        {
            get { if (mats.Length == 0) return null; Instance(0); return mats[0]; }
            set { if (mats.Length == 0) { mats = new[] { value }; instanced = new[] { true }; } else SetSlot(0, value, true); }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Instance(i); return (Material[])mats.Clone(); }
            set { mats = (Material[])(value ?? new Material[0]).Clone(); instanced = Enumerable.Repeat(true, mats.Length).ToArray(); }
        }

        private void Instance(int i)
        {
            if (instanced[i] || mats[i] == null) return;
            Material copy = new Material(mats[i]);
            copy.name = mats[i].name + " (Instance)";
            SetSlot(i, copy, true);
        }
        private void SetSlot(int i, Material m, bool own)
        {
            mats = (Material[])mats.Clone(); instanced = (bool[])instanced.Clone();
            mats[i] = m; instanced[i] = own;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (block == null) dest.Clear(); else dest.CopyFrom(block);
        }

        // The world box of what this renderer draws.
        public Bounds bounds
        {
            get
            {
                return Transformed(LocalBox(), LocalSpace());
            }
        }
        /// <summary>
        /// Assigning localBounds does nothing on this base class and on MeshRenderer, whose getter
        /// always recomputes the box from the mesh; Unity's Renderer keeps an assigned box as an
        /// override until it is reset.
        /// </summary>
        public virtual Bounds localBounds { get { return LocalBox(); } set { } }

        internal virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.zero); }
        internal virtual Transform LocalSpace() { return transform; }

        internal static Bounds Transformed(Bounds local, Transform space)
        {
            if (space == null) return local;
            Vector3 mn = local.min, mx = local.max;
            var result = new Bounds(space.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                result.Encapsulate(space.TransformPoint(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z)));
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBox()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : base.LocalBox();
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh shared;
        private bool owned;

        public Mesh sharedMesh { get { return shared; } set { shared = value; owned = false; } }
        // Like Unity: reading `mesh` gives this filter its own copy (or a new empty mesh).
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); owned = true; }
                else if (!owned) { Mesh copy = Object.Instantiate(shared); copy.name = shared.name + " Instance"; shared = copy; owned = true; }
                return shared;
            }
            set { shared = value; owned = true; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds box;
        private bool boxSet;
        private float[] weights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public override Bounds localBounds
        {
            get { return boxSet ? box : sharedMesh != null ? sharedMesh.bounds : new Bounds(); }
            set { box = value; boxSet = true; }
        }
        internal override Bounds LocalBox() { return localBounds; }
        internal override Transform LocalSpace() { return rootBone != null ? rootBone : transform; }

        public float GetBlendShapeWeight(int index) { return index >= 0 && index < weights.Length ? weights[index] : 0f; }
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            if (index >= weights.Length) { float[] grown = new float[index + 1]; Array.Copy(weights, grown, weights.Length); weights = grown; }
            else weights = (float[])weights.Clone();
            weights[index] = value;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];

        public int positionCount
        {
            get { return points.Length; }
            set { Vector3[] p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(points.Length, p.Length)); points = p; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index));
            points = (Vector3[])points.Clone();
            points[index] = position;
        }
        public void SetPositions(Vector3[] positions) { if (positions != null) { points = (Vector3[])points.Clone(); Array.Copy(positions, points, Math.Min(positions.Length, points.Length)); } }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }

        internal override Bounds LocalBox()
        {
            if (points.Length == 0) return new Bounds();
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            // The box spans only the points themselves, with no room added for the line's width,
            // while Unity's line bounds grow by the width around the points.
            return b;
        }
        internal override Transform LocalSpace() { return useWorldSpace ? null : transform; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        /// <summary>
        /// No positions are ever recorded, so positionCount stays 0 and bounds stays an empty box
        /// at the transform; Unity's trail adds positions while it is emitting and the object
        /// moves.
        /// </summary>
        public int positionCount { get; private set; }
        public void Clear() { positionCount = 0; }
    }
}
