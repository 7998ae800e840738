/*
 * Repaints the local player's stage platforms in the chosen style and restores them when the style
 * goes back to Normal. Init binds the style setting and hooks Camera.onPreCull; from then on Frame
 * runs once per rendered frame, compares the current style's key with the one on screen, and
 * rescans the scene's sprite renderers every half second, or at once after a change. Scan swaps
 * grass platforms for pictures painted in thread-pool jobs, snow-stage blocks and the moon for
 * bundled pictures, and leaf materials for recoloured copies, and records each original in
 * swapped, moonMaterials or leaves. FinishJobs turns completed paintings into sprites on the main
 * thread, and PutBack uses the recorded originals to undo every swap. The dictionary ours tags
 * each sprite made here with the key it belongs to, which is how a scan tells its own pictures
 * from the game's.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoplCosmetics
{
    /// <summary>
    /// On-screen map styles. In style Snowy the grass platforms turn to snow, the snow stage's
    /// blocks get deep frost and the moon stages' moon becomes a winter Earth. Style FestiveLights
    /// does the same and adds a string of festive lights. The look is only on this computer:
    /// others always see the normal platforms, and nothing about the game changes.
    /// <para>
    /// The grass pictures are recognised by asset name. Each one is painted in the thread pool,
    /// off the main thread, and put back once the style changes. Snow-stage and moon pictures are
    /// swapped whole for pictures bundled with the mod, whose alpha comes from a separate outline file.
    /// </para>
    /// </summary>
    internal static class PlatformStyles
    {
        // A style is either one of BuiltIn or one from the online list. Owners == null means
        // anyone can use it. Version is a number the list assigns each time it arrives, so a
        // re-downloaded list's styles count as new and their pictures get repainted.
        internal static readonly StyleInfo Normal = new StyleInfo { Id = NormalId, Name = "Normal" };
        internal static readonly StyleInfo Snowy = new StyleInfo { Id = "Snowy", Name = "Snowy", Recipe = FestivePaint.Snowy };
        internal static readonly StyleInfo Festive = new StyleInfo { Id = "FestiveLights", Name = "Festive lights", Recipe = FestivePaint.Festive };
        /// <summary>
        /// Built-in styles never get a Version from SetListStyles, so their keys stay at version 0;
        /// Snowy's key is "Snowy#0". Normal has no Recipe, which Frame takes to mean that
        /// everything goes back.
        /// </summary>
        private static readonly StyleInfo[] BuiltIn = { Normal, Snowy, Festive };

        internal const string NormalId = "Normal";

        internal sealed class StyleInfo
        {
            public string Id;
            public string Name;
            public FestivePaint.Recipe Recipe;
            public HashSet<ulong> Owners;
            public int Version;

            /// <summary>
            /// Called with Cosmetics.LocalSteamId by Current and Choices, so an online style this
            /// player doesn't own is neither offered nor shown.
            /// </summary>
            public bool CanUse(ulong steamId)
            {
                return Owners == null || Owners.Contains(steamId);
            }
        }

        /// <summary>
        /// True when this id is one of this mod's own styles. Those can't be added or replaced
        /// from the online list.
        /// </summary>
        internal static bool IsBuiltInId(string id)
        {
            // Compared ignoring case, so a listed style with the id "snowy" still counts as the
            // built-in Snowy and is rejected.
            foreach (var s in BuiltIn)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Grass platforms, matched by sprite name. Scan only paints one when its renderer's
        /// material name also starts with PlatformMaterial.
        /// </summary>
        private static readonly HashSet<string> GrassPictures = new HashSet<string>
        {
            "LongRect", "BigRect", "MediumCapsule", "SmallCapsule", "Circle", "boulder_0001"
        };

        /// <summary>
        /// The snow stage's blocks. Their whole pictures are swapped for the deep-frost
        /// versions bundled with the mod.
        /// </summary>
        private static readonly HashSet<string> SnowStagePictures = new HashSet<string>
        {
            "snowblockLong", "SnowBlockBig", "SnowBlockCircle", "SnowBlockSmall", "IceBlock", "IceBlock_big"
        };

        /// <summary>
        /// Pictures found on the moon stages. Scan never changes them; seeing one marks the scene
        /// as a moon stage, which turns SnowAllowedHere off.
        /// </summary>
        private static readonly HashSet<string> MoonPictures = new HashSet<string>
        { "meteor1", "meteor2", "meteor3", "meteor4", "robotPlatform" };

        /// <summary>
        /// Matched against both the sprite name and its texture name in IsMoonGround, and used as
        /// the bundled file name for the winter Earth.
        /// </summary>
        private const string MoonGround = "SpaceMoon";
        /// <summary>
        /// Keys stored in ours for bundled pictures. They contain no '#', so they never equal a
        /// StyleKey.
        /// </summary>
        private const string WinterEarthKey = "winterearth";
        private const string DeepFrostKey = "deepfrost";
        /// <summary>
        /// Prefix of the material name that marks a platform renderer. Scan skips renderers with
        /// other materials unless they show leaves or the moon.
        /// </summary>
        private const string PlatformMaterial = "MovablePlatform";

        // Handle of the scene that was last scanned; -1 before any scan.
        private static int scannedScene = -1;
        // Whether the last scan found a moon stage.
        private static bool moonFound;
        // For each renderer showing the winter Earth, the material it had before. Entries are
        // only kept while the material is swapped.
        private static readonly Dictionary<int, KeyValuePair<SpriteRenderer, Material>> moonMaterials =
            new Dictionary<int, KeyValuePair<SpriteRenderer, Material>>();
        // The plain sprite material the winter Earth is drawn with.
        private static Material plainSprite;

        // The deep-frost pictures made for the snow stage's blocks, by picture name, and the
        // winter Earth. Each is made once; null means it couldn't be made.
        private static readonly Dictionary<string, Sprite> deepFrost = new Dictionary<string, Sprite>();

        /// <summary>
        /// Made at most once, from the first moon seen while a style uses it; winterEarthTried
        /// stops a failed load from being retried on every scan.
        /// </summary>
        private static Sprite winterEarth;
        private static bool winterEarthTried;
        /// <summary>
        /// The online list's styles after filtering. Empty until SetListStyles first runs, so a
        /// saved online id shows Normal until the list arrives.
        /// </summary>
        private static List<StyleInfo> listStyles = new List<StyleInfo>();

        /// <summary>
        /// Whether snowy grass is allowed on this screen. It is only allowed once the active
        /// scene has been scanned and no moon stage was found in it.
        /// </summary>
        internal static bool SnowAllowedHere =>
            scannedScene == UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle
            && !moonFound;

        /// <summary>
        /// Only the two built-in recipes dress the snow-stage blocks and the moon. An online style
        /// changes grass and leaves only, and puts the blocks and moon back when it is picked after
        /// Snowy.
        /// </summary>
        private static bool UsesDeepFrost(StyleInfo now)
        {
            return now == Snowy || now == Festive;
        }

        private static bool UsesWinterEarth(StyleInfo now)
        {
            return now == Snowy || now == Festive;
        }

        /// <summary>
        /// Null until Init binds it. While it is null, Pick does nothing and CurrentId reads
        /// Normal.
        /// </summary>
        private static ConfigEntry<string> style;

        /// <summary>Id of the style in use, as saved in the config; Normal before Init.</summary>
        internal static string CurrentId => style != null ? style.Value : NormalId;

        /// <summary>The style in use. This is the built-in style when its id is saved; otherwise
        /// the online list's style with that id, when this player may use it; otherwise Normal.
        /// Unknown ids fall back to Normal without saving over them.</summary>
        internal static StyleInfo Current
        {
            get
            {
                string id = CurrentId;
                // Built-ins are matched first and ignoring case, so a saved "snowy" picks Snowy.
                foreach (var s in BuiltIn)
                    if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
                // An online id that isn't in the list yet, or isn't owned by this player, shows
                // Normal but stays saved, so the style comes back once the list has it and the
                // player may use it.
                StyleInfo remote = Find(listStyles, id);
                if (remote != null && remote.CanUse(Cosmetics.LocalSteamId)) return remote;
                return Normal;
            }
        }

        /// <summary>
        /// Saves the picked style's id. Picking the style already saved, in any letter case,
        /// changes and logs nothing; otherwise the next Frame sees the new key and restyles.
        /// </summary>
        internal static void Pick(StyleInfo picked)
        {
            if (style == null || picked == null) return;
            if (string.Equals(style.Value, picked.Id, StringComparison.OrdinalIgnoreCase)) return;
            style.Value = picked.Id;
            Plugin.Log?.LogInfo("Map style: " + picked.Name + ".");
        }

        /// <summary>
        /// Nothing in this class runs on its own until this subscribes OnPreCull.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            style = config.Bind("Platforms", "Style", NormalId,
                "Map style, on your screen only: " + NormalId + ", Snowy (the grass platforms turn to "
                + "snow with icy stones, and their little grass leaves to snow; the snow stage's "
                + "blocks get deep frost, and the moon stages' moon becomes a winter Earth at night "
                + "with an aurora), FestiveLights (Snowy with a string of coloured lights along the "
                + "top), or a style of yours from the online list (its id). Easiest to change "
                + "in the lobby: the MAP STYLE button at the bottom (or M). Other players still see the "
                + "normal platforms, and the game plays the same.");

            // Old FestiveLights setting: true meant "Normal" became the festive style.
            var festiveSetting = new ConfigDefinition("Platforms", "FestiveLights");
            // The old setting only moves the player to Festive while the style is still the
            // default Normal; a style chosen since then wins.
            bool wasFestive = config.Bind(festiveSetting, false).Value
                              && string.Equals(style.Value, NormalId, StringComparison.OrdinalIgnoreCase);
            if (wasFestive)
            {
                style.Value = Festive.Id;
                Plugin.Log?.LogInfo("Map style: Festive lights (from the old FestiveLights setting).");
            }
            // The old entry is dropped before saving, after its value has been read above.
            config.Remove(festiveSetting);

            config.Save();
            // onPreCull fires for every camera; OnPreCull itself limits the work to once per
            // frame.
            Camera.onPreCull += OnPreCull;
        }

        /// <summary>
        /// Sets the styles the online list offers. It is called each time the list arrives.
        /// Missing styles, ids of this mod's own styles and duplicate ids are left out, and the
        /// first one listed wins. Each kept style gets a version number.
        /// </summary>
        internal static void SetListStyles(List<StyleInfo> styles)
        {
            // Each arrival raises the version, starting at 1 for the first list. A style "gold"
            // gets key "gold#1", then "gold#2" after a re-download, so Frame sees a new key and
            // repaints its grass and leaves.
            listVersion++;
            var kept = new List<StyleInfo>();
            foreach (var s in styles)
            {
                if (s == null || IsBuiltInId(s.Id) || Find(kept, s.Id) != null) continue;
                // The version is written into the passed-in style objects themselves.
                s.Version = listVersion;
                kept.Add(s);
            }
            listStyles = kept;
        }

        /// <summary>The styles a new pick offers: the built-in ones, then the online list's ones this
        /// player may use.</summary>
        internal static List<StyleInfo> Choices()
        {
            // A new list on each call, so callers may change it without touching BuiltIn or
            // listStyles.
            var all = new List<StyleInfo>(BuiltIn);
            ulong steamId = Cosmetics.LocalSteamId;
            foreach (var s in listStyles)
                if (s.CanUse(steamId)) all.Add(s);
            return all;
        }

        /// <summary>
        /// Compared ignoring case; the first match wins, and null is returned when none matches.
        /// </summary>
        private static StyleInfo Find(List<StyleInfo> styles, string id)
        {
            foreach (var s in styles)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        private static int listVersion;

        /// <summary>The key of the style the styled pictures on screen belong to. It combines the
        /// style's id and version, so a style from a re-downloaded list counts as new even when
        /// its id stays the same.</summary>
        private static string StyleKey(StyleInfo s)
        {
            // The built-in Snowy gives "Snowy#0". This is the prefix of its painted keys and the
            // value MakeSprite stores in ours.
            return s.Id + "#" + s.Version;
        }

        /// <summary>
        /// Starts as plain "Normal", which no StyleKey equals, so the first frame always takes the
        /// change branch in Frame; for Normal that is a PutBack with nothing recorded.
        /// </summary>
        private static string shownKey = NormalId;
        // Time.frameCount of the last frame's update (OnPreCull runs per camera).
        private static int lastFrame = -1;
        /// <summary>
        /// Uses unscaled time, so scans go on while the game is paused or slowed; 0 forces a scan
        /// on the next frame.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Only the first exception is logged; Frame is still tried on later frames.
        /// </summary>
        private static bool failed;
        // Logged once when a grass picture can't be read from its renderer.
        private static bool warnedRead;

        private static void OnPreCull(Camera camera)
        {
            // Several cameras can render in one frame; only the first of them runs Frame.
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            try { Frame(); }
            catch (Exception e)
            {
                if (!failed) { failed = true; Plugin.Log?.LogError("Map style failed: " + e); }
            }
        }

        private static void Frame()
        {
            StyleInfo now = Current;
            string key = StyleKey(now);
            // A different style, or a newer version of the same online style.
            if (key != shownKey)
            {
                shownKey = key;
                if (now.Recipe == null) PutBack(); // Normal: only put styled sprites back
                else nextScan = 0f; // scan at once
            }
            // Under Normal nothing is scanned, finished or painted. Jobs still running stay in
            // jobs and are collected once a styled style is picked again.
            if (now.Recipe == null) return;

            // Finished paintings become sprites before the scan, so a scan in this frame can
            // already use them.
            FinishJobs();
            int sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (sceneHandle != scannedScene) nextScan = 0f; // the snow rule depends on the scene
            if (Time.unscaledTime >= nextScan)
            {
                // Set before scanning, so an exception in Scan still waits half a second before
                // the next try.
                nextScan = Time.unscaledTime + 0.5f;
                Scan(now, key);
                // Set only after a full scan. SnowAllowedHere is false in the gap between a scene
                // change and its first scan.
                scannedScene = sceneHandle;
            }
        }

        /// <summary>
        /// Goes over the scene's sprite renderers. It colours leaf materials, dresses the moon,
        /// and swaps the snow stage's and the grass platforms' pictures for styled ones, keeping
        /// the originals.
        /// </summary>
        private static void Scan(StyleInfo now, string key)
        {
            bool deepFrostNow = UsesDeepFrost(now);
            // Stored into moonFound only at the end, so the result reflects the whole scene.
            bool moonHere = false;
            // Inactive objects are skipped, so platforms enabled later are picked up by a later
            // scan.
            foreach (var renderer in Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                Material mat = renderer.sharedMaterial;
                if (mat == null) continue;
                int id = renderer.GetInstanceID();
                string matName = mat.name;
                // Leaves are recognised by our own copies as well as by the game's name, so a
                // renderer already recoloured for another style is recoloured again.
                if (ourLeafMaterials.Contains(mat) || matName.StartsWith(LeavesMaterial, StringComparison.Ordinal))
                {
                    ColourLeaves(renderer, mat, now, key, id);
                    continue;
                }
                Sprite sprite = renderer.sprite;
                // The moon stages' SpaceMoon.
                if (sprite != null && IsMoonGround(sprite))
                {
                    moonHere = true;
                    DressMoonGround(renderer, sprite, now, id);
                    continue;
                }
                // From here on, only platform renderers with a sprite are handled.
                if (sprite == null || !matName.StartsWith(PlatformMaterial, StringComparison.Ordinal)) continue;

                // If the picture is already one of ours, keep it while it is still wanted;
                // otherwise go on with the original picture.
                if (ours.TryGetValue(sprite, out string oursKey))
                {
                    // Already showing this style's picture.
                    if (oursKey == key) continue;
                    // Deep-frost blocks serve both Snowy and Festive, so switching between them
                    // keeps the blocks as they are.
                    if (oursKey == DeepFrostKey && deepFrostNow) continue;
                    KeyValuePair<SpriteRenderer, Sprite> original;
                    // Without a recorded original there is nothing to restyle from, so the
                    // renderer is left alone.
                    if (!swapped.TryGetValue(id, out original)) continue;
                    // The steps below work from the game's original picture, so a platform painted
                    // for one style is repainted from the original for the next, not from the
                    // styled copy.
                    sprite = original.Value;
                }

                if (MoonPictures.Contains(sprite.name))
                {
                    moonHere = true;
                    continue;
                }
                if (SnowStagePictures.Contains(sprite.name))
                {
                    // Under a style without deep frost the block gets its original picture back;
                    // its swapped entry stays.
                    if (!deepFrostNow) { if (renderer.sprite != sprite) renderer.sprite = sprite; continue; }
                    Sprite frozen = DeepFrostOf(sprite);
                    // The deep-frost picture couldn't be made, so the block keeps its current
                    // picture.
                    if (frozen == null) continue;
                    // Only the first swap records the original, so a later swap never records one
                    // of ours as the original.
                    if (!swapped.ContainsKey(id)) swapped[id] = new KeyValuePair<SpriteRenderer, Sprite>(renderer, sprite);
                    renderer.sprite = frozen;
                    continue;
                }
                if (!GrassPictures.Contains(sprite.name)) continue;

                Sprite painted = PaintOf(sprite, now, key);
                // Still being painted, or it couldn't be painted: the renderer keeps what it
                // shows, possibly the previous style's picture, until a scan after FinishJobs
                // finds the new one ready.
                if (painted == null) continue;
                if (!swapped.ContainsKey(id)) swapped[id] = new KeyValuePair<SpriteRenderer, Sprite>(renderer, sprite);
                renderer.sprite = painted;
            }
            moonFound = moonHere;
        }

        private static bool IsMoonGround(Sprite sprite)
        {
            // The third test recognises the winter Earth once it has replaced the moon, since its
            // name and texture name are not SpaceMoon.
            return sprite.name == MoonGround
                   || (sprite.texture != null && sprite.texture.name == MoonGround)
                   || (ours.TryGetValue(sprite, out string key) && key == WinterEarthKey);
        }

        /// <summary>
        /// Shows the winter Earth in place of the moon when the style uses it, drawn with the
        /// plain sprite material. Otherwise the original moon and its material are put back.
        /// </summary>
        private static void DressMoonGround(SpriteRenderer renderer, Sprite sprite, StyleInfo now, int id)
        {
            Sprite original = sprite;
            // When the renderer already shows one of ours, the original comes from swapped;
            // without such a record nothing is changed.
            if (ours.ContainsKey(sprite))
            {
                KeyValuePair<SpriteRenderer, Sprite> was;
                if (!swapped.TryGetValue(id, out was)) return;
                original = was.Value;
            }
            // Falls back to the original when the style doesn't use the winter Earth or the
            // picture couldn't be made.
            Sprite wanted = (UsesWinterEarth(now) ? WinterEarthOf(original) : null) ?? original;
            Material material = wanted != original ? PlainSprite() : null;
            // The winter Earth is only shown together with the plain material; without that
            // material the moon stays as it is.
            if (wanted != original && material == null) wanted = original;
            if (renderer.sprite != wanted)
            {
                if (!swapped.ContainsKey(id)) swapped[id] = new KeyValuePair<SpriteRenderer, Sprite>(renderer, original);
                renderer.sprite = wanted;
            }
            if (material != null)
            {
                if (renderer.sharedMaterial != material)
                {
                    // Only the material in use before the first swap is kept, so the game's own
                    // material is what goes back.
                    if (!moonMaterials.ContainsKey(id))
                        moonMaterials[id] = new KeyValuePair<SpriteRenderer, Material>(renderer, renderer.sharedMaterial);
                    renderer.sharedMaterial = material;
                }
            }
            else if (moonMaterials.TryGetValue(id, out KeyValuePair<SpriteRenderer, Material> before))
            {
                // The look no longer uses the winter Earth, so the game's material goes back and
                // its record is dropped.
                renderer.sharedMaterial = before.Value;
                moonMaterials.Remove(id);
            }
        }

        /// <summary>A material with the default sprite shader, made once; null when the shader
        /// can't be found.</summary>
        private static Material PlainSprite()
        {
            if (plainSprite == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                // When Shader.Find returns null, the shader is taken from any active sprite
                // renderer whose material uses Sprites/Default.
                if (shader == null)
                {
                    foreach (var renderer in Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        Material shared = renderer.sharedMaterial;
                        if (shared != null && shared.shader != null && shared.shader.name == "Sprites/Default")
                        {
                            shader = shared.shader;
                            break;
                        }
                    }
                }
                // A failure isn't cached, so a later call tries again.
                if (shader == null) return null;
                plainSprite = new Material(shader)
                {
                    name = "BoplCosmetics plain sprite",
                    hideFlags = HideFlags.HideAndDontSave
                };
            }
            return plainSprite;
        }

        /// <summary>The deep-frost picture for a snow-stage block, made once per picture name.</summary>
        private static Sprite DeepFrostOf(Sprite sprite)
        {
            // Failures are cached as null as well, so each block name is tried only once.
            if (deepFrost.TryGetValue(sprite.name, out Sprite cached)) return cached;
            Sprite made = BuiltInPicture(sprite, sprite.name, "deep frost", DeepFrostKey, false);
            deepFrost[sprite.name] = made;
            return made;
        }

        private static Sprite WinterEarthOf(Sprite moon)
        {
            // The first moon's sprite serves as the template; later moons share the same winter
            // Earth.
            if (!winterEarthTried) { winterEarthTried = true; winterEarth = BuiltInPicture(moon, MoonGround, "winter Earth", WinterEarthKey, true); }
            return winterEarth;
        }

        /// <summary>
        /// Turns the bundled picture <paramref name="file"/> (its pixels plus a separate outline
        /// that gives the alpha) into a sprite that takes the place of <paramref name="like"/>.
        /// Returns null, logged, when the picture doesn't fit. A picture fits when it is the
        /// owner's size times a count of 1 to 4; with <paramref name="tallerOnTop"/> a taller
        /// picture fits too.
        /// </summary>
        private static Sprite BuiltInPicture(Sprite like, string file, string what, string ourKey, bool tallerOnTop)
        {
            Sprite made = null;
            try
            {
                // Both files are needed: the JPEG carries the colours and the PNG's red channel
                // becomes the alpha.
                Texture2D pixels = LoadResource(file + ".jpg", TextureFormat.RGB24);
                Texture2D outline = LoadResource(file + "-alpha.png", TextureFormat.RGBA32);
                Rect rect = like.rect;
                int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
                // count is how many times wider the bundled picture is than the owner's rect; a
                // width that isn't an exact multiple gives 0 and fails the fit. For a 256x64
                // block, a 512x128 picture gives count 2.
                int count = pixels != null && width > 0 && pixels.width % width == 0 ? pixels.width / width : 0;
                // With tallerOnTop, a 512x160 picture also fits a 256x64 owner. The outline must
                // be exactly the size of the pixels.
                if (pixels == null || outline == null || count < 1 || count > 4
                    || (pixels.height != height * count
                        && !(tallerOnTop && pixels.height > height * count))
                    || outline.width != pixels.width || outline.height != pixels.height)
                    Plugin.Log?.LogWarning("The " + what + " picture for " + like.name + " doesn't fit it; it keeps its normal look.");
                else
                {
                    width = pixels.width; height = pixels.height; // the copies below use the full width/height
                    Color32[] colors = pixels.GetPixels32();
                    Color32[] outlineColors = outline.GetPixels32();
                    // Alpha is the outline's red value at the same index.
                    for (int i = 0; i < colors.Length; i++) colors[i].a = outlineColors[i].r;

                    var texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
                    {
                        name = "BoplCosmetics " + what + " " + like.name,
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = like.texture != null ? like.texture.filterMode : FilterMode.Bilinear,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    texture.SetPixels32(colors);
                    // Builds mipmaps and drops the CPU-side copy, so the texture can no longer be
                    // read.
                    texture.Apply(true, true);

                    // The owner's pivot in pixels is scaled by count and divided by the full size.
                    // For pivot (128, 32), count 2 and 512x128 this gives (0.5, 0.5); with 160
                    // rows y becomes 64/160 = 0.4, so the extra rows sit on top. Multiplying
                    // pixels per unit by count keeps the owner's world width.
                    made = Sprite.Create(texture, new Rect(0, 0, width, height),
                                         new Vector2(like.pivot.x * count / width, like.pivot.y * count / height),
                                         like.pixelsPerUnit * count, 0, SpriteMeshType.FullRect);
                    made.name = texture.name;
                    made.hideFlags = HideFlags.HideAndDontSave;
                    // Registered in ours so that scans recognise it as a swapped-in picture.
                    ours[made] = ourKey;
                }
                // The loaded files are destroyed once their pixels are taken, whether or not the
                // picture fit.
                if (pixels != null) Object.Destroy(pixels);
                if (outline != null) Object.Destroy(outline);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Couldn't load the " + what + " picture for " + like.name + ": " + e.Message);
            }
            return made;
        }

        private static Texture2D LoadResource(string file, TextureFormat format)
        {
            // Looked up as "BoplCosmetics.Platforms." plus the file name, e.g.
            // "BoplCosmetics.Platforms.SpaceMoon.jpg" for the winter Earth; a missing resource
            // gives null.
            using (var stream = typeof(PlatformStyles).Assembly.GetManifestResourceStream("BoplCosmetics.Platforms." + file))
            {
                if (stream == null) return null;
                var bytes = new byte[(int)stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // LoadImage replaces the 2x2 size with the image's own size; markNonReadable false
                // keeps the pixels readable for GetPixels32.
                var texture = new Texture2D(2, 2, format, false) { hideFlags = HideFlags.HideAndDontSave };
                return ImageConversion.LoadImage(texture, bytes, markNonReadable: false) ? texture : null;
            }
        }

        /// <summary>Puts back every picture and material the styles swapped.</summary>
        private static void PutBack()
        {
            // A sprite is only put back while the renderer still shows one of ours, so a picture
            // the game has changed since is left alone; destroyed renderers compare equal to null
            // and are skipped.
            foreach (var original in swapped.Values)
                if (original.Key != null && original.Key.sprite != null && ours.ContainsKey(original.Key.sprite))
                    original.Key.sprite = original.Value;
            swapped.Clear();
            // Moon materials likewise go back only while the plain material is still in place.
            foreach (var original in moonMaterials.Values)
                if (original.Key != null && original.Key.sharedMaterial == plainSprite)
                    original.Key.sharedMaterial = original.Value;
            moonMaterials.Clear();
            foreach (var original in leaves.Values)
                if (original.Key != null && ourLeafMaterials.Contains(original.Key.sharedMaterial))
                    original.Key.sharedMaterial = original.Value;
            // The sprites and materials already made stay cached in ours, painted, leafMaterials
            // and deepFrost, so picking a style again reuses them.
            leaves.Clear();
        }

        /// <summary>
        /// The picture each renderer showed before the swap. Entries are only kept while the
        /// picture is swapped, and the keys are renderer instance IDs.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<SpriteRenderer, Sprite>> swapped =
            new Dictionary<int, KeyValuePair<SpriteRenderer, Sprite>>();

        /// <summary>
        /// The pictures already made, keyed "<style>/<picture>/<width>x<height>". A null sprite
        /// means the picture couldn't be made and isn't tried again. The style part is the
        /// style's full key (id plus version).
        /// </summary>
        private static readonly Dictionary<string, Sprite> painted = new Dictionary<string, Sprite>();

        /// <summary>
        /// The pictures being painted in the thread pool, by key.
        /// </summary>
        private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Reused by FinishJobs to hold the keys of done jobs, because jobs can't be changed while
        /// it is being enumerated.
        /// </summary>
        private static readonly List<string> finished = new List<string>();

        /// <summary>
        /// A picture being painted on a background thread: what went in, and the painted pixels
        /// (null means it couldn't be done).
        /// </summary>
        private sealed class Job
        {
            public string Key;
            /// <summary>
            /// The sprite's readable pixels, Width by Height.
            /// </summary>
            public Color32[] Pixels;
            public int Width, Height;
            /// <summary>
            /// Size of the texture the sprite lives in and where the readable area sits inside it;
            /// MakeSprite rebuilds a texture of this size.
            /// </summary>
            public int FullWidth, FullHeight, OffsetX, OffsetY;
            /// <summary>
            /// Normalised against the full size, as Sprite.Create expects.
            /// </summary>
            public Vector2 Pivot;
            public float PixelsPerUnit;
            public FilterMode Filter;
            /// <summary>
            /// Written by the worker before Done.
            /// </summary>
            public Color32[] Result;
            /// <summary>
            /// Volatile, so once the main thread sees Done true it also sees the Result written
            /// before it.
            /// </summary>
            public volatile bool Done;
        }

        /// <summary>
        /// Collects the paintings that are done and makes their sprites. Failed paintings are
        /// logged and not tried again.
        /// </summary>
        private static void FinishJobs()
        {
            finished.Clear();
            foreach (var pair in jobs)
                if (pair.Value.Done) finished.Add(pair.Key);
            foreach (string id in finished)
            {
                Job job = jobs[id];
                jobs.Remove(id);
                // A failure is stored as null in painted, so PaintOf returns null for that key
                // from then on without starting another job.
                painted[id] = job.Result != null ? MakeSprite(job) : null;
                if (job.Result == null)
                    Plugin.Log?.LogWarning("Couldn't paint the platform picture " + id + "; it keeps its normal look.");
                nextScan = 0f; // pick it up on the next frame
            }
        }

        /// <summary>
        /// Turns a finished painting into a sprite. The painted rect is placed inside a texture
        /// of the full size, with the original pivot, pixels per unit and filter. The sprite is
        /// recorded as ours under its style key.
        /// </summary>
        private static Sprite MakeSprite(Job job)
        {
            var full = new Color32[job.FullWidth * job.FullHeight]; // transparent everywhere the rect's texture wasn't
            // Row r of the result goes to row r + OffsetY, starting at column OffsetX. For a
            // 300x100 result at offset (6, 4) in a 312x108 texture, row 0 starts at index 4*312+6
            // = 1254.
            for (int row = 0; row < job.Height; row++)
                Array.Copy(job.Result, row * job.Width, full,
                           (row + job.OffsetY) * job.FullWidth + job.OffsetX, job.Width);
            var texture = new Texture2D(job.FullWidth, job.FullHeight, TextureFormat.RGBA32, true)
            {
                name = "BoplCosmetics " + job.Key,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = job.Filter,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(full);
            texture.Apply(true, true); // with mipmaps; no longer readable

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, job.FullWidth, job.FullHeight),
                                          job.Pivot, job.PixelsPerUnit, 0, SpriteMeshType.FullRect);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            // The part before the first '/' is the style key: "Snowy#0/LongRect/512x128" gives
            // "Snowy#0", which Scan compares with the current key.
            ours[sprite] = job.Key.Substring(0, job.Key.IndexOf('/'));
            return sprite;
        }

        /// <summary>
        /// The material that renders the grass platforms' leaves.
        /// </summary>
        private const string LeavesMaterial = "PlatformLeaves1";

        /// <summary>
        /// The original leaf material of each renderer. Entries are only kept while the leaves
        /// are recoloured, and the keys are renderer instance IDs.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<SpriteRenderer, Material>> leaves =
            new Dictionary<int, KeyValuePair<SpriteRenderer, Material>>();
        /// <summary>
        /// One recoloured copy per style key, shared by all leaf renderers.
        /// </summary>
        private static readonly Dictionary<string, Material> leafMaterials = new Dictionary<string, Material>();
        /// <summary>
        /// Lets Scan and PutBack recognise the copies whatever their names.
        /// </summary>
        private static readonly HashSet<Material> ourLeafMaterials = new HashSet<Material>();

        /// <summary>
        /// The sprites the mod has made, each with the key it belongs to: the style key of the
        /// style that painted it, or the deep-frost or winter-Earth key.
        /// </summary>
        private static readonly Dictionary<Sprite, string> ours = new Dictionary<Sprite, string>();

        // Grass pictures narrower than this get no string of lights.
        private const int LightsMinWidth = 400;

        /// <summary>
        /// Gives the renderer's leaves the style's material. That material is a copy of the
        /// original, with its shadow colour taken from the style's grass colours, made once per
        /// style key. The original material is kept so it can be put back.
        /// </summary>
        private static void ColourLeaves(SpriteRenderer renderer, Material material, StyleInfo style, string styleKey, int id)
        {
            if (!leafMaterials.TryGetValue(styleKey, out Material dressed))
            {
                // The copy is made from the game's material: when the renderer already wears one
                // of our copies, the original saved in leaves is used instead.
                Material made = new Material(ourLeafMaterials.Contains(material) && leaves.TryGetValue(id, out var was)
                    ? was.Value : material);
                made.name = LeavesMaterial + " (" + style.Id + ")";
                made.hideFlags = HideFlags.HideAndDontSave;
                dressed = made;
                // Materials without _ShadowColor are copied unchanged.
                if (dressed.HasProperty("_ShadowColor"))
                {
                    FestivePaint.Recipe recipe = style.Recipe;
                    // A colour 85% of the way from GrassDark to GrassLight.
                    dressed.SetColor("_ShadowColor", Color.Lerp(recipe.GrassDark, recipe.GrassLight, 0.85f));
                }
                leafMaterials[styleKey] = dressed;
                ourLeafMaterials.Add(dressed);
            }
            // Already recoloured for this style.
            if (material == dressed) return;
            // The first recolour records the game's material; later ones keep that record.
            if (!leaves.ContainsKey(id)) leaves[id] = new KeyValuePair<SpriteRenderer, Material>(renderer, material);
            renderer.sharedMaterial = dressed;
        }

        /// <summary>
        /// The painted picture for this style, picture and size. Painting starts in the thread
        /// pool the first time it is asked for; until it is done, this returns null.
        /// </summary>
        private static Sprite PaintOf(Sprite sprite, StyleInfo style, string styleKey)
        {
            Rect rect = sprite.rect;
            // For example "Snowy#0/LongRect/512x128": style key, picture name and rounded rect
            // size.
            string key = styleKey + "/" + sprite.name + "/" + Mathf.RoundToInt(rect.width).ToString() + "x" + Mathf.RoundToInt(rect.height).ToString();
            if (painted.TryGetValue(key, out Sprite ready)) return ready;
            // A job for this key is still running; the caller keeps the current picture meanwhile.
            if (jobs.ContainsKey(key)) return null;

            // Reading happens here on the main thread; the worker only touches the array it is
            // handed.
            if (!SpritePixels.TryRead(sprite, out Color32[] pixels, out int texWidth, out int texHeight))
            {
                painted[key] = null; // not readable - not tried again
                if (!warnedRead)
                {
                    warnedRead = true;
                    Plugin.Log?.LogWarning("Couldn't read the platform picture " + sprite.name + "; it keeps its normal look.");
                }
                return null;
            }
            // The texture built later is at least as large as both the readable area and the
            // sprite rect.
            int fullWidth = Mathf.Max(texWidth, Mathf.RoundToInt(rect.width)), fullHeight = Mathf.Max(texHeight, Mathf.RoundToInt(rect.height));
            var offset = sprite.textureRectOffset; // where the rect lies inside its full texture
            // The offsets are clamped so the readable area always fits in the full texture: with
            // fullWidth 312 and texWidth 300, an x offset of 20 becomes 12.
            var job = new Job
            {
                Key = key, Pixels = pixels, Width = texWidth, Height = texHeight,
                FullWidth = fullWidth, FullHeight = fullHeight,
                OffsetX = Mathf.Clamp(Mathf.RoundToInt(offset.x), 0, fullWidth - texWidth),
                OffsetY = Mathf.Clamp(Mathf.RoundToInt(offset.y), 0, fullHeight - texHeight),
                Pivot = new Vector2(sprite.pivot.x / fullWidth, sprite.pivot.y / fullHeight),
                PixelsPerUnit = sprite.pixelsPerUnit, Filter = sprite.texture != null ? sprite.texture.filterMode : FilterMode.Bilinear
            };
            // Registered before queueing, so a later scan never starts a second job for the same
            // key.
            jobs[key] = job;
            int seed = 0;
            // The seed depends only on the picture name, so the same platform gets the same
            // pattern in every session; overflow wraps, because the arithmetic is unchecked.
            foreach (char c in sprite.name) seed = seed * 31 + c;
            // Recipe and lights are read into locals here, so the worker doesn't touch the style.
            FestivePaint.Recipe recipe = style.Recipe;
            // Measured on the readable width.
            bool lights = texWidth >= LightsMinWidth;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { job.Result = FestivePaint.PaintRecipe(job.Pixels, job.Width, job.Height, recipe, lights, seed); }
                catch (Exception) { job.Result = null; }
                // Set last, after Result has been written.
                job.Done = true;
            });
            return null;
        }
    }
}
