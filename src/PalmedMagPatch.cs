using HarmonyLib;
using FistVR;

namespace GT3PoseKit
{
    //
    // Before a pivot-locked magazine's FU runs while its parent magazine is held
    // and has a palmed pose, its pivot lock is moved by the pose's offset and
    // turned to the pose's rotation, both taken relative to the held magazine.
    // The game's own lock is put back after FU, so the offset is never added twice.
    //
    [HarmonyPatch(typeof(FVRPhysicalObject), "FU")]
    internal static class PalmedMagPatch
    {
        public static PoseKitPlugin Plugin;

        private static void Prefix(FVRPhysicalObject __instance, out UnityEngine.Vector3? __state)
        {
            __state = null;
            FVRFireArmMagazine mag = __instance as FVRFireArmMagazine;
            // Only pivot-locked magazines are moved.
            if (mag == null || Plugin == null || !mag.IsPivotLocked) return;
            FVRFireArmMagazine parent = mag.GetMagParent();
            if (parent == null || !parent.IsHeld) return;
            PalmedMag e = Plugin.PalmedFor(parent);
            if (e == null) return;
            var r = parent.transform.rotation;
            // The pose offset is turned into the held magazine's frame. With an identity rotation,
            // a Pos of (0,0,0.1) adds 0.1 along world z.
            __state = mag.PivotLockPos;
            mag.PivotLockPos = mag.PivotLockPos + r * e.Pos;
            // The rotation is replaced, not combined with the previous PivotLockRot.
            mag.PivotLockRot = r * UnityEngine.Quaternion.Euler(e.Euler);
        }

        private static void Postfix(FVRPhysicalObject __instance, UnityEngine.Vector3? __state)
        {
            if (__state.HasValue) __instance.PivotLockPos = __state.Value;
        }
    }
}
