using System;
using BepInEx;
using UnityEngine;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // Placeholder until "Auto copy (Similarity) and item geometry (BuildGeo)" lands.
        GunGeo BuildGeo(Transform root, out int readable, out int boxed)
        {
            throw new NotImplementedException("Auto copy (Similarity) and item geometry (BuildGeo)");
        }
    }
}
