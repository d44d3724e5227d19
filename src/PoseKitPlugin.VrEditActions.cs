using System;
using System.Collections.Generic;
using BepInEx;
using FistVR;
using UnityEngine;
using UnityEngine.UI;

namespace GT3PoseKit
{
    /// <summary>
    /// The in-game pose editor: finger and hand edits, captures, undo, save
    /// and revert for the hand poses of the held gun, its parts, its
    /// magazines and the empty hands.
    /// </summary>
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        /// <summary>The hand's reference pose in the slot being edited:
        /// the slot itself when it exists, the side's Idle pose otherwise,
        /// a fresh capture as a last resort.</summary>
        private VrRig.Local CurrentLocal(VrRig rig, bool allowCapture)
        {
            PoseData own = GetSlot(_vrSlot);
            // A stored slot is used only when its joint count matches this rig. A pose taken with
            // a rig of another joint count falls through to the next source instead of being
            // mapped joint by joint.
            if(own != null && own.joints != null && own.joints.Length == rig.n)
                return rig.ToLocal(own);
            // The empty-hand target never borrows the Idle slot or a live capture. It uses only
            // its gesture pose, or returns null.
            if(_vrTarget == "empty")
            {
                PoseData gesture = EmptyGesturePose(_vrSlot);
                return (gesture != null && gesture.joints != null && gesture.joints.Length == rig.n)
                    ? rig.ToLocal(gesture) : null;
            }
            PoseData idleCur = GetSlot("Idle" + (SideLeft ? "L" : "R"));
            if(idleCur != null && idleCur.joints != null && idleCur.joints.Length == rig.n)
                return rig.ToLocal(idleCur);
            // Capturing is the last resort and only runs when the caller allows it. It may also
            // set the status message.
            if(allowCapture)
            {
                PoseData captured = CaptureToTarget();
                if(captured != null)
                    return rig.ToLocal(captured);
            }
            return null;
        }

        /// <summary>Applies an edit to the current hand pose and remembers
        /// the previous state for undo.</summary>
        private void Edit(Func<VrRig, VrRig.Local, bool> change, string done)
        {
            if(!VrReady()) { return; }
            VrRig rig = Rig(SideLeft);
            if(rig == null) { _vrMsg = "Spawn the GlovesTan3 gloves first"; return; }
            VrRig.Local L = CurrentLocal(rig, true);
            if(L == null)
            {
                _vrMsg = "Empty slot: grab the " + VrTargetLabel().ToLowerInvariant() +
                    " with your " + (SideLeft ? "left" : "right") + " hand and press Capture hands";
                return;
            }
            // The snapshot is taken before the change runs. If the change reports no movement, the
            // snapshot is popped again so undo never holds a no-op step.
            PushUndo();
            if(!change(rig, L)) { _vrUndo.RemoveAt(_vrUndo.Count - 1); return; } // nothing changed
            // The edited local pose is written back under the current slot name.
            PutSlot(rig.FromLocal(_vrSlot, L));
            VrApply();
            _vrMsg = done;
        }

        private void VrRotate(int axis, int sign)
        {
            float step = VrSteps[_vrStepIndex] * sign;
            string[] axisName = new string[] { "Curl", "Spread", "Twist" };
            Edit(delegate(VrRig rig, VrRig.Local L)
            {
                bool moved = false;
                // The selection is copied into a list before the loop.
                foreach(int f in new List<int>(SelectedJoints(rig)))
                {
                    // With the whole finger selected, spread and twist skip every non-base joint.
                    // Only curl touches all of the finger's joints.
                    if(axis != 0 && _vrKnuckle == 0 && rig.knuckle[f] != "base")
                        continue; // spread and twist of a whole finger turn its base joint only
                    // A whole-finger curl is spread over the joints by their curl weight. For
                    // example, a 10 degree step with a weight of 0.5 turns that joint 5 degrees. A
                    // single selected knuckle takes the full step.
                    float angle = (axis == 0 && _vrKnuckle == 0) ? step * rig.CurlWeight(f) : step;
                    // Multiplying on the right turns the joint about an axis in its own local
                    // frame.
                    L.q[f] = L.q[f] * Quaternion.AngleAxis(angle, rig.AxisOf(f, axis));
                    moved = true;
                    // Optional tip-follow: a mid bend takes the tip along
                    // at about two thirds of its angle.
                    if(axis == 0 && _vrCoupleTip && _vrKnuckle == 2 &&
                        rig.knuckle[f] == "mid" && rig.role[f] != 1)
                    {
                        // The thumb (role 1) is excluded above. For a 10 degree mid curl, each tip
                        // of the same finger curls 6.7 degrees.
                        List<int> inFinger = rig.fingers[rig.role[f]];
                        foreach(int t in inFinger)
                            if(rig.knuckle[t] == "tip")
                                L.q[t] = L.q[t] * Quaternion.AngleAxis(angle * 0.67f, rig.curlAxis[t]);
                    }
                }
                // Returning false makes Edit drop the undo entry, for example when a spread or
                // twist finds no base joint in the selection.
                return moved;
            }, axisName[axis] + " " + (sign > 0 ? "+" : "-") + VrSteps[_vrStepIndex] + " on " + SelectionLabel());
        }

