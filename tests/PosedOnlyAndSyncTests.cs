/*
 * Tests two things: the options that limit game modes to guns with a pose set, and glove poses
 * shared between players through H3MP. Posed starts a host with one option from the Posed weapons
 * only section on or off, plus a pose set for G17 alone, so G17 counts as posed and M870 does not.
 * The game-mode tests give the mode lists and tables, trigger it, and check both the narrowing and
 * that the original lists are back afterwards. The sync test sets H3MP's static host state,
 * captures what the plugin sends, loops a packet back as the other player's and checks the
 * replica, then resets the statics in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using H3MP;
using H3MP.Networking;
using H3MP.Scripts;
using H3MP.Tracking;
using JerryGloves;
using SupplyRaid;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PosedOnlyAndSyncTests
    {
        static Host Posed(string option, bool on = true)
        {
            // Config text for one key in the Posed weapons only section.
            Host h = new Host("[Posed weapons only]\n" + option + " = " + (on ? "true" : "false") + "\n");
            h.WritePoseFile("g17.json", StartTests.G17Set.Replace("JOINTS", StartTests.Joints(0f)));
            return h.Start();
        }

        static VaultFile Vault(string id)
        {
            VaultFile v = new VaultFile();
            // One vault object with one element naming the id.
            v.Objects.Add(new VaultObject { Elements = new List<VaultElement> { new VaultElement { ObjectID = id } } });
            return v;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TakeAndHoldKeepsPosedGunsDuringARunAndPutsTheLoadoutBackAfter(bool on)
        {
            using (Host h = Posed("TakeAndHold", on))
            {
                TNH_CharacterDef ch = new TNH_CharacterDef();
                // loadout is kept so the test can check that this same list object is later back
                // on the character.
                List<FVRObject> loadout = new List<FVRObject> { IM.OD["G17"], IM.OD["M870"] };
                ch.Weapon_Primary.ListOverride = loadout;
                ch.Weapon_Secondary.ListOverride = new List<FVRObject> { IM.OD["M870"] };
                ObjectTableDef guns = new ObjectTableDef();
                guns.VaultFiles.Add(Vault("G17"));
                guns.VaultFiles.Add(Vault("M870"));
                ch.TableDefs.Add(guns);
                TNH_Manager tnh = new GameObject("TNH").AddComponent<TNH_Manager>();
                tnh.SetCharacter(ch);
                h.Run("frames 1");
                if (!on)
                {
                    // Off, the run keeps every gun.
                    Assert.Same(loadout, ch.Weapon_Primary.ListOverride);
                    Assert.Contains(tnh.Tables[0].Objs, o => o.ItemID == "M870");
                    Assert.Equal(2, tnh.Tables[0].VaultFiles.Count);
                    return;
                }
                // With the option on, the primary list keeps only the posed G17.
                Assert.Equal(new[] { "G17" }, ch.Weapon_Primary.ListOverride.Select(o => o.ItemID));
                // A list with no posed gun keeps what it had.
                Assert.Equal(new[] { "M870" }, ch.Weapon_Secondary.ListOverride.Select(o => o.ItemID));
                ObjectTable table = tnh.Tables[0];
                // G18 is absent as well as the unposed M870.
                Assert.DoesNotContain(table.Objs, o => o.ItemID == "M870" || o.ItemID == "G18");
                Assert.Contains(table.Objs, o => o.ItemID == "G17");
                Assert.Single(table.VaultFiles);
                // Deactivating the run's manager puts the original list object back on the
                // character.
                tnh.gameObject.SetActive(false);
                Assert.Same(loadout, ch.Weapon_Primary.ListOverride);
            }
        }

        [Fact]
        public void SupplyRaidSpawnsOnlyPosedGunsAndRestoresTheCategoryEvenWhenTheSpawnThrows()
        {
            using (Host h = Posed("SupplyRaid"))
            {
                SR_ItemCategory cat = new SR_ItemCategory { name = "Pistols" };
                cat.objectGroups.Add(new SR_ItemCategory.ObjectGroup { objectID = new List<string> { "G17" } });
                cat.objectGroups.Add(new SR_ItemCategory.ObjectGroup { objectID = new List<string> { "M870" } });
                // The original groups list is kept so the same object can be expected back after
                // spawning.
                List<SR_ItemCategory.ObjectGroup> groups = cat.objectGroups;
                // Spawned is static and collects each spawned id, so it is emptied before
                // counting.
                SR_Global.Spawned.Clear();
                // Twenty spawns give M870 many chances to appear if the narrowing did not hold.
                for (int i = 0; i < 20; i++) SR_Global.SpawnLoot(new LootTable(), cat);
                Assert.All(SR_Global.Spawned, id => Assert.Equal("G17", id));
                // The category has its original groups list back after the spawns.
                Assert.Same(groups, cat.objectGroups);

                // No groups at all: SpawnLoot itself throws after the loot list was narrowed.
                List<FVRObject> loot = new List<FVRObject> { IM.OD["G17"], IM.OD["M870"] };
                LootTable table = new LootTable { Loot = loot };
                SR_ItemCategory broken = new SR_ItemCategory { name = "Broken", lootTagsEnabled = true, objectGroups = null };
                Assert.Throws<NullReferenceException>(() => SR_Global.SpawnLoot(table, broken));
                // The loot list is put back even though SpawnLoot threw.
                Assert.Same(loot, table.Loot);
            }
        }

        static GameObject Named(string name)
        {
            // FindObjectsOfType returns active objects only, so null means no active object has
            // that name.
            return UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);
        }

        [Fact]
        public void GlovesAreSharedWithAnotherPlayerAndNeverTrackedByH3MP()
        {
            using (Host h = new Host().Start())
            {
                // This side is the host with ID 0; these statics are reset in the finally block.
                Mod.managerObject = new GameObject("H3MP");
                ThreadManager.host = true;
                GameManager.ID = 0;
                PlayerManager other = new GameObject("Player 1").AddComponent<PlayerManager>();
                other.ID = 1;
                other.leftHand = new GameObject("p1 left").transform;
                other.rightHand = new GameObject("p1 right").transform;
                // Player 1's right hand stands away from ours, so the replica's placement is
                // checked against their hand.
                other.rightHand.position = new Vector3(3f, 1f, 0f);
                try
                {
                    GameManager.AddPlayer(other);
                    Mod.OnConnection();
                    // Cleared after connecting so that only what the frames send is counted.
                    Transport.Sent.Clear();
                    h.Run("frames 10");
                    // Each side goes out, as one packet per send, to the other player.
                    List<SentPacket> sent = Transport.Sent.ToList();
                    // At least one packet per glove side, all addressed to player 1.
                    Assert.True(sent.Count >= 2);
                    Assert.All(sent, p => Assert.Equal(1, p.to));

                    // Our right glove's own packet, coming back as player 1's, builds a replica on that player's hand.
                    byte[] right = sent.Select(p => p.bytes).First(b => b[13] == 1);
                    int index = -BitConverter.ToInt32(right, 4) - 2;
                    // The right glove's sent bytes are rebuilt into a packet with the index read
                    // back from them and delivered as if player 1 sent it; Deliver returning true
                    // means it was handled.
                    Packet p1 = new Packet(index);
                    p1.Write(right.Skip(12).ToArray());
                    p1.WriteLength();
                    Assert.True(Transport.Deliver(1, p1.ToArray()));
                    h.Run("frames 2");
                    GameObject replica = Named("GT3PoseKit_RemoteGlove_1R");
                    Assert.NotNull(replica);
                    SkinnedMeshRenderer smr = replica.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    Assert.True(smr.enabled);
                    Transform ownWrist = h.Scene.Gloves[1].Fingers[0].transform.parent;
                    Transform hand = h.Scene.Hand(false).transform;
                    // The expected wrist is its position relative to our right hand, carried onto
                    // player 1's right hand, within a 2 mm tolerance.
                    Vector3 expected = other.rightHand.TransformPoint(hand.InverseTransformPoint(ownWrist.position));
                    Assert.True((smr.bones[0].position - expected).magnitude < 0.002f);

                    // A packet cut short is logged and dropped; leaving removes the replicas.
                    Packet bad = new Packet(index);
                    // Only three payload bytes, far short of a glove packet.
                    bad.Write(new byte[] { right[12], right[13], 1 });
                    bad.WriteLength();
                    Vector3 before = smr.bones[0].position;
                    Transport.Deliver(1, bad.ToArray());
                    h.Run("frames 2");
                    // The replica's bones have not moved.
                    Assert.Equal(before, smr.bones[0].position);
                    Assert.Contains("H3MP glove sync: bad glove packet from 1", System.IO.File.ReadAllText(System.IO.Path.Combine(h.Game, "BepInEx", "LogOutput.log")));
                    GameManager.RemovePlayer(1);
                    h.Run("frames 2");
                    Assert.Null(Named("GT3PoseKit_RemoteGlove_1R"));

                    // H3MP's tracking leaves glove objects alone and still tracks the guns.
                    FVRPhysicalObject gloveItem = h.Scene.Gloves[0].gameObject.AddComponent<FVRPhysicalObject>();
                    // Both objects go through H3MP's tracking, but only the gun gets a
                    // TrackedObject.
                    GameManager.SyncTrackedObjects(gloveItem.transform, true, null);
                    GameManager.SyncTrackedObjects(h.Scene.Items[0].transform, true, null);
                    Assert.Null(gloveItem.GetComponent<TrackedObject>());
                    Assert.NotNull(h.Scene.Items[0].GetComponent<TrackedObject>());
                }
                finally
                {
                    // Runs whatever the outcome, so the player, manager object and host flag do
                    // not carry into other tests.
                    GameManager.RemovePlayer(1);
                    Mod.managerObject = null;
                    ThreadManager.host = false;
                }
            }
        }
    }
}
