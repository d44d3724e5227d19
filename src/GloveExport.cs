/*
 * Exports the live glove hand as flat arrays for the preview format. Build picks the joint array
 * that the skinned meshes' bones mostly belong to and takes the deepest transform shared by those
 * joints as the hand root. It then re-expresses every baked mesh vertex and joint pose relative to
 * that root's position and rotation. Skin weights come from the mesh when it is readable, mapped
 * onto joint indices through JointFor and Map; otherwise NearestWeights builds them from distances
 * to joint segments. The first material texture that can be read is downscaled and PNG-encoded by
 * ReadTexture. Every failure path sets error and returns null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using JerryGloves;

namespace GT3PoseKit
{
    // =========================================================
    // Converts the current (in-game) GlovesTan3 gloves hand into
    // the pose-kit preview hand format.
    // =========================================================
    public static class GloveExport
    {
        // Builds one glove hand in the GlovesTan3 hand ROOT space:
        //   p' = inverse(rootRot) * (p - rootPos)  (orientation free)
        // maxTexture caps the embedded texture resolution.
        public static GloveHand Build(HandsPoseSystem sys, bool left, int maxTexture, out string error)
        {
            error = null;
            if (sys == null) { error = "Spawn the GlovesTan3 gloves first"; return null; }

            // ---- 1. collect the candidate joint arrays ----
            var jointSets = new List<KeyValuePair<GameObject[], Dictionary<Transform, int>>>();
            // Each array gets a map from joint transform to its position in the array. Null and
            // empty arrays are skipped, and null entries are left out so the stored indices remain
            // array positions.
            foreach (var arr in new[] { sys.Fingers, sys.realfingers })
            {
                if (arr == null || arr.Length == 0) continue;
                var idx = new Dictionary<Transform, int>();
                for (int i = 0; i < arr.Length; i++)
                    if (arr[i] != null) idx[arr[i].transform] = i;
                jointSets.Add(new KeyValuePair<GameObject[], Dictionary<Transform, int>>(arr, idx));
            }
            if (jointSets.Count == 0) { error = "GlovesTan3 hand has no joints"; return null; }

            // ---- 2. find the skinned glove meshes (try the known objects in order) ----
            var candidates = new List<GameObject>();
            // Search order: the physics hand if active, then the animated hand, then the physics
            // hand even when inactive, and finally the system's own object.
            if (sys.HandPhys != null && sys.HandPhys.activeInHierarchy) candidates.Add(sys.HandPhys);
            if (sys.HandAnim != null) candidates.Add(sys.HandAnim);
            // The Contains check stops the active physics hand from being listed twice.
            if (sys.HandPhys != null && !candidates.Contains(sys.HandPhys)) candidates.Add(sys.HandPhys);
            candidates.Add(sys.gameObject);

            SkinnedMeshRenderer[] smrs = null;
            foreach (var candidate in candidates)
            {
                // Passing true includes inactive children. The first candidate with any renderer
                // wins, and later candidates are not searched.
                var found = candidate.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (found.Length > 0) { smrs = found; break; }
            }
            if (smrs == null) { error = "No skinned glove mesh found on the GlovesTan3 hand"; return null; }

            // ---- 3. choose the joint set the meshes' bones live under ----
            GameObject[] joints = jointSets[0].Key;
            Dictionary<Transform, int> jmap = jointSets[0].Value;
            // Starting at -1 lets the first set win even with a zero score. Ties keep the earlier
            // set, so Fingers is chosen over realfingers when both match equally.
            int bestScore = -1;
            foreach (var set in jointSets)
            {
                int score = 0;
                foreach (var smr in smrs)
                    foreach (var b in (smr.bones ?? new Transform[0]))
                        if (b != null && set.Value.ContainsKey(b)) score++;
                if (score > bestScore) { bestScore = score; joints = set.Key; jmap = set.Value; }
            }

            Transform root = CommonRoot(joints);
            if (root == null) { error = "Could not find the hand root"; return null; }
            Quaternion invRot = Quaternion.Inverse(root.rotation);
            // Ignores the root's scale. Example: with the root at (0,1,0) and unrotated, the world
            // point (0,1.2,0) becomes (0,0.2,0).
            Func<Vector3, Vector3> toRoot = w => invRot * (w - root.position);

            var v = new List<float>();
            var uv = new List<float>();
            var tri = new List<int>();
            var bi = new List<int>();
            var bw = new List<float>();
            bool skin = true;
            string texB64 = "";
            string meshName = "";
            var col = new float[] { 1, 1, 1, 1 };

            foreach (var smr in smrs)
            {
                if (smr == null || smr.sharedMesh == null) continue;
                var baked = new Mesh();
                // BakeMesh snapshots the current deformed pose. The temporary mesh is destroyed on
                // every exit from this iteration.
                try { smr.BakeMesh(baked); }
                catch { UnityEngine.Object.Destroy(baked); continue; }

                var verts = baked.vertices;
                int[] ts = baked.triangles;
                if (verts == null || verts.Length == 0 || ts == null || ts.Length == 0) { UnityEngine.Object.Destroy(baked); continue; }
                // Counts the vertices already appended, at three floats each, so this mesh's
                // triangles can be offset. Example: if the first mesh had 500 vertices, the second
                // mesh's index 0 becomes 500.
                int vBase = v.Count / 3;

                // positions into the hand root space (rigid transform only;
                // no scale is applied)
                var t = smr.transform;
                foreach (var lv in verts)
                {
                    // Applies only the renderer's position and rotation, so its scale is not
                    // reflected in the output.
                    Vector3 w = t.position + t.rotation * lv;
                    Vector3 r = toRoot(w);
                    v.Add(r.x); v.Add(r.y); v.Add(r.z);
                }

                var uvs = baked.uv;
                // Zero UVs for a mismatched or missing set keep two uv floats per vertex, aligned
                // with v.
                if (uvs != null && uvs.Length == verts.Length)
                    foreach (var q in uvs) { uv.Add(q.x); uv.Add(q.y); }
                else
                    for (int i = 0; i < verts.Length; i++) { uv.Add(0); uv.Add(0); }

                foreach (var index in ts) tri.Add(index + vBase);

                // skin weights: map the mesh's bones to the kit's joint array.
                // boneWeights are read off the original sharedMesh, only when
                // it is readable; a failing read counts as no weights.
                BoneWeight[] bws = null;
                var src = smr.sharedMesh;
                if (src.isReadable)
                {
                    try { bws = src.boneWeights; }
                    catch { bws = null; }
                }
                var bsrc = smr.bones ?? new Transform[0];
                // Weights are used only when they exist for every baked vertex and the renderer
                // has bones. A single mesh taking the fallback marks the whole export as nearest.
                if (bws != null && bws.Length == verts.Length && bsrc.Length > 0)
                {
                    // One entry per mesh bone, holding the joint index from JointFor, or -1 when
                    // no joint sits between the bone and the root.
                    var map = new int[bsrc.Length];
                    for (int i = 0; i < bsrc.Length; i++)
                        map[i] = JointFor(bsrc[i], jmap, root);
                    foreach (var w in bws)
                    {
                        // Both branches append exactly four index/weight pairs per vertex, so bi
                        // and bw stay four times the vertex count.
                        AddWeight(bi, bw, Map(map, w.boneIndex0), w.weight0);
                        AddWeight(bi, bw, Map(map, w.boneIndex1), w.weight1);
                        AddWeight(bi, bw, Map(map, w.boneIndex2), w.weight2);
                        AddWeight(bi, bw, Map(map, w.boneIndex3), w.weight3);
                    }
                }
                else
                {
                    // Meshes without readable weights:
                    // give every vertex the weights of its nearest joints instead.
                    skin = false;
                    NearestWeights(verts, smr.transform, joints, root, toRoot, bi, bw);
                }

                // first readable texture / material color, downscaled for embedding
                if (meshName == "") meshName = src.name;
                // While no texture has been read, each later material is tried again and its
                // _Color overwrites col. The search stops once ReadTexture returns a non-empty
                // string.
                if (texB64 == "")
                {
                    var mat = smr.sharedMaterial;
                    if (mat != null)
                    {
                        if (mat.HasProperty("_Color"))
                        {
                            var c = mat.color;
                            col = new[] { c.r, c.g, c.b, c.a };
                        }
                        texB64 = ReadTexture(mat.mainTexture, maxTexture);
                    }
                }

                UnityEngine.Object.Destroy(baked);
            }

            // Empty means every renderer was skipped.
            if (v.Count == 0) { error = "The glove mesh could not be read"; return null; }

            // ---- 4. bake the joint pose ----
            var bake = new Xf[joints.Length];
            for (int i = 0; i < joints.Length; i++)
            {
                // Null joints get a default Xf so bake indices keep matching joint indices.
                if (joints[i] == null) { bake[i] = new Xf(); continue; }
                var joint = joints[i].transform;
                // Multiplying by invRot turns the world rotation into a rotation relative to the
                // root.
                bake[i] = Xf.From(toRoot(joint.position), invRot * joint.rotation);
            }

            return new GloveHand
            {
                side = left ? "L" : "R",
                jointCount = joints.Length,
                bakeJoints = bake,
                v = v.ToArray(), uv = uv.ToArray(), t = tri.ToArray(),
                bi = bi.ToArray(), bw = bw.ToArray(),
                weights = skin ? "skin" : "nearest",
                texture = texB64,
                color = col,
                meshName = meshName
            };
        }

        // a mesh bone index back to a kit joint index (-1 = unmapped = identity)
        private static int Map(int[] map, int boneIndex)
        {
            // Indices outside the bone array count as unmapped.
            if (boneIndex < 0 || boneIndex >= map.Length) return -1;
            return map[boneIndex];
        }

        private static void AddWeight(List<int> bi, List<float> bw, int joint, float weight)
        {
            bi.Add(joint);
            bw.Add(weight);
        }

        // nearest ancestor (including itself) of a mesh bone that is a joint
        private static int JointFor(Transform bone, Dictionary<Transform, int> index, Transform root)
        {
            // A bone that is itself a joint maps to its own index. The walk stops before the root,
            // so neither the root nor anything above it can match.
            for (var t = bone; t != null && t != root; t = t.parent)
            {
                int i;
                if (index.TryGetValue(t, out i)) return i;
            }
            return -1;
        }

        // Per-vertex weights from the nearest joint segments, for meshes that ship
        // without skin weights. A fingertip segment extends each finger past its
        // last joint so the tip is covered.
        private static void NearestWeights(Vector3[] bv, Transform smrT, GameObject[] joints,
                                           Transform root, Func<Vector3, Vector3> toRoot,
                                           List<int> bi, List<float> bw)
        {
            int n = joints.Length;
            var pos = new Vector3[n];
            var parent = new int[n];
            var hasChild = new bool[n];
            var idx = new Dictionary<Transform, int>();
            for (int i = 0; i < n; i++)
                if (joints[i] != null) { idx[joints[i].transform] = i; pos[i] = joints[i].transform.position; }

            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                if (joints[i] == null) continue;
                // A joint's parent is the nearest ancestor that is also a joint, searched only up
                // to the root. Otherwise it stays -1.
                for (var t = joints[i].transform.parent; t != null && t != root; t = t.parent)
                {
                    int j;
                    if (idx.TryGetValue(t, out j)) { parent[i] = j; break; }
                }
                if (parent[i] >= 0) hasChild[parent[i]] = true;
            }

            var a = new Vector3[n];
            var b = new Vector3[n];
            // Each joint's segment runs to its lowest-indexed child. A leaf joint is extended by
            // 0.7 of its parent-to-joint vector, and a joint with neither child nor parent becomes
            // a point. Example: parent at (0,0,0) and tip at (0,0,1) gives a segment ending at
            // (0,0,1.7).
            for (int i = 0; i < n; i++)
            {
                a[i] = pos[i];
                int child = -1;
                for (int k = 0; k < n; k++) if (parent[k] == i) { child = k; break; }
                if (child >= 0) b[i] = pos[child];
                else if (parent[i] >= 0) b[i] = pos[i] + (pos[i] - pos[parent[i]]) * 0.7f;
                else b[i] = pos[i];
            }

            foreach (var lv in bv)
            {
                Vector3 p = smrT.position + smrT.rotation * lv;
                int b1 = -1, b2 = -1;
                float d1 = float.MaxValue, d2 = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    if (joints[i] == null) continue;
                    float dd = SegDist(p, a[i], b[i]);
                    // Keeps the two smallest distances. The previous best moves into second place
                    // when a closer segment is found.
                    if (dd < d1) { d2 = d1; b2 = b1; d1 = dd; b1 = i; }
                    else if (dd < d2) { d2 = dd; b2 = i; }
                }
                // Inverse fourth-power weighting, with distances clamped at 0.0001 to avoid
                // dividing by zero. Example: d1=0.01 and d2=0.02 give weights of about 0.941 and
                // 0.059 after normalizing.
                float w1 = 1f / Mathf.Pow(Mathf.Max(d1, 0.0001f), 4f);
                float w2 = b2 >= 0 ? 1f / Mathf.Pow(Mathf.Max(d2, 0.0001f), 4f) : 0f;
                float sw = w1 + w2;
                bi.Add(b1); bw.Add(w1 / sw);
                // With no second joint, the slot repeats b1 at weight zero. The last two slots are
                // zero-weight padding up to four.
                bi.Add(b2 >= 0 ? b2 : b1); bw.Add(w2 / sw);
                bi.Add(b1); bw.Add(0f);
                bi.Add(b1); bw.Add(0f);
            }
        }

        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // Projects p onto the segment, clamping to its ends. A near-zero-length segment is
            // treated as the point a.
            float tt = len2 < 1e-10f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return (p - (a + ab * tt)).magnitude;
        }

        // downscale a texture to at most maxSize px and return it base64-encoded
        // (PNG). Empty string when the texture cannot be read.
        internal static string ReadTexture(Texture tex, int maxSize)
        {
            if (tex == null) return "";
            try
            {
                int w = tex.width, h = tex.height;
                // s never exceeds 1, so textures are never upscaled. Example: 2048x1024 with
                // maxSize 512 gives s=0.25 and a 512x256 output.
                float s = Mathf.Min(1f, maxSize / (float)Mathf.Max(w, h));
                w = Mathf.Max(1, Mathf.RoundToInt(w * s));
                h = Mathf.Max(1, Mathf.RoundToInt(h * s));
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                var old = RenderTexture.active;
                // The copy goes through a temporary render texture. ReadPixels reads from the
                // active render texture, so it is set just before and restored afterwards.
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var readable = new Texture2D(w, h, TextureFormat.ARGB32, false);
                readable.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                readable.Apply();
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);
                byte[] png = readable.EncodeToPNG();
                UnityEngine.Object.Destroy(readable);
                return png != null ? Convert.ToBase64String(png) : "";
            }
            catch { return ""; }
        }

        // deepest transform that is an ancestor of every joint — the hand root
        private static Transform CommonRoot(GameObject[] joints)
        {
            List<Transform> path = null;
            foreach (var j in joints)
            {
                if (j == null) continue;
                var cur = new List<Transform>();
                // Builds the path from the scene top down to the joint.
                for (var t = j.transform; t != null; t = t.parent) cur.Insert(0, t);
                if (path == null) { path = cur; continue; }
                int i = 0;
                while (i < path.Count && i < cur.Count && path[i] == cur[i]) i++;
                path.RemoveRange(i, path.Count - i);
            }
            // Null when every joint is null or the joints share no ancestor.
            if (path == null || path.Count == 0) return null;
            // when the deepest common transform is itself a joint, the root is its parent
            var core = path[path.Count - 1];
            foreach (var j in joints)
                if (j != null && j.transform == core) return core.parent != null ? core.parent : core;
            return core;
        }
    }
}
