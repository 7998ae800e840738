/*
 * The hooks into the game that Plugin's PatchAll applies. Each slime is handed to HatDisplay when
 * the game wakes it, so hats and glasses follow it in a match. A character-select box takes no
 * keys or pad input while its hat grid is open or on the frame it closed, and no click while
 * HatPicker blocks the mouse. The box's colour arrows step on past the game's last colour (or
 * before its first) through the colours the player may pick, and back into the game's own.
 */
using HarmonyLib;

namespace BoplCosmetics;

[HarmonyPatch]
internal static class GamePatches
{
    [HarmonyPatch(typeof(SlimeController), "Awake"), HarmonyPostfix]
    static void TrackSlime(SlimeController __instance) => HatDisplay.Track(__instance);

    // A false return skips the game's own input for the box this frame.
    [HarmonyPatch(typeof(CharacterSelectBox), "UpdateInput"), HarmonyPrefix]
    static bool BoxInput(CharacterSelectBox __instance) => !HatPicker.IsOpen(__instance);

    [HarmonyPatch(typeof(CharacterSelectBox), "OnClick"), HarmonyPrefix]
    static bool BoxClick(CharacterSelectBox __instance) => !HatPicker.BlocksMouse(__instance);

    /// <summary>
    /// Past either end of the game's colours the arrows walk PickableColors; stepping off the far
    /// end of those goes back to the game's colour at that side, which the game's own step then
    /// reaches from the other end.
    /// </summary>
    [HarmonyPatch(typeof(SelectColor), "ChangeColor"), HarmonyPrefix]
    static bool ColorArrows(SelectColor __instance, int direction)
    {
        var box = __instance.GetComponentInParent<CharacterSelectBox>();
        if (box == null || direction == 0 || __instance.colors == null || __instance.colors.Length == 0) return true;
        var pickable = Cosmetics.PickableColors();
        string current = Cosmetics.ColorOfBox(box);
        if (current == Cosmetics.NormalColor)
        {
            bool atEnd = direction > 0 ? __instance.colorIndex == __instance.colors.Length - 1 : __instance.colorIndex == 0;
            if (!atEnd || pickable.Count == 0) return true;
            Cosmetics.SetColorOfBox(box, pickable[direction > 0 ? 0 : pickable.Count - 1]);
            return false;
        }
        int next = pickable.IndexOf(current) + (direction > 0 ? 1 : -1);
        if (next >= 0 && next < pickable.Count)
        {
            Cosmetics.SetColorOfBox(box, pickable[next]);
            return false;
        }
        Cosmetics.SetColorOfBox(box, Cosmetics.NormalColor);
        // The game's step from the last colour wraps to the first, and from the first to the last.
        __instance.colorIndex = direction > 0 ? __instance.colors.Length - 1 : 0;
        return true;
    }
}
