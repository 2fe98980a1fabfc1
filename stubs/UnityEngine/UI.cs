// Stand-in for the Unity UI (uGUI) components the game's HUD uses: Graphic, Image, Text.
// They hold their settings; nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
    public class Image : Graphic
    {
        public float fillAmount = 1f;
        public Texture2D sprite;
    }
    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
    }
}