        private void VrPreset(string name)
        {
            Edit(delegate(VrRig rig, VrRig.Local L) { ApplyPreset(rig, L, name); return true; }, name + " preset");
        }

        /// <summary>Sets every finger from its rest pose plus the preset's
        /// curl per knuckle (the thumb, and the index when given, have rows
        /// of their own), with an extra thumb spread at its base.</summary>
        private static void ApplyPreset(VrRig rig, VrRig.Local L, string name)
        {
            // Row layout: 0 is the fingers, 1 is the thumb, 2 is the index (may be null), and 3[0]
            // is the extra thumb base spread. Each curl row is read by knuckle: 0 base, 1 mid, 2
            // tip.
            float[][] deg = VrPresets[name];
            for(int role = 1; role <= 5; role++)
            {
                List<int> f = rig.fingers[role];
                if(f == null) { continue; }
                // The index uses its own row only when the preset gives one; otherwise it curls
                // like the other fingers.
                float[] d = role == 1 ? deg[1] : (role == 2 && deg[2] != null ? deg[2] : deg[0]);
                foreach(int i in f)
                {
                    string rk = rig.knuckle[i];
                    // A joint tagged as anything other than base, mid or tip keeps its plain rest
                    // rotation.
                    int knuckle = rk == "base" ? 0 : rk == "mid" ? 1 : rk == "tip" ? 2 : -1;
                    Quaternion q = rig.restQ[i];
                    if(knuckle >= 0)
                    {
                        // The spread goes on before the curl, so the thumb curls about its curl
                        // axis in the already spread frame.
                        if(role == 1 && rk == "base") { q = q * Quaternion.AngleAxis(deg[3][0], rig.spreadAxis[i]); }
                        q = q * Quaternion.AngleAxis(d[knuckle], rig.curlAxis[i]);
                    }
                    L.q[i] = q;
                }
            }
        }

        /// <summary>Moves the hand, or the palmed magazine, by one step in
        /// millimetres.</summary>
        private void VrMove(Vector3 dir)
        {
            float mm = VrSteps[_vrStepIndex];
            if(OnRetainSlot() && _vrAdjustMag)
            {
                // The step is in millimetres and positions are in metres: a step of 5 moves by
                // 0.005.
                PalmedEdit(delegate(PalmedMag pm) { pm.Pos = pm.Pos + dir * (mm / 1000f); },
                    "Moved the palmed magazine " + mm + " mm");
                return;
            }
            Edit(delegate(VrRig rig, VrRig.Local L) { L.rootP = L.rootP + dir * (mm / 1000f); return true; },
                "Moved the hand " + mm + " mm");
        }

        /// <summary>Turns the palmed magazine, or the hand about its first
        /// child joint of the root, by one step in degrees.</summary>
        private void VrTurn(Vector3 axis, int sign)
        {
            float deg = VrSteps[_vrStepIndex] * sign;
            if(OnRetainSlot() && _vrAdjustMag)
            {
                PalmedEdit(delegate(PalmedMag pm)
                {
                    // The turn multiplies on the left, so the axis is taken in the frame the
                    // stored angles are relative to, not the magazine's own. The result is read
                    // back as Euler angles.
                    pm.Euler = (Quaternion.AngleAxis(deg, axis) * Quaternion.Euler(pm.Euler)).eulerAngles;
                }, "Turned the palmed magazine " + deg + " deg");
                return;
            }
            Edit(delegate(VrRig rig, VrRig.Local L)
            {
                Vector3[] pos; Quaternion[] rot;
                rig.Fk(L.rootP, L.rootQ, L.q, out pos, out rot);
                // The pivot is the first child joint of the root, found by forward kinematics.
                // Without children it falls back to the root position.
                Vector3 pivot = rig.rootKids.Count > 0 ? pos[rig.rootKids[0]] : L.rootP;
                Quaternion R = Quaternion.AngleAxis(deg, axis);
                L.rootQ = R * L.rootQ;
                // The root position is turned about the pivot, so the pivot joint stays put while
                // the hand rotates around it.
                L.rootP = pivot + R * (L.rootP - pivot);
                return true;
            }, "Turned the hand " + deg + " deg");
        }

