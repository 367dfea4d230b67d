// Stand-in for BepInEx, the game's mod loader, which can't be had here: the plug-in base and the
// chain loader that creates a plug-in's GameObject from its [BepInPlugin].
namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : UnityEngine.Object { }
}
namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new();
    }
}
