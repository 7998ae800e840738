/*
 * Two helpers for overlay panels: one tells whether keyboard focus is in a legacy or TextMeshPro
 * text field, the other turns a UI element's corners into a screen rectangle with its origin at
 * top left.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BoplCosmetics;

/// <summary>Small pieces shared by the panels the lobby draws over itself.</summary>
static class LobbyUi
{
    /// <summary>
    /// Shared buffer that every call fills.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];

    /// <summary>A text box is being typed in, so its keystrokes belong to it.</summary>
    internal static bool TypingInTextBox()
    {
        // No EventSystem counts as nothing selected.
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        return selected != null
            && (selected.GetComponent<UnityEngine.UI.InputField>() != null
                || selected.GetComponent<TMPro.TMP_InputField>() != null);
    }

    /// <summary>
    /// Where a control really is, in the overlay's space: y down from the top, like <see cref="Rect"/>.
    /// </summary>
    internal static bool TryGetScreenRect(RectTransform rectTransform, Canvas canvas, out Rect rect)
    {
        rect = default;
        if (rectTransform == null) return false;

        rectTransform.GetWorldCorners(corners);
        var root = canvas != null ? canvas.rootCanvas : null;
        // Overlay canvases, and a missing canvas, use a null camera, which maps the corners
        // straight to screen space.
        var cam = root == null || root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;

        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        foreach (var c in corners)
        {
            var p = RectTransformUtility.WorldToScreenPoint(cam, c);
            minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
            minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
        }
        // Screen points rise from the bottom, so y is flipped by Screen.height.
        rect = Rect.MinMaxRect(minX, Screen.height - maxY, maxX, Screen.height - minY);
        // Anything 4 pixels or less on either side counts as not there.
        return rect.width > 4 && rect.height > 4;
    }
}
