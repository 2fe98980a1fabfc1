// Stand-in for the Unity UI (uGUI) components the game's HUD uses: Graphic, Image.
// Nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
    }
    public class Image : Graphic
    {
    }
}
