// Stand-in for the Unity engine's graphics objects (Renderer and its kinds, MeshFilter, Mesh, Material, Shader,
// MaterialPropertyBlock, Animator, Texture, Texture2D, Sprite, ImageConversion; UnityEngine.Rendering,
// UnityEngine.Sprites), which can't be had here. Nothing is drawn: objects keep what is put in them, a
// Texture2D its pixels (PNG decoded by StbImageSharp), an Animator its parameter values and states. Each frame
// a camera "renders" the enabled renderers in its view: OnWillRenderObject runs on the MonoBehaviours of each
// one's GameObject, with Camera.current set to that camera.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Camera
    {
        public Rect pixelRect => new Rect(0, 0, pixelWidth, pixelHeight);
        /// <summary>
        /// Only the single point passed in is tested against the view, so a renderer counts as seen
        /// only when its transform's position is on screen, not when any part of its bounds is, as
        /// Unity checks.
        /// </summary>
        internal bool Sees(Vector3 world) { var p = WorldToScreenPoint(world); return p.z >= nearClipPlane && p.z <= farClipPlane && pixelRect.Contains(p); }
    }

    public partial class Renderer : Component
    {
        static Renderer() => Engine.render += Render;
        static void Render(Camera camera)
        {
            try
            {
                Camera.current = camera;
                foreach (var r in Engine.Live<Renderer>().ToList())
                    if (r && r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy && camera.Sees(r.transform.position))
                        foreach (var b in r.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) Engine.Call(b, "OnWillRenderObject");
            }
            finally { Camera.current = null; }
        }
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = { };
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// The block is ignored here, whereas Unity applies its values over the materials when
        /// drawing.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SpriteRenderer : Renderer { public Sprite sprite { get; set; } }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public partial class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = { };
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var w) ? w : 0f;
    }
    public partial class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public partial class Mesh : Object { public int blendShapeCount { get; set; } }

    public partial class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }

    /// <summary>A material has the float properties set on it; a copy takes its shader and properties.</summary>
    public partial class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; floats = new Dictionary<string, float>(source.floats); }
        /// <summary>
        /// This is true only for floats set through SetFloat, whereas Unity reports every property
        /// the shader declares.
        /// </summary>
        public bool HasProperty(string property) => floats.ContainsKey(property);
        public void SetFloat(string property, float value) => floats[property] = value;
        /// <summary>
        /// The keyword is not recorded at all, whereas Unity turns it off on the material.
        /// </summary>
        public void DisableKeyword(string keyword) { }
    }

    public sealed partial class MaterialPropertyBlock { public void SetFloat(string name, float value) { } }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public partial class AnimatorControllerParameter { public string name { get; set; } = ""; public AnimatorControllerParameterType type { get; set; } }
    public partial class Avatar : Object { }
    /// <summary>The controller asset as the host builds it: its layers (a name and its state names) and parameters.</summary>
    public partial class RuntimeAnimatorController : Object
    {
        public (string name, string[] states)[] layers = { };
        public AnimatorControllerParameter[] parameters = { };
    }

    /// <summary>Keeps the parameter values set and the state each layer plays; the layers, states and
    /// parameters are those of its controller.</summary>
    public partial class Animator : Behaviour
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly Dictionary<int, (int state, float time)> playing = new Dictionary<int, (int, float)>();
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        (string name, string[] states)[] Layers => runtimeAnimatorController ? runtimeAnimatorController.layers : new (string, string[])[0];
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];
        /// <summary>FNV-1a of the name.</summary>
        public static int StringToHash(string name) { uint h = 2166136261; foreach (var c in name) h = (h ^ c) * 16777619; return (int)h; }
        public int GetLayerIndex(string layerName) => Array.FindIndex(Layers, l => l.name == layerName);
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < Layers.Length && Layers[layerIndex].states.Any(s => StringToHash(s) == stateID);
        public void Play(int stateNameHash, int layer, float normalizedTime) => playing[layer] = (stateNameHash, normalizedTime);
        /// <summary>
        /// Any name is stored here, whereas Unity warns about a parameter the controller does not
        /// have.
        /// </summary>
        public void SetBool(string name, bool value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }

    public partial class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Keeps its pixels, rows bottom first.</summary>
    public partial class Texture2D : Texture
    {
        internal Color32[] pixels;
        static Texture2D white;
        /// <summary>
        /// The format and mipChain arguments are ignored, whereas Unity uses them, and every pixel
        /// here is kept as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); } return white; } }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[x + y * width] = color; }
        public void SetPixels32(Color32[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs " + pixels.Length + " pixels"); colors.CopyTo(pixels, 0); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static partial class ImageConversion
    {
        /// <summary>Decodes a PNG (or JPEG) into the texture, which takes the image's size; false for bad data.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            // The markNonReadable argument is ignored, so the pixels stay readable, whereas Unity
            // drops the CPU copy when it is true.
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            texture.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int s = (x + (image.Height - 1 - y) * image.Width) * 4;
                    texture.pixels[x + y * image.Width] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            return true;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped here, whereas a Unity sprite keeps
        /// them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, name = texture.name };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.Sprites
{
    public static partial class DataUtility
    {
        /// <summary>The sprite's rectangle in its texture's UV space: (xMin, yMin, xMax, yMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            var t = sprite.texture; var r = sprite.rect;
            return new Vector4(r.xMin / t.width, r.yMin / t.height, r.xMax / t.width, r.yMax / t.height);
        }
    }
}
