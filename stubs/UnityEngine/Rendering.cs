// Stand-in for the Unity engine's textures, materials, renderers, meshes and the smaller engine
// types the plugins use (animator, camera, text assets, logging, keys, UI selection).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        /// <summary>
        /// This stub ignores the format and mipChain arguments and keeps only a colour array,
        /// unlike Unity, which uses them to lay out the texture's storage and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// A copy of the pixels, row by row from the bottom.
        /// </summary>
        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length != blockWidth * blockHeight || x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("The block does not fit the texture or the colours.");
            }
            for (var row = 0; row < blockHeight; row++)
            {
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
            }
        }

        /// <summary>
        /// Empty in this stub, where pixels live only in the array that GetPixels reads; Unity's
        /// Apply uploads changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        internal override Object Copy()
        {
            var copy = (Texture2D)base.Copy();
            copy.pixels = GetPixels();
            return copy;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// The shaders that the game itself ships, which Shader.Find can always reach.
        /// </summary>
        private static readonly Dictionary<string, Shader> Loaded = new() { ["HDRP/Lit"] = new Shader("HDRP/Lit"), ["HDRP/Unlit"] = new Shader("HDRP/Unlit") };

        internal Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name) => Loaded.TryGetValue(name, out var shader) ? shader : null;
    }

    public class Material : Object
    {
        private Dictionary<string, Texture> textures = new();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Shader shader { get; set; }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public void SetTexture(string property, Texture texture) => textures[property] = texture;

        public Texture GetTexture(string property) => textures.TryGetValue(property, out var texture) ? texture : null;

        internal override Object Copy() => new Material(this) { name = name + "(Clone)" };
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Texture> textures = new();

        public void SetTexture(string property, Texture texture) => textures[property] = texture;

        public Texture GetTexture(string property) => textures.TryGetValue(property, out var texture) ? texture : null;

        public void Clear() => textures.Clear();
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        /// <summary>
        /// Materials this renderer copied for itself; reading materials copies the others.
        /// </summary>
        private HashSet<Material> owned = new();
        private Dictionary<int, MaterialPropertyBlock> blocks = new();
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => shared.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = (Material[])value.Clone();
        }

        public Material[] materials
        {
            get
            {
                for (var i = 0; i < shared.Length; i++)
                {
                    if (shared[i] && !owned.Contains(shared[i]))
                    {
                        shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                        owned.Add(shared[i]);
                    }
                }
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        /// <summary>
        /// A block for one material slot; -1 stands for the whole renderer.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex = -1)
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in properties.textures)
            {
                copy.SetTexture(pair.Key, pair.Value);
            }
            blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex = -1)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out var block))
            {
                foreach (var pair in block.textures)
                {
                    properties.SetTexture(pair.Key, pair.Value);
                }
            }
        }

        internal override Object Copy()
        {
            var copy = (Renderer)base.Copy();
            copy.shared = (Material[])shared.Clone();
            copy.owned = new HashSet<Material>();
            copy.blocks = new Dictionary<int, MaterialPropertyBlock>(blocks);
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;

        internal override void Remap(Func<Object, Object> map)
        {
            bones = bones.Select(b => (Transform)map(b)).ToArray();
            rootBone = (Transform)map(rootBone);
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        private int[][] triangles = new int[1][];
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes = new Matrix4x4[0];

        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => triangles.Length;
            set => Array.Resize(ref triangles, value);
        }

        public void SetTriangles(int[] indices, int submesh)
        {
            if (submesh < 0 || submesh >= subMeshCount || indices.Any(i => i < 0 || i >= vertexCount))
            {
                throw new ArgumentException("Triangle indices or submesh out of range.");
            }
            triangles[submesh] = indices;
        }

        /// <summary>
        /// Does nothing in this stub, which keeps no bounds, unlike Unity, which recomputes the
        /// mesh's bounding box from its vertices.
        /// </summary>
        public void RecalculateBounds()
        {
        }
    }

    public class LODGroup : Behaviour
    {
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, int> integers = new();

        public int GetInteger(string name) => integers.TryGetValue(name, out var value) ? value : 0;

        public void SetInteger(string name, int value) => integers[name] = value;
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    /// <summary>
    /// Messages go to standard output with a text prefix for warnings, errors and exceptions,
    /// unlike Unity, which writes them to its own log tagged with a log type.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        /// <summary>
        /// Empty in this stub; in Unity, Select makes this element the event system's selected
        /// object.
        /// </summary>
        public void Select()
        {
        }
    }
}
