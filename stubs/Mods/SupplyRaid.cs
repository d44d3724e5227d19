// Stand-in for the Supply Raid mod (SupplyRaid): its item categories and the loot spawn the plug-in patches by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FistVR;

namespace SupplyRaid
{
    public class SR_ItemCategory
    {
        public string name;
        // With loot tags on, the loot table's items join the category's own groups.
        public bool lootTagsEnabled;
        public List<ObjectGroup> objectGroups = new List<ObjectGroup>();

        public class ObjectGroup
        {
            public List<string> objectID = new List<string>();
        }
    }

    public static class SR_Global
    {
        // The item id of every spawn, oldest first, so the host/test can see what came out.
        public static readonly List<string> Spawned = new List<string>();
        private static readonly System.Random Rng = new System.Random();

        // Spawns one item picked from the category's group ids, plus the loot table's items when the category uses
        // loot tags or has no groups; ids unknown to IM.OD are never picked. The engine stand-in cannot clone a
        // prefab, so the spawn is recorded in Spawned and the picked item returned (null when nothing is left).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FVRObject SpawnLoot(LootTable table, SR_ItemCategory itemCategory)
        {
            List<FVRObject> pool = new List<FVRObject>();
            FVRObject o;
            if (itemCategory != null)
                foreach (SR_ItemCategory.ObjectGroup g in itemCategory.objectGroups)
                    if (g != null && g.objectID != null)
                        foreach (string id in g.objectID)
                            if (id != null && IM.OD.TryGetValue(id, out o) && o != null) pool.Add(o);
            if (table != null && table.Loot != null && (itemCategory == null || itemCategory.lootTagsEnabled || itemCategory.objectGroups.Count == 0))
                foreach (FVRObject item in table.Loot)
                    if (item != null) pool.Add(item);
            if (pool.Count == 0) return null;
            FVRObject pick = pool[Rng.Next(pool.Count)];
            Spawned.Add(pick.ItemID);
            return pick;
        }
    }
}
