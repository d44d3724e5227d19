using System;
using System.Collections.Generic;
using UnityEngine;

namespace GT3PoseKit
{
    // The VR editor's model of one glove hand: each joint's finger and knuckle, rest rotation and turning axes, and the
    // change between a pose (joints in the hand-pose item's frame) and the local form the editor's buttons work on.
    internal class VrRig
    {
        // The rig root's place in the pose's frame, and each joint's rotation relative to its parent (or the root).
        internal class Local
        {
            public Vector3 rootP;
            public Quaternion rootQ;
            public Quaternion[] q;
        }

        public static readonly string[] RoleNames = { "All fingers", "Thumb", "Index", "Middle", "Ring", "Little" };
        private static readonly string[] Knuckles = { "base", "mid", "tip" };
        // A whole-finger curl is shared out the way the "Fist" preset bends the base, mid and tip knuckles.
        private static readonly float[] CurlShare = { 85f, 100f, 70f };
        public int n;
        public int[] role;
        public string[] knuckle;
        public List<int>[] fingers;
        public List<int> rootKids;
        public Quaternion[] restQ;
        public Vector3[] curlAxis;
        public Vector3[] spreadAxis;
        private Vector3[] twistAxis;
        private int[] parent;
        // Two more joints under the root that span a plane with the first and so fix the root's turn (-1: none).
        private int fitA = -1, fitB;
        private Quaternion fitInv;
        // Parent first, so forward kinematics always finds the parent placed.
        private int[] order;
        // Each joint's place in its parent's frame (or the root's): poses keep these bone lengths.
        private Vector3[] offset;

        public static VrRig Build(RigHand rig, GameObject[] idleFingers, bool left)
        {
            RigJoint[] rj = rig != null && rig.joints != null ? rig.joints : new RigJoint[0];
            int n = rj.Length;
            VrRig v = new VrRig { n = n, parent = new int[n], offset = new Vector3[n], restQ = new Quaternion[n], role = new int[n] };
            for (int i = 0; i < n; i++)
            {
                int p = rj[i] != null ? rj[i].parent : -1;
                v.parent[i] = p >= 0 && p < n && p != i ? p : -1;
                Xf x = rj[i] != null && rj[i].local != null ? rj[i].local : new Xf();
                v.offset[i] = x.Pos;
                v.restQ[i] = x.Rot;
            }
            int[] depth = new int[n];
            // Capped at n steps, so a looped parent list cannot hang it.
            for (int i = 0; i < n; i++)
                for (int p = v.parent[i]; p >= 0 && depth[i] <= n; p = v.parent[p]) { depth[i]++; }
            v.order = new int[n];
            v.rootKids = new List<int>();
            for (int i = 0; i < n; i++)
            {
                v.order[i] = i;
                if (v.parent[i] < 0) { v.rootKids.Add(i); }
            }
            Array.Sort(v.order, (a, b) => depth[a] != depth[b] ? depth[a].CompareTo(depth[b]) : a.CompareTo(b));
            float best = 1e-12f;
            Vector3 o = v.rootKids.Count > 0 ? v.offset[v.rootKids[0]] : Vector3.zero;
            foreach (int a in v.rootKids)
                foreach (int b in v.rootKids)
                {
                    float c = Vector3.Cross(v.offset[a] - o, v.offset[b] - o).sqrMagnitude;
                    if (c > best) { best = c; v.fitA = a; v.fitB = b; }
                }
            if (v.fitA >= 0) { v.fitInv = Quaternion.Inverse(Frame(v.offset[v.fitA] - o, v.offset[v.fitB] - o)); }

            // The rest shape: the original idle pose when every joint has a target, else the rig as it stood.
            Vector3[] P;
            Quaternion[] R;
            v.Fk(Vector3.zero, Quaternion.identity, v.restQ, out P, out R);
            if (idleFingers != null && idleFingers.Length == n && Array.TrueForAll(idleFingers, g => g != null))
            {
                for (int i = 0; i < n; i++)
                {
                    P[i] = idleFingers[i].transform.position;
                    R[i] = idleFingers[i].transform.rotation;
                }
                Vector3 rootP;
                Quaternion rootQ;
                v.Split(P, R, v.restQ, v.offset, out rootP, out rootQ);
            }

            v.fingers = new List<int>[6];
            v.knuckle = new string[n];
            foreach (int i in v.order)
            {
                // The finger comes from the bone's name; an unnamed joint (an end bone past the tip, say) belongs to
                // its parent's finger.
                v.role[i] = NameRole(rj[i] != null ? rj[i].name : null);
                if (v.role[i] == 0 && v.parent[i] >= 0) { v.role[i] = v.role[v.parent[i]]; }
                v.knuckle[i] = "";
                if (v.role[i] == 0) { continue; }
                if (v.fingers[v.role[i]] == null) { v.fingers[v.role[i]] = new List<int>(); }
                v.fingers[v.role[i]].Add(i);
            }
            // Two joints are a base and a tip; joints past the third stay untouched by presets and curls.
            foreach (List<int> f in v.fingers)
                for (int k = 0; f != null && k < f.Count && k < 3; k++) { v.knuckle[f[k]] = Knuckles[f.Count == 2 && k == 1 ? 2 : k]; }
            v.Axes(P, R, left);
            return v;
        }

