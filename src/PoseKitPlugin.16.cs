using System;
using BepInEx;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // Placeholder until "Empty hand, support grip, seat hold, grab snapping, spawn guard" lands.
        void UpdateSeatHolds(FVRViveHand[] hands)
        {
        }
    }

    // Placeholder until "Empty hand, support grip, seat hold, grab snapping, spawn guard" lands.
    internal static class SupportGripKeepPatch
    {
        internal static PoseKitPlugin Plugin;
    }

    // Placeholder until "Empty hand, support grip, seat hold, grab snapping, spawn guard" lands.
    internal static class SpawnGuardPatch
    {
        internal static ManualLogSource Log;
    }
}
