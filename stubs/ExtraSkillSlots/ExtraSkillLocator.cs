// Stand-in for the extra-skill-slots mod: two more skill slots on a body and their input buttons.
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    /// <summary>The extra slots; a body that has them gets the input bank their keys fill.</summary>
    [RequireComponent(typeof(ExtraInputBankTest))]
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst, extraSecond;
    }

    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1, extraSkill2;
    }
}
