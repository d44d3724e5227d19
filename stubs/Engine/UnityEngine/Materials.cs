// Stand-in for Unity's Material and Shader (UnityEngine): Shader.Find serves a small table of the game's shaders with
// their properties and defaults; a material keeps its property values, keywords and render queue.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class Shader : Object
    {
        // name | render queue | properties: "_X" a texture slot, "_X=f" a float, "_X=r,g,b,a" a colour.
        // As in a game build, only some of the usual shaders are there: "Transparent/Diffuse" (the pre-5 name) is not.
        static readonly string[] Table =
        {
            "Standard|2000|_Color=1,1,1,1 _MainTex _Cutoff=0.5 _Glossiness=0.5 _Metallic=0 _MetallicGlossMap"
                + " _BumpScale=1 _BumpMap _EmissionColor=0,0,0,1 _EmissionMap",
            // The glove's shader: Alloy's packed map _SpecTex holds metal (R), occlusion (G), specularity (B), roughness (A).
            "Alloy/Core|2000|_Color=1,1,1,1 _MainTex _SpecTex _Metal=1 _Specularity=1 _Roughness=1 _Occlusion=1"
                + " _BumpMap _BumpScale=1 _EmissionColor=0,0,0,1 _EmissionMap _Cutoff=0.5",
            "Sprites/Default|3000|_MainTex _Color=1,1,1,1",
            "UI/Default|3000|_MainTex _Color=1,1,1,1",
            "Legacy Shaders/Transparent/Diffuse|3000|_Color=1,1,1,1 _MainTex",
            "Unlit/Transparent|3000|_MainTex",
            "Particles/Alpha Blended|3000|_TintColor=0.5,0.5,0.5,0.5 _MainTex"
        };

        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // Property name -> default value (a Color, a float, or null for a texture slot).
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        internal int queue;

        public bool isSupported { get; private set; }

        Shader()
        {
        }

        // A shader the game does not have (one an asset bundle names): its properties come with the material.
        internal static Shader Foreign(string name)
        {
            return new Shader { name = name, queue = 2000 };
        }

        // The same shader object for a name, like Unity's single loaded asset; null for a name not in the game.
        public static Shader Find(string name)
        {
            Shader s;
            // A host reset destroys every object, shaders included, so a destroyed one is made again.
            if (name != null && found.TryGetValue(name, out s) && s != null) return s;
            foreach (string row in Table)
            {
                string[] part = row.Split('|');
                if (part[0] != name) continue;
                s = new Shader { name = name, queue = int.Parse(part[1], CultureInfo.InvariantCulture), isSupported = true };
                foreach (string p in part[2].Split(' '))
                {
                    string[] kv = p.Split('=');
                    object value = null;
                    if (kv.Length > 1)
                    {
                        float[] f = Array.ConvertAll(kv[1].Split(','), x => float.Parse(x, CultureInfo.InvariantCulture));
                        value = f.Length == 4 ? (object)new Color(f[0], f[1], f[2], f[3]) : f[0];
                    }
                    s.props[kv[0]] = value;
                }
                found[name] = s;
                return s;
            }
            return null;
        }
    }

    public class Material : Object
    {
        // Property values of any kind by name: Color, float or Texture.
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly List<string> keywords = new List<string>();
        // -1: the shader's queue, as in Unity.
        int queue = -1;

        public Shader shader { get; private set; }

        // A new material starts from the shader's defaults.
        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader == null) return;
            foreach (KeyValuePair<string, object> p in shader.props)
                if (p.Value != null) values[p.Key] = p.Value;
        }

        // A copy: shader, values, keywords, render queue and name.
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            foreach (KeyValuePair<string, object> p in source.values) values[p.Key] = p.Value;
            keywords.AddRange(source.keywords);
        }

        public int renderQueue
        {
            get { return queue >= 0 ? queue : shader != null ? shader.queue : 2000; }
            set { queue = value; }
        }

        public string[] shaderKeywords { get { return keywords.ToArray(); } }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name)
        {
            return shader != null && name != null && shader.props.ContainsKey(name);
        }

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
        }

        // Unity keeps a value set under any name, even one the shader lacks; a missing one reads as zero or null.
        public Color GetColor(string name)
        {
            object v;
            return values.TryGetValue(name, out v) && v is Color ? (Color)v : new Color(0f, 0f, 0f, 0f);
        }

        public float GetFloat(string name)
        {
            object v;
            return values.TryGetValue(name, out v) && v is float ? (float)v : 0f;
        }

        public Texture GetTexture(string name)
        {
            object v;
            return values.TryGetValue(name, out v) ? v as Texture : null;
        }

        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
    }
}
