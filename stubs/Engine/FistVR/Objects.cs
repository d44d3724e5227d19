// Stand-in for the game's grabbable things (FVRInteractiveObject, FVRPhysicalObject), alternate grips and pumps,
// quickbelt slots and pointable UI buttons (FistVR).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;

        public bool IsHeld { get; private set; }
        public GameObject GameObject { get { return gameObject; } }

        // The hand takes hold: a hand holds one thing and a thing is held by one hand, so both old links go first.
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            if (hand.CurrentInteractable != null && hand.CurrentInteractable != this) hand.CurrentInteractable.EndInteraction(hand);
            if (m_hand != null && m_hand != hand) EndInteraction(m_hand);
            m_hand = hand;
            hand.CurrentInteractable = this;
            IsHeld = true;
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            if (hand != null && hand.CurrentInteractable == this) hand.CurrentInteractable = null;
            m_hand = null;
            IsHeld = false;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public FVRObject ObjectWrapper;
        public FVRQuickBeltSlot QuickbeltSlot;
        // A pivot-locked object sits at PivotLockPos/PivotLockRot (world space) instead of following a hand.
        public bool IsPivotLocked;
        public Vector3 PivotLockPos;
        public Quaternion PivotLockRot = Quaternion.identity;
        private FVRAlternateGrip m_altGrip;

        // Held through one of its alternate grips rather than its main grip.
        public bool IsAltHeld { get; private set; }

        public override void BeginInteraction(FVRViveHand hand)
        {
            QuickbeltSlot = null;
            base.BeginInteraction(hand);
            IsAltHeld = false;
            m_altGrip = null;
        }

        internal void BeginAltInteraction(FVRViveHand hand, FVRAlternateGrip grip)
        {
            BeginInteraction(hand);
            IsAltHeld = true;
            m_altGrip = grip;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            IsAltHeld = false;
            m_altGrip = null;
        }

        protected virtual void FixedUpdate() { FU(); }

        // The per-frame physics step: a pivot-locked object goes to its lock, a held one brings its grip onto the hand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FU()
        {
            if (IsPivotLocked)
            {
                transform.position = PivotLockPos;
                transform.rotation = PivotLockRot;
                return;
            }
            if (!IsHeld || m_hand == null) return;
            Transform grip = (m_altGrip != null ? (FVRInteractiveObject)m_altGrip : this).transform;
            Transform h = m_hand.transform;
            transform.rotation = h.rotation * Quaternion.Inverse(grip.rotation) * transform.rotation;
            transform.position += h.position - grip.position;
        }
    }

    // A second grip of a physical object (foregrip, pump). Taking it while nobody holds the object picks the object
    // up by this grip; while the object is held, the grip itself is held.
    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (PrimaryObject == null) PrimaryObject = GetComponentInParent<FVRPhysicalObject>();
            if (PrimaryObject != null && !PrimaryObject.IsHeld) PrimaryObject.BeginAltInteraction(hand, this);
            else base.BeginInteraction(hand);
        }
    }

    // A pump-action shotgun's pump.
    public class TubeFedShotgunHandle : FVRAlternateGrip
    {
    }

    // The charging fore handle of some closed-bolt guns.
    public class ClosedBoltForeHandle : FVRAlternateGrip
    {
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
    }

    // A UI button a hand points at: it shows ColorSelected while pointed at and ColorUnselected otherwise. The host
    // presses buttons through Sodalite's ButtonWidget, so no pointer runs here and the colours are kept for readers.
    public class FVRPointableButton : MonoBehaviour
    {
        public Color ColorUnselected = Color.white;
        public Color ColorSelected = Color.white;
    }
}
