/*
 * Serializable data classes for material settings and for skin lists, files and upload payloads
 * exchanged with the editor bridge. They hold public fields with defaults and no behavior.
 */
using System;

namespace GT3PoseKit
{
    [Serializable]
    public class SkinInfo
    {
        public bool fresh;
        public string shader = "";
        /// <summary>
        /// RGBA, white by default. emissionColor uses the same layout.
        /// </summary>
        public float[] color = new float[] { 1, 1, 1, 1 };
        public float normalScale = 1f;
        public float[] emissionColor = new float[] { 1, 1, 1, 1 };
        /// <summary>
        /// Arrays default to empty rather than null.
        /// </summary>
        public SkinFloat[] floats = new SkinFloat[0];
        public string[] keywords = new string[0];
    }

    [Serializable]
    public class SkinFloat
    {
        public string name;
        public float value;
    }

    // The skin list and skin files the editor bridge sends and receives.
    [Serializable] public class SkinList { public string current; public SkinEntry[] skins; }
    [Serializable] public class SkinEntry { public string name; public string source; public bool own; public bool bundle; public bool hasInfo; public SkinInfo info; public SkinFileEntry[] files; }
    /// <summary>
    /// bytes is a long, so file sizes beyond the int range fit.
    /// </summary>
    [Serializable] public class SkinFileEntry { public string file; public string kind; public long bytes; }
    [Serializable] public class SkinFileData { public string file; public string kind; public string data; }
    [Serializable] public class SkinSaved { public string name; public string current; public bool applied; }
    [Serializable] public class SkinUpload { public string data; }
}
