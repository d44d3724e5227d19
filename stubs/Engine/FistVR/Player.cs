// Stand-in for the game's player (FistVR): the hands with their controller input and haptics, the movement
// manager that holds both hands, and the player body.
using UnityEngine;

namespace FistVR
{
    // One frame of a controller's state; the host writes it the way the VR runtime would.
    public struct HandInput
    {
        public bool GripPressed, TriggerTouched, TouchpadTouched, TouchpadPressed;
        public bool Secondary2AxisInputTouched, AXButtonPressed, BYButtonPressed;
        public float TriggerFloat;
        public float FingerCurl_Thumb, FingerCurl_Index, FingerCurl_Middle, FingerCurl_Ring, FingerCurl_Pinky;
    }

    public class BuzzProfile
    {
        public float Strength;
    }

    public class HandBuzzer
    {
        public BuzzProfile Buzz_GunShot = new BuzzProfile { Strength = 1f };
        public BuzzProfile Buzz_BeginInteraction = new BuzzProfile { Strength = 0.3f };
    }

    public class FVRViveHand : MonoBehaviour
    {
        public bool IsThisTheRightHand;
        public FVRViveHand OtherHand;
        // What the hand holds (null when empty); set by FVRInteractiveObject.BeginInteraction/EndInteraction.
        public FVRInteractiveObject CurrentInteractable;
        public HandInput Input;
        public Transform PalmTransform;
        public Transform PointingTransform;
        public HandBuzzer Buzzer = new HandBuzzer();
        // The last haptic pulse sent to the controller, which is as far as a pulse goes here.
        public BuzzProfile LastBuzz;

        public void Buzz(BuzzProfile profile) { LastBuzz = profile; }

        internal Vector3 PalmPosition { get { return PalmTransform != null ? PalmTransform.position : transform.position; } }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        // Hands[0] is the left hand, Hands[1] the right.
        public FVRViveHand[] Hands;

        private void Awake() { GM.CurrentMovementManager = this; }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head, LeftHand, RightHand;

        private void Awake() { GM.CurrentPlayerBody = this; }
    }
}
