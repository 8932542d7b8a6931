// Stand-in for the host engine (Unity): legacy animation that samples its clips onto bone transforms.
namespace UnityEngine
{
    public class Animation : Behaviour { }
    public class AnimationClip : Object { }
    public class AnimationState { }
    public class Animator : Behaviour { }
}
namespace UnityEngine
{
    public class Gradient { }
}
