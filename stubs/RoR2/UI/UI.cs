// Stand-in for the game's UI: the HUD with its skill icons, the loadout panel and its rows, language labels.
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour { }
    public class SkillIcon : MonoBehaviour { }
    public class LoadoutPanelController : MonoBehaviour { }
    public class LanguageTextMeshController : MonoBehaviour { }
}
