// Stand-in for Unity's uGUI (UnityEngine.UI), which can't be had here: the input field the mod checks for.
namespace UnityEngine.UI
{
    public class InputField : Object { }
}
