// Stand-in for the game's engine (Unity): the base of the uGUI components.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}
