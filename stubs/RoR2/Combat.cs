// Stand-in for the game: damage, buffs, damage over time, items, masters, summons and the run.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DamageInfo { }
    public class DamageReport { }
    public enum DamageType : uint { Generic = 0 }
    public enum DamageTypeExtended : ulong { Generic = 0 }
    public enum DamageSource : uint { NoneSpecified = 0 }
    public struct DamageTypeCombo { }
    public enum DamageColorIndex : byte { Default }
    public class GlobalEventManager : MonoBehaviour { }
    public class BuffDef : ScriptableObject { }
    public static class RoR2Content { }
    public class DotController : NetworkBehaviour { }
    public enum ItemIndex { None = -1 }
    public enum ItemTag { Any }
    public class ItemDef : ScriptableObject { }
    public static class ItemCatalog { }
    public class Inventory : NetworkBehaviour { }
    public class CharacterMaster : NetworkBehaviour { }
    public class MasterSummon { }
    public class PlayerCharacterMasterController : NetworkBehaviour { }
    public class Run : NetworkBehaviour { }
}
namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
    public class AISkillDriver : MonoBehaviour { }
}
namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour { }
}
namespace RoR2.Orbs
{
    /// <summary>Present so the namespace exists; the plug-in names no member of it.</summary>
    internal static class OrbManager { }
}
