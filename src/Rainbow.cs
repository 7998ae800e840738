/*
 * Draws players in extra colours: once a frame, before the first camera culls, Frame uploads
 * finished background paints, rereads every half second which player material wears which colour,
 * gives each active renderer or Image drawn with such a material a hidden child overlay, and fills
 * it with a painted copy of its picture or with the source's sprite through an add-on material.
 * Copies are cached per colour, part and picture, failures included. At most one is painted on the
 * spot a frame; the rest run on thread-pool threads and are uploaded here, at most UploadsPerFrame
 * a frame. Lobby Images go through BeginLobbyFrame, ShowOnImage, then EndLobbyFrame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoplCosmetics
{
    /// <summary>
    /// Draws players in colours the game can't hold in its own materials: every sprite renderer and Image drawn with a
    /// player's material gets an overlay, filled with a painted copy of its picture (or an add-on material for list colours).
    /// </summary>
    internal static class Rainbow
    {
        /// <summary>Whether a failed paint was already reported.</summary>
        private static bool warnedPaint;

        /// <summary>
        /// Painted copies, keyed first by paint key (the colour, plus /Part for parts other than
        /// the body) and then by picture key. A null value records a picture that couldn't be
        /// painted in that colour, so it isn't tried again unless ForgetListPaint drops the whole
        /// paint key.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Sprite>> painted = new Dictionary<string, Dictionary<string, Sprite>>();

        /// <summary>Where a part rides in a paint's key: “rainbow/Trail”.</summary>
        private const char PartSeparator = '/';

        /// <summary>Where a colour's animation frame rides in its name: “norway@1”.</summary>
        internal const char FrameSeparator = '@';

        /// <summary>How many background paints are collected, or kept running, per frame.</summary>
        private const int UploadsPerFrame = 2;

        /// <summary>The pictures that are only ever painted in the background, never on the spot.</summary>
        private static readonly string[] BoardPictures = { "MidSelectCharacters", "DrawWinners", "Celebration" };

        /// <summary>The mouth's colour, whichever the clothes.</summary>
        private static readonly Color Mouth = new Color(0.82f, 0.44f, 0.46f);

        /// <summary>The arrow and the bow are never painted darker than this.</summary>
        internal const float ArrowMinBrightness = 0.38f;

        /// <summary>
        /// The frame in which Painted last painted a picture on the spot; a second request in the
        /// same frame goes to the background instead, so at most one synchronous paint happens per
        /// frame.
        /// </summary>
        private static int syncFrame = -1;

        /// <summary>How much bigger than the trail blob its paint is drawn, so it covers the blob's outer ring.</summary>
        internal const float TrailOverlap = 1.06f;

        /// <summary>The step by which an arrow colour is lightened.</summary>
        internal const float ArrowNudge = 0.01f;

        /// <summary>The trail blob's GameObject tag.</summary>
        private const string TrailBlobTag = "SlimeTrailBlob";

        /// <summary>When the player colours are next looked at: twice a second.</summary>
        private static float nextColorCheck;

        /// <summary>Whether a failed frame was already reported.</summary>
        private static bool failed;

        /// <summary>
        /// The frame Frame last ran in: onPreCull fires once per camera, and this keeps the work to
        /// the first camera of each frame.
        /// </summary>
        private static int lastFrame = -1;

        /// <summary>
        /// The scene handle and the sorted, comma-joined colours in play that the prewarm timer was
        /// last set for; a change to either restarts the timer and empties the prewarm queue.
        /// </summary>
        private static int prewarmScene = -1;
        private static string prewarmColors = "";

        /// <summary>What Unity appends to the name of a material's copy.</summary>
        private const string CopyMark = " (Instance)";

        /// <summary>Each player's material, with the colour that player wears.</summary>
        private static readonly List<KeyValuePair<Material, string>> colors = new List<KeyValuePair<Material, string>>();

        /// <summary>Before this, a new scene or a new set of colours isn't prewarmed: see Prewarm.</summary>
        private static float prewarmAt;

        /// <summary>Which material is which player's colour, so the names don't have to be compared again for every renderer.</summary>
        private static readonly Dictionary<int, string> materialMatches = new Dictionary<int, string>();

        /// <summary>Each player's renderer with its overlay.</summary>
        private static readonly Dictionary<int, RendererPaint> rendererPaints = new Dictionary<int, RendererPaint>();

        /// <summary>Each player's Image with its overlay.</summary>
        private static readonly Dictionary<int, ScannedImagePaint> scannedImagePaints = new Dictionary<int, ScannedImagePaint>();

        /// <summary>The lobby's Images with their overlays.</summary>
        private static readonly Dictionary<int, ImagePaint> imagePaints = new Dictionary<int, ImagePaint>();

        /// <summary>The paint jobs on their way, keyed by the paint and the picture.</summary>
        private static readonly Dictionary<string, PaintJob> jobs = new Dictionary<string, PaintJob>();

        /// <summary>The overlays made here: they are never scanned for.</summary>
        private static readonly HashSet<int> ours = new HashSet<int>();

        /// <summary>The jobs collected this frame.</summary>
        private static readonly List<string> doneJobs = new List<string>();

        /// <summary>Which players were already named, this round.</summary>
        private static readonly HashSet<int> logged = new HashSet<int>();

        /// <summary>The entries whose source or overlay is gone.</summary>
        private static readonly List<int> dead = new List<int>();

        /// <summary>
        /// Sprites whose pixels weren't kept when a background paint was asked for, each with the
        /// colour and part to paint; ReadAndShare hands at most one a frame to SpritePixels.Kept
        /// and starts its job.
        /// </summary>
        private static readonly Queue<KeyValuePair<Sprite, KeyValuePair<string, Part>>> toRead = new Queue<KeyValuePair<Sprite, KeyValuePair<string, Part>>>();
        /// <summary>
        /// The keys (paint key, newline, picture key) of the entries in toRead, so the same picture
        /// isn't queued twice for the same paint.
        /// </summary>
        private static readonly HashSet<string> waiting = new HashSet<string>();
        /// <summary>
        /// Pictures already painted in one colour, each with another colour in play to paint them
        /// in next; ReadAndShare starts one while fewer than UploadsPerFrame jobs are running.
        /// </summary>
        private static readonly Queue<KeyValuePair<SpritePixels.Picture, KeyValuePair<string, Part>>> shared = new Queue<KeyValuePair<SpritePixels.Picture, KeyValuePair<string, Part>>>();
        /// <summary>
        /// Board pictures paired with each colour in play, filled by Prewarm once its timer runs
        /// out and drained one job a frame.
        /// </summary>
        private static readonly Queue<KeyValuePair<Sprite, string>> prewarm = new Queue<KeyValuePair<Sprite, string>>();

        /// <summary>
        /// Which piece of a player a picture is. It picks the paint key, and in Paint what is laid
        /// on the green: the pattern for Body, one flat colour for Trail and Arrow, and for Bow the
        /// pattern with its loaded arrow in the lightened arrow colour.
        /// </summary>
        internal enum Part { Body, Trail, Arrow, Bow }

        /// <summary>The colours worn by the players now.</summary>
        private static readonly List<string> inPlay = new List<string>();

        /// <summary>Each colour's most common colour, by name and frame.</summary>
        private static readonly Dictionary<string, Color> mainColors = new Dictionary<string, Color>();

        /// <summary>Each colour's most common colour along its picture's first row, by name and frame.</summary>
        private static readonly Dictionary<string, Color> bottomColors = new Dictionary<string, Color>();

        /// <summary>Where each picture's clothes are, as a fraction of its texture.</summary>
        private static readonly Dictionary<string, Vector4?> bodies = new Dictionary<string, Vector4?>();

        /// <summary>
        /// The frame in which BodyOf last read a picture SpritePixels didn't know yet; it limits
        /// such reads to one a frame.
        /// </summary>
        private static int bodyReadFrame = -1;

        /// <summary>The pictures that lie left.</summary>
        internal static readonly HashSet<string> LyingLeftPictures = new HashSet<string>(new[] { "DrawWinners_1" });

        /// <summary>The flag's colours.</summary>
        private static readonly Color FlagRed = new Color(0.84f, 0.16f, 0.22f);
        private static readonly Color FlagWhite = new Color(0.97f, 0.97f, 0.97f);
        private static readonly Color FlagBlue = new Color(0.06f, 0.2f, 0.5f);

        /// <summary>A lobby Image's overlay, and whether it was shown this frame.</summary>
        private sealed class ImagePaint
        {
            /// <summary>
            /// The overlay Image, a child of the lobby Image whose instance id keys this entry.
            /// </summary>
            public Image Paint;
            /// <summary>
            /// Set by ShowOnImage and cleared by BeginLobbyFrame; EndLobbyFrame hides the overlay
            /// while it is still false.
            /// </summary>
            public bool Used;
        }

        /// <summary>A player's renderer and its overlay.</summary>
        private sealed class RendererPaint
        {
            /// <summary>
            /// The game's renderer drawn with a player's material; once it is destroyed,
            /// SyncRenderers drops the entry and destroys its overlay.
            /// </summary>
            public SpriteRenderer Source;
            /// <summary>
            /// The child renderer made by NewOverlay; SyncRenderers makes a new one if it is
            /// destroyed while the source lives.
            /// </summary>
            public SpriteRenderer Paint;
            /// <summary>
            /// Worked out once by PartOf when the entry is made, from the source's tag and
            /// components.
            /// </summary>
            public Part Part;

            /// <summary>True while <see cref="Paint"/> is drawn with an add-on material, which has to be released when it stops.</summary>
            public bool AddOn;
        }

        /// <summary>
        /// A game Image drawn with a player's material, found by Scan, with the overlay made for it
        /// there; SyncImages keeps the two in step every frame.
        /// </summary>
        private sealed class ScannedImagePaint
        {
            public Image Source;
            public Image Paint;
        }

        /// <summary>A background thread's paint, collected on the main thread once it is done.</summary>
        private sealed class PaintJob
        {
            /// <summary>
            /// The paint key the result is filed under in painted.
            /// </summary>
            public string Key;
            /// <summary>
            /// The picture whose pixels are painted and whose rect, offset and pivot the finished
            /// sprite copies.
            /// </summary>
            public SpritePixels.Picture Pic;
            /// <summary>
            /// The full colour name, frame included, as passed to Paint and put in the texture's
            /// name.
            /// </summary>
            public string Color;
            public Part Part;
            /// <summary>
            /// Written by the worker thread before Done is set; null when Paint returned nothing or
            /// threw.
            /// </summary>
            public Color32[] Result;
            /// <summary>
            /// Volatile, so once FinishPaintJobs on the main thread sees it true, the Result
            /// written before it on the worker is visible too.
            /// </summary>
            public volatile bool Done;
        }

        /// <summary>
        /// True when the name starts with any of BoardPictures, compared ordinally and so
        /// case-sensitively; a null name gives false. These pictures are never painted on the spot,
        /// and they are the ones Prewarm paints ahead.
        /// </summary>
        internal static bool IsBoardPicture(string name)
        {
            foreach (string board in BoardPictures)
                if (name != null && name.StartsWith(board, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>The painted copy of <paramref name="sprite"/> in <paramref name="color"/>, or <c>null</c> while there is none.</summary>
        internal static Sprite PaintOf(Sprite sprite, string color, Part part = Part.Body)
        {
            // A null sprite or colour has nothing to paint, and players in "normal" get no
            // overlay.
            if (sprite == null || color == null || color == Cosmetics.NormalColor) return null;
            // The rainbow has no part paints: every part of a rainbow player shares the body's
            // copies, and Paint forces the body too.
            if (color == Cosmetics.RainbowColor) part = Part.Body;
            return Painted(sprite, FrameOf(color, part), part);
        }

        /// <summary>
        /// Looks the copy up in the cache. On a miss, a later animation frame shows its first frame
        /// while it is painted in the background; a board picture, or any picture after this
        /// frame's one on-the-spot paint, is sent to the background and gives null meanwhile;
        /// anything else is painted now and cached, null included when it fails.
        /// </summary>
        private static Sprite Painted(Sprite sprite, string color, Part part)
        {
            Dictionary<string, Sprite> copies = CopiesOf(PaintKey(color, part));
            string pictureKey = SpritePixels.KeyOf(sprite);
            Sprite copy;
            if (copies.TryGetValue(pictureKey, out copy)) return copy;
            int at = color.IndexOf(FrameSeparator);
            // A board picture in a later frame is never painted in that frame: it shows the first
            // frame's paint, which Prewarm paints ahead.
            if (at > 0 && IsBoardPicture(sprite.name)) return Painted(sprite, color.Substring(0, at), part);
            if (at > 0)
            {
                // A later frame is painted in the background; the first frame stands in meanwhile.
                PaintLater(sprite, color, part);
                // The name before the first FrameSeparator holds no separator, so this recursion
                // goes one level only: "name@2" falls back to "name".
                return Painted(sprite, color.Substring(0, at), part);
            }
            // One picture a frame is painted on the spot; the rest wait for a background thread.
            if (IsBoardPicture(sprite.name) || syncFrame == Time.frameCount)
            {
                PaintLater(sprite, color, part);
                return null;
            }
            // The frame's one synchronous paint is claimed before trying, so a failing paint still
            // uses it up.
            syncFrame = Time.frameCount;
            SpritePixels.Picture pic = SpritePixels.Kept(sprite);
            Sprite made = null;
            // Any exception leaves made null, which is cached below like any other failure, so the
            // picture isn't tried again on later frames; only the first failure is logged.
            try { made = pic != null ? Make(pic, color, part) : null; }
            catch (Exception e)
            {
                if (!warnedPaint)
                {
                    warnedPaint = true;
                    Plugin.Log?.LogWarning("Couldn't paint " + sprite.name + " " + Cosmetics.ColorName(color) + ": " + e.Message);
                }
            }
            if (pic == null && !warnedPaint)
            {
                warnedPaint = true;
                Plugin.Log?.LogWarning("Couldn't read " + sprite.name + " to paint it; that picture keeps its normal colour.");
            }
            // Cached whether or not it worked, so a failed picture costs one try.
            copies[pictureKey] = made;
            if (made != null) Preload.Remember(pic, part);
            // Once this colour's copy is settled, the same picture is queued for every other
            // colour in play.
            ShareWithOtherColors(pic, color, part);
            return made;
        }

        /// <summary>Starts <paramref name="color"/>'s paint of <paramref name="pic"/> in the background.</summary>
        internal static void PaintAhead(SpritePixels.Picture pic, string color, Part part)
        {
            // Does nothing when the copy is cached, null included, when a job for it is running,
            // or when the colour can't be painted.
            StartPaintJob(pic, color, part);
        }

        /// <summary>How many paints are running in the background.</summary>
        internal static int BackgroundPaints { get { return jobs.Count; } }

        /// <summary>Whether a paint of the picture is done or on its way.</summary>
        internal static bool HasPaint(string pictureKey, string color, Part part)
        {
            // The same key StartPaintJob files a running job under: paint key, newline, picture
            // key.
            string key = PaintKey(color, part);
            return CopiesOf(key).ContainsKey(pictureKey) || jobs.ContainsKey(key + "\n" + pictureKey);
        }

        /// <summary>
        /// Body paints go under the bare colour and other parts under colour/Part, such as
        /// "rainbow/Trail". A frame number stays inside the colour, so a list colour's bow in frame
        /// 1 is "name@1/Bow".
        /// </summary>
        private static string PaintKey(string color, Part part)
        {
            return part == Part.Body ? color : color + PartSeparator + part;
        }

        /// <summary>
        /// Gets or creates the picture cache for a paint key, so it never returns null; a key that
        /// is only looked at is left with an empty dictionary.
        /// </summary>
        private static Dictionary<string, Sprite> CopiesOf(string key)
        {
            Dictionary<string, Sprite> copies;
            if (!painted.TryGetValue(key, out copies)) painted[key] = copies = new Dictionary<string, Sprite>();
            return copies;
        }

        /// <summary>
        /// The frame of <paramref name="color"/> to paint <paramref name="part"/> with: the body's and the bow's carry a frame number
        /// after the colour, glued on with <see cref="FrameSeparator"/>, unless it is the first; the arrow's and the trail's aren't animated.
        /// </summary>
        internal static string FrameOf(string color, Part part)
        {
            if (part == Part.Body || part == Part.Bow)
            {
                Cosmetics.ListColor named = Cosmetics.FindColor(color);
                int frames = named == null ? 1 : named.FrameCount;
                if (frames < 2) return color;
                // Unscaled time keeps the animation running while the game's time scale changes.
                // With 4 frames at 8 fps, at 2.3 s the frame is (int)18.4 % 4 = 2, giving
                // "name@2"; frame 0 keeps the bare name and so shares the cache of the unanimated
                // paint.
                int frame = (int)(Time.unscaledTime * named.Fps) % frames;
                if (frame != 0) color += FrameSeparator + frame.ToString();
            }
            return color;
        }

        /// <summary>Paints a picture in the background: straight away when its pixels are kept, else once they are read.</summary>
        private static void PaintLater(Sprite sprite, string color, Part part)
        {
            // Kept pixels go straight to a worker; other sprites are queued once per paint and
            // picture, for ReadAndShare to start later.
            if (SpritePixels.IsKept(sprite))
            {
                StartPaintJob(SpritePixels.Kept(sprite), color, part);
                return;
            }
            string key = PaintKey(color, part) + "\n" + SpritePixels.KeyOf(sprite);
            if (waiting.Add(key)) toRead.Enqueue(new KeyValuePair<Sprite, KeyValuePair<string, Part>>(sprite, new KeyValuePair<string, Part>(color, part)));
        }

        /// <summary>Queues the same picture's paint for every other colour in play.</summary>
        private static void ShareWithOtherColors(SpritePixels.Picture pic, string color, Part part)
        {
            // Only the first frame of a paint is shared, and only when there is a picture to
            // share.
            if (pic == null || color.IndexOf(FrameSeparator) >= 0) return;
            // inPlay holds the colours as Prewarm last gathered them.
            foreach (string other in inPlay)
                if (other != color) shared.Enqueue(new KeyValuePair<SpritePixels.Picture, KeyValuePair<string, Part>>(pic, new KeyValuePair<string, Part>(other, part)));
        }

        /// <summary>
        /// Files a job under paint key, newline, picture key and paints on a thread-pool thread;
        /// FinishPaintJobs later turns the result into a sprite. It returns at once when the copy
        /// is cached, null included, or a job for it is already running.
        /// </summary>
        private static void StartPaintJob(SpritePixels.Picture pic, string color, Part part)
        {
            if (pic == null) return;
            string key = PaintKey(color, part);
            Dictionary<string, Sprite> copies = CopiesOf(key);
            string jobKey = key + "\n" + pic.Key;
            if (copies.ContainsKey(pic.Key) || jobs.ContainsKey(jobKey)) return;
            int at = color.IndexOf(FrameSeparator);
            int frame = 0;
            // A frame number that doesn't parse leaves frame 0.
            if (at > 0) int.TryParse(color.Substring(at + 1), out frame);
            string name = at > 0 ? color.Substring(0, at) : color;
            Cosmetics.ListColor listed = Cosmetics.FindColor(name);
            // Checked here on the main thread, so a list colour with no pixels for this frame is
            // settled before any job starts; the pixels themselves aren't used here.
            bool listPicture = listed != null && listed.TryGetPixels(frame, out _, out _, out _);
            // “rainbow” and “norway” aren't on the list.
            if (listed == null && name != Cosmetics.RainbowColor && name != Cosmetics.NorwayColor || listed != null && !listPicture) { copies[pic.Key] = null; return; }
            bool lying = LyingLeftPictures.Contains(pic.Name);
            var job = new PaintJob { Key = key, Pic = pic, Color = color, Part = part };
            // Filed before the work is queued, so a second call meanwhile sees the job and
            // returns.
            jobs[jobKey] = job;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Any exception becomes a null result, which FinishPaintJobs caches as a failed
                // paint.
                try { job.Result = Paint(pic.Pixels, pic.Width, pic.Height, color, part, lying); }
                catch (Exception) { job.Result = null; }
                // Set last, after Result is written.
                job.Done = true;
            });
        }

        /// <summary>Uploads up to <see cref="UploadsPerFrame"/> finished background paints: textures can only be made on the main thread.</summary>
        private static void FinishPaintJobs()
        {
            // At most UploadsPerFrame finished keys are gathered first and removed after, since
            // jobs can't change while it is being enumerated.
            if (jobs.Count == 0) return;
            doneJobs.Clear();
            foreach (var pair in jobs)
            {
                if (!pair.Value.Done) continue;
                doneJobs.Add(pair.Key);
                if (doneJobs.Count >= UploadsPerFrame) break;
            }
            foreach (string key in doneJobs)
            {
                PaintJob job = jobs[key];
                jobs.Remove(key);
                Sprite sprite = null;
                // ToSprite makes a texture, which has to happen here on the main thread; a failure
                // caches null like a failed paint.
                try { sprite = job.Result != null ? ToSprite(job.Pic, job.Result, job.Color) : null; } catch (Exception) { sprite = null; }
                CopiesOf(job.Key)[job.Pic.Key] = sprite;
                if (sprite != null && job.Color.IndexOf(FrameSeparator) < 0) Preload.Remember(job.Pic, job.Part);
                ShareWithOtherColors(job.Pic, job.Color, job.Part);
            }
        }

        /// <summary>Reads one waiting picture a frame, and starts one shared paint while few jobs are running.</summary>
        private static void ReadAndShare()
        {
            // Skips entries whose sprite was destroyed (Unity's null check); the first live entry
            // is started and the loop stops, so one picture a frame.
            while (toRead.Count > 0)
            {
                var next = toRead.Dequeue();
                if (next.Key == null) continue;
                waiting.Remove(PaintKey(next.Value.Key, next.Value.Value) + "\n" + SpritePixels.KeyOf(next.Key));
                StartPaintJob(SpritePixels.Kept(next.Key), next.Value.Key, next.Value.Value);
                break;
            }
            while (shared.Count > 0 && jobs.Count < UploadsPerFrame)
            {
                var next = shared.Dequeue();
                // Drops entries for colours no longer in play, or already painted in that colour,
                // and keeps looking; starting the first remaining one ends the call.
                if (!inPlay.Contains(next.Value.Key) || CopiesOf(PaintKey(next.Value.Key, next.Value.Value)).ContainsKey(next.Key.Key)) continue;
                StartPaintJob(next.Key, next.Value.Key, next.Value.Value);
                return;
            }
        }

        /// <summary>Paints <paramref name="pic"/> in <paramref name="color"/> on this thread.</summary>
        private static Sprite Make(SpritePixels.Picture pic, string color, Part part)
        {
            // The synchronous counterpart of a paint job: it runs on the calling thread, which
            // must be the main one, since it makes a texture.
            Color32[] paint = Paint(pic.Pixels, pic.Width, pic.Height, color, part, LyingLeftPictures.Contains(pic.Name));
            return paint == null ? null : ToSprite(pic, paint, color);
        }

        /// <summary>
        /// The painted pixels as a sprite that takes the same place and pivot as the game's: the pixels are laid into the
        /// picture's full rect at its offset.
        /// </summary>
        private static Sprite ToSprite(SpritePixels.Picture pic, Color32[] paint, string color)
        {
            int width = pic.Width, height = pic.Height;
            int fullWidth = Mathf.Max(width, Mathf.RoundToInt(pic.Rect.width)), fullHeight = Mathf.Max(height, Mathf.RoundToInt(pic.Rect.height));
            // A picture trimmed to 40×30 with a 48×32 rect and an offset of (4, 1) is laid into
            // rows 1 to 30 and columns 4 to 43 of a 48×32 array; the clamp keeps the offset inside
            // the full rect, and the rest stays default Color32, fully transparent.
            int offsetX = Mathf.Clamp(Mathf.RoundToInt(pic.Offset.x), 0, fullWidth - width);
            int offsetY = Mathf.Clamp(Mathf.RoundToInt(pic.Offset.y), 0, fullHeight - height);
            Color32[] pixels = new Color32[fullWidth * fullHeight];
            for (int y = 0; y < height; y++) Array.Copy(paint, y * width, pixels, (y + offsetY) * fullWidth + offsetX, width);
            Texture2D texture = new Texture2D(fullWidth, fullHeight, TextureFormat.RGBA32, false);
            texture.name = "BoplCosmetics " + color + " " + pic.Name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloads; it
            // lives until it is destroyed.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, dropping its
            // CPU-side copy.
            texture.Apply(false, true);
            // The picture's pivot, in pixels, becomes a fraction of the full rect, so the copy
            // lines up with its source when drawn at the same transform.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, fullWidth, fullHeight),
                                          new Vector2(pic.Pivot.x / fullWidth, pic.Pivot.y / fullHeight), pic.PixelsPerUnit, 0, SpriteMeshType.FullRect);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        internal static Color32[] Paint(Color32[] pixels, int width, int height)
        {
            // The rainbow body paint, with the picture upright.
            return Paint(pixels, width, height, Cosmetics.RainbowColor, Part.Body);
        }

        internal static Color32[] Paint(Color32[] pixels, int width, int height, string color, Part part = Part.Body)
        {
            // The picture is taken as upright.
            return Paint(pixels, width, height, color, part, false);
        }

        /// <summary>
        /// Paints the green of a player's picture in <paramref name="color"/>: “rainbow”, “norway” or a list colour's name, any of them
        /// with an animation frame after it. Each pixel is white plus green times the paint plus red times the mouth's colour.
        /// <paramref name="lyingLeft"/>: the picture is turned a quarter turn, so the pattern is laid along its columns.
        /// </summary>
        internal static Color32[] Paint(Color32[] pixels, int width, int height, string color, Part part, bool lyingLeft)
        {
            // "name@3" paints frame 3 of "name"; a frame number that doesn't parse gives frame 0.
            int frame = 0;
            int at = color == null ? -1 : color.IndexOf(FrameSeparator);
            if (at > 0)
            {
                int.TryParse(color.Substring(at + 1), out frame);
                color = color.Substring(0, at);
            }

            if (color == Cosmetics.RainbowColor) part = Part.Body;
            // For a bow, LoadedArrow.Find marks the arrow's pixels: they are left out of the green
            // bounds below and painted in the arrow colour.
            bool[] arrow = part == Part.Bow ? LoadedArrow.Find(pixels, width, height) : null;
            int minX = -1, maxX = -1, minY = -1, maxY = -1;
            // The bounds of the strongly green pixels: alpha above 200 and green over both red and
            // blue by more than 100. The pattern is stretched over these bounds, not over the
            // whole picture.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    if (c.a <= 200 || c.g - Math.Max(c.r, c.b) <= 100) continue;
                    if (arrow != null && arrow[y * width + x]) continue;
                    if (maxY < 0 || y > maxY) maxY = y;
                    if (minY < 0 || y < minY) minY = y;
                    if (minX < 0 || x < minX) minX = x;
                    if (maxX < 0 || x > maxX) maxX = x;
                }
            // Only the bow's loaded arrow is green: it is painted as the arrow, across the whole picture.
            if (maxY < 0)
            {
                // A picture with no strong green and no bow arrow has nothing to paint: null,
                // which the callers cache as a failed paint.
                if (arrow == null) return null;
                part = Part.Arrow;
                arrow = null;
                maxY = height - 1; minY = 0; minX = 0; maxX = width - 1;
            }
            bool norway = color == Cosmetics.NorwayColor;
            Color32[] picture = null;
            int pictureWidth = 0, pictureHeight = 0;
            // A list colour needs its pixels for this frame; a missing colour or frame makes the
            // whole paint null.
            if (color != Cosmetics.RainbowColor && !norway)
            {
                Cosmetics.ListColor named = Cosmetics.FindColor(color);
                if (named == null || !named.TryGetPixels(frame, out picture, out pictureWidth, out pictureHeight)) return null;
            }
            Color? flat = null;
            Color arrowColor = default(Color);
            // Remembered colours are kept per frame: the first frame of "name" is "name@0".
            var colorKey = color + FrameSeparator + frame;
            if (part == Part.Trail)
            {
                // The trail is one flat colour: the flag's red, or the most common colour along
                // the first row of the list colour's picture. A rainbow trail never reaches here,
                // as part was set to Body above.
                flat = norway ? FlagRed : Remembered(bottomColors, colorKey, () => BottomColor(picture, pictureWidth, pictureHeight));
            }
            else if (part == Part.Arrow || part == Part.Bow)
            {
                Color? own = Cosmetics.ArrowColor(color);
                // Cosmetics.ArrowColor can give the colour outright; otherwise it is the flag's
                // red or the list picture's main colour. Either way Lighter lifts it to at least
                // ArrowMinBrightness.
                arrowColor = Lighter(own.HasValue ? own.Value : norway ? FlagRed : Remembered(mainColors, colorKey, () => MainColor(picture, pictureWidth, pictureHeight)));
                // Only the Arrow part is flat; the Bow keeps the pattern and takes arrowColor on
                // its arrow pixels alone.
                if (part == Part.Arrow) flat = arrowColor;
            }
            float regionWidth = lyingLeft ? maxY - minY + 1 : maxX - minX + 1;
            float regionHeight = lyingLeft ? maxX - minX + 1 : maxY - minY + 1;
            // Lying left, the region's rows run along the pattern's width and its columns along
            // its height. bandHeight is one less than the region's height so the rainbow's first
            // row gets t = 0 and its last t = 1, and at least 1 so a one-row region doesn't divide
            // by zero.
            float bandHeight = Math.Max(1f, regionHeight - 1f);
            if (picture != null && !flat.HasValue)
                Cosmetics.FindColor(color).TryGetPixels(frame, Mathf.CeilToInt(regionWidth), Mathf.CeilToInt(regionHeight), out picture, out pictureWidth, out pictureHeight);
            Color32[] paint = new Color32[pixels.Length];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    Color32 c = pixels[index];
                    // mid is the white in the pixel and green what the green channel has over it;
                    // fully clear pixels and pixels without green stay transparent in the paint.
                    int mid = Math.Min(c.r, Math.Min(c.g, c.b));
                    int green = c.g - mid;
                    if (c.a == 0 || green <= 0) continue;
                    int px = lyingLeft ? y - minY : x - minX;
                    // py is 0 on the region's maxY row and grows as y falls. A rainbow over rows
                    // 10 to 19 has bandHeight 9: row 19 gets Band(0), hue 0, and row 10 gets
                    // Band(1), hue 0.8.
                    int py = lyingLeft ? x - minX : maxY - y;
                    Color paintedHere;
                    if (flat.HasValue) paintedHere = flat.Value;
                    else if (arrow != null && arrow[index]) paintedHere = arrowColor;
                    else if (norway) paintedHere = Flag(px, py, regionWidth, regionHeight);
                    else if (picture != null) paintedHere = Sample(picture, pictureWidth, pictureHeight, (px + 0.5f) / regionWidth, (py + 0.5f) / regionHeight);
                    else paintedHere = Band(py / bandHeight);
                    // Red over white becomes the mouth's colour. Pixel (40, 200, 40, 255): mid 40,
                    // green 160, so it is 0.16 white plus 0.63 of the paint, with the source's
                    // full alpha since 160 ≥ 32. Green below 32 scales the alpha down: green 8
                    // keeps a quarter.
                    int red = c.r - mid;
                    float whiteness = mid / 255f, greenness = green / 255f, redness = red / 255f, coverage = Math.Min(1f, green / 32f);
                    paint[index] = new Color32(ToByte(whiteness + greenness * paintedHere.r + redness * Mouth.r),
                                               ToByte(whiteness + greenness * paintedHere.g + redness * Mouth.g),
                                               ToByte(whiteness + greenness * paintedHere.b + redness * Mouth.b), (byte)Math.Round(c.a * coverage));
                }
            return paint;
        }

        /// <summary>The same colour, lightened along its own hue until it is at least <see cref="ArrowMinBrightness"/> bright.</summary>
        internal static Color Lighter(Color color)
        {
            float hue, saturation, lightness; ToHsl(color, out hue, out saturation, out lightness);
            var lighter = color;
            // Lightness rises by ArrowNudge a step, at most a hundred steps, while hue and
            // saturation stay; luma is tested after each step. Black has no saturation, so it
            // becomes a grey of about 0.38.
            while (Brightness(lighter) < ArrowMinBrightness && lightness < 1f) { lightness = Math.Min(1f, lightness + ArrowNudge); lighter = FromHsl(hue, saturation, lightness); }
            return lighter;
        }

        /// <summary>A colour's brightness, with the usual luma weights.</summary>
        internal static float Brightness(Color color)
        {
            return 0.299f * color.r + 0.587f * color.g + 0.114f * color.b;
        }

        /// <summary>
        /// Standard RGB to HSL with hue from 0 to 1; a grey gives hue and saturation 0.
        /// </summary>
        private static void ToHsl(Color color, out float hue, out float saturation, out float lightness)
        {
            float high = Math.Max(color.r, Math.Max(color.g, color.b)), low = Math.Min(color.r, Math.Min(color.g, color.b));
            lightness = (high + low) / 2f; hue = 0f; saturation = 0f;
            float range = high - low; if (range <= 0f) return;
            saturation = lightness > 0.5f ? range / (2f - high - low) : range / (high + low);
            if (high == color.r) hue = (color.g - color.b) / range + (color.g < color.b ? 6f : 0f);
            else if (high == color.g) hue = (color.b - color.r) / range + 2f;
            else hue = (color.r - color.g) / range + 4f;
            hue /= 6f;
        }

        /// <summary>
        /// The inverse of ToHsl; saturation 0 gives a grey of that lightness.
        /// </summary>
        private static Color FromHsl(float hue, float saturation, float lightness)
        {
            if (saturation <= 0f) return new Color(lightness, lightness, lightness);
            float high = lightness < 0.5f ? lightness * (1f + saturation) : lightness + saturation - lightness * saturation, low = 2f * lightness - high;
            return new Color(HueToChannel(low, high, hue + 1f / 3f), HueToChannel(low, high, hue), HueToChannel(low, high, hue - 1f / 3f));
        }

        private static float HueToChannel(float p, float q, float t)
        {
            // t is wrapped into 0 to 1 first, so hue ± 1/3 outside that range still works.
            t -= (float)Math.Floor(t);
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 1f / 2f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
            return p;
        }

        /// <summary>
        /// The flag's colour at a spot of a <paramref name="width"/> by <paramref name="height"/> picture: red, with a blue cross
        /// edged in white, its upright bar eight twenty-seconds across.
        /// </summary>
        internal static Color Flag(float x, float y, float width, float height)
        {
            // The stroke is the geometric mean of a twenty-second of the width and a sixteenth of
            // the height: 22×16 gives 1, 44×32 gives 2. The upright bar is centred at 8/22 of the
            // width and the flat one at half the height: within one stroke of either is blue,
            // within two white, else red. In 44×32, (19, 5) is 3 from the upright bar: white.
            float stroke = (float)Math.Sqrt(width / 22f * (height / 16f));
            float away = Math.Min(Math.Abs(x - width * 8f / 22f), Math.Abs(y - height * 0.5f));
            if (away <= stroke) return FlagBlue;
            return away <= 2f * stroke ? FlagWhite : FlagRed;
        }

        /// <summary>What a colour's picture is at a fraction across it and up it, read bilinearly.</summary>
        internal static Color Sample(Color32[] picture, int width, int height, float across, float down)
        {
            // Pixel centres sit at half steps, hence the 0.5; down is flipped, so 0 reads the last
            // row. Width 4 at across 0.5 gives u = 1.5, halfway between columns 1 and 2. Clear
            // pixels count as white through Opaque.
            float u = Mathf.Clamp(across * width - 0.5f, 0, width - 1), v = Mathf.Clamp((1f - down) * height - 0.5f, 0, height - 1);
            int x = (int)u, y = (int)v, x1 = Math.Min(x + 1, width - 1), y1 = Math.Min(y + 1, height - 1);
            float fx = u - x, fy = v - y;
            return Color.Lerp(Color.Lerp(Opaque(picture[y * width + x]), Opaque(picture[y * width + x1]), fx),
                              Color.Lerp(Opaque(picture[y1 * width + x]), Opaque(picture[y1 * width + x1]), fx), fy);
        }

        /// <summary>A colour worked out once per key; safe to call from the background threads.</summary>
        private static Color Remembered(Dictionary<string, Color> known, string key, Func<Color> work)
        {
            // The lock isn't held while work runs, so two threads asking at once may both compute
            // the value; each stores what it worked out.
            lock (known)
            {
                Color found;
                if (known.TryGetValue(key, out found)) return found;
            }
            Color value = work();
            lock (known) known[key] = value;
            return value;
        }

        /// <summary>The most common colour along a picture's first row; transparent pixels count as white.</summary>
        internal static Color BottomColor(Color32[] picture, int width, int height)
        {
            var counts = new Dictionary<int, int>();
            int bestValue = 0; int bestCount = -1;
            for (int x = 0; x < width; x++)
            {
                Color32 p = picture[x];
                // Packs RGB into one int, with alpha under 128 counted as white 0xffffff. Ties
                // keep the colour that first reached the highest count; a zero-width picture gives
                // black.
                int rgb = p.a < 128 ? 0xffffff : p.r << 16 | p.g << 8 | p.b, count;
                counts.TryGetValue(rgb, out count); counts[rgb] = ++count;
                if (count > bestCount) { bestCount = count; bestValue = rgb; }
            }
            return new Color((bestValue >> 16 & 0xff) / 255f, (bestValue >> 8 & 0xff) / 255f, (bestValue & 0xff) / 255f);
        }

        /// <summary>
        /// The colour most of a picture is made of: the most common shade, preferring any shade that isn't white, and within
        /// it the most common exact colour.
        /// </summary>
        internal static Color MainColor(Color32[] picture, int width, int height)
        {
            var shades = new Dictionary<int, int>();
            var all = new Dictionary<int, int>();
            int count = Math.Min(picture.Length, width * height);
            for (int i = 0; i < count; i++)
            {
                Color32 p = picture[i];
                int rgb = p.a < 128 ? 0xffffff : p.r << 16 | p.g << 8 | p.b, n;
                all.TryGetValue(rgb, out n); all[rgb] = n + 1;
                int shade = Shade(rgb); shades.TryGetValue(shade, out n); shades[shade] = n + 1;
            }
            // The first shade is taken, then a non-white shade replaces a white one, and a shade
            // of the same kind replaces it when more common. So the most common non-white shade
            // wins if any exists, else the most common white one: 70% white, 20% shade A, 10%
            // shade B gives A.
            int best = -1, bestCount = 0; bool bestIsWhite = true;
            foreach (var one in shades)
            {
                bool white = IsWhite(one.Key);
                if (best < 0 || (bestIsWhite && !white || (white == bestIsWhite && one.Value > bestCount))) { best = one.Key; bestCount = one.Value; bestIsWhite = white; }
            }
            // Within the winning shade, the most common exact colour is the answer.
            int most = 0xffffff, mostCount = 0;
            foreach (var one in all)
                if (Shade(one.Key) == best && one.Value > mostCount) { most = one.Key; mostCount = one.Value; }
            return new Color((most >> 16 & 0xff) / 255f, (most >> 8 & 0xff) / 255f, (most & 0xff) / 255f);
        }

        /// <summary>A colour rounded down to sixteen steps a channel.</summary>
        private static int Shade(int rgb)
        {
            // Keeps each channel's top four bits in the low four bits of its byte: 0xff8040 gives
            // 0x0f0804.
            return rgb >> 4 & 0x0f0f0f;
        }

        private static bool IsWhite(int shade)
        {
            // White here means every channel at 14 or 15 of 16 steps, that is 224 or more.
            return (shade >> 16 & 0xf) >= 14 && (shade >> 8 & 0xf) >= 14 && (shade & 0xf) >= 14;
        }

        /// <summary>The pixel laid over white.</summary>
        private static Color Opaque(Color32 pixel)
        {
            Color color = pixel;
            // Alpha 0 gives white, alpha 1 the colour itself.
            return Color.Lerp(Color.white, new Color(color.r, color.g, color.b), color.a);
        }

        /// <summary>Forgets every list colour's paints and every paint of a part, so they are made again.</summary>
        internal static void ForgetListPaint()
        {
            // Keeps only the built-in colours' body paints: every part paint and every other
            // colour's paint is dropped, along with the remembered colours and the share queue.
            // Cleared jobs still finish on their threads, but FinishPaintJobs only looks in jobs,
            // so their results are never collected.
            lock (mainColors) mainColors.Clear();
            lock (bottomColors) bottomColors.Clear();
            jobs.Clear();
            shared.Clear();
            // Keys are collected first and removed after, since painted can't change while its
            // keys are enumerated.
            var spent = new List<string>();
            foreach (var key in painted.Keys)
            {
                int at = key.IndexOf(PartSeparator);
                string color = at < 0 ? key : key.Substring(0, at);
                if (Array.IndexOf(Cosmetics.BuiltInColors, color) < 0 || at >= 0) spent.Add(key);
            }
            foreach (var key in spent) painted.Remove(key);
        }

        /// <summary>The rainbow's colour at <paramref name="t"/>, from 0 at the top to 1 at the bottom.</summary>
        internal static Color Band(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            // t is clamped and mapped to hue 0 to 0.8, so the bottom of the band doesn't wrap back
            // round to red.
            return FromHsv(t * 0.8f, 0.62f, 1f);
        }

        private static Color FromHsv(float hue, float saturation, float value)
        {
            // Standard HSV to RGB with hue from 0 to 1; whole turns are wrapped off.
            float h = (hue - (float)Math.Floor(hue)) * 6f;
            int i = (int)Math.Floor(h) % 6;
            float f = h - (float)Math.Floor(h), p = value * (1f - saturation), q = value * (1f - saturation * f), t = value * (1f - saturation * (1f - f));
            switch (i)
            {
                case 0: return new Color(value, t, p);
                case 1: return new Color(q, value, p);
                case 2: return new Color(p, value, t);
                case 3: return new Color(p, q, value);
                case 4: return new Color(t, p, value);
                default: return new Color(value, p, q);
            }
        }

        private static byte ToByte(float value)
        {
            // Clamped to 0 to 1 and then rounded: 1.2 gives 255.
            return (byte)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255);
        }

        /// <summary>Marks the lobby's overlays unused; those not shown again before <see cref="EndLobbyFrame"/> are hidden.</summary>
        internal static void BeginLobbyFrame()
        {
            foreach (ImagePaint entry in imagePaints.Values) entry.Used = false;
        }

        internal static void EndLobbyFrame()
        {
            // Drops entries whose overlay was destroyed and hides those not marked used since
            // BeginLobbyFrame; ids are gathered first, since imagePaints can't change while it is
            // enumerated.
            List<int> gone = null;
            foreach (var pair in imagePaints)
            {
                if (pair.Value.Paint == null)
                {
                    gone = gone ?? new List<int>();
                    gone.Add(pair.Key);
                }
                else if (!pair.Value.Used && pair.Value.Paint.gameObject.activeSelf)
                {
                    pair.Value.Paint.gameObject.SetActive(false);
                }
            }
            if (gone != null)
                foreach (int id in gone) imagePaints.Remove(id);
        }

        /// <summary>Shows a lobby Image in <paramref name="color"/>, through an overlay drawn under its other children.</summary>
        internal static void ShowOnImage(Image body, string color)
        {
            // Reported to Preload before the null check, so the colour counts even without an
            // Image.
            Preload.SawLobbyColor(Cosmetics.NormalizeColor(color));
            bool colored = Cosmetics.NormalizeColor(color) != Cosmetics.NormalColor;
            if (body == null) return;
            int id = body.GetInstanceID();
            ImagePaint entry;
            if (!imagePaints.TryGetValue(id, out entry) || entry.Paint == null)
            {
                // A normal-coloured Image gets no new overlay; an overlay made earlier is still
                // updated below and ends up hidden.
                if (!colored) return;
                entry = CreateImagePaint(body);
                imagePaints[id] = entry;
            }
            entry.Used = true;
            // An Image at or under 0.01 alpha counts as invisible.
            bool shown = colored && body.enabled && body.isActiveAndEnabled && body.color.a > 0.01f;
            Material material = shown ? AddOnMaterial(body.sprite, Cosmetics.NormalizeColor(color)) : null;
            // A list colour with an add-on material draws the Image's own sprite through it;
            // otherwise the painted copy, which is null while it is painted in the background and
            // leaves the overlay hidden.
            Sprite sprite = material != null ? body.sprite : shown ? PaintOf(body.sprite, Cosmetics.NormalizeColor(color), Part.Body) : null;
            AddOns.SetMaterial(entry.Paint, material);
            bool visible = sprite != null;
            if (entry.Paint.gameObject.activeSelf != visible) entry.Paint.gameObject.SetActive(visible);
            if (!visible) return;
            if (entry.Paint.sprite != sprite) entry.Paint.sprite = sprite;
            entry.Paint.preserveAspect = body.preserveAspect;
            entry.Paint.color = body.color;
            // Kept the first child, so the Image's other children draw over the overlay while the
            // overlay draws over the Image.
            if (entry.Paint.transform.GetSiblingIndex() != 0) entry.Paint.transform.SetAsFirstSibling();
        }

        private static ImagePaint CreateImagePaint(Image body)
        {
            // A hidden child stretched over the whole rect of the Image, with its pivot;
            // raycastTarget is off, so it doesn't catch clicks meant for the Image.
            var overlay = new GameObject("BoplCosmetics_Rainbow", typeof(RectTransform)) { layer = body.gameObject.layer };
            var rect = (RectTransform)overlay.transform;
            rect.SetParent(body.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = body.rectTransform.pivot;
            Image image = overlay.AddComponent<Image>();
            image.raycastTarget = false;
            image.type = Image.Type.Simple;
            overlay.SetActive(false);
            return new ImagePaint { Paint = image };
        }

        private static Part PartOf(SpriteRenderer renderer)
        {
            try
            {
                // Tag first, then components. CompareTag throws when the tag isn't defined in the
                // project; any exception here makes the renderer a Body.
                if (renderer.gameObject.CompareTag(TrailBlobTag)) return Part.Trail;
                if (renderer.GetComponent<Arrow>() != null) return Part.Arrow;
                if (renderer.GetComponent<BowTransform>() != null) return Part.Bow;
            }
            catch (Exception) { }
            return Part.Body;
        }

        internal static void Init()
        {
            // Each call adds another handler; lastFrame still keeps Frame to one run a frame.
            Camera.onPreCull += OnPreCull;
        }

        /// <summary>Runs <see cref="Frame"/> once a frame, before the first camera draws.</summary>
        private static void OnPreCull(Camera camera)
        {
            // onPreCull fires for each camera every frame; only the first camera of a frame runs
            // Frame.
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            try
            {
                Frame();
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later frames still run Frame.
                if (failed) return;
                failed = true;
                Plugin.Log?.LogError("Painting players in an extra colour failed: " + e);
            }
        }

        /// <summary>
        /// A second after the scene or the colours in play change, paints every board picture in every colour in play,
        /// one job at a time, so they're ready before they're shown.
        /// </summary>
        private static void Prewarm()
        {
            int scene = SceneManager.GetActiveScene().handle;
            // Rebuilt every frame from colors, skipping destroyed materials and duplicates, and
            // sorted so the joined list doesn't depend on player order.
            inPlay.Clear();
            foreach (var pair in colors)
                if (pair.Key != null && !inPlay.Contains(pair.Value)) inPlay.Add(pair.Value);
            inPlay.Sort(StringComparer.Ordinal);
            string colorList = string.Join(",", inPlay.ToArray());
            if (scene != prewarmScene || colorList != prewarmColors)
            {
                prewarmScene = scene;
                prewarmColors = colorList;
                // The one-second delay restarts on every change; a prewarmAt of 0 means no prewarm
                // is pending.
                prewarmAt = Time.unscaledTime + 1f;
                prewarm.Clear();
            }
            if (prewarmAt > 0f && Time.unscaledTime >= prewarmAt)
            {
                prewarmAt = 0f;
                // Resources.FindObjectsOfTypeAll also returns loaded sprites not used in the
                // scene, so board pictures of hidden menus are found too.
                foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (sprite != null && IsBoardPicture(sprite.name))
                        foreach (string color in inPlay) prewarm.Enqueue(new KeyValuePair<Sprite, string>(sprite, color));
            }
            // One prewarm job a frame, while fewer than UploadsPerFrame jobs run. The queue holds
            // bare colours, so each prewarm paint is a body paint of the first frame.
            if (prewarm.Count > 0 && jobs.Count < UploadsPerFrame)
            {
                var next = prewarm.Dequeue();
                // Skips destroyed sprites and pictures already cached in that colour;
                // StartPaintJob skips running ones.
                if (next.Key != null && !CopiesOf(next.Value).ContainsKey(SpritePixels.KeyOf(next.Key)))
                    StartPaintJob(SpritePixels.Kept(next.Key), next.Value, Part.Body);
            }
            ReadAndShare();
        }

        private static void Frame()
        {
            // Finished jobs are uploaded first, so this frame's syncs can show them; Preload is
            // given inPlay as Prewarm left it in an earlier frame.
            FinishPaintJobs();
            Preload.Tick(inPlay);
            if (Time.unscaledTime >= nextColorCheck)
            {
                nextColorCheck = Time.unscaledTime + 0.5f;
                RefreshColors();
            }
            if (colors.Count == 0)
            {
                // With no player in an extra colour, inPlay is emptied and the overlays are
                // hidden, and scanning, syncing and prewarming are skipped.
                inPlay.Clear();
                HideAll();
                return;
            }
            // Scan runs before the syncs, so an overlay made this frame is filled in the same
            // frame.
            Scan();
            SyncRenderers();
            SyncImages();
            Prewarm();
        }

        /// <summary>Reads which player wears which colour; the material matches are forgotten when that changes.</summary>
        private static void RefreshColors()
        {
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            var found = new List<KeyValuePair<Material, string>>();
            if (players != null)
            {
                foreach (Player player in players)
                {
                    string color = Cosmetics.ColorOfPlayer(player);
                    // Players that are null, have no material, or wear "normal" are left out.
                    if (player == null || player.Color == null || color == Cosmetics.NormalColor) continue;
                    found.Add(new KeyValuePair<Material, string>(player.Color, color));
                    // Outside the menus each player id is logged once; OnMenus clears the set.
                    if (!GameSession.inMenus && logged.Add(player.Id))
                        Plugin.Log?.LogInfo("Player " + player.Id + " is " + Cosmetics.ColorName(color) + " (over their " + player.Color.name + ").");
                }
            }
            // Compared pair by pair in order; any change to players, materials or colours replaces
            // the list and clears materialMatches, as a cached match may no longer hold.
            bool same = found.Count == colors.Count;
            for (int i = 0; same && i < found.Count; i++)
                same = found[i].Key == colors[i].Key && found[i].Value == colors[i].Value;
            if (!same)
            {
                colors.Clear();
                colors.AddRange(found);
                materialMatches.Clear();
            }
        }

        /// <summary>The colour of the player whose material this is, or a copy of it; <c>null</c> for any other.</summary>
        private static string ColorOf(Material material)
        {
            // Matches the player's own material, or any material with the same shader and the same
            // name once " (Instance)" marks are stripped; the first player in colors to match
            // wins. Results, null included, are cached by instance id.
            if (material == null) return null;
            int id = material.GetInstanceID();
            string match;
            if (materialMatches.TryGetValue(id, out match)) return match;
            string color = null;
            string name = WithoutCopyMarks(material.name);
            foreach (var pair in colors)
            {
                Material playerMaterial = pair.Key;
                if (playerMaterial == null) continue;
                if (material == playerMaterial || material.shader == playerMaterial.shader && name == WithoutCopyMarks(playerMaterial.name))
                {
                    color = pair.Value;
                    break;
                }
            }
            // The cache is emptied wholesale past 4096 entries, so it can't grow without bound as
            // materials come and go.
            if (materialMatches.Count > 4096) materialMatches.Clear();
            materialMatches[id] = color;
            return color;
        }

        internal static string WithoutCopyMarks(string name)
        {
            if (name == null) return null;
            while (name.EndsWith(CopyMark, StringComparison.Ordinal)) name = name.Substring(0, name.Length - CopyMark.Length);
            return name;
        }

        /// <summary>Gives an overlay to every active renderer and Image drawn with a player's material that hasn't one yet.</summary>
        private static void Scan()
        {
            // Only active objects are found. The overlays' ids are in ours, so they never get
            // overlays of their own; renderers are matched by sharedMaterial, Images by material.
            foreach (SpriteRenderer renderer in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                int id = renderer.GetInstanceID();
                // The material is only checked for new entries; a renderer whose material later
                // stops matching keeps its entry, and SyncRenderers then finds no colour and keeps
                // its overlay hidden.
                if (!rendererPaints.ContainsKey(id) && !ours.Contains(id) && ColorOf(renderer.sharedMaterial) != null)
                    rendererPaints[id] = new RendererPaint { Source = renderer, Paint = NewOverlay(renderer.transform, renderer.gameObject.layer), Part = PartOf(renderer) };
            }
            foreach (Image image in UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                int id = image.GetInstanceID();
                if (scannedImagePaints.ContainsKey(id) || ours.Contains(id) || ColorOf(image.material) == null) continue;
                var overlay = new GameObject("BoplCosmetics_Rainbow", typeof(RectTransform)) { layer = image.gameObject.layer };
                var rect = (RectTransform)overlay.transform;
                rect.SetParent(image.transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.pivot = image.rectTransform.pivot;
                Image paint = overlay.AddComponent<Image>();
                paint.raycastTarget = false;
                paint.type = Image.Type.Simple;
                overlay.SetActive(false);
                // Recorded in ours, so later scans don't take the overlay for a player's Image.
                ours.Add(paint.GetInstanceID());
                scannedImagePaints[id] = new ScannedImagePaint { Source = image, Paint = paint };
            }
        }

        private static SpriteRenderer NewOverlay(Transform parent, int layer)
        {
            // A disabled child at its parent's origin, on the same layer. The first overlay's
            // default shared material is handed to AddOns.PlainMaterial.
            var overlay = new GameObject("BoplCosmetics_Rainbow") { layer = layer };
            overlay.transform.SetParent(parent, false);
            SpriteRenderer renderer = overlay.AddComponent<SpriteRenderer>();
            renderer.enabled = false;
            if (AddOns.PlainMaterial == null) AddOns.PlainMaterial = renderer.sharedMaterial;
            ours.Add(renderer.GetInstanceID());
            return renderer;
        }

        private static void SyncRenderers()
        {
            // For each entry: a destroyed source drops it, a destroyed overlay is made again, an
            // add-on material is tried first, and else the painted copy is shown, or the overlay
            // disabled while there is none.
            dead.Clear();
            foreach (var pair in rendererPaints)
            {
                SpriteRenderer source = pair.Value.Source;
                SpriteRenderer paint = pair.Value.Paint;
                if (source == null)
                {
                    dead.Add(pair.Key);
                    continue;
                }
                if (paint == null)
                {
                    paint = pair.Value.Paint = NewOverlay(source.transform, source.gameObject.layer);
                    pair.Value.AddOn = false;
                }
                // Sliced and tiled renderers, and disabled ones, aren't painted.
                bool shown = source.enabled && source.drawMode == SpriteDrawMode.Simple;
                if (shown && TryAddOn(pair.Value, source, paint)) continue;
                // Leaving add-on drawing releases the add-on material before the painted copy
                // takes over.
                if (pair.Value.AddOn)
                {
                    pair.Value.AddOn = false;
                    AddOns.Release(paint);
                }
                Sprite sprite = shown ? PaintOf(source.sprite, ColorOf(source.sharedMaterial), pair.Value.Part) : null;
                if (sprite == null)
                {
                    if (paint.enabled) paint.enabled = false;
                    continue;
                }
                paint.enabled = true;
                if (paint.sprite != sprite)
                {
                    paint.sprite = sprite;
                    if (pair.Value.Part == Part.Trail)
                    {
                        // Grown about the sprite's centre rather than its pivot.
                        Vector3 center = sprite.bounds.center;
                        // Scaled by 1.06 about the pivot and moved back: a sprite whose bounds
                        // centre is (0, 0.5) gets position (0, -0.03), so its centre lands on 0.53
                        // - 0.03 = 0.5.
                        paint.transform.localScale = Vector3.one * TrailOverlap;
                        paint.transform.localPosition = center * (1f - TrailOverlap);
                    }
                }
                // Followed every frame, since the source's flip, colour and order can change at
                // any time.
                Follow(source, paint, pair.Value.Part);
            }
            Forget(rendererPaints, entry => entry.Paint);
        }

        /// <summary>Draws the overlay the way its source is drawn: just above it, or for the arrow in the same order but nearer.</summary>
        private static void Follow(SpriteRenderer source, SpriteRenderer paintRenderer, Part part)
        {
            paintRenderer.flipX = source.flipX;
            paintRenderer.flipY = source.flipY;
            paintRenderer.color = source.color;
            paintRenderer.maskInteraction = source.maskInteraction;
            paintRenderer.sortingLayerID = source.sortingLayerID;
            if (part == Part.Arrow)
            {
                // The arrow's overlay keeps the source's sorting order and sits 0.01 nearer on z,
                // its position reset to zero; every other overlay draws one order above its
                // source.
                paintRenderer.sortingOrder = source.sortingOrder;
                Vector3 position = paintRenderer.transform.localPosition;
                if (position.x != 0f || position.y != 0f || position.z != -0.01f) paintRenderer.transform.localPosition = new Vector3(0f, 0f, -0.01f);
                return;
            }
            paintRenderer.sortingOrder = source.sortingOrder + 1;
        }

        private static bool IsListColor(string color)
        {
            // Only names on the list: "normal", "rainbow" and "norway" are ruled out before
            // FindColor is asked.
            return color != null && color != Cosmetics.NormalColor && color != Cosmetics.RainbowColor && color != Cosmetics.NorwayColor && Cosmetics.FindColor(color) != null;
        }

        /// <summary>Draws a list colour through an add-on material on the source's own sprite, when the add-ons can.</summary>
        private static bool TryAddOn(RendererPaint entry, SpriteRenderer source, SpriteRenderer paintRenderer)
        {
            Sprite sprite = source.sprite;
            // Needs add-ons, a part other than the trail, a list colour and known clothes bounds;
            // AddOns.TryDraw decides last, and on false SyncRenderers falls back to the painted
            // copy.
            if (!AddOns.Any || entry.Part == Part.Trail || sprite == null) return false;
            string color = ColorOf(source.sharedMaterial);
            if (!IsListColor(color)) return false;
            Vector4? body = BodyOf(sprite);
            if (!body.HasValue) return false;
            if (paintRenderer.sprite != sprite)
            {
                // The overlay shows the source's own sprite, with the scale and position an
                // earlier painted copy may have left reset.
                paintRenderer.sprite = sprite;
                paintRenderer.transform.localScale = Vector3.one;
                paintRenderer.transform.localPosition = Vector3.zero;
            }
            AddOns.Piece piece = entry.Part == Part.Arrow ? AddOns.Piece.Arrow : entry.Part == Part.Bow ? AddOns.Piece.Bow : AddOns.Piece.Body;
            if (!AddOns.TryDraw(color, paintRenderer, body.Value, piece, LyingLeftPictures.Contains(sprite.name))) return false;
            entry.AddOn = true;
            paintRenderer.enabled = true;
            Follow(source, paintRenderer, entry.Part);
            return true;
        }

        private static Material AddOnMaterial(Sprite sprite, string color)
        {
            // Null unless add-ons exist, the colour is a list colour and the picture's clothes
            // bounds are known; the Image paths then show the source sprite through this material.
            if (!AddOns.Any || sprite == null || !IsListColor(color)) return null;
            Vector4? body = BodyOf(sprite);
            if (!body.HasValue) return null;
            return AddOns.MaterialFor(color, body.Value, LyingLeftPictures.Contains(sprite.name));
        }

        /// <summary>Where a picture's clothes are in its texture, or <c>null</c>; at most one unread picture is read a frame.</summary>
        internal static Vector4? BodyOf(Sprite sprite)
        {
            string key = SpritePixels.KeyOf(sprite);
            Vector4? body;
            // Results, null included, are cached per picture key, so each picture is looked at
            // once.
            if (bodies.TryGetValue(key, out body)) return body;
            if (!SpritePixels.IsKnown(key))
            {
                // A second unknown picture in the same frame gets null without being cached, and
                // is tried again on a later frame.
                if (bodyReadFrame == Time.frameCount) return null;
                bodyReadFrame = Time.frameCount;
            }
            SpritePixels.Picture pic = SpritePixels.Kept(sprite);
            body = null;
            Texture2D texture = sprite.texture;
            if (pic != null && texture != null)
            {
                try
                {
                    Rect region = sprite.textureRect;
                    body = BodyIn(pic.Pixels, pic.Width, pic.Height, region, texture.width, texture.height);
                }
                catch (Exception) { body = null; }
            }
            bodies[key] = body;
            return body;
        }

        /// <summary>The bounds of the green in <paramref name="pixels"/>, as x, y, width and height in fractions of the texture.</summary>
        internal static Vector4? BodyIn(Color32[] pixels, int width, int height, Rect region, int textureWidth, int textureHeight)
        {
            // Uses the same green test as Paint. Green over x 10 to 29 and y 5 to 44 of a rect at
            // (128, 0) in a 256×256 texture gives (138/256, 5/256, 20/256, 40/256).
            int minX = int.MaxValue, maxX = -1, minY = int.MaxValue, maxY = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    if (c.a <= 200 || c.g - Math.Max(c.r, c.b) <= 100) continue;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            if (maxY < 0 || textureWidth <= 0 || textureHeight <= 0) return null;
            return new Vector4((region.x + minX) / textureWidth, (region.y + minY) / textureHeight, (maxX - minX + 1f) / textureWidth, (maxY - minY + 1f) / textureHeight);
        }

        private static void SyncImages()
        {
            // The same steps as ShowOnImage, for the Images Scan found, without moving the overlay
            // among its siblings; an entry whose Image or overlay is destroyed is dropped.
            dead.Clear();
            foreach (var pair in scannedImagePaints)
            {
                Image source = pair.Value.Source;
                Image paint = pair.Value.Paint;
                if (source == null || paint == null)
                {
                    dead.Add(pair.Key);
                    continue;
                }
                // Sliced, tiled and filled Images, and ones at or under 0.01 alpha, aren't
                // painted.
                bool shown = source.isActiveAndEnabled && source.type == Image.Type.Simple && source.color.a > 0.01f;
                Material material = shown ? AddOnMaterial(source.sprite, ColorOf(source.material)) : null;
                Sprite sprite = material != null ? source.sprite : shown ? PaintOf(source.sprite, ColorOf(source.material), Part.Body) : null;
                AddOns.SetMaterial(paint, material);
                bool visible = sprite != null;
                if (paint.gameObject.activeSelf != visible) paint.gameObject.SetActive(visible);
                if (!visible) continue;
                if (paint.sprite != sprite) paint.sprite = sprite;
                paint.preserveAspect = source.preserveAspect;
                paint.color = source.color;
            }
            Forget(scannedImagePaints, entry => entry.Paint);
        }

        /// <summary>Destroys the overlays of the entries in <see cref="dead"/> and drops the entries.</summary>
        private static void Forget<T>(Dictionary<int, T> entries, Func<T, Component> paintOf)
        {
            // Works through the ids the caller put in dead and then empties it; each overlay
            // leaves ours before Unity destroys it, later in the frame.
            foreach (int id in dead)
            {
                Component paint = paintOf(entries[id]);
                if (paint != null)
                {
                    ours.Remove(paint.GetInstanceID());
                    UnityEngine.Object.Destroy(paint.gameObject);
                }
                entries.Remove(id);
            }
            dead.Clear();
        }

        private static void HideAll()
        {
            // Overlays are hidden, not destroyed, so the entries stay for when an extra colour
            // comes back; only entries whose source or overlay is gone are dropped. Lobby overlays
            // are left alone.
            if (rendererPaints.Count == 0 && scannedImagePaints.Count == 0) return;
            dead.Clear();
            foreach (var pair in rendererPaints)
            {
                if (pair.Value.Source == null || pair.Value.Paint == null) dead.Add(pair.Key);
                else if (pair.Value.Paint.enabled) pair.Value.Paint.enabled = false;
            }
            Forget(rendererPaints, entry => entry.Paint);
            foreach (var pair in scannedImagePaints)
            {
                if (pair.Value.Source == null || pair.Value.Paint == null) dead.Add(pair.Key);
                else if (pair.Value.Paint.gameObject.activeSelf) pair.Value.Paint.gameObject.SetActive(false);
            }
            Forget(scannedImagePaints, entry => entry.Paint);
        }

        internal static void OnMenus()
        {
            // Lets each player be logged again in the next round.
            logged.Clear();
        }

        /// <summary>Tints an ability platform in the main colour of the player it belongs to, keeping its alpha.</summary>
        internal static void PaintAbilityPlatform(SpriteRenderer platform, Material playerMaterial)
        {
            // A material that is no player's, or a colour without a main colour, leaves the
            // platform as it is.
            if (platform == null || playerMaterial == null) return;
            string color = ColorOf(playerMaterial);
            Color main;
            if (color == null || !TryMainColor(color, out main)) return;
            main.a = platform.color.a;
            platform.color = main;
        }

        private static bool TryMainColor(string color, out Color main)
        {
            // Rainbow uses the top of the band (hue 0), norway the flag's red, and a list colour
            // the main colour of its first frame, remembered under "name@0", the key Paint uses
            // for the same colour's arrow.
            if (color == Cosmetics.RainbowColor)
            {
                main = Band(0f);
                return true;
            }
            if (color == Cosmetics.NorwayColor)
            {
                main = FlagRed;
                return true;
            }
            Color32[] picture; int width, height;
            Cosmetics.ListColor named = Cosmetics.FindColor(color);
            if (named == null || !named.TryGetPixels(0, out picture, out width, out height) || picture == null)
            {
                main = default(Color);
                return false;
            }
            main = Remembered(mainColors, color + FrameSeparator + 0, () => MainColor(picture, width, height));
            return true;
        }
    }
}
