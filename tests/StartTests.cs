/*
 * Checks plugin startup and pose injection on a Host. The first test starts with no files and
 * inspects the config sections, the pose subfolders, the wrist menu buttons and how the bridge
 * answers a request. The second writes a G17 pose set before Start and confirms it is attached to
 * the gun once the right hand grabs it. G17Set and Joints are shared with RepoTests to build pose
 * set JSON.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using JerryGloves;
using Sodalite.Api;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        /// <summary>
        /// JOINTS is a placeholder for the output of Joints. A jointCount of 15 matches the 15
        /// joints Joints emits.
        /// </summary>
        internal const string G17Set = "{\"format\":\"gt3poses\",\"version\":1,\"name\":\"Glock 17\",\"match\":{\"itemIds\":[\"G17\"]},\"jointCount\":15,"
            + "\"poses\":[{\"slot\":\"IdleR\",\"joints\":[JOINTS]}]}";

        internal static string Joints(float x)
        {
            // Each joint's x position is x + 0.01·i, formatted with the invariant culture so the
            // JSON uses a dot. For x = 0, joint 0 gets p [0,0.02,0.05], and every joint gets the
            // identity rotation [0,0,0,1].
            return string.Join(",", Enumerable.Range(0, 15).Select(i => "{\"p\":[" + (x + 0.01f * i).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",0.02,0.05],\"r\":[0,0,0,1]}"));
        }

        [Fact]
        public void StartWritesConfigAndFoldersRegistersButtonsAndGuardsTheBridge()
        {
            using (Host h = new Host().Start())
            {
                string cfg = File.ReadAllText(h.ConfigFile);
                foreach (string section in new[] { "[Keys]", "[Capture]", "[Editor bridge]", "[Auto copy]", "[Ghost hands]", "[Support grip]" })
                    Assert.Contains(section, cfg);
                Assert.Contains("Port = " + h.Port, cfg);
                Assert.True(Directory.Exists(Path.Combine(h.PoseDir, "captures")));
                Assert.True(Directory.Exists(Path.Combine(h.PoseDir, "models")));
                Assert.True(File.Exists(Path.Combine(h.PoseDir, "skins", "README.txt")));
                // 11 is the number of wrist menu buttons the plugin is expected to register at
                // start.
                Assert.Equal(11, WristMenuAPI.Buttons.Count);
                // A request made with the last argument false is answered with 403 Forbidden.
                Assert.Equal(HttpStatusCode.Forbidden, h.Http(HttpMethod.Get, "/status", null, false).StatusCode);
            }
        }

        [Fact]
        public void PoseFileLoadedAtStartIsInjectedWhenTheHandGrabsTheGun()
        {
            using (Host h = new Host())
            {
                h.WritePoseFile("g17.json", G17Set.Replace("JOINTS", Joints(0f)));
                h.Start();
                h.Run("grab R G17");
                h.Run("frames 2");
                HandPoseItem hpi = h.Scene.Items.First(i => i.ObjectWrapper.ItemID == "G17").GetComponentInChildren<HandPoseItem>(true);
                Assert.NotNull(hpi);
                // The injected component is identified by its GameObject name, and IdleR holds one
                // entry per joint in the file.
                Assert.Equal("GT3PoseKit_HandPoseItem", hpi.gameObject.name);
                Assert.NotNull(hpi.IdleR);
                Assert.Equal(15, hpi.IdleR.Fingers.Length);
            }
        }
    }
}
