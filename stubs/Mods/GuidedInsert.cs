// Stand-in for Kickback's guided magazine insert (Kickback.Reload.GuidedInsert): the guides the plug-in reads by name.
using System.Collections.Generic;
using FistVR;

namespace Kickback.Reload
{
    public class GuidedInsert
    {
        public enum Phase { Free, Sliding, Seated }

        // One guide per magazine being led into a magwell; the host/test adds and removes them.
        public static Dictionary<FVRFireArmMagazine, Guide> Guides = new Dictionary<FVRFireArmMagazine, Guide>();

        public class Guide
        {
            // How far the guide has taken over the magazine, 0 to 1.
            public double W;
            public Phase Phase;
            public bool Hooked;
        }
    }
}