     /// <summary>True when the editor targets a magazine's retention slot.</summary>
     private bool OnRetainSlot()
     {
         return _vrTarget == "mag" && _vrSlot.StartsWith("Retain");
     }

     /// <summary>Edits this hand's palmed-magazine offsets on the mag
     /// target: the selected magazine type's own entry when one is picked,
     /// the shared entry otherwise.</summary>
     private void PalmedEdit(Action<PalmedMag> change, string done)
     {
         if(!VrReady()) { return; }
         if(_vrSet.magazine == null)
         {
             _vrMsg = "This pose set has no magazine section yet: pose the magazine first";
             return;
         }
         string hand = SideLeft ? "L" : "R";
         // The snapshot is taken before any entry is seeded, so undo also removes an entry added
         // here. Unlike Edit, nothing is popped if the change leaves the values as they were.
         PushUndo();
         PalmedMag pm;
         if(_vrMagVar != null)
         {
             MagazineVariant v = VrVariant(true);
             pm = FindPalmed(v.palmed, hand);
             if(pm == null)
             {
                 // Seed the variant's entry from the shared one.
                 PalmedMag shared = FindPalmed(_vrSet.magazine, hand);
                 // The variant gets its own copy, so editing it leaves the shared entry as it was.
                 pm = shared != null ? DeepCopy(shared) : new PalmedMag();
                 pm.side = hand;
                 // Arrays cannot grow, so the list is rebuilt with the new entry on the end.
                 var list = new List<PalmedMag>(v.palmed ?? new PalmedMag[0]); list.Add(pm); v.palmed = list.ToArray();
             }
         }
         else
         {
             pm = FindPalmed(_vrSet.magazine, hand);
         }
         // This is reached only without a variant, since the branch above always leaves a non-null
         // entry.
         if(pm == null)
         {
             // No entry for this hand yet: add one to the shared list.
             pm = new PalmedMag { side = hand };
             var list = new List<PalmedMag>(_vrSet.magazine.palmed ?? new PalmedMag[0]); list.Add(pm); _vrSet.magazine.palmed = list.ToArray();
         }
         change(pm);
         VrApply();
         Vector3 e = pm.Euler, p = pm.Pos * 1000f;
         // DeltaAngle shows each angle in -180..180. For example, a stored 350 is shown as -10.
         _vrMsg = done + string.Format("  (offset {0:0} {1:0} {2:0} mm, turn {3:0} {4:0} {5:0} deg)",
             p.x, p.y, p.z, Mathf.DeltaAngle(0f, e.x), Mathf.DeltaAngle(0f, e.y), Mathf.DeltaAngle(0f, e.z));
     }

     /// <summary>Resets the fingers to this hand's rest pose
     /// (rotations only; 'Copy Idle' gives a copy of the Idle slot).</summary>
     private void VrReset()
        {
            Edit(delegate(VrRig rig, VrRig.Local L) { L.q = (Quaternion[])rig.restQ.Clone(); return true; },
                "Fingers reset to the neutral hand");
        }

        /// <summary>Copies the editing hand's Idle pose into the current
        /// slot.</summary>
        private void VrCopyIdle()
        {
            if(!VrReady()) { return; }
            string idleSlot = "Idle" + (SideLeft ? "L" : "R");
            if(_vrSlot == idleSlot) { _vrMsg = "This is the Idle slot"; return; }
            PoseData idle = GetSlot(idleSlot);
            if(idle == null) { _vrMsg = "Idle " + (SideLeft ? "L" : "R") + " is empty"; return; }
            PushUndo();
            PutSlot(new PoseData { slot = _vrSlot, joints = (Xf[])idle.joints.Clone() });
            VrApply();
            _vrMsg = "Copied Idle into " + Pretty(_vrSlot);
        }

