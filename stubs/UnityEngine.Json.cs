// Stand-in for the Unity engine's JsonUtility, which can't be had here: FromJson fills an object's public
// fields, nested objects and arrays included, through Newtonsoft.Json.
namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
