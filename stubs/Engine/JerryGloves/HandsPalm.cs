// Stand-in for the glove mod's palm (JerryHand.HandsPalm): GlovesTan3's free grab, which keeps a grabbed object where
// the palm took it instead of letting the game snap it to its grip.
using System.Runtime.CompilerServices;
using FistVR;
using JerryGloves;
using UnityEngine;

namespace JerryHand
{
    public class HandsPalm : MonoBehaviour
    {
        // goahead: the free grab runs for objstore, the object in the hand. usespos/usesrot: it keeps its grabbed
        // position/rotation; posspeedstore/rotspeedstore: the share of the way back there it goes per second.
        private bool goahead;
        private bool isLeft;
        private FVRPhysicalObject objstore;
        private bool usespos = true;
        private bool usesrot = true;
        private float posspeedstore = 100f;
        private float rotspeedstore = 100f;
        private Vector3 grabPos;
        private Quaternion grabRot;

        // A grab is first seen here, before the game's own step snaps the object (for objects made after the glove).
        private void FixedUpdate()
        {
            Watch();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Watch();
            if (!goahead || objstore == null) return;
            Transform t = objstore.transform;
            float dt = Time.deltaTime;
            if (usespos) t.position = Vector3.Lerp(t.position, transform.position + transform.rotation * grabPos, Mathf.Min(1f, posspeedstore * dt));
            if (usesrot) t.rotation = Quaternion.Slerp(t.rotation, transform.rotation * grabRot, Mathf.Min(1f, rotspeedstore * dt));
        }

        // A new object in the hand is held where the palm met it; guns still snap to their grip.
        private void Watch()
        {
            HandsPoseSystem sys = GetComponentInParent<HandsPoseSystem>();
            FVRPhysicalObject held = sys != null && sys.hand != null ? sys.hand.CurrentInteractable as FVRPhysicalObject : null;
            if (held == objstore) return;
            objstore = held;
            isLeft = sys != null && sys.isLeft;
            goahead = held != null && !(held is FVRFireArm);
            if (!goahead) return;
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            grabPos = inv * (held.transform.position - transform.position);
            grabRot = inv * held.transform.rotation;
        }
    }
}
