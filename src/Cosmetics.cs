/*
 * Holds the catalogue of hats, glasses and slime colours, and decides what each lobby box and each
 * player wears. The Set methods replace the online parts of the catalogue, and each one raises
 * CatalogVersion. Init must run before choices reach the config: it binds the config entries, and
 * Load fills the per-box slots from them; every local change then writes back through Save.
 * Online, every box reads and writes your own config value, and other players' ids come from
 * CosmeticsSync; the Allowed methods filter both by owner. RememberLobby copies the ready boxes'
 * choices into lists that the ...OfPlayer methods read during a local match.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BoplCosmetics;

// Cosmetics: hats, glasses and the slime's colour (rainbow, Norway, or a colour from the online list).
// In an online game you wear your own choice, which is shared through your Steam member data and read
// from everyone else's. In a local game each lobby box keeps its own choice.
internal static partial class Cosmetics
{
    /// <summary>
    /// Key under which a player's hat id sits in Steam lobby member data; the glasses and the
    /// colour each have their own key.
    /// </summary>
    public const string MemberDataKey = "bopl_tweaks_hat";
    /// <summary>
    /// Hat id meaning no hat; Allowed, Normalize and the box lookups fall back to it for unknown or
    /// forbidden ids.
    /// </summary>
    public const string NoHat = "none";
    public const string GlassesMemberDataKey = "bopl_cosmetics_glasses";
    public const string NoGlasses = "none";

    /// <summary>
    /// Your own glasses, used online, and the comma-separated per-box string for local games; both
    /// stay null until Init binds them.
    /// </summary>
    static ConfigEntry<string> yourGlasses;
    static ConfigEntry<string> localGlasses;
    /// <summary>
    /// When false, every ...OfPlayer lookup returns no hat, no glasses and the normal colour,
    /// whatever was chosen.
    /// </summary>
    public static bool Shown;
    static ConfigEntry<string> yourHat;
    static ConfigEntry<string> localHats;

    // The hats this mod knows (in order): the built-in ones first, then the ones from the online list.
    // CatalogVersion counts changes to the lists.
    public static IReadOnlyList<Hat> Hats => hats;
    /// <summary>
    /// Raised by one each time the hats, the glasses or the list colours are replaced, so a change
    /// to any of the lists shows as a new number.
    /// </summary>
    public static int CatalogVersion { get; private set; }

    // Replaces the online hats; the built-in hats stay first. Your own choice is kept either way.
    internal static void SetOnlineHats(List<Hat> online)
    {
        // The built-in hats go in first, so an online hat that reuses a built-in id, in any letter
        // case, is dropped; among online duplicates the first one wins.
        var fresh = new List<Hat>(BuiltIn);
        foreach (var h in online)
            if (Find(fresh, h.Id) == null) fresh.Add(h);
        // A new list replaces the old one, which is never modified, so code still iterating the
        // old one isn't disturbed.
        hats = fresh;
        CatalogVersion++;
    }

    internal static readonly bool OnScoreboard = false;

    /// <summary>
    /// File names a picture embedded in the assembly under the BoplCosmetics.Hats prefix, which
    /// LoadSprite reads when the sprite is first needed.
    /// </summary>
    static readonly Hat[] BuiltIn =
    {
        new Hat { Id = "propeller", Name = "Propeller Cap", File = "propeller.png", Width = 0.95f, Sink = 0.55f },
        new Hat { Id = "cone",      Name = "Traffic Cone",  File = "cone.png",      Width = 0.80f, Sink = 0.30f, Shift = -0.23f },
    };
    static List<Hat> hats = new List<Hat>(BuiltIn);

    // The glasses sent on the online list, and the same per box.
    static List<Glasses> glasses = new List<Glasses>();
    static readonly Dictionary<int, string> slotGlasses = new Dictionary<int, string>();   // box -> the glasses its player wears
    /// <summary>
    /// Assigned only by RememberLobby, with one entry per ready box in box order; it is indexed by
    /// player id minus one.
    /// </summary>
    static List<string> readyGlasses = new List<string>();   // a local game's lobby, box by box

    public static IReadOnlyList<Glasses> AllGlasses => glasses;

    internal static void SetOnlineGlasses(List<Glasses> online)
    {
        // There are no built-in glasses, so the list holds only online entries; a duplicate id, in
        // any letter case, is dropped after the first.
        var fresh = new List<Glasses>();
        foreach (var g in online)
            if (FindGlasses(fresh, g.Id) == null) fresh.Add(g);
        glasses = fresh;
        CatalogVersion++;
    }

    public static Glasses FindGlasses(string id) => FindGlasses(glasses, id);
    static Glasses FindGlasses(List<Glasses> list, string id)
    {
        // Null or empty ids match nothing, so they read as no glasses.
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var g in list) if (string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)) return g;
        return null;
    }

    public static List<Glasses> PickableGlasses()
    {
        var steamId = LocalSteamId;
        var result = new List<Glasses>();
        // Only glasses the local account may wear are offered, in catalogue order.
        foreach (var g in glasses) if (g.CanWear(steamId)) result.Add(g);
        return result;
    }

    /// <summary>
    /// Returns the catalogue's own spelling when the player may wear the glasses: if the list has
    /// "abc", an id of "ABC" gives "abc". Unknown, empty or owner-restricted ids give NoGlasses.
    /// </summary>
    public static string AllowedGlasses(string id, ulong steamId)
    {
        var g = FindGlasses(id);
        return g != null && g.CanWear(steamId) ? g.Id : NoGlasses;
    }

    public static string GlassesName(string id) => FindGlasses(id)?.Name ?? "No glasses";

    /// <summary>
    /// Checked again on each read, so a config value naming glasses that were removed from the
    /// list, or aren't owned, reads as none.
    /// </summary>
    public static string LocalOnlineGlasses => AllowedGlasses(yourGlasses?.Value, LocalSteamId);

    public static string GlassesOfBox(CharacterSelectBox box)
    {
        // Online every box shows your own choice. Locally a box with no saved entry has none, and
        // a saved id is checked against the local account, not against the box's player.
        if (box == null) return NoGlasses;
        if (GameLobby.isOnlineGame) return LocalOnlineGlasses;
        return slotGlasses.TryGetValue(box.RectangleIndex, out var id) ? AllowedGlasses(id, LocalSteamId) : NoGlasses;
    }

    public static void SetGlassesOfBox(CharacterSelectBox box, string id)
    {
        // Unknown ids are stored as none, and known ones in the catalogue's spelling.
        id = FindGlasses(id)?.Id ?? NoGlasses;
        // Online the box isn't used, so writing your config value is the whole change. Locally the
        // box must not be null, and every change rewrites the LocalGlasses string.
        if (GameLobby.isOnlineGame) { if (yourGlasses != null) yourGlasses.Value = id; return; }   // synced (CosmeticsSync)
        slotGlasses[box.RectangleIndex] = id; Save(localGlasses, slotGlasses, NoGlasses);
    }

    // The glasses a player wears - local and synced the same way as the hats.
    public static Glasses GlassesOfPlayer(Player player)
    {
        // Nothing is worn for a null player or while cosmetics aren't shown.
        if (player == null || !Shown) return null;
        string id;
        // Online the local player uses his config and the others their member data, each filtered
        // by that player's own Steam id. Locally player Id 1 reads the first ready box's entry,
        // and ids outside the ready list get none.
        if (GameLobby.isOnlineGame)
            id = player.IsLocalPlayer ? LocalOnlineGlasses : AllowedGlasses(CosmeticsSync.MemberGlasses(player.steamId.Value), player.steamId.Value);
        else
            id = player.Id - 1 is var i && i >= 0 && i < readyGlasses.Count ? readyGlasses[i] : NoGlasses;
        return FindGlasses(id);
    }

    /// <summary>
    /// 0 when the Steam client isn't running; CanWear then passes only items whose owner set is
    /// null or holds 0.
    /// </summary>
    public static ulong LocalSteamId => Steamworks.SteamClient.IsValid ? Steamworks.SteamClient.SteamId.Value : 0UL;

    public static List<Hat> PickableHats()
    {
        var steamId = LocalSteamId;
        var result = new List<Hat>();
        // Keeps the catalogue's order, filtered to the hats the local account may wear.
        foreach (var h in hats) if (h.CanWear(steamId)) result.Add(h);
        return result;
    }

    // A hat id limited to what the player may wear (anything else reads as "none").
    public static string Allowed(string id, ulong steamId)
    {
        // Find ignores letter case, so the result is in the catalogue's spelling; unknown or
        // owner-restricted ids give NoHat.
        var h = Find(id);
        return h != null && h.CanWear(steamId) ? h.Id : NoHat;
    }

    // ---- the slime's colour ----
    public const string ColorMemberDataKey = "bopl_cosmetics_color";
    /// <summary>
    /// Colour id for the game's own colour with nothing on top; NormalizeColor and AllowedColor
    /// fall back to it.
    /// </summary>
    public const string NormalColor = "normal";
    public const string RainbowColor = "rainbow";
    public const string NorwayColor = "norway";

    static ConfigEntry<string> yourColor;
    static ConfigEntry<string> localColors;

    // The colours from the online list, and the colour each box's player wears.
    static List<ListColor> listColors = new List<ListColor>();
    /// <summary>
    /// Per-box colour ids for local games, keyed by the box's RectangleIndex like slotHats and
    /// slotGlasses.
    /// </summary>
    static readonly Dictionary<int, string> slotColors = new Dictionary<int, string>();
    /// <summary>
    /// The ready boxes' colours in box order, set by RememberLobby.
    /// </summary>
    static List<string> readyColors = new List<string>();

    public static IReadOnlyList<ListColor> ListColors => listColors;

    /// <summary>
    /// Colours the mod draws itself; they are offered before any list colour, and SetListColors
    /// keeps list entries from reusing their ids.
    /// </summary>
    public static readonly string[] BuiltInColors = { RainbowColor, NorwayColor };
    // Built-in colours only the players named for them on the online list may wear.
    static readonly string[] PersonalBuiltInColors = { NorwayColor };
    public static bool IsPersonalBuiltInColor(string id)
        => Array.IndexOf(PersonalBuiltInColors, id) >= 0;
    /// <summary>
    /// Maps a colour id to the Steam ids allowed to wear it and is replaced whole; a null owner set
    /// opens that colour to everyone.
    /// </summary>
    static Dictionary<string, HashSet<ulong>> builtInOwners =
        new Dictionary<string, HashSet<ulong>>();
    /// <summary>
    /// A null map is stored as empty, which leaves every personal built-in colour unwearable.
    /// </summary>
    internal static void SetBuiltInColorOwners(Dictionary<string, HashSet<ulong>> owners)
        => builtInOwners = owners ?? new Dictionary<string, HashSet<ulong>>();
    /// <summary>
    /// Non-personal built-in colours pass for anyone. A personal one needs an entry in
    /// builtInOwners, so "norway" with no entry is refused for every id, while an entry with a null
    /// set admits everyone.
    /// </summary>
    static bool CanWearBuiltIn(string id, ulong steamId)
        => !IsPersonalBuiltInColor(id)
           || (builtInOwners.TryGetValue(id, out var owners) && (owners == null || owners.Contains(steamId)));
    /// <summary>
    /// Colours keyed by colour id and replaced whole; ArrowColor gives null for a null or unlisted
    /// id.
    /// </summary>
    static Dictionary<string, Color> arrowColors = new Dictionary<string, Color>();
    internal static void SetArrowColors(Dictionary<string, Color> colors)
        => arrowColors = colors ?? new Dictionary<string, Color>();
    internal static Color? ArrowColor(string id)
        => id != null && arrowColors.TryGetValue(id, out var c) ? c : (Color?)null;

    internal static void SetListColors(List<ListColor> colors)
    {
        var fresh = new List<ListColor>();
        // Entries that reuse a built-in id (exact match) or the normal id (any case), or an id
        // already taken, are dropped, so a list colour can't shadow them.
        foreach (var c in colors)
            if (!IsBuiltInColor(c.Id) && !string.Equals(c.Id, NormalColor, StringComparison.OrdinalIgnoreCase) && FindColor(fresh, c.Id) == null)
                fresh.Add(c);
        listColors = fresh;
        Rainbow.ForgetListPaint();
        CatalogVersion++;
    }

    /// <summary>
    /// An exact, case-sensitive match against BuiltInColors.
    /// </summary>
    static bool IsBuiltInColor(string id) => Array.IndexOf(BuiltInColors, id) >= 0;

    public static ListColor FindColor(string id) => FindColor(listColors, id);
    static ListColor FindColor(List<ListColor> list, string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var c in list) if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) return c;
        return null;
    }

    // The colour ids a player can pick: the wearable built-in colours, then the list colours he may wear.
    public static List<string> PickableColors()
    {
        // Only ids are returned, the built-in ones first and then the list colours in list order;
        // normal isn't included.
        var result = new List<string>();
        var steamId = LocalSteamId;
        foreach (var id in BuiltInColors)
            if (CanWearBuiltIn(id, steamId)) result.Add(id);
        foreach (var c in listColors) if (c.CanWear(steamId)) result.Add(c.Id);
        return result;
    }

    // A colour id limited to what the player may wear (anything else reads as "normal", like the hats).
    public static string AllowedColor(string id, ulong steamId)
    {
        // Normalizing first maps any letter case to the canonical id and unknown ids to normal:
        // "RAINBOW" becomes "rainbow" and then goes through CanWearBuiltIn.
        var canonical = NormalizeColor(id);
        if (canonical == NormalColor) return canonical;
        if (IsBuiltInColor(canonical))
            return CanWearBuiltIn(canonical, steamId) ? canonical : NormalColor;
        var c = FindColor(canonical);
        // A list colour is wearable when its owner set is null or holds the Steam id; otherwise
        // the result is normal.
        return c != null && c.CanWear(steamId) ? c.Id : NormalColor;
    }

    // The config and a local game's boxes; hat settings carried over from Bopl Tweaks are taken over.
    internal static void Init(ConfigFile config, Dictionary<string, string> carriedOver)
    {
        // Bind returns the stored value if the config file already has one, else the default; the
        // description names the built-in hat ids through Choices.
        yourHat = config.Bind("Cosmetics", "Hat", NoHat,
            "Your hat: " + Choices() + ". Easiest to change in the lobby: the hat button under the top of your box (or H on the keyboard, Y on a controller). Everyone in the lobby sees it, in the lobby and in matches. Looks only.");
        localHats = config.Bind("Cosmetics", "LocalHats", "",
            "Local games: the hat of each lobby box from left to right, separated by commas (" + Choices() + "). Set in the lobby with the hat button.");
        if (carriedOver != null)
        {
            // A carried-over hat is kept only if Find recognises it, and is stored in its
            // canonical spelling; the local boxes string is copied as it is and parsed by Load
            // below.
            if (carriedOver.TryGetValue("Hat", out var hat) && Find(hat) != null) yourHat.Value = Normalize(hat);
            if (carriedOver.TryGetValue("LocalHats", out var boxes) && !string.IsNullOrEmpty(boxes)) localHats.Value = boxes;
            Plugin.Log?.LogInfo("Took your hats over from Bopl Tweaks' settings: " + LocalOnlineHat
                                + (string.IsNullOrEmpty(localHats.Value) ? "" : "; local boxes " + localHats.Value) + ".");
        }
        // Load runs after the carry-over so the slots pick it up; empty parts and "none" leave a
        // box without an entry.
        Load(localHats, slotHats, id => string.IsNullOrEmpty(id) ? NoHat : id.ToLowerInvariant(), NoHat);

        // Glasses - box by box like the hats.
        yourGlasses = config.Bind("Cosmetics", "Glasses", NoGlasses,
            "Your glasses: none, or a pair of yours from the online list (worn on the eyes, besides a hat). Easiest to change in the lobby: they're in the hat grid, after the hats. Looks only.");
        localGlasses = config.Bind("Cosmetics", "LocalGlasses", "",
            "Local games: the glasses of each lobby box from left to right, separated by commas. Set in the lobby's hat grid.");
        Load(localGlasses, slotGlasses, id => string.IsNullOrEmpty(id) ? NoGlasses : id.ToLowerInvariant(), NoGlasses);

        // The slime's colour: yours and, per box, localColors.
        yourColor = config.Bind("Cosmetics", "Color", NormalColor,
            "Your slime's colour on top of the game's: normal, rainbow, or a colour of yours from the online list (flags such as norway). Easiest to change in the lobby: step past the last colour (or before the first) with your box's colour arrows. Under it you keep a normal colour, which players without Bopl Cosmetics see. Looks only.");
        localColors = config.Bind("Cosmetics", "LocalColors", "",
            "Local games: each lobby box's colour (normal, rainbow, or a colour of yours from the online list) from left to right, separated by commas. Set in the lobby.");
        Load(localColors, slotColors, id => string.IsNullOrEmpty(id) ? NormalColor : id.ToLowerInvariant(), NormalColor);
    }

    /// <summary>
    /// Parses a comma-separated config string by position: "cone,,propeller" gives slot 0 cone and
    /// slot 2 propeller, and the empty middle part is normalized to none and skipped. Entries are
    /// only added or overwritten, never removed, and ids are lower-cased but not checked against
    /// any catalogue.
    /// </summary>
    static void Load(ConfigEntry<string> entry, Dictionary<int, string> slots, Func<string, string> normalize, string none)
    {
        var parts = (entry.Value ?? "").Split(',');
        for (var i = 0; i < parts.Length; i++)
        {
            var id = normalize(parts[i].Trim());
            if (id != none) slots[i] = id;
        }
    }
    static void Save(ConfigEntry<string> entry, Dictionary<int, string> slots, string none)
    {
        // Does nothing before Init has bound the entry.
        if (entry == null) return;
        var highest = -1;
        foreach (var kv in slots) highest = Math.Max(highest, kv.Key);
        // One part per index up to the highest key, with missing keys and none as empty parts: {0:
        // cone, 2: propeller} writes "cone,,propeller". Trailing empty parts are trimmed, so {0:
        // cone, 1: none} writes "cone", and an empty dictionary writes "".
        var parts = new string[highest + 1];
        for (var i = 0; i <= highest; i++) parts[i] = slots.TryGetValue(i, out var v) && v != none ? v : "";
        entry.Value = string.Join(",", parts).TrimEnd(',');
    }
    static string Choices()
    {
        // Names none and the built-in ids only; the online list is mentioned in general words.
        var names = new List<string> { NoHat };
        foreach (var h in BuiltIn) names.Add(h.Id);
        return string.Join(", ", names.ToArray()) + ", or a hat of yours from the online list";
    }

    public static Hat Find(string id) => Find(hats, id);
    static Hat Find(List<Hat> list, string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var h in list) if (string.Equals(h.Id, id, StringComparison.OrdinalIgnoreCase)) return h;
        return null;
    }
    /// <summary>
    /// Canonical spelling of a known hat id, else NoHat. Unlike Allowed it ignores owners, so
    /// SetHatOfBox can store a hat the account may not wear, which HatOfBox then reads as none.
    /// </summary>
    public static string Normalize(string id) => Find(id)?.Id ?? NoHat;
    public static string DisplayName(string id) => Find(id)?.Name ?? "No hat";

    /// <summary>
    /// Checked again on every read against the current list and owners.
    /// </summary>
    public static string LocalOnlineHat => Allowed(yourHat?.Value, LocalSteamId);   // what you get when you play online

    // The box's hat choice (online: your own; local: each box's own).
    public static string HatOfBox(CharacterSelectBox box)
    {
        if (box == null) return NoHat;
        if (GameLobby.isOnlineGame) return LocalOnlineHat;
        // Locally the saved id is checked against the local Steam account, whichever box it
        // belongs to.
        return slotHats.TryGetValue(box.RectangleIndex, out var h) ? Allowed(h, LocalSteamId) : NoHat;
    }
    public static void SetHatOfBox(CharacterSelectBox box, string id)
    {
        id = Normalize(id);
        if (GameLobby.isOnlineGame) { if (yourHat != null) yourHat.Value = id; return; }   // synced (CosmeticsSync)
        // Each local change rewrites the whole LocalHats string.
        slotHats[box.RectangleIndex] = id; Save(localHats, slotHats, NoHat);
    }

    public static string NormalizeColor(string id)
    {
        // Built-in ids match in any letter case and return their canonical spelling; anything else
        // must be a list colour.
        foreach (var c in BuiltInColors) if (string.Equals(id, c, StringComparison.OrdinalIgnoreCase)) return c;
        return FindColor(id)?.Id ?? NormalColor;   // removed or unknown -> normal
    }

    // A colour's name to show: built-in colours by their own names, list colours by their names, else the id.
    public static string ColorName(string id)
    {
        var canonical = NormalizeColor(id);
        // Only norway gets its own display text; rainbow and normal show as their ids.
        switch (canonical)
        {
            case RainbowColor: return RainbowColor;
            case NorwayColor: return "the Norwegian flag";
            case NormalColor: return NormalColor;
        }
        // NormalizeColor has already mapped unknown ids to normal, so this is a list colour; the
        // id is shown if its Name is null.
        return FindColor(canonical)?.Name ?? canonical;
    }

    public static string LocalOnlineColor => AllowedColor(yourColor?.Value, LocalSteamId);

    // The box's colour choice (online: your own; local: each box's own).
    public static string ColorOfBox(CharacterSelectBox box)
    {
        if (box == null) return NormalColor;
        if (GameLobby.isOnlineGame) return LocalOnlineColor;
        return slotColors.TryGetValue(box.RectangleIndex, out var c) ? AllowedColor(c, LocalSteamId) : NormalColor;
    }
    public static void SetColorOfBox(CharacterSelectBox box, string id)
    {
        id = NormalizeColor(id);
        if (GameLobby.isOnlineGame) { if (yourColor != null) yourColor.Value = id; return; }   // synced (CosmeticsSync)
        slotColors[box.RectangleIndex] = id; Save(localColors, slotColors, NormalColor);
    }

    // Picks the ready boxes' choices up, box by box, for the match that follows.
    internal static void RememberLobby(CharacterSelectBox[] localBoxes)
    {
        // Only boxes in the OnlineReady state count, in array order, so the ready lists close the
        // gaps: with boxes 0 and 2 ready, index 0 holds box 0's choice and index 1 box 2's, which
        // player Id 2 then reads.
        if (localBoxes == null) return;
        var hats = new List<string>();
        var glasses = new List<string>();
        var colors = new List<string>();
        foreach (var b in localBoxes) if (b != null && b.menuState == CharSelectMenu.OnlineReady)
        {
            // The box lookups already apply the owner checks, so the ready lists hold only allowed
            // ids.
            hats.Add(HatOfBox(b));
            glasses.Add(GlassesOfBox(b));
            colors.Add(ColorOfBox(b));
        }
        // The three lists are replaced together, so one index means the same box in all three.
        readyHats = hats;
        readyGlasses = glasses;
        readyColors = colors;
    }

    // The colour a player shows: online his Steam member data (your own setting for yourself),
    // locally the choice of his ready box.
    public static string ColorOfPlayer(Player player)
    {
        if (player == null || !Shown) return NormalColor;
        if (GameLobby.isOnlineGame)
            return player.IsLocalPlayer ? LocalOnlineColor : AllowedColor(CosmeticsSync.MemberColor(player.steamId.Value), player.steamId.Value);
        // Locally player Id n reads the n-th ready box; ids of 0 or below, or beyond the ready
        // boxes, get normal.
        var i = player.Id - 1;
        return i >= 0 && i < readyColors.Count ? readyColors[i] : NormalColor;
    }

    // The hat a player shows, read the same way as his colour.
    public static Hat HatOfPlayer(Player player)
    {
        if (player == null || !Shown) return null;
        string id;
        if (GameLobby.isOnlineGame)
            id = player.IsLocalPlayer ? LocalOnlineHat : Allowed(CosmeticsSync.MemberHat(player.steamId.Value), player.steamId.Value);
        else
            id = player.Id - 1 is var i && i >= 0 && i < readyHats.Count ? readyHats[i] : NoHat;
        // Find turns the id back into the catalogue entry; NoHat and ids no longer in the list
        // give null.
        return Find(id);
    }

    static readonly Dictionary<int, string> slotHats = new Dictionary<int, string>();
    static List<string> readyHats = new List<string>();

    // The main thread's id; pictures are only decoded there.
    internal static int MainThreadId = -1;

    /// <summary>
    /// A hat entry; its sprite and bottom edge are built on the first Sprite read and cached for
    /// the entry's life.
    /// </summary>
    internal sealed class Hat
    {
        public string Id, Name, File;
        public byte[] Picture;         // a picture sent on the online list; null for the built-in hats
        public HashSet<ulong> Owners;  // null = everyone
        public float Width, Sink, Shift;
        public float RunTilt, RunSink;
        public float? RestDepth;
        float[] bottom; Sprite sprite; bool loaded;    // the picture's bottom edge (per column; -1 for fully transparent)
        public bool CanWear(ulong steamId) => Owners == null || Owners.Contains(steamId);   // null = everyone
        /// <summary>
        /// Reads Sprite first so the load fills the bottom edge; it stays null if the picture
        /// failed to load.
        /// </summary>
        public float[] Bottom { get { _ = Sprite; return bottom; } }
        public Sprite Sprite
        {
            get
            {
                if (!loaded)
                {
                    // Set before loading, so a failed load isn't retried and Sprite keeps
                    // returning null.
                    loaded = true;
                    // A sent picture wins over the built-in file.
                    sprite = Picture != null ? SpriteFromPng(Picture, Id, out bottom) : LoadSprite(File, out bottom);
                }
                return sprite;
            }
        }
    }

    // A pair of glasses sent on the online list - same per-box rules as the hats.
    internal sealed class Glasses
    {
        public string Id, Name;
        public byte[] Picture;
        public Vector2 BackEye;
        public Vector2 FrontEye;
        public HashSet<ulong> Owners;   // null = everyone
        Sprite sprite; bool loaded;
        public bool CanWear(ulong steamId) => Owners == null || Owners.Contains(steamId);   // null = everyone
        public Sprite Sprite
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    sprite = SpriteFromPng(Picture, Id, out _);
                }
                return sprite;
            }
        }
    }

    // A colour from the online list, possibly animated.
    internal sealed class ListColor
    {
        public string Id, Name;
        public byte[] Picture;           // the first or only picture
        public List<byte[]> Frames;      // the frames of an animated colour (null if it isn't)
        public float Fps;
        public HashSet<ulong> Owners;    // null = everyone
        /// <summary>
        /// Animated only with more than one frame and a positive Fps; otherwise every frame request
        /// falls back to frame 0.
        /// </summary>
        public int FrameCount => Frames != null && Frames.Count > 1 && Fps > 0 ? Frames.Count : 1;
        // The decoded frames, and their halved copies (keyed by frame and number of halvings).
        readonly object gate = new object();
        /// <summary>
        /// Decoded frames by frame number; both caches are shared between threads and so are
        /// touched only under gate.
        /// </summary>
        readonly Dictionary<int, KeyValuePair<Color32[], Vector2Int>> pixels =
            new Dictionary<int, KeyValuePair<Color32[], Vector2Int>>();
        readonly Dictionary<long, KeyValuePair<Color32[], Vector2Int>> smaller =
            new Dictionary<long, KeyValuePair<Color32[], Vector2Int>>();
        public bool CanWear(ulong steamId) => Owners == null || Owners.Contains(steamId);

        public bool TryGetPixels(out Color32[] picture, out int pictureWidth, out int pictureHeight)
            => TryGetPixels(0, out picture, out pictureWidth, out pictureHeight);

        // A frame's pixels, halved as long as both halves still reach the wanted size.
        public bool TryGetPixels(int frame, int width, int height, out Color32[] picture, out int pictureWidth, out int pictureHeight)
        {
            // Starts from the full-size frame and fails if that frame isn't decoded yet.
            if (!TryGetPixels(frame, out picture, out pictureWidth, out pictureHeight)) return false;
            // Halves while the half still meets the wanted size: a 256x256 frame asked for 60x60
            // goes to 128 and then 64, and stops because 32 < 60. Wanted sizes below 1 count as 1.
            for (var every = 1; pictureWidth / 2 >= Math.Max(1, width) && pictureHeight / 2 >= Math.Max(1, height); every++)
            {
                // Frame in the upper bits and halving count in the low 8: frame 2 after one
                // halving gives 513.
                var key = ((long)frame << 8) | (uint)every;
                KeyValuePair<Color32[], Vector2Int> small;
                bool tried;
                // The lock covers only the lookup and the store, so two threads may halve the same
                // frame at once; the later store wins with an equal result.
                lock (gate) tried = smaller.TryGetValue(key, out small);
                if (!tried)
                {
                    small = new KeyValuePair<Color32[], Vector2Int>(
                        Halve(picture, pictureWidth, pictureHeight),
                        new Vector2Int(pictureWidth / 2, pictureHeight / 2));
                    lock (gate) smaller[key] = small;
                }
                picture = small.Key; pictureWidth = small.Value.x; pictureHeight = small.Value.y;
            }
            return true;
        }

        // Half the size of a picture, each pixel the average of four.
        internal static Color32[] Halve(Color32[] pixels, int width, int height)
        {
            // Odd sizes lose their last column or row. The +2 rounds to nearest: reds 1, 2, 2 and
            // 2 give (7 + 2) / 4 = 2.
            int w2 = width / 2, h2 = height / 2;
            var half = new Color32[w2 * h2];
            for (var y = 0; y < h2; y++) for (var x = 0; x < w2; x++)
            {
                var a = pixels[(2 * y) * width + 2 * x];
                var b = pixels[(2 * y) * width + 2 * x + 1];
                var c = pixels[(2 * y + 1) * width + 2 * x];
                var d = pixels[(2 * y + 1) * width + 2 * x + 1];
                half[y * w2 + x] = new Color32(
                    (byte)((a.r + b.r + c.r + d.r + 2) / 4),
                    (byte)((a.g + b.g + c.g + d.g + 2) / 4),
                    (byte)((a.b + b.b + c.b + d.b + 2) / 4),
                    (byte)((a.a + b.a + c.a + d.a + 2) / 4));
            }
            return half;
        }

        // A frame's pixels (frame 0 if out of range). Off the main thread a frame not yet decoded
        // returns nothing; the main thread decodes it.
        public bool TryGetPixels(int frame, out Color32[] picture, out int pictureWidth, out int pictureHeight)
        {
            // Out-of-range frames clamp to 0, so a still colour answers every frame with its only
            // picture.
            if (frame < 0 || frame >= FrameCount) frame = 0;
            KeyValuePair<Color32[], Vector2Int> got;
            bool had;
            lock (gate) had = pixels.TryGetValue(frame, out got);
            if (!had)
            {
                // An unset MainThreadId (-1) lets any thread decode. Otherwise other threads get
                // false until the main thread has decoded the frame, because Unity allows
                // Texture2D only there.
                if (Cosmetics.MainThreadId >= 0 && System.Threading.Thread.CurrentThread.ManagedThreadId != Cosmetics.MainThreadId)
                {
                    picture = null; pictureWidth = pictureHeight = 0; return false;
                }
                // Frame 0 always comes from Picture, not from Frames[0].
                var pix = Cosmetics.PixelsFromPng(frame == 0 ? Picture : Frames[frame], Id, out var w, out var h);
                got = new KeyValuePair<Color32[], Vector2Int>(pix, new Vector2Int(w, h));
                // A failed decode is cached too, as a null picture, so it isn't retried and this
                // method returns false for that frame.
                lock (gate) pixels[frame] = got;
            }
            picture = got.Key; pictureWidth = got.Value.x; pictureHeight = got.Value.y;
            return picture != null;
        }
    }
}
