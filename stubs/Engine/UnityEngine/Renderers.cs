// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer and SkinQuality (UnityEngine): material slots and
// render settings as plain state; BakeMesh skins the shared mesh by its bones and bind poses on the CPU.
using UnityEngine.Rendering;

namespace UnityEngine
{
    // The only value the plug-in meets (it copies the setting from renderer to renderer).
    public enum SkinQuality { Auto }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Unity hands out and takes in copies of the slot array.
        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // The first slot; setting it replaces only that slot.
        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0) mats = new Material[1];
                mats[0] = value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])boneList.Clone(); }
            set { boneList = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        // The current skinned shape into `mesh`, in this renderer's space without its scale (Unity's default):
        // v' = inverse(TR of the renderer) * sum_i w_i * bone_i.localToWorld * bindpose_i * v.
        // A mesh without weights or bones is placed rigidly by the renderer's own transform.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new System.ArgumentNullException("mesh");
            Mesh src = sharedMesh;
            mesh.Clear();
            if (src == null) return;
            Transform me = transform;
            Quaternion inv = Quaternion.Inverse(me.rotation);
            Matrix4x4[] binds = src.bindposes;
            int nb = System.Math.Min(boneList.Length, binds.Length);
            // Each bone's world matrix as an origin and three axes, so TransformPoint is all that is needed.
            Vector3[] o = new Vector3[nb], ex = new Vector3[nb], ey = new Vector3[nb], ez = new Vector3[nb];
            for (int b = 0; b < nb; b++)
            {
                Transform t = boneList[b];
                if (t == null) continue;
                o[b] = t.TransformPoint(Vector3.zero);
                ex[b] = t.TransformPoint(new Vector3(1f, 0f, 0f)) - o[b];
                ey[b] = t.TransformPoint(new Vector3(0f, 1f, 0f)) - o[b];
                ez[b] = t.TransformPoint(new Vector3(0f, 0f, 1f)) - o[b];
            }
            bool skinned = nb > 0 && src.weights.Length == src.verts.Length;
            bool hasNormals = src.norms.Length == src.verts.Length;
            Vector3[] v = new Vector3[src.verts.Length];
            Vector3[] n = new Vector3[hasNormals ? v.Length : 0];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = src.verts[i];
                Vector3 q = hasNormals ? src.norms[i] : Vector3.zero;
                Vector3 wp = Vector3.zero, wn = Vector3.zero;
                float total = 0f;
                if (skinned)
                {
                    BoneWeight bw = src.weights[i];
                    int[] idx = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                    float[] w = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                    for (int k = 0; k < 4; k++)
                    {
                        int b = idx[k];
                        if (w[k] == 0f || b < 0 || b >= nb || boneList[b] == null) continue;
                        Vector3 bp = binds[b].MultiplyPoint3x4(p);
                        Vector3 bn = binds[b].MultiplyPoint3x4(q) - binds[b].MultiplyPoint3x4(Vector3.zero);
                        wp += w[k] * (o[b] + ex[b] * bp.x + ey[b] * bp.y + ez[b] * bp.z);
                        wn += w[k] * (ex[b] * bn.x + ey[b] * bn.y + ez[b] * bn.z);
                        total += w[k];
                    }
                }
                if (total == 0f)
                {
                    wp = me.TransformPoint(p);
                    wn = me.TransformPoint(q) - me.TransformPoint(Vector3.zero);
                }
                v[i] = inv * (wp - me.position);
                if (hasNormals) n[i] = (inv * wn).normalized;
            }
            mesh.verts = v;
            mesh.norms = n;
            mesh.uvs = (Vector2[])src.uvs.Clone();
            mesh.cols = (Color32[])src.cols.Clone();
            mesh.tris = (int[])src.tris.Clone();
        }
    }
}
