// Stand-in for the game: catalogs, survivors, skins, display rules, effects and the application's load event.
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public static class BodyCatalog { }
    public static class RoR2Application { }
    public class SurvivorDef : ScriptableObject { }
    public class SkinDef : ScriptableObject { }
    public class ModelSkinController : MonoBehaviour { }
    public class ModelPanelParameters : MonoBehaviour { }
    public class ItemDisplayRuleSet : ScriptableObject { }
    public struct DisplayRuleGroup { }
    public struct ItemDisplayRule { }
    public static class ViewablesCatalog { }
    public static class EffectManager { }
    public class EffectDef { }
    public class EffectData { }
    public class EffectComponent : MonoBehaviour { }
    public class ShakeEmitter : MonoBehaviour { }
    public struct Wave { }
}
