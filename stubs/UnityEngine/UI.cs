// Stand-in for the Unity UI (uGUI) components the game's HUD uses: Graphic, Image.
// They hold their settings; nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
    }
    public class Image : Graphic
    {
    }
}
