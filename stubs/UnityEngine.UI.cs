// Stand-in for Unity's uGUI (UnityEngine.UI, CanvasGroup) and event system (UnityEngine.EventSystems), which
// can't be had here: the input field and the selected object the mod checks before it takes keys, and the
// canvas group it hides the game's HUD with.
namespace UnityEngine
{
    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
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
