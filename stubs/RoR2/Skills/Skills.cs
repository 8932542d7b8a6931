// Stand-in for the game: skill slots, skill definitions and families, and the state machines they drive.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SkillLocator : MonoBehaviour { }
    public class GenericSkill : MonoBehaviour { }
    public class EntityStateMachine : MonoBehaviour { }
    public class NetworkStateMachine : NetworkBehaviour { }
}
namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject { }
    public class SkillFamily : ScriptableObject { }
}
