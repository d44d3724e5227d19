/*
 * Checks which HandPoseItem gets injected onto held items and what the gloves show for it: gun,
 * part, pump, support grip, magazine, release actions, palmed magazines, the ghost hand and
 * freeze. P, Set and MagSet assemble pose-set JSON whose joints come from StartTests.Joints, so
 * each pose is tagged by the x of its finger 0. X reads that x back from an injected pose, and
 * OnPose compares the glove's fingers with a pose's fingers. Each test writes files, starts the
 * host, drives it with Run, direct game calls and static flags on other mods' types, and then
 * checks the poses after a set number of frames.
 */
using System.Linq;
using FistVR;
using GT3PoseKit;
using JerryGloves;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class InHandTests
    {
        /// <summary>
        /// Builds one slot's pose. The x ends up as finger 0's local x; the pump check in the first
        /// test traces it to (x, 0.02, 0.05).
        /// </summary>
        static string P(string slot, float x)
        {
            return "{\"slot\":\"" + slot + "\",\"joints\":[" + StartTests.Joints(x) + "]}";
        }

        static string Set(string name, string ids, string poses, string extra = "")
        {
            // ids is spliced raw into itemIds, so callers pass already-quoted strings, or an empty
            // string for an empty list. extra goes right after the poses array and must begin with
            // a comma.
            return "{\"format\":\"gt3poses\",\"version\":1,\"name\":\"" + name + "\",\"match\":{\"itemIds\":[" + ids + "]},\"jointCount\":15,"
                + "\"poses\":[" + poses + "]" + extra + "}";
        }

        static FVRPhysicalObject Item(Host h, string id)
        {
            // Takes the first scene item with that id and throws if there is none.
            return h.Scene.Items.First(i => i.ObjectWrapper.ItemID == id);
        }

        // The injected hand-pose item directly under t, or null.
        static HandPoseItem Hpi(Transform t, string name = "GT3PoseKit_HandPoseItem")
        {
            Transform c = t.Find(name);
            return c != null ? c.GetComponent<HandPoseItem>() : null;
        }

        static float X(HandPose p, int i = 0)
        {
            // Reads the pose's own finger target. That target moves while the pose blends, so the
            // value shows how far a blend has gone.
            return p.Fingers[i].transform.localPosition.x;
        }

        // Each glove finger stands where the pose's finger target is.
        static void OnPose(Host h, bool left, HandPose p)
        {
            // Gloves[0] is the left glove and Gloves[1] the right. The loop runs over the glove's
            // fingers, so the pose needs at least as many.
            GameObject[] f = h.Scene.Gloves[left ? 0 : 1].Fingers;
            for (int i = 0; i < f.Length; i++)
                Assert.True(Vector3.Distance(f[i].transform.position, p.Fingers[i].transform.position) < 1e-4f, "finger " + i);
        }

        // The magazine in the left hand, palm on it, as a player picks it up.
        static FVRFireArmMagazine GrabMag(Host h)
        {
            // Putting the magazine on the hand's position and rotation first leaves no offset
            // between palm and magazine when it is grabbed.
            FVRFireArmMagazine mag = (FVRFireArmMagazine)Item(h, "MagGlock17");
            mag.transform.position = h.Scene.Hand(true).transform.position;
            mag.transform.rotation = h.Scene.Hand(true).transform.rotation;
            h.Run("grab L MagGlock17");
            // Two frames let the pose set be chosen and injected before the caller looks for it.
            h.Run("frames 2");
            return mag;
        }

        static string MagSet(string gun, string magazine)
        {
            // The gun name doubles as its item id, and the gun set has only IdleR. The magazine
            // block matches MagGlock17 and appends the caller's poses or other fields.
            return Set(gun, "\"" + gun + "\"", P("IdleR", 0.1f), ",\"magazine\":{\"itemIds\":[\"MagGlock17\"]," + magazine + "}");
        }

        [Fact]
        public void GrabInjectsGunPartPumpSupportAndMagazinePosesAndRescanInjectsAgain()
        {
            using (Host h = new Host())
            {
                // The G17 set has a trigger, a grab position and a part of type HandgunSlide.
                // Although the part's path reads Other, its IdleL is later read on the Slide
                // child.
                h.WritePoseFile("g17.json", Set("Glock 17", "\"G17\"", P("IdleR", 0.1f) + "," + P("ForeL", 0.3f) + "," + P("FireStartR", 0.4f) + "," + P("FireEndR", 0.5f),
                    ",\"hasTrigger\":true,\"useGrabPos\":true,\"grabPos\":{\"p\":[0,0.01,0.02],\"r\":[0,0,0,1]},"
                    + "\"parts\":[{\"path\":\"Other\",\"type\":\"HandgunSlide\",\"poses\":[" + P("IdleL", 0.8f) + "]}]"));
                h.WritePoseFile("m870.json", Set("M870", "\"M870\"", P("IdleR", 0.15f), ",\"pump\":{\"poses\":[" + P("IdleL", 0.25f) + "]}"));
                // A match-all set with magazine poses for the Pistol9mm type, plus a variant for
                // MagGlock17 that gives only IdleL.
                h.WritePoseFile("mag.json", "{\"format\":\"gt3poses\",\"name\":\"Mags\",\"match\":{},\"magazine\":{\"magazineTypes\":[\"Pistol9mm\"],\"poses\":["
                    + P("IdleL", 0.9f) + "," + P("IdleR", 0.91f) + "],\"variants\":[{\"itemIds\":[\"MagGlock17\"],\"poses\":[" + P("IdleL", 0.95f) + "]}]}}");
                h.Start();
                FVRPhysicalObject g17 = Item(h, "G17"), m870 = Item(h, "M870");
                h.Run("grab R G17");
                // Grabs the shotgun by its pump with the left hand.
                h.Run("grab L M870 pump");
                h.Run("frames 2");

                HandPoseItem gun = Hpi(g17.transform);
                // Each slot keeps its own pose: IdleR 0.1, ForeL 0.3 and FireEndR 0.5. The grab
                // position lands as grabpos's local offset.
                Assert.Equal(0.1f, X(gun.IdleR), 4);
                Assert.Equal(0.3f, X(gun.ForeL), 4);
                Assert.Equal(0.5f, X(gun.FireEndR), 4);
                Assert.True(gun.hasTrigger);
                Assert.Equal(new Vector3(0f, 0.01f, 0.02f), gun.grabpos.transform.localPosition);
                Assert.Equal(0.8f, X(Hpi(g17.transform.Find("Slide")).IdleL), 4);
                // The support grip is a separate injected item whose IdleL comes from the gun's
                // ForeL, 0.3.
                HandPoseItem support = Hpi(g17.transform, "GT3PoseKit_SupportGrip");
                Assert.Equal(0.3f, X(support.IdleL), 4);
                OnPose(h, false, gun.IdleR);
                // Held by its pump, the shotgun shows the pump's poses on the pump.
                HandPoseItem pump = Hpi(m870.transform.Find("Pump"));
                Assert.Equal(0.25f, X(pump.IdleL), 4);
                OnPose(h, true, pump.IdleL);

                h.Run("release L");
                HandPoseItem magHpi = Hpi(GrabMag(h).transform);
                // The variant wins where it has a slot (IdleL 0.95), and the type-wide poses fill
                // the rest (IdleR 0.91).
                Assert.Equal(0.95f, X(magHpi.IdleL), 4);
                Assert.Equal(0.91f, X(magHpi.IdleR), 4);
                OnPose(h, true, magHpi.IdleL);

                // Rescan: new files, and the shotgun's Foregrip poses now serve its pump.
                h.WritePoseFile("g17.json", Set("Glock 17", "\"G17\"", P("IdleR", 0.6f)));
                h.WritePoseFile("m870.json", Set("M870", "\"M870\"", P("ForeL", 0.35f)));
                h.Run("key F7");
                h.Run("frames 2");
                // The new G17 file has only IdleR, so Single shows the rescan removed the old
                // slide, support-grip and item poses rather than adding beside them.
                Assert.Single(g17.GetComponentsInChildren<HandPoseItem>(true));
                Assert.Equal(0.6f, X(Hpi(g17.transform).IdleR), 4);
                OnPose(h, false, Hpi(g17.transform).IdleR);
                h.Run("release L");
                // Grabbing the pump again after the rescan picks up the new set.
                h.Run("grab L M870 pump");
                h.Run("frames 2");
                HandPose onPump = Hpi(m870.transform.Find("Pump")).IdleL;
                // Finger 0 of ForeL 0.35 sits at (0.35, 0.02, 0.05) in the shotgun's own space,
                // not the pump's.
                Assert.True(Vector3.Distance(m870.transform.TransformPoint(new Vector3(0.35f, 0.02f, 0.05f)), onPump.Fingers[0].transform.position) < 1e-4f);
            }
        }

        [Fact]
        public void MagazineTakesTheSetOfTheGunInTheOtherHandThenOfTheGunItWasLastIn()
        {
            using (Host h = new Host())
            {
                h.WritePoseFile("g17.json", MagSet("G17", "\"poses\":[" + P("IdleL", 0.2f) + "]"));
                h.WritePoseFile("g18.json", MagSet("G18", "\"poses\":[" + P("IdleL", 0.4f) + "]"));
                h.Start();
                FVRFireArm g17 = (FVRFireArm)Item(h, "G17");
                FVRFireArmMagazine mag = (FVRFireArmMagazine)Item(h, "MagGlock17");
                h.Run("grab R G17");
                // Loading the magazine and running frames records G17 as the gun it was last in.
                mag.Load(g17);
                h.Run("frames 2");
                h.Run("release R");
                h.Run("grab R G18");
                // The magazine is ejected while G18 is in the right hand.
                g17.EjectMag();
                GrabMag(h);
                // With G18 in the other hand, the magazine takes G18's IdleL, 0.4.
                Assert.Equal(0.4f, X(Hpi(mag.transform).IdleL), 4);
                // With the other hand empty, the gun it was last in beats the gun held last.
                h.Run("release R");
                // One frame is enough for a held magazine's set to be chosen again.
                h.Run("frames 1");
                Assert.Equal(0.2f, X(Hpi(mag.transform).IdleL), 4);
                OnPose(h, true, Hpi(mag.transform).IdleL);
            }
        }

        [Fact]
        public void MagReleaseSlideReleaseAndBoltReleasePlayTheirPoseAndBlendBack()
        {
            string poses = P("IdleR", 0.1f) + "," + P("MagReleaseR", 0.6f) + "," + P("SlideReleaseR", 0.7f);
            using (Host h = new Host())
            {
                h.WritePoseFile("g17.json", Set("Glock 17", "\"G17\"", poses));
                // The rifle set has no item ids; the Replace swaps the empty itemIds list for an
                // objectNames match on Rifle.
                h.WritePoseFile("rifle.json", Set("Rifle", "", poses).Replace("\"itemIds\":[]", "\"objectNames\":[\"Rifle\"]"));
                h.Start();
                Handgun g17 = (Handgun)Item(h, "G17");
                h.Run("grab R G17");
                ((FVRFireArmMagazine)Item(h, "MagGlock17")).Load(g17);
                h.Run("frames 2");
                // The IdleR pose object itself is watched, because its finger target moves as
                // release poses blend in and out.
                HandPose idle = Hpi(g17.transform).IdleR;
                g17.EjectMag();
                // Ejecting plays MagReleaseR. By frame 3 it is partway, by frame 18 it sits at
                // 0.6, at frame 38 it is partway back, and by frame 48 it is at 0.1 again.
                h.Run("frames 3");
                Assert.InRange(X(idle), 0.11f, 0.59f);
                h.Run("frames 15");
                Assert.Equal(0.6f, X(idle), 4);
                OnPose(h, false, idle);
                h.Run("frames 20");
                Assert.InRange(X(idle), 0.11f, 0.59f);
                h.Run("frames 10");
                Assert.Equal(0.1f, X(idle), 4);

                // A slide dropped from outside the gun's own update is no release.
                g17.IsSlideLockUp = true;
                g17.DropSlideRelease();
                h.Run("frames 10");
                Assert.Equal(0.1f, X(idle), 4);
                g17.IsSlideLockUp = true;
                // With the slide locked, the flag lets the gun's own update drop the slide. That
                // does play SlideReleaseR, reaching 0.7 within 12 frames and idle again within 40
                // more.
                g17.SlideReleasePressed = true;
                h.Run("frames 12");
                Assert.Equal(0.7f, X(idle), 4);
                h.Run("frames 40");
                Assert.Equal(0.1f, X(idle), 4);

                h.Run("release R");
                // A rifle built while running, matched by its object name, with its bolt as a
                // child.
                ClosedBoltWeapon rifle = new GameObject("Rifle").AddComponent<ClosedBoltWeapon>();
                new GameObject("Bolt").AddComponent<ClosedBolt>().transform.SetParent(rifle.transform, false);
                rifle.BeginInteraction(h.Scene.Hand(false));
                h.Run("frames 2");
                rifle.Bolt.LockBolt();
                // The set has no bolt-release slot, and releasing the locked bolt shows
                // SlideReleaseR's 0.7 on the rifle.
                rifle.BoltReleasePressed = true;
                h.Run("frames 12");
                Assert.Equal(0.7f, X(Hpi(rifle.transform).IdleR), 4);
            }
        }

        [Fact]
        public void HeldMagazineBlendsToRetainWhenPalmedAndToInsertWhenRailedOrGuidedWithTheHandLatched()
        {
            // Guides is static, so it is cleared first to keep any guide from elsewhere off this
            // magazine.
            Kickback.Reload.GuidedInsert.Guides.Clear();
            using (Host h = new Host())
            {
                h.WritePoseFile("g17.json", MagSet("G17", "\"poses\":[" + P("IdleL", 0.2f) + "," + P("RetainL", 0.5f) + "," + P("InsertL", 1f) + "]"));
                h.Start();
                FVRFireArmMagazine mag = GrabMag(h);
                HandPoseItem hpi = Hpi(mag.transform);
                FVRFireArmMagazine other = (FVRFireArmMagazine)h.Scene.Spawn("MagGlock17");
                // Parenting a second magazine onto the held one palms it.
                other.SetMagParent(mag);
                h.Run("frames 4");
                // The pose is partway after 4 frames, at RetainL 0.5 by 10, and back to IdleL 0.2
                // within 10 once the second magazine is unparented.
                Assert.InRange(X(hpi.IdleL), 0.21f, 0.49f);
                h.Run("frames 6");
                Assert.Equal(0.5f, X(hpi.IdleL), 4);
                other.SetMagParent(null);
                h.Run("frames 10");
                Assert.Equal(0.2f, X(hpi.IdleL), 4);

                // Both the accepted railed magazine and the non-physical-for-load flag are set for
                // the railed case.
                NGA.SixFingerReload.acceptedRailedMag = mag;
                mag.IsNonPhysForLoad = true;
                h.Run("frames 10");
                Assert.Equal(1f, X(hpi.IdleL), 4);
                // The magazine's visual slides into the magwell and the hand goes with it.
                mag.Viz.localPosition = new Vector3(0f, 0.05f, 0f);
                h.Run("frames 1");
                // The hand-pose item follows the magazine's visual in world space.
                Assert.True(Vector3.Distance(mag.Viz.position, hpi.transform.position) < 1e-4f);
                OnPose(h, true, hpi.IdleL);
                NGA.SixFingerReload.acceptedRailedMag = null;
                mag.IsNonPhysForLoad = false;
                mag.Viz.localPosition = Vector3.zero;
                h.Run("frames 10");
                // With the rail state undone and the visual back in place, the item returns to
                // local zero.
                Assert.Equal(Vector3.zero, hpi.transform.localPosition);

                // A guide with W 0.5 blends halfway from IdleL to InsertL: 0.2 + 0.5 × (1 − 0.2) =
                // 0.6. The guide is cleared before the check, which reads the pose as it stood
                // after the frames.
                Kickback.Reload.GuidedInsert.Guides[mag] = new Kickback.Reload.GuidedInsert.Guide { W = 0.5 };
                h.Run("frames 10");
                Kickback.Reload.GuidedInsert.Guides.Clear();
                Assert.Equal(0.6f, X(hpi.IdleL), 4);
            }
        }

        [Fact]
        public void PalmedPoseMovesAndTurnsThePivotLockedMagazine()
        {
            using (Host h = new Host())
            {
                // The left palmed entry offsets 0.1 along z and turns 90 degrees about y.
                h.WritePoseFile("g17.json", MagSet("G17", "\"poses\":[" + P("IdleL", 0.2f) + "],\"palmed\":[{\"side\":\"L\",\"p\":[0,0,0.1],\"e\":[0,90,0]}]"));
                h.Start();
                // A 30 degree yaw on the hand keeps the magazine off the world axes, so the
                // offsets must be applied in the magazine's frame.
                h.Scene.Hand(true).transform.rotation = Quaternion.Euler(0f, 30f, 0f);
                FVRFireArmMagazine mag = GrabMag(h);
                FVRFireArmMagazine other = (FVRFireArmMagazine)h.Scene.Spawn("MagGlock17");
                other.SetMagParent(mag);
                h.Run("frames 2");
                Quaternion r = mag.transform.rotation;
                // The expected spot is the palmed p with the magazine's width added to x, rotated
                // by the held magazine's rotation.
                Vector3 want = mag.transform.position + r * new Vector3(mag.GetMagWidth(), 0f, 0.1f);
                // An absolute dot near one accepts both q and −q, which are the same rotation.
                Assert.True(Mathf.Abs(Quaternion.Dot(r * Quaternion.Euler(0f, 90f, 0f), other.PivotLockRot)) > 0.99999f);
                Assert.True(Vector3.Distance(want, other.transform.position) < 1e-4f);
                // More physics steps than the game sets the lock afresh: the offset is not added again.
                other.FU();
                other.FU();
                Assert.True(Vector3.Distance(want, other.transform.position) < 1e-4f);
            }
        }

        [Fact]
        public void GhostShowsTheSlotOnTheNearestGunAndFreezeHoldsItWhileNobodyHoldsIt()
        {
            // The config colours the right ghost red at half opacity, which shows up in the
            // material's _Color.
            using (Host h = new Host("[Ghost hands]\nColourRight = #FF0000\nOpacity = 0.5\n").Start())
            {
                // The ghost request carries its own pose set inline and targets the gun with slot
                // IdleR.
                Bridge(h, "/ghost", "{\"format\":\"gt3ghost\",\"target\":\"gun\",\"slot\":\"IdleR\",\"set\":" + Set("Glock 17", "\"G17\"", P("IdleR", 0.1f)) + "}");
                Bridge(h, "/freeze", "{\"format\":\"gt3freeze\",\"on\":true}");
                h.Run("frames 2");
                FVRPhysicalObject g17 = Item(h, "G17");
                Transform ghost = g17.transform.Find("GT3PoseKit_GhostHand");
                Assert.True(ghost.gameObject.activeSelf);
                Assert.Equal(new Color(1f, 0f, 0f, 0.5f), ghost.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color"));
                Rigidbody rb = g17.GetComponent<Rigidbody>();
                // Freeze makes the unheld gun kinematic without gravity. A grab restores physics,
                // a release freezes it again, and turning freeze off restores physics at once.
                Assert.True(rb.isKinematic && !rb.useGravity);
                h.Run("grab R G17");
                Assert.True(!rb.isKinematic && rb.useGravity);
                h.Run("release R");
                Assert.True(rb.isKinematic);
                Bridge(h, "/freeze", "{\"format\":\"gt3freeze\",\"on\":false}");
                Assert.True(!rb.isKinematic && rb.useGravity);
            }
        }

        // POST /ghost and /freeze to the editor bridge.
        static string Bridge(Host h, string route, string body)
        {
            // Blocks on the response and returns its body, which these tests do not read.
            return h.Http(System.Net.Http.HttpMethod.Post, route, body).Content.ReadAsStringAsync().Result;
        }
    }
}
