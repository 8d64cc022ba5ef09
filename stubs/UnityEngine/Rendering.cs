/*
 * Stand-in for Unity's rendering objects: renderers (MeshRenderer, SkinnedMeshRenderer), MeshFilter,
 * Mesh (vertex data, sub-meshes, bone weights, bind poses), Material (a property store checked
 * against its shader's property list, plus keywords), Shader, Texture2D and Sprite. Nothing is
 * drawn; the data is kept so that the host can show what a player would see. Mesh getters hand
 * out copies, as Unity's do.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Texture = 4,
    }
}

namespace UnityEngine
{
    /// <summary>Draws something with materials.</summary>
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        /// <summary>The first material slot.</summary>
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = ((Material[])value ?? Array.Empty<Material>()).ToArray();
        }
    }

    /// <summary>Draws the mesh of the MeshFilter on its game object.</summary>
    public sealed class MeshRenderer : Renderer
    {
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws a mesh deformed by a skeleton: vertex weights pick bones by index.</summary>
    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }

        public Il2CppReferenceArray<Transform> bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = ((Transform[])value ?? Array.Empty<Transform>()).ToArray();
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private List<int[]> _subMeshes = new() { Array.Empty<int>() };

        public Mesh() { }

        private static T[] Copy<T>(T[] items) where T : unmanaged => items == null ? Array.Empty<T>() : (T[])items.Clone();

        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        public Il2CppStructArray<Vector3> vertices { get => Copy(_vertices); set => _vertices = Copy<Vector3>(value); }
        public Il2CppStructArray<Vector3> normals { get => Copy(_normals); set => _normals = Copy<Vector3>(value); }
        public Il2CppStructArray<Vector4> tangents { get => Copy(_tangents); set => _tangents = Copy<Vector4>(value); }
        public Il2CppStructArray<Vector2> uv { get => Copy(_uv); set => _uv = Copy<Vector2>(value); }
        public Il2CppStructArray<BoneWeight> boneWeights { get => Copy(_boneWeights); set => _boneWeights = Copy<BoneWeight>(value); }
        public Il2CppStructArray<Matrix4x4> bindposes { get => Copy(_bindposes); set => _bindposes = Copy<Matrix4x4>(value); }

        /// <summary>All sub-meshes' triangles in one list; setting it leaves one sub-mesh.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => _subMeshes.SelectMany(t => t).ToArray();
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        /// <summary>Sub-mesh count; new sub-meshes start empty, dropped ones lose their triangles.</summary>
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
            }
        }

        public Il2CppStructArray<int> GetTriangles(int submesh) => Copy(_subMeshes[submesh]);

        /// <summary>Sets one sub-mesh's triangles (three vertex indices each) and recalculates the bounds.</summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
        {
            int[] indices = Copy<int>(triangles);
            if (indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= _vertices.Length))
            {
                LogError("Failed setting triangles. Some indices are referencing out of bounds vertices or the count is not a multiple of 3.");
                return;
            }
            _subMeshes[submesh] = indices;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var min = _vertices.Aggregate(Vector3.Min);
            var max = _vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Per-vertex tangents from the triangles, normals and UVs: each triangle adds its UV-space
        /// u and v directions to its corners; the u direction is made perpendicular to the normal,
        /// and w (±1) says on which side the v direction lies.
        /// </summary>
        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            var tan = new Vector3[count];
            var bitan = new Vector3[count];
            foreach (var tris in _subMeshes)
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    Vector2 ua = UvAt(a), ub = UvAt(b), uc = UvAt(c);
                    float s1 = ub.x - ua.x, t1 = ub.y - ua.y, s2 = uc.x - ua.x, t2 = uc.y - ua.y;
                    float det = s1 * t2 - s2 * t1;
                    if (MathF.Abs(det) < 1e-12f) continue;
                    var u = (e1 * t2 - e2 * t1) / det;
                    var v = (e2 * s1 - e1 * s2) / det;
                    foreach (int i in new[] { a, b, c })
                    {
                        tan[i] += u;
                        bitan[i] += v;
                    }
                }

            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = i < _normals.Length ? _normals[i].normalized : Vector3.zero;
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                // A vertex without UV area gets any direction perpendicular to its normal.
                if (t == Vector3.zero) t = Vector3.Cross(n, MathF.Abs(n.x) < 0.9f ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 1f, 0f)).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        private Vector2 UvAt(int index) => index < _uv.Length ? _uv[index] : default;

        internal override Object CloneAsset()
        {
            var copy = new Mesh
            {
                _vertices = Copy(_vertices),
                _normals = Copy(_normals),
                _tangents = Copy(_tangents),
                _uv = Copy(_uv),
                _boneWeights = Copy(_boneWeights),
                _bindposes = Copy(_bindposes),
                _subMeshes = _subMeshes.Select(t => Copy(t)).ToList(),
                bounds = bounds,
            };
            return copy;
        }
    }

    /// <summary>A shader: here only its name and property list (name and type per property).</summary>
    public sealed class Shader : Object
    {
        private readonly (string Name, ShaderPropertyType Type)[] _properties;

        internal Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].Type;

        /// <summary>Index of the named property, or -1.</summary>
        public int FindPropertyIndex(string propertyName) => Array.FindIndex(_properties, p => p.Name == propertyName);
    }

    /// <summary>A shader with property values and keywords. Colors and vectors share one store, as in Unity.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new();
        private readonly Dictionary<string, Vector4> _vectors = new();
        private readonly Dictionary<string, float> _floats = new();
        private readonly List<string> _keywords = new();

        public Material(Shader shader) => this.shader = shader;

        /// <summary>A copy of source: same shader, values and keywords.</summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var (key, value) in source._textures) _textures[key] = value;
            foreach (var (key, value) in source._vectors) _vectors[key] = value;
            foreach (var (key, value) in source._floats) _floats[key] = value;
            _keywords.AddRange(source._keywords);
        }

        public Shader shader { get; set; }

        public Il2CppStringArray shaderKeywords => _keywords.ToArray();

        public bool HasProperty(string name) => shader is not null && shader.FindPropertyIndex(name) >= 0;

        public Texture GetTexture(string name) => _textures.GetValueOrDefault(name);
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Color GetColor(string name) => _vectors.GetValueOrDefault(name);
        public void SetColor(string name, Color value) => _vectors[name] = value;
        public Vector4 GetVector(string name) => _vectors.GetValueOrDefault(name);
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public float GetFloat(string name) => _floats.GetValueOrDefault(name);
        public void SetFloat(string name, float value) => _floats[name] = value;

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _black;

        /// <summary>Unity's built-in 4x4 black texture.</summary>
        public static Texture2D blackTexture => _black ??= new Texture2D { name = "UnityBlack" };
    }

    /// <summary>A 2D image (such as an item icon) cut from a texture.</summary>
    public sealed class Sprite : Object
    {
    }
}
