// The host's part for the other mods and game modes: a Take and Hold run, a Supply Raid loot spawn and an H3MP
// session with a second player, each started by a typed command.
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using H3MP;
using H3MP.Networking;
using H3MP.Scripts;
using UnityEngine;

namespace Example
{
    public static class ModCommands
    {
        static TNH_Manager tnh;

        public static bool Run(Scene scene, string[] w)
        {
            string what = w[0] + (w.Length > 1 ? " " + w[1] : "");
            List<FVRObject> guns = IM.OD.Values.Where(o => o.Category == FVRObject.ObjectCategory.Firearm).ToList();
            switch (what)
            {
                case "tnh start":
                    // A run whose character starts with any gun, and one table of every firearm.
                    TNH_CharacterDef ch = new TNH_CharacterDef();
                    ch.Weapon_Primary.ListOverride = guns;
                    ch.TableDefs.Add(new ObjectTableDef());
                    tnh = new GameObject("TNH_Manager").AddComponent<TNH_Manager>();
                    tnh.SetCharacter(ch);
                    Frames.Run(1);
                    Console.WriteLine("Loadout: " + string.Join(", ", ch.Weapon_Primary.ListOverride.Select(o => o.ItemID)));
                    Console.WriteLine("Table: " + string.Join(", ", tnh.Tables[0].Objs.Select(o => o.ItemID)));
                    return true;
                case "tnh end":
                    if (tnh != null) UnityEngine.Object.Destroy(tnh.gameObject);
                    Frames.Run(1);
                    return true;
                case "loot":
                    // Supply Raid spawns from a category holding every firearm, one group each.
                    SupplyRaid.SR_ItemCategory cat = new SupplyRaid.SR_ItemCategory { name = "All guns" };
                    foreach (FVRObject o in guns) cat.objectGroups.Add(new SupplyRaid.SR_ItemCategory.ObjectGroup { objectID = new List<string> { o.ItemID } });
                    for (int i = 0; i < 10; i++) SupplyRaid.SR_Global.SpawnLoot(new LootTable(), cat);
                    Console.WriteLine("Spawned: " + string.Join(", ", SupplyRaid.SR_Global.Spawned));
                    SupplyRaid.SR_Global.Spawned.Clear();
                    return true;
                case "h3mp host":
                    // Connected as host, with player 1 standing beside us.
                    Mod.managerObject = new GameObject("H3MP");
                    ThreadManager.host = true;
                    PlayerManager p = new GameObject("Player 1").AddComponent<PlayerManager>();
                    p.ID = 1;
                    p.leftHand = new GameObject("Player 1 left hand").transform;
                    p.rightHand = new GameObject("Player 1 right hand").transform;
                    GameManager.AddPlayer(p);
                    Mod.OnConnection();
                    Frames.Run(30);
                    Console.WriteLine("Sent " + Transport.Sent.Count + " packets to player 1");
                    // Player 1 wears the same gloves: our packets come back as theirs.
                    while (Transport.Sent.Count > 0)
                    {
                        byte[] b = Transport.Sent.Dequeue().bytes;
                        Packet back = new Packet(-BitConverter.ToInt32(b, 4) - 2);
                        back.Write(b.Skip(12).ToArray());
                        back.WriteLength();
                        Transport.Deliver(1, back.ToArray());
                    }
                    Frames.Run(1);
                    return true;
                case "h3mp leave":
                    GameManager.RemovePlayer(1);
                    Frames.Run(1);
                    return true;
            }
            return false;
        }
    }
}
