/*
 * Falling snow over a match. The current map style's Recipe.Snow is the number of flakes (0 for
 * none); they fall only where PlatformStyles.SnowAllowedHere says snow may (a scanned screen that
 * is no moon stage) and not on the menus. Once a frame, before the cameras cull, the flakes are
 * made or dropped to match, fall across the camera's view and come back in at the top; they go
 * when the style or the screen changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplCosmetics
{
    internal static class SnowFall
    {
        private const float FallSpeed = 1.2f, Drift = 0.35f, FlakeSize = 0.08f;
        private static readonly List<Transform> flakes = new List<Transform>();
        private static Sprite flakeSprite;
        private static int lastFrame = -1, scene = -1;

        internal static void Init() => Camera.onPreCull += OnPreCull;

        /// <summary>The flakes falling now, for a host or test to read.</summary>
        internal static IReadOnlyList<Transform> Flakes => flakes;

        private static void OnPreCull(Camera camera)
        {
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            int now = SceneManager.GetActiveScene().handle;
            int wanted = PlatformStyles.SnowAllowedHere && !GameSession.inMenus && PlatformStyles.Current.Recipe != null
                ? PlatformStyles.Current.Recipe.Snow : 0;
            if (now != scene || wanted != flakes.Count) Clear();
            scene = now;

            float high = camera.orthographicSize, wide = high * Screen.width / Screen.height;
            Vector3 centre = camera.transform.position;
            while (flakes.Count < wanted)
                flakes.Add(NewFlake(new Vector3(centre.x + Random.Range(-wide, wide), centre.y + Random.Range(-high, high), 0f)));
            foreach (Transform flake in flakes)
            {
                if (flake == null) continue;
                Vector3 p = flake.localPosition;
                // Each flake sways on its own phase, taken from where it started.
                p.x += Mathf.Sin(Time.time * 2f + flake.GetInstanceID()) * Drift * Time.deltaTime;
                p.y -= FallSpeed * Time.deltaTime;
                if (p.y < centre.y - high) { p.y = centre.y + high; p.x = centre.x + Random.Range(-wide, wide); }
                flake.localPosition = p;
            }
        }

        private static Transform NewFlake(Vector3 at)
        {
            if (flakeSprite == null)
            {
                var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                var white = new Color32[16];
                for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 230);
                texture.SetPixels32(white);
                texture.Apply(false, true);
                flakeSprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f / FlakeSize);
                flakeSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            var flake = new GameObject("BoplCosmetics_Snowflake");
            flake.transform.localPosition = at;
            var renderer = flake.AddComponent<SpriteRenderer>();
            renderer.sprite = flakeSprite;
            renderer.sortingOrder = 100;
            return flake.transform;
        }

        private static void Clear()
        {
            foreach (Transform flake in flakes) if (flake != null) Object.Destroy(flake.gameObject);
            flakes.Clear();
        }
    }
}
