// Stand-in for the game's own types that the plug-in reads and hooks: the character-select
// screen (handlers, boxes and their selectable rows), players, slimes and their animations, the
// session flags, Steam lobby manager and audio. Each does the game's plain work on its own data:
// boxes take their keys, pad buttons and clicks, colour arrows step through the game's colours.
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum CharSelectMenu { unselected, selectcharacter, OnlineReady }

public static class GameSession { public static bool inMenus = true; }
public static class GameLobby { public static bool isOnlineGame; }

public sealed class AudioManager
{
    static readonly AudioManager instance = new AudioManager();
    /// <summary>Sounds played, newest last; the host prints them.</summary>
    public readonly List<string> Played = new List<string>();
    public static AudioManager Get() => instance;
    public void Play(string sound) => Played.Add(sound);
}

public sealed class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public Lobby currentLobby;
    void Awake() => instance = this;
}

public class SelectableMonoBehaviour : MonoBehaviour
{
    public TextMeshProUGUI text;
    /// <summary>Whether this row takes the box's arrows now.</summary>
    public bool active;
    public void Activate() => active = true;
    public void Deactivate() => active = false;
    public virtual void Move(int direction) { }
}

public sealed class TeamColor { public Color fill, border; }
public sealed class Teams { public TeamColor[] teamColors; }
public sealed class TeamSelector : SelectableMonoBehaviour
{
    public Teams teams;
    public int selectedIndex;
    public override void Move(int direction) => selectedIndex = (selectedIndex + direction + teams.teamColors.Length) % teams.teamColors.Length;
}
public sealed class SelectAbility : SelectableMonoBehaviour
{
    public bool Skip;
    public Image BorderRenderer;
}

public sealed class WobbleAnimation : MonoBehaviour
{
    public Sprite[] idleAnimation;
    public int wobbles;
    public void PlayWobbleAnimation() => wobbles++;
}

/// <summary>The colour row: the box's character pictures and the arrows through the game's colours.</summary>
public sealed class SelectColor : SelectableMonoBehaviour
{
    public Image character, wobbleCharacter, readyCharacter;
    public WobbleAnimation wobbleAnimation;
    public Material[] colors;
    public int colorIndex;
    public override void Move(int direction) => ChangeColor(direction);
    /// <summary>One step of the arrows, wrapping round the game's colours.</summary>
    public void ChangeColor(int direction)
    {
        colorIndex = (colorIndex + direction + colors.Length) % colors.Length;
        foreach (Image i in new[] { character, wobbleCharacter, readyCharacter }) if (i != null) i.material = colors[colorIndex];
    }
}

public sealed class CharacterSelectBox : MonoBehaviour
{
    public CharSelectMenu menuState;
    public bool UseskeyboardMouse;
    public Gamepad currentGamePad;
    public List<SelectableMonoBehaviour> selectables = new List<SelectableMonoBehaviour>();
    int selectedIndex;
    public RectTransform selectBorder, selectColor;
    public int RectangleIndex;

    public void Deselect() { if (selectedIndex < selectables.Count) selectables[selectedIndex].Deactivate(); }

    void Update()
    {
        if (menuState == CharSelectMenu.unselected) return;
        UpdateInput();
        Mouse mouse = Mouse.current;
        if (UseskeyboardMouse && mouse != null && mouse.leftButton.wasPressedThisFrame) OnClick(mouse.position.ReadValue());
    }

    /// <summary>The box's keys and pad: confirm readies up, back un-readies, arrows go to the selected row.</summary>
    public void UpdateInput()
    {
        Keyboard k = UseskeyboardMouse ? Keyboard.current : null;
        Gamepad p = currentGamePad;
        bool Pressed(params UnityEngine.InputSystem.Controls.ButtonControl[] cs) { foreach (var c in cs) if (c != null && c.wasPressedThisFrame) return true; return false; }
        if (Pressed(k?.enterKey, p?.buttonSouth)) Ready();
        else if (Pressed(k?.backspaceKey, p?.buttonEast) && menuState == CharSelectMenu.OnlineReady) menuState = CharSelectMenu.selectcharacter;
        else if (menuState == CharSelectMenu.selectcharacter && selectedIndex < selectables.Count && selectables[selectedIndex].active)
        {
            if (Pressed(k?.leftArrowKey, k?.aKey, p?.dpad.left)) selectables[selectedIndex].Move(-1);
            else if (Pressed(k?.rightArrowKey, k?.dKey, p?.dpad.right)) selectables[selectedIndex].Move(+1);
            else if (Pressed(k?.upArrowKey, k?.wKey, p?.dpad.up)) Select(selectedIndex - 1);
            else if (Pressed(k?.downArrowKey, k?.sKey, p?.dpad.down)) Select(selectedIndex + 1);
        }
    }

    void Select(int index)
    {
        if (index < 0 || index >= selectables.Count) return;
        Deselect();
        selectedIndex = index;
        selectables[index].Activate();
    }

    /// <summary>A left click on the box readies it up.</summary>
    public void OnClick(Vector2 screen)
    {
        if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, screen, null)) Ready();
    }

    void Ready()
    {
        if (menuState != CharSelectMenu.selectcharacter) return;
        menuState = CharSelectMenu.OnlineReady;
        AudioManager.Get().Play("ready");
    }
}

public sealed class CharacterSelectHandler : MonoBehaviour { public CharacterSelectBox[] characterSelectBoxes; }

public sealed class NetworkPlayer { public SteamId id; }
public sealed class CSBox_online : MonoBehaviour
{
    public bool isVisible;
    public NetworkPlayer connectedPlayer;
    public Image[] characters;
}
public sealed class CharacterSelectHandler_online : MonoBehaviour
{
    public CharacterSelectBox characterSelectBox;
    public CSBox_online[] networkPlayerBoxes;
}

public sealed class Player
{
    public int Id;
    public bool IsLocalPlayer;
    public SteamId steamId;
    public Material Color;
}

public sealed class PlayerHandler
{
    static readonly PlayerHandler instance = new PlayerHandler();
    readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() => instance;
    public List<Player> PlayerList() => players;
    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
}

public sealed class SpriteFrame
{
    public Sprite sprite;
    public int frameDuration = 1;
}

public sealed class AnimationData
{
    public readonly Dictionary<string, SpriteFrame[]> animations = new Dictionary<string, SpriteFrame[]>();
    public SpriteFrame[] GetAnimation(string name) => animations.TryGetValue(name, out var a) ? a : null;
}

public sealed class SlimeController : MonoBehaviour
{
    public enum State { Idle, Running, Sliding, Jumping }
    public int playerNumber;
    public AnimationData animData;
    public State state;
    public SpriteRenderer body;
    public State getCurrentState() => state;
    public SpriteRenderer GetPlayerSprite() => body;
    void Awake() { if (body == null) body = GetComponentInChildren<SpriteRenderer>(); }
    /// <summary>The game's per-frame step: runs along at its speed while running.</summary>
    public float speed;
    void Update() { if (state == State.Running) transform.localPosition += new Vector3(speed * Time.deltaTime, 0, 0); }
}

/// <summary>A row's show/hide animation; active while it plays.</summary>
public sealed class AnimateTransformUI : MonoBehaviour { }
public sealed class Arrow : MonoBehaviour { }
public sealed class BowTransform : MonoBehaviour { }
