/*
 * Reads skinned hand meshes out of a glTF 2.0 binary and writes a glove rig back as one. Reading
 * checks the header and chunk lengths and parses the JSON chunk. For every mesh node with a skin,
 * it maps joint names laid out by BoneName to glove bone indices, then turns each triangle
 * primitive into a Part mirrored into Unity space; anything skipped leaves a note in the Model.
 * WriteRig builds nodes, skins, meshes and materials as JSON text while Out collects the binary
 * chunk, and then frames both chunks. FitSimilarity, with TopEigenvector and Apply, fits scale,
 * rotation and translation between two point lists, and the 4x4 helpers serve both reading and
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GT3PoseKit
{
    // glTF 2.0 binary (.glb) for glove models: reads the skinned hands of a
    // skin's model.glb and writes the glove rig the editor hands out. glTF is
    // right-handed with its UV origin at the top left; callers work in
    // Unity's mesh space, so X and V are mirrored and the triangle winding
    // turned round on the way in and out.
    internal static class Glb
    {
        /// <summary>
        /// The result of Read: every usable primitive as a Part, plus one note for each node, joint
        /// or primitive that was skipped or is lacking.
        /// </summary>
        internal class Model
        {
            public readonly List<Part> parts = new List<Part>();
            public readonly List<string> notes = new List<string>();

            /// <summary>
            /// True if any part was assigned to that side, "L" or "R".
            /// </summary>
            public bool Has(string side)
            {
                return parts.Exists(p => p.side == side);
            }
        }

        // One triangle primitive of a skinned mesh. Joints are keyed by the
        // glove bone index in their names, and so are the vertices' bones.
        internal class Part
        {
            /// <summary>
            /// side is "L" or "R", picked by the majority of the skin's joint names. node is the
            /// node's name, else the mesh's, else "mesh N".
            /// </summary>
            public string side, node;
            /// <summary>
            /// All primitives of one mesh node share these same two dictionaries. jointPos only
            /// holds joints whose inverse bind matrix inverted to finite numbers, with X already
            /// mirrored.
            /// </summary>
            public Dictionary<int, string> jointName;
            public Dictionary<int, double[]> jointPos;
            /// <summary>
            /// pos and nrm hold 3 floats per vertex, uv 2 and weights 4. bones runs alongside
            /// weights and holds a glove bone index, or a negative number for a joint on the wrong
            /// side or outside the skin.
            /// </summary>
            public float[] pos, nrm, uv, weights;
            public int[] bones, tris;

            public int VertexCount
            {
                get { return pos.Length / 3; }
            }
        }

        // One glove of the rig, in Unity's mesh space. boneIndex (optional)
        // is each bone's index in the glove's own bone list.
        internal class RigSide
        {
            /// <summary>
            /// side also goes into the node, skin, mesh and material names, and into BoneName.
            /// </summary>
            public string side;
            /// <summary>
            /// Written as the rig root's X translation, without mirroring, since it is already in
            /// the file's axes.
            /// </summary>
            public double offsetX;
            public float[] pos, nrm, uv, weights;
            /// <summary>
            /// bones and weights hold 4 per vertex. parent gives each bone's parent index in this
            /// list; a negative, out-of-range or self index hangs the bone under the rig root.
            /// </summary>
            public int[] tris, bones, parent, boneIndex;
            public string[] boneNames;
            /// <summary>
            /// One column-major 16-double matrix per bone, in Unity's space; WriteRig mirrors each
            /// into a glTF inverse bind matrix.
            /// </summary>
            public double[][] bindposes;
            /// <summary>
            /// Image bytes; a first byte of 0xFF is written as JPEG, anything else as PNG.
            /// </summary>
            public byte[] png;
        }

        // "L", 5, "hand_L.001" gives "L_05_hand_L_001": only ASCII letters,
        // digits, '_' and '-' are kept, so importers leave the name alone.
        public static string BoneName(string side, int index, string name)
        {
            // The "00" format pads to two digits but does not cut: 5 gives "05" and 123 gives
            // "123". The reader accepts two or more digits, so both read back. A null name leaves
            // just "L_05_".
            var sb = new StringBuilder(side + "_" + index.ToString("00", CultureInfo.InvariantCulture) + "_");
            foreach (char c in name ?? "")
                sb.Append((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' ? c : '_');
            return sb.ToString();
        }

        // ---- similarity fit ----

        // Least-squares dst ≈ s·R·src + t by Horn's closed form: the rotation
        // is the top eigenvector of a 4x4 matrix, read as a quaternion. R is
        // row-major; residual is the RMS miss in dst units.
        public static void FitSimilarity(List<double[]> src, List<double[]> dst, out double s, out double[] R,
                                         out double[] t, out double residual)
        {
            // Points past the end of the shorter list are ignored.
            int n = Math.Min(src.Count, dst.Count);
            if (n == 0) throw new ArgumentException("no points to fit");
            // Centroids, with each term divided by n as it is added.
            var cs = new double[3];
            var cd = new double[3];
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 3; k++) { cs[k] += src[i][k] / n; cd[k] += dst[i][k] / n; }
            // m is the cross-covariance Σ src'·dst'ᵀ of the centred points, and ss is Σ|src'|².
            var m = new double[3, 3];
            double ss = 0;
            for (int i = 0; i < n; i++)
                for (int a = 0; a < 3; a++)
                {
                    double pa = src[i][a] - cs[a];
                    ss += pa * pa;
                    for (int b = 0; b < 3; b++) m[a, b] += pa * (dst[i][b] - cd[b]);
                }
            // Horn's symmetric matrix built from m. Its top eigenvector is the unit quaternion (w,
            // x, y, z) that maximises Σ dst'·R·src'. An all-zero m, from coinciding points, gives
            // the identity quaternion (see TopEigenvector).
            double[] q = TopEigenvector(new double[,]
            {
                { m[0, 0] + m[1, 1] + m[2, 2], m[1, 2] - m[2, 1], m[2, 0] - m[0, 2], m[0, 1] - m[1, 0] },
                { m[1, 2] - m[2, 1], m[0, 0] - m[1, 1] - m[2, 2], m[0, 1] + m[1, 0], m[2, 0] + m[0, 2] },
                { m[2, 0] - m[0, 2], m[0, 1] + m[1, 0], -m[0, 0] + m[1, 1] - m[2, 2], m[1, 2] + m[2, 1] },
                { m[0, 1] - m[1, 0], m[2, 0] + m[0, 2], m[1, 2] + m[2, 1], -m[0, 0] - m[1, 1] + m[2, 2] }
            });
            // Unit quaternion to rotation matrix, row-major, so R[1] is row 0, column 1. The
            // formula needs a unit q, which the orthonormal columns of TopEigenvector provide.
            double w = q[0], x = q[1], y = q[2], z = q[3];
            R = new[]
            {
                1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y),
                2 * (x * y + w * z), 1 - 2 * (x * x + z * z), 2 * (y * z - w * x),
                2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y)
            };
            // Σ (R·src')·dst', the fitted part of the spread.
            double dot = 0;
            // R[b*3 + a] is R's row b, column a, so this sums (R·src')_b · dst'_b over all points.
            for (int a = 0; a < 3; a++)
                for (int b = 0; b < 3; b++) dot += R[b * 3 + a] * m[a, b];
            // Source points all in one place leave the scale open; 1 keeps it sane.
            s = ss > 0 ? dot / ss : 1;
            double[] rc = Apply(R, cs);
            // Chosen so that the source centroid lands on the destination centroid: s·R·cs + t =
            // cd.
            t = new[] { cd[0] - s * rc[0], cd[1] - s * rc[1], cd[2] - s * rc[2] };
            double miss = 0;
            for (int i = 0; i < n; i++)
            {
                double[] r = Apply(R, src[i]);
                // Squared distance between the fitted point and its target, summed over all points
                // and axes.
                for (int k = 0; k < 3; k++) miss += (s * r[k] + t[k] - dst[i][k]) * (s * r[k] + t[k] - dst[i][k]);
            }
            // Example: four points that each miss by 0.1 give √(4·0.01/4) = 0.1.
            residual = Math.Sqrt(miss / n);
            // Bad numbers in the points must not pass a "residual > tolerance" check.
            if (double.IsNaN(residual)) residual = double.PositiveInfinity;
        }

        public static double[] Apply(double[] R, double[] v)
        {
            return new[]
            {
                R[0] * v[0] + R[1] * v[1] + R[2] * v[2],
                R[3] * v[0] + R[4] * v[1] + R[5] * v[2],
                R[6] * v[0] + R[7] * v[1] + R[8] * v[2]
            };
        }

        // Cyclic Jacobi rotations on a symmetric 4x4 matrix; the unit
        // eigenvector of its largest eigenvalue.
        static double[] TopEigenvector(double[,] a)
        {
            var v = new double[4, 4];
            // The squared Frobenius norm of the input, which scales the stopping threshold.
            double norm = 0;
            for (int i = 0; i < 16; i++) norm += a[i / 4, i % 4] * a[i / 4, i % 4];
            // v starts as the identity and collects every rotation, so its columns end up as the
            // eigenvectors.
            for (int i = 0; i < 4; i++) v[i, i] = 1;
            // At most 50 sweeps; if that is not enough, the diagonal and vectors reached so far
            // are used.
            for (int sweep = 0; sweep < 50; sweep++)
            {
                // Only the upper triangle is summed, since the rotations keep a symmetric.
                double off = 0;
                for (int p = 0; p < 3; p++)
                    for (int q = p + 1; q < 4; q++) off += a[p, q] * a[p, q];
                // A zero input gives norm = off = 0 and stops at once, so column 0, (1, 0, 0, 0),
                // comes back.
                if (off <= 1e-28 * norm) break;
                for (int p = 0; p < 3; p++)
                    for (int q = p + 1; q < 4; q++)
                    {
                        // Skipping zeros also keeps th from dividing by zero.
                        if (a[p, q] == 0) continue;
                        // The smaller root of tn² + 2·th·tn - 1 = 0 zeroes a[p, q] with the smaller turn.
                        double th = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double tn = (th >= 0 ? 1 : -1) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
                        double c = 1 / Math.Sqrt(tn * tn + 1), sn = tn * c;
                        // Rotates columns p and q of a.
                        for (int k = 0; k < 4; k++)
                        {
                            double kp = a[k, p], kq = a[k, q];
                            a[k, p] = c * kp - sn * kq;
                            a[k, q] = sn * kp + c * kq;
                        }
                        // Rotates rows p and q of a, which completes the similarity transform. The
                        // same turn is applied to v's columns.
                        for (int k = 0; k < 4; k++)
                        {
                            double pk = a[p, k], qk = a[q, k], vp = v[k, p], vq = v[k, q];
                            a[p, k] = c * pk - sn * qk;
                            a[q, k] = sn * pk + c * qk;
                            v[k, p] = c * vp - sn * vq;
                            v[k, q] = sn * vp + c * vq;
                        }
                    }
            }
            // After convergence the diagonal holds the eigenvalues; on a tie the lower index wins.
            int best = 0;
            for (int i = 1; i < 4; i++)
                if (a[i, i] > a[best, best]) best = i;
            return new[] { v[0, best], v[1, best], v[2, best], v[3, best] };
        }

        // ---- affine 4x4 matrices, 16 doubles column by column ----

        // Between Unity's mesh space and glTF's: F·M·F with F = diag(-1, 1, 1, 1).
        static double[] Mirror(double[] m)
        {
            var r = new double[16];
            // Element i sits at row i % 4, column i / 4. It is negated when exactly one of those
            // is 0: the X row and X column, but not their shared corner. Example: the X
            // translation m[12] flips sign and m[0] does not.
            for (int i = 0; i < 16; i++) r[i] = (i / 4 == 0) != (i % 4 == 0) ? -m[i] : m[i];
            return r;
        }

        static double[] Mul(double[] a, double[] b)
        {
            var r = new double[16];
            // i packs column c = i / 16, row r = i / 4 % 4 and inner index k = i % 4. Each pass
            // adds a[k*4 + r]·b[c*4 + k] to r[c*4 + r], which is the column-major product a·b.
            for (int i = 0; i < 64; i++) r[i / 16 * 4 + i / 4 % 4] += a[i % 4 * 4 + i / 4 % 4] * b[i / 16 * 4 + i % 4];
            return r;
        }

        static double[] Inv(double[] m)
        {
            // The 3x3 part read row by row; the bottom row is taken as 0, 0, 0, 1, so only affine
            // matrices invert correctly. A zero det gives infinities or NaN, which ReadGlb checks
            // for.
            double a = m[0], b = m[4], c = m[8], d = m[1], e = m[5], f = m[9], g = m[2], h = m[6], k = m[10];
            double det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
            // The 3x3 part's inverse by cofactors, row by row; then the translation.
            double[] i3 = { e * k - f * h, c * h - b * k, b * f - c * e, f * g - d * k, a * k - c * g, c * d - a * f,
                            d * h - e * g, b * g - a * h, a * e - b * d };
            var r = new double[16];
            r[15] = 1;
            for (int i = 0; i < 9; i++)
            {
                // Row i / 3, column i % 3 of the inverse goes to its column-major slot.
                r[i % 3 * 4 + i / 3] = i3[i] / det;
                // The new translation is -A⁻¹·t, built up one term at a time.
                r[12 + i / 3] -= i3[i] / det * m[12 + i % 3];
            }
            return r;
        }

        // Mirrors X of 3-vectors (n = 3) or V of UVs (n = 2), in place.
        static float[] Flip(float[] a, int n)
        {
            // Works in place and returns the same array; WriteRig clones first so the caller's
            // data stays as it was. For n = 2, V 0.25 becomes 0.75, and a second flip restores it.
            for (int i = 0; i < a.Length; i += n)
                if (n == 3) a[i] = -a[i]; else a[i + 1] = 1 - a[i + 1];
            return a;
        }

        // Where corner i of a triangle goes when the winding turns round: a, b, c becomes a, c, b.
        static int Turn(int i)
        {
            // Example for the second triangle: 3 stays 3, 4 goes to 5 and 5 goes to 4. Applying it
            // twice gives the same index back, so reading and writing use it alike.
            return i - i % 3 + (3 - i % 3) % 3;
        }

        // ---- reading ----

        public static Model Read(byte[] data)
        {
            try
            {
                return ReadGlb(data);
            }
            catch (Exception ex)
            {
                // Our own messages go out as they are; anything else means a damaged file.
                if (ex is InvalidDataException) throw;
                throw new InvalidDataException("the file is damaged (" + ex.Message + ")");
            }
        }

        static Model ReadGlb(byte[] data)
        {
            // Checks the magic number in the first four bytes.
            if (data == null || data.Length < 12 || U32(data, 0) != 0x46546C67)
                throw new InvalidDataException("it isn't a glTF Binary file; export it from Blender as glTF Binary (.glb)");
            if (U32(data, 4) != 2) throw new InvalidDataException("it is glTF version " + U32(data, 4) + "; export it as glTF 2.0");
            // The header is magic, version and total length. The first chunk's length is at byte
            // 12 and its data starts at 20; its type word at 16 is not checked. A file under 20
            // bytes takes total as jsonLen, which then fails the next check.
            long total = U32(data, 8), jsonLen = data.Length >= 20 ? U32(data, 12) : total;
            string cut = "the file is cut short; copy or download it again";
            // Bytes past the header's total are ignored.
            if (total > data.Length || 20 + jsonLen > total) throw new InvalidDataException(cut);
            var f = new In { data = data };
            // If the JSON's root is not an object, this cast throws, and Read reports the file as
            // damaged.
            f.root = (Dictionary<string, object>)MiniJson.Parse(Encoding.UTF8.GetString(data, 20, (int)jsonLen));
            // The next chunk starts after the JSON chunk, padded to 4 bytes: with jsonLen 13 it
            // starts at 20 + 16 = 36.
            long at = 20 + (jsonLen + 3) / 4 * 4;
            // The binary chunk is optional. Without it bin stays -1, and any accessor that needs
            // data fails in Acc.
            if (at + 8 <= total && U32(data, at + 4) == 0x004E4942)
            {
                f.bin = at + 8;
                f.binLen = U32(data, at);
                if (f.bin + f.binLen > total) throw new InvalidDataException(cut);
            }
            // Any required extension rejects the file; only the first one is named.
            var req = Get<List<object>>(f.root, "extensionsRequired");
            if (req != null && req.Count > 0)
                throw new InvalidDataException("it needs the glTF extension " + req[0] + ", which PoseKit can't read; export it without compression");
            var model = new Model();
            var nodes = Get<List<object>>(f.root, "nodes") ?? new List<object>();
            // Node transforms are never applied: vertices and joints are taken as stored. A mesh
            // used by two nodes is read twice.
            for (int ni = 0; ni < nodes.Count; ni++)
            {
                var node = f.Item("nodes", ni);
                if (Int(node, "mesh") < 0) continue;
                var mesh = f.Item("meshes", Int(node, "mesh"));
                string raw = Get<string>(node, "name") ?? Get<string>(mesh, "name") ?? "mesh " + ni, name = "'" + raw + "'";
                var skin = Int(node, "skin") >= 0 ? f.Item("skins", Int(node, "skin")) : null;
                var joints = Get<List<object>>(skin, "joints");
                if (joints == null || Int(skin, "inverseBindMatrices") < 0)
                {
                    model.notes.Add(name + " isn't bound to an armature, so it was left out");
                    continue;
                }
                int nj = joints.Count;
                // 16 floats for each joint slot.
                float[] ibm = f.Acc(Int(skin, "inverseBindMatrices"), 16);
                if (ibm.Length < nj * 16) throw new InvalidDataException(name + "'s armature is incomplete (the file is damaged)");
                // Each joint slot's side, key (its glove bone index) and bone name.
                var jSide = new string[nj];
                var jKey = new int[nj];
                var jName = new string[nj];
                int nl = 0, nr = 0;
                for (int j = 0; j < nj; j++)
                {
                    // A joint entry that is not a number becomes index -1, which Item rejects as
                    // damage.
                    jName[j] = Get<string>(f.Item("nodes", joints[j] is double ? (int)(double)joints[j] : -1), "name") ?? "";
                    // BoneName's layout: side, '_', at least two digits, '_', name.
                    string[] bits = jName[j].Split(new[] { '_' }, 3);
                    if (bits.Length < 3 || (bits[0] != "L" && bits[0] != "R") || bits[1].Length < 2
                        || !int.TryParse(bits[1], NumberStyles.None, CultureInfo.InvariantCulture, out jKey[j])) continue;
                    jSide[j] = bits[0];
                    jName[j] = bits[2];
                    if (bits[0] == "L") nl++; else nr++;
                }
                if (nl + nr == 0)
                {
                    model.notes.Add(name + " isn't weighted to the glove rig's bones (named L_05_..., R_05_...), so it was left out");
                    continue;
                }
                // The side with more matching joints wins; a tie goes to "L".
                string side = nl >= nr ? "L" : "R";
                var jointName = new Dictionary<int, string>();
                var jointPos = new Dictionary<int, double[]>();
                for (int j = 0; j < nj; j++)
                {
                    if (jSide[j] != side)
                    {
                        // A key below 0 is on no glove, so weights on this joint fail the build.
                        jKey[j] = -1 - j;
                        model.notes.Add(name + ": the bone " + jName[j] + " isn't one of the " + (side == "L" ? "left" : "right") + " glove's");
                        continue;
                    }
                    // If two slots share a key, the first one sets the name and position. Both
                    // still map vertex weights to that key.
                    if (jointName.ContainsKey(jKey[j])) continue;
                    jointName[jKey[j]] = jName[j];
                    var bp = new double[16];
                    Array.Copy(ibm, j * 16, bp, 0, 16);
                    // The joint's origin, where the inverse of its inverse bind matrix puts it.
                    bp = Inv(bp);
                    double sum = bp[12] + bp[13] + bp[14];
                    // sum - sum is 0 unless sum is infinite or NaN (a singular matrix).
                    if (sum - sum == 0) jointPos[jKey[j]] = new[] { -bp[12], bp[13], bp[14] };
                }
                foreach (object po in Get<List<object>>(mesh, "primitives") ?? new List<object>())
                {
                    var prim = po as Dictionary<string, object>;
                    var attr = Get<Dictionary<string, object>>(prim, "attributes");
                    int ip = Int(attr, "POSITION"), ij = Int(attr, "JOINTS_0"), iw = Int(attr, "WEIGHTS_0");
                    // A primitive without "mode" counts as triangles (4), glTF's default.
                    if (prim == null || (prim.ContainsKey("mode") && Int(prim, "mode") != 4) || ip < 0 || ij < 0 || iw < 0)
                    {
                        model.notes.Add("a part of " + name + " isn't weighted triangles, so it was left out");
                        continue;
                    }
                    var p = new Part { side = side, node = raw, jointName = jointName, jointPos = jointPos };
                    // Flipping in place is fine here, because Acc returns a new array.
                    p.pos = Flip(f.Acc(ip, 3), 3);
                    int nv = p.VertexCount, ic = Int(attr, "NORMAL"), it = Int(attr, "TEXCOORD_0"), ii = Int(prim, "indices");
                    p.nrm = ic >= 0 ? Flip(f.Acc(ic, 3), 3) : null;
                    // With no UVs, every vertex gets (0, 0).
                    p.uv = it >= 0 ? Flip(f.Acc(it, 2), 2) : new float[nv * 2];
                    if (it < 0) model.notes.Add(name + " has no UVs, so no texture will show on it");
                    float[] jv = f.Acc(ij, 4);
                    p.weights = f.Acc(iw, 4);
                    if ((p.nrm != null && p.nrm.Length != nv * 3) || p.uv.Length != nv * 2 || jv.Length != nv * 4 || p.weights.Length != nv * 4)
                        throw new InvalidDataException(name + "'s vertex data doesn't add up (the file is damaged)");
                    p.bones = new int[nv * 4];
                    for (int i = 0; i < jv.Length; i++)
                        p.bones[i] = jv[i] < nj ? jKey[(int)jv[i]] : -1 - (int)jv[i];
                    float[] ix = ii >= 0 ? f.Acc(ii, 1) : null;
                    // Without indices the vertices are taken in order: triangle corner i is vertex
                    // Turn(i).
                    int count = ix != null ? ix.Length : nv;
                    // Indices left over after whole triangles are dropped: 8 indices give 6.
                    p.tris = new int[count - count % 3];
                    for (int i = 0; i < p.tris.Length; i++)
                    {
                        // Reading corners through Turn turns the winding round for Unity.
                        int v = p.tris[i] = ix != null ? (int)ix[Turn(i)] : Turn(i);
                        if (v < 0 || v >= nv) throw new InvalidDataException(name + " has a triangle outside its vertices (the file is damaged)");
                    }
                    // Primitives with no vertices are dropped without a note.
                    if (nv > 0) model.parts.Add(p);
                }
            }
            if (model.parts.Count == 0)
                throw new InvalidDataException("nothing in it is a hand mesh weighted to the glove rig's bones (L_05_..., R_05_...);"
                    + " start from the editor's \"Download glove rig\"" + (model.notes.Count > 0 ? " (" + model.notes[0] + ")" : ""));
            return model;
        }

        static long U32(byte[] d, long at)
        {
            // Little-endian. The result is long, so 0xFFFFFFFF stays positive. Reading past the
            // end throws, and Read reports that as damage.
            return d[at] | (long)d[at + 1] << 8 | (long)d[at + 2] << 16 | (long)d[at + 3] << 24;
        }

        static T Get<T>(Dictionary<string, object> o, string key) where T : class
        {
            object v;
            // A value of another type also gives null.
            return o != null && o.TryGetValue(key, out v) ? v as T : null;
        }

        // A whole number from the JSON, -1 if it isn't there.
        static int Int(Dictionary<string, object> o, string key)
        {
            object v;
            // Only doubles count, with any fraction cut off, so a negative number is treated the
            // same as a missing one.
            return o != null && o.TryGetValue(key, out v) && v is double ? (int)(double)v : -1;
        }

        // The parsed description and the binary chunk it points into.
        sealed class In
        {
            public Dictionary<string, object> root;
            public byte[] data;
            /// <summary>
            /// bin is the binary chunk's data offset in data, or -1 when there is none.
            /// </summary>
            public long bin = -1, binLen;

            public Dictionary<string, object> Item(string list, int i)
            {
                var l = Get<List<object>>(root, list);
                var o = l != null && i >= 0 && i < l.Count ? l[i] as Dictionary<string, object> : null;
                if (o == null) throw new InvalidDataException("it refers to " + list + " entry " + i + ", which isn't there (the file is damaged)");
                return o;
            }

            // An accessor's values, `comps` per element; normalised integers
            // come out as 0..1 (or -1..1).
            public float[] Acc(int i, int comps)
            {
                var a = Item("accessors", i);
                string type = Get<string>(a, "type") ?? "";
                // A missing or negative count counts as 0.
                int ct = Int(a, "componentType"), count = Math.Max(0, Int(a, "count")), vi = Int(a, "bufferView");
                // Bytes per component for each componentType that the switch below decodes: 5126
                // and 5125 take 4 bytes, 5123 and 5122 take 2, 5121 and 5120 take 1. Any other
                // type gets 0 and is rejected.
                int size = ct == 5126 || ct == 5125 ? 4 : ct == 5122 || ct == 5123 ? 2 : ct == 5120 || ct == 5121 ? 1 : 0;
                if (a.ContainsKey("sparse")) throw new InvalidDataException("it uses sparse accessors, which PoseKit can't read");
                // comps must match the accessor's type: "VEC3" gives '3' - '0' = 3, "MAT4" 16 and
                // "SCALAR" 1. So Acc(ip, 3) demands a VEC3.
                if (size == 0 || comps != (type == "SCALAR" ? 1 : type == "MAT4" ? 16 : type.StartsWith("VEC") ? type[3] - '0' : 0))
                    throw new InvalidDataException("its accessor " + i + " holds the wrong kind of data (the file is damaged)");
                var r = new float[(long)count * comps];
                // An accessor without a view is all zeros.
                if (vi < 0 || count == 0) return r;
                var view = Item("bufferViews", vi);
                if (Int(view, "buffer") > 0 || bin < 0)
                    throw new InvalidDataException("it keeps its data in another file; export it as glTF Binary (.glb), all in one file");
                long vOff = Math.Max(0, Int(view, "byteOffset")), vLen = Int(view, "byteLength"), aOff = Math.Max(0, Int(a, "byteOffset"));
                // With no byteStride (-1), elements are tightly packed. A stride smaller than one
                // element is raised to its size.
                int stride = Math.Max(size * comps, Int(view, "byteStride"));
                // The last element ends at aOff + stride·(count - 1) + its size. Example: 10 float
                // VEC3 at stride 12 end at 108 + 12 = 120, which must be within vLen.
                if (vOff + vLen > binLen || aOff + (long)stride * (count - 1) + size * comps > vLen)
                    throw new InvalidDataException("its data is cut short; copy or download it again");
                // Only a JSON true counts; a missing or other value reads unnormalised.
                bool norm = true.Equals(Get<object>(a, "normalized"));
                for (int e = 0; e < r.Length; e++)
                {
                    // Byte address of component e: element e / comps at the stride, then component
                    // e % comps within it.
                    long at = bin + vOff + aOff + (long)e / comps * stride + e % comps * size;
                    double x = ct == 5126 ? BitConverter.ToSingle(data, (int)at) : ct == 5125 ? U32(data, at)
                        : ct == 5123 ? data[at] | data[at + 1] << 8 : ct == 5122 ? (short)(data[at] | data[at + 1] << 8)
                        : ct == 5121 ? data[at] : (double)(sbyte)data[at];
                    // Unsigned values are divided by their maximum, so ubyte 255 gives 1. Signed
                    // values are divided by their largest positive value and held at -1, so sbyte
                    // -128 gives -1 rather than about -1.008. Floats pass through unchanged.
                    if (norm && ct != 5126) x = Math.Max(-1, x / (ct == 5121 ? 255 : ct == 5123 ? 65535 : ct == 5120 ? 127 : 32767));
                    r[e] = (float)x;
                }
                return r;
            }
        }

        // ---- writing ----

        // The binary chunk and the bufferViews and accessors pointing into it.
        sealed class Out
        {
            public readonly MemoryStream bin = new MemoryStream();
            public readonly List<string> views = new List<string>(), accs = new List<string>();

            public int View(byte[] b, int target)
            {
                // byteOffset is the stream's length before the write. A target of 0 leaves
                // "target" out, as for images and inverse bind matrices.
                views.Add("{\"buffer\":0,\"byteOffset\":" + bin.Length + ",\"byteLength\":" + b.Length
                    + (target != 0 ? ",\"target\":" + target : "") + "}");
                bin.Write(b, 0, b.Length);
                // Each view starts on a 4-byte boundary, as glTF's components need.
                while (bin.Length % 4 != 0) bin.WriteByte(0);
                // The view's index in bufferViews.
                return views.Count - 1;
            }

            /// <summary>
            /// Copies the array's bytes as they lie in memory into a new view. The default target
            /// is 34962, and WriteRig passes 34963 for indices. It returns the accessor's index as
            /// text, ready to concatenate into JSON.
            /// </summary>
            public string Acc(Array data, int comp, int count, string type, int target = 34962, string extra = "")
            {
                var b = new byte[Buffer.ByteLength(data)];
                Buffer.BlockCopy(data, 0, b, 0, b.Length);
                accs.Add("{\"bufferView\":" + View(b, target) + ",\"componentType\":" + comp + ",\"count\":" + count
                    + ",\"type\":\"" + type + "\"" + extra + "}");
                return (accs.Count - 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        static string Join<T>(List<T> items) where T : IFormattable
        {
            // "R" keeps doubles exact on every runtime.
            return string.Join(",", items.ConvertAll(x => x.ToString(x is double ? "R" : null, CultureInfo.InvariantCulture)).ToArray());
        }

        static string Kids(List<int> kids)
        {
            // An empty list leaves the key out entirely, since glTF forbids empty arrays.
            return kids.Count == 0 ? "" : ",\"children\":[" + Join(kids) + "]";
        }

        // One .glb with each side's glove: a root node offsetX along the
        // file's X (glTF's +X is the model's left), the bones under it, and
        // the skinned mesh with the glove's texture.
        public static byte[] WriteRig(List<RigSide> sides)
        {
            var o = new Out();
            var nodes = new List<string>();
            var scene = new List<int>();
            var meshes = new List<string>();
            var skins = new List<string>();
            var mats = new List<string>();
            var textures = new List<string>();
            var images = new List<string>();
            var pngs = new List<byte[]>();
            foreach (RigSide rs in sides)
            {
                // Node order for each side is: the root, then bone b at root + 1 + b, then the
                // mesh node. joints and the skeleton index depend on this.
                int nb = rs.boneNames.Length, root = nodes.Count, nv = rs.pos.Length / 3;
                var ibm = new double[nb][];
                // kids[nb] collects the root node's children.
                var kids = new List<int>[nb + 1];
                var joints = new List<int>();
                for (int b = 0; b <= nb; b++) kids[b] = new List<int>();
                for (int b = 0; b < nb; b++)
                {
                    ibm[b] = Mirror(rs.bindposes[b]);
                    int pb = rs.parent[b];
                    // A bad or self parent puts the bone under the rig root.
                    kids[pb >= 0 && pb < nb && pb != b ? pb : nb].Add(root + 1 + b);
                    joints.Add(root + 1 + b);
                }
                scene.Add(root);
                nodes.Add("{\"name\":\"GloveRig_" + rs.side + "\",\"translation\":[" + rs.offsetX.ToString("R", CultureInfo.InvariantCulture) + ",0,0]" + Kids(kids[nb]) + "}");
                for (int b = 0; b < nb; b++)
                {
                    // At rest a bone's world matrix is its inverse bind matrix inverted, so its
                    // local one is the parent's inverse bind matrix times that.
                    int pb = rs.parent[b];
                    // Bones under the root are placed relative to a root that is moved by offsetX.
                    // The inverse bind matrices are unchanged and the mesh node sits outside the
                    // root, so skinning moves the glove by offsetX too.
                    double[] local = pb >= 0 && pb < nb && pb != b ? Mul(ibm[pb], Inv(ibm[b])) : Inv(ibm[b]);
                    nodes.Add("{\"name\":\"" + BoneName(rs.side, rs.boneIndex != null ? rs.boneIndex[b] : b, rs.boneNames[b])
                        + "\",\"matrix\":[" + Join(new List<double>(local)) + "]" + Kids(kids[b]) + "}");
                }
                // A side with no geometry or no bones still gets its root and bone nodes, but no
                // mesh or skin.
                if (nv == 0 || rs.tris.Length < 3 || nb == 0) continue;
                float[] pos = Flip((float[])rs.pos.Clone(), 3);
                // POSITION accessors must carry min and max; these are taken from the
                // already-mirrored positions.
                var lo = new List<double> { double.MaxValue, double.MaxValue, double.MaxValue };
                var hi = new List<double> { double.MinValue, double.MinValue, double.MinValue };
                for (int i = 0; i < pos.Length; i++)
                {
                    lo[i % 3] = Math.Min(lo[i % 3], pos[i]);
                    hi[i % 3] = Math.Max(hi[i % 3], pos[i]);
                }
                string attrs = "\"POSITION\":" + o.Acc(pos, 5126, nv, "VEC3", 34962, ",\"min\":[" + Join(lo) + "],\"max\":[" + Join(hi) + "]");
                if (rs.nrm != null && rs.nrm.Length == nv * 3)
                    attrs += ",\"NORMAL\":" + o.Acc(Flip((float[])rs.nrm.Clone(), 3), 5126, nv, "VEC3");
                bool hasUv = rs.uv != null && rs.uv.Length == nv * 2;
                if (hasUv) attrs += ",\"TEXCOORD_0\":" + o.Acc(Flip((float[])rs.uv.Clone(), 2), 5126, nv, "VEC2");
                var jts = new ushort[nv * 4];
                var wts = new float[nv * 4];
                for (int i = 0; i < jts.Length; i++)
                {
                    // Bones out of range and unweighted slots point at joint 0 with no weight.
                    bool ok = rs.bones[i] >= 0 && rs.bones[i] < nb && rs.weights[i] > 0;
                    jts[i] = (ushort)(ok ? rs.bones[i] : 0);
                    wts[i] = ok ? rs.weights[i] : 0f;
                }
                var tris = new int[rs.tris.Length - rs.tris.Length % 3];
                // Turns the winding back to glTF's.
                for (int i = 0; i < tris.Length; i++) tris[i] = rs.tris[Turn(i)];
                string prim = "{\"attributes\":{" + attrs + ",\"JOINTS_0\":" + o.Acc(jts, 5123, nv, "VEC4")
                    + ",\"WEIGHTS_0\":" + o.Acc(wts, 5126, nv, "VEC4") + "},\"indices\":" + o.Acc(tris, 5125, tris.Length, "SCALAR", 34963);
                // A texture is only attached when there are UVs to map it.
                if (rs.png != null && rs.png.Length > 2 && hasUv)
                {
                    // Both gloves usually carry the same texture; it is stored once.
                    int img = pngs.FindIndex(x => Convert.ToBase64String(x) == Convert.ToBase64String(rs.png));
                    if (img < 0)
                    {
                        img = pngs.Count;
                        pngs.Add(rs.png);
                        textures.Add("{\"source\":" + img + "}");
                        images.Add("{\"bufferView\":" + o.View(rs.png, 0) + ",\"mimeType\":\"image/" + (rs.png[0] == 0xFF ? "jpeg" : "png") + "\"}");
                    }
                    // The index the material is about to get.
                    prim += ",\"material\":" + mats.Count;
                    mats.Add("{\"name\":\"Glove_" + rs.side + "\",\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":" + img
                        + "},\"metallicFactor\":0,\"roughnessFactor\":0.8}}");
                }
                var ibmF = new float[nb * 16];
                // Narrowed to float, since the accessor is 5126 (float).
                for (int i = 0; i < ibmF.Length; i++) ibmF[i] = (float)ibm[i / 16][i % 16];
                // Target 0, because inverse bind matrices are not vertex data. skeleton points at
                // the side's root node.
                skins.Add("{\"name\":\"GloveRig_" + rs.side + "\",\"inverseBindMatrices\":" + o.Acc(ibmF, 5126, nb, "MAT4", 0)
                    + ",\"skeleton\":" + root + ",\"joints\":[" + Join(joints) + "]}");
                meshes.Add("{\"name\":\"Glove_" + rs.side + "\",\"primitives\":[" + prim + "}]}");
                // The skinned mesh node is a scene root: glTF ignores its transform anyway.
                scene.Add(nodes.Count);
                nodes.Add("{\"name\":\"Glove_" + rs.side + "\",\"mesh\":" + (meshes.Count - 1) + ",\"skin\":" + (skins.Count - 1) + "}");
            }
            var j = new StringBuilder("{\"asset\":{\"version\":\"2.0\",\"generator\":\"GT3PoseKit glove rig\"},\"scene\":0,\"scenes\":[{\"nodes\":["
                + Join(scene) + "]}]");
            // glTF allows no empty lists, so only the filled ones are written.
            string[] names = { "nodes", "meshes", "skins", "materials", "textures", "images", "accessors", "bufferViews" };
            List<string>[] lists = { nodes, meshes, skins, mats, textures, images, o.accs, o.views };
            for (int i = 0; i < names.Length; i++)
                if (lists[i].Count > 0) j.Append(",\"" + names[i] + "\":[" + string.Join(",", lists[i].ToArray()) + "]");
            // The buffer is declared only when something was written, so no view can point at a
            // missing buffer.
            if (o.bin.Length > 0) j.Append(",\"buffers\":[{\"byteLength\":" + o.bin.Length + "}]");
            j.Append('}');
            // Chunks are padded to 4 bytes, the JSON with spaces.
            while (j.Length % 4 != 0) j.Append(' ');
            byte[] json = Encoding.UTF8.GetBytes(j.ToString()), bin = o.bin.ToArray();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // A 12-byte header (magic, version, total length), then the JSON chunk's length and
            // type. The total adds 8 bytes per chunk header; the binary chunk is already a
            // multiple of 4, because View pads it.
            w.Write(0x46546C67u);
            w.Write(2u);
            w.Write((uint)(20 + json.Length + (bin.Length > 0 ? 8 + bin.Length : 0)));
            w.Write((uint)json.Length);
            w.Write(0x4E4F534Au);
            w.Write(json);
            if (bin.Length > 0)
            {
                w.Write((uint)bin.Length);
                // The binary chunk's type word, the same one ReadGlb checks for.
                w.Write(0x004E4942u);
                w.Write(bin);
            }
            return ms.ToArray();
        }
    }
}
