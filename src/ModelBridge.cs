/*
 * Serializable data shapes for hand rigs, glove meshes, item geometry, item lists, local pose
 * sets, bridge status and hand captures. Each top-level payload carries a format tag such as
 * gt3rig or gt3capture, and most also carry an integer version. Field initializers set both, so a
 * newly built instance is already labelled before it is written. The classes hold only public
 * fields and no behaviour, and every stored position and rotation uses Xf from the pose data
 * models.
 */
using System;

namespace GT3PoseKit
{
    // ---- リグと、手から採ったメッシュ ----
    [Serializable] public class RigJoint { public string name; public int parent; public Xf local; }
    /// <summary>
    /// Joints are a plain array, and each RigJoint's parent is an int rather than a reference, so
    /// the hierarchy stores as flat data.
    /// </summary>
    [Serializable] public class RigHand { public string side; public string rootName; public RigJoint[] joints; }
    [Serializable] public class RigDump { public string format = "gt3rig"; public int version = 1; public RigHand left; public RigHand right; }
    [Serializable]
    public class GloveHand
    {
        /// <summary>
        /// Mesh data here is kept as flat numeric arrays rather than Unity vector types, so readers
        /// must group the entries themselves; nothing in this class checks that the arrays agree in
        /// length with each other or with jointCount.
        /// </summary>
        public string side;
        public int jointCount;
        public Xf[] bakeJoints;
        public float[] v;
        public float[] uv;
        public int[] t;
        public int[] bi;
        public float[] bw;
        public string weights;
        public string texture;
        public float[] color;
        public string meshName;
    }
    [Serializable] public class GloveDump { public string format = "gt3glove"; public int version = 1; public GloveHand left; public GloveHand right; }

    // ---- アイテム側の形状プロキシ ----
    [Serializable] public class GeoPrim { public string kind; public string name; public Xf xf; public float[] scale; public float[] center; public float[] size; public float radius; public float height; public int dir; public bool trigger; }
    /// <summary>
    /// Uses the same flat-array layout as GloveHand, with no length checks of its own.
    /// </summary>
    [Serializable] public class GeoMesh { public string name; public float[] v; public int[] t; }
    [Serializable] public class Marker { public string name; public Xf xf; }
    [Serializable] public class PartInfo { public string name; public string path; public string type; public Xf xf; }
    [Serializable]
    public class GunGeo
    {
        /// <summary>
        /// parts can hold any number of entries, while pump is a single optional PartInfo of the
        /// same shape.
        /// </summary>
        public GeoPrim[] prims;
        public GeoMesh[] meshes;
        public Marker[] markers;
        public PartInfo[] parts;
        public PartInfo pump;
    }

    [Serializable]
    public class ModelData
    {
        public string format = "gt3model";
        public int version = 1;
        public string itemId;
        public string name;
        public string category;
        /// <summary>
        /// These counts are stored beside geo, not computed from it in this class.
        /// </summary>
        public int readableMeshes;
        public int boxedMeshes;
        public string magazineType;
        public bool isMagazine;
        public string[] compatibleMags;
        public GunGeo geo;
    }

    /// <summary>
    /// The bool mod flag is stored as given; nothing here sets or reads it.
    /// </summary>
    [Serializable] public class ItemInfo { public string id; public string name; public string cat; public bool mod; }

    [Serializable]
    public class LocalSet
    {
        /// <summary>
        /// modified is kept as plain text; nothing here parses or validates it.
        /// </summary>
        public string key;
        public string file;
        public string[] itemIds;
        public string modified;
    }
    [Serializable] public class LocalSetList { public string format = "gt3sets"; public LocalSet[] sets; }

    /// <summary>
    /// The item array is wrapped in an object so that the format tag is written along with it.
    /// </summary>
    [Serializable] public class ItemList { public string format = "gt3items"; public ItemInfo[] items; }
    /// <summary>
    /// version is a string here, unlike the integer version fields on the other payloads.
    /// </summary>
    [Serializable] public class BridgeStatus { public string format = "gt3bridge"; public string version; public int items; public bool gloves; public bool freeze; }

    [Serializable]
    public class CaptureData
    {
        public string format = "gt3capture";
        public int version = 1;
        public string itemId;
        public string objectName;
        public string side;
        public bool onForegrip;
        public bool fromPhysics;
        public bool isPump;
        public bool isSupport;
        /// <summary>
        /// NonSerialized keeps the live scene object out of written data, so a capture read back
        /// from storage has this field null.
        /// </summary>
        [NonSerialized] public FistVR.FVRPhysicalObject source;
        public string partPath;
        public string partType;
        public Xf partXf;
        public string magazineType;
        public bool isMagazine;
        public bool magPalmed;
        /// <summary>
        /// handRoot and joints record the captured hand, while rig and geo can embed a full RigHand
        /// and GunGeo inside the same capture.
        /// </summary>
        public Xf handRoot;
        public Xf[] joints;
        public RigHand rig;
        public GunGeo geo;
    }
}
