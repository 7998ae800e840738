// The game's part for the host and the tests: loads the plug-in like BepInEx's chain loader and
// builds the screens the game has (character select with its boxes, a match with players, slimes
// and platforms), with simple made-up pictures in place of the game's art.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host;

public static class Screens
{
    public static readonly List<string> Log = new List<string>();
    public static readonly List<Material> PlayerColors = new List<Material>();

    /// <summary>BepInEx's part: the folders, other plug-ins, Steam, then the plug-in's Awake.</summary>
    public static void Load(string root, ulong steamId = 76561198000000001, string tweaksVersion = null, bool menu = false)
    {
        Paths.SetRoot(root);
        BepInEx.Logging.ManualLogSource.Written += Log.Add;
        Tags.Defined.Add("SlimeTrailBlob");
        if (tweaksVersion != null) Chainloader.Register("com.bopltweaks", "Bopl Tweaks", tweaksVersion);
        if (menu) Chainloader.Register("com.boplmenu", "Bopl Menu", "1.0.0");
        SteamClient.Init(steamId, "Player " + steamId % 1000);
        for (int i = 0; i < 4; i++)
            PlayerColors.Add(new Material(Shader.Find("Sprites/Default")) { name = "slimeColor_" + (i + 1), color = new[] { new Color(1, 0, 0), new Color(0, 0, 1), new Color(0, 1, 0), new Color(1, 1, 0) }[i] });
        Chainloader.Load(typeof(BoplCosmetics.Plugin));
    }

    /// <summary>Serves a list folder on this machine and points the list's web sources at it.</summary>
    public static Stubs.StaticFileServer Serve(string folder)
    {
        var server = new Stubs.StaticFileServer(folder, "/example-user/boplcosmetics/main/", "/gh/example-user/boplcosmetics@main/");
        System.Environment.SetEnvironmentVariable("BOPL_WEB_BASE", server.BaseAddress);
        return server;
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }

