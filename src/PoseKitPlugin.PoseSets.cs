/*
 * Wires wrist-menu buttons and hotkeys to PoseKit actions, loads JSON pose sets from _dir into
 * four lookup tables (gun by item ID, gun by object name, magazine by ID, magazine by type), and
 * injects hand pose items into held objects that match a set. Update drives the per-frame work:
 * after the hotkeys, the bridge pump and the ghost and hand helpers, it passes each hand's held
 * root object to TryInject, which examines each instance only once until _checked is cleared.
 * ApplyLive swaps a set in at runtime and updates, rebuilds or removes the tracked injections that
 * use it. Reload tears down injected items and reloads everything from disk. SetKey gives each set
 * the identity used for both replacing and unregistering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using JerryGloves;
using FistVR;
using HarmonyLib;
using Sodalite;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.UI;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Adds one wrist-menu button per action; only the VR editor button passes the clicking
        /// hand on, and the others ignore it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterWristMenu()
        {
            AddButton("PoseKit: Capture L", _ => Capture(true));
            AddButton("PoseKit: Capture R", _ => Capture(false));
            AddButton("PoseKit: Rescan Folders", _ => Reload());
            AddButton("PoseKit: Dump rig", _ => DumpRig());
            AddButton("PoseKit: Export held model", _ => ExportHeldModel());
            AddButton("PoseKit: Open editor", _ => OpenEditor());
            AddButton("PoseKit: VR editor", h => OpenVrEditor(h));
            AddButton("PoseKit: Glove skins", _ => OpenSkinTablet());
            AddButton("PoseKit: Next glove skin", _ => NextSkin());
            AddButton("PoseKit: Search for glove skins", _ => SearchSkins());
            AddButton("PoseKit: Calibrate shoulders", _ => CalibrateShoulders());
        }

        /// <summary>
        /// Needs both a running bridge server and its page HTML, otherwise it only reports that. A
        /// browser launch failure is caught and the URL is shown so it can be opened by hand.
        /// </summary>
        private void OpenEditor()
        {
            if (_server == null || _server.PageHtml == null)
            {
                Notify("The editor bridge isn't running (check [Editor bridge] Enabled in gt3posekit.loader.cfg)");
                return;
            }
            string url = "http://127.0.0.1:" + _server.Port + "/";
            try
            {
                Application.OpenURL(url);
                Notify("Opened the PoseKit editor in your browser: " + url);
            }
            catch (Exception e)
            {
                Notify("Could not open a browser (" + e.Message + "). Open " + url + " yourself.");
            }
        }

        /// <summary>
        /// Adapts a hand-taking action to the Sodalite click event by forwarding the event's Hand,
        /// then appends the button to the global wrist menu list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddButton(string text, Action<FVRViveHand> onClick)
        {
            WristMenuButton b = new WristMenuButton(text, delegate(object sender, ButtonClickEventArgs args)
            {
                onClick(args.Hand);
            });
            WristMenuAPI.Buttons.Add(b);
        }

        // --- runtime ----------------------------------------------------------
        private void Update()
        {
            // GetKeyDown fires once per press, not while the key is held; the keyboard path to the
            // VR editor passes a null hand.
            if (Input.GetKeyDown(_keyCaptureL.Value)) Capture(true);
            if (Input.GetKeyDown(_keyCaptureR.Value)) Capture(false);
            if (Input.GetKeyDown(_keyReload.Value)) Reload();
            if (Input.GetKeyDown(_keyDumpRig.Value)) DumpRig();
            if (Input.GetKeyDown(_keyExportModel.Value)) ExportHeldModel();
            if (Input.GetKeyDown(_keyOpenEditor.Value)) OpenEditor();
            if (Input.GetKeyDown(_keyVrEditor.Value)) OpenVrEditor(null);
            // The bridge is serviced from Update, so whatever Pump does runs on Unity's main
            // thread within the frame.
            if (_server != null) _server.Pump(2);
            // Magazine release and retention only need updating while at least one injection is
            // tracked.
            if (_injected.Count > 0) UpdateMagRelease();
            if (_injected.Count > 0) UpdateRetention();

            // Each helper is guarded on its own so one failing doesn't stop the rest of Update; a
            // warning is logged only when _ghostWarned.Add reports a new key, so a repeating
            // failure logs once instead of every frame.
            try { UpdateGhost(); } catch (Exception e) { if (_ghostWarned.Add("update")) Logger.LogWarning("Ghost hands: " + e.Message); }
            try { UpdateHands(); } catch (Exception e) { if (_ghostWarned.Add("hands")) Logger.LogWarning("Empty hand and support grip: " + e.Message); }

            // With no pose sets registered nothing can be injected, so the hand scan and the
            // magazine context step are both skipped.
            if (_byItemId.Count == 0 && _byName.Count == 0
                && _magById.Count == 0 && _magByType.Count == 0) return;
            FVRMovementManager mm = GM.CurrentMovementManager;
            if (mm == null || mm.Hands == null) return;
            foreach (FVRViveHand hand in mm.Hands)
            {
                if (hand == null) continue;
                // TryInject returns at once for instances it has already examined, so calling it
                // every frame for the same held object costs little after the first time.
                FVRPhysicalObject io = RootObject(hand.CurrentInteractable);
                if (io != null) TryInject(io);
            }

            // The warning key includes the message, so each distinct failure text is logged once.
            try { UpdateMagContext(); } catch (Exception e)
            {
                if (_ghostWarned.Add("magctx:" + e.Message)) Logger.LogWarning("Magazine poses: " + e.Message);
            }
        }

        /// <summary>
        /// True only when at least one non-null entry has a non-empty joints array; a null array,
        /// or one whose entries all lack joints, counts as having no poses.
        /// </summary>
        private static bool HasPoses(PoseData[] poses)
        {
            if (poses == null) return false;
            foreach (PoseData p in poses)
            {
                if (p != null && p.joints != null && p.joints.Length != 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears all four tables before reading, so a deleted file's keys disappear. Each *.json
        /// except rig.json is read; only sets whose format is "gt3poses" and that have a match
        /// block are registered, so a magazine-only set without a match block is skipped here. A
        /// file that fails to read or parse is logged and skipped without stopping the others.
        /// </summary>
        private void LoadPoseSets()
        {
            _byItemId.Clear();
            _byName.Clear();
            _magById.Clear();
            _magByType.Clear();
            int count = 0;
            // When two files claim the same gun key, whichever is registered later overwrites the
            // earlier, so the file order returned here decides the winner.
            foreach (string file in Directory.GetFiles(_dir, "*.json"))
            {
                if (Path.GetFileName(file).Equals("rig.json", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    PoseSet set = JsonUtility.FromJson<PoseSet>(File.ReadAllText(file));
                    if (set == null || set.format != "gt3poses") continue;
                    if (set.match == null)
                    {
                        Logger.LogWarning(file + ": no match block, skipped");
                        continue;
                    }
                    Register(set);
                    count++;
                }
                catch (Exception e)
                {
                    Logger.LogError("Failed to read " + file + ": " + e.Message);
                }
            }
            Logger.LogInfo("Loaded " + count + " pose set(s).");
        }

        /// <summary>
        /// Gun keys are trimmed and stored one set per key, last writer wins. Magazine keys go into
        /// lists through AddMagKey, so several sets can share one magazine key. Base magazine poses
        /// register both item IDs and magazine types, but only when HasPoses finds usable base
        /// poses.
        /// </summary>
        private void Register(PoseSet set)
        {
            if (set.match != null)
            {
                foreach (string id in set.match.itemIds ?? new string[0])
                {
                    if (!string.IsNullOrEmpty(id)) _byItemId[id.Trim()] = set;
                }
                foreach (string name in set.match.objectNames ?? new string[0])
                {
                    if (!string.IsNullOrEmpty(name)) _byName[name.Trim()] = set;
                }
            }
            MagazinePoses mag = set.magazine;
            if (mag != null && HasPoses(mag.poses))
            {
                foreach (string id in mag.itemIds ?? new string[0])
                {
                    if (!string.IsNullOrEmpty(id)) AddMagKey(_magById, id.Trim(), set);
                }
                foreach (string type in mag.magazineTypes ?? new string[0])
                {
                    if (!string.IsNullOrEmpty(type)) AddMagKey(_magByType, type.Trim(), set);
                }
            }
            // Variants are checked independently of the base poses: a variant with usable poses
            // registers its item IDs even when the base magazine has none, and variants never
            // register magazine types.
            if (mag != null && mag.variants != null)
            {
                foreach (MagazineVariant variant in mag.variants)
                {
                    if (variant == null || !HasPoses(variant.poses)) continue;
                    foreach (string id in variant.itemIds ?? new string[0])
                    {
                        if (!string.IsNullOrEmpty(id)) AddMagKey(_magById, id.Trim(), set);
                    }
                }
            }
        }

        /// <summary>
        /// Identity used to replace and unregister sets: the trimmed name, else the first gun item
        /// ID as stored, else "mag:" plus the first magazine type, else "". For example, a set with
        /// no name, no gun IDs and magazineTypes ["STANAG"] gets "mag:STANAG". ApplyLive refuses
        /// the empty key.
        /// </summary>
        private static string SetKey(PoseSet s)
        {
            if (s == null) return "";
            if (!string.IsNullOrEmpty(s.name)) return s.name.Trim();
            if (s.match != null && s.match.itemIds != null && s.match.itemIds.Length != 0) return s.match.itemIds[0];
            if (s.magazine != null && s.magazine.magazineTypes != null && s.magazine.magazineTypes.Length != 0)
                return "mag:" + s.magazine.magazineTypes[0];
            return "";
        }

        /// <summary>
        /// Creates the list on first use, drops any set that has the same SetKey as the new one,
        /// then appends, so re-registering a set replaces it in place of duplicating it, and the
        /// newest set is always last in the list.
        /// </summary>
        private static void AddMagKey(Dictionary<string, List<PoseSet>> dict, string key, PoseSet set)
        {
            List<PoseSet> list;
            if (!dict.TryGetValue(key, out list)) dict[key] = list = new List<PoseSet>();
            list.RemoveAll(s => SetKey(s) == SetKey(set));
            list.Add(set);
        }

        /// <summary>
        /// Removes sets with this key from every list, not only one key's list, and then drops
        /// lists left empty so lookups never find an empty list. Empty keys are collected first
        /// because a Dictionary can't be changed while it is enumerated.
        /// </summary>
        private static void Unregister(Dictionary<string, List<PoseSet>> dict, string key)
        {
            List<string> empty = new List<string>();
            foreach (KeyValuePair<string, List<PoseSet>> entry in dict)
            {
                entry.Value.RemoveAll(s => SetKey(s) == key);
                if (entry.Value.Count == 0) empty.Add(entry.Key);
            }
            foreach (string k in empty) dict.Remove(k);
        }

        /// <summary>
        /// Removes every entry whose set has this SetKey, whatever the entry's own key is; the keys
        /// are gathered first for the same enumeration reason.
        /// </summary>
        private static void Unregister(Dictionary<string, PoseSet> dict, string key)
        {
            List<string> matching = new List<string>();
            foreach (KeyValuePair<string, PoseSet> entry in dict)
            {
                if (SetKey(entry.Value) == key) matching.Add(entry.Key);
            }
            foreach (string k in matching) dict.Remove(k);
        }

        /// <summary>
        /// Maps an injection target to poses: "gun", "mag" (variant chosen by magId), "pump", or
        /// "part:" followed by a path compared exactly with PartPoses.path, e.g. "part:Upper/Bolt"
        /// looks for path "Upper/Bolt". Other targets such as "support" or "pumpfore" return null
        /// here; ApplyLive computes those itself afterwards.
        /// </summary>
        private static PoseData[] PosesFor(PoseSet set, string target, string magId = null)
        {
            if (target == "gun") return set.poses;
            if (target == "mag") return MagPoses(set.magazine, magId);
            if (target == "pump") return set.pump == null ? null : set.pump.poses;
            if (target.StartsWith("part:"))
            {
                string path = target.Substring(5);
                foreach (PartPoses part in set.parts ?? new PartPoses[0])
                {
                    if (part != null && part.path == path) return part.poses;
                }
            }
            return null;
        }

        /// <summary>
        /// Any name that isn't one of the first seven slots, including a misspelt one, falls
        /// through to FireEndR.
        /// </summary>
        private static HandPose GetSlot(HandPoseItem h, string slot)
        {
            switch (slot)
            {
                case "IdleL": return h.IdleL;
                case "IdleR": return h.IdleR;
                case "ForeL": return h.ForeL;
                case "ForeR": return h.ForeR;
                case "FireStartL": return h.FireStartL;
                case "FireStartR": return h.FireStartR;
                case "FireEndL": return h.FireEndL;
                default: return h.FireEndR;
            }
        }

        /// <summary>
        /// Reuses an existing item only when its shape matches: first every slot in Slots must have
        /// a pose exactly when the data has a usable entry, and finger counts must equal joint
        /// counts. Any mismatch returns false before anything is written, so the caller rebuilds
        /// instead. For example, an IdleL pose with 15 fingers and data with 16 joints fails. When
        /// several data entries share a slot, the last one wins.
        /// </summary>
        private static bool UpdateInPlace(HandPoseItem h, PoseData[] data, bool hasTrigger)
        {
            Dictionary<string, PoseData> bySlot = new Dictionary<string, PoseData>();
            foreach (PoseData p in data ?? new PoseData[0])
            {
                if (p != null && !string.IsNullOrEmpty(p.slot) && p.joints != null && p.joints.Length != 0) bySlot[p.slot] = p;
            }
            foreach (string slot in Slots)
            {
                HandPose pose = GetSlot(h, slot);
                PoseData p;
                bool has = bySlot.TryGetValue(slot, out p);
                if ((pose != null) != has) return false;
                // A non-null pose here implies the previous check found the slot in bySlot, so p
                // is set whenever it is read.
                if (pose != null && (pose.Fingers == null || pose.Fingers.Length != p.joints.Length)) return false;
            }
            foreach (string slot in Slots)
            {
                HandPose pose = GetSlot(h, slot);
                if (pose == null) continue;
                PoseData p = bySlot[slot];
                for (int i = 0; i < pose.Fingers.Length; i++)
                {
                    // Null finger transforms are skipped without shifting indices, so joint i
                    // still goes to finger i.
                    if (pose.Fingers[i] == null) continue;
                    pose.Fingers[i].transform.localPosition = p.joints[i].Pos;
                    pose.Fingers[i].transform.localRotation = p.joints[i].Rot;
                }
            }
            // && binds tighter than ||, so trigger use needs the caller's flag and at least one
            // side with both fire-start and fire-end poses.
            h.hasTrigger = hasTrigger && (h.FireStartL != null && h.FireEndL != null || h.FireStartR != null && h.FireEndR != null);
            return true;
        }

        /// <summary>
        /// Points every HandsPoseSystem whose reflected lock field refers to the old item at the
        /// new one, so destroying the old item leaves no system locked to it; does nothing when the
        /// field wasn't found.
        /// </summary>
        private static void Relock(HandPoseItem oldHpi, HandPoseItem newHpi)
        {
            if (LockedHpiField == null) return;
            foreach (HandsPoseSystem system in UnityEngine.Object.FindObjectsOfType<HandsPoseSystem>())
            {
                if (system != null && LockedHpiField.GetValue(system) == (object)oldHpi) LockedHpiField.SetValue(system, newHpi);
            }
        }

        /// <summary>
        /// Unregisters every table entry with this set's key before registering it again, so IDs
        /// removed from the set stop matching. Each tracked injection is then dropped if its item
        /// or parent is gone, skipped if unrelated, or given recomputed poses and updated in place,
        /// rebuilt, or removed when no poses are left. Returns a JSON summary of those counts.
        /// </summary>
        private string ApplyLive(PoseSet set, bool save)
        {
            string key = SetKey(set);
            if (key == "") throw new Exception("pose set needs a name or an item ID");
            Unregister(_byItemId, key);
            Unregister(_byName, key);
            Unregister(_magById, key);
            Unregister(_magByType, key);
            Register(set);
            int updated = 0, rebuilt = 0, removed = 0;
            // Iterates a copy because entries are removed from _injected inside the loop.
            foreach (Injected inj in _injected.ToArray())
            {
                if (inj.hpi == null || inj.parent == null)
                {
                    _injected.Remove(inj);
                    continue;
                }
                // An injection is related when its set has the same key or shares a gun or
                // magazine key with the new set.
                if (SetKey(inj.set) != key && !SharesKeys(inj.set, set)) continue;
                // Order matters: the generic lookup is overridden for guns by frame-specific
                // poses, then Fore slots may be filled from Idle; a pumpfore injection gets null,
                // and so is removed, once the set has its own pump poses.
                PoseData[] poses = PosesFor(set, inj.target, inj.magId);
                if (inj.target == "gun") poses = GunPoses(set, inj.frame);
                if (inj.foreFromIdle) poses = WithForeFromIdle(poses);
                if (inj.target == "pumpfore")
                    poses = set.pump != null && HasPoses(set.pump.poses) ? null : ForeOnPump(set.poses, inj.frame);
                bool support = inj.target == "support";
                if (support) poses = SupportPoses(set.poses);
                bool trigger = inj.target == "gun" && set.hasTrigger;
                // An injection whose target has no usable poses in the new set is destroyed and
                // untracked rather than left with stale poses.
                if (!HasPoses(poses))
                {
                    Destroy(inj.hpi.gameObject);
                    _injected.Remove(inj);
                    removed++;
                    continue;
                }
                // Non-support items are moved to the first sibling slot; rebuilt support items are
                // placed last instead.
                if (!support) inj.hpi.transform.SetSiblingIndex(0);
                if (UpdateInPlace(inj.hpi, poses, trigger))
                {
                    updated++;
                }
                else
                {
                    HandPoseItem old = inj.hpi;
                    // A grab position is passed only for gun targets and only when the set enables
                    // useGrabPos.
                    inj.hpi = InjectHpi(inj.parent, poses, trigger, inj.target == "gun" && set.useGrabPos ? set.grabPos : null);
                    if (support)
                    {
                        inj.hpi.gameObject.name = SupportName;
                        inj.hpi.transform.SetAsLastSibling();
                    }
                    // Locks and support references are moved to the new item before the old one is
                    // destroyed; the keys are copied first because assigning dictionary values
                    // while enumerating its keys would invalidate the enumerator.
                    Relock(old, inj.hpi);
                    foreach (bool side in new List<bool>(_supportOn.Keys))
                    {
                        if (_supportOn[side] == old) _supportOn[side] = inj.hpi;
                    }
                    // DestroyImmediate removes the old item within this frame rather than at the
                    // end of it.
                    DestroyImmediate(old.gameObject);
                    rebuilt++;
                }
                // Tracking the new set keeps later edits matching this injection by its current
                // key.
                inj.set = set;
            }
            // After all rebuilds, every gun item is moved back to the first sibling slot.
            foreach (Injected inj in _injected)
            {
                if (inj.target == "gun" && inj.hpi != null) inj.hpi.transform.SetSiblingIndex(0);
            }
            // Clearing these makes the next Update re-examine held objects and makes auto copy
            // re-score against the new tables.
            _checked.Clear();
            _similarCache.Clear();
            string path = "";
            // Saving writes the set as indented JSON under PoseFileName(key) in _dir; without
            // saving, "saved" in the reply is empty.
            if (save)
            {
                path = Path.Combine(_dir, PoseFileName(key));
                File.WriteAllText(path, JsonUtility.ToJson(set, true));
            }
            Logger.LogInfo("Live update '" + key + "': " + updated + " updated, " + rebuilt + " rebuilt, " + removed + " removed"
                + (save ? ", saved to " + path : ""));
            // The reply is built by hand, so key and file name go through Esc to keep the JSON
            // string literals well formed.
            return "{\"ok\":true,\"key\":\"" + Esc(key) + "\",\"updated\":" + updated + ",\"rebuilt\":" + rebuilt
                + ",\"removed\":" + removed + ",\"saved\":\"" + Esc(path == "" ? "" : Path.GetFileName(path)) + "\"}";
        }

        /// <summary>
        /// Gun item IDs and object names are compared trimmed and case-insensitively. If either set
        /// names a gun, magazine keys are not considered, so a magazine-key overlap only links two
        /// sets that are both magazine-only. For example, two sets without gun keys that both list
        /// magazine type "STANAG" are related.
        /// </summary>
        private static bool SharesKeys(PoseSet first, PoseSet second)
        {
            Func<string[], string[], bool> overlap = (x, y) =>
            {
                if (x == null || y == null) return false;
                foreach (string s in x)
                {
                    foreach (string t in y)
                    {
                        if (!string.IsNullOrEmpty(s) && string.Equals(s.Trim(), (t ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
                return false;
            };
            if (first == null || second == null) return false;
            if (first.match != null && second.match != null
                && (overlap(first.match.itemIds, second.match.itemIds) || overlap(first.match.objectNames, second.match.objectNames))) return true;
            if (NamesGun(first) || NamesGun(second)) return false;
            return first.magazine != null && second.magazine != null
                && (overlap(first.magazine.itemIds, second.magazine.itemIds) || overlap(first.magazine.magazineTypes, second.magazine.magazineTypes));
        }

        /// <summary>
        /// Whitespace-only IDs and names don't count, so a match block holding only blanks still
        /// counts as naming no gun.
        /// </summary>
        private static bool NamesGun(PoseSet s)
        {
            if (s.match == null) return false;
            foreach (string id in s.match.itemIds ?? new string[0])
            {
                if (!string.IsNullOrEmpty(id) && id.Trim() != "") return true;
            }
            foreach (string name in s.match.objectNames ?? new string[0])
            {
                if (!string.IsNullOrEmpty(name) && name.Trim() != "") return true;
            }
            return false;
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added before quotes are not doubled
        /// again; other characters pass unchanged.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void Reload()
        {
            foreach (HandPoseItem hpi in UnityEngine.Object.FindObjectsOfType<HandPoseItem>())
            {
                if (hpi == null) continue;
                // Only injected or support items are destroyed; the game's own hand pose items
                // stay, and at once, so the next Update injects a held gun again instead of finding it posed.
                if (hpi.gameObject.name == InjectedName || hpi.gameObject.name == SupportName) DestroyImmediate(hpi.gameObject);
            }
            // Support references pointed at items destroyed above, so they are cleared together
            // with the tracking state.
            _supportOn.Clear();
            _injected.Clear();
            _checked.Clear();
            _similarCache.Clear();
            LoadPoseSets();
            LoadEmptyHand();
            ReloadSkin();
            // The counts are table keys, not sets: one set listing three item IDs adds three.
            Notify("Rescanned folders (" + (_byItemId.Count + _byName.Count) + " gun keys, "
                + (_magById.Count + _magByType.Count) + " magazine keys)");
        }

        /// <summary>
        /// Looks up by item ID first, then by the exact GameObject name, and only then tries auto
        /// copy from a similar gun.
        /// </summary>
        private PoseSet FindSet(FVRPhysicalObject phys)
        {
            PoseSet set;
            string id = phys.ObjectWrapper != null ? phys.ObjectWrapper.ItemID : null;
            if (!string.IsNullOrEmpty(id) && _byItemId.TryGetValue(id, out set)) return set;
            if (_byName.TryGetValue(phys.gameObject.name, out set)) return set;
            return AutoCopy(phys, id);
        }

        /// <summary>
        /// Returns null when the object dictionary isn't ready or has no such ID, which makes
        /// AutoCopyId fall back to ID similarity only.
        /// </summary>
        private static string DisplayNameOf(string itemId)
        {
            FVRObject obj;
            if (IM.OD == null || !IM.OD.TryGetValue(itemId, out obj) || obj == null) return null;
            return obj.DisplayName;
        }

        /// <summary>
        /// Auto copy applies only when the option is on, the object has an item ID, and it is an
        /// FVRFireArm that is not an FVRFireArmMagazine.
        /// </summary>
        private PoseSet AutoCopy(FVRPhysicalObject phys, string id)
        {
            if (!_autoCopy.Value || string.IsNullOrEmpty(id) || phys is FVRFireArmMagazine || !(phys is FVRFireArm)) return null;
            return AutoCopyId(id, phys.ObjectWrapper != null ? phys.ObjectWrapper.DisplayName : null);
        }

        /// <summary>
        /// Results, including null, are cached per ID, so a miss isn't re-scored until the cache is
        /// cleared. Candidates that opt out, or have neither gun poses nor parts, are skipped. Each
        /// score is the better of ID similarity and display-name similarity, and &gt;= lets a later
        /// equal score replace an earlier one: with scores 0.7 and 0.7, the second candidate wins.
        /// The configured threshold is the starting bar, so nothing below it is chosen.
        /// </summary>
        private PoseSet AutoCopyId(string id, string name)
        {
            PoseSet cached;
            if (_similarCache.TryGetValue(id, out cached)) return cached;
            PoseSet best = null;
            string bestKey = null;
            float bestScore = _autoCopyThreshold.Value;
            foreach (KeyValuePair<string, PoseSet> entry in _byItemId)
            {
                if (entry.Value == null || entry.Value.noAutoCopy) continue;
                if (!HasPoses(entry.Value.poses) && (entry.Value.parts == null || entry.Value.parts.Length == 0)) continue;
                float score = Similarity.Score(id, entry.Key);
                string otherName = DisplayNameOf(entry.Key);
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(otherName))
                    score = Math.Max(score, Similarity.Score(name, otherName));
                if (score >= bestScore)
                {
                    bestScore = score;
                    best = entry.Value;
                    bestKey = entry.Key;
                }
            }
            _similarCache[id] = best;
            if (best != null)
                Logger.LogInfo("Auto copy: " + id + " uses the poses of " + bestKey + " ('" + best.name + "', similarity " + bestScore.ToString("0.00") + ")");
            return best;
        }

        private PoseSet FindMagazineSet(FVRFireArmMagazine mag)
        {
            return ChooseMagSet(mag);
        }

        /// <summary>
        /// Prefers the transform of the object's GameObject property and falls back to the
        /// component's own transform when that is null.
        /// </summary>
        private static Transform HpiParent(FVRInteractiveObject io)
        {
            return io.GameObject != null ? io.GameObject.transform : io.transform;
        }

        /// <summary>
        /// Checks direct children only; a HandPoseItem deeper down doesn't count.
        /// </summary>
        private static bool HasDirectHpi(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                if (t.GetChild(i).GetComponent<HandPoseItem>() != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the slash path from just below root down to t, e.g. root Gun with t at
        /// Gun/Upper/Bolt gives "Upper/Bolt"; t equal to root gives "".
        /// </summary>
        private static string RelPath(Transform root, Transform t)
        {
            List<string> names = new List<string>();
            for (; t != null && t != root; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names.ToArray());
        }

        /// <summary>
        /// A part is any interactive object under the root other than the root itself, a physical
        /// object, an alternate grip, or something inside a HandPoseItem, which keeps injected
        /// items out.
        /// </summary>
        private static bool IsPart(FVRInteractiveObject io, Transform root)
        {
            return io != null && io.transform != root && !(io is FVRPhysicalObject) && !(io is FVRAlternateGrip)
                && io.GetComponentInParent<HandPoseItem>() == null;
        }

        /// <summary>
        /// Includes inactive children and skips the plain FVRAlternateGrip type, considering only
        /// subclasses; TubeFedShotgunHandle ranks above ClosedBoltForeHandle, which ranks above any
        /// other subclass, and ties keep the first one found.
        /// </summary>
        private static FVRAlternateGrip FindPump(Transform root)
        {
            FVRAlternateGrip best = null;
            int bestRank = int.MaxValue;
            foreach (FVRAlternateGrip grip in root.GetComponentsInChildren<FVRAlternateGrip>(true))
            {
                if (grip == null || grip.GetType() == typeof(FVRAlternateGrip) || grip.GetComponentInParent<HandPoseItem>() != null) continue;
                string type = grip.GetType().Name;
                int rank = type == "TubeFedShotgunHandle" ? 0 : type == "ClosedBoltForeHandle" ? 1 : 2;
                if (rank < bestRank)
                {
                    best = grip;
                    bestRank = rank;
                }
            }
            return best;
        }

        /// <summary>
        /// Copies non-null entries and adds ForeL or ForeR from the matching Idle entry when that
        /// Fore slot is absent, e.g. IdleL, IdleR and ForeR yields an added ForeL. The added
        /// entries share the Idle joints array rather than copying it.
        /// </summary>
        private static PoseData[] WithForeFromIdle(PoseData[] data)
        {
            List<PoseData> result = new List<PoseData>();
            bool hasForeL = false, hasForeR = false;
            PoseData idleL = null, idleR = null;
            foreach (PoseData p in data ?? new PoseData[0])
            {
                if (p == null) continue;
                result.Add(p);
                if (p.slot == "ForeL") hasForeL = true;
                if (p.slot == "ForeR") hasForeR = true;
                if (p.slot == "IdleL") idleL = p;
                if (p.slot == "IdleR") idleR = p;
            }
            if (!hasForeL && idleL != null) result.Add(new PoseData { slot = "ForeL", joints = idleL.joints });
            if (!hasForeR && idleR != null) result.Add(new PoseData { slot = "ForeR", joints = idleR.joints });
            return result.ToArray();
        }

        /// <summary>
        /// An exact relative-path match anywhere under the root wins over the type-name fallback,
        /// which takes the first part of that type.
        /// </summary>
        private static FVRInteractiveObject FindPart(Transform root, PartPoses part)
        {
            FVRInteractiveObject[] all = root.GetComponentsInChildren<FVRInteractiveObject>(true);
            foreach (FVRInteractiveObject io in all)
            {
                if (IsPart(io, root) && RelPath(root, io.transform) == part.path) return io;
            }
            if (!string.IsNullOrEmpty(part.type))
            {
                foreach (FVRInteractiveObject io in all)
                {
                    if (IsPart(io, root) && io.GetType().Name == part.type) return io;
                }
            }
            return null;
        }

        /// <summary>
        /// The instance is marked as examined before any work, so a failed injection isn't retried
        /// every frame. A matching gun set returns even when injection throws, so magazine poses
        /// are never tried on that object. A magazine is skipped when its parent already has a
        /// direct HandPoseItem child.
        /// </summary>
        private void TryInject(FVRPhysicalObject phys)
        {
            int id = phys.GetInstanceID();
            if (_checked.Contains(id)) return;
            _checked.Add(id);
            PoseSet set = FindSet(phys);
            if (set != null)
            {
                try
                {
                    InjectGun(phys, set);
                }
                catch (Exception e)
                {
                    Logger.LogError("Could not apply '" + set.name + "': " + e);
                }
                return;
            }
            FVRFireArmMagazine mag = phys as FVRFireArmMagazine;
            if (mag == null) return;
            set = FindMagazineSet(mag);
            if (set == null) return;
            Transform parent = HpiParent(mag);
            if (HasDirectHpi(parent)) return;
            try
            {
                string magId = MagItemId(mag);
                PoseData[] poses = MagPoses(set.magazine, magId);
                if (!HasPoses(poses)) return;
                Track(InjectHpi(parent, poses, false, null), parent, set, "mag");
                // The magazine ID is stored on the newest _injected entry right after Track, so
                // ApplyLive can later pass it to PosesFor to pick this magazine's variant poses.
                _injected[_injected.Count - 1].magId = magId;
                Logger.LogInfo("Applied magazine poses from '" + set.name + "' to " + mag.gameObject.name);
            }
            catch (Exception e)
            {
                Logger.LogError("Could not apply magazine poses from '" + set.name + "': " + e);
            }
        }
    }
}
