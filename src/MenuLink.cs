/*
 * When Bopl Menu is loaded, adds a section to it with a cosmetics toggle and a map style choice,
 * and sets Active, which MapStylePicker reads to hide its own button.
 */
using System;
using BepInEx.Bootstrap;

namespace BoplCosmetics;

/// <summary>
/// Joins Bopl Menu when it is installed: the cosmetics live in its MODS menu instead of this
/// mod's own panel over the lobby. The whole thing is optional - with Bopl Menu absent nothing
/// here runs.
/// </summary>
internal static class MenuLink
{
    public const string Guid = "com.boplmenu";

    /// <summary>True once the cosmetics live in Bopl Menu instead of the lobby panel.</summary>
    public static bool Active { get; private set; }

    public static void TryRegister()
    {
        // Bopl Menu's GUID must be among BepInEx's loaded plugins, or Active stays false.
        if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
        try
        {
            Register();
            // Set only after Register returns, so a failure leaves the lobby button in place.
            Active = true;
            Plugin.Log.LogInfo("Lobby controls are in Bopl Menu's MODS menu (top left).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(
                "Couldn't join Bopl Menu, keeping the lobby panel: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Keeps every reference to Bopl Menu's types in a method of its own, so the JIT resolves them
    /// only when Register is compiled at its call inside the try, and a type-load failure lands in
    /// the catch.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Register()
    {
        var section = BoplMenu.MenuApi.AddSection("boplcosmetics", "Bopl Cosmetics", 40);
        section.Toggle(
            "Cosmetics",
            () => Cosmetics.Shown,
            () =>
            {
                Cosmetics.Shown = !Cosmetics.Shown;
                // Remembered across sessions.
                Plugin.ShowEntry.Value = Cosmetics.Shown;
                Plugin.Log.LogInfo("Cosmetics " + (Cosmetics.Shown ? "shown" : "hidden") + " on this screen.");
            },
            null,
            () => Cosmetics.Shown
                ? "Hats, glasses and colours on your screen"
                : "Hidden on your screen (map styles stay; others still see yours)",
            null);
        // The menu's step is handed to MapStylePicker.Step, which wraps it over the choices and
        // plays the bounce.
        section.Choice(
            "Map style",
            () => PlatformStyles.Current.Name,
            MapStylePicker.Step,
            null,
            () => "Only on your screen (M also switches)",
            null);
    }
}