    /// <summary>A left click at a screen point (bottom left origin), as the Input System and IMGUI see it.</summary>
    public static void Click(Vector2 at)
    {
        UnityEngine.InputSystem.Mouse.current.position.Value = at;
        UnityEngine.InputSystem.Mouse.current.leftButton.Press();
        Engine.PendingEvents.Add(new Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(at.x, Screen.height - at.y) });
        Frames(1);
    }

    /// <summary>The middle pixel of a sprite's top row.</summary>
    public static Color32 TopMiddle(Sprite s) { var p = s.texture.GetPixels32(); return p[p.Length - s.texture.width / 2]; }

    /// <summary>The middle of a UI rectangle on the screen.</summary>
    public static Vector2 Middle(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return (corners[0] + corners[2]) / 2;
    }

    /// <summary>Runs frames a few milliseconds apart until a new log line holds the text; false after some seconds.</summary>
    public static bool FramesUntil(string text, int seconds = 10)
    {
        int from = Log.Count;
        var end = System.DateTime.UtcNow.AddSeconds(seconds);
        while (System.DateTime.UtcNow < end)
        {
            Engine.Frame();
            for (int i = from; i < Log.Count; i++) if (Log[i].Contains(text)) return true;
            System.Threading.Thread.Sleep(5);
        }
        return false;
    }

    /// <summary>The signed-in player enters the Steam lobby with this id (0: no lobby).</summary>
    public static Steamworks.Data.Lobby SteamLobby(ulong id)
    {
        if (SteamManager.instance == null) Object.DontDestroyOnLoad(new GameObject("SteamManager").AddComponent<SteamManager>().gameObject);
        var lobby = new Steamworks.Data.Lobby(id);
        if (id != 0) lobby.Join(SteamClient.SteamId, SteamClient.Name);
        SteamManager.instance.currentLobby = lobby;
        return lobby;
    }

    static Sprite Picture(string name, int w, int h, System.Func<int, int, Color32> at, Vector2 pivot)
    {
        var t = new Texture2D(w, h) { name = name };
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) px[y * w + x] = at(x, y);
        t.SetPixels32(px); t.Apply();
        var s = Sprite.Create(t, new Rect(0, 0, w, h), pivot, 64f);
        s.name = name;
        return s;
    }

    /// <summary>A slime body, bottom row first: a green dome (the player colour tints it) with two white eyes.</summary>
    public static Sprite Body() => Picture("slime_idle", 64, 48, (x, y) =>
    {
        float dx = (x - 32) / 30f, dy = y / 44f;
        if (dx * dx + dy * dy > 1) return new Color32(0, 0, 0, 0);
        bool eye = y >= 24 && y < 32 && (x >= 20 && x < 27 || x >= 37 && x < 44);
        return eye ? new Color32(255, 255, 255, 255) : new Color32(40, 210, 50, 255);
    }, new Vector2(0.5f, 0f));

    /// <summary>A bow with its loaded arrow drawn in green down the middle.</summary>
    public static Sprite Bow() => Picture("bow", 32, 32, (x, y) =>
        x >= 15 && x <= 16 && y >= 2 && y < 30 ? new Color32(40, 220, 40, 255)
        : (x - 16) * (x - 16) + (y - 16) * (y - 16) is >= 144 and <= 196 && x < 16 ? new Color32(130, 80, 40, 255) : new Color32(0, 0, 0, 0), new Vector2(0.5f, 0.5f));

    static Sprite Platform(string name, int w, int h) => Picture(name, w, h, (x, y) =>
        y >= h - 10 ? new Color32(50, 190, 60, 255) : new Color32(120, 100, 80, 255), new Vector2(0.5f, 0.5f));

    static Canvas NewCanvas()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        return canvas;
    }

    static T Child<T>(Transform parent, string name, Vector2 at, Vector2 size) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = at; rt.sizeDelta = size;
        return go.AddComponent<T>();
    }

    /// <summary>The character-select screen: local boxes side by side (or the online box), each joined.</summary>
    public static CharacterSelectBox[] Lobby(int boxes, bool online = false)
    {
        SceneManager.LoadScene("CharacterSelect");
        GameSession.inMenus = true;
        GameLobby.isOnlineGame = online;
        new GameObject("Main Camera").AddComponent<Camera>();   // every scene is drawn through a camera
        Transform canvas = NewCanvas().transform;
        var result = new CharacterSelectBox[online ? 1 : boxes];
        var teams = new Teams { teamColors = new[] { new TeamColor { fill = new Color(0.9f, 0.3f, 0.3f), border = new Color(0.5f, 0.1f, 0.1f) }, new TeamColor { fill = new Color(0.3f, 0.3f, 0.9f), border = new Color(0.1f, 0.1f, 0.5f) } } };
        for (int i = 0; i < result.Length; i++)
        {
            var box = Child<CharacterSelectBox>(canvas, "CharacterSelectBox" + i, new Vector2(-600 + 400 * i, 0), new Vector2(300, 600));
            box.RectangleIndex = i;
            box.menuState = CharSelectMenu.selectcharacter;
            box.UseskeyboardMouse = i == 0;
            if (i > 0) box.currentGamePad = new UnityEngine.InputSystem.Gamepad();
            box.selectBorder = Child<Image>(box.transform, "Border", Vector2.zero, new Vector2(300, 600)).rectTransform;
            var color = Child<SelectColor>(box.transform, "Color", new Vector2(0, 150), new Vector2(200, 200));
            color.colors = PlayerColors.ToArray();
            color.colorIndex = i;
            color.character = Child<Image>(color.transform, "Character", Vector2.zero, new Vector2(128, 96));
            color.character.sprite = Body();
            color.character.material = PlayerColors[i];
            var name = Child<SelectableMonoBehaviour>(box.transform, "Name", new Vector2(0, 20), new Vector2(260, 40));
            name.text = Child<TextMeshProUGUI>(name.transform, "Text", Vector2.zero, new Vector2(260, 40));
            var team = Child<TeamSelector>(box.transform, "Team", new Vector2(0, -60), new Vector2(260, 40));
            team.teams = teams;
            Child<Image>(team.transform, "Circle", Vector2.zero, new Vector2(40, 40)).sprite = Body();
            var ability = Child<SelectAbility>(box.transform, "Ability", new Vector2(0, -220), new Vector2(80, 80));
            ability.BorderRenderer = Child<Image>(ability.transform, "Ring", Vector2.zero, new Vector2(80, 80));
            ability.BorderRenderer.sprite = Body();
            box.selectables.AddRange(new SelectableMonoBehaviour[] { color, name, team, ability });
            color.Activate();
            result[i] = box;
        }
        if (online)
        {
            var handler = new GameObject("Handler").AddComponent<CharacterSelectHandler_online>();
            handler.characterSelectBox = result[0];
            // The game's online select shows a box for each other member, named here after the member's id.
            var others = OtherMembers();
            handler.networkPlayerBoxes = new CSBox_online[others.Count];
            for (int i = 0; i < others.Count; i++)
            {
                var box = Child<CSBox_online>(canvas, "Member " + others[i], new Vector2(-200 + 400 * i, 0), new Vector2(300, 600));
                box.isVisible = true;
                box.connectedPlayer = new NetworkPlayer { id = others[i] };
                var image = Child<Image>(box.transform, "Character " + others[i], new Vector2(0, 150), new Vector2(128, 96));
                image.sprite = Body();
                image.material = PlayerColors[(i + 1) % PlayerColors.Count];
                box.characters = new[] { image };
                handler.networkPlayerBoxes[i] = box;
            }
        }
        else new GameObject("Handler").AddComponent<CharacterSelectHandler>().characterSelectBoxes = result;
        Frames(40);   // the plug-in looks for a lobby every half second
        return result;
    }

    /// <summary>The current Steam lobby's members other than the signed-in user, in join order.</summary>
    static List<ulong> OtherMembers()
    {
        var ids = new List<ulong>();
        if (SteamManager.instance != null)
            foreach (var m in SteamManager.instance.currentLobby.Members) if (m.Id.Value != SteamClient.SteamId.Value) ids.Add(m.Id.Value);
        return ids;
    }

    /// <summary>A match: "grass", "snow" or "moon" platforms, and a slime for each player.</summary>
    public static List<SlimeController> Match(string stage, int players)
    {
        Frames(1);   // the lobby is seen with its last ready box before the game leaves it
        SceneManager.LoadScene("Level_" + stage);
        GameSession.inMenus = false;
        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.orthographicSize = 10;
        var platform = new Material(Shader.Find("Sprites/Default")) { name = "MovablePlatform" };
        void Put(string name, int w, int h, Material m, Vector3 at)
        {
            var r = new GameObject(name).AddComponent<SpriteRenderer>();
            r.sprite = Platform(name, w, h); r.sharedMaterial = m; r.transform.position = at;
        }
        if (stage == "snow")
            foreach (var (n, w, h) in new[] { ("snowblockLong", 256, 64), ("SnowBlockBig", 128, 128), ("SnowBlockCircle", 128, 128), ("SnowBlockSmall", 64, 64), ("IceBlock", 64, 64), ("IceBlock_big", 128, 128) })
                Put(n, w, h, platform, new Vector3(0, -4, 0));
        else if (stage == "moon")
        {
            Put("SpaceMoon", 256, 256, new Material(Shader.Find("Sprites/Default")) { name = "Moon" }, new Vector3(0, -8, 0));
            Put("meteor1", 64, 64, platform, new Vector3(3, -2, 0));
        }
        else
        {
            Put("LongRect", 256, 64, platform, new Vector3(0, -4, 0));
            Put("Circle", 64, 64, platform, new Vector3(5, 0, 0));
            var leaves = new Material(Shader.Find("Sprites/Default")) { name = "PlatformLeaves1" };
            leaves.SetColor("_ShadowColor", new Color(0.1f, 0.4f, 0.1f));
            Put("Leaves", 64, 32, leaves, new Vector3(0, -3, 0));
        }
        PlayerHandler.Get().PlayerList().Clear();
        var slimes = new List<SlimeController>();
        var others = GameLobby.isOnlineGame ? OtherMembers() : new List<ulong>();
        for (int i = 1; i <= players; i++)
        {
            // Online, the players after your own are the other lobby members, named after their id.
            bool remote = i >= 2 && i - 2 < others.Count;
            PlayerHandler.Get().PlayerList().Add(new Player { Id = i, IsLocalPlayer = !remote, steamId = remote ? others[i - 2] : SteamClient.SteamId, Color = PlayerColors[i - 1] });
            string whose = remote ? " " + others[i - 2] : "";
            var go = new GameObject("Player" + i + whose);
            go.transform.position = new Vector3(-4 + 3 * i, -3, 0);
            var body = new GameObject("Body" + whose).AddComponent<SpriteRenderer>();
            body.transform.SetParent(go.transform, false);
            body.sprite = Body(); body.sharedMaterial = PlayerColors[i - 1];
            var bow = new GameObject("Bow" + whose).AddComponent<SpriteRenderer>();
            bow.transform.SetParent(go.transform, false);
            bow.sprite = Bow(); bow.sharedMaterial = PlayerColors[i - 1];
            bow.gameObject.AddComponent<BowTransform>();
            var slime = go.AddComponent<SlimeController>();
            slime.playerNumber = i;
            slimes.Add(slime);
        }
        return slimes;
    }
}
