using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using JerryGloves;
using UnityEngine;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // The empty hands' gestures and the support grip, per glove, every frame; neither needs a pose set loaded.
        void UpdateHands()
        {
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                HandsPoseSystem sys = FindSystem(left);
                FVRViveHand hand = FindHand(left);
                if (sys == null || hand == null) continue;
                UpdateEmptyHand(sys, hand);
                UpdateSupport(sys, hand, left);
            }
        }

        // An empty hand's idle fingers take the pose of its gesture, eased over GestureBlendTime from what they show.
        // GlovesTan3's own idle pose is taken once and put back when the option is off or the pose no longer fits.
        void UpdateEmptyHand(HandsPoseSystem sys, FVRViveHand hand)
        {
            if (sys.idlePose == null || sys.idlePose.Fingers == null || hand.CurrentInteractable != null) return;
            IdleOriginal o;
            _idleOriginals.TryGetValue(sys, out o);
            string gesture = GestureFor(hand);
            PoseData target = EmptyPoseActive(sys) ? EmptyGesturePose(gesture + (sys.isLeft ? "L" : "R")) : null;
            if (target == null || target.joints == null || target.joints.Length != sys.idlePose.Fingers.Length)
            {
                if (o != null && o.applied) RestoreIdle(sys, o);
                _emptyLive.Remove(sys.isLeft);
                return;
            }
            if (o == null) _idleOriginals[sys] = o = SnapshotIdle(sys);
            EmptyLive live;
            if (!_emptyLive.TryGetValue(sys.isLeft, out live))
                _emptyLive[sys.isLeft] = live = new EmptyLive { shown = target.joints, gesture = gesture, blend = 1f };
            if (live.gesture != gesture) { live.gesture = gesture; live.blend = 0f; }
            // Each frame covers its share of what is left, so the blend lands on the target after GestureBlendTime; a
            // finished blend follows the target at once (edits in the VR editor show live).
            float was = live.blend;
            live.blend = Mathf.Min(1f, was + Time.deltaTime / GestureBlendTime);
            float t = was >= 1f ? 1f : (live.blend - was) / (1f - was);
            Xf[] shown = new Xf[target.joints.Length];
            for (int i = 0; i < shown.Length; i++)
            {
                Xf a = i < live.shown.Length ? live.shown[i] : target.joints[i];
                shown[i] = Xf.From(Vector3.Lerp(a.Pos, target.joints[i].Pos, t), Quaternion.Slerp(a.Rot, target.joints[i].Rot, t));
            }
            live.shown = shown;
            PoseIdle(sys, new PoseData { joints = shown });
            o.applied = true;
        }

        // The free hand steadying a gun that has a support item shows it: its glove is locked onto that item until the
        // hand stops steadying or leaves the range (a little further out once showing).
        void UpdateSupport(HandsPoseSystem sys, FVRViveHand hand, bool left)
        {
            FVRViveHand other = FindHand(!left);
            FVRFireArm gun = other != null ? RootObject(other.CurrentInteractable) as FVRFireArm : null;
            HandPoseItem support = gun != null && _supportEnabled.Value ? FindSupport(HpiParent(gun)) : null;
            HandPoseItem shown;
            _supportOn.TryGetValue(left, out shown);
            if (support != null && StabilizingWith(gun, hand) && WithinSupportRange(gun, hand, SupportShowing(left)))
            {
                _supportOn[left] = support;
                if (LockedHpiField != null) LockedHpiField.SetValue(sys, support);
                return;
            }
            if (!_supportOn.Remove(left) || LockedHpiField == null) return;
            // Only the support lock is let go; a hand that took hold of something is locked onto that instead.
            if (LockedHpiField.GetValue(sys) == (object)shown) LockedHpiField.SetValue(sys, null);
        }

        // A seat hold ends when its hand lets go of the grip or moves away, or its magazine is no longer on a gun.
        void UpdateSeatHolds(FVRViveHand[] hands)
        {
            foreach (bool left in new List<bool>(_seatHold.Keys))
            {
                SeatHold h = _seatHold[left];
                FVRViveHand hand = hands[left ? 0 : 1];
                if (h == null || h.e.hpi == null || h.mag == null || h.mag.FireArm == null || hand == null
                    || !hand.Input.GripPressed || !WristNear(h, hand)) _seatHold.Remove(left);
            }
        }
    }

    // GlovesTan3 drops the lock of an empty hand once its release time runs out, and the plug-in locks it again the
    // next frame, which flickers. While the support pose shows, the release time is kept from running out.
    [HarmonyPatch(typeof(HandsPoseSystem), "UpdateOneHand")]
    internal static class SupportGripKeepPatch
    {
        internal static PoseKitPlugin Plugin;
        static readonly FieldInfo ReleaseTimer = AccessTools.Field(typeof(HandsPoseSystem), "releaseTimer");

        static void Prefix(HandsPoseSystem __instance)
        {
            if (Plugin != null && __instance != null && ReleaseTimer != null && Plugin.SupportShowing(__instance.isLeft))
                ReleaseTimer.SetValue(__instance, 1f);
        }
    }

    // GlovesTan3 gloves spawned before the player is there fail in their start-up; the failure is reported here
    // instead of reaching the game.
    [HarmonyPatch(typeof(HandsPoseSystem), "Start")]
    internal static class SpawnGuardPatch
    {
        internal static ManualLogSource Log;

        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null && Log != null) Log.LogWarning("Glove spawn guard: a GlovesTan3 glove could not start (" + __exception.Message + ")");
            return null;
        }
    }
}
