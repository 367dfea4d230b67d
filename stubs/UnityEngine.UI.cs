// Stand-in for Unity's uGUI (UnityEngine.UI) and event system (UnityEngine.EventSystems), which can't be had
// here: the input field and the selected object the mod checks before it takes keys.
namespace UnityEngine.UI
{
    public partial class InputField : Behaviour { }
}
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
    }
}
