/*
 * Keeps one picker UI per joined lobby box, keyed by the box's instance ID, and drives it from
 * three per-frame entry points. Update finds the handler for the current local or online lobby,
 * fills a shared list with the joined boxes, builds missing UIs lazily and turns keyboard or
 * gamepad presses into opening, moving, choosing and closing. OnGUI checks IMGUI mouse events
 * against screen rects recorded by the previous LateUpdate. LateUpdate lays out each button and
 * grid from the box's measured header, border and team row, hides or drops stale UIs, then shows
 * hats, glasses and colours on the lobby characters. Opening deselects the box, and a voiced close
 * schedules its selected control to be reactivated on the next frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace BoplCosmetics
{
    internal static class HatPicker
    {
        /// <summary>
        /// Reads the box's private selectedIndex field, so Reactivate can re-activate the control
        /// the box had selected before the grid took over input.
        /// </summary>
        static readonly AccessTools.FieldRef<CharacterSelectBox, int> SelectedIndex =
            AccessTools.FieldRefAccess<CharacterSelectBox, int>("selectedIndex");
        /// <summary>
        /// UIs keyed by CharacterSelectBox.GetInstanceID(). An entry outlives frames where its box
        /// is not joined, so it can be reused; LateUpdate drops it only when its root or its box
        /// has been destroyed.
        /// </summary>
        static readonly Dictionary<int, BoxUi> uis = new Dictionary<int, BoxUi>();
        /// <summary>
        /// Instance IDs whose build threw or returned null. UiOf returns null for these without
        /// retrying, and nothing here clears the set, so such a box gets no button after its first
        /// failure.
        /// </summary>
        static readonly HashSet<int> failedBoxes = new HashSet<int>();
        /// <summary>
        /// Refilled at the start of every Update with this frame's joined boxes. LateUpdate and
        /// ShowLobbyHats read it later in the same frame.
        /// </summary>
        static readonly List<CharacterSelectBox> boxes = new List<CharacterSelectBox>();
        /// <summary>
        /// Handler lookups cached between scans, so the scene-wide FindObjectOfType search runs at
        /// most twice a second instead of every frame.
        /// </summary>
        static CharacterSelectHandler localHandler;
        static CharacterSelectHandler_online onlineHandler;
        /// <summary>
        /// Unscaled time of the next handler search, so the throttle also works while the game's
        /// time scale is zero.
        /// </summary>
        static float nextScan;
        /// <summary>
        /// Set only after Update finds the handler for the current mode. It gates OnGUI and chooses
        /// between lobby characters and the scoreboard in ShowLobbyHats.
        /// </summary>
        static bool inLobby;
        /// <summary>
        /// Scratch buffer for RectTransform.GetWorldCorners in TryBounds, reused so that measuring
        /// allocates nothing.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];

        internal static bool InLobby => inLobby;

        // Every menu choice is one grid cell: None first, then each hat, then each pair of glasses.
        static int ChoiceCount(BoxUi ui) => ui.Choices.Count + 1 + ui.GlassesChoices.Count;

        // The glasses choice behind a grid cell, or null when the cell is a hat (or None).
        static Cosmetics.Glasses GlassesAt(BoxUi ui, int choice)
        {
            // With 3 hats and 2 glasses the cells are 0 None, 1–3 hats and 4–5 glasses. Choice 4
            // gives i = 4 − 3 − 1 = 0, the first glasses; choice 2 gives i = −2, so null.
            int i = choice - ui.Choices.Count - 1;
            return i >= 0 && i < ui.GlassesChoices.Count ? ui.GlassesChoices[i] : null;
        }

        /// <summary>
        /// At most four columns, fewer when there are fewer choices: None plus two hats gives 3
        /// columns in a single row.
        /// </summary>
        static int Columns(BoxUi ui) => Mathf.Min(4, ChoiceCount(ui));

        /// <summary>
        /// Maps cell 0, and any cell past the hats, to "none". Choose and the title test GlassesAt
        /// first, so glasses cells never reach the "none" result.
        /// </summary>
        static string ChoiceId(BoxUi ui, int choice) =>
            choice > 0 && choice <= ui.Choices.Count ? ui.Choices[choice - 1].Id : Cosmetics.NoHat;

        /// <summary>
        /// Reverse of ChoiceId for hats: returns the worn hat's cell (its list index plus one). An
        /// id that is not in Choices, "none" included, gives 0, so the cursor opens on None.
        /// </summary>
        static int ChoiceOf(BoxUi ui, string id)
        {
            for (int i = 0; i < ui.Choices.Count; i++)
                if (ui.Choices[i].Id == id)
                    return i + 1;
            return 0;
        }

        // ---------------------------------------------------------------------------------
        // Updating: find the lobby boxes, add missing buttons, drive open/close and input.

        public static void Update()
        {
            // Cleared before any early return. A frame outside the lobby therefore leaves the list
            // empty, and LateUpdate then hides every UI.
            boxes.Clear();
            inLobby = false;
            // Outside the menus, grids are only marked closed: no sound, no ClosedFrame and no
            // reactivation.
            if (!GameSession.inMenus)
            {
                CloseAll();
                return;
            }
            // These menu hooks run on every menu frame, before the lobby check, even when no lobby
            // handler turns up.
            HatDisplay.OnMenus();
            Rainbow.OnMenus();

            // A search result of null is cached until the next scan, so a lobby opening is noticed
            // within about half a second.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                localHandler = Object.FindObjectOfType<CharacterSelectHandler>();
                onlineHandler = Object.FindObjectOfType<CharacterSelectHandler_online>();
            }
            // Online mode uses the single box of the online handler; local mode uses every box of
            // the local handler. A missing handler for the active mode closes everything and
            // leaves inLobby false.
            bool online = GameLobby.isOnlineGame;
            if (online ? onlineHandler == null : localHandler == null)
            {
                CloseAll();
                return;
            }
            inLobby = true;

            if (online)
            {
                // Only active boxes past the join prompt (see Joined) get a button.
                if (Joined(onlineHandler.characterSelectBox))
                    boxes.Add(onlineHandler.characterSelectBox);
            }
            else if (localHandler.characterSelectBoxes != null)
            {
                foreach (CharacterSelectBox box in localHandler.characterSelectBoxes)
                    if (Joined(box))
                        boxes.Add(box);
                // Every local box is passed on each frame, joined or not.
                Cosmetics.RememberLobby(localHandler.characterSelectBoxes);
            }

            foreach (CharacterSelectBox box in boxes)
            {
                // UiOf builds the UI the first time it sees a box and returns null for boxes whose
                // build failed; those are skipped.
                BoxUi ui = UiOf(box);
                if (ui == null)
                    continue;
                // A pending reactivation fires once the frame count reaches the scheduled frame
                // and is then cleared. It only reactivates if the grid is still closed and the box
                // is back in character selection. Open clears the pending frame, so reopening
                // first cancels it.
                if (ui.ReactivateFrame >= 0 && Time.frameCount >= ui.ReactivateFrame)
                {
                    ui.ReactivateFrame = -1;
                    if (!ui.Open && box.menuState == CharSelectMenu.selectcharacter)
                        Reactivate(box);
                }
                if (ui.Open)
                {
                    // The box left character selection while the grid was open, so close quietly
                    // without scheduling a reactivation.
                    if (box.menuState != CharSelectMenu.selectcharacter)
                        Close(ui, false, true);
                    else
                        GridInput(ui);
                }
                else if (Cosmetics.Shown && box.menuState == CharSelectMenu.selectcharacter && OpenPressed(box))
                {
                    Open(ui);
                }
            }
            // Open grids whose box is not joined this frame close quietly. Hiding them is left to
            // LateUpdate.
            foreach (BoxUi ui in uis.Values)
                if (ui.Open && !boxes.Contains(ui.Box))
                    Close(ui, false, true);
        }

        // A box still on screen — selected in the lobby, not on the join prompt.
        static bool Joined(CharacterSelectBox box) =>
            box != null && box.isActiveAndEnabled && box.menuState != CharSelectMenu.unselected;

        /// <summary>
        /// Only clears Open. ClosedFrame, sounds and reactivation are untouched, and the next
        /// Layout hides the panel.
        /// </summary>
        static void CloseAll()
        {
            foreach (BoxUi ui in uis.Values)
                ui.Open = false;
        }

        // H or the gamepad's north button opens the picker, but not while a rebind is waiting for a key.
        static bool OpenPressed(CharacterSelectBox box)
        {
            // Checked before any device, so a pending rebind blocks the gamepad path as well as
            // the keyboard.
            if (TweaksLink.RebindingFourthKey)
                return false;
            Keyboard keyboard = Keyboard.current;
            // Keyboard applies only to boxes driven by keyboard and mouse, and not while LobbyUi
            // reports text entry, so typing H into a field does not open the grid.
            if (box.UseskeyboardMouse && keyboard != null
                && !LobbyUi.TypingInTextBox() && keyboard.hKey.wasPressedThisFrame)
                return true;
            // Each box reads only its own pad. A keyboard box with no pad falls through to false.
            return box.currentGamePad != null && box.currentGamePad.buttonNorth.wasPressedThisFrame;
        }

        // Moving the selection reuses the game's navigate and accept sounds.
        static void GridInput(BoxUi ui)
        {
            CharacterSelectBox box = ui.Box;
            // A gamepad box gets a null keyboard. Each keyboard?.xKey then yields null, which
            // Pressed skips, so one box's device never drives another box's grid.
            Keyboard keyboard = box.UseskeyboardMouse ? Keyboard.current : null;
            Gamepad pad = box.currentGamePad;
            // before lets the navigate sound play only when the cursor actually moved.
            int count = ChoiceCount(ui), columns = Columns(ui), before = ui.Cursor;

            // Left and right wrap over the whole list. With count 6, right from 5 gives 0, and
            // left from 0 gives (0 − 1 + 6) % 6 = 5. The else-if chain handles one direction per
            // frame.
            if (Pressed(keyboard?.dKey, keyboard?.rightArrowKey, pad?.dpad.right, pad?.leftStick.right))
                ui.Cursor = (ui.Cursor + 1) % count;
            else if (Pressed(keyboard?.aKey, keyboard?.leftArrowKey, pad?.dpad.left, pad?.leftStick.left))
                ui.Cursor = (ui.Cursor - 1 + count) % count;
            else if (Pressed(keyboard?.wKey, keyboard?.upArrowKey, pad?.dpad.up, pad?.leftStick.up))
            {
                // Up and down move one row and stop at the edges instead of wrapping. With count 6
                // and 4 columns, down from 1 gives 5, while down from 3 stays because 7 ≥ 6.
                if (ui.Cursor - columns >= 0)
                    ui.Cursor -= columns;
            }
            else if (Pressed(keyboard?.sKey, keyboard?.downArrowKey, pad?.dpad.down, pad?.leftStick.down))
            {
                if (ui.Cursor + columns < count)
                    ui.Cursor += columns;
            }
            if (ui.Cursor != before)
                AudioManager.Get()?.Play("navigateMenu");

            // Accept is tested after movement, so a move and an accept in the same frame choose
            // the new cell.
            if (Pressed(keyboard?.enterKey, keyboard?.numpadEnterKey, pad?.aButton))
                Choose(ui, ui.Cursor);
            else if (Pressed(keyboard?.escapeKey, keyboard?.backspaceKey, keyboard?.hKey)
                     || Pressed(pad?.bButton, pad?.selectButton, pad?.buttonNorth))
                Close(ui, false, false);
        }

        /// <summary>
        /// True when any given control was pressed this frame. Null entries stand for absent
        /// devices and are skipped.
        /// </summary>
        static bool Pressed(params ButtonControl[] controls)
        {
            foreach (ButtonControl control in controls)
                if (control != null && control.wasPressedThisFrame)
                    return true;
            return false;
        }

        /// <summary>
        /// The cursor starts on the worn hat's cell, or on None. Pop restarts the panel's opening
        /// animation. LastMouse takes the current pointer, so hovering cannot move the cursor until
        /// the mouse moves. The box stays deselected until Reactivate runs after a voiced close.
        /// </summary>
        static void Open(BoxUi ui)
        {
            ui.Open = true;
            ui.Cursor = ChoiceOf(ui, Cosmetics.HatOfBox(ui.Box));
            ui.Pop = 0f;
            ui.ReactivateFrame = -1;
            ui.LastMouse = GuiMouse();
            ui.Box.Deselect();
            AudioManager.Get()?.Play("accept");
        }

        /// <summary>
        /// Returns early when already closed, so repeated closes play no second sound. ClosedFrame
        /// lets IsOpen and BlocksMouse keep reporting the grid as busy for the rest of this frame.
        /// A quiet close neither plays a sound nor schedules reactivation.
        /// </summary>
        static void Close(BoxUi ui, bool chosen, bool quiet)
        {
            if (!ui.Open)
                return;
            ui.Open = false;
            ui.ClosedFrame = Time.frameCount;
            if (quiet)
                return;
            AudioManager.Get()?.Play(chosen ? "accept" : "decline");
            ui.ReactivateFrame = Time.frameCount + 1; // Reactivate the box's selection next frame.
        }

        static void Choose(BoxUi ui, int choice)
        {
            // A glasses cell toggles those glasses and leaves the hat alone. Its wobble plays on
            // every glasses pick, unlike the hat path.
            if (GlassesAt(ui, choice) is Cosmetics.Glasses glasses)
            {
                // Picking the glasses already worn takes them off.
                bool wornNow = Cosmetics.GlassesOfBox(ui.Box) == glasses.Id;
                Cosmetics.SetGlassesOfBox(ui.Box, wornNow ? Cosmetics.NoGlasses : glasses.Id);
                Close(ui, true, false);
                if (ui.ColorRow != null && ui.ColorRow.wobbleAnimation != null)
                    ui.ColorRow.wobbleAnimation.PlayWobbleAnimation();
                return;
            }
            string id = ChoiceId(ui, choice);
            // Compared before SetHatOfBox, so the wobble only plays when the hat really changes.
            bool changed = Cosmetics.HatOfBox(ui.Box) != id;
            Cosmetics.SetHatOfBox(ui.Box, id);
            Close(ui, true, false);
            if (changed && ui.ColorRow != null && ui.ColorRow.wobbleAnimation != null)
                ui.ColorRow.wobbleAnimation.PlayWobbleAnimation(); // A little wave on the new head.
        }

        static void Reactivate(CharacterSelectBox box)
        {
            // The index and its entry are checked, so an index outside the selectables list, or a
            // null entry, does nothing.
            int index = SelectedIndex(box);
            if (box.selectables != null && index >= 0 && index < box.selectables.Count
                && box.selectables[index] != null)
                box.selectables[index].Activate();
        }

        // True while the grid is open, or on the frame it closed.
        internal static bool IsOpen(CharacterSelectBox box) =>
            box != null && uis.TryGetValue(box.GetInstanceID(), out BoxUi ui)
            && (ui.Open || ui.ClosedFrame == Time.frameCount);

        // True over this box's hat button — or while its grid is open or closing this frame, so the
        // same click that picks a hat cannot start ready-up.
        internal static bool BlocksMouse(CharacterSelectBox box)
        {
            // Boxes without a UI never block the mouse.
            if (box == null || !uis.TryGetValue(box.GetInstanceID(), out BoxUi ui))
                return false;
            if (ui.Open || ui.ClosedFrame == Time.frameCount)
                return true;
            // A hidden button does not block, even though it keeps its last screen rect while
            // fading.
            return ui.Shown && ui.ButtonScreen.Contains(GuiMouse());
        }

        /// <summary>
        /// Converts the Input System pointer (origin bottom-left) into IMGUI coordinates (origin
        /// top-left) so it matches ButtonScreen and Event.mousePosition. With Screen.height 1080, a
        /// pointer at y = 100 becomes 980. With no mouse the result is (−1, −1), which lies outside
        /// every rect on screen.
        /// </summary>
        static Vector2 GuiMouse()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return new Vector2(-1f, -1f);
            Vector2 p = mouse.position.ReadValue();
            return new Vector2(p.x, Screen.height - p.y);
        }

        // ---------------------------------------------------------------------------------
        // Mouse input is read from the IMGUI events.

        public static void OnGUI()
        {
            // IMGUI calls this several times per frame, once per event. Hover is refreshed on each
            // call, but clicks act only on MouseDown.
            if (!inLobby)
                return;
            Event e = Event.current;
            Vector2 mouse = e.mousePosition;
            foreach (BoxUi ui in uis.Values)
            {
                // Mouse input counts only for keyboard-and-mouse boxes whose button is shown in
                // character selection. All other boxes lose their hover highlight.
                if (ui.Root == null || ui.Box == null || !ui.Shown
                    || !ui.Box.UseskeyboardMouse || ui.Box.menuState != CharSelectMenu.selectcharacter)
                {
                    ui.Hovered = false;
                    continue;
                }
                // ButtonScreen was recorded by the previous LateUpdate's Layout, one frame behind
                // the current geometry.
                bool onButton = ui.ButtonScreen.Contains(mouse);
                if (!ui.Open)
                {
                    ui.Hovered = onButton;
                    if (onButton && e.type == EventType.MouseDown && e.button == 0)
                    {
                        Open(ui); // It opens as soon as it is clicked — hovering alone isn't a choice.
                        e.Use();
                    }
                    continue;
                }
                ui.Hovered = false;
                int over = -1;
                // When cell rects overlap, for instance a scaled-up hovered cell, the last
                // matching index wins.
                for (int i = 0; i < ui.CellScreens.Count; i++)
                    if (ui.CellScreens[i].Contains(mouse))
                        over = i;
                // Hover moves the cursor only once the pointer is more than 1 GUI unit from
                // LastMouse. A still pointer therefore does not fight keyboard or gamepad
                // navigation.
                if (over >= 0 && over != ui.Cursor && (mouse - ui.LastMouse).sqrMagnitude > 1f)
                {
                    ui.Cursor = over;
                    AudioManager.Get()?.Play("navigateMenu");
                }
                // LastMouse advances only on real movement, so small moves add up against the old
                // point until they pass the threshold.
                if ((mouse - ui.LastMouse).sqrMagnitude > 1f)
                    ui.LastMouse = mouse;
                if (e.type == EventType.MouseDown)
                {
                    if (e.button == 0 && over >= 0)
                        Choose(ui, over);
                    else if (e.button == 1 || (e.button == 0 && !ui.PanelScreen.Contains(mouse)))
                        Close(ui, false, false); // Right click, or a click off the panel, closes it.
                    // Every mouse-down over an open grid is consumed, including a left click on
                    // the panel that misses every cell, so the game does not receive it.
                    e.Use();
                }
            }
        }

        // ---------------------------------------------------------------------------------
        // Laying out each joined box's button and grid, then showing hats on the lobby characters.

        public static void LateUpdate()
        {
            // IDs of the UIs laid out this frame. Any entry not in this set is hidden below.
            HashSet<int> live = new HashSet<int>();
            foreach (CharacterSelectBox box in boxes)
            {
                if (box != null && uis.TryGetValue(box.GetInstanceID(), out BoxUi ui) && ui.Root != null)
                {
                    live.Add(box.GetInstanceID());
                    Layout(ui);
                }
            }
            // Keys are collected first and removed after the loop, because the dictionary cannot
            // change while it is being enumerated.
            List<int> finished = null;
            foreach (KeyValuePair<int, BoxUi> pair in uis)
            {
                BoxUi ui = pair.Value;
                // The UI or its box has been destroyed.
                if (ui.Root == null || ui.Box == null)
                    (finished ?? (finished = new List<int>())).Add(pair.Key);
                else if (!live.Contains(pair.Key))
                {
                    // The box is not joined this frame. Its UI is reset and deactivated but kept,
                    // so it is reused if the box joins again.
                    ui.Open = false;
                    ui.Shown = false;
                    ui.Hovered = false;
                    ui.Visible = 0f;
                    if (ui.Root.gameObject.activeSelf)
                        ui.Root.gameObject.SetActive(false);
                }
            }
            if (finished != null)
                foreach (int id in finished)
                    uis.Remove(id);

            // Runs on every LateUpdate, outside the lobby too, so the display helpers get their
            // begin and end calls each frame.
            ShowLobbyHats();
        }

        // ---------------------------------------------------------------------------------

        // Place the button inside the box: under the name and under the team picker when there is room.
        static void Layout(BoxUi ui)
        {
            // Layout runs every frame. Sizes come from the box's width and header in its local
            // space, and finish with GUI-space rects for OnGUI.
            CharacterSelectBox box = ui.Box;
            RectTransform space = box.transform as RectTransform;
            Metrics m = new Metrics();
            // Measuring fails when the header is missing or inactive, or no width can be found.
            // The button is then hidden and its rects are emptied.
            bool measured = space != null && Measure(box, space, out m);
            // A grid that can no longer be measured closes quietly, but reactivation is still
            // scheduled because the box itself remains joined.
            if (!measured && ui.Open)
            {
                Close(ui, false, true);
                ui.ReactivateFrame = Time.frameCount + 1; // The box is still joined — reactivate it.
            }
            // Only while a hat can show at all — "Hat display" off hides the button too.
            ui.Shown = measured && box.menuState == CharSelectMenu.selectcharacter && Cosmetics.Shown;
            if (!Cosmetics.Shown && ui.Open)
                Close(ui, false, true);
            // Fades at 8 per second of unscaled time, so a full fade takes 0.125 s and still runs
            // while the game's time scale is zero.
            ui.Visible = Mathf.MoveTowards(ui.Visible, ui.Shown ? 1f : 0f, Time.unscaledDeltaTime * 8f);

            // The root stays active while fading out and is deactivated once Visible reaches 0.
            bool want = measured && ui.Visible > 0f;
            if (ui.Root.gameObject.activeSelf != want)
                ui.Root.gameObject.SetActive(want);
            if (!want)
            {
                // Empty rects leave OnGUI and BlocksMouse nothing to hit.
                ui.ButtonScreen = new Rect();
                ui.PanelScreen = new Rect();
                ui.CellScreens.Clear();
                return;
            }
            // Logged once per UI. A rebuilt UI logs again.
            if (!ui.Logged)
            {
                ui.Logged = true;
                Plugin.Log?.LogInfo("Hat button added to a lobby box (" +
                    (GameLobby.isOnlineGame ? "online" : "local box " + box.RectangleIndex) + "): " +
                    $"box {m.BoxWidth:0.#} wide, header bottom at {m.HeaderBottom:0.#}, middle at {m.CentreX:0.#}.");
            }
            ui.Group.alpha = ui.Visible;
            // Raycasts are off during a fade-out, so a button that is disappearing takes no uGUI
            // clicks.
            ui.Group.blocksRaycasts = ui.Shown;
            // Root is reset to the box's own transform each frame, so the positions below are in
            // the box's local units.
            ui.Root.localPosition = Vector3.zero;
            ui.Root.localRotation = Quaternion.identity;
            ui.Root.localScale = Vector3.one;
            // Moved only when it is not already last, which avoids reordering the hierarchy every
            // frame.
            if (ui.Root.GetSiblingIndex() != space.childCount - 1)
                ui.Root.SetAsLastSibling(); // Drawn over the box's own background and outline.

            TeamColours(box, out Color fill, out Color edge);
            // Everything scales with the box width. With BoxWidth 200: size 80, outline max(0.5,
            // 3.6) = 3.6, height 24, centre = HeaderBottom − 3.2 − 12.
            float size = m.BoxWidth * 0.4f, outline = Mathf.Max(0.5f, 0.045f * size);
            float height = 0.3f * size;
            float centre = m.HeaderBottom - 0.04f * size - height / 2f;
            // Refreshes Team, TeamShown and RingTop, unless the rows are animating and a
            // measurement already exists.
            MeasureTeamRow(ui, space);
            // The button's span and the team rect must intersect on both axes before the button is
            // moved.
            if (ui.TeamShown && ui.Team.yMax > centre - height / 2f && ui.Team.yMin < centre + height / 2f
                && ui.Team.xMin < m.CentreX + 0.5f * size && ui.Team.xMax > m.CentreX - 0.5f * size)
            {
                // The button would overlap the team circles — fit it just below them, above the
                // highest ability circle when there is one; its height follows the room there.
                float margin = 0.02f * size;
                float below = ui.Team.yMin - margin;
                // With size 80 and Team.yMin −40, below is −41.6. A ring top at −70 gives above
                // −68.4 and high 26.8, so height clamps to 24 and centre is −55. With no ring,
                // above = below − height and the button hangs directly under the team row. When
                // high is under 14.4, the height stays 14.4 and centre is below − 7.2.
                float above = ui.HasRing && ui.RingTop < below ? ui.RingTop + margin : below - height;
                float high = below - above;
                height = Mathf.Clamp(high, 0.18f * size, 0.3f * size);
                centre = high >= height ? (below + above) / 2f : below - height / 2f;
                if (!ui.LoggedUnderTeam)
                {
                    ui.LoggedUnderTeam = true;
                    Plugin.Log?.LogInfo("Hat button moved under the team picker: " +
                        $"{high / size:0.##} box units of room above the top ability circle, " +
                        $"button {height / size:0.##} high.");
                }
            }

            float buttonWidth = height * 3.1666665f; // 38 : 12
            // The button is centred on the box middle from Measure.
            Put(ui.Button, new Vector2(m.CentreX, centre), new Vector2(buttonWidth, height));
            bool active = ui.Hovered || ui.Open;
            // The edge fills the whole pill and the fill is inset by outline on each side. A
            // radius of half the height rounds the ends fully. Hover or an open grid turns the
            // edge white and moves the fill further toward the edge colour (0.3 against 0.16).
            Rounded(ui, ui.ButtonEdge, Vector2.zero, new Vector2(buttonWidth, height), height / 2f,
                active ? Color.white : edge);
            Rounded(ui, ui.ButtonFill, Vector2.zero, new Vector2(buttonWidth - 2 * outline, height - 2 * outline),
                height / 2f - outline, Color.Lerp(fill, edge, active ? 0.3f : 0.16f));

            // The key letter gets a slot of 0.8 × height at the right end of the button.
            float pad = height * 0.8f;
            // Shifted left to leave room for the key.
            float iconX = -pad * 0.35f;
            Cosmetics.Hat shown = Cosmetics.Find(Cosmetics.HatOfBox(box));
            // The icon shows the worn hat; with no hat found, the worn glasses; with neither, the
            // text label.
            Sprite artwork = shown != null ? shown.Sprite : Cosmetics.FindGlasses(Cosmetics.GlassesOfBox(box))?.Sprite;
            bool showIcon = artwork != null;
            SetActive(ui.ButtonIcon.gameObject, showIcon);
            SetActive(ui.ButtonText.gameObject, !showIcon); // No hat: the word.
            if (showIcon)
            {
                if (ui.ButtonIcon.sprite != artwork)
                    ui.ButtonIcon.sprite = artwork;
                // The hat's own colours: it must read on the team colours as-is.
                Put(ui.ButtonIcon.rectTransform, new Vector2(iconX, 0f), new Vector2(buttonWidth * 0.58f, height * 0.78f));
            }
            else
            {
                Put(ui.ButtonText.rectTransform, new Vector2(iconX, 0f), new Vector2(buttonWidth * 0.55f, height * 0.62f));
                ui.ButtonText.color = edge;
            }
            // The key letter follows the box's device: H for keyboard and mouse, Y otherwise.
            ui.ButtonKey.text = box.UseskeyboardMouse ? "H" : "Y";
            Put(ui.ButtonKey.rectTransform, new Vector2(buttonWidth / 2f - outline - pad * 0.55f, 0f), new Vector2(pad * 0.6f, height * 0.55f));
            ui.ButtonKey.color = new Color(edge.r, edge.g, edge.b, 0.85f);
            // ButtonScreen feeds OnGUI and BlocksMouse. It stays empty when the screen rect cannot
            // be measured.
            TryScreenRect(ui.Button, ui.Canvas, out ui.ButtonScreen);

            // When closed, only the button is laid out. The panel's rect is emptied so a click no
            // longer counts as off-panel.
            SetActive(ui.Panel.gameObject, ui.Open);
            ui.CellScreens.Clear();
            if (!ui.Open)
            {
                ui.PanelScreen = new Rect();
                return;
            }

            int count = ChoiceCount(ui), columns = Columns(ui);
            // Ceiling division: 6 choices in 4 columns give (6 + 3) / 4 = 2 rows.
            int rows = (count + columns - 1) / columns;
            // With size 80: cell 48, step 58.56 between cell centres, and gap 11.2 of padding.
            float cell = 0.6f * size, step = cell * 1.22f, gap = 0.14f * size;
            float titleHeight = 0.24f * size, titleGap = 0.08f * size;
            float gridHeight = (rows - 1) * step + cell;
            // Width is the span of a full row plus padding, at least 2 × size and at most 94% of
            // the box. With 4 columns: 3 × 58.56 + 48 + 22.4 = 246.08, which BoxWidth 200 caps at
            // 188.
            float panelWidth = Mathf.Min(Mathf.Max((columns - 1) * step + cell + 2f * gap, 2f * size), m.BoxWidth * 0.94f);
            float panelHeight = gap + titleHeight + titleGap + gridHeight + gap;
            // The panel's pivot is its top edge (set in Build), so this point is the panel's top,
            // 0.06 × size below the button. The edge and fill are offset by −panelHeight/2 to hang
            // below it.
            float panelCentre = centre - height / 2f - 0.06f * size;

            // Opens by popping out of the button.
            ui.Pop = Mathf.MoveTowards(ui.Pop, 1f, Time.unscaledDeltaTime * 7f);
            // Cubic ease-out over 1/7 s. At Pop 0.5, eased = 1 − 0.125 = 0.875, so the scale is
            // 0.85 + 0.13 ≈ 0.98.
            float eased = 1f - (1f - ui.Pop) * (1f - ui.Pop) * (1f - ui.Pop);
            Put(ui.Panel, new Vector2(m.CentreX, panelCentre), new Vector2(panelWidth, panelHeight));
            ui.Panel.localScale = Vector3.one * (0.85f + 0.15f * eased);

            float corner = 0.16f * size;
            Rounded(ui, ui.PanelEdge, new Vector2(0f, -panelHeight / 2f), new Vector2(panelWidth, panelHeight), corner, edge);
            Rounded(ui, ui.PanelFill, new Vector2(0f, -panelHeight / 2f), new Vector2(panelWidth - 2 * outline, panelHeight - 2 * outline), corner - outline, fill);

            // The title sits in the top band, between the padding and titleGap.
            Put(ui.Title.rectTransform, new Vector2(0f, -gap - titleHeight / 2f), new Vector2(panelWidth - 2 * gap, titleHeight));
            Cosmetics.Glasses overGlasses = GlassesAt(ui, ui.Cursor);
            string wornGlasses = Cosmetics.GlassesOfBox(box);
            // Over glasses, the title shows their name, with " (on)" when worn. Otherwise it shows
            // the display name of the hat id at the cursor, or of "none".
            ui.Title.text = (overGlasses != null
                ? overGlasses.Name + (wornGlasses == overGlasses.Id ? " (on)" : "")
                : Cosmetics.DisplayName(ChoiceId(ui, ui.Cursor))).ToUpperInvariant();
            ui.Title.color = edge;

            Color dot = Color.Lerp(fill, edge, 0.22f);
            for (int i = 0; i < ui.Cells.Count; i++)
            {
                Cell c = ui.Cells[i];
                // Rows that are not full are centred. With 6 choices in 4 columns, row 1 holds 2
                // cells, so cells 4 and 5 sit at −0.5 and +0.5 steps; a full row spans −1.5 to
                // +1.5 steps.
                int row = i / columns, inRow = Mathf.Min(columns, count - row * columns);
                float x = (i % columns - (inRow - 1) / 2f) * step;
                float y = -gap - titleHeight - titleGap - cell / 2f - row * step;
                bool hover = i == ui.Cursor;
                // The hovered cell grows toward 1.15 at 3 per second of unscaled time, about 0.05
                // s.
                c.Scale = Mathf.MoveTowards(c.Scale, hover ? 1.15f : 1f, Time.unscaledDeltaTime * 3f);
                Put(c.Rect, new Vector2(x, y), new Vector2(cell, cell));
                c.Rect.localScale = Vector3.one * c.Scale;
                Put(c.Fill.rectTransform, Vector2.zero, new Vector2(cell, cell));
                // The glasses the box is wearing show on a brighter cell.
                c.Fill.color = c.Glasses != null && c.Glasses.Id == wornGlasses
                    ? Color.Lerp(fill, edge, 0.55f) : dot;
                Put(c.Ring.rectTransform, Vector2.zero, new Vector2(cell, cell));
                c.Ring.color = hover ? Color.white : edge;
                // The None icon is drawn smaller than hat and glasses icons.
                float icon = c.IsNone ? cell * 0.6f : cell * 0.76f;
                Put(c.Icon.rectTransform, Vector2.zero, new Vector2(icon, icon));
                if (c.IsNone)
                    c.Icon.color = new Color(edge.r, edge.g, edge.b, 0.85f);
                // An empty rect is added on failure so CellScreens stays index-aligned with Cells.
                // OnGUI passes its index straight to Choose as a grid choice.
                if (TryScreenRect(c.Rect, ui.Canvas, out Rect screen))
                    ui.CellScreens.Add(screen);
                else
                    ui.CellScreens.Add(new Rect());
            }
            // PanelScreen lets OnGUI tell a click off the panel, which closes it, from one on it.
            TryScreenRect(ui.Panel, ui.Canvas, out ui.PanelScreen);
        }

        static bool Measure(CharacterSelectBox box, RectTransform space, out Metrics m)
        {
            m = new Metrics();
            // Without an active header there is no anchor for the button, so measuring fails.
            TextMeshProUGUI header = HeaderOf(box);
            if (header == null || !header.isActiveAndEnabled
                || !TryHeaderBottom(header, space, out float bottom, out float middle))
                return false;

            // The ability circles are square: trust their size over the border when the two disagree.
            float circle = RingSize(box, space);
            bool hasBorder = TryBounds(box.selectBorder, space, out Rect border);
            float width = hasBorder ? border.width : 0f;
            // With circles 40 high, border widths from 60 to 200 are accepted. A width of 300 is
            // replaced by 100, and the centre then comes from the header's middle.
            if (circle > 0f && (width < circle * 1.5f || width > circle * 5f))
            {
                width = circle * 2.5f;
                hasBorder = false; // The border is wrong — width and position both estimated.
            }
            // No border and no ability circles leaves width 0, which fails the measurement.
            if (width <= 0f)
                return false;
            m.BoxWidth = width;
            m.CentreX = hasBorder ? border.center.x : middle;
            m.HeaderBottom = bottom;
            return true;
        }

        // The name is the second selectable's text; otherwise the first selectable that has text.
        static TextMeshProUGUI HeaderOf(CharacterSelectBox box)
        {
            // Without a selectables list there is no header, and Measure fails.
            if (box.selectables == null)
                return null;
            if (box.selectables.Count > 1 && box.selectables[1] != null && box.selectables[1].text != null)
                return box.selectables[1].text;
            foreach (SelectableMonoBehaviour selectable in box.selectables)
                if (selectable != null && selectable.text != null)
                    return selectable.text;
            return null;
        }

        // Lowest point of the text: its first line's descender when that lies within the rect,
        // else the whole rect's bottom.
        static bool TryHeaderBottom(TextMeshProUGUI header, RectTransform space, out float bottom, out float centre)
        {
            // Both outputs are in space's local coordinates. Bottom falls back to the rect's
            // bottom when no line info is usable.
            bottom = centre = 0f;
            RectTransform rect = header.rectTransform;
            if (!TryBounds(rect, space, out Rect bounds))
                return false;
            centre = bounds.center.x;
            bottom = bounds.yMin;
            TMP_TextInfo info = header.textInfo;
            if (info != null && info.lineCount > 0 && info.lineInfo != null && info.lineInfo.Length > 0)
            {
                // Only y matters: the first line's descender is converted from the text rect's
                // local space into space.
                Vector3 descender = new Vector3(rect.rect.center.x, info.lineInfo[0].descender, 0f);
                float candidate = space.InverseTransformPoint(rect.TransformPoint(descender)).y;
                // The descender is accepted only within 1 unit of the text rect, which guards
                // against stale or unset line info.
                if (candidate > bounds.yMin - 1f && candidate < bounds.yMax + 1f)
                    bottom = candidate;
            }
            return true;
        }

        // The drawn bounds of the team circles, and the top of the highest ability circle below
        // their middle. While the team or ability rows animate, the last measurement is kept.
        static void MeasureTeamRow(BoxUi ui, RectTransform space)
        {
            // Fills TeamShown, Team, HasRing and RingTop in space coordinates for Layout's overlap
            // test.
            CharacterSelectBox box = ui.Box;
            TeamSelector team = null;
            bool animating = false;
            foreach (SelectableMonoBehaviour selectable in box.selectables)
            {
                if (selectable == null || !selectable.gameObject.activeInHierarchy)
                    continue;
                // The first active TeamSelector counts as the team row. Only it and ability
                // selectables take part in the animation check.
                if (selectable is TeamSelector found && team == null)
                    team = found;
                else if (!(selectable is SelectAbility))
                    continue;
                AnimateTransformUI animate = selectable.GetComponent<AnimateTransformUI>();
                animating |= animate != null && animate.isActiveAndEnabled;
            }
            // The measurement is skipped only after one already exists, so the first call measures
            // even mid-animation.
            if (animating && ui.TeamMeasured)
                return;
            // Reset before measuring, so a missing team selector or one with no drawn images
            // leaves TeamShown and HasRing false.
            ui.TeamMeasured = true;
            ui.TeamShown = false;
            ui.HasRing = false;
            if (team == null)
                return;
            bool any = false;
            Rect union = new Rect();
            // Union of the drawn bounds of the team selector's active child images, excluding its
            // own image.
            foreach (Image image in team.GetComponentsInChildren<Image>(false))
            {
                if (image.gameObject == team.gameObject || !TryDrawnBounds(image, space, out Rect r))
                    continue;
                union = any ? Rect.MinMaxRect(Mathf.Min(union.xMin, r.xMin), Mathf.Min(union.yMin, r.yMin),
                    Mathf.Max(union.xMax, r.xMax), Mathf.Max(union.yMax, r.yMax)) : r;
                any = true;
            }
            if (!any)
                return;
            ui.TeamShown = true;
            ui.Team = union;
            foreach (SelectableMonoBehaviour selectable in box.selectables)
            {
                // Only ability circles whose top lies below the team row's middle count. With
                // Team.yMin −40 and height 20, a circle qualifies when its top is under −30.
                if (!(selectable is SelectAbility ability) || !ability.gameObject.activeInHierarchy
                    || ability.Skip || !TryDrawnBounds(ability.BorderRenderer, space, out Rect c)
                    || c.yMax >= union.yMin + 0.5f * union.height)
                    continue;
                // Keeps the highest qualifying circle top, the tightest floor for the button.
                if (!ui.HasRing || c.yMax > ui.RingTop)
                {
                    ui.HasRing = true;
                    ui.RingTop = c.yMax;
                }
            }
        }

        // Where an image is actually drawn: with a preserved aspect the sprite fills only part of its rect.
        static bool TryDrawnBounds(Image image, RectTransform space, out Rect bounds)
        {
            bounds = new Rect();
            // Images less than 5% opaque, counting alpha inherited from parent groups, are treated
            // as not drawn.
            if (image == null || !image.isActiveAndEnabled || image.sprite == null
                || image.color.a * image.canvasRenderer.GetInheritedAlpha() < 0.05f
                || !TryBounds(image.rectTransform, space, out bounds))
                return false;
            Rect t = image.sprite.rect;
            if (image.preserveAspect && (image.type == Image.Type.Simple || image.type == Image.Type.Filled)
                && t.width > 0f && t.height > 0f)
            {
                // A 100×50 sprite (aspect 2) in a 100×100 rect: 1 < 2, so h = 100 / 2 = 50,
                // centred vertically.
                float aspect = t.width / t.height;
                if (bounds.width / bounds.height > aspect)
                {
                    float w = bounds.height * aspect;
                    bounds = new Rect(bounds.center.x - w / 2f, bounds.yMin, w, bounds.height);
                }
                else
                {
                    float h = bounds.width / aspect;
                    bounds = new Rect(bounds.xMin, bounds.center.y - h / 2f, bounds.width, h);
                }
            }
            return true;
        }

        // The height of the smallest visible ability circle.
        static float RingSize(CharacterSelectBox box, RectTransform space)
        {
            // Returns the smallest height among visible ability circles, or 0 when there are none,
            // which Measure reads as no circles.
            float best = 0f;
            foreach (SelectableMonoBehaviour selectable in box.selectables)
            {
                if (!(selectable is SelectAbility ability) || !ability.gameObject.activeInHierarchy
                    || ability.Skip || ability.BorderRenderer == null)
                    continue;
                if (TryBounds(ability.BorderRenderer.rectTransform, space, out Rect rect)
                    && (best == 0f || rect.height < best))
                    best = rect.height;
            }
            return best;
        }

        static bool TryBounds(RectTransform rect, RectTransform space, out Rect bounds)
        {
            bounds = new Rect();
            if (rect == null)
                return false;
            // The four world corners are taken into space's local coordinates, so scale and
            // rotation in between are included, and their axis-aligned box is kept.
            rect.GetWorldCorners(corners);
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (Vector3 corner in corners)
            {
                Vector3 p = space.InverseTransformPoint(corner);
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxY = Mathf.Max(maxY, p.y);
            }
            bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
            // Near-zero sizes count as failure, so collapsed or zero-scale rects are ignored.
            return bounds.width > 0.01f && bounds.height > 0.01f;
        }

        static void TeamColours(CharacterSelectBox box, out Color fill, out Color edge)
        {
            // Fallback colours, used when no team colour and no box images are found.
            fill = new Color(0.13f, 0.62f, 0.62f);
            edge = new Color(0.04f, 0.32f, 0.36f);
            if (box.selectables != null)
            {
                foreach (SelectableMonoBehaviour selectable in box.selectables)
                {
                    // The first TeamSelector with a valid selected index supplies both colours,
                    // forced opaque.
                    if (selectable is TeamSelector teamSelector && teamSelector.teams != null
                        && teamSelector.teams.teamColors != null
                        && teamSelector.selectedIndex >= 0
                        && teamSelector.selectedIndex < teamSelector.teams.teamColors.Length)
                    {
                        fill = teamSelector.teams.teamColors[teamSelector.selectedIndex].fill;
                        edge = teamSelector.teams.teamColors[teamSelector.selectedIndex].border;
                        fill.a = 1f;
                        edge.a = 1f;
                        return;
                    }
                }
            }
            // Without a team colour, the box's select-colour and border images supply fill and
            // edge separately. Either one can be missing, leaving its default.
            Image fillImage = box.selectColor != null ? box.selectColor.GetComponent<Image>() : null;
            Image borderImage = box.selectBorder != null ? box.selectBorder.GetComponent<Image>() : null;
            if (fillImage != null)
            {
                fill = fillImage.color;
                fill.a = 1f;
            }
            if (borderImage != null)
            {
                edge = borderImage.color;
                edge.a = 1f;
            }
        }

        // The rect in GUI coordinates; false and an empty rect when it can't be measured.
        static bool TryScreenRect(RectTransform rect, Canvas canvas, out Rect screen)
        {
            // Wraps LobbyUi.TryGetScreenRect so that a failure also resets the rect to empty.
            if (!LobbyUi.TryGetScreenRect(rect, canvas, out screen))
            {
                screen = new Rect();
                return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------------------

        static void ShowLobbyHats()
        {
            // Every ShowOnImage call of this frame falls between these begin and end calls. When
            // nothing qualifies, the pairs still run with no calls in between.
            HatDisplay.BeginLobbyFrame();
            GlassesDisplay.BeginLobbyFrame();
            Rainbow.BeginLobbyFrame();
            if (Cosmetics.Shown)
            {
                if (inLobby)
                {
                    foreach (CharacterSelectBox box in boxes)
                    {
                        // Uses the color row cached on the box's UI, or searches the box when it
                        // has no UI.
                        SelectColor colourRow = box != null && uis.TryGetValue(box.GetInstanceID(), out BoxUi ui)
                            ? ui.ColorRow : FindColorRow(box);
                        if (colourRow == null)
                            continue;
                        string colour = Cosmetics.ColorOfBox(box);
                        // The box's colour goes on each of its character images.
                        Rainbow.ShowOnImage(colourRow.character, colour);
                        Rainbow.ShowOnImage(colourRow.wobbleCharacter, colour);
                        Rainbow.ShowOnImage(colourRow.readyCharacter, colour);
                        string id = Cosmetics.HatOfBox(box);
                        Sprite[] idle = colourRow.wobbleAnimation != null ? colourRow.wobbleAnimation.idleAnimation : null;
                        // The first idle frame of the wobble animation goes to the character and
                        // wobble images; the ready image gets null.
                        Sprite standing = idle != null && idle.Length > 0 ? idle[0] : null;
                        string glasses = Cosmetics.GlassesOfBox(box);
                        GlassesDisplay.ShowOnImage(colourRow.character, glasses, standing, false);
                        GlassesDisplay.ShowOnImage(colourRow.wobbleCharacter, glasses, standing, false);
                        GlassesDisplay.ShowOnImage(colourRow.readyCharacter, glasses, null, false);
                        HatDisplay.ShowOnImage(colourRow.character, id, standing, false);
                        HatDisplay.ShowOnImage(colourRow.wobbleCharacter, id, standing, false);
                        HatDisplay.ShowOnImage(colourRow.readyCharacter, id, null, false);
                    }
                    if (GameLobby.isOnlineGame && onlineHandler != null && onlineHandler.networkPlayerBoxes != null)
                    {
                        foreach (CSBox_online box in onlineHandler.networkPlayerBoxes)
                        {
                            if (box == null || !box.isVisible || box.connectedPlayer == null || box.characters == null)
                                continue;
                            // Each visible remote box shows that member's synced hat, colour and
                            // glasses, each first passed through Cosmetics' Allowed checks for
                            // that Steam ID.
                            ulong steamId = box.connectedPlayer.id.Value;
                            string id = Cosmetics.Allowed(CosmeticsSync.MemberHat(steamId), steamId);
                            string color = Cosmetics.AllowedColor(CosmeticsSync.MemberColor(steamId), steamId);
                            string glasses = Cosmetics.AllowedGlasses(CosmeticsSync.MemberGlasses(steamId), steamId);
                            foreach (Image head in box.characters)
                            {
                                Rainbow.ShowOnImage(head, color);
                                GlassesDisplay.ShowOnImage(head, glasses, null, false);
                                HatDisplay.ShowOnImage(head, id, null, false);
                            }
                        }
                    }
                }
                else if (Cosmetics.OnScoreboard)
                {
                    // Runs whenever no lobby was found this frame and the scoreboard option is on,
                    // including outside the menus.
                    PlayerPictures.Show();
                }
            }
            HatDisplay.EndLobbyFrame();
            GlassesDisplay.EndLobbyFrame();
            Rainbow.EndLobbyFrame();
        }

        static SelectColor FindColorRow(CharacterSelectBox box)
        {
            // Looks through the box's selectables first, then any child, inactive ones included.
            if (box == null)
                return null;
            if (box.selectables != null)
                foreach (SelectableMonoBehaviour selectable in box.selectables)
                    if (selectable is SelectColor component)
                        return component;
            return box.GetComponentInChildren<SelectColor>(true);
        }

        // ---------------------------------------------------------------------------------

        static BoxUi UiOf(CharacterSelectBox box)
        {
            // A UI is reused while the catalog version and local Steam ID match its snapshot. An
            // open UI is kept even when they differ, so its cells and cursor stay consistent until
            // it closes.
            int key = box.GetInstanceID();
            if (uis.TryGetValue(key, out BoxUi existing) && existing.Root != null)
            {
                if (existing.CatalogVersion == Cosmetics.CatalogVersion && existing.SteamId == Cosmetics.LocalSteamId
                    || existing.Open)
                    return existing;
                // The stale UI is destroyed and a new one built below with the current choices.
                Object.Destroy(existing.Root.gameObject); // Rebuild with the refreshed choices.
                uis.Remove(key);
            }
            if (failedBoxes.Contains(key))
                return null;
            // Any exception while building is logged, and the box is recorded as failed so it is
            // not retried.
            try
            {
                existing = Build(box);
            }
            catch (System.Exception error)
            {
                Plugin.Log?.LogError("Couldn't add the hat button to a lobby box: " + error);
                existing = null;
            }
            if (existing == null)
            {
                failedBoxes.Add(key);
                return null;
            }
            uis[key] = existing;
            return existing;
        }

        /// <summary>
        /// Returns null when the box has no RectTransform. Choices, glasses and catalog version are
        /// captured here and stay fixed for this UI.
        /// </summary>
        static BoxUi Build(CharacterSelectBox box)
        {
            RectTransform space = box.transform as RectTransform;
            if (space == null)
                return null;
            TextMeshProUGUI header = HeaderOf(box);
            BoxUi ui = new BoxUi
            {
                Box = box,
                ColorRow = FindColorRow(box),
                Canvas = space.GetComponentInParent<Canvas>(),
                Choices = Cosmetics.PickableHats(),
                GlassesChoices = Cosmetics.PickableGlasses(),
                CatalogVersion = Cosmetics.CatalogVersion,
                SteamId = Cosmetics.LocalSteamId,
            };

            // Root is a child of the box. Alpha 0 keeps it invisible until Layout fades it in.
            ui.Root = NewRect("BoplCosmetics_Hats", space);
            ui.Group = ui.Root.gameObject.AddComponent<CanvasGroup>();
            ui.Group.alpha = 0f;

            ui.Button = NewRect("HatButton", ui.Root);
            // Only the edge images are raycast targets. They cover the whole button and panel,
            // while the other new images have raycasts off.
            ui.ButtonEdge = NewImage("Edge", ui.Button, RoundedSprite, true);
            ui.ButtonEdge.raycastTarget = true;
            ui.ButtonFill = NewImage("Fill", ui.Button, RoundedSprite, true);
            ui.ButtonIcon = NewImage("Icon", ui.Button, null, false);
            ui.ButtonIcon.preserveAspect = true;
            // Text elements copy the header's font and style, when a header exists.
            ui.ButtonText = NewText("Label", ui.Button, header);
            ui.ButtonText.text = "HAT";
            ui.ButtonKey = NewText("Key", ui.Button, header);

            ui.Panel = NewRect("HatGrid", ui.Root);
            // Top pivot, so Layout's panelCentre is the panel's top edge.
            ui.Panel.pivot = new Vector2(0.5f, 1f);
            ui.PanelEdge = NewImage("Edge", ui.Panel, RoundedSprite, true);
            ui.PanelEdge.raycastTarget = true;
            ui.PanelFill = NewImage("Fill", ui.Panel, RoundedSprite, true);
            ui.Title = NewText("Title", ui.Panel, header);

            // One cell per choice, in grid order, so a cell's index is its choice number.
            for (int i = 0; i < ChoiceCount(ui); i++)
            {
                // Cell 0 is None, then come the hats, then the glasses.
                Cosmetics.Glasses glasses = GlassesAt(ui, i);
                // Hat cells start at 1, so hat list index = i − 1.
                Cosmetics.Hat hat = i == 0 || glasses != null ? null : ui.Choices[i - 1];
                Cell cell = new Cell
                {
                    Rect = NewRect("Choice" + i, ui.Panel),
                    IsNone = hat == null && glasses == null,
                    Glasses = glasses,
                };
                cell.Fill = NewImage("Fill", cell.Rect, CircleSprite, false);
                cell.Ring = NewImage("Ring", cell.Rect, RingSprite, false);
                cell.Icon = NewImage("Icon", cell.Rect, glasses != null ? glasses.Sprite
                    : hat != null ? hat.Sprite : NoHatSprite, false);
                cell.Icon.preserveAspect = true;
                ui.Cells.Add(cell);
            }
            // Built hidden. Layout activates the root and panel when needed.
            ui.Panel.gameObject.SetActive(false);
            ui.Root.gameObject.SetActive(false);
            return ui;
        }

        /// <summary>
        /// Centred anchors and pivot with zero size, so Put's position is the offset from the
        /// parent's centre and its size is the full size. The parent's layer is copied.
        /// </summary>
        internal static RectTransform NewRect(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Raycasting is off by default. Build turns it on only for the edge images.
        /// </summary>
        internal static Image NewImage(string name, Transform parent, Sprite sprite, bool sliced)
        {
            Image image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Auto-sizing between 0.1 and 1000, with no wrapping, fits one line to whatever rect Put
        /// gives.
        /// </summary>
        internal static TextMeshProUGUI NewText(string name, Transform parent, TextMeshProUGUI style)
        {
            TextMeshProUGUI text = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (style != null)
            {
                text.font = style.font;
                text.fontSharedMaterial = style.fontSharedMaterial;
                text.fontStyle = style.fontStyle;
                text.characterSpacing = style.characterSpacing;
            }
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.enableAutoSizing = true;
            text.fontSizeMin = 0.1f;
            text.fontSizeMax = 1000f;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Assigns only when a value differs, so an unchanged layout does not mark the rect changed
        /// every frame.
        /// </summary>
        static void Put(RectTransform rect, Vector2 centre, Vector2 size)
        {
            Vector3 position = new Vector3(centre.x, centre.y, 0f);
            if (rect.localPosition != position)
                rect.localPosition = position;
            if (rect.sizeDelta != size)
                rect.sizeDelta = size;
        }

        /// <summary>
        /// The multiplier makes the sliced sprite's 50-pixel border span exactly radius units:
        /// sprite ppu 100 / reference ppu × multiplier = 50 / radius. With radius 12 and reference
        /// ppu 100, the multiplier is about 4.17. The Max guard avoids dividing by zero.
        /// </summary>
        static void Rounded(BoxUi ui, Image image, Vector2 centre, Vector2 size, float radius, Color color)
        {
            Put(image.rectTransform, centre, size);
            float pixelsPerUnit = ui.Canvas != null ? ui.Canvas.referencePixelsPerUnit : 100f;
            float multiplier = RoundedBorder / Mathf.Max(0.001f, radius) * pixelsPerUnit / 100f;
            if (!Mathf.Approximately(image.pixelsPerUnitMultiplier, multiplier))
                image.pixelsPerUnitMultiplier = multiplier;
            image.color = color;
        }

        static void SetActive(GameObject go, bool on)
        {
            if (go.activeSelf != on)
                go.SetActive(on);
        }

        // ---------------------------------------------------------------------------------

        const int RoundedSize = 104;
        internal const float RoundedBorder = 50f;
        static Sprite circleSprite;
        static Sprite ringSprite;
        static Sprite roundedSprite;
        static Sprite noHatSprite;

        /// <summary>
        /// Each sprite is generated on first use and cached. HideAndDontSave keeps it out of scenes
        /// and away from scene unloads.
        /// </summary>
        static Sprite CircleSprite => circleSprite != null ? circleSprite
            : (circleSprite = MakeSprite("circle", 128, 128, (x, y) =>
                Disc(x, y, 64f, 64f, 62f), Vector4.zero));

        /// <summary>
        /// Alpha is 1 in the band between radii 52 and 62, about 10 pixels wide.
        /// </summary>
        static Sprite RingSprite => ringSprite != null ? ringSprite
            : (ringSprite = MakeSprite("ring", 128, 128, (x, y) =>
                Disc(x, y, 64f, 64f, 62f) * (1f - Disc(x, y, 64f, 64f, 52f)), Vector4.zero));

        // The borders stay crisp whatever the corner radius: the sprite is sliced and its
        // border is scaled to the asked radius.
        internal static Sprite RoundedSprite => roundedSprite != null ? roundedSprite
            : (roundedSprite = MakeSprite("rounded", RoundedSize, RoundedSize, RoundedBox,
                new Vector4(RoundedBorder, RoundedBorder, RoundedBorder, RoundedBorder)));

        // No hat: a ring, crossed through.
        static Sprite NoHatSprite => noHatSprite != null ? noHatSprite
            : (noHatSprite = MakeSprite("no hat", 128, 128, (x, y) =>
            {
                // Ring between radii 47 and 60, plus a band about 7 pixels either side of the line
                // x + y = 128 (a diagonal), clipped to radius 50. Max merges the two shapes.
                float outline = Disc(x, y, 64f, 64f, 60f) * (1f - Disc(x, y, 64f, 64f, 47f));
                float slash = Mathf.Clamp01(7f - Mathf.Abs((x - 64f) + (y - 64f)) / 1.4142f) * Disc(x, y, 64f, 64f, 50f);
                return Mathf.Max(outline, slash);
            }, Vector4.zero));

        /// <summary>
        /// Antialiased disc: alpha 1 inside, 0 outside, ramping over one pixel. At radius 62 a
        /// pixel centre at distance 62 gets 0.5.
        /// </summary>
        static float Disc(float x, float y, float cx, float cy, float radius)
        {
            float distance = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            return Mathf.Clamp01(radius - distance + 0.5f);
        }

        /// <summary>
        /// Signed distance to a rounded square centred at 52: an inner half-size of 3 grown by a
        /// corner radius of 48 gives a 51 half-size, so the shape spans 1 to 103 with a one-pixel
        /// clear margin.
        /// </summary>
        static float RoundedBox(float x, float y)
        {
            float qx = Mathf.Abs(x - 52f) - 3f, qy = Mathf.Abs(y - 52f) - 3f;
            float distance = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0f) - 48f;
            return Mathf.Clamp01(0.5f - distance);
        }

        /// <summary>
        /// Samples alpha at each pixel centre. RGB stays white so Image.color tints the result.
        /// Apply with makeNoLongerReadable drops the CPU copy, and the sprite uses 100 pixels per
        /// unit, as Rounded assumes.
        /// </summary>
        internal static Sprite MakeSprite(string name, int width, int height, System.Func<float, float, float> alphaAt, Vector4 border)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = "BoplCosmetics " + name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alphaAt(x + 0.5f, y + 0.5f)) * 255f));
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // A grid cell: a round button with a hat, glasses or None icon.
        sealed class Cell
        {
            public RectTransform Rect;
            public Image Fill;
            public Image Ring;
            public Image Icon;
            /// <summary>
            /// True only for cell 0, which shows the no-hat icon and gets a tinted icon in Layout.
            /// </summary>
            public bool IsNone;
            /// <summary>
            /// Current hover scale, eased toward 1 or 1.15 by Layout.
            /// </summary>
            public float Scale = 1f;
            // Set when the cell is a glasses option; null for a hat or the None cell.
            public Cosmetics.Glasses Glasses;
        }

        /// <summary>
        /// Per-box state. Geometry and screen rects are rewritten by each Layout, while choices and
        /// the snapshot fields are fixed when the UI is built.
        /// </summary>
        sealed class BoxUi
        {
            public CharacterSelectBox Box;
            public SelectColor ColorRow;
            public RectTransform Root;
            public CanvasGroup Group;
            public Canvas Canvas;
            public RectTransform Button;
            public Image ButtonEdge, ButtonFill, ButtonIcon;
            public TextMeshProUGUI ButtonText, ButtonKey, Title;
            public RectTransform Panel;
            public Image PanelEdge, PanelFill;
            public readonly List<Cell> Cells = new List<Cell>();
            /// <summary>
            /// GUI-space rects from the last Layout, read by OnGUI and BlocksMouse. Empty means
            /// nothing to hit.
            /// </summary>
            public Rect ButtonScreen, PanelScreen;
            public readonly List<Rect> CellScreens = new List<Rect>();
            /// <summary>
            /// Open means the grid takes input; Shown, that the button should be visible and
            /// clickable; Hovered, that the pointer is over the button. Logged limits the layout
            /// log to once.
            /// </summary>
            public bool Open, Shown, Hovered, Logged;
            /// <summary>
            /// Grid choice index: 0 None, then hats, then glasses.
            /// </summary>
            public int Cursor;
            /// <summary>
            /// Visible is the button's fade from 0 to 1; Pop is the panel's opening progress from 0
            /// to 1.
            /// </summary>
            public float Visible, Pop;
            /// <summary>
            /// Pointer position in GUI space at the last real movement, used by the hover
            /// threshold.
            /// </summary>
            public Vector2 LastMouse;
            public List<Cosmetics.Hat> Choices;
            public List<Cosmetics.Glasses> GlassesChoices;
            /// <summary>
            /// Snapshot compared in UiOf to decide when to rebuild.
            /// </summary>
            public int CatalogVersion;
            public ulong SteamId;
            public bool TeamMeasured; // Whether the team row has been measured at least once.
            public bool TeamShown;
            public Rect Team;
            public bool HasRing; // Whether an ability circle was found below the team row.
            public float RingTop; // Highest visible ability circle, for tucking up under the team.
            public bool LoggedUnderTeam;
            /// <summary>
            /// −1 means none. ClosedFrame extends blocking to the closing frame, and
            /// ReactivateFrame schedules the box's reactivation.
            /// </summary>
            public int ClosedFrame = -1, ReactivateFrame = -1;
        }

        /// <summary>
        /// Measurements in the box's local units: CentreX is the button's centre line, HeaderBottom
        /// the header's lowest point, BoxWidth the width every size scales from.
        /// </summary>
        struct Metrics
        {
            public float CentreX, HeaderBottom, BoxWidth;
        }
    }
}
