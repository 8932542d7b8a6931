// Stand-in for the host engine (Unity): colliders, rigidbodies, joints and geometric physics queries.
namespace UnityEngine
{
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class Rigidbody : Component { }
    public class CharacterJoint : Component { }
    public struct SoftJointLimit { }
    public struct RaycastHit { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public static class Physics { }
}
