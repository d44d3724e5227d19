using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GT3PoseKit;
using Sodalite.UiWidgets;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The VR editor (F11) driven through its panel buttons, as a player's pointer presses them.
    public class VrEditorTests
    {
        static string Status()
        {
            return UnityEngine.Object.FindObjectsOfType<TextWidget>().First(t => t.Text.text.StartsWith("PoseKit")).Text.text;
        }

        // The right glove's finger bones as the player sees them, one entry per joint.
        static string[] Fingers(Host h)
        {
            return h.Scene.Gloves[1].Fingers.Select(f => f.transform.position.ToString("F3") + string.Format("{0:F3} {1:F3} {2:F3} {3:F3}",
                f.transform.rotation.x, f.transform.rotation.y, f.transform.rotation.z, f.transform.rotation.w)).ToArray();
        }

        static Vector3 At(Host h, int joint) { return h.Scene.Gloves[1].Fingers[joint].transform.position; }

        [Fact]
        public void CaptureCurlUndoPresetMirrorSaveRevertAndRescanThroughThePanel()
        {
            using (Host h = new Host().Start())
            {
                h.Run("grab R G17");
                h.Run("key F11");
                Assert.Contains("New pose set for Glock 17", Status());
                // A set never saved: Revert drops it, so Save writes nothing.
                h.Run("click Capture hands");
                h.Run("click Revert");
                h.Run("click Save");
                Assert.False(File.Exists(Path.Combine(h.PoseDir, "Glock 17.json")));
                h.Run("click Use held gun");
                h.Run("click Capture hands");
                Assert.Contains("Captured right > Gun / Idle R", Status());
                string[] captured = Fingers(h);
                // Index finger, mid knuckle: only that knuckle turns, and only the tip beyond it moves.
                h.Run("click Index");
                h.Run("click Mid");
                h.Run("click Curl +");
                Assert.Contains("Curl +5 on index mid", Status());
                string[] curled = Fingers(h);
                for (int i = 0; i < curled.Length; i++) Assert.Equal(i == 4 || i == 5, curled[i] != captured[i]);
                h.Run("click Undo");
                Assert.Equal(captured, Fingers(h));
                // The preset bends each finger from the rest pose until its last joint comes back nearer the wrist than
                // its base knuckle.
                h.Run("click Fist");
                string[] fist = Fingers(h);
                Vector3 wrist = h.Scene.Gloves[1].Fingers[0].transform.parent.position;
                for (int f = 3; f < 15; f += 3) Assert.True(Vector3.Distance(wrist, At(h, f + 2)) < Vector3.Distance(wrist, At(h, f)));
                h.Run("click < Slot");
                h.Run("click Mirror L<>R");
                Assert.Contains("Mirrored Idle R into Idle L", Status());
                h.Run("click Save *");
                Assert.Contains("Saved Glock 17.json", Status());
                h.Run("click Slot >");
                h.Run("click Curl +");
                Assert.NotEqual(fist, Fingers(h));
                h.Run("click Revert");
                Assert.Contains("Reverted to the saved file", Status());
                Assert.Equal(fist, Fingers(h));
                // The file loads back: rescanned and grabbed again, the gun has both hands' poses and shows the fist.
                h.Run("release R");
                h.Run("key F7");
                h.Run("grab R G17");
                JerryGloves.HandPoseItem hpi = h.Scene.Items[0].GetComponentInChildren<JerryGloves.HandPoseItem>();
                Assert.True(hpi.IdleL != null && hpi.IdleR != null);
                Assert.Equal(fist, Fingers(h));
            }
        }

        [Fact]
        public void EmptyHandTargetSavesEmptyHandJsonWithGesturesMadeFromTheIdlePose()
        {
            using (Host h = new Host().Start())
            {
                // A magazine in the other hand does not keep the gun from being edited.
                h.Run("grab R G17");
                h.Run("grab L MagGlock17");
                h.Run("key F11");
                Assert.Contains("New pose set for Glock 17", Status());
                h.Run("click < Target");
                Assert.Contains("Empty hand / Idle R (GlovesTan3's own)", Status());
                h.Run("click Capture hands");
                h.Run("click Slot >");
                h.Run("click Slot >");
                Assert.Contains("Empty hand / Thumbs up R (built-in default)", Status());
                h.Run("click Left");
                h.Run("click Save *");
                Assert.Contains("Saved empty-hand.json", Status());
                EmptyHandSet set = JsonUtility.FromJson<EmptyHandSet>(File.ReadAllText(Path.Combine(h.PoseDir, "empty-hand.json")));
                PoseData idle = set.poses.First(p => p.slot == "IdleR"), up = set.poses.First(p => p.slot == "ThumbsUpR");
                Assert.Contains(set.poses, p => p.slot == "IdleL");
                // Thumbs up: the thumb tip stands well above the idle one and the index tip is curled back.
                Assert.True(up.joints[2].Pos.y > idle.joints[2].Pos.y + 0.03f);
                Assert.True(up.joints[5].Pos.z < idle.joints[5].Pos.z - 0.05f);
            }
        }

        [Fact]
        public void RigTurnsAPoseIntoLocalRotationsAndBackAndForwardKinematicsAgree()
        {
            using (Host h = new Host().Start())
            {
                BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Instance;
                object rig = typeof(PoseKitPlugin).GetMethod("Rig", bf).Invoke(h.Scene.Plugin, new object[] { false });
                PoseData pd = (PoseData)typeof(PoseKitPlugin).GetMethod("EmptyCapture", bf).Invoke(h.Scene.Plugin, new object[] { false, "IdleR" });
                // The same hand somewhere else in the item's frame.
                Quaternion turn = Quaternion.Euler(30f, 50f, 70f);
                foreach (Xf x in pd.joints) { Xf m = Xf.From(turn * x.Pos + new Vector3(0.1f, -0.2f, 0.3f), turn * x.Rot); x.p = m.p; x.r = m.r; }
                Type rt = rig.GetType();
                object local = rt.GetMethod("ToLocal").Invoke(rig, new object[] { pd });
                PoseData back = (PoseData)rt.GetMethod("FromLocal").Invoke(rig, new object[] { "IdleR", local });
                for (int i = 0; i < pd.joints.Length; i++)
                {
                    Assert.True(Vector3.Distance(pd.joints[i].Pos, back.joints[i].Pos) < 1e-4f);
                    Assert.True(Mathf.Abs(Quaternion.Dot(pd.joints[i].Rot, back.joints[i].Rot)) > 0.99999f);
                }
                Quaternion[] q = (Quaternion[])local.GetType().GetField("q").GetValue(local);
                q[4] = q[4] * Quaternion.Euler(0f, 40f, 0f);
                back = (PoseData)rt.GetMethod("FromLocal").Invoke(rig, new object[] { "IdleR", local });
                object[] args = { local.GetType().GetField("rootP").GetValue(local), local.GetType().GetField("rootQ").GetValue(local), q, null, null };
                rt.GetMethod("Fk").Invoke(rig, args);
                for (int i = 0; i < q.Length; i++) Assert.True(Vector3.Distance(((Vector3[])args[3])[i], back.joints[i].Pos) < 1e-5f);
            }
        }
    }
}
