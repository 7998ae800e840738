/*
 * Keeps an on-disk cache of painted slime pictures, keyed by picture key. Remember adds an index
 * entry and writes the picture's gzipped RGBA bytes on a pool thread. Tick saves the index at most
 * every five seconds. In a lobby, Tick also gathers the wanted colours, reads cached pictures back
 * one at a time on a pool thread, registers them and paints them ahead for each wanted colour and
 * remembered part. The entries dictionary is loaded lazily and is used only on the calling thread;
 * pool threads touch only pixel files and the loaded/loadDone pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace BoplCosmetics
{
    // Slime pictures that were painted, written down on this machine: each picture's pixels
    // with its name and metrics, and which parts of it were painted. In a lobby they're read
    // back and painted ahead for the colours in play, so a colour shows without waiting for
    // the picture to be painted first. The folder is cleared when the game's version changes.
    internal static class Preload
    {
        private const string IndexName = "pictures.txt";

        // The index and the folder are rewritten only when something new has been painted,
        // and when loaded data is used it's read whole on a thread before anything is set.
        private sealed class Entry
        {
            /// <summary>
            /// File is the hash-derived name of the pixel file. Parts holds Rainbow.Part names as
            /// strings, which are parsed back when painting.
            /// </summary>
            public string Key, File, Name;
            public int Width, Height;
            public Rect Rect;
            public Vector2 Offset, Pivot;
            public float PixelsPerUnit;
            public HashSet<string> Parts = new HashSet<string>();
        }
        private static Dictionary<string, Entry> entries;
        /// <summary>
        /// Set when an entry or a new part is added, and cleared when Tick saves the index;
        /// nextSave spaces those saves at least five seconds apart.
        /// </summary>
        private static bool dirty;
        private static float nextSave;

        internal static string Folder => Path.Combine(Path.Combine(BepInEx.Paths.CachePath, "BoplCosmetics"), "slime-pictures");

        // A colour seen in the lobby, painted ahead at the next tick.
        internal static void SawLobbyColor(string color)
        {
            // Gathered here and used by the next Tick in a lobby; outside a lobby, Tick discards
            // them.
            if (color != null && color != Cosmetics.NormalColor) lobbyColors.Add(color);
        }

        // A picture about to be painted gets its pixels written down, together with the
        // colour part painted on it - so the next game's lobby can paint it ahead.
        internal static void Remember(SpritePixels.Picture pic, Rainbow.Part? part)
        {
            // Load is called to fill entries; it returns true on every path, so only a null
            // picture or null pixels stop here.
            if (pic == null || pic.Pixels == null || !Load()) return;
            string partName = part?.ToString();
            if (entries.TryGetValue(pic.Key, out Entry known))
            {
                // A known picture only gains the part; its pixels aren't written again.
                // HashSet.Add returns false for a duplicate, so dirty is set only when the part is
                // new.
                if (partName != null) dirty |= known.Parts.Add(partName);
                return;
            }
            Entry entry = new Entry { Key = pic.Key, File = FileFor(pic.Key), Name = pic.Name, Width = pic.Width, Height = pic.Height, Rect = pic.Rect, Offset = pic.Offset, Pivot = pic.Pivot, PixelsPerUnit = pic.PixelsPerUnit };
            if (partName != null) entry.Parts.Add(partName);
            entries[pic.Key] = entry;
            dirty = true;
            // The entry is in the index before the pool thread has written its file. A read that
            // finds the file missing or short gets null, through the catch or the size check.
            Color32[] pixels = pic.Pixels;
            string path = Path.Combine(Folder, entry.File);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    // Four bytes per pixel in r, g, b, a order, the layout ReadPicture expects; a
                    // 32×32 picture gives 4096 bytes before compression.
                    byte[] raw = new byte[pixels.Length * 4];
                    for (int j = 0; j < pixels.Length; j++)
                    {
                        Color32 c = pixels[j];
                        raw[4 * j] = c.r; raw[4 * j + 1] = c.g; raw[4 * j + 2] = c.b; raw[4 * j + 3] = c.a;
                    }
                    using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
                    using (GZipStream gz = new GZipStream(file, CompressionMode.Compress)) gz.Write(raw, 0, raw.Length);
                }
                catch (Exception) { }   // preloading is a nicety: a failed write just means the next lobby waits like always
            });
        }

        /// <summary>
        /// The sorted, comma-joined wanted colours from the last queueing, compared on each Tick to
        /// spot a change.
        /// </summary>
        private static string preloadedFor = "";
        private static readonly Queue<Entry> toLoad = new Queue<Entry>();
        private static Entry loading;
        /// <summary>
        /// Both fields are volatile because a pool thread writes them and Tick reads them. loaded
        /// is written before loadDone, so once loadDone reads true, loaded holds that read's
        /// result.
        /// </summary>
        private static volatile SpritePixels.Picture loaded;
        private static volatile bool loadDone;
        /// <summary>
        /// Forces one queueing on the first lobby Tick, even when no colours are wanted and the
        /// joined list "" equals the starting preloadedFor.
        /// </summary>
        private static bool queuedThisSession;
        private static readonly List<string> wanted = new List<string>();
        private static readonly HashSet<string> lobbyColors = new HashSet<string>();

        internal static void Tick(IList<string> inPlay)
        {
            if (!Load()) return;
            if (dirty && Time.unscaledTime >= nextSave)
            {
                nextSave = Time.unscaledTime + 5f;
                dirty = false;
                SaveIndex();
            }
            // Outside a lobby nothing is read, though the save above still runs.
            if (!HatPicker.InLobby) { lobbyColors.Clear(); return; }

            wanted.Clear();
            foreach (string color in inPlay) Add(color);
            foreach (string color in lobbyColors) Add(color);
            Add(Cosmetics.LocalOnlineColor);
            lobbyColors.Clear();
            // Sorting makes the joined list independent of order: colours a and b give "a,b"
            // whichever was seen first, so only a change in the set re-queues.
            wanted.Sort(StringComparer.Ordinal);
            string list = string.Join(",", wanted.ToArray());
            if (list != preloadedFor || !queuedThisSession)
            {
                // Every remembered picture is queued again whenever the wanted colours change.
                preloadedFor = list; queuedThisSession = true;
                toLoad.Clear();
                foreach (Entry e in entries.Values) toLoad.Enqueue(e);
            }
            // One picture is read at a time: paint what's read, start the next read, and
            // look again next time.
            if (loading != null && loadDone)
            {
                SpritePixels.Picture pic = loaded;
                if (pic != null) { SpritePixels.Register(pic); PaintFor(loading, pic); }
                loading = null;
            }
            // The loop stops while a read is in flight or once six or more background paints are
            // running. Pictures SpritePixels already knows are painted straight away without a
            // read, so several can go in one Tick.
            while (loading == null && toLoad.Count > 0 && Rainbow.BackgroundPaints < 6)
            {
                Entry entry = toLoad.Dequeue();
                if (SpritePixels.IsKnown(entry.Key)) { PaintFor(entry, SpritePixels.KnownPicture(entry.Key)); continue; }
                loading = entry; loadDone = false; loaded = null;
                string path = Path.Combine(Folder, entry.File);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { loaded = ReadPicture(entry, path); } catch (Exception) { loaded = null; }
                    loadDone = true;
                });
            }
        }

        private static void PaintFor(Entry entry, SpritePixels.Picture pic)
        {
            if (pic == null) return;
            foreach (string color in wanted)
            {
                Cosmetics.ListColor def = Cosmetics.FindColor(color);
                // Colours found by FindColor get FrameCount frames, except on board pictures;
                // unknown colours and board pictures get one.
                int frames = def != null && !Rainbow.IsBoardPicture(entry.Name) ? def.FrameCount : 1;
                foreach (string partName in entry.Parts)
                {
                    Rainbow.Part part;
                    // Part names that don't parse, such as one from a hand-edited index, are
                    // skipped.
                    if (!Enum.TryParse(partName, out part)) continue;
                    Rainbow.PaintAhead(pic, color, part);
                    // Only Body and Bow get every frame: with FrameCount 3 they paint color,
                    // color@1 and color@2, while other parts paint only color.
                    if (part == Rainbow.Part.Body || part == Rainbow.Part.Bow)
                        for (int f = 1; f < frames; f++) Rainbow.PaintAhead(pic, color + "@" + f, part);
                }
            }
        }

        private static void Add(string color)
        {
            // Keyed by NormalizeColor's result, so inputs it maps to the same key are added once,
            // and "normal" is never added.
            string key = Cosmetics.NormalizeColor(color);
            if (key != Cosmetics.NormalColor && !wanted.Contains(key)) wanted.Add(key);
        }

        private static SpritePixels.Picture ReadPicture(Entry e, string path)
        {
            byte[] raw;
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (GZipStream gz = new GZipStream(file, CompressionMode.Decompress))
            using (MemoryStream mem = new MemoryStream()) { gz.CopyTo(mem); raw = mem.ToArray(); }
            if (raw.Length != e.Width * e.Height * 4) return null;   // stale or torn file: rebuilt when this picture is next painted
            Color32[] pixels = new Color32[e.Width * e.Height];
            for (int j = 0; j < pixels.Length; j++)
                pixels[j] = new Color32(raw[4 * j], raw[4 * j + 1], raw[4 * j + 2], raw[4 * j + 3]);
            return new SpritePixels.Picture { Key = e.Key, Name = e.Name, Pixels = pixels, Width = e.Width, Height = e.Height, Rect = e.Rect, Offset = e.Offset, Pivot = e.Pivot, PixelsPerUnit = e.PixelsPerUnit };
        }

        internal static string FileFor(string key)
        {
            // Hashing gives each key a fixed name of 32 lowercase hex digits plus ".bin.gz",
            // whatever characters the key holds, and the same key always gets the same file.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb + ".bin.gz";
            }
        }

        private static bool Load()
        {
            // entries is set before the try, so a failed read leaves an empty index and Load isn't
            // tried again this session.
            if (entries != null) return true;
            entries = new Dictionary<string, Entry>();
            try
            {
                string path = Path.Combine(Folder, IndexName);
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    // On a version mismatch, or an empty index, the index lines are ignored and
                    // the cached pixel files are deleted; the next save writes the running
                    // version.
                    if (lines.Length > 0 && lines[0] == "game " + Application.version)
                    {
                        for (int i = 1; i < lines.Length; i++)
                        {
                            Entry e = ParseLine(lines[i]);
                            // Entries whose pixel file is gone are dropped, and a later line with
                            // the same key replaces an earlier one.
                            if (e != null && File.Exists(Path.Combine(Folder, e.File))) entries[e.Key] = e;
                        }
                    }
                    else if (Directory.Exists(Folder))
                        foreach (string stale in Directory.GetFiles(Folder, "*.bin.gz")) File.Delete(stale);   // the game changed: its pictures are new
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"Couldn't read the remembered slime pictures: {e.Message}"); }
            return true;
        }

        private static void SaveIndex()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                List<string> lines = new List<string> { "game " + Application.version };
                foreach (Entry e in entries.Values) lines.Add(FormatLine(e));
                File.WriteAllLines(Path.Combine(Folder, IndexName), lines.ToArray());
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"Couldn't save the remembered slime pictures: {e.Message}"); }
        }

        /// <summary>
        /// "R" keeps enough digits to parse back to the same float, and the invariant culture keeps
        /// the decimal point a dot on any locale.
        /// </summary>
        private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

        // One tab-separated line per picture: key, file, name, size, rect, offset, pivot,
        // pixels per unit and the painted parts.
        private static string FormatLine(Entry e)
        {
            // Parts are sorted so the same set always writes the same line.
            List<string> parts = new List<string>(e.Parts);
            parts.Sort(StringComparer.Ordinal);
            return string.Join("\t", new string[]
            {
                e.Key, e.File, e.Name, e.Width.ToString(CultureInfo.InvariantCulture), e.Height.ToString(CultureInfo.InvariantCulture),
                F(e.Rect.x), F(e.Rect.y), F(e.Rect.width), F(e.Rect.height),
                F(e.Offset.x), F(e.Offset.y), F(e.Pivot.x), F(e.Pivot.y), F(e.PixelsPerUnit),
                string.Join(",", parts.ToArray())
            });
        }

        private static Entry ParseLine(string line)
        {
            string[] f = line.Split('\t');
            // A line with more or fewer than fifteen fields, such as one whose name holds a tab,
            // is skipped. A bad number throws instead, and Load's catch then stops reading the
            // rest of the index.
            if (f.Length != 15) return null;
            Func<int, float> n = i => float.Parse(f[i], CultureInfo.InvariantCulture);
            Entry e = new Entry
            {
                Key = f[0], File = f[1], Name = f[2],
                Width = int.Parse(f[3], CultureInfo.InvariantCulture), Height = int.Parse(f[4], CultureInfo.InvariantCulture),
                Rect = new Rect(n(5), n(6), n(7), n(8)), Offset = new Vector2(n(9), n(10)), Pivot = new Vector2(n(11), n(12)), PixelsPerUnit = n(13)
            };
            foreach (string part in f[14].Split(',')) if (part.Length > 0) e.Parts.Add(part);
            if (!e.File.EndsWith(".bin.gz", StringComparison.Ordinal) || e.File.IndexOfAny(new[] { '/', '\\' }) >= 0) return null;   // a hand-edited index can't point outside the cache
            return e;
        }

        // Whether a picture's entry comes back unchanged through the index format; needs no
        // game assets.
        internal static bool RoundTrips(string key, string name, int width, int height, float ppu, string[] parts)
        {
            // Fractional values such as 1.5 and 3.75 check that floats come back exactly. File
            // comes from FileFor, so the entry passes ParseLine's file-name check.
            Entry e = new Entry { Key = key, File = FileFor(key), Name = name, Width = width, Height = height, Rect = new Rect(1.5f, 2f, width, height), Offset = new Vector2(0.25f, 0f), Pivot = new Vector2(width / 2f, 3.75f), PixelsPerUnit = ppu };
            foreach (string part in parts) e.Parts.Add(part);
            Entry back = ParseLine(FormatLine(e));
            return back != null && back.Key == key && back.Name == name && back.Width == width && back.Height == height && back.Rect == e.Rect && back.Offset == e.Offset && back.Pivot == e.Pivot && back.PixelsPerUnit == ppu && back.Parts.SetEquals(e.Parts);
        }
    }
}
