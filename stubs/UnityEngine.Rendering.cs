// Stand-in for the Unity engine's cameras and scenes (Camera, UnityEngine.SceneManagement), which can't be had
// here. Nothing is drawn: a camera only maps between screen and world.
using System;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => (float)pixelWidth / pixelHeight;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public static Camera current { get; internal set; }
        /// <summary>A ray from the camera through a screen point (bottom-left origin, in pixels).</summary>
        public Ray ScreenPointToRay(Vector3 p)
        {
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), nx = (p.x / pixelWidth * 2f - 1f) * h * aspect, ny = (p.y / pixelHeight * 2f - 1f) * h;
            return new Ray(transform.position, transform.rotation * new Vector3(nx, ny, 1f));
        }
        /// <summary>A world point on the screen (pixels, bottom-left origin; z is the distance along the view).</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var v = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(v.z) < 1e-6f) return new Vector3(0, 0, v.z);
            return new Vector3((v.x / (v.z * h * aspect) + 1f) * 0.5f * pixelWidth, (v.y / (v.z * h) + 1f) * 0.5f * pixelHeight, v.z);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public int handle { get; internal set; }
        public string name { get; internal set; }
    }
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public static partial class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "title" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        /// <summary>Loads a new scene by name: the old scene's objects go (but those kept by DontDestroyOnLoad),
        /// the handle changes, and sceneLoaded fires.</summary>
        public static void LoadScene(string name)
        {
            Engine.UnloadScene();
            active = new Scene { handle = active.handle + 1, name = name };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
