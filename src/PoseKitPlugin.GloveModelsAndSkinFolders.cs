/*
 * Moves glove meshes between the game and model files in both directions, and finds the skin
 * folders those models and textures come from. ApplyGloveModels takes the loaded skin's model, has
 * BuildModelMesh fit each hand onto a glove renderer's skeleton, swaps the built mesh in and
 * records everything it changed in _modelSwaps so RestoreGloveModels can undo it. Renderers whose
 * build failed go in _modelFailed and are not retried until a restore clears that set.
 * BuildGloveRig goes the other way: it reads each spawned glove's own mesh, bones and texture,
 * trims them to the hand with KeepVisibleHand and hands them to Glb.WriteRig. The skin half binds
 * the config setting, scans this plugin's skins folder and other mods' skin folders into
 * _skinDirs, and sets _skinDirty when the chosen skin may need loading again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using JerryGloves;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // Reads a skin dir's model: the first model file in the dir that
        // reads. Files that fail are reported and skipped; null if none reads.
        Glb.Model LoadSkinModel(string name, string dir)
        {
            // Files are tried in the order Directory.GetFiles returns them, so when a folder holds
            // several readable models, which one wins depends on that order.
            foreach (string file in Directory.GetFiles(dir))
            {
                if (!IsModelFile(file)) continue;
                Glb.Model m;
                try
                {
                    // The whole file is read into memory. Any exception from reading or parsing
                    // lands in the catch below, so one bad file only skips to the next candidate.
                    m = Glb.Read(File.ReadAllBytes(file));
                    // Notes are problems the reader could work around; the model is still used
                    // after they are logged.
                    foreach (string n in m.notes)
                        Logger.LogWarning("Glove model '" + name + "' (" + Path.GetFileName(file) + "): " + n);
                    // Which hands the model carries ("L" and/or "R").
                    var hands = new List<string>();
                    if (m.Has("L")) hands.Add("left");
                    if (m.Has("R")) hands.Add("right");
                    // This log is informational only. A model is returned even if it has no hand
                    // parts, and ApplyGloveModels later skips any side the model lacks.
                    Logger.LogInfo("Glove model '" + name + "': " + Path.GetFileName(file)
                        + " has the " + string.Join(" and ", hands.ToArray()) + " hand");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Glove model '" + name + "' (" + Path.GetFileName(file) + "): " + ex.Message);
                    // Besides the log, Notify tells the player, because a skin that silently shows
                    // no model would be hard to diagnose.
                    Notify("Glove model in '" + name + "' couldn't be read: " + ex.Message);
                    continue;
                }
                // Reached only when the try block finished, so m is assigned here and the first
                // model that reads is the result.
                return m;
            }
            return null;
        }

        // ---- glove model swap ----

        // The mesh a glove renderer had before a model swap, or what it is
        // showing now.
        Mesh OrigMesh(SkinnedMeshRenderer smr)
        {
            ModelSwap sw;
            // After a swap, sharedMesh is the built model mesh. Looking through _modelSwaps gives
            // the glove's own mesh instead, which MainGloveRenderer needs for a stable size
            // comparison and BuildGloveRig needs for export.
            return _modelSwaps.TryGetValue(smr, out sw) ? sw.orig : smr.sharedMesh;
        }

        // The glove's main renderer (the biggest mesh under its holder), or null.
        SkinnedMeshRenderer MainGloveRenderer(GameObject holder, out SkinnedMeshRenderer[] all)
        {
            // Passing true includes inactive children, so glove parts that are currently hidden
            // are still considered and still end up in `all`.
            all = holder.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer main = null;
            // Starting at -1 lets even a zero-vertex mesh beat having none. For example, with
            // meshes of 0, 1200 and 800 vertices the 1200 one is chosen; on a tie the earlier
            // renderer is kept.
            int best = -1;
            foreach (var r in all)
            {
                var m = r != null ? OrigMesh(r) : null;
                if (m != null && m.vertexCount > best) { best = m.vertexCount; main = r; }
            }
            return main;
        }

        // Whether a glove renderer is showing a swapped model.
        bool ModelActive(SkinnedMeshRenderer smr)
        {
            return _modelSwaps.ContainsKey(smr);
        }

        // Puts the loaded glove model on every glove whose hand the model has.
        void ApplyGloveModels()
        {
            // Nothing can be applied without a loaded model or the glove systems, so this returns
            // without changing anything.
            if (_skin == null || _skin.model == null || _systems == null) return;
            foreach (var sys in _systems)
            {
                if (sys == null) continue;
                // The system's hand is mapped to the side letter that the model's parts and Has
                // use.
                string side = sys.isLeft ? "L" : "R";
                if (!_skin.model.Has(side)) continue;
                // The worn gloves (HandAnim) and the thrown gloves (HandPhys).
                foreach (var go in new[] { sys.HandAnim, sys.HandPhys })
                {
                    if (go == null) continue;
                    SkinnedMeshRenderer[] all;
                    var smr = MainGloveRenderer(go, out all);
                    // Skipping renderers that are already swapped makes repeated calls harmless.
                    // Skipping ones that failed keeps the warning and notification from repeating
                    // on every call until RestoreGloveModels clears _modelFailed.
                    if (smr == null || _modelSwaps.ContainsKey(smr) || _modelFailed.Contains(smr)) continue;
                    string why;
                    // Since swapped renderers were skipped above, smr.sharedMesh is still the
                    // glove's own mesh here, and its bind poses are what the model is fitted to.
                    var mesh = BuildModelMesh(_skin.model, side, smr, out why);
                    if (mesh == null)
                    {
                        _modelFailed.Add(smr);
                        Logger.LogWarning("Glove model '" + _skin.name + "' (" + (sys.isLeft ? "left" : "right")
                            + " hand, " + go.name + "): " + why);
                        Notify("Glove model '" + _skin.name + "' doesn't fit the "
                            + (sys.isLeft ? "left" : "right") + " glove: " + why);
                        continue;
                    }
                    // The original mesh and offscreen setting are captured before anything changes
                    // them, so RestoreGloveModels can put them back exactly.
                    var sw = new ModelSwap { smr = smr, orig = smr.sharedMesh, mesh = mesh, offscreen = smr.updateWhenOffscreen };
                    // The forearm rig (see BuildArmRig).
                    try { sw.arm = BuildArmRig(smr.bones, smr.sharedMesh.bindposes, sys.isLeft); }
                    catch (Exception ex) { Logger.LogWarning("Glove model '" + _skin.name + "': forearm bones not found ("
                        + ex.Message + ")"); }
                    // The forearm rig above is built while sharedMesh is still the glove's own. If
                    // building it throws, the problem is only logged and the swap goes ahead
                    // without an arm rig.
                    smr.sharedMesh = mesh;
                    // Keep the swapped mesh skinning while off screen.
                    smr.updateWhenOffscreen = true;
                    // The built mesh has a single submesh, so keep one
                    // material. RestoreGloveMaterials puts the glove's own back.
                    var mats = smr.sharedMaterials;
                    // This only trims when there are several materials; a single material or an
                    // empty array is left as it is.
                    if (mats != null && mats.Length > 1)
                        smr.sharedMaterials = new[] { mats[0] };
                    // Hide the glove's other renderers while the model shows.
                    foreach (var other in all)
                        if (other != null && other != smr && other.enabled)
                        {
                            // Only renderers that were enabled are recorded, so a restore
                            // re-enables just those and leaves already-disabled ones off.
                            other.enabled = false;
                            sw.hidden.Add(other);
                        }
                    // The swap is recorded only after every change has been made, keyed by the
                    // renderer; from here on ModelActive and OrigMesh see it.
                    _modelSwaps[smr] = sw;
                    Logger.LogInfo("Glove model '" + _skin.name + "' on the " + (sys.isLeft ? "left" : "right")
                        + " glove (" + go.name + "): " + mesh.vertexCount + " vertices");
                }
            }
        }

        // Undoes every model swap: forearm rig, original mesh and offscreen
        // setting, hidden renderers; the built meshes are destroyed.
        void RestoreGloveModels()
        {
            foreach (var sw in _modelSwaps.Values)
            {
                ResetArm(sw.arm);
                // The renderer may have been destroyed along with its glove; then only the hidden
                // renderers and the built mesh are dealt with.
                if (sw.smr != null)
                {
                    sw.smr.sharedMesh = sw.orig;
                    sw.smr.updateWhenOffscreen = sw.offscreen;
                }
                foreach (var r in sw.hidden)
                    if (r != null) r.enabled = true;
                // The built mesh belongs to the swap, so it is destroyed here, after the renderer
                // has been pointed back at its original mesh.
                if (sw.mesh != null) UnityEngine.Object.Destroy(sw.mesh);
            }
            // Clearing both sets lets the next ApplyGloveModels start fresh, including retrying
            // renderers that failed with an earlier skin.
            _modelSwaps.Clear();
            _modelFailed.Clear();
        }

        // Where a bind pose places its bone, from its matrix.
        static Vector3 BindPosition(Matrix4x4 bindpose)
        {
            // A bind pose maps mesh space into bone space, so its inverse maps bone space into
            // mesh space, and that inverse's translation column is the bone's origin in mesh
            // space. For example, a bone at (0, 0.1, 0) with no rotation has bind translation (0,
            // -0.1, 0), and the inverse gives back (0, 0.1, 0).
            var boneToMesh = bindpose.inverse;
            return new Vector3(boneToMesh.m03, boneToMesh.m13, boneToMesh.m23);
        }

        // A bone name as Glb.BoneName writes it, without its prefix.
        static string SafeBoneName(string name)
        {
            // The side "L" and index 0 only fill the prefix; cutting the first five characters
            // leaves the name part as BoneName writes it, which is the form ResolveBone compares
            // with the file's joint names.
            return Glb.BoneName("L", 0, name).Substring(5);
        }

        // Builds a glove mesh from one hand of `model`, bound to `smr`'s
        // skeleton. The file's joint positions are fitted onto the glove's
        // bind positions (scale, rotation and translation); positions,
        // normals, UVs, weights and triangles follow. Returns null (and says
        // why) if the model's bones aren't on the glove or don't line up.
        static Mesh BuildModelMesh(Glb.Model model, string side, SkinnedMeshRenderer smr,
                                   out string error)
        {
            error = null;
            var smesh = smr.sharedMesh;
            var bones = smr.bones;
            Matrix4x4[] bindposes;
            // An exception while reading bind poses is treated the same as having none, which
            // fails with the message below.
            try { bindposes = smesh != null ? smesh.bindposes : null; }
            catch { bindposes = null; }
            // Bones and bind poses must pair one to one, because the built mesh reuses this
            // bindposes array and its bone weights index straight into smr.bones.
            if (smesh == null || bones == null || bindposes == null
                || bindposes.Length != bones.Length || bones.Length == 0)
            {
                error = "this glove has no bones to bind to";
                return null;
            }
            var verts = new List<Vector3>();
            var nrms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var bws = new List<BoneWeight>();
            // If any vertex lacks a normal, all normals are recalculated at the end, replacing the
            // ones the other parts did supply.
            bool noNormals = false;
            // Every part for this side goes into the same mesh. Each part is fitted on its own,
            // and its vertices are appended after those of earlier parts.
            foreach (var p in model.parts)
            {
                if (p.side != side) continue;
                // Map the file's bones onto this glove's bones by index and
                // joint name.
                var boneOf = new Dictionary<int, int>();
                foreach (var jn in p.jointName)
                {
                    // A single joint that cannot be matched fails the whole build, because
                    // vertices weighted to it would have nothing to follow.
                    int b = ResolveBone(bones, jn.Key, jn.Value);
                    if (b < 0)
                    {
                        error = "the model's bone " + side + "_" + jn.Key.ToString("00") + "_" + jn.Value
                            + " isn't on this glove (was it made on another GlovesTan3 version's rig?)";
                        return null;
                    }
                    boneOf[jn.Key] = b;
                }
                // Fit over the joints both sides have.
                var srcs = new List<double[]>();
                var dsts = new List<double[]>();
                // Only joints that have both a position in the file and a matched glove bone form
                // pairs; the source point is in file space and the destination is the glove bone's
                // position in mesh space.
                foreach (var kv in p.jointPos)
                {
                    int b;
                    if (!boneOf.TryGetValue(kv.Key, out b)) continue;
                    var bp = BindPosition(bindposes[b]);
                    srcs.Add(kv.Value);
                    dsts.Add(new double[] { bp.x, bp.y, bp.z });
                }
                // At least three point pairs are required before fitting; with fewer, the build
                // stops with this error.
                if (srcs.Count < 3) { error = "'" + p.node + "' has too few of the glove's bones"; return null; }
                double s;
                double[] R, t;
                double residual;
                // The outputs are used below as mesh point = s * (R applied to file point) + t.
                // The residual is compared with ModelFitTolerance and shown multiplied by 100 as
                // centimetres, so a residual of 0.012 reads as 1.2 cm off.
                Glb.FitSimilarity(srcs, dsts, out s, out R, out t, out residual);
                if (residual > ModelFitTolerance)
                {
                    error = "'" + p.node + "''s bones are " + (residual * 100.0).ToString("0.0")
                        + " cm off the glove's. Don't move or rescale bones in edit mode;"
                        + " pose mode is fine, but apply the rest pose before exporting";
                    return null;
                }
                // The part's triangles index its own vertices, so they are offset by the vertices
                // already added. For example, if the first part has 500 vertices, the second
                // part's index 0 becomes 500.
                int vbase = verts.Count;
                int vc = p.VertexCount;
                for (int i = 0; i < vc; i++)
                {
                    // Positions are stored flat as x, y, z triples, so vertex i sits at 3i to
                    // 3i+2.
                    var a = Glb.Apply(R, new double[] { p.pos[i * 3], p.pos[i * 3 + 1], p.pos[i * 3 + 2] });
                    verts.Add(new Vector3((float)(s * a[0] + t[0]), (float)(s * a[1] + t[1]), (float)(s * a[2] + t[2])));
                    if (p.nrm != null)
                    {
                        // Normals are directions, so only the rotation is applied to them; scale
                        // and translation are left out.
                        var an = Glb.Apply(R, new double[] { p.nrm[i * 3], p.nrm[i * 3 + 1], p.nrm[i * 3 + 2] });
                        nrms.Add(new Vector3((float)an[0], (float)an[1], (float)an[2]));
                    }
                    else { nrms.Add(Vector3.zero); noNormals = true; }
                    // UVs are flat pairs, so vertex i sits at 2i and 2i+1.
                    uvs.Add(new Vector2(p.uv[i * 2], p.uv[i * 2 + 1]));
                    // Up to 4 influences, heaviest first.
                    var infl = new List<KeyValuePair<int, float>>();
                    for (int k = 0; k < 4; k++)
                    {
                        // Bones and weights come four per vertex. A slot with zero or negative
                        // weight is skipped before its bone is looked up, so unused slots may name
                        // any bone.
                        float w = p.weights[i * 4 + k];
                        if (w <= 0f) continue;
                        int bi;
                        if (!boneOf.TryGetValue(p.bones[i * 4 + k], out bi))
                        {
                            error = "'" + p.node + "' is weighted to a bone that isn't on the glove";
                            return null;
                        }
                        infl.Add(new KeyValuePair<int, float>(bi, w));
                    }
                    // The sort puts the heaviest influence first. For example, weights 0.2, 0.7
                    // and 0.1 end up as 0.7, 0.2 and 0.1 in slots 0 to 2. Weights are copied as
                    // they are and not renormalized.
                    infl.Sort((x, y) => y.Value.CompareTo(x.Value));
                    // A vertex with no positive weight keeps the default BoneWeight.
                    var bw = new BoneWeight();
                    if (infl.Count > 0) { bw.boneIndex0 = infl[0].Key; bw.weight0 = infl[0].Value; }
                    if (infl.Count > 1) { bw.boneIndex1 = infl[1].Key; bw.weight1 = infl[1].Value; }
                    if (infl.Count > 2) { bw.boneIndex2 = infl[2].Key; bw.weight2 = infl[2].Value; }
                    if (infl.Count > 3) { bw.boneIndex3 = infl[3].Key; bw.weight3 = infl[3].Value; }
                    bws.Add(bw);
                }
                foreach (int index in p.tris) tris.Add(vbase + index);
            }
            // No part matched this side, so there is nothing to build.
            if (verts.Count == 0) { error = "the model has no " + (side == "L" ? "left" : "right") + " hand"; return null; }
            // A renderer mesh's vertex buffer is 16-bit indexed.
            if (verts.Count > 65000) { error = "the model has " + verts.Count + " vertices; H3VR's Unity allows at most 65,000 per glove"; return null; }
            // Setting triangles in one array gives the mesh a single submesh, which is why
            // ApplyGloveModels keeps just one material.
            var m = new Mesh { name = "PoseKit glove model " + side };
            m.vertices = verts.ToArray();
            m.uv = uvs.ToArray();
            m.triangles = tris.ToArray();
            m.boneWeights = bws.ToArray();
            // The glove's own bind poses are reused, so the weights can index smr.bones directly.
            // That is why the vertices were moved into the glove's mesh space instead of building
            // new bind poses.
            m.bindposes = bindposes;
            if (noNormals) m.RecalculateNormals();
            else m.normals = nrms.ToArray();
            // Tangents are derived from positions, normals and UVs, so they are computed only
            // after all of those are set.
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        // A bone's name for matching, without a trailing "Anim".
        static string BoneKey(string name)
        {
            // The check ignores case. For example, "hand_LAnim" becomes "hand_L", and a name
            // without the suffix is returned unchanged.
            return name.EndsWith("Anim", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 4) : name;
        }

        // The local bone for a file bone: the one at the same index when its
        // name agrees, else the only bone with that name. -1 if there is no
        // such bone or more than one.
        static int ResolveBone(Transform[] bones, int index, string name)
        {
            string wanted = BoneKey(name);
            // The bone at the same index is used only if it is in range, not null and its name
            // agrees after BoneKey. If the bones were reordered, the search falls back to looking
            // up by name.
            if (index >= 0 && index < bones.Length && bones[index] != null)
            {
                string here = SafeBoneName(bones[index].name);
                if (name == "" || BoneKey(here) == wanted) return index;
            }
            // The name search has to find exactly one bone. A second match returns -1 even if the
            // first would have fit, since there is then no way to tell which one the file meant.
            int found = -1;
            for (int b = 0; b < bones.Length; b++)
            {
                if (bones[b] == null) continue;
                if (BoneKey(SafeBoneName(bones[b].name)) != wanted) continue;
                if (found >= 0) return -1; // ambiguous
                found = b;
            }
            return found;
        }

        // ---- glove rig export ----

        // Writes the rig of each spawned glove (mesh, weights, bones, bind
        // poses and texture), cut down to the hand. Null (and why) on failure.
        byte[] BuildGloveRig(out string error)
        {
            error = null;
            var sides = new List<Glb.RigSide>();
            // Left is tried before right, and a side whose gloves aren't spawned is simply left
            // out of the export.
            foreach (bool left in new[] { true, false })
            {
                var sys = FindSystem(left);
                if (sys == null) continue;
                // If there is no HandAnim object, the system's own object is searched instead.
                var holder = sys.HandAnim ?? sys.gameObject;
                SkinnedMeshRenderer[] all;
                var smr = MainGloveRenderer(holder, out all);
                if (smr == null) continue;
                // OrigMesh makes sure the glove's own mesh is exported even while a model swap is
                // showing.
                var mesh = OrigMesh(smr);
                if (mesh == null) continue;
                // A mesh that isn't readable gives no vertex data on the CPU, so the whole export
                // stops here instead of writing an empty side.
                if (!mesh.isReadable)
                {
                    error = "GlovesTan3's glove mesh can't be read in this version, so the rig can't be exported";
                    return null;
                }
                var bones = smr.bones;
                var bindposes = mesh.bindposes;
                if (bones == null || bindposes == null || bones.Length == 0 || bindposes.Length != bones.Length)
                {
                    error = "the glove has no bones";
                    return null;
                }
                var verts = mesh.vertices;
                var nrms = mesh.normals;
                var uvs = mesh.uv;
                var bws = mesh.boneWeights;
                var rs = new Glb.RigSide { side = left ? "L" : "R", offsetX = left ? 0.15 : -0.15 };
                rs.pos = new float[verts.Length * 3];
                for (int i = 0; i < verts.Length; i++)
                {
                    rs.pos[i * 3] = verts[i].x;
                    rs.pos[i * 3 + 1] = verts[i].y;
                    rs.pos[i * 3 + 2] = verts[i].z;
                }
                // Normals and UVs are exported only when there is one per vertex; otherwise that
                // field stays unset.
                if (nrms != null && nrms.Length == verts.Length)
                {
                    rs.nrm = new float[verts.Length * 3];
                    for (int i = 0; i < verts.Length; i++)
                    {
                        rs.nrm[i * 3] = nrms[i].x;
                        rs.nrm[i * 3 + 1] = nrms[i].y;
                        rs.nrm[i * 3 + 2] = nrms[i].z;
                    }
                }
                if (uvs != null && uvs.Length == verts.Length)
                {
                    rs.uv = new float[verts.Length * 2];
                    for (int i = 0; i < verts.Length; i++)
                    {
                        rs.uv[i * 2] = uvs[i].x;
                        rs.uv[i * 2 + 1] = uvs[i].y;
                    }
                }
                var tris = new List<int>();
                // All submeshes are merged into one index list, because the exported side has a
                // single triangle array.
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                    tris.AddRange(mesh.GetTriangles(sm));
                rs.tris = tris.ToArray();
                // Both arrays are always allocated. If the mesh has no matching bone weights they
                // stay all zeros, and KeepVisibleHand then drops every vertex, since their total
                // weight is 0.
                rs.bones = new int[verts.Length * 4];
                rs.weights = new float[verts.Length * 4];
                if (bws != null && bws.Length == verts.Length)
                {
                    for (int i = 0; i < verts.Length; i++)
                    {
                        var bw = bws[i];
                        rs.bones[i * 4] = bw.boneIndex0;
                        rs.weights[i * 4] = bw.weight0;
                        rs.bones[i * 4 + 1] = bw.boneIndex1;
                        rs.weights[i * 4 + 1] = bw.weight1;
                        rs.bones[i * 4 + 2] = bw.boneIndex2;
                        rs.weights[i * 4 + 2] = bw.weight2;
                        rs.bones[i * 4 + 3] = bw.boneIndex3;
                        rs.weights[i * 4 + 3] = bw.weight3;
                    }
                }
                rs.boneNames = new string[bones.Length];
                rs.bindposes = new double[bones.Length][];
                rs.parent = new int[bones.Length];
                // If the same transform appears more than once in the bone list, its first index
                // is used when resolving parents.
                var indexOf = new Dictionary<Transform, int>();
                for (int b = 0; b < bones.Length; b++)
                    if (bones[b] != null && !indexOf.ContainsKey(bones[b])) indexOf[bones[b]] = b;
                for (int b = 0; b < bones.Length; b++)
                {
                    rs.boneNames[b] = bones[b] != null ? bones[b].name : "bone";
                    var bp = bindposes[b];
                    // Bind poses are written column by column, so element [row, col] goes to
                    // col*4+row. For example, the translation x at [0, 3] lands at index 12.
                    rs.bindposes[b] = new double[16];
                    // Column by column.
                    for (int col = 0; col < 4; col++)
                        for (int row = 0; row < 4; row++)
                            rs.bindposes[b][col * 4 + row] = bp[row, col];
                    // The nearest ancestor that is one of the bones.
                    rs.parent[b] = -1;
                    // This walks up the transform hierarchy past any transforms that aren't bones.
                    // A bone with no bone above it keeps -1 and counts as a root.
                    for (var tr = bones[b] != null ? bones[b].parent : null; tr != null; tr = tr.parent)
                    {
                        int pi;
                        if (indexOf.TryGetValue(tr, out pi)) { rs.parent[b] = pi; break; }
                    }
                }
                // The glove's own texture, also while a skin is on.
                Material[] origMats;
                // _skinOriginals holds the materials a glove had before a skin replaced them, so
                // the export uses the glove's own texture even while a skin is on.
                var mat = _skinOriginals.TryGetValue(smr, out origMats) && origMats.Length != 0 ? origMats[0] : smr.sharedMaterial;
                if (mat != null && mat.mainTexture != null)
                {
                    // The texture comes back as base64 and is decoded into the side's png bytes.
                    // An empty result leaves the side with no texture.
                    string b64 = GloveExport.ReadTexture(mat.mainTexture, 2048);
                    if (!string.IsNullOrEmpty(b64)) rs.png = Convert.FromBase64String(b64);
                }
                KeepVisibleHand(rs, bones, left);
                sides.Add(rs);
            }
            // Zero sides means neither glove was found with a usable renderer and mesh.
            if (sides.Count == 0)
            {
                error = "Spawn the GlovesTan3 gloves first";
                return null;
            }
            return Glb.WriteRig(sides);
        }

        // Cuts a rig side down to the hand: the hand bone, everything under it
        // and its ancestors; the vertices weighted at least half to those
        // bones; the triangles among those vertices. Weights on dropped bones
        // are zeroed and the rest renormalized.
        static void KeepVisibleHand(Glb.RigSide rs, Transform[] bones, bool left)
        {
            // nb is the bone count before trimming; the keep flags, parents and remaps below all
            // use those original indices.
            int nb = rs.boneNames.Length;
            string handName = left ? "hand_L" : "hand_R";
            int hand = -1;
            // The hand is the first bone whose name, minus "Anim", equals hand_L or hand_R
            // ignoring case. Without one, the side is left whole.
            for (int b = 0; b < nb && hand < 0; b++)
                if (bones[b] != null && string.Equals(BoneKey(bones[b].name), handName, StringComparison.OrdinalIgnoreCase))
                    hand = b;
            if (hand < 0) return;
            var keep = new bool[nb];
            // The hand bone and everything under it (the step count guards
            // against parent loops).
            for (int b = 0; b < nb; b++)
            {
                // Each bone walks up its parents. Reaching the hand marks it kept; running out of
                // parents, or taking more than nb steps, leaves it dropped.
                for (int cur = b, steps = 0; cur >= 0 && steps <= nb; steps++)
                {
                    if (cur == hand) { keep[b] = true; break; }
                    cur = rs.parent[cur];
                }
            }
            // And the bones above it.
            for (int cur = rs.parent[hand], steps = 0; cur >= 0 && steps <= nb; steps++)
            {
                // The ancestor loop has the same step cap, so a parent loop cannot keep it running
                // forever.
                keep[cur] = true;
                cur = rs.parent[cur];
            }
            var newBone = new int[nb];
            var keptBones = new List<int>();
            for (int b = 0; b < nb; b++)
            {
                // The new indices are compact and keep the original order. For example, keep flags
                // F, T, T, F, T give the new indices -1, 0, 1, -1, 2.
                newBone[b] = keep[b] ? keptBones.Count : -1;
                if (keep[b]) keptBones.Add(b);
            }
            int nv = rs.pos.Length / 3;
            var newVert = new int[nv];
            var keptVerts = new List<int>();
            for (int v = 0; v < nv; v++)
            {
                float kept = 0f;
                float total = 0f;
                for (int k = 0; k < 4; k++)
                {
                    int b = rs.bones[v * 4 + k];
                    float w = rs.weights[v * 4 + k];
                    total += w;
                    if (b >= 0 && b < nb && keep[b]) kept += w;
                }
                // A vertex is kept when at least half of its total weight is on kept bones. For
                // example, 0.4 kept and 0.6 dropped gives 0.4 < 0.5, so it is dropped; a vertex
                // with zero total weight is always dropped.
                newVert[v] = total > 0f && kept >= 0.5f * total ? keptVerts.Count : -1;
                if (newVert[v] >= 0) keptVerts.Add(v);
            }
            var tris = new List<int>();
            // A triangle survives only if all three corners were kept, and its indices are
            // remapped to the new vertex numbering.
            for (int t = 0; t + 2 < rs.tris.Length; t += 3)
            {
                int a = newVert[rs.tris[t]];
                int b = newVert[rs.tris[t + 1]];
                int c = newVert[rs.tris[t + 2]];
                if (a >= 0 && b >= 0 && c >= 0)
                {
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(c);
                }
            }
            int count = keptVerts.Count;
            var pos = new float[count * 3];
            var nrm = rs.nrm != null ? new float[count * 3] : null;
            var uv = rs.uv != null ? new float[count * 2] : null;
            var boneIdx = new int[count * 4];
            var wts = new float[count * 4];
            for (int i = 0; i < count; i++)
            {
                int src = keptVerts[i];
                for (int c = 0; c < 3; c++)
                {
                    pos[i * 3 + c] = rs.pos[src * 3 + c];
                    if (nrm != null) nrm[i * 3 + c] = rs.nrm[src * 3 + c];
                }
                if (uv != null)
                {
                    uv[i * 2] = rs.uv[src * 2];
                    uv[i * 2 + 1] = rs.uv[src * 2 + 1];
                }
                float sum = 0f;
                for (int k = 0; k < 4; k++)
                {
                    int b = rs.bones[src * 4 + k];
                    bool ok = b >= 0 && b < nb && keep[b];
                    // A slot on a dropped bone is pointed at the hand with weight 0, so every
                    // index stays valid after trimming.
                    boneIdx[i * 4 + k] = ok ? newBone[b] : newBone[hand];
                    wts[i * 4 + k] = ok ? rs.weights[src * 4 + k] : 0f;
                    sum += wts[i * 4 + k];
                }
                // The remaining weights are rescaled to sum to 1. For example, 0.5 and 0.3 kept
                // with 0.2 dropped become 0.625 and 0.375.
                if (sum > 0f)
                {
                    for (int k = 0; k < 4; k++)
                        wts[i * 4 + k] /= sum;
                }
            }
            rs.pos = pos;
            rs.nrm = nrm;
            rs.uv = uv;
            rs.bones = boneIdx;
            rs.weights = wts;
            rs.tris = tris.ToArray();
            var names = new string[keptBones.Count];
            var binds = new double[keptBones.Count][];
            var parents = new int[keptBones.Count];
            var origIndex = new int[keptBones.Count];
            for (int i = 0; i < keptBones.Count; i++)
            {
                int b = keptBones[i];
                names[i] = rs.boneNames[b];
                binds[i] = rs.bindposes[b];
                origIndex[i] = b;
                // Every kept bone's parent is itself kept, because descendant chains pass through
                // the hand and ancestor chains continue upward. So the remap gives a valid index
                // for any parent that exists.
                parents[i] = rs.parent[b] >= 0 ? newBone[rs.parent[b]] : -1;
            }
            rs.boneNames = names;
            rs.bindposes = binds;
            rs.parent = parents;
            // boneIndex records each kept bone's index in the glove's full bone list.
            rs.boneIndex = origIndex;
        }

        // ---- glove skins ----

        string SkinsDir
        {
            // Skins live in a "skins" folder under the plugin's folder.
            get { return Path.Combine(_dir, "skins"); }
        }

        // Binds the skin setting and keeps skins/README.txt up to date.
        void BindSkinConfig()
        {
            // An empty value means no skin. A change only sets _skinDirty; the actual reload
            // happens wherever that flag is checked.
            _skinName = Config.Bind("Glove skin", "Skin", "",
                "Skin to put on the gloves: a folder name in <pose folder>/skins, or a skin from another mod's GlovesTanSkins folder (empty: GlovesTan3's own look). See skins/README.txt.");
            _skinName.SettingChanged += (s, e) => { _skinDirty = true; };
            try
            {
                Directory.CreateDirectory(SkinsDir);
                string readme = Path.Combine(SkinsDir, "README.txt");
                // The readme is rewritten whenever it differs from SkinReadme, so the file always
                // matches the current text and any edits to it are overwritten.
                if (!File.Exists(readme) || File.ReadAllText(readme) != SkinReadme)
                    File.WriteAllText(readme, SkinReadme);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Glove skins: could not create the skins folder: " + ex.Message);
            }
        }

        // The known skin names, sorted.
        List<string> SkinNames()
        {
            // The first call scans once; after that only SearchSkins rescans.
            if (!_skinsScanned) ScanSkins();
            var names = new List<string>(_skinDirs.Keys);
            // Names are sorted without regard to case for display.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        // Lists the skins: each folder in SkinsDir, then the skin folders in
        // other mods' skins folders under the plugins folder (a name already
        // taken gets the mod's name added). Returns how many came from mods.
        int ScanSkins()
        {
            _skinsScanned = true;
            // Both maps are cleared first, so skins whose folders were removed disappear from the
            // list.
            _skinDirs.Clear();
            _skinSource.Clear();
            try
            {
                // The plugin's own skins are added first and keep their plain folder names. A
                // missing or unreadable folder is ignored.
                foreach (string d in Directory.GetDirectories(SkinsDir))
                    _skinDirs[Path.GetFileName(d)] = d;
            }
            catch { }
            int fromMods = 0;
            var roots = new List<string>();
            try { FindSkinFolders(Paths.PluginPath, 0, roots); }
            catch (Exception ex)
            {
                Logger.LogWarning("Glove skins: could not search the plugins folder: " + ex.Message);
            }
            foreach (string root in roots)
            {
                string mod = ModFolderName(root);
                var dirs = new List<string>();
                // A mod's skins folder can itself be a skin, and in that case it is listed under
                // the mod's name.
                if (IsSkinFolder(root)) dirs.Add(root);
                try
                {
                    foreach (string d in Directory.GetDirectories(root))
                        if (IsSkinFolder(d)) dirs.Add(d);
                }
                catch { }
                foreach (string d in dirs)
                {
                    string name = d == root ? mod : Path.GetFileName(d);
                    // For example, if "Red" is already taken and it comes from mod "Foo", it
                    // becomes "Red (Foo)". If that name is taken too, the skin is skipped.
                    if (_skinDirs.ContainsKey(name)) name = name + " (" + mod + ")";
                    if (!_skinDirs.ContainsKey(name))
                    {
                        _skinDirs[name] = d;
                        _skinSource[name] = mod;
                        fromMods++;
                    }
                }
            }
            Logger.LogInfo("Glove skins: " + _skinDirs.Count + " found (" + fromMods + " from other mods)");
            return fromMods;
        }

        // Collects the folders named ExternalSkinsFolder, up to 3 levels below
        // `dir`, without looking inside them.
        static void FindSkinFolders(string dir, int depth, List<string> found)
        {
            // Starting at depth 0 on the plugins folder, the search lists children at depths 0 to
            // 3. A match can therefore sit at most four folders down, as in plugins/A/B/C/<skins
            // folder>.
            if (depth > 3) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { return; }
            foreach (string d in subs)
            {
                // A matching folder isn't searched further; anything else is searched one level
                // deeper. Folders that can't be listed are skipped quietly.
                if (string.Equals(Path.GetFileName(d), ExternalSkinsFolder, StringComparison.OrdinalIgnoreCase))
                    found.Add(d);
                else
                    FindSkinFolders(d, depth + 1, found);
            }
        }

        // The mod a skins folder belongs to: its ancestor directly under the
        // plugins folder ("plugins" if there is none).
        static string ModFolderName(string skinsRoot)
        {
            // Trailing separators are trimmed so the paths can be compared as text, ignoring case.
            string plugins = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/');
            var d = new DirectoryInfo(skinsRoot).Parent;
            // The loop climbs until d is the plugins folder or sits directly in it. For example,
            // for plugins/M/sub/<skins folder>, d starts at plugins/M/sub and stops at plugins/M,
            // giving "M".
            while (d != null && d.Parent != null
                   && !string.Equals(d.FullName.TrimEnd('\\', '/'), plugins, StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(d.Parent.FullName.TrimEnd('\\', '/'), plugins, StringComparison.OrdinalIgnoreCase))
                d = d.Parent;
            return d == null ? "plugins" : d.Name;
        }

        // Whether a folder holds a skin: a bundle, a "skin" file, an image or
        // a .glb.
        static bool IsSkinFolder(string dir)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    // Only file names are checked, not their contents. The first matching file
                    // makes the folder count as a skin.
                    string n = Path.GetFileName(f).ToLowerInvariant();
                    if (n.EndsWith(".bundle") || n.EndsWith(".assetbundle") || n == "skin"
                        || n.EndsWith(".png") || n.EndsWith(".jpg") || n.EndsWith(".jpeg") || n.EndsWith(".glb"))
                        return true;
                }
            }
            catch { }
            // A folder with no matching file, or one that can't be read, doesn't count as a skin.
            return false;
        }

        // Rescans the skins and tells the player what was found.
        void SearchSkins()
        {
            // Rescanning first picks up folders that were added or removed since the last scan.
            int fromMods = ScanSkins();
            var mods = new List<string>();
            // Each mod name is listed once, in the order it was first seen.
            foreach (string mod in _skinSource.Values)
                if (!mods.Contains(mod)) mods.Add(mod);
            if (_skinDirs.Count == 0)
                Notify("No glove skins found (looked in " + SkinsDir + " and every GlovesTanSkins folder in your mods)");
            else
                Notify("Found " + _skinDirs.Count + " glove skin(s)"
                    + (fromMods > 0 ? ", " + fromMods + " from " + string.Join(", ", mods.ToArray()) : "")
                    + ". Pick one with the Glove skins wrist button.");
            // A chosen skin that didn't load before may be there now.
            if (!string.IsNullOrEmpty(_skinName.Value))
            {
                // A reload is asked for only if the chosen skin is not loaded or failed to load. A
                // skin that is working is left alone.
                if (_skin == null || _skin.error != null)
                    _skinDirty = true;
            }
        }

        // The folder of a skin by name; unknown names are looked for in SkinsDir.
        string SkinDir(string name)
        {
            if (!_skinsScanned) ScanSkins();
            string dir;
            // A name that isn't known still gives a path inside SkinsDir, which may not exist; the
            // caller has to deal with that.
            return _skinDirs.TryGetValue(name, out dir) ? dir : Path.Combine(SkinsDir, name);
        }
    }
}
