/*
 * Puts hats over UI pictures of slimes on the menus. Each frame the caller runs BeginLobbyFrame,
 * then ShowOnImage for each picture, then EndLobbyFrame, which hides every hat no call marked as
 * used. ShowOnImage keeps one child Image per picture and measures the picture's sprite with
 * TryShape. It maps the sprite's pixels onto the area DrawnRect reports and sizes the hat from the
 * standing sprite or the eyes. On board pictures it also applies per-sprite tweaks and turns the
 * hat with the eyes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplCosmetics
{
    internal static partial class HatDisplay
    {
        /// <summary>
        /// One hat per picture, keyed by the picture's instance ID.
        /// </summary>
        private static readonly Dictionary<int, ImageHat> imageHats = new Dictionary<int, ImageHat>();

        internal static void BeginLobbyFrame()
        {
            foreach (var imageHat in imageHats.Values) imageHat.Used = false;
        }

        internal static void EndLobbyFrame()
        {
            /* A hat no pass laid over its picture this frame is hidden; one whose hat is gone is
               forgotten. */
            List<int> gone = null;
            foreach (var pair in imageHats)
            {
                // Collected and removed after the loop, because the dictionary can't change while
                // it is being enumerated.
                if (pair.Value.Hat == null) { (gone ?? (gone = new List<int>())).Add(pair.Key); continue; }
                if (!pair.Value.Used && pair.Value.Hat.gameObject.activeSelf)
                    pair.Value.Hat.gameObject.SetActive(false);
            }
            if (gone != null) foreach (var id in gone) imageHats.Remove(id);
        }

        /* Adjustments for particular pictures on the boards, by sprite name. */
        private static readonly Dictionary<string, BoardTweak> boardTweaks = new Dictionary<string, BoardTweak>
        {
            { "DrawWinners_1", new BoardTweak { Scale = 1.2f, Down = 0.12f } },
            { "DrawWinners_3", new BoardTweak { Turn = 9f } },

            { "MidSelectCharacters2_1", new BoardTweak { Turn = 9f } },
            { "MidSelectCharacters2_2", new BoardTweak { Hide = true } },
            { "MidSelectCharacters2_3", new BoardTweak { Turn = 18f } },
            { "MidSelectCharacters2_6", new BoardTweak { Turn = -8f } },
        };

        internal static bool HiddenOnBoard(Sprite sprite)
        {
            // False for a null sprite or a name with no tweak.
            return sprite != null && boardTweaks.TryGetValue(sprite.name, out var tweak) && tweak.Hide;
        }

        /* A picture drawn taller than half the screen has no hat set on it. */
        internal static bool FillsScreen(Image picture)
        {
            // False when the screen rectangle can't be obtained, so such pictures still get hats.
            return LobbyUi.TryGetScreenRect(picture.rectTransform, picture.canvas, out var drawn)
                   && drawn.height > 0.5f * Screen.height;
        }

        /// <summary>
        /// Shown is the sprite last set on Hat, so it is reassigned only on a change. Width is the
        /// eased hat width used when no standing sprite is given.
        /// </summary>
        private sealed class ImageHat
        {
            public Image Hat;
            public RectTransform Rect;
            public Sprite Shown;
            public bool Used;
            public float Width;
        }

        /* Drawn over a UI picture of a slime: where the hat goes is read out of the picture
           itself. */
        internal static void ShowOnImage(Image body, string hatId, Sprite idle, bool boardPicture = false)
        {
            if (body == null) return;

            int bodyId = body.GetInstanceID();
            // A new hat is made when none exists or the old one was destroyed.
            if (!imageHats.TryGetValue(bodyId, out var imageHat) || imageHat.Hat == null)
            {
                imageHat = CreateImageHat(body);
                imageHats[bodyId] = imageHat;
            }
            // Marked before the checks, so EndLobbyFrame leaves this hat's visibility to the code
            // below.
            imageHat.Used = true;

            var hat = Cosmetics.Find(hatId);
            var sprite = body.sprite;

            Shape shape = default;
            var tweak = new BoardTweak { Scale = 1f };
            if (boardPicture && sprite != null && boardTweaks.TryGetValue(sprite.name, out var found))
            {
                tweak = found;
                // A tweak that leaves Scale at 0 means unscaled.
                tweak.Scale = found.Scale > 0f ? found.Scale : 1f;
            }
            // Board pictures also need both eyes, no Hide tweak, and a picture no taller than half
            // the screen.
            bool show = hat != null && hat.Sprite != null
                        && body.enabled && body.isActiveAndEnabled && body.color.a > 0.01f
                        && sprite != null && TryShape(sprite, out shape)
                        && (!boardPicture || !tweak.Hide && shape.Eyes && !FillsScreen(body));

            if (imageHat.Hat.gameObject.activeSelf != show) imageHat.Hat.gameObject.SetActive(show);
            if (!show) return;

            if (imageHat.Shown != hat.Sprite) { imageHat.Hat.sprite = hat.Sprite; imageHat.Shown = hat.Sprite; }

            var drawn = DrawnRect(body, sprite);
            // Converts sprite pixels to the picture's local space, with separate horizontal and
            // vertical factors for a stretched picture. A 100-pixel-wide sprite drawn 200 wide
            // gives 2.
            float screenPerPixel = drawn.width / sprite.rect.width;
            float screenPerPixelY = drawn.height / sprite.rect.height;
            // cx and cy are the head's middle and top in the picture's local space.
            float cx = drawn.x + shape.X * screenPerPixel, cy = drawn.y + shape.Top * screenPerPixelY;
            float span = (shape.Right - shape.Left) * screenPerPixel;
            // When a standing sprite is given, its full width sets the span, so the hat keeps one
            // size across frames.
            if (idle != null && TryShape(idle, out var full) && idle.rect.width > 0f)
            {
                float fullSpan = full.Right - full.Left;
                var drawnIdle = DrawnRect(body, idle); span = fullSpan * drawnIdle.width / idle.rect.width;
            }
            else
            {
                float? width = null;
                // A board body that stays more than a pixel clear of both sides of its texture is
                // taken whole. Otherwise the eyes' span times BodyPerEyeSpan stands in: 40 pixels
                // at 2 per pixel gives 111.2.
                if (boardPicture && shape.Tops != null
                    && shape.Left - shape.TopsOffset.x > 1f
                    && shape.Right - shape.TopsOffset.x < shape.Tops.Length - 1)
                    width = (shape.Right - shape.Left) * screenPerPixel;
                else if (shape.Eyes)
                    width = shape.EyeSpan * BodyPerEyeSpan * screenPerPixel;
                if (width.HasValue)
                {
                    // Eased by ten times the frame time, capped at 1, so the size doesn't jump
                    // between frames. The first value is taken as it is.
                    imageHat.Width = imageHat.Width > 0f ? Mathf.Lerp(imageHat.Width, width.Value, Mathf.Clamp01(Time.unscaledDeltaTime * 10f)) : width.Value;
                    span = imageHat.Width;
                }
            }
            // With neither a standing sprite nor a new width, span stays this frame's measured
            // width.
            if (TooSmall(shape, span, screenPerPixel)) { imageHat.Hat.gameObject.SetActive(false); return; }

            /* On a board picture the hat is scaled by the picture's tweak and turned with the eyes
               as far as they lean away from a standing slime's. */
            float turn = 0f;
            if (boardPicture)
            {
                span *= tweak.Scale;
                // Only round eyes turn the hat. An EyeTilt of 20 gives 11.7 degrees, clamped to 60
                // either way, and then the tweak's Turn is added.
                turn = (shape.RoundEyes ? Mathf.Clamp(shape.EyeTilt - StandingEyeTilt, -60f, 60f) : 0f) + tweak.Turn;
            }

            Place(hat, cx, cy, span, 1f, out var bottomMiddle, out float hatWidth, out float height);
            Sprite hatSprite = hat.Sprite;

            /* Without a standing picture, the hat sinks into the head as deep as it rests on the
               standing slime. */
            if (idle != null && !hat.RestDepth.HasValue) hat.RestDepth = RestDepth(hat, idle);
            // Sunk runs in the picture's sprite pixels: measured from the drawn corner, with pivot
            // zero and 1 / screenPerPixel pixels per unit, so it answers in local units. The hat
            // is then lowered to match RestDepth: 0.1 on a height of 50 wants 5, so a measured 2
            // lowers it by 3.
            if (idle == null && hat.RestDepth.HasValue && screenPerPixel > 0f)
            {
                Vector2 at = new Vector2(drawn.x, drawn.y);
                float? laid = Sunk(hat.Bottom, Mathf.RoundToInt(hatSprite.rect.width), Mathf.RoundToInt(hatSprite.rect.height),
                    bottomMiddle - at,
                    hatWidth, height, turn, false,
                    shape.Tops, shape.TopsOffset, Vector2.zero, 1f / screenPerPixel);
                if (laid.HasValue) bottomMiddle.y -= hat.RestDepth.Value * height - laid.Value;
            }
            // Down is a share of the hat's height.
            bottomMiddle.y -= tweak.Down * height;
            imageHat.Rect.localPosition = new Vector3(bottomMiddle.x, bottomMiddle.y, 0f);
            imageHat.Rect.localRotation = Quaternion.Euler(0f, 0f, turn);

            // The size is set directly, and the sprite's aspect already matches hatWidth to height.
            imageHat.Rect.sizeDelta = new Vector2(hatWidth, height);
            var color = Color.white;
            color.a = body.color.a;
            imageHat.Hat.color = color;

            /* Kept as the picture's last child so it draws over the rest of it. */
            if (imageHat.Rect.GetSiblingIndex() != body.transform.childCount - 1) imageHat.Rect.SetAsLastSibling();
        }

        private static ImageHat CreateImageHat(Image body)
        {
            var holder = new GameObject("BoplCosmetics_Hat", typeof(RectTransform)) { layer = body.gameObject.layer };
            var rect = (RectTransform)holder.transform;
            rect.SetParent(body.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot sits at the bottom middle, so localPosition places the hat's bottom edge
            // and rotation turns it about that point.
            rect.pivot = new Vector2(0.5f, 0f);
            var image = holder.AddComponent<Image>();
            // Doesn't catch clicks meant for the menu under it. ShowOnImage's sizes keep the
            // aspect instead of the image doing so.
            image.raycastTarget = false;
            image.preserveAspect = false;
            // Starts hidden until ShowOnImage decides to show it.
            holder.SetActive(false);
            return new ImageHat { Hat = image, Rect = rect };
        }

        /* The part of the rectangle the body picture draws into. */
        internal static Rect DrawnRect(Image image, Sprite sprite)
        {
            var rt = image.rectTransform;
            var rect = rt.rect;
            // Only a picture that keeps its aspect draws into less than its whole rectangle.
            if (image.preserveAspect && sprite.rect.width > 0f && sprite.rect.height > 0f && rect.height > 0f)
            {
                float aspect = sprite.rect.width / sprite.rect.height;
                if (aspect > rect.width / rect.height)
                {
                    /* Wider than the box: inset vertically, anchored by the box's pivot. */
                    float h = rect.width / aspect;
                    // For example, a 100 by 100 box with a 200 by 100 sprite gives aspect 2 and
                    // height 50. With pivot y 0.5, the drawn part starts 25 up.
                    rect.y += (rect.height - h) * rt.pivot.y;
                    rect.height = h;
                }
                else
                {
                    // Taller than the box: inset sideways in the same way, anchored by pivot x.
                    float w = rect.height * aspect;
                    rect.x += (rect.width - w) * rt.pivot.x;
                    rect.width = w;
                }
            }
            return rect;
        }
    }
}
