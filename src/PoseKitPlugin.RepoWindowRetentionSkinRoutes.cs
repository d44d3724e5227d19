/*
 * Builds the text and floating VR window that offer pose updates from the repository, and answers
 * the glove-skin requests for listing, reading, uploading, deleting, saving and applying skins.
 * Each frame, UpdateRetention blends the Retain and Insert poses into hands placed on magazines.
 * It also latches a hand to the magazine visual while a railed magazine is pushed in, and can keep
 * that hand on the magazine after it seats. Per-hand easing state lives in _retainWatch, keyed by
 * the hand object's instance ID, and seat holds live in _seatHold, keyed by side. The optional
 * 6FingerReload and Kickback fields are found once through reflection and cached in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using Sodalite.Api;
using Sodalite.UiWidgets;
using UnityEngine;
using UnityEngine.UI;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // Summary of what the repository has that is new.
        string RepoSummary()
        {
            // Each update goes into exactly one bucket. A conflict always counts as blocked, even
            // if it also overlaps; otherwise any overlap makes it updated, and the rest are new.
            List<string> fresh = new List<string>(), changed = new List<string>(), blocked = new List<string>();
            foreach (RepoUpdate u in _repoUpdates)
            {
                // An update whose set has a null or empty name is listed under its key instead.
                string label = !string.IsNullOrEmpty(u.set.name) ? u.set.name : u.key;
                if (u.conflict) blocked.Add(label);
                else if (u.overlapping.Count > 0) changed.Add(label);
                else fresh.Add(label);
            }
            // Only non-empty groups get a line, so two fresh sets A and B add just "\n2 new: A, B"
            // under the header, followed by the closing question.
            StringBuilder sb = new StringBuilder("New poses on GitHub (" + _repoName.Value + ")\n");
            if (fresh.Count > 0) sb.Append("\n" + fresh.Count + " new: " + Shorten(fresh));
            if (changed.Count > 0) sb.Append("\n" + changed.Count + " updated: " + Shorten(changed));
            if (blocked.Count > 0) sb.Append("\n" + blocked.Count + " would replace poses you made: " + Shorten(blocked)
                + "\n(Sync now keeps yours; Sync + replace mine backs yours up first.)");
            sb.Append("\n\nSync to the latest poses?");
            return sb.ToString();
        }

        /// <summary>
        /// Lists up to six names in full. With nine names, the first six are joined by commas and "
        /// and 3 more" is appended.
        /// </summary>
        static string Shorten(List<string> names)
        {
            if (names.Count <= 6) return string.Join(", ", names.ToArray());
            return string.Join(", ", names.GetRange(0, 6).ToArray()) + " and " + (names.Count - 6) + " more";
        }

        // ---- Pose update panel -------------------------------------------
        // A small movable window that appears when the repository check finds
        // new poses, with its own buttons.

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowRepoPanel()
        {
            // The panel object is created once and then reused. BuildRepoPanel is attached to its
            // Configure event only at that point, so the handler is never added twice.
            LockablePanel panel = _repoPanelApi as LockablePanel;
            if (panel == null)
            {
                panel = new LockablePanel();
                panel.Configure += BuildRepoPanel;
                _repoPanelApi = panel;
            }
            _repoPanel = panel.GetOrCreatePanel();
            _repoPanel.SetActive(true);
            // The window is placed 0.7 units ahead of the head along the horizontal part of the
            // view direction and 0.1 below head height. It faces along that same flattened
            // direction.
            Transform head = GM.CurrentPlayerBody.Head;
            Vector3 fwd = head.forward;
            fwd.y = 0f;
            // Looking nearly straight up or down leaves almost no horizontal part (length under
            // 0.01). World forward is used instead, so Normalize and LookRotation get a usable
            // direction.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();
            _repoPanel.transform.position = head.position + fwd * 0.7f - Vector3.up * 0.1f;
            _repoPanel.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
            // The replace button is offered only when at least one update would overwrite the
            // player's own poses.
            bool anyConflict = _repoUpdates.Exists(delegate(RepoUpdate u) { return u.conflict; });
            // Passing null changes only the text. ShowRepoButtons then switches the panel into
            // asking mode.
            SetRepoPanel(RepoSummary(), null);
            ShowRepoButtons(true, anyConflict);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void BuildRepoPanel(GameObject panel)
        {
            // The map is emptied before a new panel is built, because ShowRepoButtons looks
            // buttons up in it by key and must not find entries from an older panel object.
            _repoButtons.Clear();
            // If the expected canvas path is missing, the window is left without text or buttons
            // and _repoText keeps its old value.
            Transform canvas = panel.transform.Find("OptionsCanvas_0_Main/Canvas");
            if (canvas == null)
            {
                Logger.LogError("Pose update window: panel canvas not found");
                return;
            }

            // Intro line on the left, then a grid of action buttons.
            UiWidget.CreateAndConfigureWidget<TextWidget>(canvas.gameObject, delegate(TextWidget t)
            {
                Place(t.RectTransform, 0.07f, new Vector2(504.5714f, 198.85715f), new Vector2(0f, 60f));
                t.Text.alignment = TextAnchor.UpperLeft;
                t.Text.fontSize = 20;
                t.Text.resizeTextForBestFit = true;
                t.Text.resizeTextMinSize = 9;
                t.Text.resizeTextMaxSize = 20;
                t.Text.color = Color.white;
                t.Text.text = "PoseKit";
                // Kept so that SetRepoPanel can rewrite the message later.
                _repoText = t.Text;
            });

            UiWidget.CreateAndConfigureWidget<GridLayoutWidget>(canvas.gameObject, BuildRepoButtons);
        }

        /// <summary>
        /// Asking mode shows sync, later and skip, and hides close; result mode shows only close.
        /// The replace button follows offerReplace in both modes, and any key missing from the map
        /// is simply skipped.
        /// </summary>
        void ShowRepoButtons(bool asking, bool offerReplace)
        {
            GameObject go;
            if (_repoButtons.TryGetValue("sync", out go)) go.SetActive(asking);
            if (_repoButtons.TryGetValue("replace", out go)) go.SetActive(offerReplace);
            if (_repoButtons.TryGetValue("later", out go)) go.SetActive(asking);
            if (_repoButtons.TryGetValue("skip", out go)) go.SetActive(asking);
            if (_repoButtons.TryGetValue("close", out go)) go.SetActive(!asking);
        }

        /// <summary>
        /// A null offerReplace updates only the message. A value also switches the buttons to
        /// result mode with close showing.
        /// </summary>
        void SetRepoPanel(string text, bool? offerReplace)
        {
            if (_repoText != null) _repoText.text = text;
            if (offerReplace.HasValue) ShowRepoButtons(false, offerReplace.Value);
        }

        void CloseRepoPanel()
        {
            // The window is only deactivated, so the next ShowRepoPanel reuses and reactivates the
            // same object.
            if (_repoPanel != null) _repoPanel.SetActive(false);
        }

        // Config lives in BepInEx/config/gt3posekit.loader.cfg, regenerated with
        // defaults if deleted.
        void BindInsertConfig()
        {
            // UpdateRetention reads this setting both for latching during a railed insert and for
            // holding the hand after the magazine seats.
            _latchInsert = Config.Bind("Magazine", "LatchHandWhenInserting", true,
                "With the 6FingerReload mod: while a posed magazine is being pushed into the magwell, the hand follows the magazine into the gun (instead of staying where the magazine really is, at your controller). With 6FingerReload or H3VR Plus: after the magazine seats, the hand stays on it in the Inserting pose until you let go of the grip or move the hand away.");
        }

        // 6FingerReload's static acceptedRailedMag field, or null.
        static FVRFireArmMagazine RailedMag()
        {
            // Probe with AccessTools.TypeByName + AccessTools.Field, which return
            // null instead of throwing when the mod isn't installed.
            if (!_sfrLooked) { _sfrLooked = true;
                // The flag is set before the lookup, so a missing mod costs one probe and not one
                // per frame.
                Type g = AccessTools.TypeByName("NGA.SixFingerReload");
                _sfrRailed = g != null ? AccessTools.Field(g, "acceptedRailedMag") : null; }
            if (_sfrRailed == null) return null;
            // The field is static, so it is read with a null target. Any exception, or a value
            // that isn't a magazine, yields null.
            try { return _sfrRailed.GetValue(null) as FVRFireArmMagazine; } catch { return null; }
        }

        // Kickback's GuidedInsert: the weighted lift (Guide.W) of the guide for this
        // magazine, 1 while that guide is sliding or hooked, or 0 when there is none.
        static float GuidedWeight(FVRFireArmMagazine mag)
        {
            // Looked up once: the static Guides dictionary keyed by magazine, plus the W, Phase
            // and Hooked fields of the nested Guide type. Each of these may come back null on its
            // own.
            if (!_hpLooked) { _hpLooked = true;
                Type g = AccessTools.TypeByName("Kickback.Reload.GuidedInsert");
                FieldInfo gf = g != null ? AccessTools.Field(g, "Guides") : null;
                try { _hpGuides = gf != null ? gf.GetValue(null) as IDictionary : null; } catch { _hpGuides = null; }
                Type gs = g != null ? g.GetNestedType("Guide", BindingFlags.Public | BindingFlags.NonPublic) : null;
                if (gs != null) { _hpW = AccessTools.Field(gs, "W"); _hpPhase = AccessTools.Field(gs, "Phase");
                    _hpHooked = AccessTools.Field(gs, "Hooked"); } }
            if (_hpGuides == null || mag == null) return 0f;
            try {
                if (!_hpGuides.Contains(mag)) return 0f;
                object v = _hpGuides[mag];
                if (v == null) return 0f;
                // Phase is compared through its string form, so no reference to the mod's enum
                // type is needed.
                if (_hpPhase != null && _hpPhase.GetValue(v).ToString() == "Sliding") return 1f;
                if (_hpHooked != null && (bool)_hpHooked.GetValue(v)) return 1f;
                // W must hold a boxed double, because any other type fails to unbox and the catch
                // returns 0. The value is clamped, so 1.3 gives 1 and -0.2 gives 0. If the W field
                // is missing while a guide exists, 1 is returned.
                return _hpW != null ? Mathf.Clamp01((float)(double)_hpW.GetValue(v)) : 1f;
            } catch { return 0f; }
        }

        // Whether this injected hand is the one held on a seated magazine for that side.
        bool SeatHolding(Injected e, bool left)
        {
            SeatHold h;
            // A hold matches only when it refers to this same injected entry, not merely one on
            // the same magazine.
            return _seatHold.TryGetValue(left, out h) && h != null && h.e == e;
        }

        bool WristNear(SeatHold h, FVRViveHand hand)
        {
            // Distance from the hand to the idle pose's first joint, which stands
            // in for the posed hand's position.
            JerryGloves.HandPose idle = GetSlot(h.e.hpi, "Idle" + (h.left ? "L" : "R"));
            // Without an idle slot whose first finger exists there is no reference point, so the
            // hand counts as away.
            if (idle == null || idle.Fingers == null || idle.Fingers.Length == 0 || idle.Fingers[0] == null) return false;
            // World-space distance, compared against SeatHoldReach.
            return Vector3.Distance(hand.transform.position, idle.Fingers[0].transform.position) < SeatHoldReach;
        }

        // The idle hand-pose slot of the hand held on a seated magazine for that side, or null.
        internal JerryGloves.HandPose SeatHoldPose(bool left)
        {
            SeatHold h;
            // Returns null when there is no hold for that side or when the held entry has no hand
            // object.
            if (!_seatHold.TryGetValue(left, out h) || h == null || h.e.hpi == null) return null;
            return GetSlot(h.e.hpi, "Idle" + (left ? "L" : "R"));
        }

        static bool IsRailed(FVRFireArmMagazine mag)
        {
            // Railed means the magazine is not attached to a gun, is non-physical for loading, and
            // is the very magazine 6FingerReload currently reports as accepted.
            return mag != null && mag.FireArm == null && mag.IsNonPhysForLoad && RailedMag() == mag;
        }

        // Whether the magazine is joined to another magazine.
        static bool HasPalmedPartner(FVRFireArmMagazine mag)
        {
            // Either direction of the join counts, whether this magazine is the child or the
            // parent.
            return mag != null && (mag.GetMagChild() != null || mag.GetMagParent() != null);
        }

        // Blends the Retain and Insert poses into magazine-targeted hands while their
        // magazine is held, and keeps a hand on a magazine that has just seated.
        void UpdateRetention()
        {
            // Hands[0] is treated as the left hand throughout, so both hands must exist.
            FVRMovementManager mm = GM.CurrentMovementManager;
            if (mm == null || mm.Hands == null || mm.Hands.Length < 2) return;
            // Seat holds are updated before the loop, so the SeatHolding checks below see this
            // frame's releases.
            UpdateSeatHolds(mm.Hands);
            foreach (Injected e in _injected)
            {
                // Only magazine-targeted entries with a hand object, parent and magazine pose set
                // are handled.
                if (e.target != "mag" || e.hpi == null || e.parent == null || e.set == null || e.set.magazine == null) continue;
                // The watch entry lives across frames and carries the eased weights, the side and
                // the latch state for this hand object.
                int id = e.hpi.GetInstanceID();
                RetainWatch w;
                if (!_retainWatch.TryGetValue(id, out w))
                {
                    // Find the magazine that owns this hand object, walking up
                    // from its parent.
                    FVRFireArmMagazine owner = e.parent.GetComponentInParent<FVRFireArmMagazine>();
                    // Nothing is stored when no owning magazine is found, so the search is
                    // repeated next frame.
                    if (owner == null) continue;
                    w = new RetainWatch { mag = owner };
                    _retainWatch[id] = w;
                }
                FVRFireArmMagazine mag = w.mag;
                // A destroyed magazine compares equal to null here. Its entry stays until the
                // periodic cleanup below.
                if (mag == null) continue;

                bool held = mag.IsHeld && mag.m_hand != null;
                // Side is L only when held by Hands[0]. A magazine that is not held yields R here,
                // but w.left below keeps the last held side.
                bool left = held && mag.m_hand == mm.Hands[0];
                string side = left ? "L" : "R";

                // With the pose editor open on this set's Retain slot for the current side, the
                // Retain pose is shown at full weight without easing.
                bool forEditor = held && _vrPanel != null && _vrPanel.activeInHierarchy
                    && _vrTarget == "mag" && _vrSlot == "Retain" + side && _vrSet != null && SetKey(_vrSet) == SetKey(e.set);
                // The Retain pose is blended in only while held, only when the magazine is joined
                // to another one or is being edited, and only if a Retain pose exists for that
                // side.
                bool wantPalm = held && (forEditor || HasPalmedPartner(mag))
                    && FindPose(MagPoses(e.set.magazine, e.magId), "Retain" + side) != null;

                // The pose editor is showing this magazine's Insert pose.
                bool forEditorInsert = held && _vrPanel != null && _vrPanel.activeInHierarchy
                    && _vrTarget == "mag" && _vrSlot == "Insert" + side && _vrSet != null && SetKey(_vrSet) == SetKey(e.set);

                bool railed = IsRailed(mag);
                float guided = held ? GuidedWeight(mag) : 0f;
                // A magazine that was railed or guided in and has now seated on a gun:
                // hold the hand on it in the Insert pose.
                if (w.wasRailed && !held && mag.FireArm != null && _latchInsert.Value
                    && FindPose(MagPoses(e.set.magazine, e.magId), "Insert" + (w.left ? "L" : "R")) != null)
                    _seatHold[w.left] = new SeatHold { e = e, mag = mag, left = w.left };
                // Recorded after the check above, so that check always sees the previous frame's
                // value. A guided magazine counts once its weight passes 0.5.
                w.wasRailed = (railed || guided > 0.5f) && held;
                bool holding = SeatHolding(e, w.left);
                float targetInsert = 0f;
                // The editor's Insert slot forces 1 and its Retain slot forces 0; otherwise a
                // railed magazine targets 1 and a guided one targets its weight. For example, a
                // guide weight of 0.3 gives a target of 0.3.
                if (held && FindPose(MagPoses(e.set.magazine, e.magId), "Insert" + side) != null)
                    targetInsert = forEditorInsert ? 1f : (forEditor ? 0f : (railed ? 1f : guided));
                // During a seat hold the Insert blend jumps straight to full instead of easing in.
                if (holding)
                {
                    targetInsert = 1f;
                    w.insert = 1f;
                }
                // Latching is wanted only while the magazine is railed, still held and the setting
                // is on.
                UpdateLatch(e, w, mag, railed && held && _latchInsert.Value);
                // While a blend is still active, a switch of hands resets the old side to its rest
                // pose, so no half-blended fingers are left behind.
                if ((w.weight > 0f || w.insert > 0f) && held && w.left != left)
                {
                    // Hand moved to or from the other grip within the same eased
                    // hold - undo the blend on the old side before starting fresh.
                    ApplyRetainBlend(e, w.left, 0f, 0f);
                    w.weight = 0f;
                    w.insert = 0f;
                }
                // The side is left unchanged after release, so easing out is applied to the hand
                // that held the magazine.
                if (held) w.left = left;

                float lastW = w.weight;
                float lastI = w.insert;
                // Retain eases fully in or out over RetainBlendTime seconds, and Insert over 0.08
                // s. At 90 frames per second the Insert step is about 0.139, reaching 1 in eight
                // frames.
                w.weight = forEditor ? 1f : Mathf.MoveTowards(w.weight, wantPalm ? 1f : 0f, Time.deltaTime / RetainBlendTime);
                w.insert = forEditorInsert ? 1f : Mathf.MoveTowards(w.insert, targetInsert, Time.deltaTime / 0.08f);
                // The blend is also written on the frame a weight reaches 0, so that frame
                // restores the rest pose. SmoothStep eases both ends of the curve.
                if (w.weight > 0f || lastW > 0f || w.insert > 0f || lastI > 0f)
                    ApplyRetainBlend(e, w.left, Mathf.SmoothStep(0f, 1f, w.weight), Mathf.SmoothStep(0f, 1f, w.insert));
            }

            // Every few seconds, drop entries whose watched magazines were destroyed.
            if (Time.time > _retainWatchCleanup)
            {
                // Dead keys are collected first because entries can't be removed from a dictionary
                // while it is being enumerated.
                _retainWatchCleanup = Time.time + 5f;
                List<int> dead = new List<int>();
                foreach (KeyValuePair<int, RetainWatch> kv in _retainWatch)
                    if (kv.Value.mag == null) dead.Add(kv.Key);
                foreach (int id in dead) _retainWatch.Remove(id);
            }
        }

        // The palmed pose for a side, from a magazine's poses or from a list of them.
        internal static PalmedMag FindPalmed(MagazinePoses m, string side)
        {
            // A null MagazinePoses yields null.
            return m == null ? null : FindPalmed(m.palmed, side);
        }

        /// <summary>
        /// Returns the first non-null entry whose side matches exactly, or null for a null list or
        /// no match.
        /// </summary>
        internal static PalmedMag FindPalmed(PalmedMag[] list, string side)
        {
            if (list != null)
                foreach (PalmedMag p in list)
                    if (p != null && p.side == side) return p;
            return null;
        }

        internal PalmedMag PalmedFor(FVRFireArmMagazine held)
        {
            FVRMovementManager mm = GM.CurrentMovementManager;
            // Returns null unless the magazine is in a hand and both hands exist. The side is L
            // for Hands[0] and R otherwise.
            if (held == null || held.m_hand == null || mm == null || mm.Hands == null || mm.Hands.Length < 2) return null;
            string side = held.m_hand == mm.Hands[0] ? "L" : "R";
            PoseSet set = FindMagazineSet(held);
            return set != null ? FindPalmedFor(set.magazine, MagItemId(held), side) : null;
        }

        // While latched, the hand container follows the magazine's visual as it moves
        // away from where it sat when the latch began; on release the hand container's
        // own local pose is put back.
        void UpdateLatch(Injected e, RetainWatch w, FVRFireArmMagazine mag, bool want)
        {
            Transform hpi = e.hpi != null ? e.hpi.transform : null;
            Transform viz = mag.Viz;
            // Without a separate visual child that has a parent there is nothing to follow, so the
            // call is handled as a release.
            if (hpi == null || viz == null || viz == mag.transform || viz.parent == null) want = false;
            if (!want)
            {
                // On release, the hand container gets back the local pose it had when the latch
                // began.
                if (w.latched && hpi != null)
                {
                    hpi.localPosition = w.hpiPos;
                    hpi.localRotation = w.hpiRot;
                }
                w.latched = false;
                // While unlatched, the visual's local rest pose is recorded, but only when the
                // magazine is not non-physical for loading. The baseline therefore comes from
                // before the rail insert moves the visual.
                if (viz != null && viz != mag.transform && !mag.IsNonPhysForLoad)
                {
                    w.vizPos = viz.localPosition;
                    w.vizRot = viz.localRotation;
                }
                return;
            }
            // The hand container's local pose is captured once, on the first latched frame.
            if (!w.latched)
            {
                w.hpiPos = hpi.localPosition;
                w.hpiRot = hpi.localRotation;
                w.latched = true;
            }
            Transform vizParent = viz.parent;
            // The hand's home pose is taken relative to the visual's recorded rest pose and then
            // re-applied from the visual's current world pose. If the visual slides along its
            // axis, the hand slides with it and keeps the same offset from it.
            Quaternion inv = Quaternion.Inverse(w.vizRot);
            KeyValuePair<Vector3, Quaternion> home = HpiInVizParent(hpi, vizParent, w);
            Quaternion rot = inv * home.Value;
            Vector3 offset = inv * (home.Key - w.vizPos);
            // The offset is in the parent's local units, so it is scaled by the parent's lossy
            // scale before being turned into a world position.
            hpi.position = viz.position + viz.rotation * Vector3.Scale(offset, vizParent.lossyScale);
            hpi.rotation = viz.rotation * rot;
        }

        // The hand container's captured local pose, expressed in the frame of the
        // magazine visual's parent.
        static KeyValuePair<Vector3, Quaternion> HpiInVizParent(Transform hpi, Transform vizParent, RetainWatch w)
        {
            Transform parent = hpi.parent;
            // With no parent, or the same parent as the visual, the captured local values are
            // already in the right frame.
            if (parent == null || parent == vizParent)
                return new KeyValuePair<Vector3, Quaternion>(w.hpiPos, w.hpiRot);
            // Otherwise the pose goes through world space. The position includes the parent's
            // scale; the rotation uses rotations only.
            Vector3 worldPos = parent.TransformPoint(w.hpiPos);
            Quaternion worldRot = parent.rotation * w.hpiRot;
            return new KeyValuePair<Vector3, Quaternion>(vizParent.InverseTransformPoint(worldPos), Quaternion.Inverse(vizParent.rotation) * worldRot);
        }

        // Writes the Idle and Fore slots' finger joints, blended from their rest pose
        // towards the Retain pose by weight and then towards the Insert pose by insert.
        void ApplyRetainBlend(Injected e, bool left, float weight, float insert)
        {
            string side = left ? "L" : "R";
            PoseData[] poses = MagPoses(e.set.magazine, e.magId);
            PoseData retain = FindPose(poses, "Retain" + side);
            PoseData inserting = FindPose(poses, "Insert" + side);
            // A missing pose forces its own weight to 0, and with both missing nothing is written.
            if (retain == null) weight = 0f;
            if (inserting == null) insert = 0f;
            if (retain == null && inserting == null) return;
            foreach (string slot in new string[] { "Idle", "Fore" })
            {
                JerryGloves.HandPose hand = GetSlot(e.hpi, slot + side);
                // The Fore slot falls back to the Idle pose as its rest pose when it has no pose
                // of its own.
                PoseData rest = FindPose(poses, slot + side) ?? FindPose(poses, "Idle" + side);
                if (hand == null || hand.Fingers == null || rest == null) continue;
                // Only joints present in the hand and in every pose in use are written.
                int count = Mathf.Min(hand.Fingers.Length, rest.joints.Length);
                if (retain != null) count = Mathf.Min(count, retain.joints.Length);
                if (inserting != null) count = Mathf.Min(count, inserting.joints.Length);
                for (int j = 0; j < count; j++)
                {
                    if (hand.Fingers[j] == null) continue;
                    Transform joint = hand.Fingers[j].transform;
                    Vector3 pos = rest.joints[j].Pos;
                    Quaternion rot = rest.joints[j].Rot;
                    // Rest is blended toward Retain first, and that result toward Insert. An
                    // insert of 1 therefore gives pure Insert whatever the weight, and weight 1
                    // with insert 0.5 sits halfway between Retain and Insert.
                    if (retain != null && weight > 0f)
                    {
                        pos = Vector3.Lerp(pos, retain.joints[j].Pos, weight);
                        rot = Quaternion.Slerp(rot, retain.joints[j].Rot, weight);
                    }
                    if (inserting != null && insert > 0f)
                    {
                        pos = Vector3.Lerp(pos, inserting.joints[j].Pos, insert);
                        rot = Quaternion.Slerp(rot, inserting.joints[j].Rot, insert);
                    }
                    joint.localPosition = pos;
                    joint.localRotation = rot;
                }
            }
        }

        // ---- Glove skins -------------------------------------------------

        // Which skin file kind a file name stands for, or null when it isn't one.
        static string SkinMapKind(string fileName)
        {
            // A .glb file is always the model, whatever its name. Images other than .png, .jpg or
            // .jpeg are never maps.
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext == ".glb") return "model";
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") return null;
            // The stem is lowercased and stripped of underscores, hyphens and spaces, so
            // "Base_Color.PNG" becomes "basecolor" and maps to base.
            string stem = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
            // Checks run in this order, so a stem containing both "normal" and "color" counts as
            // normal.
            if (stem.Contains("normal")) return "normal";
            if (stem.Contains("packed") || stem.Contains("alloy") || stem.Contains("materialmap")) return "packed";
            if (stem.Contains("emission") || stem.Contains("emissive")) return "emission";
            if (stem.Contains("basecolor") || stem.Contains("albedo") || stem.Contains("diffuse") || stem.Contains("color")) return "base";
            return null;
        }

        static string SafeSkinName(string name)
        {
            // Null becomes empty. Invalid file-name characters become '_', leading and trailing
            // dots and spaces are trimmed, and the result is cut to 64 characters; "my:skin."
            // becomes "my_skin".
            name = (name ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            name = name.Trim('.', ' ');
            if (name.Length > 64) name = name.Substring(0, 64).Trim('.', ' ');
            return name;
        }

        string KnownSkinDir(string name)
        {
            // Skins are scanned lazily on the first lookup.
            if (!_skinsScanned) ScanSkins();
            string dir;
            if (name == null || !_skinDirs.TryGetValue(name, out dir)) return null;
            return dir;
        }

        // A skin the editor may write to: its name must already be a safe folder name.
        bool IsOwnSkin(string name, out string dir)
        {
            dir = null;
            string safe = SafeSkinName(name);
            // The name must already equal its sanitized form. "a/b" is rejected because it would
            // become "a_b", and so is an empty name.
            if (safe == "" || safe != (name ?? "").Trim()) return false;
            dir = Path.Combine(SkinsDir, safe);
            return true;
        }

        bool HandleSkinRequest(string method, string path, Dictionary<string, string> q, string body, out int status, out string json)
        {
            status = 200;
            json = null;
            // Returns false for any other path so the caller can route it elsewhere. When it
            // returns true, status and json are set.
            if (path != "/skins" && path != "/skinfile" && path != "/skin" && path != "/skinapply" && path != "/glovemodel") return false;
            string name;
            q.TryGetValue("name", out name);
            name = name ?? "";

            // Every non-POST method is a read. Only /skins, /glovemodel and /skinfile answer it;
            // the rest get 405.
            if (method != "POST")
            {
                if (path == "/skins")
                {
                    json = JsonUtility.ToJson(ListSkins());
                    return true;
                }
                if (path == "/glovemodel")
                {
                    string error;
                    byte[] rig;
                    try
                    {
                        rig = BuildGloveRig(out error);
                    }
                    catch (Exception ex)
                    {
                        rig = null;
                        error = ex.Message;
                        Logger.LogError("Glove rig export: " + ex);
                    }
                    // Either a thrown exception or a null rig ends in 409, carrying the error text
                    // when there is one.
                    if (rig == null)
                    {
                        status = 409;
                        json = ModelServer.Err(error ?? "The glove rig could not be exported");
                        return true;
                    }
                    json = JsonUtility.ToJson(new SkinFileData { file = "glove-rig.glb", kind = "model", data = Convert.ToBase64String(rig) });
                    return true;
                }
                if (path == "/skinfile")
                {
                    string file;
                    q.TryGetValue("file", out file);
                    // Reads are limited to folders of known skins. GetFileName strips any
                    // directory part, so "../x.png" is looked for as "x.png" inside the skin
                    // folder.
                    string known = KnownSkinDir(name);
                    file = Path.GetFileName(file ?? "");
                    string full = known != null && file != "" ? Path.Combine(known, file) : null;
                    if (full == null || !File.Exists(full) || SkinMapKind(file) == null)
                    {
                        status = 404;
                        json = ModelServer.Err("No such skin texture");
                        return true;
                    }
                    // Files larger than MaxSkinImage are refused with 413 and are not read.
                    if (new FileInfo(full).Length > MaxSkinImage)
                    {
                        status = 413;
                        json = ModelServer.Err(file + " is too large to preview");
                        return true;
                    }
                    json = JsonUtility.ToJson(new SkinFileData { file = file, kind = SkinMapKind(file), data = Convert.ToBase64String(File.ReadAllBytes(full)) });
                    return true;
                }
                status = 405;
                json = ModelServer.Err("Use POST for " + path);
                return true;
            }

            // Every write, including applying a skin, is refused with 403 while live import is
            // off.
            if (!_allowLive.Value)
            {
                status = 403;
                json = ModelServer.Err("Saving from the editor is turned off ([Editor bridge] AllowLiveImport)");
                return true;
            }

            if (path == "/skinapply")
            {
                // An empty name skips the existence check and is passed to SetSkin unchanged.
                if (name != "" && KnownSkinDir(name) == null)
                {
                    status = 404;
                    json = ModelServer.Err("No skin called '" + name + "'");
                    return true;
                }
                SetSkin(name);
                json = JsonUtility.ToJson(new SkinSaved { name = name, current = _skinName.Value, applied = true });
                return true;
            }

            string dir;
            // Uploads, deletes and settings saves need a name that is already a valid folder name.
            if (!IsOwnSkin(name, out dir))
            {
                status = 400;
                json = ModelServer.Err("Give the skin a name that works as a folder name");
                return true;
            }

            if (path == "/skinfile")
            {
                string kind, delete;
                q.TryGetValue("kind", out kind);
                q.TryGetValue("delete", out delete);
                // The kind must be one listed in SkinKinds.
                if (kind == null || Array.IndexOf(SkinKinds, kind) < 0)
                {
                    status = 400;
                    json = ModelServer.Err("Unknown skin file kind");
                    return true;
                }
                Directory.CreateDirectory(dir);
                // All existing files of this kind go just before the new one is written, whatever
                // their extension, so a skin never holds both a .png and a .jpg for one map, and an
                // upload that is refused keeps the old file. For a delete request this is the whole job.
                Action clearKind = delegate
                {
                    foreach (string f in Directory.GetFiles(dir))
                        if (SkinMapKind(Path.GetFileName(f)) == kind) File.Delete(f);
                };
                if (delete == "1")
                {
                    clearKind();
                    json = "{\"ok\":true}";
                    return true;
                }

                SkinUpload upload;
                try
                {
                    // A missing or non-string data field becomes "". A parse exception leaves
                    // upload null, which decodes to zero bytes and is then refused as empty.
                    Dictionary<string, object> obj = MiniJson.Parse(body ?? "") as Dictionary<string, object>;
                    object data;
                    upload = new SkinUpload { data = obj != null && obj.TryGetValue("data", out data) ? (data as string ?? "") : "" };
                }
                catch { upload = null; }

                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(upload != null ? (upload.data ?? "") : "");
                }
                catch
                {
                    status = 400;
                    json = ModelServer.Err("The texture wasn't sent correctly");
                    return true;
                }
                // Zero-length data is refused here as well as data over MaxSkinImage.
                if (bytes.Length == 0 || bytes.Length > MaxSkinImage)
                {
                    status = 400;
                    json = ModelServer.Err("The file is empty or larger than 24 MB");
                    return true;
                }

                // The model is parsed before the old one is removed, so an unreadable upload
                // leaves the skin as it was. It is always saved as model.glb.
                if (kind == "model")
                {
                    try
                    {
                        Glb.Read(bytes);
                    }
                    catch (Exception ex)
                    {
                        status = 400;
                        json = ModelServer.Err("That model can't be used: " + ex.Message);
                        return true;
                    }
                    clearKind();
                    File.WriteAllBytes(Path.Combine(dir, "model.glb"), bytes);
                    json = "{\"ok\":true,\"file\":\"model.glb\"}";
                    return true;
                }

                // The leading signature bytes of PNG and JPEG are checked. The content, not the
                // requested kind, decides the file extension.
                bool png = bytes.Length > 8 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71;
                bool jpeg = bytes.Length > 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
                if (!png && !jpeg)
                {
                    status = 400;
                    json = ModelServer.Err("Textures must be PNG or JPEG images");
                    return true;
                }
                // The base name comes from SkinKindFile for the requested kind.
                string fileName = SkinKindFile[kind] + (png ? ".png" : ".jpg");
                clearKind();
                File.WriteAllBytes(Path.Combine(dir, fileName), bytes);
                json = "{\"ok\":true,\"file\":\"" + fileName + "\"}";
                return true;
            }

            SkinInfo info;
            try
            {
                // A parse exception gives 400, and an empty result falls back to default settings.
                info = JsonUtility.FromJson<SkinInfo>(body ?? "");
            }
            catch (Exception ex)
            {
                status = 400;
                json = ModelServer.Err("Not valid skin settings: " + ex.Message);
                return true;
            }
            if (info == null) info = new SkinInfo();
            Directory.CreateDirectory(dir);
            // Any recognized texture or model file in the folder is enough.
            bool hasMap = false;
            foreach (string f in Directory.GetFiles(dir))
                if (SkinMapKind(Path.GetFileName(f)) != null) hasMap = true;
            if (!hasMap)
            {
                status = 400;
                json = ModelServer.Err("Add at least one texture or a model before saving");
                return true;
            }
            File.WriteAllText(Path.Combine(dir, "skin.json"), JsonUtility.ToJson(info, true));
            string applyArg;
            bool apply = q.TryGetValue("apply", out applyArg) && applyArg == "1";
            // Rescanning lets KnownSkinDir find a folder created by this save.
            ScanSkins();
            // The skin is reapplied when apply=1 or when the saved skin is the current one,
            // compared without regard to case.
            if (apply || string.Equals(_skinName.Value, name, StringComparison.OrdinalIgnoreCase)) SetSkin(name);
            Logger.LogInfo("Glove skin '" + name + "' saved from the editor" + (apply ? " and applied" : ""));
            json = JsonUtility.ToJson(new SkinSaved { name = name, current = _skinName.Value, applied = apply });
            return true;
        }

        void SetSkin(string name)
        {
            // The config value is written only when it differs, but the skin is reloaded either
            // way.
            if (_skinName.Value != name) _skinName.Value = name;
            ReloadSkin();
        }
    }
}
