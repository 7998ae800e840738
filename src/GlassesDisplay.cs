/*
 * Places chosen cosmetic glasses on character sprites in two settings: UI Image pictures in menus
 * and the lobby, and in-match SlimeController characters. Picture work runs each frame between
 * BeginLobbyFrame and EndLobbyFrame, with ShowOnImage marking and placing a child image per body
 * Image. Match work runs through FollowSlime, which lazily builds a SpriteRenderer child through
 * TrySetUp. Both paths get the sprite's eye pixels from TryEyes (a hand-placed table or
 * HatDisplay's shape measurement), convert them to the parent's local units, and let Fit turn them
 * into a position, turn and scale. Static tables hold picture views by Image instance ID, match
 * views in a weak table, and the last logged look per player number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace BoplCosmetics
{
    // Puts a player's glasses on their character, fitted to the sprite's eyes:
    // on menu pictures and on the character in a match.
    internal static class GlassesDisplay
    {
        const float MinSpan = 0.75f;   // Smallest eye span relative to the idle one
        const float MaxSpan = 1.3f;    // Largest eye span relative to the idle one
        const float HoldWithoutEyes = 0.3f;   // Through a blink and a frame swap

        // Hand-placed eyes for sprites whose eyes can't be measured:
        // back eye x, y, front eye x, y, as fractions of the sprite's size.
        static readonly Dictionary<string, Vector4> knownEyes =
            new Dictionary<string, Vector4>
            {
                { "MidSelectCharacters_4", new Vector4(0.281f, 0.6076f, 0.6919f, 0.7084f) },
                { "MidSelectCharacters2_7", new Vector4(0.3213f, 0.5819f, 0.7005f, 0.6865f) },
                { "Celebration_1", new Vector4(0.5462f, 0.6283f, 0.8821f, 0.6058f) },
                { "Celebration_2", new Vector4(0.5581f, 0.6352f, 0.8679f, 0.6032f) },
            };

        // Glasses carried on their own child images, keyed by the body
        // image's instance ID.
        static readonly Dictionary<int, ImageGlasses> imageGlasses =
            new Dictionary<int, ImageGlasses>();

        // The glasses of each character in a match, living as long as it does.
        static readonly ConditionalWeakTable<SlimeController, SlimeGlasses>
            slimeGlasses = new ConditionalWeakTable<SlimeController,
            SlimeGlasses>();

        // The look each player wears, logged on change
        static readonly Dictionary<int, string> logged = new Dictionary<int, string>();

        /// <summary>
        /// State for one picture's glasses child. Used is set by ShowOnImage and cleared by
        /// BeginLobbyFrame. Shown is the sprite last assigned, so the Image's sprite is set only
        /// when it changes.
        /// </summary>
        sealed class ImageGlasses
        {
            public Image Glasses;
            public RectTransform Rect;
            public Sprite Shown;
            public bool Used;
        }

        /// <summary>
        /// Per-character state. Ready means TrySetUp has succeeded, and RetryAt, in unscaled time,
        /// paces set-up attempts. Glasses stays null when no glasses are worn. CatalogVersion is
        /// checked each frame so the glasses are rebuilt when the catalog changes. PlacedFlip and
        /// PlacedAt let FollowSlime hold and mirror the last placement on frames without eyes.
        /// </summary>
        sealed class SlimeGlasses
        {
            public bool Ready;
            public float RetryAt;
            public SpriteRenderer Body;
            public SpriteRenderer Glasses;
            public Cosmetics.Glasses Kind;
            public float StandingSpan;        // The idle eyes' span, units
            public int CatalogVersion;
            public bool PlacedFlip;
            public float PlacedAt = -1f;      // When the glasses were last on
        }

        // Two points on a glasses sprite, as fractions of its size with y
        // counted from the top, are laid onto the two eyes of a picture.
        // Gives the glasses' bottom middle, their turn in degrees, and how
        // many picture units one glasses pixel takes.
        internal static bool Fit(Vector2 pictureSize, Vector2 backPoint, Vector2 frontPoint,
            Vector2 backEye, Vector2 frontEye, float standingSpan,
            out Vector2 bottomMiddle, out float turn, out float pixel)
        {
            // The outs are zeroed so a false return still leaves defined values.
            bottomMiddle = Vector2.zero;
            turn = 0f;
            pixel = 0f;

            // Glasses fractions become glasses pixels with y counted from the bottom; on a 100×40
            // sprite, (0.25, 0.5) becomes (25, 20).
            Vector2 backPointPixel = new Vector2(backPoint.x * pictureSize.x,
                (1f - backPoint.y) * pictureSize.y);
            Vector2 frontPointPixel = new Vector2(frontPoint.x * pictureSize.x,
                (1f - frontPoint.y) * pictureSize.y);
            Vector2 fromBack = frontPointPixel - backPointPixel;
            Vector2 eyeSpan = frontEye - backEye;
            // Coinciding glasses points or coinciding eyes give no direction or scale, so the fit
            // fails instead of dividing by near zero.
            if (fromBack.magnitude < 0.001f || eyeSpan.magnitude < 0.000001f) return false;

            // Size is picture units per glasses pixel: glasses points (25,20) and (75,20) onto
            // eyes (10,20) and (20,20) give 10 / 50 = 0.2 and a turn of 0.
            float size = eyeSpan.magnitude / fromBack.magnitude;
            float turned = Mathf.Atan2(eyeSpan.y, eyeSpan.x)
                         - Mathf.Atan2(fromBack.y, fromBack.x);
            // By default the glasses' back point is pinned to the back eye.
            Vector2 hinge = backPointPixel;
            Vector2 takenTo = backEye;

            // Keep the size within bounds of the idle eye span; when it is
            // clamped, the glasses are centred between the eyes instead.
            if (standingSpan > 0f)
            {
                // headSize compares this eye span with the idle one. A span of 10 against an idle
                // 5 gives 2, which is clamped to 1.3, so a size of 0.2 becomes 0.2 × 0.65 = 0.13.
                float headSize = eyeSpan.magnitude / standingSpan;
                float headFit = Mathf.Clamp(headSize, MinSpan, MaxSpan);
                if (headFit != headSize)
                {
                    size *= headFit / headSize;
                    // Once the size no longer matches the eye span, pinning at the back eye would
                    // pull the front point off the front eye, so both pairs are matched at their
                    // midpoints.
                    hinge = (backPointPixel + frontPointPixel) / 2f;
                    takenTo = (backEye + frontEye) / 2f;
                }
            }

            // Takes the glasses' bottom middle relative to the pinned point, rotates it by the
            // turn and scales it into picture units. In the unclamped example, (50,0) − (25,20) =
            // (25,−20), times 0.2 added to (10,20), gives (15,16).
            Vector2 from = new Vector2(pictureSize.x / 2f, 0f) - hinge;
            float cos = Mathf.Cos(turned);
            float sin = Mathf.Sin(turned);
            bottomMiddle = takenTo + new Vector2(from.x * cos - from.y * sin,
                from.x * sin + from.y * cos) * size;
            turn = turned * Mathf.Rad2Deg;
            pixel = size;
            return true;
        }

        // A sprite's eyes in its own pixels, back eye first: hand-placed for
        // the known sprites, otherwise measured from its shape.
        internal static bool TryEyes(Sprite sprite, out Vector2 back, out Vector2 front,
            out bool handPlaced)
        {
            back = Vector2.zero;
            front = Vector2.zero;
            handPlaced = false;
            if (sprite == null) return false;

            // Table fractions are multiplied by the sprite rect's width and height, with no flip
            // of y, to give sprite pixels.
            if (knownEyes.TryGetValue(sprite.name, out Vector4 eye))
            {
                Rect rect = sprite.rect;
                back = new Vector2(eye.x * rect.width, eye.y * rect.height);
                front = new Vector2(eye.z * rect.width, eye.w * rect.height);
                handPlaced = true;
                return true;
            }

            // Falls back to HatDisplay's measured shape, which is accepted only when it reports
            // eyes.
            if (HatDisplay.TryShape(sprite, out HatDisplay.Shape shape) && shape.Eyes)
            {
                back = shape.BackEye;
                front = shape.FrontEye;
                return true;
            }
            return false;
        }

        // The angle of the line from the back eye to the front eye, in degrees.
        static float EyeTilt(Vector2 back, Vector2 front)
            => Mathf.Atan2(front.y - back.y, front.x - back.x) * Mathf.Rad2Deg;

        // Fits a pair of glasses, by its own sprite and eye points.
        static bool Fit(Cosmetics.Glasses glasses, Vector2 backEye,
            Vector2 frontEye, float standingSpan,
            out Vector2 bottomMiddle, out float turn, out float pixel)
        {
            // The glasses sprite's own rect gives the pixel size that its fractional eye points
            // are scaled by.
            Rect rect = glasses.Sprite.rect;
            return Fit(new Vector2(rect.width, rect.height), glasses.BackEye,
                glasses.FrontEye, backEye, frontEye, standingSpan,
                out bottomMiddle, out turn, out pixel);
        }

        // --- On pictures --------------------------------------------------

        // Marks every picture's glasses unused; those not shown again this
        // frame are hidden when it ends.
        internal static void BeginLobbyFrame()
        {
            foreach (ImageGlasses view in imageGlasses.Values) view.Used = false;
        }

        internal static void EndLobbyFrame()
        {
            // Destroyed entries are removed after the loop, because a Dictionary can't be changed
            // while it is enumerated. A destroyed Image compares equal to null under Unity's
            // equality.
            List<int> gone = null;
            foreach (KeyValuePair<int, ImageGlasses> pair in imageGlasses)
            {
                if (pair.Value.Glasses == null)
                {
                    (gone ?? (gone = new List<int>())).Add(pair.Key);
                }
                else if (!pair.Value.Used && pair.Value.Glasses.gameObject.activeSelf)
                {
                    // Views that ShowOnImage didn't touch this frame are hidden but kept for
                    // reuse.
                    pair.Value.Glasses.gameObject.SetActive(false);
                }
            }
            if (gone != null) foreach (int id in gone) imageGlasses.Remove(id);
        }

        // Puts the character's glasses on one picture of its body, as a child
        // image placed on the drawn sprite's eyes. Called every frame; the
        // glasses are hidden whenever they can't be shown.
        internal static void ShowOnImage(Image body, string glassesId, Sprite idle,
            bool boardPicture = false)
        {
            if (body == null) return;
            int id = body.GetInstanceID();
            ImageGlasses view;
            // A view is built only when the id names known glasses; a view whose child image was
            // destroyed is rebuilt the same way.
            if (!imageGlasses.TryGetValue(id, out view) || view.Glasses == null)
            {
                if (Cosmetics.FindGlasses(glassesId) == null) return;
                view = Create(body);
                imageGlasses[id] = view;
            }
            // The view is marked used before visibility is decided, so EndLobbyFrame leaves it
            // alone and the code below alone shows or hides it.
            view.Used = true;

            Cosmetics.Glasses glasses = Cosmetics.FindGlasses(glassesId);
            Sprite sprite = body.sprite;
            Vector2 backEye = default, frontEye = default;
            bool handPlaced = false;
            // Any failing check hides the glasses: unknown glasses or sprite, a disabled or almost
            // transparent body, or no eyes. Board pictures also need an eye tilt within 45° of
            // 8.3° and neither HatDisplay check ruling the sprite or picture out.
            bool show = glasses != null && glasses.Sprite != null
                        && body.enabled && body.isActiveAndEnabled
                        && body.color.a > 0.01f
                        && TryEyes(sprite, out backEye, out frontEye, out handPlaced)
                        && (!boardPicture || (Mathf.Abs(EyeTilt(backEye, frontEye)
                            - HatDisplay.StandingEyeTilt) <= 45f
                            && !HatDisplay.HiddenOnBoard(sprite)
                            && !HatDisplay.FillsScreen(body)));
            Vector2 bottomMiddle = default;
            float turn = 0f, pixel = 0f;
            if (show)
            {
                // How far out the body picture is drawn, as in the hat placing
                Rect drawn = HatDisplay.DrawnRect(body, sprite);
                // Scales sprite pixels to the drawn rect's units; eye pixels are offset from the
                // drawn rect's x and y corner.
                float scaleX = drawn.width / sprite.rect.width;
                float scaleY = drawn.height / sprite.rect.height;
                Vector2 topLeft = new Vector2(drawn.x, drawn.y);
                Vector2 backPointDrawn = topLeft + new Vector2(backEye.x * scaleX,
                    backEye.y * scaleY);
                Vector2 frontPointDrawn = topLeft + new Vector2(frontEye.x * scaleX,
                    frontEye.y * scaleY);
                float standingSpan = 0f;
                if (idle != null
                    && idle.rect.width > 0f
                    && HatDisplay.TryShape(idle, out HatDisplay.Shape idleEyes)
                    && idleEyes.Eyes)
                {
                    // Idle eye span in idle pixels, converted by the idle sprite's drawn width per
                    // pixel so it matches this frame's eye span in Fit. It stays 0, which turns
                    // clamping off, when the idle sprite has no measurable eyes.
                    standingSpan = ((idleEyes.FrontEye - idleEyes.BackEye).magnitude
                                    * HatDisplay.DrawnRect(body, idle).width)
                                   / idle.rect.width;
                }
                show = Fit(glasses, backPointDrawn, frontPointDrawn, standingSpan,
                    out bottomMiddle, out turn, out pixel);
            }

            // SetActive is called only when visibility changes.
            if (view.Glasses.gameObject.activeSelf != show) view.Glasses.gameObject.SetActive(show);
            if (!show) return;

            if (view.Shown != glasses.Sprite)
            {
                view.Glasses.sprite = glasses.Sprite;
                view.Shown = glasses.Sprite;
            }
            Rect picture = glasses.Sprite.rect;
            // Create set the pivot to the bottom middle, so this position puts Fit's point there.
            // The size is the glasses' pixel size times picture units per pixel.
            view.Rect.localPosition = new Vector3(bottomMiddle.x, bottomMiddle.y, 0f);
            view.Rect.localRotation = Quaternion.Euler(0f, 0f, turn);
            view.Rect.sizeDelta = new Vector2(picture.width * pixel, picture.height * pixel);
            Color color = Color.white;
            // The glasses follow the body's fade but not its tint.
            color.a = body.color.a;
            view.Glasses.color = color;

            // Just beneath a shown hat on the same picture, otherwise on top.
            Transform hat = body.transform.Find("BoplCosmetics_Hat");
            // Later siblings draw over earlier ones. With a shown hat the glasses go right before
            // it: [G, X, H] with index 1 gives [X, G, H], and [H, X, G] with index 0 gives [G, H,
            // X], because inserting at the hat's index pushes the hat up.
            int target = view.Rect.GetSiblingIndex();
            if (hat != null && hat.gameObject.activeSelf)
            {
                int hatIndex = hat.GetSiblingIndex();
                if (target != hatIndex - 1)
                {
                    view.Rect.SetSiblingIndex(target < hatIndex ? hatIndex - 1
                        : hatIndex);
                }
            }
            else
            {
                // With no shown hat, the glasses are moved last so they draw over every other
                // child.
                if (target != body.transform.childCount - 1)
                {
                    view.Rect.SetAsLastSibling();
                }
            }
        }

        static ImageGlasses Create(Image body)
        {
            // Made on the body's layer and parented without keeping world position, so it sits in
            // the body's local space.
            GameObject node = new GameObject("BoplCosmetics_Glasses",
                typeof(RectTransform))
            {
                layer = body.gameObject.layer
            };
            RectTransform rect = (RectTransform)node.transform;
            rect.SetParent(body.transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            // The bottom-middle pivot matches the point Fit returns; the anchors sit at the
            // parent's centre.
            rect.pivot = new Vector2(0.5f, 0f);
            Image glasses = node.AddComponent<Image>();
            // With raycastTarget off, the glasses catch no pointer events meant for the picture.
            // The child starts inactive until ShowOnImage shows it.
            glasses.raycastTarget = false;
            glasses.preserveAspect = false;
            node.SetActive(false);
            return new ImageGlasses { Glasses = glasses, Rect = rect };
        }

        // --- On players ---------------------------------------------------

        // Each frame: follow the character's own head, like the hats do.
        internal static void FollowSlime(SlimeController slime)
        {
            if (slime == null) return;

            // The weak table makes one state per character and drops it when the SlimeController
            // is collected.
            SlimeGlasses view = slimeGlasses.GetValue(slime, _ => new SlimeGlasses());

            // A changed catalog: take the glasses off and set them up again.
            if (view.Ready && view.Glasses != null
                && view.CatalogVersion != Cosmetics.CatalogVersion)
            {
                // RetryAt 0 lets the set-up below run in this same frame with the new catalog.
                UnityEngine.Object.Destroy(view.Glasses.gameObject);
                view.Glasses = null;
                view.Ready = false;
                view.RetryAt = 0f;
            }

            // No glasses renderer (none worn, or destroyed): set up again
            // once the retry time has come.
            if (view.Ready && view.Glasses == null && Time.unscaledTime >= view.RetryAt)
            {
                // Ready with no renderer happens when TrySetUp found no glasses to wear. After its
                // 2-second RetryAt, the player's glasses are looked up again.
                view.Ready = false;
            }

            if (!view.Ready)
            {
                if (Time.unscaledTime < view.RetryAt) return;
                // The next attempt is set 0.5 s out before trying, so a failed set-up retries at
                // that pace; a successful one moves it to 2 s.
                view.RetryAt = Time.unscaledTime + 0.5f;
                if (!TrySetUp(slime, view)) return;
            }

            SpriteRenderer body = view.Body;
            SpriteRenderer glasses = view.Glasses;
            if (body == null || glasses == null) return;

            Sprite sprite = body.sprite;
            if (!body.enabled || !TryEyes(sprite, out Vector2 backPoint,
                out Vector2 frontPoint, out bool handPlaced))
            {
                // No eyes this frame: keep the last placement for a moment,
                // mirrored if the body has turned round.
                bool holding = body.enabled && glasses.enabled
                             && view.PlacedAt >= 0f
                             && Time.time - view.PlacedAt <= HoldWithoutEyes;
                // Holding needs the glasses to have been placed within the last 0.3 s of scaled
                // time. If the body has turned since then, the glasses' x position and turn are
                // mirrored so they stay on the face.
                if (holding && body.flipX != view.PlacedFlip)
                {
                    Transform turned = glasses.transform;
                    turned.localPosition = new Vector3(-turned.localPosition.x,
                        turned.localPosition.y, 0f);
                    turned.localRotation = Quaternion.Euler(0f, 0f,
                        -turned.localEulerAngles.z);
                    glasses.flipX = body.flipX;
                    view.PlacedFlip = body.flipX;
                }
                if (holding)
                {
                    // Carry the character's fade
                    Color tinted = glasses.color;
                    tinted.a = body.color.a;
                    glasses.color = tinted;
                }
                // Past the hold, or with the body disabled, the glasses are hidden.
                glasses.enabled = holding;
                return;
            }

            // Eye pixels are taken relative to the sprite's pivot and divided by pixels per unit,
            // giving the body renderer's local units. A pivot of (32,32), 64 per unit and an eye
            // at (48,40) give (0.25, 0.125).
            float perUnit = sprite.pixelsPerUnit;
            Vector2 pivot = sprite.pivot;
            Vector2 back = (backPoint - pivot) / perUnit;
            Vector2 front = (frontPoint - pivot) / perUnit;

            if (!Fit(view.Kind, back, front, view.StandingSpan,
                out Vector2 bottomMiddle, out float turn, out float pixel))
            {
                glasses.enabled = false;
                return;
            }

            // Fit works on the unflipped sprite, so a flipped body mirrors the position across its
            // local y axis and reverses the turn.
            if (body.flipX)
            {
                bottomMiddle.x = -bottomMiddle.x;
                turn = -turn;
            }

            glasses.enabled = true;
            // Recorded for the hold and mirroring used on frames without eyes.
            view.PlacedAt = Time.time;
            view.PlacedFlip = body.flipX;
            Sprite glassesSprite = view.Kind.Sprite;
            Transform glassesTransform = glasses.transform;
            glassesTransform.localPosition = new Vector3(bottomMiddle.x, bottomMiddle.y, 0f);
            glassesTransform.localRotation = Quaternion.Euler(0f, 0f, turn);
            // Scaled by the glasses sprite's pixels per unit, so one of its
            // pixels takes the fitted size in the body's units.
            glassesTransform.localScale =
                Vector3.one * (pixel * glassesSprite.pixelsPerUnit);

            glasses.flipX = body.flipX;
            // The character's fade, drawn just above it
            Color color = Color.white;
            color.a = body.color.a;
            glasses.color = color;
            glasses.sortingLayerID = body.sortingLayerID;
            glasses.sortingOrder = body.sortingOrder + 2;
        }

        static bool TrySetUp(SlimeController slime, SlimeGlasses view)
        {
            // A missing player or body returns false and leaves Ready false, so FollowSlime
            // retries after 0.5 s.
            Player player = PlayerHandler.Get()?.GetPlayer(slime.playerNumber);
            SpriteRenderer body = slime.GetPlayerSprite();
            if (player == null || body == null) return false;

            // From here on the set-up counts as done even when no glasses are worn; RetryAt, 2 s
            // out, sets when that is checked again.
            view.Ready = true;
            view.RetryAt = Time.unscaledTime + 2f;
            view.CatalogVersion = Cosmetics.CatalogVersion;
            // Starts a new placement history, so the hold can't reuse an old placement.
            view.PlacedAt = -1f;

            Cosmetics.Glasses glasses = Cosmetics.GlassesOfPlayer(player);
            string look = glasses != null ? glasses.Id : Cosmetics.NoGlasses;
            // The look is recorded per player number, "none" included. A line is logged only when
            // the look changes to a pair of glasses.
            if (!logged.TryGetValue(slime.playerNumber, out string shown) || shown != look)
            {
                logged[slime.playerNumber] = look;
                if (glasses != null)
                {
                    Plugin.Log?.LogInfo($"Player {slime.playerNumber} wears the "
                        + $"{glasses.Name}.");
                }
            }

            // No glasses to show: settled for now, looked at again later.
            if (glasses == null || glasses.Sprite == null) return true;

            GameObject node = new GameObject("BoplCosmetics_Glasses")
            {
                layer = body.gameObject.layer
            };
            node.transform.SetParent(body.transform, false);
            SpriteRenderer renderer = node.AddComponent<SpriteRenderer>();
            renderer.sprite = glasses.Sprite;
            renderer.sortingLayerID = body.sortingLayerID;
            renderer.sortingOrder = body.sortingOrder + 2;
            // The renderer stays disabled until FollowSlime first places it; its sorting is set
            // again every frame.
            renderer.enabled = false;

            view.Body = body;
            view.Glasses = renderer;
            view.Kind = glasses;

            // Their size, read off their idle the way the hats and the
            // lobby place them.
            try
            {
                // The idle eye span in pixels is divided by pixels per unit, the same units
                // FollowSlime passes to Fit. An exception sets it to 0, which turns size clamping
                // off.
                SpriteFrame[] idle = slime.animData != null
                    ? slime.animData.GetAnimation("idle") : null;
                Sprite idleSprite = idle != null && idle.Length > 0 ? idle[0].sprite
                    : null;
                if (idleSprite != null
                    && HatDisplay.TryShape(idleSprite, out HatDisplay.Shape shape)
                    && shape.Eyes)
                {
                    view.StandingSpan =
                        (shape.FrontEye - shape.BackEye).magnitude / idleSprite
                            .pixelsPerUnit;
                }
            }
            catch (Exception) { view.StandingSpan = 0f; }
            return true;
        }

        /// <summary>
        /// Receives an exception from match-time glasses code and logs only the first one.
        /// </summary>
        internal static void Failed(Exception ex)
        {
            // Logged only once.
            if (!failed)
            {
                failed = true;
                Plugin.Log?.LogError("Showing glasses in the match failed: " + ex);
            }
        }

        /// <summary>
        /// Never reset, so at most one error is logged while the process runs.
        /// </summary>
        static bool failed;

        // Back at the menus, the logged looks start over.
        internal static void OnMenus() => logged.Clear();
    }
}
