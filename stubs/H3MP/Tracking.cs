// Stand-in for the multiplayer mod's object tracking (H3MP.Tracking): the component GameManager.SyncTrackedObjects
// puts on a tracked item, and its data naming the player who controls it.
using UnityEngine;

namespace H3MP.Tracking
{
    public class TrackedObject : MonoBehaviour
    {
        public TrackedObjectData data;
    }

    public class TrackedObjectData
    {
        public int controller;
    }
}
