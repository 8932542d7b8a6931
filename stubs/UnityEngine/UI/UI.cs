// Stand-in for the host engine's UI (Unity UI): images hold their sprite, colour and fill; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public enum Type { Filled = 3 }
        public enum FillMethod { Vertical = 1 }
        public Sprite sprite;
        public Color color = Color.white;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public float fillAmount = 1f;
        public RectTransform rectTransform => transform as RectTransform;
    }
}
