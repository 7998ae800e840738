/*
 * Sets the mod up when it loads. It binds the show switch, then stands down if an older tweaks mod
 * with built-in hats is loaded. Otherwise it seeds hat settings from that mod's file when there's
 * no own file, applies the Harmony patches and initialises each display part. It then creates a
 * hidden, persistent object whose Runner starts the online list load and calls the pickers and
 * lobby sync every frame, each behind its own guard. The menu link is registered last; with no
 * menu present, the saved switch is overridden so cosmetics show.
 */
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BoplCosmetics
{
    [BepInPlugin(Guid, Name, Version)]
    // Optional: without Bopl Menu there's no switch, and an old Bopl Tweaks turns this mod off.
    [BepInDependency(TweaksLink.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MenuLink.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.boplcosmetics";
        public const string Name = "Bopl Cosmetics";
        public const string Version = "1.20.2";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> ShowEntry;

        private void Awake()
        {
            Log = Logger;
            // Awake runs on Unity's main thread, so this id is the main thread's.
            Cosmetics.MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // Bind below saves the file, so whether it was there already is read first.
            bool ownFileExists = File.Exists(Config.ConfigFilePath);
            // The "Cosmetics" switch in Bopl Menu's MODS menu saves this setting.
            ShowEntry = Config.Bind("General", "ShowCosmetics", true, "Whether you see cosmetics (hats, glasses, flag and rainbow colours); on by default. It's the \"Cosmetics\" switch in Bopl Menu's MODS menu, and flipping it saves it here. Off, nobody's show on your screen; map styles still do, and other players still see yours. Without Bopl Menu cosmetics are always shown.");
            Cosmetics.Shown = ShowEntry.Value;

            // A Bopl Tweaks that still has its own hats built in: this mod stays off.
            if (Chainloader.PluginInfos.TryGetValue(TweaksLink.Guid, out PluginInfo tweaks)
                && tweaks.Metadata.Version < TweaksLink.FirstVersionWithoutHats)
            {
                // Returning here skips the patches, the runner and the menu link, so none of the
                // mod's display or sync code runs.
                Log.LogWarning($"{Name} is off: Bopl Tweaks {tweaks.Metadata.Version} still has hats built in. "
                             + $"Update Bopl Tweaks to {TweaksLink.FirstVersionWithoutHats} or newer to use {Name}.");
                return;
            }
            // The tweaks' hat settings only seed our own, the first time: once this file
            // exists it's the one edited, and editing the tweaks' file afterwards changes
            // nothing here.
            Dictionary<string, string> fromTweaks = ownFileExists ? null : ReadHatsFromTweaksConfig();
            Cosmetics.Init(Config, fromTweaks);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Rainbow.Init();
            HatDisplay.Init();
            PlatformStyles.Init(Config);
            SnowFall.Init();
            Log.LogInfo($"{Name} {Version} ready: {Cosmetics.Hats.Count} built-in hats and a rainbow colour; personal hats, colours (flags) and glasses come from the online list. Looks only.");

            // The coroutine that fetches the list can't live on this plugin - plugin objects
            // are never started - so it runs on a little object that carries nothing but that.
            GameObject go = new GameObject("BoplCosmetics_Runner");
            // DontDestroyOnLoad keeps the runner and its coroutine alive across scene loads.
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();

            MenuLink.TryRegister();   // adds the BoplCosmetics category to Bopl Menu if it's there
            // Without the menu there's no switch at all, so the cosmetics are shown.
            if (!MenuLink.Active) Cosmetics.Shown = true;
        }

        // The [Cosmetics] section of Bopl Tweaks' settings file. On first run these seed our
        // own file, so a user coming over from the tweaks keeps their set-up.
        // Only the key lines are read, which is why this is small and only the tweaks'
        // file needs it. Null when there's nothing there.
        private static Dictionary<string, string> ReadHatsFromTweaksConfig()
        {
            // Any read error is logged as a warning and gives null, the same result as a missing
            // file, so a bad file only means nothing is seeded.
            try
            {
                string file = Path.Combine(Paths.ConfigPath, "com.bopltweaks.cfg");
                if (!File.Exists(file)) return null;
                Dictionary<string, string> values = new Dictionary<string, string>();
                string section = null;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    // Lines are trimmed first, so indented headers count too; for example "[
                    // Cosmetics ]" selects the section "Cosmetics".
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else
                    {
                        int equals = line.IndexOf('=');
                        // Only key=value lines under Cosmetics count; # comments, lines without
                        // '=' and lines starting with '=' are skipped. For "Hat = crown" the key
                        // is "Hat" and the value "crown". A repeated key keeps its last value.
                        if (section == "Cosmetics" && !line.StartsWith("#") && equals > 0) values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
                return values.Count > 0 ? values : null;
            }
            catch (System.Exception e) { Log.LogWarning($"Couldn't read the hats from Bopl Tweaks' settings: {e.Message}"); return null; }
        }
    }

    // Hosts the online-list fetch; touches none of the game's sprites.
    internal sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Start runs before the runner's first Update, and the runner lives for the whole session,
        /// so the list load starts once.
        /// </summary>
        private void Start() => StartCoroutine(Catalog.Load());

        // Guarded one by one, so a throw from one doesn't stop the others from running.
        // A bug becomes one log line, once.
        private bool updateFailed, mapStyleFailed, syncFailed, lateUpdateFailed, guiFailed;
        private void Update()
        {
            Guard(HatPicker.Update, ref updateFailed, "Hat picker failed");
            Guard(MapStylePicker.Update, ref mapStyleFailed, "Map style picker failed");
            Guard(CosmeticsSync.Tick, ref syncFailed, "Sending your hat and colour to the lobby failed");
        }
        private void LateUpdate() => Guard(HatPicker.LateUpdate, ref lateUpdateFailed, "Placing the hat button or the lobby hats failed");
        private void OnGUI() => Guard(HatPicker.OnGUI, ref guiFailed, "Hat picker mouse handling failed");

        /// <summary>
        /// A failing action is still called every frame. Only its first exception is logged,
        /// because failed is set then and stays set for the session.
        /// </summary>
        private static void Guard(System.Action action, ref bool failed, string what)
        {
            try { action(); }
            catch (System.Exception e) { if (!failed) { failed = true; Plugin.Log?.LogError($"{what}: {e}"); } }
        }
    }
}
