// Stand-in for UnityEngine's textures, sprites, materials, renderers and cameras: real pixel
// arrays (row 0 at the bottom), PNG/JPEG decoding through StbImageSharp, and Camera.onPreCull
// fired by the frame loop. Nothing is drawn; a host reads the pixels and colours back.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        /// <summary>Times Apply uploaded the pixels; hosts and tests read it.</summary>
        public int Uploads { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, while Unity clamps or
        /// repeats them by the texture's wrapMode, so with the default Repeat it wraps around.
        /// </summary>
        public Color32 GetPixel32(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Color GetPixel(int x, int y) => GetPixel32(x, y);
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Uploads++;
            if (makeNoLongerReadable) isReadable = false;
        }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }

        /// <summary>Decodes PNG or JPEG bytes into this texture, taking the picture's size.</summary>
        internal bool Load(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Reinitialize(image.Width, image.Height);
            // The decoder gives the top row first; textures keep the bottom row first.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || !tex.Load(data)) return false;
            tex.Apply(true, markNonReadable);
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        /// <summary>In pixels from the rect's bottom left, as the engine gives it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name
            };
        }

        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        /// <summary>The full-rect mesh: four corners in units around the pivot, two triangles.</summary>
        public Vector2[] vertices
        {
            // This is always the four full-rect corners, whatever meshType Create got, whereas in
            // Unity a Tight sprite's vertices follow its outline and need not be four.
            get
            {
                float l = -pivot.x / pixelsPerUnit, b = -pivot.y / pixelsPerUnit;
                float r = l + rect.width / pixelsPerUnit, t = b + rect.height / pixelsPerUnit;
                return new[] { new Vector2(l, b), new Vector2(l, t), new Vector2(r, t), new Vector2(r, b) };
            }
        }
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader, made and cached on first request, whereas Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!known.TryGetValue(name, out Shader s)) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        /// <summary>The properties the material's shader declares; hosts set them when building a scene.</summary>
        public readonly HashSet<string> Properties = new HashSet<string> { "_Color" };
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            Properties.UnionWith(source.Properties);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string n) => Properties.Contains(n);
        public void SetColor(string n, Color c) { colors[n] = c; Properties.Add(n); }
        public Color GetColor(string n) => colors.TryGetValue(n, out Color c) ? c : Color.white;
    }

    public sealed class MaterialPropertyBlock { }

    public class Renderer : Component
    {
        Material shared;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// True whenever the renderer is enabled on an active object, whereas Unity's isVisible
        /// reports whether any camera is drawing the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Material sharedMaterial { get => shared; set => shared = value; }
        /// <summary>The renderer's own copy, made on first use as the engine does.</summary>
        public Material material
        {
            get
            {
                if (shared != null && !shared.name.EndsWith(" (Instance)"))
                    shared = new Material(shared) { name = shared.name + " (Instance)" };
                return shared;
            }
            set => shared = value;
        }
        /// <summary>
        /// The block is ignored, unlike Unity, which applies its values to this renderer.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public Bounds bounds => sprite == null ? new Bounds(transform.position, Vector3.zero)
            : new Bounds(transform.TransformPoint(sprite.bounds.center), Vector3.Scale(sprite.bounds.size, transform.lossyScale));
    }

    public sealed class Camera : Behaviour
    {
        public static Action<Camera> onPreCull;
        /// <summary>
        /// Takes any camera on an active object, the first in Live order, whereas Unity's
        /// Camera.main is the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public float orthographicSize { get; set; } = 5f;
        internal static void PreCull(Camera c) => onPreCull?.Invoke(c);
        /// <summary>An orthographic camera looking down z, centred on its position.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            // Every camera is treated as orthographic and its rotation is ignored, whereas Unity
            // projects through the camera's own view and projection.
            float perUnit = Screen.height / (2 * orthographicSize);
            Vector3 at = transform.position;
            return new Vector3((p.x - at.x) * perUnit + Screen.width / 2f, (p.y - at.y) * perUnit + Screen.height / 2f, p.z - at.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>
    /// A root overlay canvas covers the screen: its rect is the screen over its scale factor, its
    /// world units are screen pixels.
    /// </summary>
    [RequireRectTransform]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { Canvas c = this; for (Transform t = transform.parent; t != null; t = t.parent) c = t.gameObject.GetComponent<Canvas>() ?? c; return c; } }

        internal static void LayOutRoots()
        {
            foreach (Canvas c in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!c.isRootCanvas || c.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                UI.CanvasScaler scaler = c.GetComponent<UI.CanvasScaler>();
                if (scaler != null) c.scaleFactor = scaler.Factor();
                var rt = (RectTransform)c.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Screen.width, Screen.height) / c.scaleFactor;
                rt.localScale = new Vector3(c.scaleFactor, c.scaleFactor, c.scaleFactor);
                rt.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        /// <summary>The product of the alphas of the CanvasGroups above it.</summary>
        public float GetInheritedAlpha()
        {
            float a = 1f;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.gameObject.GetComponents<CanvasGroup>()) a *= g.alpha;
            return a;
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => cam == null ? (Vector2)world : (Vector2)cam.WorldToScreenPoint(world);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera cam, out Vector2 local)
        {
            // The camera is ignored and the answer is always true, with the screen point taken as
            // a world point, whereas Unity uses the camera for non-overlay canvases and returns
            // false when the point misses the rect's plane.
            local = rect.InverseTransformPoint(new Vector3(screen.x, screen.y, 0));
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screen, Camera cam = null)
        {
            ScreenPointToLocalPointInRectangle(rect, screen, cam, out Vector2 local);
            return rect.rect.Contains(local);
        }
    }
}
