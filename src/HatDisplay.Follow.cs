/*
 * Keeps every tracked slime's hat on its head during a match. Track registers a slime once.
 * OnPreCull, hooked by Init, walks the list once a frame, drops destroyed slimes and calls
 * FollowSlime for the hat and GlassesDisplay for the glasses. FollowSlime lazily creates per-slime
 * state in a weak table and sets the hat up through TrySetUp, retrying on a timer until that
 * succeeds. After that, each frame it places the hat from TryShape's measurement of the current
 * body frame, eases it toward a steady running spot, and tilts and sinks it while running.
 * TrySetUp also measures the standing frame, so widths and sink depths have a fixed reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BoplCosmetics
{
    internal static partial class HatDisplay
    {
        /// <summary>
        /// Per-slime hat state, attached without keeping a destroyed slime's controller alive.
        /// GetValue in FollowSlime adds an entry the first time a slime is seen.
        /// </summary>
        private static readonly ConditionalWeakTable<SlimeController, SlimeHat> slimeHats =
            new ConditionalWeakTable<SlimeController, SlimeHat>();

        /// <summary>
        /// The slimes OnPreCull visits. slimeIds holds their instance IDs so Track adds each slime
        /// only once, and it can keep IDs of removed slimes until OnPreCull trims it.
        /// </summary>
        private static readonly List<SlimeController> slimes = new List<SlimeController>();
        private static readonly HashSet<int> slimeIds = new HashSet<int>();
        /// <summary>
        /// Frame number of the last pass, so several cameras in one frame still cost only one pass.
        /// </summary>
        private static int lastFrame = -1;
        /// <summary>
        /// Last hat id logged per player number, so the log line appears only when a player's hat
        /// changes.
        /// </summary>
        private static readonly Dictionary<int, string> loggedHats = new Dictionary<int, string>();

        internal static void Init()
        {
            // Each call adds another handler, but the frame check in OnPreCull still keeps the
            // work to one pass per frame.
            Camera.onPreCull += OnPreCull;
        }

        internal static void Track(SlimeController slime)
        {
            // A null slime is ignored, and tracking the same slime twice leaves the list
            // unchanged.
            if (slime != null && slimeIds.Add(slime.GetInstanceID())) slimes.Add(slime);
        }

        /* Runs before a camera culls, once per frame however many cameras there are, so each hat
           follows the body where it ended up this frame. */
        private static void OnPreCull(Camera camera)
        {
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;

            // Walks backwards so that RemoveAt of a destroyed slime doesn't skip the next entry. A
            // destroyed Unity object compares equal to null.
            for (int i = slimes.Count - 1; i >= 0; i--)
            {
                var slime = slimes[i];
                if (slime == null) { slimes.RemoveAt(i); continue; }
                // Hat and glasses fail separately, so one slime's error stops neither the other
                // cosmetic nor the other slimes. Each Failed logs only its first error.
                try { FollowSlime(slime); }
                catch (Exception ex) { Failed(ex); }
                try { GlassesDisplay.FollowSlime(slime); }
                catch (Exception ex) { GlassesDisplay.Failed(ex); }
            }
            // Removed slimes leave their IDs behind, so the set outgrows the list. Rebuilding it
            // from the list keeps it to the live slimes.
            if (slimeIds.Count > slimes.Count)
            {
                slimeIds.Clear();
                foreach (var slime in slimes) slimeIds.Add(slime.GetInstanceID());
            }
        }

        /* Every frame the hat's place is worked out again from the body the game is showing,
           with the run tilt and sinking in added while running. */
        private static void FollowSlime(SlimeController slime)
        {
            if (slime == null) return;
            var view = slimeHats.GetValue(slime, _ => new SlimeHat());

            /* A changed catalogue rebuilds the hat. */
            if (view.Ready && view.Hat != null && view.CatalogVersion != Cosmetics.CatalogVersion)
            {
                // Destroying the old renderer and clearing RetryAt makes the setup below run again
                // at once against the new catalogue.
                UnityEngine.Object.Destroy(view.Hat.gameObject);
                view.Hat = null;
                view.Ready = false;
                view.RetryAt = 0f;
            }
            // A ready view with no hat means either a player wearing none or a hat object that was
            // destroyed. Once RetryAt passes, two seconds after setup, it is checked again, so a
            // hat chosen later appears.
            if (view.Ready && view.Hat == null && Time.unscaledTime >= view.RetryAt) view.Ready = false;

            if (!view.Ready)
            {
                if (Time.unscaledTime < view.RetryAt) return; // retry occasionally, a match's players aren't ready for a while
                // Set before TrySetUp, so a failed setup waits half a second. A successful one
                // moves RetryAt to two seconds ahead.
                view.RetryAt = Time.unscaledTime + 0.5f;
                if (!TrySetUp(slime, view)) return;
            }

            var body = view.Body;
            var hat = view.Hat;
            if (body == null || hat == null) return;

            var sprite = body.sprite;
            Shape shape;

            // The hat is hidden, rather than left where the last frame put it, when the body is
            // off or its frame can't be measured.
            if (!body.enabled || sprite == null || !TryShape(sprite, out shape))
            {
                hat.enabled = false;
                return;
            }
            float ppu = sprite.pixelsPerUnit;
            Vector2 piv = sprite.pivot;
            // Pixel coordinates become body-local units. With X 50, pivot x 32 and 100 pixels per
            // unit, x is 0.18; flipping mirrors it about the pivot.
            float x = (shape.X - piv.x) / ppu;
            float top = (shape.Top - piv.y) / ppu;
            if (body.flipX) x = -x;

            /* The standing body's width wins over this frame's, so the hat doesn't change size
               as the animation moves. */
            float bodyWidth = view.BodyWidth > 0f ? view.BodyWidth : (shape.Right - shape.Left) / ppu;
            // Applies only when no eyes were found. A frame whose body is under 60% of the
            // standing width, say 0.25 against 0.5, hides the hat.
            if (TooSmall(shape, bodyWidth, 1f / ppu)) { hat.enabled = false; return; }
            hat.enabled = true;

            var kind = view.Kind;
            var hatSprite = kind.Sprite;
            var state = slime.getCurrentState();
            bool running = state == SlimeController.State.Running;
            // Easing share per frame: about 0.2 at 60 frames a second, capped at 1. A slow frame
            // therefore moves Run and Steady further, but never past their target.
            float weight = Mathf.Clamp01(Time.unscaledDeltaTime * 12f);
            // Sliding counts as running for tilt and sink. Only running eases toward the steady
            // spot, and only when SteadyRunningSpot found one.
            view.Run = Mathf.Lerp(view.Run, running || state == SlimeController.State.Sliding ? 1f : 0f, weight);
            view.Steady = Mathf.Lerp(view.Steady, running && view.RunX.HasValue ? 1f : 0f, weight);

            /* While running, the hat eases over to the head's average place across the run's
               frames instead of following each frame's measurement. */
            if (view.Steady > 0.001f && view.RunX.HasValue)
                x = Mathf.Lerp(x, body.flipX ? -view.RunX.Value : view.RunX.Value, view.Steady);

            // A facing of -1 mirrors the hat's sideways Shift along with the body.
            Place(kind, x, top, bodyWidth, body.flipX ? -1f : 1f, out var bottomMiddle, out float width, out float height);

            float tilt = view.Run * kind.RunTilt;
            float worldTilt = body.flipX ? -tilt : tilt;

            if (view.Run > 0.001f)
            {
                /* The hat's own run sink, unless the head can be measured under it both standing
                   and on this frame: then it sinks by the difference. */
                float down = kind.RunSink * height;
                // Measured at the hat's place before any sink, using the body's own pivot and
                // flip. This makes it comparable with RestSunk, which was measured the same way on
                // the standing frame.
                var runningSunk = Sunk(kind.Bottom, Mathf.RoundToInt(hatSprite.rect.width),
                    Mathf.RoundToInt(hatSprite.rect.height), bottomMiddle, width, height,
                    worldTilt, body.flipX, shape.Tops, shape.TopsOffset, piv, ppu);
                if (runningSunk.HasValue && view.RestSunk.HasValue)
                    down = view.RestSunk.Value - runningSunk.Value;
                bottomMiddle.y -= view.Run * down;
            }

            var rect = hat.transform;
            rect.localPosition = new Vector3(bottomMiddle.x, bottomMiddle.y, 0f);
            rect.localRotation = Quaternion.Euler(0f, 0f, worldTilt);
            // Scale turns the hat sprite's own size into the wanted width. A 64-pixel sprite at
            // 100 pixels per unit is 0.64 units, so a width of 0.32 gives a scale of 0.5.
            rect.localScale = Vector3.one * (width / (hatSprite.rect.width / hatSprite.pixelsPerUnit));

            hat.flipX = body.flipX;
            var color = Color.white;
            // Only the body's alpha is copied, so the hat fades with the body without taking on
            // its tint.
            color.a = body.color.a;
            hat.color = color;

            /* Same sorting layer as the body, drawn just above it. */
            hat.sortingLayerID = body.sortingLayerID;
            // Redone every frame so the hat keeps up if the body's sorting order changes.
            hat.sortingOrder = body.sortingOrder + 3;
        }

        /* Makes the hat for a slime's player and takes its sizes from the game's standing and
           running sprites. */
        private static bool TrySetUp(SlimeController slime, SlimeHat view)
        {
            // Returns false while the player or the body sprite isn't available yet; FollowSlime
            // then retries after half a second.
            var player = PlayerHandler.Get()?.GetPlayer(slime.playerNumber);
            var body = slime.GetPlayerSprite();
            if (player == null || body == null) return false;

            // Marked ready before the hat is chosen. A player with no hat is therefore rechecked
            // every two seconds rather than every half second.
            view.Ready = true;
            view.RetryAt = Time.unscaledTime + 2f;
            view.CatalogVersion = Cosmetics.CatalogVersion;

            var hat = Cosmetics.HatOfPlayer(player);
            string wearing = hat != null ? hat.Id : Cosmetics.NoHat;
            // Logs only when this player number's hat differs from the last one logged for it.
            if (!loggedHats.TryGetValue(slime.playerNumber, out var seen) || seen != wearing)
            {
                loggedHats[slime.playerNumber] = wearing;
                Plugin.Log?.LogInfo("Player " + slime.playerNumber + " wears " + (hat != null ? "the " + hat.Name : "no hat") + ".");
            }
            // Counts as ready with no renderer; FollowSlime's recheck after RetryAt picks up a hat
            // worn later.
            if (hat == null || hat.Sprite == null) return true;

            // A child of the body, on the body's layer. It moves with the body, its local position
            // is in the body's space, and the same cameras draw it.
            var holder = new GameObject("BoplCosmetics_Hat") { layer = body.gameObject.layer };
            holder.transform.SetParent(body.transform, false);
            var renderer = holder.AddComponent<SpriteRenderer>();
            renderer.sprite = hat.Sprite;

            /* Same sorting layer as the body, drawn just above it. */
            renderer.sortingLayerID = body.sortingLayerID;
            renderer.sortingOrder = body.sortingOrder + 3;
            // Hidden until FollowSlime has placed it.
            renderer.enabled = false;
            view.Body = body;
            view.Hat = renderer;
            view.Kind = hat;

            Sprite standing = null;
            try
            {
                // The first idle frame is the standing reference. Any failure reading the
                // animations leaves it null; width then comes from each frame, and the sink from
                // the hat's RunSink.
                var idle = slime.animData != null ? slime.animData.GetAnimation("idle") : null;
                standing = idle != null && idle.Length > 0 ? idle[0].sprite : null;
            }
            catch (Exception) { standing = null; }
            if (standing != null && TryShape(standing, out var measured))
            {
                view.BodyWidth = (measured.Right - measured.Left) / standing.pixelsPerUnit;
                float ppu = standing.pixelsPerUnit;
                Vector2 piv = standing.pivot;
                // Placed facing right with no tilt, matching how FollowSlime's Sunk call is
                // measured against it.
                Place(hat, (measured.X - piv.x) / ppu, (measured.Top - piv.y) / ppu, view.BodyWidth, 1f,
                    out var placedAt, out float placedWidth, out float placedHeight);
                var sprite = hat.Sprite;
                view.RestSunk = Sunk(hat.Bottom, Mathf.RoundToInt(sprite.rect.width), Mathf.RoundToInt(sprite.rect.height),
                    placedAt, placedWidth, placedHeight, 0f, false,
                    measured.Tops, measured.TopsOffset, piv, ppu);
            }
            view.RunX = SteadyRunningSpot(slime);
            // Stored on the hat kind, where the menu pictures read it, and worked out only once
            // per hat.
            if (standing != null && !hat.RestDepth.HasValue) hat.RestDepth = RestDepth(hat, standing);
            return true;
        }

        /* How far into the standing head the hat's bottom sinks, as a share of the hat's height. */
        internal static float? RestDepth(Cosmetics.Hat hat, Sprite standing)
        {
            // Null when the hat has no sprite or the standing frame can't be measured.
            if (hat == null || hat.Sprite == null || standing == null || !TryShape(standing, out var measured))
                return null;
            // Everything stays in sprite pixels: place and body width in pixels, pivot zero and
            // one pixel per unit in Sunk. Dividing by the height then gives a share that holds at
            // any scale; for example, sunk 3 over height 30 is 0.1.
            Place(hat, measured.X, measured.Top, measured.Right - measured.Left, 1f,
                out var bottomMiddle, out float width, out float height);
            var sprite = hat.Sprite;
            float? sunk = Sunk(hat.Bottom, Mathf.RoundToInt(sprite.rect.width), Mathf.RoundToInt(sprite.rect.height),
                bottomMiddle, width, height, 0f, false,
                measured.Tops, measured.TopsOffset, Vector2.zero, 1f);
            return sunk.HasValue && height > 0f ? sunk.Value / height : (float?)null;
        }

        /* The head's place averaged over the run's frames that show eyes, each counted by how
           long it is shown. */
        private static float? SteadyRunningSpot(SlimeController slime)
        {
            SpriteFrame[] steps;
            try { steps = slime.animData != null ? slime.animData.GetAnimation("run") : null; }
            catch (Exception) { return null; }
            if (steps == null) return null;

            float total = 0f, weight = 0f;
            foreach (var step in steps)
            {
                var sprite = step.sprite;
                // Frames without eyes are left out of the average.
                if (sprite == null || !TryShape(sprite, out var measured) || !measured.Eyes) continue;

                float pos = (measured.X - sprite.pivot.x) / sprite.pixelsPerUnit;
                // A negative duration counts the frame's place mirrored. Its size, at least 1, is
                // the frame's weight.
                if (step.frameDuration < 0) pos = -pos;
                float frames = Math.Max(1, Math.Abs(step.frameDuration));
                // For example, places of 0.1 for 2 frames and 0.2 for 1 frame give (0.2 + 0.2) /
                // 3, about 0.133.
                total += pos * frames;
                weight += frames;
            }
            // Null when no frame had eyes or the run animation was empty.
            return weight > 0f ? total / weight : (float?)null;
        }
    }

    internal static partial class HatDisplay
    {
        private static bool failed;

        internal static void Failed(Exception ex)
        {
            // Only the first error is logged, so a failure that repeats every frame doesn't flood
            // the log.
            if (!failed) { failed = true; Plugin.Log?.LogError("Showing a hat in the match failed: " + ex); }
        }

        /* A new session's hats will be logged afresh. */
        internal static void OnMenus() { loggedHats.Clear(); GlassesDisplay.OnMenus(); }
    }
}
