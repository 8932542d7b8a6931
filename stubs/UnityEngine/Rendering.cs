// Stand-in for the host engine (Unity): renderers, meshes, materials, textures, sprites and cameras. They hold
// what is set on them and draw nothing.
namespace UnityEngine
{
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public sealed class MeshFilter : Component { }
    public class Material : Object { }
    public class Shader : Object { }
    public sealed class MaterialPropertyBlock { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
    public sealed class Mesh : Object { }
    public struct BoneWeight { }
    public class Camera : Behaviour { }
    public enum KeyCode { None = 0 }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
