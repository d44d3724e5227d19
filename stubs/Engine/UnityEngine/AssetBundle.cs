// Stand-in for Unity's AssetBundle (UnityEngine). Unity's own bundle files cannot be made or read here, so
// LoadFromFile reads a plain stand-in format instead: one UTF-8 JSON document,
//   {
//     "standInAssetBundle": 1,
//     "textures":  [ { "name": "camo_basecolor", "data": "<base64 of a PNG or JPEG file>" } ],
//     "materials": [ { "name": "Camo", "shader": "Alloy/Core", "renderQueue": 2000,
//                      "colors": { "_Color": [1, 0.5, 0.5, 1] }, "floats": { "_Metal": 0.2 },
//                      "textures": { "_MainTex": "camo_basecolor" }, "keywords": [ "_NORMALMAP" ] } ],
//     "prefabs":   [ { "name": "GloveSkin", "materials": [ "Camo" ] } ]
//   }
// The marker "standInAssetBundle": 1 is required; everything else is optional. Colours are [r, g, b] or
// [r, g, b, a]; material textures and prefab materials refer to the names listed above. A shader Shader.Find
// knows is used as it is; any other name gives a shader the game cannot render (isSupported false) whose
// properties are the ones the material lists. A prefab is an inactive GameObject with a MeshRenderer holding
// the named materials. Asset names are "assets/<name>.png", ".mat", ".prefab" in lower case, textures first.
// A missing file, other bytes, a texture that does not decode or a name that refers to nothing gives null, as
// does loading a file again while it is loaded (Unity refuses a second copy of a loaded bundle).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> open = new Dictionary<string, AssetBundle>();

        readonly List<Object> assets = new List<Object>();
        readonly List<string> names = new List<string>();
        string path;

        AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundle b = new AssetBundle();
            try
            {
                b.path = Path.GetFullPath(path);
                AssetBundle other;
                if (open.TryGetValue(b.path, out other) && other != null)
                {
                    Console.Error.WriteLine("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    throw new InvalidDataException();
                }
                JObject doc = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                if ((int?)doc["standInAssetBundle"] != 1) throw new InvalidDataException();
                b.Read(doc);
            }
            catch (Exception)
            {
                // Unity gives null for anything it cannot read; what was made so far goes.
                foreach (Object a in b.assets) DestroyImmediate(a);
                DestroyImmediate(b);
                return null;
            }
            open[b.path] = b;
            return b;
        }

        void Read(JObject doc)
        {
            Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
            Dictionary<string, Material> materials = new Dictionary<string, Material>();
            foreach (JToken t in List(doc, "textures"))
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = (string)t["name"] };
                Add(tex, ".png");
                if (!tex.LoadImage(Convert.FromBase64String((string)t["data"]))) throw new InvalidDataException();
                textures[tex.name] = tex;
            }
            foreach (JToken m in List(doc, "materials"))
            {
                string shaderName = (string)m["shader"] ?? "Standard";
                Shader s = Shader.Find(shaderName) ?? Shader.Foreign(shaderName);
                Material mat = new Material(s) { name = (string)m["name"] };
                Add(mat, ".mat");
                if (m["renderQueue"] != null) mat.renderQueue = (int)m["renderQueue"];
                foreach (JProperty p in Props(m, "colors"))
                {
                    float[] c = p.Value.ToObject<float[]>();
                    Declare(s, p.Name);
                    mat.SetColor(p.Name, new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f));
                }
                foreach (JProperty p in Props(m, "floats"))
                {
                    Declare(s, p.Name);
                    mat.SetFloat(p.Name, (float)p.Value);
                }
                foreach (JProperty p in Props(m, "textures"))
                {
                    Declare(s, p.Name);
                    mat.SetTexture(p.Name, textures[(string)p.Value]);
                }
                foreach (JToken k in List(m, "keywords")) mat.EnableKeyword((string)k);
                materials[mat.name] = mat;
            }
            foreach (JToken p in List(doc, "prefabs"))
            {
                GameObject go = new GameObject((string)p["name"]);
                Add(go, ".prefab");
                // Inactive, so the prefab asset takes no part in the scene.
                go.SetActive(false);
                List<Material> mats = new List<Material>();
                foreach (JToken n in List(p, "materials")) mats.Add(materials[(string)n]);
                go.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
            }
        }

        void Add(Object asset, string ext)
        {
            assets.Add(asset);
            names.Add(("assets/" + asset.name + ext).ToLowerInvariant());
        }

        // A property of a foreign shader is whatever its material sets.
        static void Declare(Shader s, string property)
        {
            if (!s.isSupported) s.props[property] = null;
        }

        static IEnumerable<JToken> List(JToken o, string key)
        {
            JArray a = o[key] as JArray;
            return a != null ? (IEnumerable<JToken>)a : new JToken[0];
        }

        static IEnumerable<JProperty> Props(JToken o, string key)
        {
            JObject a = o[key] as JObject;
            return a != null ? a.Properties() : new JProperty[0];
        }

        public string[] GetAllAssetNames()
        {
            return names.ToArray();
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object a in assets)
                if (a is T && a != null) list.Add((T)a);
            return list.ToArray();
        }

        // True destroys every asset loaded from the bundle as well; the bundle itself is gone either way.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object a in assets) DestroyImmediate(a);
            open.Remove(path);
            DestroyImmediate(this);
        }
    }
}
