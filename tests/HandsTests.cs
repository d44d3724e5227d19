/*
 * Drives the glove posing through a scripted host. Each test writes pose files as JSON, starts the
 * host, then steps input, hand movement and frames with Run commands and checks where the glove
 * fingers end up. J and MagSet build the pose JSON. Shows maps that JSON through a transform and
 * checks all fifteen fingers against it, and Locked reads the glove's private lockedHpi field by
 * reflection. Gloves[0] is the left glove and Gloves[1] the right, while Hand(true) is the left
 * hand. Every test writes its pose files before calling Start and runs commands only after it.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using FistVR;
using HarmonyLib;
using JerryGloves;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HandsTests
    {
        /// <summary>
        /// JOINTS and INSERT are plain placeholders inside the joints arrays, and both must be
        /// replaced before the text is valid JSON. The match is empty and the poses sit under
        /// magazine, tied to the MagGlock17 item id.
        /// </summary>
        const string MagSet = "{\"format\":\"gt3poses\",\"version\":1,\"name\":\"Glock mag\",\"match\":{},\"jointCount\":15,\"magazine\":{\"itemIds\":[\"MagGlock17\"],"
            + "\"poses\":[{\"slot\":\"IdleL\",\"joints\":[" + "JOINTS" + "]},{\"slot\":\"InsertL\",\"joints\":[INSERT]}]}}";

        // 15 joints, joint i at (x + 0.01 i, y, z), unturned.
        static string J(float x, float y, float z)
        {
            // The invariant culture makes the numbers always print with a dot; under a
            // comma-decimal culture 0.01 would print as 0,01 and split the JSON array. Doubled
            // braces are literal braces. Example: J(0, 0.03, 0.06) gives joint 2 at p
            // [0.02,0.03,0.06] with the identity rotation [0,0,0,1].
            return string.Join(",", Enumerable.Range(0, 15).Select(i => string.Format(CultureInfo.InvariantCulture,
                "{{\"p\":[{0},{1},{2}],\"r\":[0,0,0,1]}}", x + 0.01f * i, y, z)));
        }

        // Whether every finger of the glove stands where those joints put it in frame's space.
        static bool Shows(HandsPoseSystem g, Transform frame, float x, float y, float z)
        {
            // Returns false at the first finger more than 0.1 mm from its target. A glove midway
            // between two poses therefore fails for both, which the pointing test relies on.
            for (int i = 0; i < 15; i++)
                if (Vector3.Distance(g.Fingers[i].transform.position, frame.TransformPoint(new Vector3(x + 0.01f * i, y, z))) > 1e-4f) return false;
            return true;
        }

        /// <summary>
        /// Returned as object so that Assert.Same and Assert.Null compare the exact HandPoseItem
        /// the glove is locked to.
        /// </summary>
        static object Locked(HandsPoseSystem g) { return AccessTools.Field(typeof(HandsPoseSystem), "lockedHpi").GetValue(g); }

        [Fact]
        public void EmptyHandShowsItsGestureAfterTheBlendAndGlovesTan3sIdleOnceTurnedOff()
        {
            using (Host h = new Host())
            {
                // Only IdleR and PointR are given, so the right glove, Gloves[1], is the one under
                // test.
                h.WritePoseFile("empty-hand.json", "{\"format\":\"gt3empty\",\"version\":1,\"poses\":[{\"slot\":\"IdleR\",\"joints\":[" + J(0f, 0.03f, 0.06f)
                    + "]},{\"slot\":\"PointR\",\"joints\":[" + J(0f, 0f, 0.12f) + "]}]}");
                h.Start();
                HandsPoseSystem g = h.Scene.Gloves[1];
                // Captured straight after Start, before any frame runs.
                Vector3 own = g.idlePose.Fingers[0].transform.position;
                h.Run("frames 2");
                // Two frames are enough for the idle pose to show, placed in the idlePose
                // transform's space.
                Assert.True(Shows(g, g.idlePose.transform, 0f, 0.03f, 0.06f));
                // Gripping with the thumb down and no trigger is pointing; the fingers are on their way there.
                h.Run("input R GripPressed 1 TouchpadTouched 1");
                Assert.False(Shows(g, g.idlePose.transform, 0f, 0f, 0.12f));
                Assert.False(Shows(g, g.idlePose.transform, 0f, 0.03f, 0.06f));
                // By eight more frames the blend to the pointing pose has finished.
                h.Run("frames 8");
                Assert.True(Shows(g, g.idlePose.transform, 0f, 0f, 0.12f));
                // Bind hands back the plugin's existing Empty hand entry, so setting its Value
                // switches the feature off while running.
                h.Scene.Plugin.Config.Bind("Empty hand", "Enabled", true, "").Value = false;
                h.Run("frames 1");
                // One frame later the finger has moved over a centimetre from the captured spot
                // and sits at the GlovesTan3 idle local position. The left glove's counterpart
                // elsewhere is the same with x mirrored to 0.02.
                Assert.True(Vector3.Distance(own, g.Fingers[0].transform.position) > 0.01f);
                Assert.Equal(new Vector3(-0.02f, 0.035f, 0.03f), g.Fingers[0].transform.localPosition);
            }
        }

        [Fact]
        public void SupportHandShowsTheForegripPoseWhileSteadyingInRangeAndLetsGoPastIt()
        {
            using (Host h = new Host())
            {
                // The Replace splices a second pose into the set. J fills the first pose's joints,
                // the inserted text closes that pose and opens ForeL, and the template's own
                // closing brackets end ForeL's joints.
                h.WritePoseFile("g17.json", StartTests.G17Set.Replace("JOINTS", J(0f, 0.02f, 0.05f)
                    + "]},{\"slot\":\"ForeL\",\"joints\":[" + J(-0.05f, -0.02f, 0.03f)));
                h.Start();
                // The right hand holds the gun, while the left grips and moves close to it to
                // steady it.
                h.Run("grab R G17");
                h.Run("input L GripPressed 1");
                h.Run("move L 0.15 1.2 0.3");
                FVRPhysicalObject gun = h.Scene.Hand(false).CurrentInteractable as FVRPhysicalObject;
                // Single fails if no support grip, or more than one, was injected; inactive
                // children are searched too.
                HandPoseItem support = gun.GetComponentsInChildren<HandPoseItem>(true).Single(x => x.name == "GT3PoseKit_SupportGrip");
                HandsPoseSystem g = h.Scene.Gloves[0];
                // Held frame after frame, not dropped and taken again.
                for (int i = 0; i < 30; i++)
                {
                    h.Run("frames 1");
                    Assert.Same(support, Locked(g));
                    // ForeL is placed in the gun's own space, not the hand's.
                    Assert.True(Shows(g, gun.transform, -0.05f, -0.02f, 0.03f));
                }
                // 9 cm apart is past the 8 cm range but within the 10 cm it lets go at.
                h.Run("move L 0.11 1.2 0.3");
                Assert.Same(support, Locked(g));
                // Six centimetres further along x takes the hand past the 10 cm let-go distance.
                // After one frame the lock is cleared and the left glove is back at its rest local
                // position, (0.02, 0.035, 0.03).
                h.Run("move L 0.05 1.2 0.3");
                h.Run("frames 1");
                Assert.Null(Locked(g));
                Assert.Equal(new Vector3(0.02f, 0.035f, 0.03f), g.Fingers[0].transform.localPosition);
            }
        }

        [Fact]
        public void SeatedRailedMagazineHoldsTheHandInTheInsertPoseUntilTheGripIsReleased()
        {
            // 6FingerReload is installed: the loader has it loaded before the plug-in starts.
            NGA.SixFingerReload.acceptedRailedMag = null;
            // The railed-magazine slot above is static, so it is cleared before the host starts; a
            // magazine left there by another test would otherwise count as railed.
            using (Host h = new Host())
            {
                // Idle and insert poses differ in height (0.02 and 0.04 in y), so Shows can tell
                // them apart.
                h.WritePoseFile("mag.json", MagSet.Replace("JOINTS", J(0f, 0.02f, 0.05f)).Replace("INSERT", J(0f, 0.04f, 0.08f)));
                h.Start();
                h.Run("grab R G17");
                h.Run("grab L MagGlock17");
                FVRFireArmMagazine mag = (FVRFireArmMagazine)h.Scene.Hand(true).CurrentInteractable;
                h.Run("input L GripPressed 1");
                h.Run("move L 0.2 1.08 0.33");
                h.Run("seat L");
                h.Run("frames 30");
                HandsPoseSystem g = h.Scene.Gloves[0];
                // The magazine is now in the gun, and after thirty frames the glove shows InsertL
                // in the magazine's space.
                Assert.NotNull(mag.FireArm);
                Assert.True(Shows(g, mag.transform, 0f, 0.04f, 0.08f));
                // No frames command follows, yet straight after the grip input the glove is back
                // at its rest local position.
                h.Run("input L GripPressed 0");
                Assert.Equal(new Vector3(0.02f, 0.035f, 0.03f), g.Fingers[0].transform.localPosition);
            }
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        public void GrabSnapsOnlyPosedItemsWhileTheOptionIsOn(bool posed, bool option, bool snaps)
        {
            // The config text sets SnapPosedItems under Grab. Pose files are written only in the
            // posed case, so in the unposed case no set matches the magazine.
            using (Host h = new Host("[Grab]\nSnapPosedItems = " + (option ? "true" : "false") + "\n"))
            {
                if (posed) h.WritePoseFile("mag.json", MagSet.Replace("JOINTS", J(0f, 0.02f, 0.05f)).Replace("INSERT", J(0f, 0.04f, 0.08f)));
                h.Start();
                FVRPhysicalObject mag = h.Scene.Items.First(i => i.ObjectWrapper.ItemID == "MagGlock17");
                // Captured before the grab; without a snap the magazine stays exactly here.
                Vector3 at = mag.transform.position;
                h.Run("grab L MagGlock17");
                h.Run("frames 3");
                // This is exact Vector3 equality. A snap puts the magazine on the left hand's
                // position; otherwise it has not moved. Only a posed item with the option on
                // snaps.
                Assert.Equal(snaps ? h.Scene.Hand(true).transform.position : at, mag.transform.position);
            }
        }

        [Fact]
        public void GloveStartingBeforeThePlayerIsThereIsReportedByTheSpawnGuard()
        {
            // Start returns the host, so a test that needs no pose files can start it in the using
            // line.
            using (Host h = new Host().Start())
            {
                // With no movement manager, the glove added next starts without a player there,
                // which the spawn guard reports in the BepInEx log after one frame.
                GM.CurrentMovementManager = null;
                new GameObject("GlovesTan3_L").AddComponent<HandsPoseSystem>().isLeft = true;
                h.Run("frames 1");
                Assert.Contains("Glove spawn guard: a GlovesTan3 glove could not start", File.ReadAllText(Path.Combine(h.Game, "BepInEx", "LogOutput.log")));
            }
        }
    }
}
