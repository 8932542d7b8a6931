// Stand-in for the host engine (Unity): particle systems that hold their settings and count what they emit.
namespace UnityEngine
{
    public class ParticleSystem : Component { }
    public class ParticleSystemRenderer : Renderer { }
}
