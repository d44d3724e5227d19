/*
 * Keeps magazine and gun hand poses in step with what the player holds, plays short
 * magazine-release and slide-release poses, filters Take and Hold and Supply Raid spawn pools down
 * to posed guns, and starts the plugin. UpdateMagContext scans the hands, remembers the last gun
 * held and the gun each magazine last sat in, and retargets a held magazine's injected pose item
 * to the set ChooseMagSet picks. UpdateMagRelease watches each injected gun pose item for a lost
 * magazine or a slide release noted by NoteSlideRelease, then blends the event pose into that
 * side's held slots through ApplyEventBlend over a fixed time. The magazine helpers merge per-item
 * variants over the generic magazine poses and compare sets by sorted JSON. Awake binds the
 * configuration, loads poses, installs each Harmony patch group in its own try block and starts
 * the editor bridge, which OnDestroy stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Sodalite.Api;
using Sodalite.ModMenu;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // ----- Auto-swap magazines with their gun's pose set -----

        void UpdateMagContext()
        {
            // Returns without tracking anything while there is no movement manager or hand array.
            FistVR.FVRMovementManager move = FistVR.GM.CurrentMovementManager;
            if (move == null || move.Hands == null) return;
            foreach (FistVR.FVRViveHand vh in move.Hands)
            {
                if (vh == null) continue;
                // RootObject reduces the hand's interactable to a physical object, which is then
                // tested as a firearm and as a magazine; an object that is neither is ignored.
                FistVR.FVRPhysicalObject obj = RootObject(vh.CurrentInteractable);
                FistVR.FVRFireArm gun = obj as FistVR.FVRFireArm;
                if (gun != null)
                {
                    _recentGun = gun;
                    // Keyed by the magazine's instance ID, so a magazine seen in a held gun keeps
                    // that gun after it is taken out; a later gun holding the same magazine
                    // overwrites the entry.
                    if (gun.Magazine != null) _magLastGun[gun.Magazine.GetInstanceID()] = gun;
                }
                FistVR.FVRFireArmMagazine mag = obj as FistVR.FVRFireArmMagazine;
                if (mag != null) RetargetMagazine(mag);
            }
            // Every 10 seconds of game time, entries whose gun was destroyed are dropped; Unity's
            // overloaded null check makes a destroyed gun equal null. Keys are gathered first
            // because a Dictionary can't be changed while it is enumerated.
            if (Time.time > _magContextCleanup)
            {
                _magContextCleanup = Time.time + 10f;
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, FistVR.FVRFireArm> kv in _magLastGun)
                    if (kv.Value == null) stale.Add(kv.Key);
                foreach (int k in stale) _magLastGun.Remove(k);
            }
        }

        // When a magazine is in hand, switch its injected poses to the pose set chosen for it.
        void RetargetMagazine(FistVR.FVRFireArmMagazine mag)
        {
            // The injected magazine entry is matched by the transform HpiParent returns for this
            // magazine, and only one with a live pose item counts; with no such entry there is
            // nothing to retarget.
            Transform parent = HpiParent(mag);
            Injected inj = null;
            foreach (Injected e in _injected)
                if (e.target == "mag" && e.parent == parent && e.hpi != null) { inj = e; break; }
            if (inj == null) return;
            PoseSet want = ChooseMagSet(mag);
            // SetKey compares the wanted set with the one already applied, so a magazine that
            // stays in hand doesn't rebuild its poses on every call.
            if (want == null || SetKey(want) == SetKey(inj.set)) return;
            string id = MagItemId(mag);
            PoseData[] magPoses = MagPoses(want.magazine, id);
            // If the merged magazine poses hold no usable entry, the current poses stay and
            // inj.set is unchanged, so the check repeats on later calls.
            if (!HasPoses(magPoses)) return;
            // UpdateInPlace is tried first; when it returns false a new pose item is injected
            // under the same parent, Relock receives the old and new items, and only then is the
            // old one destroyed, so the entry never points at a destroyed item.
            if (!UpdateInPlace(inj.hpi, magPoses, false))
            {
                JerryGloves.HandPoseItem old = inj.hpi;
                inj.hpi = InjectHpi(inj.parent, magPoses, false, null);
                Relock(old, inj.hpi);
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            // Recording the set and item ID here makes the SetKey test above skip this magazine
            // until the chosen set changes.
            inj.set = want; inj.magId = id;
            Logger.LogInfo("Magazine " + mag.gameObject.name + " now uses the magazine poses from '" + want.name + "'");
        }

        // ----- Mag-release and slide-release pose events -----

        internal static void NoteSlideRelease(FistVR.FVRFireArm gun)
        {
            // Noted guns are read by the next UpdateMagRelease call and cleared at its end; a gun
            // already noted is not added twice.
            if (gun != null && !_slideReleased.Contains(gun)) _slideReleased.Add(gun);
        }

        // First usable pose entry with this exact slot name (empty joint lists don't count).
        static PoseData FindPose(PoseData[] arr, string slot)
        {
            // Slot matching is exact, case-sensitive string equality, so 'IdleL' and 'idleL' are
            // different slots.
            if (arr != null)
                foreach (PoseData p in arr)
                    if (p != null && p.slot == slot && p.joints != null && p.joints.Length > 0)
                        return p;
            return null;
        }

        /// <summary>
        /// Returns the first EventKinds entry the slot name begins with, or null for a null slot or
        /// no match; the trailing side letter is left for callers to read.
        /// </summary>
        static string EventKindOf(string slot)
        {
            foreach (string k in EventKinds)
                if (slot != null && slot.StartsWith(k)) return k;
            return null;
        }

        void UpdateMagRelease()
        {
            FistVR.FVRMovementManager move = FistVR.GM.CurrentMovementManager;
            // With fewer than two hands left and right can't be told apart, so pending
            // slide-release notes are discarded and no event runs.
            if (move == null || move.Hands == null || move.Hands.Length < 2) { _slideReleased.Clear(); return; }
            foreach (Injected e in _injected)
            {
                if (e.target != "gun" || e.hpi == null || e.parent == null || e.set == null) continue;
                // Watch state is keyed by the pose item's instance ID; the gun is found once with
                // GetComponentInParent, and an item with no firearm above it is retried on later
                // calls.
                int key = e.hpi.GetInstanceID();
                MagWatch w;
                if (!_magWatch.TryGetValue(key, out w))
                {
                    FistVR.FVRFireArm g = e.parent.GetComponentInParent<FistVR.FVRFireArm>();
                    if (g == null) continue;
                    w = new MagWatch { gun = g, last = g.Magazine };
                    _magWatch[key] = w;
                }
                FistVR.FVRFireArm gun = w.gun;
                if (gun == null) continue;
                // The hand at index 0 is taken as the left hand; a gun nobody holds gives held and
                // left both false.
                bool held = gun.IsHeld && gun.m_hand != null;
                bool left = held && gun.m_hand == move.Hands[0];
                FistVR.FVRFireArmMagazine mag = gun.Magazine;
                // A release counts when the magazine seen on the last call is gone, the gun is
                // held and the old magazine is in no hand; a magazine pulled out by hand has
                // IsHeld true and starts nothing.
                if (w.last != null && mag == null && held && !w.last.IsHeld) StartEvent(e, w, "MagRelease", left);
                // w.last is refreshed on every call, so each release fires once, on the call where
                // the magazine disappears.
                w.last = mag;
                if (held && _slideReleased.Contains(gun)) StartEvent(e, w, "SlideRelease", left);
                // Editor link: while the VR editor shows an event slot of this gun, that event
                // pose is held at full weight on its side.
                int want = 0;
                // The preview applies only while the VR panel is active and editing this same
                // gun's gun slots; EventKindOf then checks that the edited slot is an event slot.
                string kind = _vrPanel != null && _vrPanel.activeInHierarchy
                    && _vrGun == gun && _vrTarget == "gun" ? EventKindOf(_vrSlot) : null;
                // want is 1 for a slot ending in L and 2 otherwise; kind is reset to null when the
                // set has no usable pose for the slot, so want and kind stay cleared together.
                if (kind != null && FindPose(e.set.poses, _vrSlot) != null)
                    want = _vrSlot.EndsWith("L") ? 1 : 2;
                else kind = null;
                // When the preview changes side or kind, the old preview is first blended back to
                // weight 0, so fingers aren't left at a pose that is no longer shown.
                if (want != w.preview || kind != w.previewKind)
                {
                    if (w.preview != 0) ApplyEventBlend(e, w.previewKind, w.preview == 1, 0f);
                    w.preview = want; w.previewKind = kind;
                }
                // A preview overrides the timed event: its pose is held at weight 1 and the event
                // timer is neither advanced nor stopped while it shows.
                if (want != 0) ApplyEventBlend(e, kind, want == 1, 1f);
                else if (w.start >= 0f)
                {
                    // t is seconds since StartEvent. raw rises from 0 to 1 over MagBlendIn, stays
                    // 1 for MagHold, falls over MagBlendOut and is 0 from 0.48 s on; SmoothStep
                    // eases the ends, e.g. t halfway through the blend-in gives raw 0.5 and weight
                    // 0.5.
                    float t = Time.time - w.start;
                    float tot = 0.48f;
                    float raw = t < MagBlendIn ? t / MagBlendIn
                              : t < MagBlendIn + MagHold ? 1f
                              : t < tot ? 1f - (t - MagBlendIn - MagHold) / MagBlendOut
                              : 0f;
                    ApplyEventBlend(e, w.kind, w.left, Mathf.SmoothStep(0f, 1f, raw));
                    // The last call applies weight 0, putting the held slots back to their stored
                    // gun poses, and start = -1 stops blending until StartEvent runs again.
                    if (t >= tot) w.start = -1f;
                }
            }
            // Clearing here also drops notes for guns with no watched pose item, so a slide
            // release only counts on the call right after it was noted.
            _slideReleased.Clear();
            // Every 5 seconds, watches whose gun was destroyed are removed, again gathering keys
            // before removing them.
            if (Time.time > _magWatchCleanup)
            {
                _magWatchCleanup = Time.time + 5f;
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, MagWatch> kv in _magWatch)
                    if (kv.Value.gun == null) stale.Add(kv.Key);
                foreach (int k in stale) _magWatch.Remove(k);
            }
        }

        void StartEvent(Injected e, MagWatch w, string kind, bool left)
        {
            // An event starts only when the set has a usable pose for its kind and side, e.g. kind
            // 'SlideRelease' with left true needs a 'SlideReleaseL' entry.
            if (FindPose(e.set.poses, kind + (left ? "L" : "R")) == null) return;
            // Restarting the same kind on the same side just resets the timer; a different event
            // still running is reset first.
            if (w.start >= 0f && (w.left != left || w.kind != kind))
                ApplyEventBlend(e, w.kind, w.left, 0f);   // hand the previous side back first
            w.start = Time.time; w.left = left; w.kind = kind;
        }

        // Lerp every frame bone between the gun's held pose slot and the given event pose.
        void ApplyEventBlend(Injected e, string kind, bool left, float weight)
        {
            // A null kind, or a set without the event pose for this side, leaves the fingers
            // untouched.
            if (kind == null) return;
            string side = left ? "L" : "R";
            PoseData eventPose = FindPose(e.set.poses, kind + side);
            if (eventPose == null) return;
            // The gun's poses for this entry's frame give the base each held slot is blended from.
            PoseData[] gp = GunPoses(e.set, e.frame);
            // Only that side's three held slots are blended, so weight 0 restores the stored gun
            // pose exactly and weight 1 shows the event pose.
            string[] heldSlots = { "Idle" + side, "FireStart" + side, "FireEnd" + side };
            foreach (string hs in heldSlots)
            {
                JerryGloves.HandPose slot = GetSlot(e.hpi, hs);
                PoseData p = FindPose(gp, hs);
                if (slot == null || slot.Fingers == null || p == null) continue;
                // n is the shortest of the slot's finger list and both joint arrays, so a pose
                // with fewer joints only moves the fingers it covers; e.g. 16 fingers with 15
                // stored joints moves the first 15.
                int n = Mathf.Min(slot.Fingers.Length, Mathf.Min(p.joints.Length, eventPose.joints.Length));
                for (int i = 0; i < n; i++)
                {
                    if (slot.Fingers[i] == null) continue;
                    Transform t = slot.Fingers[i].transform;
                    t.localPosition = Vector3.Lerp(p.joints[i].Pos, eventPose.joints[i].Pos, weight);
                    t.localRotation = Quaternion.Slerp(p.joints[i].Rot, eventPose.joints[i].Rot, weight);
                }
            }
        }

        static string MagItemId(FistVR.FVRFireArmMagazine mag)
        {
            // Null when the magazine has no ObjectWrapper, in which case FindVariant finds nothing
            // and the generic magazine poses are used.
            return (mag != null && mag.ObjectWrapper != null) ? mag.ObjectWrapper.ItemID : null;
        }

        // Variant giving the held item its own magazine pose set.
        internal static MagazineVariant FindVariant(MagazinePoses m, string itemId)
        {
            // Stored IDs are trimmed and compared case-insensitively, but itemId is used as given;
            // the first matching variant in array order wins.
            if (m == null || m.variants == null || string.IsNullOrEmpty(itemId)) return null;
            foreach (MagazineVariant v in m.variants)
            {
                if (v == null || v.itemIds == null) continue;
                foreach (string x in v.itemIds)
                {
                    if (x != null && string.Equals(x.Trim(), itemId, StringComparison.OrdinalIgnoreCase))
                        return v;
                }
            }
            return null;
        }

        static bool HasVariantContent(MagazineVariant v)
        {
            // A variant with only palmed spots and no poses still counts as content, so
            // PruneVariants can keep it.
            return v != null && (HasPoses(v.poses) || (v.palmed != null && v.palmed.Length > 0));
        }

        // Pose set a magazine shows while held: its item's variant poses, with the generic
        // poses filling the remaining slots.
        static PoseData[] MagPoses(MagazinePoses m, string itemId)
        {
            if (m == null) return null;
            MagazineVariant v = FindVariant(m, itemId);
            // Without a matching variant, or with one lacking usable poses, the generic array
            // itself is returned, not a copy.
            if (v == null || !HasPoses(v.poses)) return m.poses;
            List<PoseData> list = new List<PoseData>();
            HashSet<string> slots = new HashSet<string>();
            // Variant entries go first and claim their slot, the first usable one per slot
            // winning; entries with empty joints claim nothing. Generic entries fill the rest,
            // e.g. variant IdleL, IdleR over generic IdleL, FireStartL gives variant IdleL,
            // variant IdleR, generic FireStartL.
            foreach (PoseData p in v.poses)
                if (p != null && p.joints != null && p.joints.Length > 0 && slots.Add(p.slot)) list.Add(p);
            foreach (PoseData p in (m.poses ?? new PoseData[0]))
                if (p != null && !slots.Contains(p.slot)) list.Add(p);
            return list.ToArray();
        }

        // Item's own palmed spot, else the generic one.
        internal static PalmedMag FindPalmedFor(MagazinePoses m, string itemId, string side)
        {
            MagazineVariant v = FindVariant(m, itemId);
            PalmedMag p = v != null ? FindPalmed(v.palmed, side) : null;
            // The side is looked up on the variant's palmed array first, then on the whole
            // magazine entry when there is no variant or it has nothing for that side.
            if (p == null) p = FindPalmed(m, side);
            return p;
        }

        // Drop variant entries that are empty or identical to the generic ones.
        static void PruneVariants(MagazinePoses m)
        {
            // A variant is kept only if it has content and differs from the generic entry in its
            // poses or its palmed spots; the array is replaced, so a variant equal to the generic
            // one in both is removed.
            if (m == null || m.variants == null || m.variants.Length == 0) return;
            List<MagazineVariant> keep = new List<MagazineVariant>();
            foreach (MagazineVariant v in m.variants)
            {
                if (!HasVariantContent(v)) continue;
                if (!SameJson(v.poses, m.poses) || !SameJson(v.palmed, m.palmed)) keep.Add(v);
            }
            m.variants = keep.ToArray();
        }

        static bool SameJson(PoseData[] x, PoseData[] y)
        {
            // Both arrays are sorted by slot with nulls removed before serialising, so the same
            // entries in another order compare equal, and a null array equals an empty one.
            return JsonUtility.ToJson(new PoseList { a = Sorted(x) })
                == JsonUtility.ToJson(new PoseList { a = Sorted(y) });
        }

        static bool SameJson(PalmedMag[] x, PalmedMag[] y)
        {
            // Palmed spots get the same treatment, sorted by side with nulls removed, so order and
            // null entries don't affect the result.
            List<PalmedMag> lx = new List<PalmedMag>(x ?? new PalmedMag[0]);
            lx.RemoveAll(delegate(PalmedMag p) { return p == null; });
            lx.Sort(delegate(PalmedMag p, PalmedMag q) { return string.CompareOrdinal(p.side, q.side); });
            List<PalmedMag> ly = new List<PalmedMag>(y ?? new PalmedMag[0]);
            ly.RemoveAll(delegate(PalmedMag p) { return p == null; });
            ly.Sort(delegate(PalmedMag p, PalmedMag q) { return string.CompareOrdinal(p.side, q.side); });
            return JsonUtility.ToJson(new PalmedList { a = lx.ToArray() })
                == JsonUtility.ToJson(new PalmedList { a = ly.ToArray() });
        }

        static PoseData[] Sorted(PoseData[] x)
        {
            List<PoseData> l = new List<PoseData>(x ?? new PoseData[0]);
            l.RemoveAll(delegate(PoseData p) { return p == null; });
            // Ordinal comparison keeps the sort independent of the current culture.
            l.Sort(delegate(PoseData p, PoseData q) { return string.CompareOrdinal(p.slot, q.slot); });
            return l.ToArray();
        }

        // JsonUtility deep clone.
        static T DeepCopy<T>(T o) where T : class
        {
            // Only fields JsonUtility serialises survive the round trip; null in gives null out.
            return o != null ? JsonUtility.FromJson<T>(JsonUtility.ToJson(o)) : null;
        }

        // ----- Posed weapons only (Take and Hold / Supply Raid filter) -----

        void BindPosedOnlyConfig()
        {
            // Both options are read later through PosedOnlyTnh and PosedOnlySr, so the patches are
            // installed whatever their values are.
            _posedOnlyTnh = Config.Bind("Posed weapons only", "TakeAndHold", false,
                "Take and Hold spawns only guns that have PoseKit poses: starting weapons, the item constructor, " +
                "weapon cases and sosig drops. Other items are unchanged, and a pool with no posed guns keeps all of its guns. " +
                "Takes effect when the next run starts.");
            _posedOnlySr = Config.Bind("Posed weapons only", "SupplyRaid", false,
                "Supply Raid (mod) spawns only guns that have PoseKit poses: the buy menu, starting gear and " +
                "loot drops. Other items are unchanged, and a category with no posed guns keeps all of its guns.");
        }

        void InstallPosedOnlyTnh()
        {
            // PosedOnlyPatches gets this instance before any of its patches is installed.
            PosedOnlyPatches.Plugin = this;
            Harmony h = new Harmony("gt3posekit.loader.posedonly");
            // Three game methods are patched under one Harmony ID: a postfix on
            // ObjectTable.Initialize(ObjectTableDef), a prefix on TNH_Manager.InitTables and a
            // postfix on TNH_Manager.OnDisable.
            h.Patch(AccessTools.Method(typeof(FistVR.ObjectTable), "Initialize", new Type[] { typeof(FistVR.ObjectTableDef) }),
                postfix: new HarmonyMethod(typeof(PosedOnlyPatches), "TablePostfix"));
            h.Patch(AccessTools.Method(typeof(FistVR.TNH_Manager), "InitTables"),
                prefix: new HarmonyMethod(typeof(PosedOnlyPatches), "TnhStartPrefix"));
            h.Patch(AccessTools.Method(typeof(FistVR.TNH_Manager), "OnDisable"),
                postfix: new HarmonyMethod(typeof(PosedOnlyPatches), "TnhEndPostfix"));
        }

        void InstallPosedOnlySr()
        {
            // Supply Raid types are found by name, so the plugin loads without that mod; when they
            // are missing this is logged at info level and nothing is patched.
            Type global = AccessTools.TypeByName("SupplyRaid.SR_Global");
            Type cat = AccessTools.TypeByName("SupplyRaid.SR_ItemCategory");
            if (global == null || cat == null)          // mod not installed
            {
                Logger.LogInfo("Posed weapons only: Supply Raid not found, nothing patched");
                return;
            }
            MethodInfo spawnLoot = AccessTools.Method(global, "SpawnLoot");
            PosedOnlyPatches.SrGroups = AccessTools.Field(cat, "objectGroups");
            PosedOnlyPatches.SrLootTags = AccessTools.Field(cat, "lootTagsEnabled");
            PosedOnlyPatches.SrName = AccessTools.Field(cat, "name");
            // The nested group type is tried by its reflection name first, then through
            // GetNestedType on the category type.
            Type group = AccessTools.TypeByName("SupplyRaid.SR_ItemCategory+ObjectGroup") ?? cat.GetNestedType("ObjectGroup");
            PosedOnlyPatches.SrGroupIds = group != null ? AccessTools.Field(group, "objectID") : null;
            // Only SpawnLoot, objectGroups and objectID are required; lootTagsEnabled and name may
            // stay null and are handed to PosedOnlyPatches as found.
            if (spawnLoot == null || PosedOnlyPatches.SrGroups == null || PosedOnlyPatches.SrGroupIds == null)
            {
                Logger.LogWarning("Posed weapons only: this Supply Raid version isn't supported");
                return;
            }
            // SpawnLoot gets a prefix and a finalizer, which Harmony runs after the method whether
            // or not it throws.
            new Harmony("gt3posekit.loader.posedonly.sr").Patch(spawnLoot,
                prefix: new HarmonyMethod(typeof(PosedOnlyPatches), "SrPrefix"),
                finalizer: new HarmonyMethod(typeof(PosedOnlyPatches), "SrFinalizer"));
            Logger.LogInfo("Posed weapons only: Supply Raid found" + (_posedOnlySr.Value ? " (on)" : " (off)"));
        }

        /// <summary>
        /// Both read false until their config entries are bound.
        /// </summary>
        internal bool PosedOnlyTnh { get { return _posedOnlyTnh != null && _posedOnlyTnh.Value; } }
        internal bool PosedOnlySr { get { return _posedOnlySr != null && _posedOnlySr.Value; } }

        // Once-per-key log line.
        internal void TellOnce(string key, string msg)
        {
            // HashSet.Add returns false for a key already seen, so each key logs at most once
            // while this plugin instance lives.
            if (_posedOnlyTold.Add(key) && Logger != null) Logger.LogInfo("Posed weapons only: " + msg);
        }

        static bool IsGun(FistVR.FVRObject o)
        {
            return o != null && o.Category == FistVR.FVRObject.ObjectCategory.Firearm;
        }

        // A gun counts as posed when its pose set has gun poses or parts, or, with auto-copy
        // on, when it can borrow another gun's poses.
        internal bool IsPosedGun(FistVR.FVRObject o)
        {
            // An object without an ItemID never counts. With auto-copy on, a gun lacking poses of
            // its own counts when AutoCopyId finds another gun to borrow from by ItemID and
            // DisplayName.
            if (o == null || string.IsNullOrEmpty(o.ItemID)) return false;
            PoseSet s;
            if (_byItemId.TryGetValue(o.ItemID, out s) && HasGunPoses(s)) return true;
            return _autoCopy.Value && AutoCopyId(o.ItemID, o.DisplayName) != null;
        }

        static bool HasGunPoses(PoseSet s)
        {
            // Parts alone make a set count even with no gun poses.
            return s != null && (HasPoses(s.poses) || (s.parts != null && s.parts.Length > 0));
        }

        // Non-posed guns are dropped only when at least one posed gun remains; null = no change.
        internal List<FistVR.FVRObject> FilterPosed(List<FistVR.FVRObject> list)
        {
            // E.g. [posed gun A, unposed gun B, ammo C] gives [A, C]; [B, C] gives null because no
            // posed gun would remain; [A, C] gives null because nothing was removed.
            if (list == null || list.Count == 0) return null;
            List<FistVR.FVRObject> kept = new List<FistVR.FVRObject>(list.Count);
            bool removed = false, sawPosedGun = false;
            foreach (FistVR.FVRObject o in list)
            {
                if (!IsGun(o)) kept.Add(o);
                else if (IsPosedGun(o)) { kept.Add(o); sawPosedGun = true; }
                else removed = true;
            }
            return (removed && sawPosedGun) ? kept : null;
        }

        // Object-group state: 2 = has a posed gun, 0 = only unposed guns, 1 = no guns.
        internal int GroupState(IEnumerable<string> ids)
        {
            // IDs that are empty, unknown to IM.OD or not firearms are skipped, and the first
            // posed gun returns 2 at once; e.g. one unposed gun plus a magazine gives 0, magazines
            // only give 1.
            bool sawGun = false;
            if (ids != null)
                foreach (string id in ids)
                {
                    FistVR.FVRObject o;
                    if (string.IsNullOrEmpty(id) || FistVR.IM.OD == null || !FistVR.IM.OD.TryGetValue(id, out o) || !IsGun(o)) continue;
                    if (IsPosedGun(o)) return 2;
                    sawGun = true;
                }
            return sawGun ? 0 : 1;   // all unposed = off, no guns at all = on
        }

        // ----- Startup -----

        void Awake()
        {
            // The pose folder and its captures and models subfolders sit under BepInEx's config
            // path; CreateDirectory does nothing when they already exist.
            _dir = Path.Combine(Paths.ConfigPath, "GlovesTan3Poses");
            Directory.CreateDirectory(_dir);
            Directory.CreateDirectory(Path.Combine(_dir, "captures"));
            Directory.CreateDirectory(Path.Combine(_dir, "models"));
            _keyCaptureL = Config.Bind("Keys", "CaptureLeft", KeyCode.F5, "Capture the left hand's pose on the object it holds.");
            _keyCaptureR = Config.Bind("Keys", "CaptureRight", KeyCode.F6, "Capture the right hand's pose on the object it holds.");
            _keyReload = Config.Bind("Keys", "ReloadPoses", KeyCode.F7,
                "Rescan Folders: re-read every pose file, the empty-hand poses and glove skins, and re-apply to spawned objects.");
            _keyDumpRig = Config.Bind("Keys", "DumpRig", KeyCode.F8, "Write the GlovesTan3 hand skeleton to rig.json.");
            _exportMeshes = Config.Bind("Capture", "ExportMeshes", true, "Include readable gun meshes in captures (the editor shows them as reference).");
            _maxMeshVerts = Config.Bind("Capture", "MaxMeshVertices", 120000, "Upper limit on total exported mesh vertices per capture or model.");
            _gloveTexSize = Config.Bind("Capture", "GloveTextureSize", 1024, "Largest side of the glove texture sent to the editor (pixels).");
            _keyExportModel = Config.Bind("Keys", "ExportHeldModel", KeyCode.F9, "Write the model of the object in either hand to the models folder.");
            _keyOpenEditor = Config.Bind("Keys", "OpenEditor", KeyCode.F10, "Open the PoseKit editor in your default browser.");
            _keyVrEditor = Config.Bind("Keys", "VrEditor", KeyCode.F11, "Open the in-game (VR) pose editor panel.");
            _bridgeEnabled = Config.Bind("Editor bridge", "Enabled", true, "Serve item models, the hand rig and captures to the PoseKit editor over localhost.");
            _openOnStart = Config.Bind("Editor bridge", "OpenEditorOnStart", false, "Open the editor in your default browser automatically when the game starts.");
            _bridgePort = Config.Bind("Editor bridge", "Port", 48261, "Localhost port for the editor bridge (must match the port in the editor).");
            _allowLive = Config.Bind("Editor bridge", "AllowLiveImport", true,
                "Let the editor push pose sets into the running game (and save them into the pose folder when asked).");
            _autoCopy = Config.Bind("Auto copy", "InGameFallback", false,
                "Off by default: use the editor's \"Auto copy to similar guns\" button instead. When on, a gun without poses " +
                "silently reuses the poses of the most similarly named gun that has them (e.g. G18 uses G17's).");
            _autoCopyThreshold = Config.Bind("Auto copy", "MinimumSimilarity", 0.8f,
                "How alike the names must be, 0 to 1. 0.9 = only number variants like G17/G18; 0.85 also allows suffixes like G17L.");
            _supportEnabled = Config.Bind("Support grip", "Enabled", true,
                "On pistols (and guns without a foregrip), when H3VR two-hand stabilizes the gun (free hand empty, palm within " +
                "15 cm of the shooting hand) that hand shows its Foregrip pose: a support grip.");
            _ghostEnabled = Config.Bind("Ghost hands", "Enabled", true,
                "Show a see-through glove, posed as the slot being edited (browser or VR editor), on the matching weapon " +
                "nearest the VR editor panel (or your head).");
            _ghostOpacity = Config.Bind("Ghost hands", "Opacity", 0.35f, "Ghost hand opacity, 0 to 1.");
            _ghostColourL = Config.Bind("Ghost hands", "ColourLeft", "#3CC2CF", "Ghost colour for left-hand slots (#RRGGBB).");
            _ghostColourR = Config.Bind("Ghost hands", "ColourRight", "#F0A052", "Ghost colour for right-hand slots (#RRGGBB).");
            _freezeDefault = Config.Bind("Ghost hands", "FreezeWeapon", false,
                "Start with 'Freeze gun' on: the weapon showing the ghost floats in place (no gravity) whenever nobody holds it. " +
                "Toggle it from either editor.");
            // The config value only seeds this runtime flag at startup.
            _freezeOn = _freezeDefault.Value;
            // Each feature binds its own config group here, before the empty-hand pose and the
            // pose sets are loaded.
            BindRepoConfig();
            BindEmptyConfig();
            BindSkinConfig();
            BindModelConfig();
            BindPosedOnlyConfig();
            BindSnapConfig();
            BindInsertConfig();
            LoadEmptyHand();
            _supportRange = Config.Bind("Support grip", "Range", 0.08f,
                "Palm-to-palm distance (metres) within which the support pose shows. H3VR stabilizes up to 0.15; smaller is " +
                "less sensitive. It lets go a little further out (x1.25) so it doesn't flicker.");
            LoadPoseSets();
            // Each patch group has its own try block, so one failing patch only disables its
            // feature with a warning while later groups still install; the static Plugin or Log
            // field is set before each PatchAll.
            try
            {
                SupportGripKeepPatch.Plugin = this;
                new Harmony(Guid).PatchAll(typeof(SupportGripKeepPatch));
            }
            catch (Exception ex) { Logger.LogWarning("Support grip may flicker (Harmony patch failed): " + ex.Message); }
            try
            {
                EmptyHandPatch.Plugin = this;
                new Harmony("gt3posekit.loader.emptyhand").PatchAll(typeof(EmptyHandPatch));
            }
            catch (Exception ex) { Logger.LogWarning("Empty hand pose unavailable (Harmony patch failed): " + ex.Message); }
            try
            {
                PalmedMagPatch.Plugin = this;
                new Harmony("gt3posekit.loader.palmedmag").PatchAll(typeof(PalmedMagPatch));
            }
            catch (Exception ex) { Logger.LogWarning("Palmed magazine placement unavailable (Harmony patch failed): " + ex.Message); }
            try
            {
                SpawnGuardPatch.Log = Logger;
                new Harmony("gt3posekit.loader.spawnguard").PatchAll(typeof(SpawnGuardPatch));
            }
            catch (Exception ex) { Logger.LogWarning("Glove spawn guard unavailable (Harmony patch failed): " + ex.Message); }
            try
            {
                // Slide and bolt release patches share one Harmony instance and one try block, so
                // either failing reports the whole group as unavailable.
                Harmony release = new Harmony("gt3posekit.loader.release");
                SlideReleasePatch.Install(release);
                BoltReleasePatch.Install(release);
            }
            catch (Exception ex) { Logger.LogWarning("Slide release pose unavailable (Harmony patch failed): " + ex.Message); }
            try { InstallSnapPatch(); }
            catch (Exception ex) { Logger.LogWarning("Grab snapping for posed items unavailable (Harmony patch failed): " + ex.Message); }
            try { InstallPosedOnlyTnh(); }
            catch (Exception ex) { Logger.LogWarning("Posed weapons only (Take and Hold) unavailable (Harmony patch failed): " + ex.Message); }
            try { InstallPosedOnlySr(); }
            catch (Exception ex) { Logger.LogWarning("Posed weapons only (Supply Raid) unavailable (Harmony patch failed): " + ex.Message); }
            // Found by name, as the other mods are, so H3MP's types are only loaded when it is there.
            if (AccessTools.TypeByName("H3MP.Mod") != null)
            {
                try { InstallGloveSync(); }
                catch (Exception ex) { Logger.LogWarning("H3MP glove sync unavailable (Harmony patch failed): " + ex.Message); }
            }
            try { RegisterWristMenu(); }
            catch (Exception ex) { Logger.LogWarning("Sodalite wrist menu unavailable, hotkeys only: " + ex.Message); }
            // The bridge is built only when enabled; if construction or Start throws, _server is
            // reset to null so OnDestroy has nothing to stop.
            if (_bridgeEnabled.Value)
            {
                try
                {
                    _server = new ModelServer(_bridgePort.Value, new ModelServer.Handler(HandleRequest));
                    // PageHtml is null when no editor page was found, and the log line then leaves
                    // out the browser hint.
                    _server.PageHtml = LoadEditorPage();
                    _server.Start();
                    Logger.LogInfo("Editor bridge listening on http://127.0.0.1:" + _bridgePort.Value + "/"
                        + (_server.PageHtml != null ? "  (open that address in a browser for the editor)" : ""));
                    if (_openOnStart.Value) OpenEditor();
                }
                catch (Exception ex)
                {
                    _server = null;
                    Logger.LogError("Editor bridge could not start on port " + _bridgePort.Value + ": " + ex.Message);
                }
            }
            Logger.LogInfo("Pose folder: " + _dir);
        }

        // Editor page: an index.html next to the plugin wins over the embedded copy.
        byte[] LoadEditorPage()
        {
            try
            {
                // Info.Location is the plugin's own assembly file, so index.html is looked for in
                // the same folder.
                string file = Path.Combine(Path.GetDirectoryName(Info.Location), "index.html");
                if (File.Exists(file)) return File.ReadAllBytes(file);
                using (Stream s = typeof(PoseKitPlugin).Assembly.GetManifestResourceStream("GT3PoseKit.editor.html"))
                {
                    if (s == null) return null;
                    // The buffer is sized from the stream length and filled in a loop because Read
                    // may return fewer bytes than asked; a read of 0 ends early and leaves the
                    // rest zeroed.
                    byte[] buf = new byte[s.Length];
                    int read = 0;
                    while (read < buf.Length)
                    {
                        int n = s.Read(buf, read, buf.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    return buf;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Editor page unavailable: " + ex.Message);
                return null;
            }
        }

        void OnDestroy()
        {
            // Stops the bridge only when it started; it is null when disabled or when startup
            // failed.
            if (_server != null) _server.Stop();
        }

        /// <summary>
        /// NoInlining keeps this call in its own method, so H3MPGloveSync and the H3MP types it
        /// uses are only resolved when Awake calls it after finding H3MP.Mod.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void InstallGloveSync()
        {
            H3MPGloveSync.Install(gameObject, Logger, new Harmony("gt3posekit.loader.h3mp"));
        }

        /// <summary>
        /// Only direct children are checked, in child order, and the first HandPoseItem found is
        /// returned; t itself and deeper descendants are ignored.
        /// </summary>
        static JerryGloves.HandPoseItem DirectHpi(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                JerryGloves.HandPoseItem h = t.GetChild(i).GetComponent<JerryGloves.HandPoseItem>();
                if (h != null) return h;
            }
            return null;
        }
    }
}