        /// <summary>Fills the current slot with the other hand's pose for
        /// the same slot, mirrored across X.</summary>
        private void VrMirror()
        {
            if(!VrReady()) { return; }
            // Slot names end in the side letter, so ForeL maps to ForeR and the other way round.
            string otherSlot = _vrSlot.Substring(0, _vrSlot.Length - 1) + (SideLeft ? "R" : "L");
            PoseData other = GetSlot(otherSlot);
            if(other == null) { _vrMsg = Pretty(otherSlot) + " is empty, nothing to mirror"; return; }
            PushUndo();
            PoseData mirrored = new PoseData {
                slot = _vrSlot, joints = new Xf[other.joints.Length] };
            for(int i = 0; i < other.joints.Length; i++)
            {
                Vector3 o = other.joints[i].Pos; Quaternion q = other.joints[i].Rot;
                // Mirroring across X negates the X position and the Y and Z parts of the rotation,
                // keeping X and W.
                mirrored.joints[i] = Xf.From(new Vector3(-o.x, o.y, o.z), new Quaternion(q.x, -q.y, -q.z, q.w));
            }
            PutSlot(mirrored);
            VrApply();
            _vrMsg = "Mirrored " + Pretty(otherSlot) + " into " + Pretty(_vrSlot) + " (check finger twist)";
        }

        /// <summary>Clears the current slot, or, when adjusting the palmed
        /// magazine, this hand's palmed-magazine offsets.</summary>
        private void VrClear()
        {
            if(!VrReady()) { return; }
            if(OnRetainSlot() && _vrAdjustMag)
            {
                string hand = SideLeft ? "L" : "R";
                PalmedMag existing = FindPalmedFor(_vrSet.magazine, _vrMagVar, hand);
                // Zero offset and zero turn count as the default placement, so there is nothing to
                // clear.
                if(existing == null || (existing.Pos == Vector3.zero && existing.Euler == Vector3.zero))
                { _vrMsg = "The palmed magazine already sits where H3VR puts it"; return; }
                PushUndo();
                if(_vrMagVar != null)
                {
                    // Only this variant's own entry goes; a blank one is kept
                    // when the shared list has an entry for this hand.
                    MagazineVariant v = VrVariant(true);
                    List<PalmedMag> keep = new List<PalmedMag>(Array.FindAll(v.palmed ?? new PalmedMag[0],
                        p => p != null && p.side != hand));
                    if(FindPalmed(_vrSet.magazine, hand) != null)
                        keep.Add(new PalmedMag { side = hand });
                    v.palmed = keep.ToArray();
                }
                else
                    _vrSet.magazine.palmed = Array.FindAll(_vrSet.magazine.palmed, p => p != null && p.side != hand);
                VrApply();
                _vrMsg = "The palmed magazine is back where H3VR puts it";
                return;
            }
            if(GetSlot(_vrSlot) == null)
            {
                _vrMsg = Pretty(_vrSlot) + " is already empty";
                return;
            }
            PushUndo();
            RemoveSlot(_vrSlot);
            VrApply();
            _vrMsg = "Cleared " + Pretty(_vrSlot) + ". Grip naturally, then Capture hands";
        }

        private void VrCapture()
        {
            if(!VrReady()) { return; }
            if(_vrTarget == "empty")
            {
                // Seed both Idle slots from the live empty hands.
                PushUndo();
                int captured = 0;
                bool[] sides = new bool[] { false, true };
                foreach(bool leftSide in sides)
                {
                    // Each side is captured straight into its own Idle slot, whatever slot is
                    // being edited.
                    PoseData idle = EmptyCapture(leftSide, leftSide ? "IdleL" : "IdleR");
                    if(idle != null) { PutSlot(idle); captured++; }
                }
                if(captured == 0)
                { _vrUndo.RemoveAt(_vrUndo.Count - 1); _vrMsg = "Spawn the GlovesTan3 gloves first"; return; }
                VrApply();
                _vrMsg = "Both empty hands set to GlovesTan3's idle pose: now shape them";
                return;
            }
            PushUndo();
            List<string> got = new List<string>();
            string first = null, firstSlot = null;
            // Set here in case no capture claims focus with a magazine below.
            string firstMag = _vrMagVar; // a magazine editor keeps its variant
            foreach(bool left in new bool[] { false, true })
            {
                string iTarget, iSlot, iWhy;
                PoseData d = CaptureFor(left, out iTarget, out iSlot, out iWhy);
                if(d == null) { continue; }
                // The target and variant are switched to the captured hand's for PutSlot, then
                // restored. Focus changes only once both hands are done.
                string savedTarget = _vrTarget, savedMag = _vrMagVar;
                _vrTarget = iTarget;
                string part = LabelOf(iTarget);
                if(iTarget == "mag")
                {
                    // A held magazine of a known type is recorded as that
                    // type's variant.
                    string idHeld = _lastCapMagId;
                    // The held magazine counts as known when it is the variant being edited or
                    // already has a variant entry. Otherwise the pose goes to the shared magazine
                    // entry.
                    bool known = !string.IsNullOrEmpty(idHeld) &&
                        (string.Equals(idHeld, _vrMagVar, StringComparison.OrdinalIgnoreCase) ||
                         FindVariant(_vrSet.magazine, idHeld) != null);
                    _vrMagVar = known ? idHeld : null;
                    if(known) { part = "Mag: " + MagName(idHeld); }
                }
                PutSlot(d);
                string heldVar = _vrMagVar;
                _vrTarget = savedTarget; _vrMagVar = savedMag;
                got.Add((left ? "left" : "right") + " > " + part + " / " + Pretty(iSlot));
                // Focus goes to the first capture; anything but the gun
                // takes it over from the gun.
                if(first == null || first == "gun") { first = iTarget; firstSlot = iSlot; firstMag = iTarget == "mag" ? heldVar : null; }
            }
            if(got.Count == 0)
            {
                _vrUndo.RemoveAt(_vrUndo.Count - 1);
                _vrMsg = "Grip " + (_vrSet != null ? _vrSet.name : "the gun") +
                    " (grip, pump, slide, bolt or a magazine) first, then press Capture hands";
                return;
            }
            // The variant survives only when focus lands on a magazine.
            _vrTarget = first; _vrMagVar = first == "mag" ? firstMag : null; _vrSlot = firstSlot;
            VrApply();
            _vrMsg = "Captured " + string.Join(", ", got.ToArray());
        }

