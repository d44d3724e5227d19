// Stand-in for the game's firearms (FistVR): FVRFireArm with its magazine well, magazines (seating, ejecting,
// palming one onto another), handguns with their slide and slide release, closed-bolt weapons with their bolt,
// and the revolver types.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArm : FVRPhysicalObject
    {
        // How near the free hand's palm must be to the gun hand's palm to steady the gun.
        const float StabiliseReach = 0.3f;

        public FireArmMagazineType MagazineType;
        public FVRFireArmMagazine Magazine;
        // Where a seated magazine sits; null means the gun's own origin.
        public Transform MagazineMountPos;

        // The free hand steadies the gun while it holds nothing, grips, and is near the hand holding the gun.
        public bool IsTwoHandStabilized()
        {
            FVRViveHand other = IsHeld && m_hand != null ? m_hand.OtherHand : null;
            return other != null && other.CurrentInteractable == null && other.Input.GripPressed
                && Vector3.Distance(other.PalmPosition, m_hand.PalmPosition) <= StabiliseReach;
        }

        // The magazine release: the seated magazine drops free of the gun where it is.
        public void EjectMag()
        {
            FVRFireArmMagazine mag = Magazine;
            if (mag == null) return;
            Magazine = null;
            mag.FireArm = null;
            mag.transform.SetParent(null, true);
        }
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FireArmMagazineType MagazineType;
        // The gun this magazine is seated in, null when loose.
        public FVRFireArm FireArm;
        public bool IsNonPhysForLoad;
        public Transform Viz;
        public float MagWidth = 0.03f;
        private FVRFireArmMagazine m_magParent, m_magChild;

        public FVRFireArmMagazine GetMagParent() { return m_magParent; }
        public FVRFireArmMagazine GetMagChild() { return m_magChild; }
        public float GetMagWidth() { return MagWidth; }

        // Seats the magazine in a gun: it leaves the hand and rides in the gun's magazine well.
        public void Load(FVRFireArm gun)
        {
            if (gun.Magazine != null) gun.EjectMag();
            if (IsHeld) EndInteraction(m_hand);
            SetMagParent(null);
            FireArm = gun;
            gun.Magazine = this;
            transform.SetParent(gun.MagazineMountPos != null ? gun.MagazineMountPos : gun.transform, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }

        // Palms this magazine onto another (null lets go): it is pivot-locked beside that one and follows it.
        public void SetMagParent(FVRFireArmMagazine parent)
        {
            if (m_magParent != null && m_magParent.m_magChild == this) m_magParent.m_magChild = null;
            m_magParent = parent;
            IsPivotLocked = parent != null;
            if (parent == null) return;
            if (IsHeld) EndInteraction(m_hand);
            parent.m_magChild = this;
        }

        // The pivot lock is set afresh from the parent magazine each frame, before FU moves this one to it.
        protected override void FixedUpdate()
        {
            if (IsPivotLocked && m_magParent != null)
            {
                Transform p = m_magParent.transform;
                PivotLockRot = p.rotation;
                PivotLockPos = p.position + p.rotation * new Vector3(GetMagWidth(), 0f, 0f);
            }
            base.FixedUpdate();
        }
    }

    public class HandgunSlide : FVRInteractiveObject
    {
    }

    public class Handgun : FVRFireArm
    {
        // How far the slide sits back while it is locked open.
        const float SlideTravel = 0.03f;

        public HandgunSlide Slide;
        // The slide is locked back (true) or forward.
        public bool IsSlideLockUp { get; set; }
        // The holding hand has pressed the slide release; read and cleared by the next UpdateInputAndAnimate.
        public bool SlideReleasePressed;
        private Vector3 m_slideForward;

        private void Start()
        {
            if (Slide == null) Slide = GetComponentInChildren<HandgunSlide>(true);
            if (Slide != null) m_slideForward = Slide.transform.localPosition;
        }

        private void Update()
        {
            if (IsHeld && m_hand != null) UpdateInputAndAnimate(m_hand);
            UpdateComponents();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInputAndAnimate(FVRViveHand hand)
        {
            if (!SlideReleasePressed) return;
            SlideReleasePressed = false;
            if (IsSlideLockUp) DropSlideRelease();
        }

        // Puts the slide where its lock says: back while locked open, else forward.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateComponents()
        {
            if (Slide != null && !Slide.IsHeld)
                Slide.transform.localPosition = m_slideForward + (IsSlideLockUp ? Vector3.back * SlideTravel : Vector3.zero);
        }

        // The slide lock drops and the slide goes forward.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropSlideRelease()
        {
            IsSlideLockUp = false;
        }
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public ClosedBoltWeapon Weapon;
        private bool m_isBoltLocked;

        public bool IsBoltLocked() { return m_isBoltLocked; }
        // The bolt caught back on the bolt catch, as after the last round.
        public void LockBolt() { m_isBoltLocked = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseBolt() { m_isBoltLocked = false; }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
        // The holding hand has pressed the bolt release; read and cleared by the next UpdateInputAndAnimate.
        public bool BoltReleasePressed;

        private void Start()
        {
            if (Bolt == null) Bolt = GetComponentInChildren<ClosedBolt>(true);
            if (Bolt != null) Bolt.Weapon = this;
        }

        private void Update()
        {
            if (IsHeld && m_hand != null) UpdateInputAndAnimate(m_hand);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInputAndAnimate(FVRViveHand hand)
        {
            if (!BoltReleasePressed) return;
            BoltReleasePressed = false;
            if (Bolt != null && Bolt.IsBoltLocked()) Bolt.ReleaseBolt();
        }
    }

    public class Revolver : FVRFireArm
    {
    }

    public class SingleActionRevolver : FVRFireArm
    {
    }

    public class Derringer : FVRFireArm
    {
    }
}
