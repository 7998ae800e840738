/*
 * Keeps two ordered lists of callbacks that other mods register: one draws an armour piece onto a
 * SpriteRenderer overlay, and the other supplies a material. TryDraw and MaterialFor walk their
 * list in registration order. They stop at the first drawer that returns true or the first
 * non-null material. An exception is caught and passed to Warn, and the walk moves on to the next
 * callback. Warn uses one flag for both lists, so only the first failure from any add-on is
 * logged. Release and SetMaterial put overlays back to a plain state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UI = UnityEngine.UI;

namespace BoplCosmetics
{
    /// <summary>
    /// Hooks for other mods that paint on top of the armour.
    /// Subscribers are invoked in registration order; the first one that claims a piece wins.
    ///
    /// There are two extension points:
    ///
    ///  * <c>AddBodyDrawer</c> paints the piece itself: return true when you drew it, false to
    ///    leave it to the next drawer.
    ///  * <c>AddImageMaterial</c> hands the overlay a material, or null to leave it to the next
    ///    one.
    /// </summary>
    public static class AddOns
    {
        public enum Piece { Body, Arrow, Bow }

        /// <summary>
        /// Paint the piece yourself. Return true when you drew it.
        /// </summary>
        public delegate bool BodyDrawer(string colorId, SpriteRenderer overlay, Vector4 body,
            Piece piece, bool lyingLeft);

        /// <summary>
        /// Hand the overlay a material, or null to leave it to the next one.
        /// </summary>
        public delegate Material ImageMaterial(string colorId, Vector4 body, bool lyingLeft);

        /// <summary>
        /// The list order is the call order. Contains uses delegate equality, so the same method on
        /// the same target is only added once.
        /// </summary>
        private static readonly List<BodyDrawer> drawers = new List<BodyDrawer>();
        private static readonly List<ImageMaterial> imageMaterials = new List<ImageMaterial>();
        private static bool warned;

        /// <summary>The plain material an overlay is put back to on release.</summary>
        internal static Material PlainMaterial;

        public static void AddBodyDrawer(BodyDrawer drawer)
        {
            if (drawer != null && !drawers.Contains(drawer)) drawers.Add(drawer);
        }

        public static void AddImageMaterial(ImageMaterial maker)
        {
            if (maker != null && !imageMaterials.Contains(maker)) imageMaterials.Add(maker);
        }

        /// <summary>The release of this plugin.</summary>
        public static string Version => Plugin.Version;

        /// <summary>
        /// Lets callers skip both lookups when no add-on has registered anything.
        /// </summary>
        internal static bool Any => drawers.Count > 0 || imageMaterials.Count > 0;

        /// <summary>True when one of the add-ons drew it; a throw is reported once.</summary>
        internal static bool TryDraw(string colorId, SpriteRenderer overlay, Vector4 body,
            Piece piece, bool lyingLeft)
        {
            foreach (BodyDrawer b in drawers)
            {
                try
                {
                    if (b(colorId, overlay, body, piece, lyingLeft)) return true;
                }
                catch (Exception e) { Warn(colorId, e); }
            }
            // Also reached when every drawer threw, so the caller treats the piece as unclaimed.
            return false;
        }

        internal static Material MaterialFor(string colorId, Vector4 body, bool lyingLeft)
        {
            foreach (ImageMaterial m in imageMaterials)
            {
                try
                {
                    Material material = m(colorId, body, lyingLeft);
                    if (material != null) return material;
                }
                catch (Exception e) { Warn(colorId, e); }
            }
            return null;
        }

        private static void Warn(string colorId, Exception ex)
        {
            if (warned) return;
            warned = true;
            Plugin.Log?.LogError("An add-on failed to draw " + colorId + ": " + ex);
        }

        /// <summary>
        /// Clear the overlay's property block and put the plain material back on it.
        /// </summary>
        internal static void Release(SpriteRenderer overlay)
        {
            if (overlay == null) return;
            // Passing null clears any per-renderer values a drawer set, so they don't linger on
            // the reused overlay.
            overlay.SetPropertyBlock(null);
            // If PlainMaterial was never assigned, the overlay keeps whatever material it
            // currently has.
            if (PlainMaterial != null) overlay.sharedMaterial = PlainMaterial;
        }

        internal static void SetMaterial(UI.Image overlay, Material material)
        {
            if (overlay == null) return;
            if (material != null)
            {
                // The inequality check avoids reassigning the same material on every call.
                if (overlay.material != material) overlay.material = material;
            }
            else if (overlay.material != overlay.defaultMaterial)
            {
                // Null makes the Image fall back to its default material; the check above skips
                // this when it already shows the default.
                overlay.material = null;
            }
        }
    }
}
