/*
 * What this mod needs to know about Bopl Tweaks, the older mod these hats came from: the first
 * version that no longer has hats of its own (older ones turn this mod off, see Plugin), and
 * whether it is waiting for a key to rebind the fourth ability key, when H belongs to that rebind
 * and must not open the hat grid. The rebind flag is read off the loaded tweaks plug-in's own
 * RebindingFourthKey member; without that plug-in, or that member, nothing is being rebound.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace BoplCosmetics
{
    internal static class TweaksLink
    {
        internal const string Guid = "com.bopltweaks";

        /// <summary>Bopl Tweaks 1.9.x still had its own hats; 2.0.0 left them to this mod.</summary>
        internal static readonly Version FirstVersionWithoutHats = new Version(2, 0, 0);

        internal static bool RebindingFourthKey
        {
            get
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo tweaks) || tweaks.Instance == null) return false;
                const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                Type type = tweaks.Instance.GetType();
                object value = type.GetField("RebindingFourthKey", any)?.GetValue(tweaks.Instance)
                               ?? type.GetProperty("RebindingFourthKey", any)?.GetValue(tweaks.Instance);
                return value is bool rebinding && rebinding;
            }
        }
    }
}
