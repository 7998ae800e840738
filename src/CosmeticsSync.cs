/*
 * Keeps this player's hat, colour, glasses and version string in the Steam lobby's member data,
 * and reads the same keys back for the other members. Each Tick publishes a field as soon as its
 * value or the lobby changes. Once a second it also rewrites any of our values the lobby no longer
 * holds, and logs each other member's summary when it differs from the last one logged. The Field
 * objects hold both sides of each key. MemberHat, MemberGlasses and MemberColor fall back on their
 * cache, which Tick empties on each lobby change.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace BoplCosmetics;

/// <summary>Shares what each player wears through the lobby's member data.</summary>
internal static class CosmeticsSync
{
	public const string VersionMemberDataKey = "bopl_cosmetics";

	/// <summary>
	/// Last lobby id Tick saw. 0 means no lobby, so leaving a lobby also counts as a change and
	/// clears the caches.
	/// </summary>
	private static ulong seenLobby;
	/// <summary>
	/// Unscaled time when the next repair and report pass may run, so pausing or slowing the game
	/// doesn't hold it back.
	/// </summary>
	private static float nextCheck;

	private static readonly Field hats = new Field(Cosmetics.MemberDataKey);
	private static readonly Field colors = new Field(Cosmetics.ColorMemberDataKey);
	private static readonly Field eyewear = new Field(Cosmetics.GlassesMemberDataKey);
	private static readonly Field versions = new Field(VersionMemberDataKey);

	/// <summary>What we last logged for each member, so each change is logged once.</summary>
	private static readonly Dictionary<ulong, string> reported = new();

	/// <summary>
	/// Our side is what we last wrote and in which lobby; Seen is the last non-empty value read for
	/// each member's Steam id.
	/// </summary>
	private sealed class Field
	{
		public readonly string Key;
		public string Published;      // What's currently in Key for us.
		public ulong PublishedLobby;  // In which.
		public readonly Dictionary<ulong, string> Seen = new();

		public Field(string key) { Key = key; }
	}

	public static void Tick()
	{
		if (!SteamClient.IsValid || SteamManager.instance == null) return;

		Lobby lobby = SteamManager.instance.currentLobby;
		ulong lobbyId = lobby.Id.Value;

		// A different lobby: forget what we read in the last one.
		if (lobbyId != seenLobby)
		{
			seenLobby = lobbyId;
			hats.Seen.Clear();
			colors.Seen.Clear();
			eyewear.Seen.Clear();
			versions.Seen.Clear();
			reported.Clear();
		}

		// Published the moment a value changes, not on the next check.
		Publish(lobby, lobbyId, hats, Cosmetics.LocalOnlineHat);
		Publish(lobby, lobbyId, colors, Cosmetics.LocalOnlineColor);
		Publish(lobby, lobbyId, eyewear, Cosmetics.LocalOnlineGlasses);
		Publish(lobby, lobbyId, versions, Plugin.Version);

		// nextCheck isn't advanced while out of a lobby, so the pass runs on the first tick inside
		// one once the last second is up.
		if (lobbyId == 0 || Time.unscaledTime < nextCheck) return;
		nextCheck = Time.unscaledTime + 1f;

		// Once a second, put back whatever the lobby no longer holds for us.
		Friend self = new Friend(SteamClient.SteamId);
		// This reads back our own member data, so a value the lobby dropped or changed is written
		// again from Published; fields never published are left alone.
		foreach (Field field in new[] { hats, colors, eyewear, versions })
			if (field.Published != null && lobby.GetMemberData(self, field.Key) != field.Published)
				lobby.SetMemberData(field.Key, field.Published);

		Report(lobby);
	}

	/// <summary>Sets our value for the field in the lobby, unless it's already there.</summary>
	private static void Publish(Lobby lobby, ulong lobbyId, Field field, string value)
	{
		// Clearing PublishedLobby makes the first call in a lobby write again, even in the same
		// lobby rejoined, because the check below then fails.
		if (lobbyId == 0)
		{
			field.PublishedLobby = 0;
			return;
		}
		if (value == field.Published && lobbyId == field.PublishedLobby) return;

		lobby.SetMemberData(field.Key, value);
		field.Published = value;
		field.PublishedLobby = lobbyId;
	}

	/// <summary>Logs what each other player is running and wears, whenever it changes.</summary>
	private static void Report(Lobby lobby)
	{
		ulong self = SteamClient.SteamId.Value;
		foreach (Friend member in lobby.Members)
		{
			if (member.Id.Value == self) continue;

			// Versions in the log.
			string version = lobby.GetMemberData(member, versions.Key);
			string hat = lobby.GetMemberData(member, hats.Key);
			string color = lobby.GetMemberData(member, colors.Key);
			string glasses = lobby.GetMemberData(member, eyewear.Key);
			string summary = Describe(version, hat, color, member.Id.Value, glasses);
			// A summary equal to the last one for that member is skipped. The record is emptied on
			// a lobby change, so everyone is logged afresh.
			if (reported.TryGetValue(member.Id.Value, out string already) && already == summary) continue;
			reported[member.Id.Value] = summary;

			Plugin.Log?.LogInfo("Lobby: " + member.Name + " " + summary);
		}
	}

	/// <summary>
	/// The mod part comes from the first key present, in the order version, colour, hat. For
	/// example, a colour and a hat but no version picks the second branch, and with none of the
	/// three the line ends there.
	/// </summary>
	private static string Describe(string version, string hat, string color, ulong steamId, string glasses)
	{
		// What they're running.
		string mod;
		if (!string.IsNullOrEmpty(version)) mod = "has Bopl Cosmetics " + version;
		else if (!string.IsNullOrEmpty(color)) mod = "has Bopl Cosmetics 1.1.x or 1.2.0 (sees the rainbow; personal hats from 1.2.0)";
		else if (!string.IsNullOrEmpty(hat)) mod = "has Bopl Cosmetics 1.0.0 or Bopl Tweaks 1.9.x (no rainbow, no personal hats)";
		else return "doesn't have Bopl Cosmetics (or hasn't sent anything yet).";

		// Their hat, as this computer would resolve it.
		string theirHat;
		if (string.IsNullOrEmpty(hat) || hat == Cosmetics.NoHat) theirHat = "no hat";
		else if (Cosmetics.Find(hat) == null) theirHat = "hat \"" + hat + "\", which isn't in this computer's hat list (yet), so it doesn't show";
		else if (Cosmetics.Allowed(hat, steamId) == Cosmetics.NoHat) theirHat = "hat \"" + hat + "\", which isn't theirs, so it doesn't show";
		else theirHat = "the " + Cosmetics.DisplayName(hat);

		// No glasses add nothing to the line.
		if (!string.IsNullOrEmpty(glasses) && glasses != Cosmetics.NoGlasses)
		{
			if (Cosmetics.FindGlasses(glasses) == null) theirHat += ", and glasses \"" + glasses + "\", which aren't in this computer's list (yet), so they don't show";
			else if (Cosmetics.AllowedGlasses(glasses, steamId) == Cosmetics.NoGlasses) theirHat += ", and glasses \"" + glasses + "\", which aren't theirs, so they don't show";
			else theirHat += " and the " + Cosmetics.GlassesName(glasses);
		}

		string tail;
		string theirColor = Cosmetics.NormalizeColor(color);
		// For a colour other than empty or "normal", NormalizeColor returning "normal" marks it as
		// unrecognised, and AllowedColor returning "normal" marks it as not theirs.
		if (string.IsNullOrEmpty(color) || string.Equals(color, Cosmetics.NormalColor, StringComparison.OrdinalIgnoreCase)) tail = ".";
		else if (theirColor == Cosmetics.NormalColor) tail = "; colour \"" + color + "\", which isn't in this computer's list (yet), so it doesn't show.";
		else if (Cosmetics.AllowedColor(theirColor, steamId) == Cosmetics.NormalColor) tail = "; colour \"" + color + "\", which isn't theirs, so it doesn't show.";
		else tail = "; " + Cosmetics.ColorName(theirColor) + ".";

		return mod + "; wears " + theirHat + tail;
	}

	public static string MemberHat(ulong steamId) => Member(hats, steamId);

	public static string MemberGlasses(ulong steamId) => Member(eyewear, steamId);

	public static string MemberColor(ulong steamId) => Member(colors, steamId);

	/// <summary>What that member has in the lobby right now, falling back on what we last read when the lobby has nothing.</summary>
	private static string Member(Field field, ulong steamId)
	{
		if (SteamClient.IsValid && SteamManager.instance != null)
		{
			Lobby lobby = SteamManager.instance.currentLobby;
			if (lobby.Id.Value != 0)
			{
				string data = lobby.GetMemberData(new Friend(steamId), field.Key);
				// Non-empty live data is cached in Seen before it is returned, so the fallback
				// below gives the last value read since Tick last cleared it; null means none was
				// read.
				if (!string.IsNullOrEmpty(data)) { field.Seen[steamId] = data; return data; }
			}
		}
		return field.Seen.TryGetValue(steamId, out string seen) ? seen : null;
	}
}
