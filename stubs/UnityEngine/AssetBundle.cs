// Stand-in for the Unity engine's asset bundles. A bundle here is a plain text file, one entry a
// line, that this class reads:
//   text <path> <text>                          a TextAsset
//   texture <path> <width> <height> <r g b a>   a Texture2D of one colour
//   material <path> <shader name>               a Material
//   prefab <path>                               a prefab; the lines below build it:
//   node <depth> <name> [<x y z>]               a game object at that depth, offset from its parent
//   skinned <material,...> [<bone,...>]         a SkinnedMeshRenderer on the last node
//   mesh <material,...>                         a MeshRenderer on the last node
// Blank lines and lines starting with # are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var nodes = new List<GameObject>();
            var skins = new List<(SkinnedMeshRenderer, string[])>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
                switch (words[0])
                {
                    case "text":
                        bundle.Add(words[1], new TextAsset(string.Join(" ", words.Skip(2))));
                        break;
                    case "texture":
                        var texture = new Texture2D(int.Parse(words[2]), int.Parse(words[3]));
                        var colour = new Color(F(4), F(5), F(6), F(7));
                        texture.SetPixels(Enumerable.Repeat(colour, texture.width * texture.height).ToArray());
                        bundle.Add(words[1], texture);
                        break;
                    case "material":
                        bundle.Add(words[1], new Material(new Shader(words[2])));
                        break;
                    case "prefab":
                        ResolveBones(nodes, skins);
                        nodes.Clear();
                        bundle.Add(words[1], null);
                        bundle.pending = words[1];
                        break;
                    case "node":
                        var node = new GameObject(words[2], false);
                        var depth = int.Parse(words[1]);
                        if (words.Length > 5)
                        {
                            node.transform.localPosition = new Vector3(F(3), F(4), F(5));
                        }
                        if (depth == 0)
                        {
                            bundle.assets[bundle.pending] = node;
                        }
                        else
                        {
                            node.transform.SetParent(nodes.Last(n => Depth(n) == depth - 1).transform, false);
                        }
                        nodes.Add(node);
                        break;
                    case "skinned":
                    case "mesh":
                        var target = nodes.Last();
                        Renderer renderer = words[0] == "mesh" ? target.AddComponent<MeshRenderer>() : target.AddComponent<SkinnedMeshRenderer>();
                        renderer.sharedMaterials = words[1].Split(',').Select(p => (Material)bundle.assets[p]).ToArray();
                        if (renderer is SkinnedMeshRenderer skinned)
                        {
                            skins.Add((skinned, words.Length > 2 ? words[2].Split(',') : new string[0]));
                        }
                        break;
                    default:
                        throw new InvalidDataException($"Unknown bundle entry: {words[0]}");
                }
            }
            ResolveBones(nodes, skins);
            return bundle;
        }

        private string pending;

        private static int Depth(GameObject node)
        {
            var depth = 0;
            for (var parent = node.transform.parent; parent is not null; parent = parent.parent)
            {
                depth++;
            }
            return depth;
        }

        private static void ResolveBones(List<GameObject> nodes, List<(SkinnedMeshRenderer, string[])> skins)
        {
            foreach (var (skinned, names) in skins)
            {
                skinned.bones = names.Select(n => nodes.First(o => o.name == n).transform).ToArray();
                skinned.rootBone = skinned.bones.FirstOrDefault();
            }
            skins.Clear();
        }

        private void Add(string path, Object asset)
        {
            if (asset is not null)
            {
                asset.name = Path.GetFileNameWithoutExtension(path);
            }
            assets[path] = asset;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name) as T;

        public Object LoadAsset(string name) => assets.TryGetValue(name, out var asset) ? asset : null;

        /// <summary>
        /// The paths in lower case, as the engine lists them.
        /// </summary>
        public string[] GetAllAssetNames() => assets.Keys.Select(k => k.ToLowerInvariant()).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (var asset in assets.Values)
                {
                    Destroy(asset);
                }
            }
            assets.Clear();
            Destroy(this);
        }
    }
}
