/*
 * Serializable pose data. Xf stores a position as three floats and a rotation as four quaternion
 * components in x, y, z, w order. PoseSet groups per-slot joint arrays with item matching rules
 * and optional pump, part and magazine poses. Most array fields start as empty arrays, and Xf
 * starts at the origin with identity rotation, so a freshly built object has usable defaults.
 * Accessors on Xf and PalmedMag return zero or identity when their arrays are null or too short,
 * so truncated data reads without throwing.
 */
using System;
using UnityEngine;

namespace GT3PoseKit
{
    [Serializable]
    public class Xf
    {
        public float[] p = new float[3];
        /// <summary>
        /// Defaults to the identity quaternion in x, y, z, w order.
        /// </summary>
        public float[] r = new float[] { 0, 0, 0, 1 };
        public Vector3 Pos { get { return p != null && p.Length >= 3 ? new Vector3(p[0], p[1], p[2]) : Vector3.zero; } }
        // 改変が数値のブレを重ねても妙な回転にならないよう、クォータニオンはここで必ず正規化する
        public Quaternion Rot
        {
            get
            {
                if (r == null || r.Length < 4) return Quaternion.identity;
                Quaternion q = new Quaternion(r[0], r[1], r[2], r[3]);
                float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                // Example: r = {0, 0, 0, 2} gives m = 2 and returns (0, 0, 0, 1); an all-zero r
                // falls to identity through the 1e-6 guard instead of dividing by zero.
                return (m < 1e-6f) ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
            }
        }
        /// <summary>
        /// Components are copied exactly as given, without normalizing; normalization happens only
        /// when Rot is read.
        /// </summary>
        public static Xf From(Vector3 pos, Quaternion rot)
        {
            Xf t = new Xf();
            t.p = new float[] { pos.x, pos.y, pos.z };
            t.r = new float[] { rot.x, rot.y, rot.z, rot.w };
            return t;
        }
    }

    [Serializable] public class PoseData { public string slot; public Xf[] joints; }
    [Serializable] public class MatchData
    {
        /// <summary>
        /// Empty-array defaults mean a new MatchData matches nothing, yet can be iterated without a
        /// null check.
        /// </summary>
        public string[] itemIds = new string[0];
        public string[] objectNames = new string[0];
    }

    [Serializable]
    public class PoseSet
    {
        public string format;
        public int version;
        public string name;
        public MatchData match;
        public bool hasTrigger;
        public bool useGrabPos;
        public Xf grabPos;
        /// <summary>
        /// Nothing here checks that each PoseData's joints array has jointCount entries.
        /// </summary>
        public int jointCount;
        public PoseData[] poses;
        public bool noAutoCopy;     // true はオートコピー対象外
        public PartPoses[] parts;
        public PumpPoses pump;      // ポンプ握り
        public MagazinePoses magazine; // マガジン保持
    }

    [Serializable] public class PumpPoses { public PoseData[] poses; }
    [Serializable] public class PartPoses { public string name; public string path; public string type; public PoseData[] poses; }
    [Serializable] public class MagazinePoses
    {
        public PoseData[] poses;
        public string[] itemIds = new string[0];
        public string[] magazineTypes = new string[0];
        public PalmedMag[] palmed = new PalmedMag[0];
        public MagazineVariant[] variants = new MagazineVariant[0];
    }

    [Serializable]
    public class MagazineVariant
    {
        public string name = "";
        public string[] itemIds = new string[0];
        public PoseData[] poses = new PoseData[0];
        public PalmedMag[] palmed = new PalmedMag[0];
    }

    [Serializable]
    public class PalmedMag
    {
        /// <summary>
        /// New entries default to side "R".
        /// </summary>
        public string side = "R";
        public float[] p = new float[3];
        public float[] e = new float[3]; // オイラーで保存
        /// <summary>
        /// Setters replace the whole array rather than writing into it, so a null or short array is
        /// repaired on the next write.
        /// </summary>
        public Vector3 Pos { get { return p != null && p.Length >= 3 ? new Vector3(p[0], p[1], p[2]) : Vector3.zero; } set { p = new float[] { value.x, value.y, value.z }; } }
        public Vector3 Euler { get { return e != null && e.Length >= 3 ? new Vector3(e[0], e[1], e[2]) : Vector3.zero; } set { e = new float[] { value.x, value.y, value.z }; } }
    }

    [Serializable]
    public class EmptyHandSet
    {
        public string format = "gt3empty";
        public int version = 1;
        /// <summary>
        /// Starts with no poses, so a new set serializes as an empty array rather than null.
        /// </summary>
        public PoseData[] poses = new PoseData[0];
    }
}
