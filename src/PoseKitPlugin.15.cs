using System;
using BepInEx;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // Placeholders until "Pose updates from the content repository" lands.
        void BindRepoConfig()
        {
        }

        void SyncRepo(bool replaceMine)
        {
            throw new NotImplementedException("Pose updates from the content repository");
        }

        void SkipRepoUpdate()
        {
            throw new NotImplementedException("Pose updates from the content repository");
        }
    }
}
