/*
 * Builds hand-pose components (HandPoseItem objects) on guns, their parts, pumps and a support
 * grip from stored pose sets. It also captures, dumps and exports the gloves' hand rig, glove
 * model, per-object hand captures and held-object models as JSON. InjectGun resolves each target's
 * HPI parent, injects unless one is already present, and records every injection through Track.
 * InjectHpi lays the poses out as an inactive child hierarchy and activates it last. The capture
 * paths read finger transforms from a HandsPoseSystem and use ToGunSpace to store them relative to
 * the held object, so that InjectHpi can later rebuild them under that object.
 */
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using JerryGloves;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs four independent passes in order: the gun's own HPI, the support grip, per-part
        /// HPIs and the pump HPI. Each pass skips a target that already has an HPI, or for the
        /// support grip one that FindSupport already finds.
        /// </summary>
        private void InjectGun(FVRPhysicalObject phys, PoseSet set)
        {
            Transform root = phys.transform;
            Transform parent = HpiParent(phys);

            FVRAlternateGrip pumpNow = FindPump(root);
            // The pump's HPI parent, expressed in gun space, or null without a pump. GunPoses uses
            // it to turn pump Idle poses into gun Foregrip poses, and it is stored with the gun
            // injection.
            Xf pumpFrame = pumpNow != null ? ToGunSpace(root, HpiParent(pumpNow)) : null;
            PoseData[] gunPoses = GunPoses(set, pumpFrame);
            // The gun HPI is injected only when there is at least one usable pose and the parent
            // carries no HPI yet.
            if (HasPoses(gunPoses) && !HasDirectHpi(parent))
            {
                // The recorded grab point is passed on only when the set opts in through
                // useGrabPos.
                Track(InjectHpi(parent, gunPoses, set.hasTrigger, set.useGrabPos ? set.grabPos : null),
                    parent, set, "gun", frame: pumpFrame);
                Logger.LogInfo("Applied pose set '" + set.name + "' to " + phys.gameObject.name);
            }

            // The support grip needs both a qualifying firearm and at least one non-empty Foregrip
            // pose in the set.
            if (SupportsStabilizationPose(phys, root) && HasForePoses(set.poses))
            {
                if (FindSupport(parent) == null)
                {
                    // Not injected yet: the set's Foregrip poses serve as the support hand's poses.
                    HandPoseItem support = InjectHpi(parent, SupportPoses(set.poses), false, null);
                    // FindSupport looks the grip up by this name, so a later call on the same gun
                    // finds it and does not inject it again.
                    support.gameObject.name = SupportName;
                    // InjectHpi put this object at sibling index 0, ahead of the gun HPI. Moving
                    // it last puts the gun HPI injected above back at index 0.
                    support.transform.SetAsLastSibling();
                    Track(support, parent, set, "support");
                    Logger.LogInfo("Support grip ready on " + phys.gameObject.name + " (uses its Foregrip poses)");
                }
            }

            // A null parts array is treated as empty. Null parts and parts without usable poses
            // are skipped.
            foreach (PartPoses pp in set.parts ?? new PartPoses[0])
            {
                if (pp == null || !HasPoses(pp.poses)) continue;
                FVRInteractiveObject target = FindPart(root, pp);
                if (target == null)
                {
                    // A part missing from this object only logs a warning, and the loop moves on
                    // to the next part.
                    Logger.LogWarning("'" + set.name + "': part '" + pp.path + "' not found on " + phys.gameObject.name);
                    continue;
                }
                // skip parts that already carry their own HPI
                Transform host = HpiParent(target);
                if (HasDirectHpi(host)) continue;
                Track(InjectHpi(host, pp.poses, false, null), host, set, "part:" + pp.path);
                Logger.LogInfo("Applied '" + (pp.name ?? pp.path) + "' poses to " + phys.gameObject.name);
            }

            // prefer the dedicated pump poses; failing that serve the set's Foregrip poses from the pump
            bool hasPumpPoses = set.pump != null && HasPoses(set.pump.poses);
            // This pass runs when the set has dedicated pump poses or, failing that, Foregrip
            // poses to reuse on the pump.
            if (hasPumpPoses || HasForePoses(set.poses))
            {
                FVRAlternateGrip pump = FindPump(root);
                if (pump == null)
                {
                    // The missing-pump warning is logged only when dedicated pump poses were
                    // expected. Otherwise the pass ends silently.
                    if (hasPumpPoses) Logger.LogWarning("'" + set.name + "' has pump poses but " + phys.gameObject.name + " has no pump");
                }
                else
                {
                    Transform pumpParent = HpiParent(pump);
                    if (!HasDirectHpi(pumpParent))
                    {
                        if (hasPumpPoses)
                        {
                            // Dedicated pump poses go through WithForeFromIdle, and the entry is
                            // tracked with foreFromIdle set.
                            Track(InjectHpi(pumpParent, WithForeFromIdle(set.pump.poses), false, null),
                                pumpParent, set, "pump", foreFromIdle: true);
                            Logger.LogInfo("Applied pump poses to " + pump.name + " (" + pump.GetType().Name + ") on " + phys.gameObject.name);
                        }
                        else
                        {
                            // the Foregrip poses are in gun space: re-reference them to the pump
                            Xf fore = ToGunSpace(root, pumpParent);
                            // The frame used to re-reference the poses is stored with the entry,
                            // as pumpFrame is for the gun.
                            Track(InjectHpi(pumpParent, ForeOnPump(set.poses, fore), false, null),
                                pumpParent, set, "pumpfore", frame: fore);
                            Logger.LogInfo("Pump-action " + phys.gameObject.name + ": Foregrip poses of '" + set.name + "' used on the pump " + pump.name + " (" + pump.GetType().Name + ")");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The set's gun poses, plus the pump's Idle poses moved from pump space into gun space as
        /// Foregrip poses for each side the set has none of.
        /// </summary>
        private static PoseData[] GunPoses(PoseSet set, Xf pumpFrame)
        {
            // With no pump frame or no pump poses, set.poses is returned unchanged, which may be
            // null.
            if (pumpFrame == null || set.pump == null || !HasPoses(set.pump.poses)) return set.poses;
            var result = new List<PoseData>();
            bool hasL = false, hasR = false;
            // Copies the non-null gun poses and notes which sides already have a Foregrip pose.
            foreach (PoseData raw in set.poses ?? new PoseData[0])
            {
                if (raw == null) continue;
                result.Add(raw);
                if (raw.slot == "ForeL") hasL = true;
                if (raw.slot == "ForeR") hasR = true;
            }

            Vector3 fp = pumpFrame.Pos;
            Quaternion fr = pumpFrame.Rot;
            foreach (PoseData raw in set.pump.poses)
            {
                if (raw == null || raw.joints == null || (raw.slot != "IdleL" && raw.slot != "IdleR")) continue;
                // The fourth character onward of "IdleL"/"IdleR" is the side letter, "L" or "R".
                string side = raw.slot.Substring(4);
                // A side the set already gives a Foregrip pose keeps its own pose, and the pump's
                // Idle pose is dropped.
                if ((side == "L" && hasL) || (side == "R" && hasR)) continue;
                var joints = new Xf[raw.joints.Length];
                for (int i = 0; i < joints.Length; i++)
                    joints[i] = Xf.From(fp + fr * raw.joints[i].Pos, fr * raw.joints[i].Rot);
                result.Add(new PoseData { slot = "Fore" + side, joints = joints });
            }

            return result.ToArray();
        }

        /// <summary>Handguns, revolvers and firearms without an alternate grip.</summary>
        private static bool SupportsStabilizationPose(FVRPhysicalObject phys, Transform root)
        {
            // Non-firearms never qualify.
            if (!(phys is FVRFireArm)) return false;
            if (phys is Handgun || phys is Revolver || phys is SingleActionRevolver || phys is Derringer) return true;
            // Any other firearm qualifies only when no alternate grip exists anywhere under it.
            // The true argument makes the search include inactive children.
            return root.GetComponentInChildren<FVRAlternateGrip>(true) == null;
        }

        /// <summary>The Foregrip poses copied onto both the Idle and Fore slots of each side.</summary>
        private static PoseData[] SupportPoses(PoseData[] gunPoses)
        {
            var list = new List<PoseData>();
            foreach (PoseData pd in gunPoses ?? new PoseData[0])
            {
                // Only Foregrip slots with a joints array are used. The Idle and Fore copies share
                // the same joints array.
                if (pd == null || (pd.slot != "ForeL" && pd.slot != "ForeR") || pd.joints == null) continue;
                string side = pd.slot.Substring(4);
                list.Add(new PoseData { slot = "Idle" + side, joints = pd.joints });
                list.Add(new PoseData { slot = "Fore" + side, joints = pd.joints });
            }
            return list.ToArray();
        }

        private static HandPoseItem FindSupport(Transform gunParent)
        {
            // Transform.Find with a plain name searches the direct children of the gun's HPI
            // parent only.
            Transform t = gunParent.Find(SupportName);
            return t != null ? t.GetComponent<HandPoseItem>() : null;
        }

        private static bool HasForePoses(PoseData[] poses)
        {
            // True as soon as one Foregrip pose has at least one joint. Null or empty input gives
            // false.
            foreach (PoseData pd in poses ?? new PoseData[0])
                if (pd != null && (pd.slot == "ForeL" || pd.slot == "ForeR") && pd.joints != null && pd.joints.Length > 0) return true;
            return false;
        }

        /// <summary>Re-reference a set's Foregrip poses (built for the gun's receiver) onto a pump-action
        /// pump, given the pump's transform in receiver space, as Idle and Fore poses for the pump's own HPI.</summary>
        private static PoseData[] ForeOnPump(PoseData[] gunPoses, Xf frame)
        {
            var list = new List<PoseData>();
            Vector3 p = frame.Pos;
            // Applies the inverse of GunPoses' mapping: pos = inv(R)·(p − P) and rot = inv(R)·r.
            // For example, with the pump at (0,0,0.3) and identity rotation, gun-space joint
            // (0,0.05,0.3) becomes (0,0.05,0).
            Quaternion iq = Quaternion.Inverse(frame.Rot);
            foreach (PoseData pd in gunPoses ?? new PoseData[0])
            {
                if (pd == null || (pd.slot != "ForeL" && pd.slot != "ForeR") || pd.joints == null) continue;
                var joints = new Xf[pd.joints.Length];
                for (int i = 0; i < joints.Length; i++)
                    joints[i] = Xf.From(iq * (pd.joints[i].Pos - p), iq * pd.joints[i].Rot);
                string side = pd.slot.Substring(4);
                // Both slots of a side reference the same re-referenced joints array.
                list.Add(new PoseData { slot = "Idle" + side, joints = joints });
                list.Add(new PoseData { slot = "Fore" + side, joints = joints });
            }
            return list.ToArray();
        }

        private void Track(HandPoseItem hpi, Transform parent, PoseSet set, string target,
            bool foreFromIdle = false, Xf frame = null)
        {
            // Adds an entry to _injected holding the HPI, its parent, the source set, a target
            // label and any frame or flag used to build it.
            _injected.Add(new Injected { hpi = hpi, parent = parent, set = set, target = target, foreFromIdle = foreFromIdle, frame = frame });
        }

        private HandPoseItem InjectHpi(Transform parent, PoseData[] data,
            bool hasTrigger, Xf grabPos)
        {
            // build while inactive, enable once fully built
            var go = new GameObject(InjectedName);
            // The object stays inactive while it is built, so components added to it see a
            // complete hierarchy when it is activated at the end.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            // The injected HPI becomes the parent's first child.
            go.transform.SetSiblingIndex(0);
            // normalise away any scale on the target transform so the poses keep their local magnitude
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            Vector3 s = parent.lossyScale;
            // Cancels the parent's world scale. A parent with lossyScale (2,2,2) gives this object
            // a local scale of (0.5,0.5,0.5), so net scale is about 1 and joint positions keep
            // their stored magnitude.
            go.transform.localScale = new Vector3(SafeInv(s.x), SafeInv(s.y), SafeInv(s.z));

            Dictionary<string, PoseData> bySlot = new Dictionary<string, PoseData>();
            // Null entries, unnamed slots and entries without joints are dropped. A repeated slot
            // keeps the last entry.
            foreach (PoseData pd in data ?? new PoseData[0])
                if (pd != null && !string.IsNullOrEmpty(pd.slot) && pd.joints != null && pd.joints.Length > 0)
                    bySlot[pd.slot] = pd;

            var hpi = go.AddComponent<HandPoseItem>();
            // Each slot missing from bySlot leaves that HandPose null.
            hpi.IdleL = Build(go.transform, "IdleL", bySlot);
            hpi.IdleR = Build(go.transform, "IdleR", bySlot);
            hpi.ForeL = Build(go.transform, "ForeL", bySlot);
            hpi.ForeR = Build(go.transform, "ForeR", bySlot);
            hpi.FireStartL = Build(go.transform, "FireStartL", bySlot);
            hpi.FireStartR = Build(go.transform, "FireStartR", bySlot);
            hpi.FireEndL = Build(go.transform, "FireEndL", bySlot);
            hpi.FireEndR = Build(go.transform, "FireEndR", bySlot);
            // The index lookup cannot throw: IdleL is only non-null when bySlot holds an "IdleL"
            // entry. The current pose starts as a separate copy of the Idle pose.
            hpi.CurPoseL = hpi.IdleL != null ? Build(go.transform, "CurPoseL", bySlot["IdleL"]) : null;
            hpi.CurPoseR = hpi.IdleR != null ? Build(go.transform, "CurPoseR", bySlot["IdleR"]) : null;
            // The trigger stays on only when requested and at least one side has both FireStart
            // and FireEnd poses.
            hpi.hasTrigger = hasTrigger && ((hpi.FireStartL != null && hpi.FireEndL != null)
                                        || (hpi.FireStartR != null && hpi.FireEndR != null));

            // the recorded grab point becomes HandPoseItem.grabpos
            if (grabPos != null)
            {
                // The grab point is a child of the injected object, so its pose is in that
                // object's scale-normalised space.
                var gp = new GameObject("GrabPos");
                gp.transform.SetParent(go.transform, false);
                gp.transform.localPosition = grabPos.Pos;
                gp.transform.localRotation = grabPos.Rot;
                hpi.grabpos = gp;
            }

            // activate last
            go.SetActive(true);
            return hpi;
        }

        private static HandPose Build(Transform parent, string slot, Dictionary<string, PoseData> poses)
        {
            PoseData pd;
            // Returns null for a slot with no data instead of building an empty pose.
            return poses.TryGetValue(slot, out pd) ? Build(parent, slot, pd) : null;
        }

        private static HandPose Build(Transform parent, string name, PoseData pd)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var hp = go.AddComponent<HandPose>();
            // Joint i becomes child "j"+i, and Fingers keeps the same order as pd.joints.
            var joints = new GameObject[pd.joints.Length];
            for (int i = 0; i < joints.Length; i++)
            {
                var j = new GameObject("j" + i);
                j.transform.SetParent(go.transform, false);
                j.transform.localPosition = pd.joints[i].Pos;
                j.transform.localRotation = pd.joints[i].Rot;
                joints[i] = j;
            }
            hp.Fingers = joints;
            return hp;
        }

        private static float SafeInv(float v)
        {
            // Scales closer to zero than 1e-6 map to 1 to avoid dividing by zero. Negative scales
            // invert with their sign kept.
            return Mathf.Abs(v) < 1e-6f ? 1f : 1f / v;
        }

        /// <summary>The physical object an interactable belongs to (an alternate grip resolves to its primary object).</summary>
        private static FVRPhysicalObject RootObject(FVRInteractiveObject io)
        {
            if (io == null) return null;
            var grip = io as FVRAlternateGrip;
            // An alternate grip resolves to its primary object. A grip without one falls through
            // to the parent search below.
            if (grip != null && grip.PrimaryObject != null) return grip.PrimaryObject;
            var phys = io as FVRPhysicalObject;
            if (phys != null) return phys;
            return io.GetComponentInParent<FVRPhysicalObject>();
        }

        private static HandsPoseSystem FindSystem(bool left)
        {
            // Returns the first system found with the requested side, or null when none is found.
            foreach (HandsPoseSystem sys in UnityEngine.Object.FindObjectsOfType<HandsPoseSystem>())
                if (sys != null && sys.isLeft == left) return sys;
            return null;
        }

        private static Xf ToGunSpace(Transform gun, Transform t)
        {
            // Gives t's pose relative to the gun's world position and rotation, ignoring the gun's
            // scale. For example, with the gun at (1,0,0) and identity rotation, t at (1,0,0.2)
            // gives (0,0,0.2).
            Quaternion inv = Quaternion.Inverse(gun.rotation);
            return Xf.From(inv * (t.position - gun.position), inv * t.rotation);
        }

        /// <summary>The deepest transform shared by all joints; if that is itself a joint, its parent.</summary>
        private static Transform CommonRoot(GameObject[] joints)
        {
            List<Transform> common = null;
            foreach (GameObject j in joints)
            {
                if (j == null) continue;
                var chain = new List<Transform>();
                // Builds the root-first ancestor chain of this joint.
                for (Transform t = j.transform; t != null; t = t.parent)
                    chain.Insert(0, t);
                if (common == null)
                {
                    common = chain;
                    continue;
                }
                int n = 0;
                while (n < common.Count && n < chain.Count && common[n] == chain[n]) n++;
                common.RemoveRange(n, common.Count - n);
            }
            // Null when every joint is null or the joints share no ancestor.
            if (common == null || common.Count == 0) return null;

            Transform root = common[common.Count - 1];
            foreach (GameObject j in joints)
                if (j != null && j.transform == root) return root.parent ?? root;
            return root;
        }

        private static RigHand BuildRig(bool left, GameObject[] src)
        {
            Transform root = CommonRoot(src);
            var index = new Dictionary<Transform, int>();
            // Maps each joint transform to its index so that parent joints can be looked up while
            // walking ancestors.
            for (int i = 0; i < src.Length; i++)
                if (src[i] != null) index[src[i].transform] = i;

            var joints = new RigJoint[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                // A null source joint keeps its slot as a placeholder named "missing"+i, with
                // parent −1 and a default transform, so indices stay aligned with the source
                // array.
                var rj = new RigJoint { name = src[i] != null ? src[i].name : "missing" + i, parent = -1, local = new Xf() };
                joints[i] = rj;
                if (src[i] == null) continue;

                Transform t = src[i].transform;
                // nearest ancestor that is itself a joint, else the common root
                Transform reference = root;
                // Walks ancestors up to, but not including, the common root. The first one that is
                // a joint becomes the parent.
                for (Transform p = t.parent; p != null && p != root; p = p.parent)
                {
                    int pi;
                    if (index.TryGetValue(p, out pi))
                    {
                        rj.parent = pi;
                        reference = p;
                        break;
                    }
                }
                // Stored relative to the parent joint or the common root, or in world space when
                // there is no common root.
                rj.local = reference == null ? Xf.From(t.position, t.rotation) : ToGunSpace(reference, t);
            }
            return new RigHand { side = left ? "L" : "R", rootName = root != null ? root.name : "", joints = joints };
        }

        /// <summary>The physics hand's fingers when that hand is active and matches, else the pose fingers.</summary>
        private static GameObject[] PoseSource(HandsPoseSystem sys, out bool fromPhysics)
        {
            // Physics fingers are used only when the physics hand is active and both finger arrays
            // have the same length, so joint indices match.
            fromPhysics = sys.HandPhys != null && sys.HandPhys.activeInHierarchy
                && sys.realfingers != null && sys.Fingers != null
                && sys.realfingers.Length == sys.Fingers.Length;
            return fromPhysics ? sys.realfingers : sys.Fingers;
        }

        private RigDump BuildRigDump(out string error)
        {
            error = null;
            HandsPoseSystem leftSys = FindSystem(true);
            HandsPoseSystem rightSys = FindSystem(false);
            // Fails only when neither side's system exists. One side alone produces a dump with
            // the other side null.
            if (leftSys == null && rightSys == null)
            {
                error = "Spawn the GlovesTan3 gloves first";
                return null;
            }
            bool fromPhysics;
            return new RigDump
            {
                left = leftSys != null ? BuildRig(true, PoseSource(leftSys, out fromPhysics)) : null,
                right = rightSys != null ? BuildRig(false, PoseSource(rightSys, out fromPhysics)) : null
            };
        }

        private void DumpRig()
        {
            string error;
            RigDump rig = BuildRigDump(out error);
            if (rig == null)
            {
                Notify(error);
                return;
            }
            string rigPath = Path.Combine(_dir, "rig.json");
            // The rig is written pretty-printed and overwrites any earlier rig.json.
            File.WriteAllText(rigPath, JsonUtility.ToJson(rig, true));
            Notify("Rig written: " + rigPath);

            GloveDump glove = BuildGloveDump(out error);
            if (glove == null)
            {
                // A glove export failure is only logged, and the rig file that was just written is
                // kept.
                Logger.LogWarning("Glove model not exported: " + error);
                return;
            }
            string glovePath = Path.Combine(_dir, "glove.json");
            File.WriteAllText(glovePath, JsonUtility.ToJson(glove));
            Notify("Glove model written: " + glovePath);
        }

        private GloveDump BuildGloveDump(out string error)
        {
            error = null;
            HandsPoseSystem leftSys = FindSystem(true);
            HandsPoseSystem rightSys = FindSystem(false);
            if (leftSys == null && rightSys == null)
            {
                error = "Spawn the GlovesTan3 gloves first";
                return null;
            }
            string leftError = null, rightError = null;
            var dump = new GloveDump
            {
                left = leftSys != null ? GloveExport.Build(leftSys, true, _gloveTexSize.Value, out leftError) : null,
                right = rightSys != null ? GloveExport.Build(rightSys, false, _gloveTexSize.Value, out rightError) : null
            };
            // Succeeds when at least one side built a glove. The reported error prefers the right
            // side's message, then the left's, then a generic one.
            if (dump.left == null && dump.right == null)
            {
                error = rightError ?? leftError ?? "No glove mesh found";
                return null;
            }
            return dump;
        }

        private CaptureData BuildCapture(bool left, out string error)
        {
            error = null;
            HandsPoseSystem sys = FindSystem(left);
            if (sys == null)
            {
                error = "Spawn the GlovesTan3 gloves first";
                return null;
            }

            FVRViveHand hand = FindHand(left);
            FVRInteractiveObject held = hand != null ? hand.CurrentInteractable : null;
            FVRPhysicalObject obj = RootObject(held);
            bool support = false;
            // With an empty hand, the capture can target the firearm held in the other hand, if
            // this hand is steadying it and is within support range.
            if (obj == null && hand != null)
            {
                // an empty hand steadying the gun held in the other hand
                FVRViveHand other = FindHand(!left);
                FVRFireArm gun = other != null ? RootObject(other.CurrentInteractable) as FVRFireArm : null;
                if (StabilizingWith(gun, hand) && WithinSupportRange(gun, hand, true))
                {
                    obj = gun;
                    support = true;
                }
            }
            if (obj == null)
            {
                error = "Hold an object with the " + (left ? "left" : "right") + " hand to capture";
                return null;
            }

            bool fromPhysics;
            GameObject[] src = PoseSource(sys, out fromPhysics);
            Transform gunT = obj.transform;
            Transform handRoot = CommonRoot(src);
            int readable, boxed;
            // Every joint is stored in the held object's space, and the rig is stored in its own
            // joint-relative form.
            var cap = new CaptureData
            {
                itemId = obj.ObjectWrapper != null ? obj.ObjectWrapper.ItemID : "",
                objectName = obj.gameObject.name,
                side = left ? "L" : "R",
                onForegrip = held is FVRAlternateGrip || support,
                isSupport = support,
                source = obj,
                fromPhysics = fromPhysics,
                handRoot = handRoot != null ? ToGunSpace(gunT, handRoot) : new Xf(),
                joints = new Xf[src.Length],
                rig = BuildRig(left, src),
                geo = BuildGeo(gunT, out readable, out boxed)
            };
            // Null joints get a default transform so the joint array stays index-aligned with the
            // rig.
            for (int i = 0; i < src.Length; i++)
                cap.joints[i] = src[i] != null ? ToGunSpace(gunT, src[i].transform) : new Xf();

            // Classifies the grip: a held part records its path and frame; holding the pump itself
            // marks a pump capture; and holding the object by its alternate hold counts as a pump
            // capture when a pump exists, otherwise as Foregrip.
            if (IsPart(held, gunT))
            {
                cap.partPath = RelPath(gunT, held.transform);
                cap.partType = held.GetType().Name;
                cap.partXf = ToGunSpace(gunT, HpiParent(held));
            }
            else if (held is FVRAlternateGrip && held == FindPump(gunT))
            {
                cap.isPump = true;
                cap.onForegrip = false;
                cap.partType = held.GetType().Name;
                cap.partXf = ToGunSpace(gunT, HpiParent(held));
            }
            else if (held == obj && obj.IsAltHeld)
            {
                FVRAlternateGrip pump = FindPump(gunT);
                if (pump != null)
                {
                    cap.isPump = true;
                    cap.onForegrip = false;
                    cap.partType = pump.GetType().Name;
                    cap.partXf = ToGunSpace(gunT, HpiParent(pump));
                }
                else
                {
                    cap.onForegrip = true;
                }
            }

            // Magazines also record their type and the result of HasPalmedPartner.
            var mag = obj as FVRFireArmMagazine;
            if (mag != null)
            {
                cap.isMagazine = true;
                cap.magazineType = mag.MagazineType.ToString();
                cap.magPalmed = HasPalmedPartner(mag);
            }
            return cap;
        }

        private void Capture(bool left)
        {
            string error;
            CaptureData cap = BuildCapture(left, out error);
            if (cap == null)
            {
                Notify(error);
                return;
            }
            // Files are named "<id or object name>_<side>[_fore]_<yyyyMMdd_HHmmss>.json". Two
            // captures of the same item and side in the same second overwrite each other.
            string name = SafeFileName(string.IsNullOrEmpty(cap.itemId) ? cap.objectName : cap.itemId);
            string file = name + "_" + cap.side + (cap.onForegrip ? "_fore" : "") + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
            string path = Path.Combine(Path.Combine(_dir, "captures"), file);
            // File.WriteAllText needs the captures folder to exist already.
            File.WriteAllText(path, JsonUtility.ToJson(cap));
            Notify("Captured " + cap.side + " on " + name);
            Logger.LogInfo("Capture written: " + path);
        }

        /// <summary>Pose file name for a key; keys that would clash with the rig and glove dumps get a prefix.</summary>
        private static string PoseFileName(string key)
        {
            string name = SafeFileName(key);
            string lower = name.ToLowerInvariant();
            // The clash check is case-insensitive, so the key "Rig" gives "poses-Rig.json".
            if (lower == "empty-hand" || lower == "rig" || lower == "glove")
                name = "poses-" + name;
            return name + ".json";
        }

        private static string SafeFileName(string s)
        {
            // A null or empty name becomes "object", and each character invalid in file names
            // becomes '_'.
            if (string.IsNullOrEmpty(s)) s = "object";
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }

        private ModelData BuildModel(string itemId, string name, string category, Transform root)
        {
            int readable, boxed;
            GunGeo geo = BuildGeo(root, out readable, out boxed);
            var model = new ModelData { itemId = itemId, name = name, category = category, readableMeshes = readable, boxedMeshes = boxed, geo = geo };

            // The magazine check comes first. An object that is neither a magazine nor a firearm
            // gets no magazine type.
            var mag = root.GetComponent<FVRFireArmMagazine>();
            var gun = root.GetComponent<FVRFireArm>();
            if (mag != null)
            {
                model.isMagazine = true;
                model.magazineType = mag.MagazineType.ToString();
            }
            else if (gun != null)
            {
                model.magazineType = gun.MagazineType.ToString();
                var mags = new List<string>();
                List<FVRObject> compat;
                // Collects the item IDs of magazines compatible with the gun's magazine type. When
                // the table or entry is missing, the array is empty.
                if (IM.CompatMags != null && IM.CompatMags.TryGetValue(gun.MagazineType, out compat) && compat != null)
                {
                    foreach (FVRObject o in compat)
                        if (o != null && !string.IsNullOrEmpty(o.ItemID)) mags.Add(o.ItemID);
                }
                model.compatibleMags = mags.ToArray();
            }
            return model;
        }

        private void ExportHeldModel()
        {
            FVRMovementManager mm = GM.CurrentMovementManager;
            FVRPhysicalObject held = null;
            if (mm != null && mm.Hands != null)
            {
                // The first hand in Hands order that holds something decides which object is
                // exported.
                foreach (FVRViveHand hand in mm.Hands)
                    if (hand != null && held == null) held = RootObject(hand.CurrentInteractable);
            }
            if (held == null)
            {
                Notify("Hold an object to export its model");
                return;
            }

            FVRObject wrapper = held.ObjectWrapper;
            // Without a wrapper, the GameObject name serves as both the ID and the display name,
            // and the category stays empty.
            string id = wrapper != null ? wrapper.ItemID : held.gameObject.name;
            ModelData model = BuildModel(id,
                wrapper != null ? wrapper.DisplayName : held.gameObject.name,
                wrapper != null ? wrapper.Category.ToString() : "",
                held.transform);
            // The file is named after the sanitised ID in the models folder, so exporting the same
            // item again overwrites it.
            string path = Path.Combine(Path.Combine(_dir, "models"), SafeFileName(id) + ".json");
            File.WriteAllText(path, JsonUtility.ToJson(model));
            Notify("Model written: " + path + " (" + model.readableMeshes + " meshes, " + model.boxedMeshes + " boxed)");
        }
    }
}
