// Stand-in for the Unity engine's core (UnityEngine.Object, Debug), which can't be had here.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
    }
}
