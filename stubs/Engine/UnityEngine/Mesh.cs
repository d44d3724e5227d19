// Stand-in for Unity's Mesh, BoneWeight, Bounds and MeshFilter (UnityEngine): vertex data kept on the CPU with Unity's
// rules (copies in and out, per-vertex arrays must match the vertex count, an unreadable mesh reads as empty).
using System;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public sealed class Mesh : Object
    {
        // The data itself; BakeMesh reads it directly, since Unity skins unreadable meshes too.
        internal Vector3[] verts = new Vector3[0];
        internal Vector3[] norms = new Vector3[0];
        internal Vector2[] uvs = new Vector2[0];
        internal Color32[] cols = new Color32[0];
        internal BoneWeight[] weights = new BoneWeight[0];
        internal int[] tris = new int[0];
        Matrix4x4[] binds = new Matrix4x4[0];

        // Unity's is read-only (an import setting); the host sets it to make a mesh like a shipped game's.
        public bool isReadable { get; set; } = true;

        public int vertexCount { get { return verts.Length; } }

        // Kept from the vertices when they are set, and readable even when the mesh is not, as in Unity.
        public Bounds bounds { get; set; }

        // The stand-in keeps one triangle list, i.e. one submesh.
        public int subMeshCount { get { return 1; } }

        public Vector3[] vertices
        {
            get { return Read(verts); }
            set
            {
                Vector3[] v = value ?? new Vector3[0];
                foreach (int i in tris)
                    if (i >= v.Length) { Fail("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return; }
                // A new vertex count resizes the other vertex attributes, as Unity does.
                if (v.Length != verts.Length)
                {
                    Resize(ref norms, v.Length);
                    Resize(ref uvs, v.Length);
                    Resize(ref cols, v.Length);
                    Resize(ref weights, v.Length);
                }
                verts = (Vector3[])v.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get { return Read(norms); } set { norms = Fit(value, norms, "normals"); } }
        public Vector2[] uv { get { return Read(uvs); } set { uvs = Fit(value, uvs, "uv"); } }
        public Color32[] colors32 { get { return Read(cols); } set { cols = Fit(value, cols, "colors32"); } }
        public BoneWeight[] boneWeights { get { return Read(weights); } set { weights = Fit(value, weights, "boneWeights"); } }

        // Bind poses are not vertex data, so they stay readable.
        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])binds.Clone(); }
            set { binds = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        public int[] triangles
        {
            get { return Read(tris); }
            set
            {
                int[] t = value ?? new int[0];
                if (t.Length % 3 != 0) { Fail("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                foreach (int i in t)
                    if (i < 0 || i >= verts.Length) { Fail("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                tris = (int[])t.Clone();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh != 0) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return triangles;
        }

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            uvs = new Vector2[0];
            cols = new Color32[0];
            weights = new BoneWeight[0];
            tris = new int[0];
            bounds = new Bounds();
        }

        // Area-weighted face normals summed per vertex, with Unity's clockwise winding.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], e1 = verts[tris[i + 1]] - a, e2 = verts[tris[i + 2]] - a;
                Vector3 c = Vector3.Cross(e1, e2);
                n[tris[i]] += c; n[tris[i + 1]] += c; n[tris[i + 2]] += c;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Tangents and dynamic buffers only matter to a GPU; the stand-in keeps none.
        public void RecalculateTangents() { }
        public void MarkDynamic() { }

        // Reading an unreadable mesh gives an empty array, as in Unity (which also logs an error).
        T[] Read<T>(T[] a)
        {
            if (isReadable) return (T[])a.Clone();
            Fail("Not allowed to access vertex data on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return new T[0];
        }

        // A per-vertex array of the wrong length is refused and the old one kept, as Unity does.
        T[] Fit<T>(T[] value, T[] old, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length == verts.Length) return (T[])value.Clone();
            Fail("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return old;
        }

        static void Resize<T>(ref T[] a, int n)
        {
            if (a.Length > 0) Array.Resize(ref a, n);
        }

        // Unity logs these errors and goes on; so does the stand-in.
        static void Fail(string message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
