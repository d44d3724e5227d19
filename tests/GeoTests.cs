/*
 * Checks two features through a started Host driven by text commands: copying a pose set to an
 * item that has none when its ID is close enough to the set's ID, and writing captures and model
 * exports of the held item to JSON. Config text passed to Host sets each case, and pose files are
 * written before Start so they are there when it starts. "frames 2" after a grab gives injection
 * time to happen. Results are read back from files under PoseDir, or by looking for a HandPoseItem
 * on the spawned item.
 */
using System.IO;
using System.Linq;
using GT3PoseKit;
using JerryGloves;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GeoTests
    {
        /// <summary>
        /// True when the first spawned item with this ID carries a HandPoseItem anywhere below it,
        /// inactive objects included; that alone counts as injected.
        /// </summary>
        static bool Injected(Host h, string id)
        {
            return h.Scene.Items.First(i => i.ObjectWrapper.ItemID == id).GetComponentInChildren<HandPoseItem>(true) != null;
        }

        static string Set(string id)
        {
            // Only the quoted ID "G17" is replaced, so the display name Glock 17 stays and only
            // the covered item changes; for example, Set("G18") gives a Glock 17 set that covers
            // G18.
            return StartTests.G17Set.Replace("\"G17\"", "\"" + id + "\"").Replace("JOINTS", StartTests.Joints(0f));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AutoCopyGivesTheLookAlikeTheHandgunsPosesOnlyWhenOn(bool on)
        {
            // bool.ToString gives True or False, lowered here to the config's true or false. Only
            // a G17 set exists, and G18 is grabbed.
            using (Host h = new Host("[Auto copy]\nInGameFallback = " + on.ToString().ToLowerInvariant() + "\n"))
            {
                h.WritePoseFile("g17.json", Set("G17"));
                h.Start();
                h.Run("grab R G18");
                h.Run("frames 2");
                Assert.Equal(on, Injected(h, "G18"));
            }
        }

        // The scale MinimumSimilarity's text gives: number variants at 0.9, a short suffix from 0.85 to under 0.9,
        // unrelated names low.
        [Theory]
        [InlineData("G18", "0.9", true)]
        [InlineData("G17L", "0.9", false)]
        [InlineData("G17L", "0.85", true)]
        [InlineData("M870", "0.5", false)]
        public void AutoCopyScoresNamesOnTheConfiguredScale(string setFor, string minimum, bool copied)
        {
            using (Host h = new Host("[Auto copy]\nInGameFallback = true\nMinimumSimilarity = " + minimum + "\n"))
            {
                h.WritePoseFile("set.json", Set(setFor));
                h.Start();
                // The set covers only setFor and G17 is the item grabbed, so G17 gets poses only
                // when the auto copy scores it against setFor at or above the minimum.
                h.Run("grab R G17");
                h.Run("frames 2");
                Assert.Equal(copied, Injected(h, "G17"));
            }
        }

        [Fact]
        public void CaptureWritesJointsRigAndGeometryAndMarksThePump()
        {
            using (Host h = new Host().Start())
            {
                string dir = Path.Combine(h.PoseDir, "captures");
                h.Run("grab R G17");
                // F6 writes the right hand's capture into captures/ under a name starting G17_R_;
                // Single asserts that exactly one such file exists.
                h.Run("key F6");
                CaptureData cap = JsonUtility.FromJson<CaptureData>(File.ReadAllText(Directory.GetFiles(dir, "G17_R_*.json").Single()));
                Assert.Equal(15, cap.joints.Length);
                Assert.Equal("R", cap.rig.side);
                // The G17's geometry holds one box primitive, the Frame and Slide meshes in that
                // order, and one part of type HandgunSlide; it isn't a pump.
                Assert.Equal("box", cap.geo.prims.Single().kind);
                Assert.Equal(new[] { "Frame", "Slide" }, cap.geo.meshes.Select(m => m.name));
                Assert.Equal("HandgunSlide", cap.geo.parts.Single().type);
                Assert.False(cap.isPump);

                h.Run("grab L M870 pump");
                // F5 captures the left hand, which holds the M870 by its pump. The capture is
                // marked as a pump, its part transform sits at z 0.35 (to 3 places), and the
                // geometry records the Pump path and a capsule with dir 2.
                h.Run("key F5");
                cap = JsonUtility.FromJson<CaptureData>(File.ReadAllText(Directory.GetFiles(dir, "M870_L_*.json").Single()));
                Assert.True(cap.isPump);
                Assert.Equal(0.35f, cap.partXf.p[2], 3);
                Assert.Equal("Pump", cap.geo.pump.path);
                Assert.Equal("capsule", cap.geo.prims.Single().kind);
                Assert.Equal(2, cap.geo.prims.Single().dir);
            }
        }

        // Meshes it cannot read, or has no room for under MaxMeshVertices, become boxes of the mesh's bounds.
        [Theory]
        [InlineData("", null, 2, null)]
        [InlineData("MaxMeshVertices = 12\n", null, 1, "Slide")]
        [InlineData("ExportMeshes = false\n", null, 0, "Frame")]
        [InlineData("", "Frame", 1, "Frame")]
        public void ExportHeldModelWritesMeshesAndBoxes(string settings, string unreadable, int meshes, string firstBox)
        {
            using (Host h = new Host("[Capture]\n" + settings).Start())
            {
                Transform gun = h.Scene.Items.First(i => i.ObjectWrapper.ItemID == "G17").transform;
                // Marking the shared mesh unreadable before the grab is what makes that mesh get
                // boxed.
                if (unreadable != null) gun.Find(unreadable).GetComponent<MeshFilter>().sharedMesh.isReadable = false;
                h.Run("grab R G17");
                h.Run("key F9");
                // F9 exports the held model to models/G17.json under PoseDir.
                ModelData model = JsonUtility.FromJson<ModelData>(File.ReadAllText(Path.Combine(h.PoseDir, "models", "G17.json")));
                Assert.Equal(meshes, model.readableMeshes);
                // The G17 has two meshes, each either exported or boxed. With MaxMeshVertices =
                // 12, Slide doesn't fit and is boxed; with ExportMeshes off, both are boxed, Frame
                // first.
                Assert.Equal(2 - meshes, model.boxedMeshes);
                Assert.Equal(meshes, model.geo.meshes.Length);
                // The item's own box collider comes first, then one box per boxed mesh.
                Assert.Equal(1 + model.boxedMeshes, model.geo.prims.Length);
                if (firstBox == null) return;
                GeoPrim box = model.geo.prims[1];
                Assert.Equal(firstBox, box.name);
                // The box height tells the two apart: 0.12 for Frame and 0.03 for Slide, to 4
                // places.
                Assert.Equal(firstBox == "Frame" ? 0.12f : 0.03f, box.size[1], 4);
            }
        }
    }
}
