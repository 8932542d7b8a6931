// Stand-in for the game: the entity states that run on state machines.
namespace EntityStates
{
    public class EntityState { }
    public class BaseState : EntityState { }
    public class BaseSkillState : BaseState { }
    public class GenericCharacterMain : BaseState { }
    public class GenericCharacterDeath : BaseState { }
    public class Idle : EntityState { }
    public struct SerializableEntityStateType { }
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Vehicle, Death }
}