        /// <summary>Captures one hand's pose and tells which target and
        /// slot it belongs to, or why nothing was captured.</summary>
        private PoseData CaptureFor(bool left, out string target, out string slot, out string why)
        {
            target = null; slot = null; why = null;
            if(FindHand(left) == null) { why = "no hand"; return null; }
            CaptureData cap = BuildCapture(left, out why);
            if(cap == null) { return null; }
            FVRPhysicalObject obj = cap.source;
            string side = left ? "L" : "R";
            // This is kept for callers to read after the call. It is null unless a magazine was
            // captured.
            _lastCapMagId = cap.isMagazine ? MagItemId(obj as FVRFireArmMagazine) : null;
            if(cap.isMagazine) { target = "mag"; }
            else
            {
                // Pump and part captures must come from the gun being edited; any other held
                // object is refused.
                if(obj != _vrGun) { why = "holding something else"; return null; }
                if(cap.isPump) { target = "pump"; }
                else if(!string.IsNullOrEmpty(cap.partPath)) { target = "part:" + cap.partPath; }
                else { target = "gun"; }
            }
            if(target == "mag")
            {
                // A magazine with a palmed partner goes to Retain; otherwise
                // the Retain or Insert slot being edited is kept, else Idle.
                if(HasPalmedPartner(obj as FVRFireArmMagazine) || (_vrTarget == "mag" && _vrSlot == "Retain" + side))
                    slot = "Retain" + side;
                else if(_vrTarget == "mag" && _vrSlot == "Insert" + side)
                    slot = "Insert" + side;
                else
                    slot = "Idle" + side;
            }
            else if(target != "gun") { slot = "Idle" + side; }
            else if(cap.isSupport) { slot = "Fore" + side; } // support grip
            else if(cap.onForegrip)
                slot = GunHasPump() ? null : "Fore" + side;
            else if(_vrTarget == "gun" && _vrSlot.EndsWith(side) && !_vrSlot.StartsWith("Fore"))
                slot = _vrSlot; // keep the gun slot being edited
            else
                slot = "Idle" + side;
            if(slot == null) { target = "pump"; slot = "Idle" + side; }
            Xf[] joints = cap.joints;
            if(target.StartsWith("part:") || target == "pump")
            {
                // Store relative to the part, so the pose follows it.
                if(cap.partXf != null)
                {
                    // The joints are taken into the part's local frame: position = inverse(part
                    // rotation) * (joint - part position), rotation = inverse(part rotation) *
                    // joint rotation. Without a part transform the joints stay as captured.
                    Vector3 pos = cap.partXf.Pos; Quaternion rot = Quaternion.Inverse(cap.partXf.Rot);
                    joints = new Xf[cap.joints.Length];
                    for(int i = 0; i < joints.Length; i++)
                        joints[i] = Xf.From(rot * (cap.joints[i].Pos - pos), rot * cap.joints[i].Rot);
                }
            }
            return new PoseData { slot = slot, joints = joints };
        }

        /// <summary>Whether the gun being edited has a pump.</summary>
        private bool GunHasPump()
        {
            return _vrGun != null && FindPump(_vrGun.transform) != null;
        }

