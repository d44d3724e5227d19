/*
 * Harmony prefix on HandsPoseSystem.UpdateOneHand that, when a hand holds nothing, writes a stored
 * pose into its finger transforms and returns false so the game's own method is skipped. A
 * seat-hold pose from the plugin is tried first. Otherwise the idle pose is applied only when the
 * plugin reports the empty pose active, no support pose is showing, and the private lockedHpi and
 * releaseTimer fields show no lock and no running timer. Both paths swap the physics hand object
 * for the animated one and clear HP.HasPose.
 */
using System.Reflection;
using FistVR;
using HarmonyLib;
using JerryGloves;
using UnityEngine;

namespace GT3PoseKit
{
    // 空の手では、保存済みポーズ（座り持ち・待機ポーズ）を指へ写し、本体の UpdateOneHand を飛ばす。
    [HarmonyPatch(typeof(HandsPoseSystem), "UpdateOneHand")]
    internal static class EmptyHandPatch
    {
        /// <summary>
        /// Assigned from outside; while it is null, Prefix returns true on every call and the
        /// original runs unchanged.
        /// </summary>
        public static PoseKitPlugin Plugin;
        /// <summary>
        /// Both fields are found by name through reflection once; if lockedHpi is not found, the
        /// idle path always defers to the original, and a missing releaseTimer just skips its
        /// check.
        /// </summary>
        static readonly FieldInfo LockedHpi = AccessTools.Field(typeof(HandsPoseSystem), "lockedHpi");
        static readonly FieldInfo ReleaseTimer = AccessTools.Field(typeof(HandsPoseSystem), "releaseTimer");

        /// <summary>
        /// __0 is the original method's first argument, the hand being updated; returning false
        /// skips UpdateOneHand for this call, true lets it run.
        /// </summary>
        static bool Prefix(HandsPoseSystem __instance, FVRViveHand __0)
        {
            // Any exception, including a null idlePose at the Fingers read, is swallowed and falls
            // back to running the original.
            try
            {
                HandsPoseSystem sys = __instance;
                // The seat hold is checked before the empty-pose switch, so it applies whenever a
                // seat pose exists with a matching finger count, even if the empty pose is off.
                if (Plugin != null && sys != null && __0 != null && __0.CurrentInteractable == null && ShowSeatHold(sys)) return false;
                if (Plugin == null || sys == null || __0 == null || !Plugin.EmptyPoseActive(sys)) return true;
                if (__0.CurrentInteractable != null || Plugin.SupportShowing(sys.isLeft)) return true;
                if (LockedHpi == null || LockedHpi.GetValue(sys) != null) return true;
                if (ReleaseTimer != null && (float)ReleaseTimer.GetValue(sys) > 0f) return true;
                if (sys.HandPhys == null || sys.HandAnim == null || sys.Fingers == null) return true;
                if (sys.HandPhys.activeSelf) sys.HandPhys.SetActive(false);
                if (!sys.HandAnim.activeSelf) sys.HandAnim.SetActive(true);
                if (sys.HP != null) sys.HP.HasPose = false;
                GameObject[] idleFingers = sys.idlePose.Fingers;
                // Unlike the seat path, arrays of different length are allowed: with 5 hand
                // fingers and 4 idle fingers, indices 0 to 3 are copied and the last finger is
                // left as it was.
                int count = Mathf.Min(sys.Fingers.Length, idleFingers.Length);
                for (int i = 0; i < count; i++)
                {
                    if (sys.Fingers[i] == null || idleFingers[i] == null) continue;
                    // World rotation and position are copied, so each finger takes the idle
                    // finger's placement in the scene, not just its placement relative to its
                    // parent.
                    sys.Fingers[i].transform.rotation = idleFingers[i].transform.rotation;
                    sys.Fingers[i].transform.position = idleFingers[i].transform.position;
                }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Either applies the whole seat pose and returns true, or returns false without touching
        /// anything when the pose is missing or its finger count differs from the hand's.
        /// </summary>
        static bool ShowSeatHold(HandsPoseSystem sys)
        {
            HandPose seat = Plugin.SeatHoldPose(sys.isLeft);
            if (seat == null || seat.Fingers == null || sys.Fingers == null) return false;
            if (sys.HandPhys == null || sys.HandAnim == null || seat.Fingers.Length != sys.Fingers.Length) return false;
            if (sys.HandPhys.activeSelf) sys.HandPhys.SetActive(false);
            if (!sys.HandAnim.activeSelf) sys.HandAnim.SetActive(true);
            if (sys.HP != null) sys.HP.HasPose = false;
            // Clearing the lock and timer lets the idle path's lock and timer checks pass on later
            // calls, unless something sets them again.
            if (LockedHpi != null) LockedHpi.SetValue(sys, null);
            if (ReleaseTimer != null) ReleaseTimer.SetValue(sys, 0f);
            for (int i = 0; i < sys.Fingers.Length; i++)
            {
                if (sys.Fingers[i] == null || seat.Fingers[i] == null) continue;
                sys.Fingers[i].transform.rotation = seat.Fingers[i].transform.rotation;
                sys.Fingers[i].transform.position = seat.Fingers[i].transform.position;
            }
            return true;
        }
    }
}
