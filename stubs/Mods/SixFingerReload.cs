// Stand-in for the 6FingerReload mod (NGA.SixFingerReload): the static field the plug-in reads by name.
using FistVR;

namespace NGA
{
    public class SixFingerReload
    {
        // The magazine the mod has taken onto a gun's magwell rail, or null; set by the host/test.
        public static FVRFireArmMagazine acceptedRailedMag;
    }
}
