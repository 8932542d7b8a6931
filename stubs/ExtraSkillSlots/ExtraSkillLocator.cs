// Stand-in for the extra-skill-slots mod: two more skill slots on a body and their input buttons.
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraSkillLocator : MonoBehaviour { }
    public class ExtraInputBankTest : MonoBehaviour { }
}