        /// <summary>Captures the editing hand into the current slot, or
        /// returns null with a hint in the status message.</summary>
        private PoseData CaptureToTarget()
        {
            if(_vrTarget == "empty")
            {
                return EmptyCapture(SideLeft, _vrSlot);
            }
            string gotTarget, gotSlot, why;
            PoseData captured = CaptureFor(SideLeft, out gotTarget, out gotSlot, out why);
            // This is checked before the target test, so holding the wrong magazine type gives its
            // own message.
            if(captured != null && gotTarget == "mag" && _vrMagVar != null && !string.Equals(_lastCapMagId, _vrMagVar, StringComparison.OrdinalIgnoreCase))
            {
                // Never write one magazine type's pose over another's.
                _vrMsg = "Hold " + MagName(_vrMagVar) + " to capture its poses, or pick Magazine (all)";
                return null;
            }
            if(captured == null || gotTarget != _vrTarget)
            {
                _vrMsg = "Grip the " + VrTargetLabel().ToLowerInvariant() + " with your " +
                    (SideLeft ? "left" : "right") + " hand, or press Capture hands";
                return null;
            }
            // The capture is stored under the slot being edited, not the slot CaptureFor picked.
            captured.slot = _vrSlot;
            return captured;
        }

        private void PushUndo()
        {
            // E or G marks which set the snapshot holds. The JSON text is a full copy, so later
            // edits do not change it.
            _vrUndo.Add(_vrTarget == "empty"
                ? "E" + JsonUtility.ToJson(_empty)
                : "G" + JsonUtility.ToJson(_vrSet));
            // At most 60 steps are kept; the oldest is dropped first.
            if(_vrUndo.Count > 60) { _vrUndo.RemoveAt(0); }
        }

        private void VrUndoLast()
        {
            if(_vrUndo.Count == 0) { _vrMsg = "Nothing to undo"; return; }
            string snap = _vrUndo[_vrUndo.Count - 1];
            _vrUndo.RemoveAt(_vrUndo.Count - 1);
            if(snap.StartsWith("E"))
            {
                _empty = JsonUtility.FromJson<EmptyHandSet>(snap.Substring(1));
                _vrTarget = "empty";
                // An empty-hand snapshot forces the empty target, and a slot that target lacks
                // falls back to this side's Idle.
                if(Array.IndexOf(VrSlots(), _vrSlot) < 0) { _vrSlot = "Idle" + (SideLeft ? "L" : "R"); }
            }
            else
            {
                _vrSet = JsonUtility.FromJson<PoseSet>(snap.Substring(1));
                // A gun snapshot leaves the empty target.
                if(_vrTarget == "empty") { _vrTarget = "gun"; }
            }
            VrApply();
            _vrMsg = "Undone";
        }

        private void VrApply()
        {
            if(_vrTarget == "empty")
            {
                // Empty-hand edits are only marked unsaved here; ApplyLive is not called for them.
                _emptyDirty = true;
                return;
            }
            _vrDirty = true;
            try { ApplyLive(_vrSet, false); }
            catch(Exception e) { _vrMsg = "Could not apply: " + e.Message; }
        }

        private void VrSave()
        {
            List<string> done = new List<string>();
            // The empty-hand file is written when it has unsaved edits or is in view; the gun set
            // follows the same rule. The first failure stops the save and keeps its message.
            if(_emptyDirty || _vrTarget == "empty")
            {
                try { SaveEmptyHand(); done.Add("empty-hand.json"); }
                catch(Exception e) { _vrMsg = "Could not save: " + e.Message; return; }
            }
            if(_vrSet != null && (_vrDirty || _vrTarget != "empty"))
            {
                // Drop empty variant lists before saving.
                PruneVariants(_vrSet.magazine);
                // ApplyLive with true is the call that writes the file; the dirty flag clears only
                // if it does not throw.
                try { ApplyLive(_vrSet, true); _vrDirty = false; done.Add(PoseFileName(_vrSet.name)); }
                catch(Exception e) { _vrMsg = "Could not save: " + e.Message; return; }
            }
            _vrMsg = done.Count > 0 ? "Saved " + string.Join(" and ", done.ToArray()) : "Hold a gun, then press Use held gun";
        }

