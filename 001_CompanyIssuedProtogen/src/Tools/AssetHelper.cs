using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CompanyIssuedProtogen.Tools
{
    /// <summary>
    /// Convenience class for dealing with assetbundles in unity. Streips off a path from the asset paths.
    /// Has a more convenient "Get" and "Has" methods compared to using LoadAsset.
    /// </summary>
    internal class AssetHelper
    {
        private AssetBundle assetbundle;
        private Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();

        /// <summary>
        /// Load the assets from an unity assetbundle, with a given path. Strips off any asset paths starting with the prefix.Names are equal to the suffix.
        /// </summary>
        public void LoadAssetsStripped(string path, string prefix)
        {
            // The path is relative to the folder holding this plugin's DLL.
            assetbundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), path));
            foreach (string assetName in assetbundle.GetAllAssetNames())
            {
                // Unity reports bundle asset names as lower-case paths, so the prefix must be
                // lower case to match.
                if (assetName.StartsWith(prefix))
                {
                    string name = assetName.Remove(0, prefix.Length);
                    // The first asset with a given stripped name wins. Later ones are only warned
                    // about.
                    if (!this.assets.ContainsKey(name))
                    {
                        this.assets.Add(name, assetbundle.LoadAsset(assetName));
                    }
                    else
                    {
                        Debug.LogWarning("StrippedAsset : " + name + " :  Already Exists.");
                    }
                }
            }
            // Unload(false) keeps the assets loaded above. Anything not loaded before this point
            // is no longer reachable.
            assetbundle.Unload(false);
        }

        /// <summary>
        /// Lookup an asset by a given name.
        /// </summary>
        public T Get<T>(string name) where T : UnityEngine.Object
        {
            if (!assets.TryGetValue(name, out UnityEngine.Object val))
            {
                return null;
            }
            // The hard cast throws if the stored asset is not a T. Has below does the same.
            return (T)val;
        }
        /// <summary>
        /// Lookup an asset by a given name, returning whether it was found.
        /// </summary>
        public bool Has<T>(string name, out T asset) where T : UnityEngine.Object
        {
            if (!assets.TryGetValue(name, out UnityEngine.Object val))
            {
                asset = null;
            }
            else
            {
                asset = (T)val;
            }
            return asset != null;
        }
    }
}
