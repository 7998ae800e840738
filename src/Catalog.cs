/*
 * Fetches a list of cosmetic items and the pictures it names, checks every item, and hands the
 * usable ones to the game's cosmetics and map-style stores. Load is a coroutine. It first applies
 * any list saved from an earlier run, then fetches the list from the sources in order. Next it
 * downloads each named picture, using ETags to skip pictures that haven't changed, and removes
 * saved pictures and tags the list no longer names. Finally it saves the list and applies it.
 * Parse turns JSON into Entry records and collects problems without stopping, while Apply parses
 * again, logs those problems and builds game items from entries whose saved pictures exist. Every
 * saved file sits under one cache folder, reached through SavedPath, and ETags are stored by host
 * and path in a text file there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace BoplCosmetics
{
    /// The online cosmetics list: a small JSON file in a repository says what
    /// hats, colours, glasses and map styles there are, and each item's
    /// picture file is downloaded beside it and saved for next time. An item
    /// can be worn by everyone, or just by its owners' Steam IDs.
    internal static class Catalog
    {
        /// <summary>
        /// The list's file name, both at each source and in the cache folder; Load saves downloaded
        /// text under it and reads it back at the next start.
        /// </summary>
        public const string ListName = "cosmetics.json";
        /// <summary>
        /// Parse rejects a list whose "format" differs from this. A higher number is reported as
        /// needing a newer mod, a missing or lower one as having no format, and either way no items
        /// come back.
        /// </summary>
        public const int Format = 1;
        /// <summary>
        /// Size limits in bytes: a list over 512 KiB or a picture over 1 MiB counts as a failed
        /// download from that source, as does a list that isn't JSON.
        /// </summary>
        private const int MaxListBytes = 512 * 1024;
        private const int MaxPictureBytes = 1024 * 1024;
        /// <summary>
        /// Counts a colour's own picture too, so a list may name at most 7 further frames.
        /// </summary>
        private const int MaxFrames = 8;
        public const string HatType = "hat", ColorType = "color", GlassesType = "glasses", MapStyleType = "mapstyle";
        /// <summary>
        /// Saved files keep their repository paths below BepInEx's cache path, so "hats/x.png" is
        /// stored as hats/x.png inside this folder.
        /// </summary>
        private static string CacheDir => Path.Combine(Paths.CachePath, "BoplCosmetics");
        /// <summary>
        /// Kept at the top of the cache folder beside the list, where ForgetUnlisted, which only
        /// looks in sub folders, never deletes it.
        /// </summary>
        private const string TagsName = "etags.txt";

        /// <summary>
        /// One item that passed Parse's checks. Picture is null for personal built-in colours and
        /// map styles, Recipe is set only for map styles, the eye points only for glasses, and
        /// Frames and Fps only for a non-personal colour with valid frames.
        /// </summary>
        internal sealed class Entry
        {
            public string Type, Id, Name, Picture;
            public float Width, Sink, Shift, RunTilt, RunSink; // how big it appears on a head, how far down, how far to one side, which way it tilts when the player moves
            public Vector2 BackEye, FrontEye;                  // the points of the two holes, seen in each direction
            public HashSet<ulong> Owners;                      // who can wear it; null = everyone
            public Color? Arrow;                               // the colour of a colour item's arrows; null keeps the flag's main colour
            public float Fps;                                  // how fast a Colors item's pictures alternate, in frames a second
            public FestivePaint.Recipe Recipe;                 // the recipe a map style paints a map from
            public List<string> Frames = new List<string>();   // a Colors item's further pictures; its own is the first
        }

        /// Where to get the list from: the main copy on GitHub's raw-file
        /// service, and a second copy on jsDelivr for when that one can't be
        /// reached — both are read off the repository's *main* branch.
        public static readonly string[] Sources =
        {
            "https://raw.githubusercontent.com/example-user/boplcosmetics/main/",
            "https://cdn.jsdelivr.net/gh/example-user/boplcosmetics@main/",
        };
        // Seconds to wait before each try again, when both of the above couldn't be reached.
        private static readonly float[] RetryDelays = { 20f, 60f, 180f, 600f };

        /// <summary>
        /// One lower-case letter or digit followed by up to 31 letters, digits or dashes: "top-hat"
        /// passes, while "-hat", "Top" and an empty id fail.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[a-z0-9][a-z0-9-]{0,31}$");
        // A picture's path: letters, digits, dashes and underlines, .png at the end — never .. or slashes at the start.
        private static readonly Regex PicturePattern = new Regex("^[A-Za-z0-9_-]+(/[A-Za-z0-9_-]+)*\\.png$");

        // ---- reading the list ----

        /// The items a list contains — the hats, colours, glasses and map
        /// styles; items of any other type are skipped. Problems aren't fatal:
        /// an item that's missing something or is malformed is left out on its
        /// own, saying which item it was.
        internal static List<Entry> Parse(string json, List<string> problems)
        {
            var entries = new List<Entry>();
            JObject document;
            // Malformed JSON ends parsing with a single problem and no entries; a download that
            // isn't JSON never gets here, as Load counts it as a failed one.
            try { document = JObject.Parse(json); }
            catch (Exception ex) { problems.Add("the list isn't valid JSON: " + ex.Message); return entries; }

            // A missing "format" reads as 0, so it gets the "no format" message rather than the
            // newer-version one.
            var format = document.Value<int?>("format") ?? 0;
            if (format != Format) { problems.Add(format > Format ? "the list is for a newer Bopl Cosmetics (format " + format + "); update the mod to see its items" : "the list has no \"format\": " + Format); return entries; }
            if (!(document["items"] is JArray items)) { problems.Add("the list has no \"items\""); return entries; }

            // Ids are tracked per type, so a hat and a pair of glasses may share an id while two
            // hats may not. Only these four keys exist, which is why the type filter below must
            // run before usedIds[type] is used.
            var usedIds = new Dictionary<string, HashSet<string>>
            {
                [HatType] = new HashSet<string>(), [ColorType] = new HashSet<string>(), [GlassesType] = new HashSet<string>(), [MapStyleType] = new HashSet<string>()
            };
            for (int i = 0; i < items.Count; i++)
            {
                // Positions are 1-based in messages, so the third element is reported as "item 3".
                if (!(items[i] is JObject item)) { problems.Add("item " + (i + 1) + " isn't an object"); continue; }
                string label = "item " + (i + 1);
                // Anything thrown while reading an item, such as a "width" that isn't a number,
                // drops that item alone; the catch reports it under label, which names the id once
                // one was read.
                try
                {
                    var type = item.Value<string>("type");
                    // Everything but hats, Colors, Glasses and Map styles: nothing to do with it here.
                    if (type != HatType && type != ColorType && type != GlassesType && type != MapStyleType) continue;

                    var id = item.Value<string>("id");
                    label = id != null ? "\"" + id + "\"" : label;
                    if (id == null || !IdPattern.IsMatch(id)) { problems.Add(label + ": the id must be 1 to 32 small letters, digits and dashes"); continue; }
                    // A personal built-in colour takes its owners from the list; the other built-in colours
                    // are for everyone and can't be listed.
                    var personal = type == ColorType && Cosmetics.IsPersonalBuiltInColor(id);
                    if (type == ColorType && !personal && (id == Cosmetics.NormalColor || Array.IndexOf(Cosmetics.BuiltInColors, id) >= 0))
                    { problems.Add(label + ": that's the name of a built-in colour for everyone; pick another id"); continue; }
                    // A listed map style can't take a built-in one's id.
                    if (type == MapStyleType && PlatformStyles.IsBuiltInId(id))
                    { problems.Add(label + ": that's the name of a built-in map style; pick another id"); continue; }

                    // The id is claimed before the picture, owners and other fields are checked,
                    // so an item rejected further down still blocks a later item with the same id,
                    // which is then reported as listed twice.
                    if (!usedIds[type].Add(id)) { problems.Add(label + ": listed twice"); continue; }

                    // A personal built-in colour and a map style have no picture of their own; the others do.
                    var hasPicture = !personal && type != MapStyleType;
                    // A null picture here also tells Load not to fetch anything for this entry,
                    // frames included.
                    var picture = hasPicture ? item.Value<string>("picture") : null;

                    // The example path in the message follows the type: a glasses item "round" is
                    // told glasses/round.png. Map styles never reach this check because hasPicture
                    // is false for them.
                    if (hasPicture && (picture == null || !PicturePattern.IsMatch(picture)))
                    { problems.Add(label + ": \"picture\" must be a .png path inside the repository, such as " + (type == ColorType ? "colors/" : type == GlassesType ? "glasses/" : "hats/") + id + ".png"); continue; }

                    // "owners" is required for every kept type; a missing or non-array value drops
                    // the item.
                    if (!(item["owners"] is JArray owners))
                    { problems.Add(label + ": \"owners\" must be a list of Steam IDs (or [\"*\"] for everyone)"); continue; }
                    var steamIds = new HashSet<ulong>();
                    var everyone = false;
                    foreach (var owner in owners)
                    {
                        // Only integer and string tokens are read, strings trimmed. A "*" anywhere
                        // makes the item everyone's even if IDs are listed too. A zero or
                        // non-numeric owner is reported but the item is still kept, and an empty
                        // array gives an empty set rather than null.
                        var text = owner.Type == JTokenType.Integer || owner.Type == JTokenType.String ? owner.ToString().Trim() : null;
                        if (text == "*") everyone = true;
                        else if (text != null && ulong.TryParse(text, out var steamId) && steamId > 0) steamIds.Add(steamId);
                        else problems.Add(label + ": \"" + owner + "\" isn't a Steam ID (the 17-digit number in a Steam profile link)");
                    }

                    // Both stay zero for every type but glasses.
                    var backEye = default(Vector2); var frontEye = default(Vector2);
                    if (type == GlassesType)
                    {
                        // TryPoint requires each number to lie within 0 to 1, and the two points
                        // must also be at least 0.01 apart. For example, [0.3, 0.5] and [0.305,
                        // 0.5] are rejected.
                        if (!TryPoint(item["backEye"], out backEye) || !TryPoint(item["frontEye"], out frontEye) || (frontEye - backEye).magnitude < 0.01f)
                        { problems.Add(label + ": \"backEye\" and \"frontEye\" must each be [across, down], shares of the picture (0 to 1) from its top left, and not the same spot"); continue; }
                    }

                    // ReadRecipe has already reported why when it returns null, so the item is
                    // just skipped.
                    var recipe = type == MapStyleType ? ReadRecipe(item, label, problems) : null;
                    if (type == MapStyleType && recipe == null) continue;

                    Color? arrow = null;
                    // A bad "arrow" is reported but, unlike most problems, keeps the item with
                    // Arrow left null.
                    if (type == ColorType && item["arrow"] != null)
                    {
                        if (item["arrow"].Type == JTokenType.String && TryHexColor(item.Value<string>("arrow"), out var arrowColor)) arrow = arrowColor;
                        else problems.Add(label + ": \"arrow\" must be a colour written \"#rrggbb\" (such as \"#0039a6\"); its arrows keep the flag's main colour");
                    }
                    var frames = new List<string>();
                    var fps = 0f;
                    // Personal built-in colours ignore "frames" and "fps"; for other colours they
                    // are read only when "frames" is present.
                    if (type == ColorType && !personal && item["frames"] != null)
                    {
                        var frameFiles = item["frames"] as JArray;
                        // Allows 1 to 7 extra files. The loop still collects every element, and
                        // any non-string or non-matching one turns framesOk false.
                        var framesOk = frameFiles != null && frameFiles.Count >= 1 && frameFiles.Count <= MaxFrames - 1;
                        if (framesOk) foreach (var frame in frameFiles)
                        { var f = frame.Type == JTokenType.String ? frame.ToString() : null; framesOk &= f != null && PicturePattern.IsMatch(f); frames.Add(f); }
                        // A present numeric "fps" is taken as given, a present non-number becomes
                        // null and fails the check below, and an absent "fps" defaults to 2
                        // pictures a second.
                        var fpsValue = item["fps"] != null && (item["fps"].Type == JTokenType.Float || item["fps"].Type == JTokenType.Integer) ? item.Value<float?>("fps") : item["fps"] != null ? null : (float?)2f;
                        // On failure the frames are cleared and Fps stays 0, so the colour is kept
                        // as a still picture. An fps of 40, or a frame named "a.gif", ends up
                        // here.
                        if (!framesOk || fpsValue is not float fpsNow || fpsNow < 0.25f || fpsNow > 30f)
                        { problems.Add(label + ": \"frames\" must be a list of 1 to " + (MaxFrames - 1) + " more .png pictures (shown after \"picture\"), and \"fps\" a number of pictures a second from 0.25 to 30; it shows only its first picture"); frames.Clear(); }
                        else fps = fpsNow;
                    }
                    // The name falls back to the id and is trimmed, then cut to 24 characters.
                    var name = (item.Value<string>("name") ?? id).Trim();
                    // Size and placement numbers are clamped rather than rejected, and missing
                    // ones take the defaults shown. For example, width 3 becomes 2 and sink -1
                    // becomes 0.
                    entries.Add(new Entry
                    {
                        Type = type, Id = id, Name = name.Length > 24 ? name.Substring(0, 24) : name,
                        Picture = picture,
                        Width = Mathf.Clamp(item.Value<float?>("width") ?? 0.8f, 0.2f, 2f),
                        Sink = Mathf.Clamp(item.Value<float?>("sink") ?? 0.4f, 0f, 1f),
                        Shift = Mathf.Clamp(item.Value<float?>("shift") ?? 0f, -1f, 1f),
                        RunTilt = Mathf.Clamp(item.Value<float?>("runTilt") ?? 0f, -45f, 45f),
                        RunSink = Mathf.Clamp(item.Value<float?>("runSink") ?? 0f, -0.5f, 0.5f),
                        Owners = everyone ? null : steamIds,
                        BackEye = backEye, FrontEye = frontEye, Arrow = arrow, Recipe = recipe, Frames = frames, Fps = fps,
                    });
                }
                catch (Exception ex) { problems.Add(label + ": " + ex.Message); }
            }
            return entries;
        }

        /// A map style's recipe: its grass's two shades — *grass*, [darkest,
        /// lightest] — and, if given, *stone*, three tints; *lights*, its bulbs — up to
        /// 12, each colour written "#rrggbb"; and *snow*, which is "none", "light", "medium" or
        /// "heavy", or a number of flakes (0 to 600). Null — with the problem
        /// said — when any of them is malformed.
        private static FestivePaint.Recipe ReadRecipe(JObject item, string label, List<string> problems)
        {
            // bad records the problem and returns null, so each failing check below both reports
            // and ends the recipe in one step.
            var bad = new Func<string, FestivePaint.Recipe>(text => { problems.Add(label + ": " + text); return null; });
            // "grass" is the only required part; both elements must be strings in #rrggbb form.
            if (!(item["grass"] is JArray grass) || grass.Count != 2
                || grass[0].Type != JTokenType.String || grass[1].Type != JTokenType.String
                || !TryHexColor(grass[0].Value<string>(), out var dark) || !TryHexColor(grass[1].Value<string>(), out var light))
                return bad("\"grass\" must be two colours written \"#rrggbb\": its darkest and its lightest shade");
            // Stone, Lights and Snow keep the Recipe's own defaults when the list leaves them out.
            var recipe = new FestivePaint.Recipe { GrassDark = dark, GrassLight = light };
            if (item["stone"] != null)
            {
                if (!(item["stone"] is JArray stone) || stone.Count != 3)
                    return bad("\"stone\" must be [red, green, blue] tints (0 to 3), such as [0.83, 0.99, 1.27]");
                recipe.Stone = new float[3];
                for (var index = 0; index < 3; index++)
                {
                    // && binds tighter than ||, so this rejects a value that isn't a number as
                    // well as one outside 0 to 3.
                    if (stone[index].Type != JTokenType.Float && stone[index].Type != JTokenType.Integer || stone[index].Value<float>() < 0f || stone[index].Value<float>() > 3f)
                        return bad("\"stone\" must be [red, green, blue] tints (0 to 3), such as [0.83, 0.99, 1.27]");
                    recipe.Stone[index] = stone[index].Value<float>();
                }
            }
            if (item["lights"] != null)
            {
                if (!(item["lights"] is JArray lights) || lights.Count < 1 || lights.Count > 12)
                    return bad("\"lights\" must be 1 to 12 bulb colours written \"#rrggbb\"");
                // One slot per listed bulb. The Color from TryHexColor converts implicitly to
                // Color32 on assignment.
                recipe.Lights = new Color32[lights.Count];
                for (var index = 0; index < lights.Count; index++)
                {
                    if (lights[index].Type != JTokenType.String || !TryHexColor(lights[index].Value<string>(), out var bulb))
                        return bad("\"lights\" must be 1 to 12 bulb colours written \"#rrggbb\"");
                    recipe.Lights[index] = bulb;
                }
            }
            if (item["snow"] != null)
            {
                var snow = item["snow"];
                // Names are trimmed and matched without regard to case, so " Heavy " gives 360
                // flakes. A number must be a JSON integer: 100.0 is rejected.
                var named = snow.Type == JTokenType.String ? snow.Value<string>().Trim().ToLowerInvariant() : null;
                if (named == "none") recipe.Snow = 0;
                else if (named == "light") recipe.Snow = FestivePaint.LightSnow;
                else if (named == "medium") recipe.Snow = FestivePaint.MediumSnow;
                else if (named == "heavy") recipe.Snow = FestivePaint.HeavySnow;
                // Or a number of flakes, from 0 to 600.
                else if (snow.Type == JTokenType.Integer && snow.Value<int>() >= 0 && snow.Value<int>() <= 600) recipe.Snow = snow.Value<int>();
                else return bad("\"snow\" must be none, light, medium, heavy or a number of flakes (0 to 600)");
            }
            return recipe;
        }

        /// <summary>
        /// Accepts exactly "#" and six hex digits after trimming, with no sign or alpha. For
        /// example, "#0039a6" gives v = 0x0039A6, so red 0, green 57/255 ≈ 0.22, blue 166/255 ≈
        /// 0.65 and alpha 1. Null or any other length returns false with color left at its default.
        /// </summary>
        internal static bool TryHexColor(string text, out Color color)
        {
            color = default;
            text = text?.Trim();
            if (text == null || text.Length != 7 || text[0] != '#' || !int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v)) return false;
            color = new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
            return true;
        }

        /// [across, down] shares (0 to 1) of the picture's own width and height, from its top left.
        private static bool TryPoint(JToken token, out Vector2 point)
        {
            point = default;
            // Both elements must be JSON numbers; a string such as "0.5" fails.
            if (!(token is JArray pair) || pair.Count != 2 || (pair[0].Type != JTokenType.Float && pair[0].Type != JTokenType.Integer) || (pair[1].Type != JTokenType.Float && pair[1].Type != JTokenType.Integer)) return false;
            var x = pair[0].Value<float>(); var y = pair[1].Value<float>();
            // Either axis outside 0 to 1 fails, e.g. [1.2, 0.5].
            if (x < 0f || x > 1f || y < 0f || y > 1f) return false;
            point = new Vector2(x, y);
            return true;
        }

        // ---- loading ----

        /// Coroutine: uses the saved list (if any) at once, then downloads the
        /// published list and the pictures it asks for, each from the source the
        /// list came from first and the other one after. A picture that hasn't
        /// changed since last time (by its saved ETag) isn't downloaded again, and
        /// one that can't be reached uses the copy from last time if there is one.
        /// The list is tried again a few times, further apart each time, if
        /// neither source can be reached. Pictures no longer on the list are
        /// deleted, so nothing keeps taking up room.
        internal static IEnumerator Load()
        {
            // Applying the saved list first lets last run's items be used while the network is
            // tried; with no saved list, only built-in items exist until a download succeeds.
            var saved = ReadSavedText(ListName);
            if (saved != null) Apply(saved, "saved");

            // The loop has no end condition and leaves only by break, either after a list arrives
            // or after the last retry. With four delays it makes up to five attempts, waiting 20,
            // 60, 180 and 600 seconds between them.
            for (var attempt = 0; ; attempt++)
            {
                string fresh = null;
                int from = -1;
                var errors = new List<string>();
                // Sources are tried in order, stopping at the first that returns a non-empty list
                // within the size limit; from remembers which one it was.
                for (var i = 0; i < Sources.Length && fresh == null; i++)
                {
                    using (var request = UnityWebRequest.Get(Sources[i] + ListName))
                    {
                        request.timeout = 20;
                        yield return request.SendWebRequest();
                        var bytes = request.result == UnityWebRequest.Result.Success ? request.downloadHandler.data : null;
                        // The size limit applies to the raw bytes; the handler's decoded text is
                        // what gets kept. A reply that isn't JSON, such as a login page, is no list.
                        if (bytes != null && bytes.Length > 0 && bytes.Length <= MaxListBytes && IsJson(request.downloadHandler.text)) { fresh = request.downloadHandler.text; from = i; }
                        else errors.Add(new Uri(Sources[i]).Host + ": " + (request.error ?? "empty, too big or not JSON"));
                    }
                }

                if (fresh != null)
                {
                    // What the list wants: the pictures the items ask for, and their saved ETags.
                    var entries = Parse(fresh, new List<string>());
                    // Problems are discarded here because Apply parses the same text again and
                    // logs them. Frames are queued only beside an own picture, so personal colours
                    // and map styles add nothing to fetch.
                    var files = new List<string>();
                    foreach (var entry in entries) if (entry.Picture != null) { files.Add(entry.Picture); files.AddRange(entry.Frames); }
                    // Tags are keyed by host and path, so a tag learned from one source is only
                    // ever sent back to that source.
                    var tags = ReadTags();

                    var downloaded = 0; var unchanged = 0; var failed = 0;
                    foreach (var file in files)
                    {
                        byte[] picture = null; var same = false; string pictureError = null;
                        // A conditional request is made only when a usable copy is already saved;
                        // without one, a 304 would leave nothing to show.
                        var haveCopy = IsPng(ReadSavedBytes(file));
                        for (var i = 0; i < Sources.Length && picture == null && !same; i++)
                        {
                            // Starts at the source that served the list and wraps around. With two
                            // sources and from = 1, it tries 1, then 0.
                            var source = Sources[(from + i) % Sources.Length];
                            var tagKey = TagKey(source, file);
                            using (var request = UnityWebRequest.Get(source + file))
                            {
                                request.timeout = 20;
                                if (haveCopy && tags.TryGetValue(tagKey, out var savedTag)) request.SetRequestHeader("If-None-Match", savedTag);
                                yield return request.SendWebRequest();
                                // A 304 ends the search and leaves the saved copy untouched,
                                // counted as unchanged.
                                if (haveCopy && request.responseCode == 304) { same = true; break; }
                                var bytes = request.result == UnityWebRequest.Result.Success ? request.downloadHandler.data : null;
                                // A reply that fails the PNG check or the size limit moves on to
                                // the next source, keeping only the latest error for the log.
                                if (IsPng(bytes) && bytes.Length <= MaxPictureBytes)
                                {
                                    picture = bytes;
                                    var etag = request.GetResponseHeader("ETag");
                                    // A new ETag replaces the old one under this source's key; a
                                    // reply without one leaves any stored tag in place.
                                    if (!string.IsNullOrEmpty(etag)) tags[tagKey] = etag;
                                }
                                else pictureError = request.error ?? "not a PNG, or over 1 MB";
                            }
                        }
                        // A failed picture keeps its old saved file because Save isn't called;
                        // Apply then uses that copy or leaves the item out.
                        if (same) unchanged++;
                        else if (picture != null) { Save(file, picture); downloaded++; }
                        else { failed++; Plugin.Log?.LogWarning("Couldn't download the picture " + file + " (" + pictureError + "); using the copy from last time if there is one."); }
                    }

                    // Skipped when the list yields no entries, for example when its format is
                    // newer, so such a list can't delete every saved picture and tag.
                    if (entries.Count > 0) ForgetUnlisted(files, tags);
                    SaveTags(tags);
                    Plugin.Log?.LogInfo("Online cosmetics pictures: " + downloaded + " downloaded, " + unchanged + " unchanged" + (failed > 0 ? ", " + failed + " not reached" : "") + ".");
                    // Saved before Apply runs, so the next start reads this same text as its saved
                    // list.
                    Save(ListName, Encoding.UTF8.GetBytes(fresh));
                    // from is the index that produced fresh, so the log names the host that
                    // actually served the list.
                    Apply(fresh, "downloaded from " + new Uri(Sources[from]).Host);
                    break;
                }

                // attempt indexes RetryDelays until it reaches the array's length; attempt 4 gives
                // up without waiting.
                var gaveUp = attempt >= RetryDelays.Length;
                Plugin.Log?.LogWarning("Couldn't download the online cosmetics list (" + string.Join("; ", errors.ToArray()) + "); " + (saved != null ? "using the copy from last time" : "only the built-in hats for now") + (gaveUp ? "." : "; trying again in " + RetryDelays[attempt] + " s."));
                if (gaveUp) break;
                // The realtime wait is unaffected by the game's time scale, so a paused or slowed
                // game still retries on schedule.
                yield return new WaitForSecondsRealtime(RetryDelays[attempt]);
            }
        }

        /// <summary>
        /// Turns list text into game items and passes each kind to its setter. It is called with
        /// the saved text first and again with a downloaded list, and which tells the two apart in
        /// the log.
        /// </summary>
        private static void Apply(string json, string which)
        {
            try
            {
                var problems = new List<string>();
                var entries = Parse(json, problems);
                // Each call logs its own list's problems, so the saved and the downloaded list
                // each report theirs.
                foreach (var problem in problems) Plugin.Log?.LogWarning("Online cosmetics list: " + problem + ".");

                var hats = new List<Cosmetics.Hat>(); var colors = new List<Cosmetics.ListColor>(); var glasses = new List<Cosmetics.Glasses>(); var builtIn = new Dictionary<string, HashSet<ulong>>(); var colorArrows = new Dictionary<string, Color>(); var styles = new List<PlatformStyles.StyleInfo>();
                // A Steam ID of 0 means no local player is known; nothing is then collected, and
                // the log line drops its "yours" part.
                var me = Cosmetics.LocalSteamId; var mine = new List<string>();
                foreach (var entry in entries)
                {
                    // This runs before the personal check, so a personal built-in colour can also
                    // set an arrow colour.
                    if (entry.Type == ColorType && entry.Arrow != null) colorArrows[entry.Id] = entry.Arrow.Value;
                    // Personal built-in colours carry only owners, where null means everyone. They
                    // need no picture and are never added to colors.
                    if (entry.Type == ColorType && Cosmetics.IsPersonalBuiltInColor(entry.Id)) { builtIn[entry.Id] = entry.Owners; if (me != 0 && (entry.Owners == null || entry.Owners.Contains(me))) mine.Add(Cosmetics.ColorName(entry.Id) + " (colour)"); continue; }
                    if (entry.Type == MapStyleType)
                    {
                        var style = new PlatformStyles.StyleInfo { Id = entry.Id, Name = entry.Name, Recipe = entry.Recipe, Owners = entry.Owners };
                        styles.Add(style);
                        if (me != 0 && style.CanUse(me)) mine.Add(style.Name + " (map style)");
                        continue;
                    }
                    // Hats, glasses and colours need their saved picture. One that Load couldn't
                    // fetch and was never saved leaves the item out until a later run has it.
                    var picture = ReadSavedBytes(entry.Picture);
                    if (!IsPng(picture)) { Plugin.Log?.LogWarning("Online cosmetics list: no picture for \"" + entry.Id + "\" yet; it's left out."); continue; }
                    if (entry.Type == GlassesType) { var pair = new Cosmetics.Glasses { Id = entry.Id, Name = entry.Name, Picture = picture, Owners = entry.Owners, BackEye = entry.BackEye, FrontEye = entry.FrontEye }; glasses.Add(pair); if (me != 0 && pair.CanWear(me)) mine.Add(pair.Name + " (glasses)"); continue; }
                    // Frames are read in order after the colour's own picture. If any frame file
                    // is missing, the whole animation is dropped and the colour stays still,
                    // rather than playing a partial loop.
                    if (entry.Type == ColorType) { var colour = new Cosmetics.ListColor { Id = entry.Id, Name = entry.Name, Picture = picture, Owners = entry.Owners }; if (entry.Frames.Count > 0) { var pictures = new List<byte[]> { picture }; foreach (var file in entry.Frames) { var more = ReadSavedBytes(file); if (!IsPng(more)) { Plugin.Log?.LogWarning("Online cosmetics list: no picture " + file + " for \"" + entry.Id + "\" yet; it stays still for now."); pictures = null; break; } pictures.Add(more); } if (pictures != null) { colour.Frames = pictures; colour.Fps = entry.Fps; } } colors.Add(colour); if (me != 0 && colour.CanWear(me)) mine.Add(colour.Name + " (colour)"); continue; }
                    var hat = new Cosmetics.Hat { Id = entry.Id, Name = entry.Name, Picture = picture, Width = entry.Width, Sink = entry.Sink, Shift = entry.Shift, RunTilt = entry.RunTilt, RunSink = entry.RunSink, Owners = entry.Owners };
                    hats.Add(hat);
                    if (me != 0 && hat.CanWear(me)) mine.Add(hat.Name);
                }
                // The setters run only once the loop has finished, so an exception before them is
                // logged and leaves whatever an earlier call set.
                Cosmetics.SetOnlineHats(hats);
                Cosmetics.SetArrowColors(colorArrows);
                Cosmetics.SetListColors(colors);
                Cosmetics.SetBuiltInColorOwners(builtIn);
                Cosmetics.SetOnlineGlasses(glasses);
                PlatformStyles.SetListStyles(styles);
                Plugin.Log?.LogInfo("Online cosmetics list (" + which + "): " + hats.Count + " hat(s), " + colors.Count + " colour(s), " + glasses.Count + " pair(s) of glasses, " + styles.Count + " map style(s)" + (me == 0 ? "." : "; yours: " + (mine.Count > 0 ? string.Join(", ", mine.ToArray()) : "none") + "."));
            }
            catch (Exception ex) { Plugin.Log?.LogError("Couldn't use the online cosmetics list: " + ex); }
        }

        // ---- the saved copy, and the pictures' ETags ----

        /// What a picture's ETag is saved under in the etags file: the
        /// source's host and the picture's path, so each source's tags are
        /// kept apart.
        internal static string TagKey(string source, string file) => new Uri(source).Host + " " + file;
        private static Dictionary<string, string> ReadTags() => ParseTags(ReadSavedText(TagsName));
        /// The saved ETags, one "host path etag" per line; a line without its three parts isn't taken in.
        internal static Dictionary<string, string> ParseTags(string text)
        {
            var tags = new Dictionary<string, string>();
            foreach (var line in (text ?? "").Split(new[] { '\n' }))
            {
                // Splitting into at most three parts keeps an ETag that contains spaces whole. A
                // trailing \r is dropped so Windows line endings read the same, and a later line
                // for the same key overwrites an earlier one.
                var parts = line.TrimEnd('\r').Split(new[] { ' ' }, 3);
                if (parts.Length == 3 && parts[2].Length > 0) tags[parts[0] + " " + parts[1]] = parts[2];
            }
            return tags;
        }

        /// <summary>
        /// Writes one "host path etag" line per tag, the form ParseTags reads back; an empty
        /// dictionary writes an empty file.
        /// </summary>
        internal static string FormatTags(Dictionary<string, string> tags)
        {
            var lines = new List<string>();   // Sorted, so the file doesn't change just because tags were read into a different order
            foreach (var pair in tags) lines.Add(pair.Key + " " + pair.Value);
            // Ordinal sorting doesn't depend on the machine's culture, so the same tags always
            // produce the same file.
            lines.Sort(StringComparer.Ordinal);
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Save only logs a failure, so a lost tags file just means pictures are downloaded in full
        /// on the next run.
        /// </summary>
        private static void SaveTags(Dictionary<string, string> tags) => Save(TagsName, Encoding.UTF8.GetBytes(FormatTags(tags)));

        /// Deletes saved pictures in the cache's sub folders that aren't on the
        /// new list, and forgets the ETags of pictures that aren't on it.
        private static void ForgetUnlisted(List<string> files, Dictionary<string, string> tags)
        {
            try
            {
                // Paths are compared as full paths ignoring case, so different separators or
                // casing of the same file still match.
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in files) keep.Add(Path.GetFullPath(SavedPath(file)));
                // With no cache folder, the method returns here and the tags are left as they are.
                if (!Directory.Exists(CacheDir)) return;
                var removed = 0;
                // Only .png files inside sub folders are examined, so the list and the etags file
                // at the top level are never deleted.
                foreach (var source in Directory.GetDirectories(CacheDir))
                    foreach (var path in Directory.GetFiles(source, "*.png", SearchOption.AllDirectories))
                        if (!keep.Contains(Path.GetFullPath(path))) { File.Delete(path); removed++; }
                var forget = new List<string>();
                var listed = new HashSet<string>(files, StringComparer.Ordinal);
                // Tags are matched by path alone, whatever the host, so a listed picture keeps its
                // tags for every source. A key without a space is dropped.
                foreach (var key in tags.Keys) { var space = key.IndexOf(' '); if (space < 0 || !listed.Contains(key.Substring(space + 1))) forget.Add(key); }
                foreach (var key in forget) tags.Remove(key);
                if (removed > 0) Plugin.Log?.LogInfo("Deleted " + removed + " saved picture(s) no longer on the online cosmetics list.");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("Couldn't tidy the saved cosmetics pictures: " + ex.Message); }
        }

        private static bool IsJson(string text) { try { JObject.Parse(text); return true; } catch (Exception) { return false; } }

        /// <summary>
        /// Requires more than 8 bytes and checks that the first four match fixed signature values;
        /// the rest of the data isn't examined, and null counts as no picture.
        /// </summary>
        internal static bool IsPng(byte[] bytes) { return bytes != null && bytes.Length > 8 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71; }

        /// Saved under the mod's cache folder, by its path within the repository.
        private static string SavedPath(string relative) { return Path.Combine(CacheDir, relative.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Null when the file is absent or can't be read.
        /// </summary>
        private static string ReadSavedText(string relative) { var bytes = ReadSavedBytes(relative); return bytes == null ? null : Encoding.UTF8.GetString(bytes); }
        private static byte[] ReadSavedBytes(string relative)
        {
            // Any read error, such as a locked file, is treated as no saved copy.
            try { var path = SavedPath(relative); return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch (Exception) { return null; }
        }

        private static void Save(string relative, byte[] bytes)
        {
            // Missing folders for nested paths such as hats/x.png are created first; a failure is
            // logged and otherwise ignored.
            try { var path = SavedPath(relative); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, bytes); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Couldn't save " + relative + " for next time: " + ex.Message); }
        }
    }
}
