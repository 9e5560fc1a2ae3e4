// Stand-in for the Unity engine's UI event system and uGUI text field: what has focus.
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : MonoBehaviour
    {
        /// <summary>Host: none unless set.</summary>
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class InputField : MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}
