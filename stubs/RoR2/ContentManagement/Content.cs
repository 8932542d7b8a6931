// Stand-in for the game: content packs, their providers and the loading pass that fills the catalogs.
namespace RoR2.ContentManagement
{
    public static class ContentManager { }
    public class ContentPack { }
    public interface IContentPackProvider { }
    public class LoadStaticContentAsyncArgs { }
    public class GetContentPackAsyncArgs { }
    public class FinalizeAsyncArgs { }
}