        /// <summary>Reloads the last values written to disk, dropping
        /// every unsaved edit: the empty-hand poses (from
        /// empty-hand.json) when the empty target is in view, otherwise
        /// the held gun's pose set, back to the saved file.</summary>
        private void VrRevert()
        {
            if(_vrTarget == "empty")
            {
                LoadEmptyHand();
                _vrUndo.Clear();
                _vrMsg = System.IO.File.Exists(EmptyHandPath)
                    ? "Empty hand reverted to the saved file"
                    : "No saved empty-hand pose: back to GlovesTan3's own";
                return;
            }
            if(_vrGun == null) { _vrMsg = "Nothing to revert"; return; }
            // Reload re-reads every file; the unsaved empty-hand edits are
            // kept, so only the gun reverts.
            FVRPhysicalObject target = _vrGun; EmptyHandSet savedEmpty = _empty; bool savedEmptyDirty = _emptyDirty;
            // Reload replaces the empty-hand set too, so it and its flag are put back afterwards.
            Reload();
            _empty = savedEmpty; _emptyDirty = savedEmptyDirty;
            _vrDirty = false;
            _vrGun = target;
            PoseSet again = FindSet(target);
            // The set is copied through JSON, so edits do not touch the one Reload loaded. With no
            // saved file, the unsaved set goes too.
            _vrSet = again != null ? JsonUtility.FromJson<PoseSet>(JsonUtility.ToJson(again)) : null;
            _vrUndo.Clear();
            _vrMsg = again != null ? "Reverted to the saved file" : "No saved file: unsaved changes dropped";
        }

        /// <summary>Adds every firearm whose item id or display name is
        /// similar enough to one of the set's to this pose set; saving
        /// keeps it.</summary>
        private void VrAutoCopy()
        {
            if(_vrSet == null) { _vrMsg = "Hold a gun, then press Use held gun"; return; }
            List<string> ids = new List<string>(_vrSet.match.itemIds ?? new string[0]);
            if(ids.Count == 0) { _vrMsg = "This pose set has no item ID"; return; }
            List<string> similar = new List<string>();
            if(IM.OD != null)
            {
                foreach(var kv in IM.OD)
                {
                    FVRObject fo = kv.Value;
                    // Non-firearms and guns already in the set are skipped.
                    if(fo == null || fo.Category != FVRObject.ObjectCategory.Firearm || ids.Contains(kv.Key)) { continue; }
                    float best = 0f;
                    foreach(string member in ids)
                    {
                        // Compare display names too.
                        float s = Similarity.Score(kv.Key, member);
                        // The display-name score is used only when both names are non-empty; the
                        // better of the two scores counts.
                        string dn = DisplayNameOf(member);
                        if(!string.IsNullOrEmpty(fo.DisplayName) && !string.IsNullOrEmpty(dn))
                            s = Math.Max(s, Similarity.Score(fo.DisplayName, dn));
                        best = Math.Max(best, s);
                    }
                    // A gun joins only when its best score against any member reaches 0.8.
                    if(best >= 0.8f) { similar.Add(kv.Key); }
                }
            }
            if(similar.Count == 0) { _vrMsg = "No guns with a similar enough name"; return; }
            PushUndo();
            // New ids are appended after the existing ones; the change is kept only once saved.
            ids.AddRange(similar);
            _vrSet.match.itemIds = ids.ToArray();
            VrApply();
            // At most four ids are listed, followed by "..." when there are more.
            _vrMsg = "Poses copied to " + similar.Count + " gun(s): " +
                string.Join(", ", similar.GetRange(0, Math.Min(4, similar.Count)).ToArray()) +
                (similar.Count > 4 ? "..." : "") + ". Save to keep";
        }

        private static string Pretty(string slot)
        {
            // Any slot name not ending in L is shown as R. The last character is always dropped
            // before the name lookup.
            string suffix = slot.EndsWith("L") ? " L" : " R";
            string s = slot.Substring(0, slot.Length - 1);
            string name = s == "Fore" ? "Fore/Support" : s == "FireStart" ? "Fire start" :
                s == "FireEnd" ? "Fire end" : s == "MagRelease" ? "Mag release" :
                s == "SlideRelease" ? "Slide release" : s == "Retain" ? "Retention" :
                s == "Insert" ? "Inserting" : s == "ThumbsUp" ? "Thumbs up" :
                s == "FingerGun" ? "Finger gun" : s;
            return name + suffix;
        }

        /// <summary>What the capture buttons would grab right now.</summary>
        private string VrTargetLabel()
        {
            if(_vrTarget != "mag") { return LabelOf(_vrTarget); }
            if(_vrMagVar != null)
            {
                MagazineVariant v = FindVariant(_vrSet != null ? _vrSet.magazine : null, _vrMagVar);
                return "Mag: " + MagName(_vrMagVar) + (v == null ? " (new)" : "");
            }
            return VrMagVariantIds().Count > 0 ? "Magazine (all)" : "Magazine";
        }

