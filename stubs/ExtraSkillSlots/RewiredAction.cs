// Stand-in for the extra-skill-slots mod: the input actions of the extra slots and their default keys.
namespace ExtraSkillSlots
{
    public class RewiredAction { }
}
