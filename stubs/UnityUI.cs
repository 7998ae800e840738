// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: Graphic/Image with sprite, colour,
// material and type on a RectTransform, CanvasScaler's scale-with-screen-size factor, InputField,
// and the EventSystem's selected object. Nothing is drawn; a host reads the values back.
using System;

namespace UnityEngine.UI
{
    [RequireRectTransform]
    public class Graphic : Behaviour
    {
        static Material defaultGraphic;
        Material custom;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual Material defaultMaterial => defaultGraphic ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        /// <summary>The custom material, or the default one when none is set.</summary>
        public virtual Material material { get => custom ?? defaultMaterial; set => custom = value; }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    [RequireRectTransform]
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        /// <summary>Width and height weighed in log space, as the scaler's match setting means.</summary>
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = MathF.Log2(Screen.width / referenceResolution.x), h = MathF.Log2(Screen.height / referenceResolution.y);
            return MathF.Pow(2, w + (h - w) * matchWidthOrHeight);
        }
    }

    public class InputField : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject g) => currentSelectedGameObject = g;
    }
}

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }


    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>IMGUI's event: mouse position with y down from the top, the button, and Use.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;
    }
}