        // The glove's bones carry their finger in the name (thumb_1_L, index_1_L, ..., pink_1_L).
        private static int NameRole(string name)
        {
            string s = (name ?? "").ToLowerInvariant();
            return s.Contains("thumb") ? 1 : s.Contains("index") ? 2 : s.Contains("middle") ? 3 : s.Contains("ring") ? 4
                : s.Contains("pink") || s.Contains("little") ? 5 : 0;
        }

        // Curl bends toward the palm and spread goes toward the little finger on either hand, so mirrored poses turn
        // with the same signs. The axes come from the rest shape, kept in each joint's own frame.
        private void Axes(Vector3[] P, Quaternion[] R, bool left)
        {
            Vector3 fwd = Vector3.zero;
            int first = -1, last = -1;
            for (int r = 2; r <= 5; r++)
            {
                List<int> f = fingers[r];
                if (f == null) { continue; }
                if (f.Count > 1) { fwd += (P[f[1]] - P[f[0]]).normalized; }
                if (first < 0) { first = f[0]; }
                last = f[0];
            }
            if (fwd.sqrMagnitude < 1e-8f && first >= 0 && rootKids.Count > 0) { fwd = P[first] - P[rootKids[0]]; }
            if (fwd.sqrMagnitude < 1e-8f) { fwd = Vector3.forward; }
            // From the little finger's knuckle toward the index's: the thumb's side of the hand.
            Vector3 across = first != last ? P[first] - P[last]
                : fingers[1] != null && first >= 0 ? P[fingers[1][0]] - P[first] : Vector3.right;
            // In Unity's left-handed frame, fingers x thumb side is a right hand's palm normal; a left hand is mirrored.
            Vector3 palm = Vector3.Cross(fwd, across).normalized * (left ? -1f : 1f);
            curlAxis = new Vector3[n];
            spreadAxis = new Vector3[n];
            twistAxis = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                List<int> f = fingers[role[i]];
                int k = f != null ? f.IndexOf(i) : -1;
                Vector3 d = f == null ? fwd : k + 1 < f.Count ? P[f[k + 1]] - P[i] : k > 0 ? P[i] - P[f[k - 1]] : fwd;
                if (d.sqrMagnitude < 1e-10f) { d = fwd; }
                d = d.normalized;
                // One hinge per finger, across its base bone and the palm's normal, so an idle curl cannot tilt it.
                Vector3 c = Vector3.Cross(f != null && f.Count > 1 ? P[f[1]] - P[f[0]] : d, palm);
                if (c.sqrMagnitude < 1e-10f) { c = Vector3.Cross(fwd, palm); }
                c = c.normalized;
                Vector3 s = Vector3.Cross(c, d).normalized;
                if (Vector3.Dot(Vector3.Cross(s, d), across) > 0f) { s = -s; }
                // Twist rolls the finger's pad toward the thumb's side.
                Vector3 t = Vector3.Dot(Vector3.Cross(d, palm), across) < 0f ? -d : d;
                Quaternion inv = Quaternion.Inverse(R[i]);
                curlAxis[i] = inv * c;
                spreadAxis[i] = inv * s;
                twistAxis[i] = inv * t;
            }
        }

