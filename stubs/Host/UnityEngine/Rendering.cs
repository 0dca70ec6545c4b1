// Stand-in for Unity's rendering types: Renderer (and Mesh/Skinned renderers), Material, MaterialPropertyBlock, Shader; they hold what was set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Shader hands out property ids in order of first use, counting from 1, and materials, blocks
    /// and renderers simply store what is set. A renderer's bounds are its localBounds box carried
    /// through the transform, and SetPropertyBlock keeps a copy but drops it for an empty block, so
    /// HasPropertyBlock turns false.
    /// </summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly HashSet<int> properties;
        public Shader(string name, params string[] propertyNames) // stand-in-only: a shader declaring these properties
        {
            this.name = name;
            properties = new HashSet<int>(propertyNames.Select(PropertyToID));
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<int, object>(source.values); }
        // A property exists if the shader declares it or it was set on this material.
        public bool HasProperty(int id) => values.ContainsKey(id) || (shader?.properties.Contains(id) ?? false);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetFloat(int id, float v) => values[id] = v;
        public float GetFloat(int id) => Get<float>(id);
        public void SetColor(int id, Color v) => values[id] = v;
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [NonSerialized] MaterialPropertyBlock block;
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one); // the mesh's box; the stand-in has no mesh
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); } }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => sharedMaterials = new[] { value }; }
        public Bounds bounds
        {
            get
            {
                Vector3 c = localBounds.center, e = localBounds.extents;
                var b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
        // Keeps a copy of the block's values, as Unity does; null clears it.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { block = null; return; }
            block = new MaterialPropertyBlock();
            foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) foreach (var kv in block.values) dest.values[kv.Key] = kv.Value;
        }
        public bool HasPropertyBlock() => block != null;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
}
