/*
 * Shows a map style button at the bottom centre of the lobby, hidden while Bopl Menu is active,
 * and steps PlatformStyles through its choices on a click or the M key. Update does the work on
 * each call: it hides the overlay or builds it on first need, retries copying the game's font,
 * reads mouse and keyboard, rewrites the label when the style's name changes, and animates a scale
 * bounce and the arrows. Step is shared with the Bopl Menu entry and starts the bounce by setting
 * pop, which Update winds down. All state lives in static fields and is kept across scene loads.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplCosmetics;

/// <summary>
/// The one control always on screen in the lobby: which map style this machine shows.
///
/// A style is picked on screen, where every player can see the map change under them,
/// so it is a button with the style's name and an arrow either side.
/// </summary>
static class MapStylePicker
{
    /// <summary>
    /// Gap between the screen's bottom edge and the pill, in reference units.
    /// </summary>
    const float Margin = 12f;
    const float EdgeWidth = 4f;

    /// <summary>
    /// Layout sizes are in units of a 1920x1080 screen, which the canvas scaler maps to the real
    /// one.
    /// </summary>
    static readonly Vector2 Reference = new Vector2(1920, 1080);
    static readonly Vector2 Size = new Vector2(320, 72);

    static readonly Color32 Edge = new Color32(46, 112, 176, 255);
    static readonly Color32 Fill = new Color32(150, 212, 246, 255);
    static readonly Color32 FillHover = new Color32(176, 226, 252, 255);
    static readonly Color32 Ink = new Color32(30, 74, 136, 255);
    static readonly Color32 Caption = new Color32(52, 104, 166, 255);

    static GameObject root;
    static RectTransform pill;
    static Image edge, fill;
    static TextMeshProUGUI caption, value;
    static RectTransform left, right;
    static Sprite arrowSprite;
    static bool fontSet;
    /// <summary>
    /// Bounce progress, 1 just after a step and counting down to 0.
    /// </summary>
    static float pop;
    /// <summary>
    /// Name last written to the label, so the text is only rebuilt on a change.
    /// </summary>
    static string showing;

    /// <summary>Shown only in the lobby, and only while Bopl Menu doesn't carry the control.</summary>
    internal static void Update()
    {
        bool menu = MenuLink.Active;
        // The menu carries its own map style control, so the one over its lobby
        // stays away to keep a single set of controls to look for.
        bool here = HatPicker.InLobby && !menu;
        if (!here)
        {
            if (root != null && root.activeSelf) root.SetActive(false);
            // The menu's hint says M also switches, so it still does in its lobby.
            if (HatPicker.InLobby && MPressed()) Step(+1);
            return;
        }
        // Built on first need in the lobby, and after that only shown and hidden.
        if (root == null) Build();
        if (!root.activeSelf) root.SetActive(true);
        // Retried on every call until a game label turns up.
        if (!fontSet) fontSet = TryUseGameFont();

        bool hovered = false;
        var mouse = Mouse.current;
        if (mouse != null)
        {
            var cursor = mouse.position.ReadValue();
            hovered = RectTransformUtility.RectangleContainsScreenPoint(pill, cursor);
            if (hovered && mouse.leftButton.wasPressedThisFrame)
            {
                // Local x runs from -160 to 160 around the centre pivot, and the cut at -Size.x /
                // 6 is about -53, so the left third steps back and the rest steps forward.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(pill, cursor, null, out var local);
                // Either side of the centre, so the box needs no target over each half of it.
                Step(local.x < -Size.x / 6 ? -1 : 1);
            }
        }
        // M cycles too, but not while something on the lobby is taking typed keys.
        if (MPressed()) Step(+1);

        var style = PlatformStyles.Current;
        if (style.Name != showing)
        {
            showing = style.Name;
            // Shown in capitals.
            value.text = style.Name.ToUpperInvariant();
        }
        fill.color = hovered ? FillHover : Fill;

        // At 4 per second pop drains from 1 to 0 in a quarter second, and the sine raises the
        // scale to 1.08 at pop 0.5 and settles it back to exactly 1.
        pop = Mathf.MoveTowards(pop, 0, Time.unscaledDeltaTime * 4f);
        float scale = 1f + 0.08f * Mathf.Sin(pop * Mathf.PI);
        pill.localScale = new Vector3(scale, scale, 1f);

        // On hover the arrows bob outward.
        float lean = hovered ? 3f * Mathf.Sin(Time.unscaledTime * 6f) : 0f;
        // The absolute lean pushes each arrow 0 to 3 units out from its resting place 132 units
        // either side of centre.
        left.anchoredPosition = new Vector2(-Size.x / 2 + 28f - Mathf.Abs(lean), -5f);
        right.anchoredPosition = new Vector2(Size.x / 2 - 28f + Mathf.Abs(lean), -5f);
    }

    static bool MPressed()
    {
        var keys = Keyboard.current;
        return keys != null && keys.mKey.wasPressedThisFrame && !LobbyUi.TypingInTextBox();
    }

    internal static void Step(int by)
    {
        // An index of -1, for a style not among the choices, counts as 0; adding Count before the
        // modulo keeps a backward step in range, so with 4 choices 0 - 1 + 4 gives 3.
        var choices = PlatformStyles.Choices();
        int at = choices.IndexOf(PlatformStyles.Current);
        at = ((at < 0 ? 0 : at) + by + choices.Count) % choices.Count;
        PlatformStyles.Pick(choices[at]);
        // Restarts the bounce that Update plays out.
        pop = 1f;
    }

    static void Build()
    {
        root = new GameObject("BoplCosmetics_MapStyle");
        // Survives scene loads, so Build runs only once while root lives.
        UnityEngine.Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws over overlay canvases with a lower sorting order.
        canvas.sortingOrder = 500;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = Reference;
        // 0.5 weighs width and height equally when the screen's aspect differs from the reference.
        scaler.matchWidthOrHeight = 0.5f;

        pill = HatPicker.NewRect("MapStyle", root.transform);
        // Anchored and pivoted at bottom centre, so it sits Margin above the bottom edge and grows
        // upward.
        pill.anchorMin = pill.anchorMax = new Vector2(0.5f, 0f);
        pill.pivot = new Vector2(0.5f, 0f);
        pill.anchoredPosition = new Vector2(0, Margin);
        pill.sizeDelta = Size;

        edge = Pill("Edge", Size, Edge);
        // EdgeWidth less on each side leaves a 4-unit ring of the edge colour all round.
        fill = Pill("Fill", Size - new Vector2(2 * EdgeWidth, 2 * EdgeWidth), Fill);

        // A small caption above the name: without it the arrows read as a number
        // control, and this one changes the look of the whole lobby.
        caption = HatPicker.NewText("Caption", pill, null);
        caption.rectTransform.sizeDelta = new Vector2(Size.x - 90, 19f);
        caption.rectTransform.anchoredPosition = new Vector2(0, 19f);
        caption.text = "MAP STYLE";
        caption.color = Caption;

        value = HatPicker.NewText("Value", pill, null);
        value.rectTransform.sizeDelta = new Vector2(Size.x - 100, 32f);
        value.rectTransform.anchoredPosition = new Vector2(0, -6f);
        value.color = Ink;

        left = Arrow("Left", -1f);
        right = Arrow("Right", +1f);
    }

    static Image Pill(string name, Vector2 size, Color color)
    {
        // Siblings made later draw on top, so fill covers edge; the multiplier works out to 50/36,
        // about 1.39, for the 72-tall edge and 1.5625 for the 64-tall fill.
        var image = HatPicker.NewImage(name, pill, HatPicker.RoundedSprite, sliced: true);
        image.rectTransform.sizeDelta = size;
        // Corners as round as the pill is tall.
        image.pixelsPerUnitMultiplier = HatPicker.RoundedBorder / (size.y / 2f);
        image.color = color;
        return image;
    }

    static RectTransform Arrow(string name, float direction)
    {
        // Pointing right; the left arrow is this one mirrored.
        if (arrowSprite == null) arrowSprite = HatPicker.MakeSprite("arrow", 64, 64, (x, y) =>
        {
            // Coverage is 1 inside a triangle with its flat side at x = 14 and its tip at x = 50,
            // y = 32, so at 20 rows off centre it spans x 14 to 27; each term passes through v/2 +
            // 0.5, which softens the edge over two pixels, and both arrows share this one cached
            // sprite.
            float stem = Mathf.Min(x - 14f, 50f - x - Mathf.Abs(y - 32f) * 1.15f);
            float head = 28f - Mathf.Abs(y - 32f);
            return Mathf.Clamp01(stem / 2f + 0.5f) * Mathf.Clamp01(head / 2f + 0.5f);
        }, Vector4.zero);

        var image = HatPicker.NewImage(name, pill, arrowSprite, sliced: false);
        image.color = Ink;
        var transform = image.rectTransform;
        transform.sizeDelta = new Vector2(26f, 26f);
        // A negative x scale mirrors it for the left arrow.
        transform.localScale = new Vector3(direction, 1f, 1f);
        return transform;
    }

    /// <summary>
    /// The widget wears itself as Bopl's own lobby UI: same font asset, same text
    /// settings. Copied off a label the game already drew, so the typeface stays
    /// the game's own even if the game moves its fonts between versions.
    /// </summary>
    static bool TryUseGameFont()
    {
        // Objects come in no set order, so whichever qualifying label comes first supplies the
        // font.
        foreach (var label in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (label == caption || label == value) continue;
            if (label.font == null) continue;
            // Skips labels under this overlay.
            if (label.transform.IsChildOf(root.transform)) continue;

            foreach (var ours in new[] { caption, value })
            {
                ours.font = label.font;
                ours.fontSharedMaterial = label.fontSharedMaterial;
                ours.fontStyle = label.fontStyle;
            }
            // Stops at the first match, and true ends the retries in Update.
            return true;
        }
        return false;
    }
}
