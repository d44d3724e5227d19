// Stand-in for the game's managers and item data (FistVR): GM, IM, FVRObject, the item-spawner id, object tables
// and their defs, the Take and Hold manager and character defs, vault files and loot tables.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public enum FireArmMagazineType { None, Pistol9mm, Pistol45, Rifle556 }

    // The game's current player parts; the movement manager and the player body register themselves in Awake.
    public static class GM
    {
        public static FVRMovementManager CurrentMovementManager { get; set; }
        public static FVRPlayerBody CurrentPlayerBody { get; set; }
        // The running Take and Hold manager, null outside a run.
        public static TNH_Manager TNH_Manager { get; set; }
    }

    public static class IM
    {
        // Every spawnable item by its item id; the host fills it the way the game does at load.
        public static Dictionary<string, FVRObject> OD { get; } = new Dictionary<string, FVRObject>();
        public static Dictionary<string, ItemSpawnerID> SpawnerIDs { get; } = new Dictionary<string, ItemSpawnerID>();

        // Magazines of OD grouped by magazine type, built each time so it always agrees with OD.
        public static Dictionary<FireArmMagazineType, List<FVRObject>> CompatMags
        {
            get
            {
                Dictionary<FireArmMagazineType, List<FVRObject>> d = new Dictionary<FireArmMagazineType, List<FVRObject>>();
                foreach (FVRObject o in OD.Values)
                {
                    if (o == null || o.Category != FVRObject.ObjectCategory.Magazine) continue;
                    List<FVRObject> l;
                    if (!d.TryGetValue(o.MagazineType, out l)) d[o.MagazineType] = l = new List<FVRObject>();
                    l.Add(o);
                }
                return d;
            }
        }

        public static ItemSpawnerID GetSpawnerID(string id)
        {
            ItemSpawnerID s;
            return id != null && SpawnerIDs.TryGetValue(id, out s) ? s : null;
        }
    }

    public class FVRObject : ScriptableObject
    {
        public enum ObjectCategory { Uncategorized, Firearm, Magazine, Cartridge, Attachment, Thrown, MeleeWeapon }

        public string ItemID;
        public string DisplayName;
        public ObjectCategory Category;
        public FireArmMagazineType MagazineType;
        // The item's prefab; the game loads it from its bundle, here the host gives it.
        public GameObject Prefab;
        // True for items a content mod added rather than the game itself.
        public bool IsModContent;

        public GameObject GetGameObject() { return Prefab; }
    }

    public class ItemSpawnerID : ScriptableObject
    {
        public FVRObject MainObject;
    }

    public class ObjectTableDef : ScriptableObject
    {
        // The table holds every item of its category.
        public FVRObject.ObjectCategory Category = FVRObject.ObjectCategory.Firearm;
        public List<VaultFile> VaultFiles = new List<VaultFile>();
    }

    public class ObjectTable
    {
        public List<FVRObject> Objs = new List<FVRObject>();
        public List<VaultFile> VaultFiles = new List<VaultFile>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(ObjectTableDef d)
        {
            Objs = new List<FVRObject>();
            foreach (FVRObject x in IM.OD.Values)
                if (x != null && x.Category == d.Category) Objs.Add(x);
            VaultFiles = new List<VaultFile>(d.VaultFiles);
        }
    }

    public class TNH_CharacterDef : ScriptableObject
    {
        public class LoadoutEntry
        {
            public List<FVRObject> ListOverride = new List<FVRObject>();
        }

        public LoadoutEntry Weapon_Primary = new LoadoutEntry(), Weapon_Secondary = new LoadoutEntry(), Weapon_Tertiary = new LoadoutEntry();
        public LoadoutEntry Item_Primary = new LoadoutEntry(), Item_Secondary = new LoadoutEntry(), Item_Tertiary = new LoadoutEntry(), Item_Shield = new LoadoutEntry();
        // The object tables a run of this character spawns from.
        public List<ObjectTableDef> TableDefs = new List<ObjectTableDef>();
    }

    // A Take and Hold run: it starts with the first frame after the component is added and ends when it is disabled.
    public class TNH_Manager : MonoBehaviour
    {
        private TNH_CharacterDef C;
        public List<ObjectTable> Tables = new List<ObjectTable>();

        // The game takes the character from its options screen; the host hands it over here before the run starts.
        public void SetCharacter(TNH_CharacterDef character) { C = character; }

        private void Start()
        {
            GM.TNH_Manager = this;
            InitTables();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitTables()
        {
            Tables.Clear();
            if (C == null) return;
            foreach (ObjectTableDef d in C.TableDefs)
            {
                ObjectTable t = new ObjectTable();
                t.Initialize(d);
                Tables.Add(t);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            if (GM.TNH_Manager == this) GM.TNH_Manager = null;
        }
    }

    public class VaultFile
    {
        public List<VaultObject> Objects = new List<VaultObject>();
    }

    public class VaultObject
    {
        public List<VaultElement> Elements = new List<VaultElement>();
    }

    public class VaultElement
    {
        public string ObjectID;
    }

    public class LootTable
    {
        public List<FVRObject> Loot = new List<FVRObject>();
    }
}
