using System;
using System.Reflection;
using HarmonyLib;
using FistVR;
using JerryHand;
using UnityEngine;

namespace GT3PoseKit
{
    //
    // Patches HandsPalm.Update.  The private HandsPalm fields it works with are
    // looked up by name; Ready tells whether all of them were found.
    //
    [HarmonyPatch(typeof(HandsPalm), "Update")]
    static class GrabSnapPatch
    {
        internal static PoseKitPlugin Plugin;
        private static bool _warned;
        /// <summary>
        /// True only when every field below was found. AccessTools.Field gives null for a name that
        /// is not there.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return GoAhead != null && IsLeft != null && ObjStore != null
                    && UsesPos != null && UsesRot != null
                    && PosSpeed != null && RotSpeed != null;
            }
        }

        /// <summary>
        /// These are looked up once, when the class is first used.
        /// </summary>
        private static readonly FieldInfo GoAhead   = AccessTools.Field(typeof(HandsPalm), "goahead");
        private static readonly FieldInfo IsLeft    = AccessTools.Field(typeof(HandsPalm), "isLeft");
        private static readonly FieldInfo ObjStore  = AccessTools.Field(typeof(HandsPalm), "objstore");
        private static readonly FieldInfo UsesPos   = AccessTools.Field(typeof(HandsPalm), "usespos");
        private static readonly FieldInfo UsesRot   = AccessTools.Field(typeof(HandsPalm), "usesrot");
        private static readonly FieldInfo PosSpeed  = AccessTools.Field(typeof(HandsPalm), "posspeedstore");
        private static readonly FieldInfo RotSpeed  = AccessTools.Field(typeof(HandsPalm), "rotspeedstore");

        /// <summary>
        /// Runs before the free grab moves the object in the hand: an object with a pose file is
        /// left to the game, which snaps it to its grip so the pose lines up.
        /// </summary>
        static void Prefix(HandsPalm __instance)
        {
            if (Plugin == null || !Plugin.SnapPosedGrabs) return;
            try
            {
                FVRInteractiveObject held = ObjStore.GetValue(__instance) as FVRInteractiveObject;
                if ((bool)GoAhead.GetValue(__instance) && held != null && Plugin.HasPoseFile(held)) GoAhead.SetValue(__instance, false);
            }
            catch (Exception ex)
            {
                // Warned once; after that the free grab simply goes on for posed items too.
                if (_warned) return;
                _warned = true;
                Plugin.WarnSnap(ex.Message);
            }
        }
    }

    //
    // Reports a handgun's slide release to the plugin: Handgun.DropSlideRelease,
    // when it runs during that same handgun's UpdateInputAndAnimate or
    // UpdateComponents, while the gun is held with its slide lock up and the
    // slide itself is not held.
    //
    // ReadPrefix marks which handgun is being updated; ReadFinalizer clears the
    // mark again, also when the update threw.
    //
    internal static class SlideReleasePatch
    {
        /// <summary>
        /// One slot shared by every handgun. It holds the gun whose update is running, and null
        /// otherwise.
        /// </summary>
        private static Handgun _reading;

        internal static void ReadPrefix(Handgun __instance) { _reading = __instance; }
        internal static Exception ReadFinalizer(Exception __exception)
        {
            // Cleared even on a throw, so a later DropSlideRelease from outside an update is not
            // reported. The exception is handed back unchanged.
            _reading = null;
            return __exception;
        }

        internal static void DropPrefix(Handgun __instance)
        {
            // Only a drop made from inside that same gun's update counts.
            if (__instance == null || _reading != __instance) return;
            // As a prefix this runs before the drop, so IsSlideLockUp still shows the locked
            // state.
            if (!__instance.IsSlideLockUp || !__instance.IsHeld) return;
            // A held slide is being worked by the hand, which is not a release.
            if (__instance.Slide != null && __instance.Slide.IsHeld) return;
            PoseKitPlugin.NoteSlideRelease(__instance);
        }

        //
        // Installed by hand rather than through attributes.
        //
        internal static void Install(Harmony h)
        {
            var read = new HarmonyMethod(typeof(SlideReleasePatch), "ReadPrefix");
            var readDone = new HarmonyMethod(typeof(SlideReleasePatch), "ReadFinalizer");
            // Both update methods share one prefix and finalizer, so either of them marks the gun.
            h.Patch(AccessTools.Method(typeof(Handgun), "UpdateInputAndAnimate"),
                prefix: read, finalizer: readDone);
            h.Patch(AccessTools.Method(typeof(Handgun), "UpdateComponents"),
                prefix: read, finalizer: readDone);
            h.Patch(AccessTools.Method(typeof(Handgun), "DropSlideRelease"),
                prefix: new HarmonyMethod(typeof(SlideReleasePatch), "DropPrefix"));
        }
    }

    //
    // The same for closed-bolt guns: a ClosedBolt.ReleaseBolt that comes while
    // its own weapon runs UpdateInputAndAnimate, with the bolt locked and not
    // held, is reported as a slide release.  InputFinalizer clears the mark
    // again, also when the update threw.
    //
    internal static class BoltReleasePatch
    {
        private static ClosedBoltWeapon _reading;

        internal static void InputPrefix(ClosedBoltWeapon __instance) { _reading = __instance; }
        internal static Exception InputFinalizer(Exception __exception)
        {
            _reading = null;
            return __exception;
        }

        internal static void ReleasePrefix(ClosedBolt __instance)
        {
            if (__instance == null || _reading == null) return;
            // The bolt must belong to the weapon being updated.
            if (__instance.Weapon != _reading || __instance.IsHeld) return;
            // Checked before ReleaseBolt runs, while the bolt is still locked.
            if (!__instance.IsBoltLocked()) return;
            // It is the weapon that is reported, not the bolt.
            PoseKitPlugin.NoteSlideRelease(_reading);
        }

        //
        // Installed by hand rather than through attributes.
        //
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ClosedBoltWeapon), "UpdateInputAndAnimate"),
                prefix: new HarmonyMethod(typeof(BoltReleasePatch), "InputPrefix"),
                finalizer: new HarmonyMethod(typeof(BoltReleasePatch), "InputFinalizer"));
            h.Patch(AccessTools.Method(typeof(ClosedBolt), "ReleaseBolt"),
                prefix: new HarmonyMethod(typeof(BoltReleasePatch), "ReleasePrefix"));
        }
    }
}
