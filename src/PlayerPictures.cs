/*
 * Every quarter second of unscaled time, a scan pairs each active UI image whose material matches
 * a lobby player's colour with that player. On every call, Show draws the glasses and hat of each
 * paired image that is still active. Show is the only entry point: it scans when a scan is due and
 * then draws, so a picture shows up or drops out at most a quarter second late.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplCosmetics
{
    // This game keeps no link from a lobby player to the image showing them - the slime is a
    // plain picture with none at all. So when several players are up at once it can only be
    // worked out by their colour: a slime picture shows its owner's colour material, so each
    // one's image is found by matching it. Looking only - a colour material is shared by
    // every picture of that colour, so it's never touched, painted or repainted.
    internal static class PlayerPictures
    {
        /// <summary>
        /// One matched pair. Either side can be destroyed between scans, which Show checks before
        /// it draws.
        /// </summary>
        private sealed class Picture
        {
            public Image Image;
            public Player Player;
        }

        private static readonly List<Picture> pictures = new List<Picture>();
        private static float nextScan;

        internal static void Show()
        {
            // Unscaled time keeps the scan interval the same when the game's time scale is slowed
            // or set to zero.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.25f;
                Scan();
            }
            foreach (Picture pic in pictures)
            {
                if (pic.Image == null || pic.Player == null || !pic.Image.isActiveAndEnabled) continue;
                Cosmetics.Glasses glasses = Cosmetics.GlassesOfPlayer(pic.Player);
                GlassesDisplay.ShowOnImage(pic.Image, glasses != null ? glasses.Id : Cosmetics.NoGlasses, null, true);
                Cosmetics.Hat hat = Cosmetics.HatOfPlayer(pic.Player);
                HatDisplay.ShowOnImage(pic.Image, hat != null ? hat.Id : Cosmetics.NoHat, null, true);
            }
        }

        private static void Scan()
        {
            // The list is cleared first, so players who left and images that went inactive drop
            // out. With no players the list stays empty and Show draws nothing.
            pictures.Clear();
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            if (players == null || players.Count == 0) return;
            foreach (UnityEngine.UI.Image image in Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                Material material = image.material;
                if (material == null) continue;
                foreach (Player player in players)
                {
                    Material colour = player?.Color;
                    if (colour == null) continue;
                    // the painted copy keeps the original's name and shader; auras keep their own shaders and names
                    if (material == colour || (material.shader == colour.shader && material.name == colour.name + " (Instance)"))
                    {
                        pictures.Add(new Picture { Image = image, Player = player });
                        // An image is paired with the first matching player only, so two players
                        // with the same colour material both land on whichever comes first in
                        // PlayerList.
                        break;
                    }
                }
            }
        }
    }
}
