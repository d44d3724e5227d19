// Stand-in for the glove mod's pose driver (JerryGloves): each glove poses its visible finger bones from the held item's
// hand pose, or from its idle pose when the hand is empty.
using System.Runtime.CompilerServices;
using FistVR;
using UnityEngine;

namespace JerryGloves
{
    // One hand pose: finger targets, one per glove finger bone, in the same order.
    public class HandPose : MonoBehaviour
    {
        public GameObject[] Fingers;
    }

    // The poses an item offers, per slot and side; found as a direct child of what the hand holds.
    public class HandPoseItem : MonoBehaviour
    {
        public HandPose IdleL;
        public HandPose IdleR;
        public HandPose ForeL;
        public HandPose ForeR;
        public HandPose FireStartL;
        public HandPose FireStartR;
        public HandPose FireEndL;
        public HandPose FireEndR;
        public HandPose CurPoseL;
        public HandPose CurPoseR;
        public bool hasTrigger;
        public GameObject grabpos;
    }

    // Whether the glove is showing an item's pose (false: free for the physics hand or the idle pose).
    public class PhysPose
    {
        public bool HasPose;
    }

    public class HandsPoseSystem : MonoBehaviour
    {
        // How long the fingers keep an item's pose after the hand lets go.
        private const float ReleaseTime = 0.25f;

        public bool isLeft;
        // The player's hand this glove follows; set by whoever spawns the glove.
        public FVRViveHand hand;
        public HandPose idlePose;
        // The animated hand's finger bones, and the physics hand's.
        public GameObject[] Fingers;
        public GameObject[] realfingers;
        public GameObject HandAnim;
        public GameObject HandPhys;
        public PhysPose HP = new PhysPose();

        private HandPoseItem lockedHpi;
        private float releaseTimer;
        private FVRInteractiveObject lockedIo;
        private bool lockedOnForegrip;

        // Gloves spawned without a hand take the player's; before the player is there, that throws.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (hand == null) hand = GM.CurrentMovementManager.Hands[isLeft ? 0 : 1];
        }

        private void Update()
        {
            if (hand != null) UpdateOneHand(hand);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateOneHand(FVRViveHand hand)
        {
            FVRInteractiveObject io = hand.CurrentInteractable;
            if (io == null)
            {
                // Just let go: the locked item's pose stays a moment before the idle pose returns.
                if (lockedIo != null)
                {
                    lockedIo = null;
                    releaseTimer = ReleaseTime;
                }
                if (lockedHpi != null && (releaseTimer -= Time.deltaTime) > 0f)
                {
                    HandPose rest = lockedOnForegrip ? (isLeft ? lockedHpi.ForeL : lockedHpi.ForeR) : (isLeft ? lockedHpi.IdleL : lockedHpi.IdleR);
                    Show(true, true);
                    if (rest != null) Copy(rest.Fingers, null, 0f);
                    return;
                }
                lockedHpi = null;
                releaseTimer = 0f;
                Show(true, false);
                if (idlePose != null) Copy(idlePose.Fingers, null, 0f);
                return;
            }
            // A new grab, or a pose that was destroyed or not there yet, is looked up again.
            if (io != lockedIo || lockedHpi == null)
            {
                lockedIo = io;
                lockedHpi = FindHpi(io);
            }
            if (lockedHpi == null)
            {
                // Nothing posed: the physics hand closes round the item.
                Show(false, false);
                return;
            }
            HandPoseItem h = lockedHpi;
            FVRPhysicalObject phys = io as FVRPhysicalObject;
            bool fore = io is FVRAlternateGrip || (phys != null && phys.IsAltHeld);
            lockedOnForegrip = fore;
            HandPose pose = fore ? (isLeft ? h.ForeL : h.ForeR) : null;
            HandPose start = isLeft ? h.FireStartL : h.FireStartR;
            HandPose end = isLeft ? h.FireEndL : h.FireEndR;
            float pull = hand.Input.TriggerFloat;
            Show(true, true);
            // The trigger hand moves from FireStart to FireEnd as the trigger is pulled, once the finger is on it.
            if (!fore && h.hasTrigger && start != null && end != null && (pull > 0f || hand.Input.TriggerTouched))
            {
                Copy(start.Fingers, end.Fingers, pull);
                return;
            }
            if (pose == null) pose = isLeft ? h.IdleL : h.IdleR;
            if (pose != null) Copy(pose.Fingers, null, 0f);
        }

        // The item's own pose, or for a foregrip without one, the pose of the gun it belongs to.
        private static HandPoseItem FindHpi(FVRInteractiveObject io)
        {
            HandPoseItem h = DirectHpi(io);
            FVRAlternateGrip grip = io as FVRAlternateGrip;
            if (h == null && grip != null && grip.PrimaryObject != null) h = DirectHpi(grip.PrimaryObject);
            return h;
        }

        private static HandPoseItem DirectHpi(FVRInteractiveObject io)
        {
            Transform t = io.GameObject != null ? io.GameObject.transform : io.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                HandPoseItem h = t.GetChild(i).GetComponent<HandPoseItem>();
                if (h != null) return h;
            }
            return null;
        }

        private void Show(bool anim, bool posed)
        {
            if (HandPhys != null && HandPhys.activeSelf == anim) HandPhys.SetActive(!anim);
            if (HandAnim != null && HandAnim.activeSelf != anim) HandAnim.SetActive(anim);
            HP.HasPose = posed;
        }

        // Places each finger bone on its target in world space (the targets live in the item's space), blending
        // towards a second pose by t; bones are listed parent first, so a later bone is not dragged off its target.
        private void Copy(GameObject[] a, GameObject[] b, float t)
        {
            if (a == null || Fingers == null) return;
            int n = Mathf.Min(Fingers.Length, a.Length);
            for (int i = 0; i < n; i++)
            {
                if (Fingers[i] == null || a[i] == null) continue;
                Vector3 p = a[i].transform.position;
                Quaternion q = a[i].transform.rotation;
                if (b != null && i < b.Length && b[i] != null)
                {
                    p = Vector3.Lerp(p, b[i].transform.position, t);
                    q = Quaternion.Slerp(q, b[i].transform.rotation, t);
                }
                Fingers[i].transform.rotation = q;
                Fingers[i].transform.position = p;
            }
        }
    }
}
