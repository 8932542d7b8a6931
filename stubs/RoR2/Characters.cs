// Stand-in for the game: character bodies, health, teams, movement, input, models and hurtboxes.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour { }
    public class HealthComponent : NetworkBehaviour { }
    public class TeamComponent : NetworkBehaviour { }
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public class CharacterMotor : NetworkBehaviour { }
    public class CharacterDirection : NetworkBehaviour { }
    public class InputBankTest : MonoBehaviour { }
    public class ModelLocator : MonoBehaviour { }
    public class CharacterModel : MonoBehaviour { }
    public class ChildLocator : MonoBehaviour { }
    public class HurtBox : MonoBehaviour { }
    public class HurtBoxGroup : MonoBehaviour { }
    public class CharacterDeathBehavior : MonoBehaviour { }
    public class DeathRewards : MonoBehaviour { }
    public class TeamFilter : NetworkBehaviour { }
    public static class LayerIndex { }
    public static class Util { }
    public static class TeleportHelper { }
    public static class FriendlyFireManager { }
    public static class LegacyResourcesAPI { }
}
