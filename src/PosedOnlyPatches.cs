/*
 * Harmony hook methods that swap game lists for narrowed copies from Plugin.FilterPosed and
 * GroupState and keep the originals so they can be put back. Take and Hold state lives in static
 * fields. TnhStartPrefix sets _inTnh and fills _savedLists, TnhEndPostfix clears both through
 * Restore, and TablePostfix narrows each ObjectTable while that flag is set or a TNH_Manager
 * exists. Supply Raid state travels with each call instead: SrPrefix packs the originals into
 * __state, and SrFinalizer hands them to SrRestore. The Sr* fields are not assigned in this class
 * and must be set before SrPrefix runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using FistVR;

namespace GT3PoseKit
{
    //
    // Posed-only spawns.
    //
    // Take and Hold: when a run starts, the character's loadout override lists
    // are narrowed to the posed guns and put back when it ends; the object
    // tables' Objs and VaultFiles are narrowed as they are built.
    //
    // Supply Raid: while a loot table spawns, its loot list and item-category
    // groups are narrowed to the posed ones, and the finalizer puts them back.
    //
    // A list that has no posed gun left at all keeps everything it had.
    //
    internal static class PosedOnlyPatches
    {
        /// <summary>
        /// While this is null, none of the hooks narrows anything.
        /// </summary>
        internal static PoseKitPlugin Plugin;
        /// <summary>
        /// Reflected members of the Supply Raid category and group types. Only SrLootTags is
        /// checked for null, and a null there counts as tags being active.
        /// </summary>
        internal static FieldInfo SrGroups;
        internal static FieldInfo SrGroupIds;
        internal static FieldInfo SrLootTags;
        internal static FieldInfo SrName;

        //
        // ---- Take and Hold: the per-character override files ----
        //
        private static readonly Dictionary<TNH_CharacterDef.LoadoutEntry, List<FVRObject>> _savedLists = new Dictionary<TNH_CharacterDef.LoadoutEntry, List<FVRObject>>();

        /// <summary>
        /// If this lookup fails, TnhStartPrefix narrows no loadout.
        /// </summary>
        private static readonly FieldInfo CharField = AccessTools.Field(typeof(TNH_Manager), "C");
        private static bool _inTnh;

        internal static void TnhStartPrefix(TNH_Manager __instance)
        {
            _inTnh = true;
            // Saved lists are put back before the enabled check. That way a second start without
            // an end, or an option switched off, still begins from the original lists.
            Restore();
            if (Plugin == null || !Plugin.PosedOnlyTnh) return;
            TNH_CharacterDef ch = CharField != null ? CharField.GetValue(__instance) as TNH_CharacterDef : null;
            if (ch == null) return;
            Plugin.TellOnce("tnh-run", "on for Take and Hold");
            TNH_CharacterDef.LoadoutEntry[] all = new TNH_CharacterDef.LoadoutEntry[] {
                ch.Weapon_Primary, ch.Weapon_Secondary, ch.Weapon_Tertiary,
                ch.Item_Primary, ch.Item_Secondary, ch.Item_Tertiary, ch.Item_Shield };
            foreach (TNH_CharacterDef.LoadoutEntry le in all)
            {
                if (le == null || le.ListOverride == null) continue;
                // The same LoadoutEntry may sit in two slots; saving it a second time would record
                // the already narrowed list as its original.
                if (_savedLists.ContainsKey(le)) continue;
                List<FVRObject> filtered = Plugin.FilterPosed(le.ListOverride);
                if (filtered == null) continue;   // no posed gun: keep the loadout as it is
                // The original list object is kept so Restore can put back exactly that instance.
                _savedLists[le] = le.ListOverride;
                le.ListOverride = filtered;
            }
        }

        internal static void TnhEndPostfix()
        {
            _inTnh = false;
            Restore();
        }

        /// <summary>
        /// Writes every saved list back and then empties the map; with nothing saved it does
        /// nothing.
        /// </summary>
        private static void Restore()
        {
            foreach (var kv in _savedLists)
                if (kv.Key != null) kv.Key.ListOverride = kv.Value;
            _savedLists.Clear();
        }

        //
        // ---- Take and Hold: the object tables that back every spawn ----
        //
        internal static void TablePostfix(ObjectTable __instance, ObjectTableDef d)
        {
            try
            {
                if (Plugin == null || !Plugin.PosedOnlyTnh || __instance == null) return;

                // Tables built outside a run, while no TNH_Manager exists, keep their full
                // contents.
                if (!_inTnh && GM.TNH_Manager == null) return;

                string defName = d != null ? d.name : "?";

                // `Objs`: narrowed to the posed guns, unless none of them is posed
                List<FVRObject> posed = Plugin.FilterPosed(__instance.Objs);
                // When FilterPosed returns null, the message is sent only if the table holds a
                // firearm, so a table of non-gun items stays silent.
                if (posed != null) __instance.Objs = posed;
                else if (HasUnposedGun(__instance.Objs))
                    Plugin.TellOnce("tnh:" + defName, "table '" + defName + "' has no posed guns, so it keeps all of them");

                // `VaultFiles`: saved loadouts with no posed gun are dropped,
                // unless that would leave none
                if (__instance.VaultFiles != null && __instance.VaultFiles.Count > 0)
                {
                    List<VaultFile> vaults = __instance.VaultFiles.FindAll(delegate(VaultFile v)
                    {
                        // A vault is dropped only when GroupState gives 0 for its element IDs; any
                        // other state keeps it.
                        return Plugin.GroupState(VaultIds(v)) != 0;
                    });
                    // FindAll builds a new list, so when no vault is left the original VaultFiles
                    // list stays untouched.
                    if (vaults.Count > 0) __instance.VaultFiles = vaults;
                    else Plugin.TellOnce("tnhv:" + defName, "table '" + defName + "' has no posed guns in its saved loadouts, so it keeps all of them");
                }
            }
            catch (Exception ex)
            {
                // A failure leaves the table as far as it got; if the vault step throws, Objs has
                // already been replaced.
                if (Plugin != null) Plugin.TellOnce("tnh-err", "skipped a Take and Hold table: " + ex.Message);
            }
        }

        /// <summary>
        /// True when the list holds any object of the Firearm category, posed or not; a null or
        /// empty list gives false.
        /// </summary>
        private static bool HasUnposedGun(List<FVRObject> list)
        {
            if (list != null) foreach (FVRObject o in list)
                if (o != null && o.Category == FVRObject.ObjectCategory.Firearm) return true;
            return false;
        }

        //
        // ---- Supply Raid: the loot table and its item category ----
        //
        internal static void SrPrefix(LootTable table, object itemCategory, out object[] __state)
        {
            __state = null;
            try
            {
                if (Plugin == null || !Plugin.PosedOnlySr || table == null || itemCategory == null) return;

                IList groups = SrGroups.GetValue(itemCategory) as IList;
                List<FVRObject> loot = table.Loot;
                // With no tag field, tags count as active.
                bool tagsActive = SrLootTags == null || (bool)SrLootTags.GetValue(itemCategory);
                List<FVRObject> posed = Plugin.FilterPosed(loot);
                IList newGroups = null;
                // Starts as the full group count and becomes the kept count once the groups are
                // filtered.
                int groupPosedCount = groups != null ? groups.Count : 0;

                bool changedGroups = false, missingGroups = false;
                if (groups != null && groups.Count > 0)
                {
                    // A new list of the same runtime type, so it can be written back into the
                    // field through SetValue.
                    newGroups = (IList)Activator.CreateInstance(groups.GetType());
                    foreach (object g in groups)
                    {
                        var ids = g != null ? SrGroupIds.GetValue(g) as IEnumerable<string> : null;
                        int st = Plugin.GroupState(ids);
                        // State 0 drops the group and marks missingGroups; state 2 keeps it and
                        // marks changedGroups; any other state keeps it unchanged.
                        if (st == 0) { missingGroups = true; continue; }
                        if (st == 2) changedGroups = true;
                        newGroups.Add(g);
                    }
                    groupPosedCount = newGroups.Count;
                }

                // Posed loot counts only when tags are active or the category has no groups. For
                // example, with tags off and two groups, hasPosed is false whatever the loot
                // holds.
                bool hasPosed = (tagsActive || (groupPosedCount == 0 && (groups == null || groups.Count == 0)))
                    && (posed != null || (loot != null && loot.Exists(delegate(FVRObject o) { return Plugin.IsPosedGun(o); })));
                // With no posed loot and no group in state 2, nothing is changed and __state stays
                // null.
                if (!hasPosed && !changedGroups)
                {
                    // a category that holds nothing posed at all keeps everything it had
                    if (HasUnposedGun(loot) || missingGroups)
                        Plugin.TellOnce("sr:" + SrName.GetValue(itemCategory), "Supply Raid category '"
                            + SrName.GetValue(itemCategory) + "' has no posed guns, so it keeps all of them");
                    return;
                }
                // Tags are switched off when they are active, some group is kept, the loot holds a
                // firearm, and no posed loot counts.
                bool hideTags = tagsActive && groupPosedCount > 0 && !hasPosed && HasUnposedGun(loot);
                // With nothing to change, no state is saved, and SrRestore will do nothing.
                if (posed == null && !missingGroups && !hideTags) return;

                // The order here (table, loot, category, groups, tag flag) is the order SrRestore
                // reads back. It is saved before any change so the catch can undo partial work.
                __state = new object[] { table, loot, itemCategory, groups, tagsActive };
                if (posed != null) table.Loot = posed;
                // Groups are written only when some were dropped; otherwise newGroups is
                // discarded.
                if (missingGroups) SrGroups.SetValue(itemCategory, newGroups);
                if (hideTags && SrLootTags != null)
                    SrLootTags.SetValue(itemCategory, false);
            }
            catch (Exception ex)
            {
                if (Plugin != null) Plugin.TellOnce("sr-err", "skipped a Supply Raid spawn: " + ex.Message);
                // Undoes whatever was changed before the throw, and clears __state so a later
                // SrRestore with it does nothing.
                SrRestore(__state);
                __state = null;
            }
        }

        /// <summary>
        /// Restores whether the spawn threw or not, and passes its exception on unchanged.
        /// </summary>
        internal static Exception SrFinalizer(Exception __exception, object[] __state)
        {
            SrRestore(__state);
            return __exception;
        }

        /// <summary>
        /// Writes back all three saved values, even ones that were not changed; a failure is
        /// swallowed.
        /// </summary>
        private static void SrRestore(object[] s)
        {
            if (s == null) return;
            try
            {
                ((LootTable)s[0]).Loot = (List<FVRObject>)s[1];
                SrGroups.SetValue(s[2], s[3]);
                if (SrLootTags != null)
                    SrLootTags.SetValue(s[2], s[4]);
            }
            catch { }
        }

        /// <summary>
        /// Lazily yields the ObjectID of every element of every object and skips nulls; a null
        /// vault yields nothing.
        /// </summary>
        private static IEnumerable<string> VaultIds(VaultFile v)
        {
            if (v == null || v.Objects == null) yield break;
            foreach (VaultObject o in v.Objects)
                if (o != null && o.Elements != null)
                    foreach (VaultElement e in o.Elements)
                        if (e != null) yield return e.ObjectID;
        }
    }
}
