// Stand-in for the Steam client library: the signed-in user (SteamClient), friends and lobbies
// with per-member data. Lobbies live in this process; a host adds simulated members and writes
// their data as the Steam servers would relay it. Called members only.
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong v) => new SteamId { Value = v };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        public static string Name { get; private set; }
        /// <summary>Signs in as the given user; without it the client is not valid.</summary>
        public static void Init(ulong id, string name) { SteamId = id; Name = name; IsValid = true; Data.Lobby.Names[id] = name; }
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        public string Name => Data.Lobby.Names.TryGetValue(Id.Value, out string n) ? n : Id.Value.ToString();
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        internal static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        /// <summary>Each lobby's members, in join order, with their data.</summary>
        static readonly Dictionary<ulong, Dictionary<ulong, Dictionary<string, string>>> lobbies = new Dictionary<ulong, Dictionary<ulong, Dictionary<string, string>>>();

        public SteamId Id;
        public Lobby(SteamId id) { Id = id; }

        Dictionary<ulong, Dictionary<string, string>> Members_ => lobbies.TryGetValue(Id.Value, out var m) ? m : lobbies[Id.Value] = new Dictionary<ulong, Dictionary<string, string>>();

        public IEnumerable<Friend> Members => Members_.Keys.Select(k => new Friend(k)).ToList();
        public int MemberCount => Members_.Count;

        /// <summary>Adds a member (the host's signed-in user or a simulated one).</summary>
        public void Join(ulong member, string name)
        {
            Names[member] = name;
            if (!Members_.ContainsKey(member)) Members_[member] = new Dictionary<string, string>();
        }
        public void Leave(ulong member) => Members_.Remove(member);

        public string GetMemberData(Friend member, string key) =>
            Members_.TryGetValue(member.Id.Value, out var data) && data.TryGetValue(key, out string v) ? v : "";
        /// <summary>Sets the signed-in user's own data, the only member data a client may write.</summary>
        public void SetMemberData(string key, string value) => SetDataOf(SteamClient.SteamId, key, value);
        /// <summary>What the Steam servers relay for a member; a host writes simulated members' data with it.</summary>
        public void SetDataOf(ulong member, string key, string value)
        {
            Join(member, Names.TryGetValue(member, out string n) ? n : member.ToString());
            Members_[member][key] = value;
        }
        /// <summary>Drops a member's data, as a lobby that lost it has.</summary>
        public void ClearDataOf(ulong member) { if (Members_.TryGetValue(member, out var d)) d.Clear(); }
    }
}