        // World joints to local rotations (and, when asked, offsets). Joints under the root keep their offsets from it
        // however they turn, so three of them place the root; a lone one places it by its rest rotation.
        private void Split(Vector3[] P, Quaternion[] R, Quaternion[] q, Vector3[] off, out Vector3 rootP, out Quaternion rootQ)
        {
            int k0 = rootKids.Count > 0 ? rootKids[0] : -1;
            rootQ = k0 < 0 ? Quaternion.identity : fitA < 0 ? R[k0] * Quaternion.Inverse(restQ[k0])
                : Frame(P[fitA] - P[k0], P[fitB] - P[k0]) * fitInv;
            rootP = k0 >= 0 ? P[k0] - rootQ * offset[k0] : Vector3.zero;
            Quaternion invRoot = Quaternion.Inverse(rootQ);
            for (int i = 0; i < n; i++)
            {
                int p = parent[i];
                Quaternion inv = p < 0 ? invRoot : Quaternion.Inverse(R[p]);
                q[i] = inv * R[i];
                if (off != null) { off[i] = inv * (P[i] - (p < 0 ? rootP : P[p])); }
            }
        }

        private static Quaternion Frame(Vector3 a, Vector3 b)
        {
            return Quaternion.LookRotation(a, Vector3.Cross(a, b));
        }

        public Local ToLocal(PoseData pd)
        {
            Vector3[] P = new Vector3[n];
            Quaternion[] R = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                Xf x = pd.joints != null && i < pd.joints.Length && pd.joints[i] != null ? pd.joints[i] : new Xf();
                P[i] = x.Pos;
                R[i] = x.Rot;
            }
            Local l = new Local { q = new Quaternion[n] };
            Split(P, R, l.q, null, out l.rootP, out l.rootQ);
            return l;
        }

        public PoseData FromLocal(string slot, Local l)
        {
            Vector3[] P;
            Quaternion[] R;
            Fk(l.rootP, l.rootQ, l.q, out P, out R);
            PoseData pd = new PoseData { slot = slot, joints = new Xf[n] };
            for (int i = 0; i < n; i++) { pd.joints[i] = Xf.From(P[i], R[i]); }
            return pd;
        }

        public float CurlWeight(int joint)
        {
            float sum = 0f;
            if (role[joint] > 0) { foreach (int j in fingers[role[joint]]) { sum += Share(j); } }
            return sum > 0f ? Share(joint) / sum : 0f;
        }

        private float Share(int joint)
        {
            int k = Array.IndexOf(Knuckles, knuckle[joint]);
            return k < 0 ? 0f : CurlShare[k];
        }

        // Axis 0 curls, 1 spreads, 2 twists; each is in the joint's own frame.
        public Vector3 AxisOf(int joint, int axis)
        {
            return axis == 0 ? curlAxis[joint] : axis == 1 ? spreadAxis[joint] : twistAxis[joint];
        }

        public void Fk(Vector3 rootP, Quaternion rootQ, Quaternion[] q, out Vector3[] pos, out Quaternion[] rot)
        {
            pos = new Vector3[n];
            rot = new Quaternion[n];
            foreach (int i in order)
            {
                int p = parent[i];
                Quaternion pr = p < 0 ? rootQ : rot[p];
                pos[i] = (p < 0 ? rootP : pos[p]) + pr * offset[i];
                rot[i] = pr * q[i];
            }
        }
    }
}