        /// <summary>Human label for the editor's target: the gun itself, a
        /// named part, the pump, the magazine or the empty hand.</summary>
        private static string LabelOf(string target)
        {
            if(target == "gun") { return "Gun"; }
            if(target == "mag") { return "Magazine"; }
            if(target == "pump") { return "Pump"; }
            if(target == "empty") { return "Empty hand"; }
            // Only "part:" targets reach here. Its five characters are skipped, and the last path
            // segment is shown without leading underscores: "part:Slide/_Bolt" gives "Bolt".
            string path = target.Substring(5);
            int slash = path.LastIndexOf('/');
            return (slash >= 0 ? path.Substring(slash + 1) : path).TrimStart('_');
        }

        private string SelectionLabel()
        {
            string[] kLabel = new string[] { "", " base", " mid", " tip" };
            // Finger 0 means all fingers. Knuckle 0 (whole) adds no suffix.
            return (_vrFinger == 0 ? "all fingers" : VrRig.RoleNames[_vrFinger].ToLowerInvariant()) + kLabel[_vrKnuckle];
        }

        private void VrRefresh()
        {
            _vrFocusTime = Time.time;
            Text t;
            if(_vrLabels.TryGetValue("target", out t)) { t.text = VrTargetLabel(); }
            if(_vrLabels.TryGetValue("slot", out t))
            {
                // The star marks a slot that holds a pose.
                bool hasPose = (_vrSet != null || _vrTarget == "empty") && GetSlot(_vrSlot) != null;
                t.text = Pretty(_vrSlot) + (hasPose ? " *" : "");
            }
            // Role 0 is "all fingers", and 1 to 5 are single fingers; the selected one gets the ">
            // " marker.
            for(int i = 0; i <= 5; i++)
            {
                if(_vrLabels.TryGetValue("finger" + i, out t)) { t.text = (i == _vrFinger ? "> " : "") + VrRig.RoleNames[i]; }
                VrPaint p;
                if(_vrPaints.TryGetValue("finger" + i, out p)) { p.Apply(i == _vrFinger); }
            }
            string[] kNames = new string[] { "Whole", "Base", "Mid", "Tip" };
            for(int i = 0; i < kNames.Length; i++)
            {
                if(_vrLabels.TryGetValue("knuckle" + i, out t)) { t.text = (i == _vrKnuckle ? "> " : "") + kNames[i]; }
                VrPaint p;
                if(_vrPaints.TryGetValue("knuckle" + i, out p)) { p.Apply(i == _vrKnuckle); }
            }
            VrPaint pr;
            if(_vrPaints.TryGetValue("couple", out pr)) { pr.Apply(_vrCoupleTip); }
            if(_vrLabels.TryGetValue("step", out t)) { t.text = "Step " + VrSteps[_vrStepIndex] + " deg/mm"; }
            if(_vrLabels.TryGetValue("couple", out t)) { t.text = "Tip follows: " + (_vrCoupleTip ? "on" : "off"); }
            if(_vrLabels.TryGetValue("save", out t)) { t.text = (_vrDirty || _emptyDirty) ? "Save *" : "Save"; }
            if(_vrLabels.TryGetValue("freeze", out t)) { t.text = _freezeOn ? "Freeze gun: on" : "Freeze gun: off"; }
            if(_vrLabels.TryGetValue("copyidle", out t)) { t.text = (OnRetainSlot() ? (_vrAdjustMag ? "Adjust: palmed mag" : "Adjust: hand") : "Copy Idle"); }
            if(_vrPaints.TryGetValue("copyidle", out pr)) { pr.Apply(OnRetainSlot() && _vrAdjustMag); }
            if(_vrStatus != null)
            {
                string gun = _vrSet != null ? _vrSet.name +
                    (_vrSet.match != null && _vrSet.match.itemIds != null && _vrSet.match.itemIds.Length > 1
                        ? " (+" + (_vrSet.match.itemIds.Length - 1) + " guns)" : "") : "no gun";
                _vrStatus.text = "PoseKit  |  " + gun + "  |  " + VrTargetLabel() + " / " + Pretty(_vrSlot) +
                    (_vrTarget == "empty"
                        ? (GetSlot(_vrSlot) == null
                            ? (_vrSlot.StartsWith("Idle") ? " (GlovesTan3's own)" : " (built-in default)") : "") +
                          (_emptyEnabled.Value ? "" : " (turned off in config)")
                        : (_vrSet != null && GetSlot(_vrSlot) == null ? " (empty)" : "")) +
                    (_vrDirty || _emptyDirty ? "  |  unsaved" : "") +
                    "\n" + (string.IsNullOrEmpty(_vrMsg)
                        ? "Hold the gun with the slot's hand and press buttons with the other." : _vrMsg);
            }
        }
    }
}
