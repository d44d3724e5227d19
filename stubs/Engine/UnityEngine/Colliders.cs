// Stand-in for Unity's Collider, BoxCollider, SphereCollider and CapsuleCollider (UnityEngine): their shapes as plain
// state with Unity's defaults; there is no physics here to use them.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;
    }
}
