using System;

namespace GT3PoseKit
{
    /// <summary>
    /// Field defaults give opaque white colours, unit normal scale and empty arrays when nothing is
    /// set.
    /// </summary>
    [Serializable]
    public class SkinInfo
    {
        public bool fresh;
        public string shader = "";
        public float[] color = new float[] { 1, 1, 1, 1 };
        public float normalScale = 1f;
        public float[] emissionColor = new float[] { 1, 1, 1, 1 };
        public SkinFloat[] floats = new SkinFloat[0];
        public string[] keywords = new string[0];
    }

    [Serializable]
    public class SkinFloat
    {
        public string name;
        public float value;
    }
}
