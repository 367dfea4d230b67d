// Stand-in for the game's UI (RoR2.UI), which can't be had here.
namespace RoR2.UI
{
    public partial class MPEventSystem : UnityEngine.Object
    {
        public bool isCursorVisible { get; set; }
    }
}
namespace RoR2
{
    public static partial class RoR2Application
    {
        public static event System.Action onLoad;
        public static void RaiseLoad() => onLoad?.Invoke();
    }
}
