// Stand-in for the game's players: promote levels, the player list of the running session, and a
// player with a character.
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Multiplayer;
using VRage.Game.ModAPI;

namespace VRage.Game.ModAPI
{
    public enum MyPromoteLevel
    {
        None,
        Scripter,
        Moderator,
        SpaceMaster,
        Admin,
        Owner
    }

    public interface IMyPlayer
    {
        ulong SteamUserId { get; }
        MyPromoteLevel PromoteLevel { get; }
    }
}

namespace Sandbox.Game.World
{
    public class MySession
    {
        /// <summary>
        /// Here a session exists from the start. In the game, MySession.Static stays null until a
        /// world is loaded.
        /// </summary>
        public static MySession Static { get; set; } = new MySession();

        public MyPlayerCollection Players { get; } = new MyPlayerCollection();
    }

    public class MyPlayer : IMyPlayer
    {
        public struct PlayerId
        {
            public ulong SteamId;
            public int SerialId;

            public PlayerId(ulong steamId, int serialId = 0)
            {
                SteamId = steamId;
                SerialId = serialId;
            }
        }

        public MyPlayer(PlayerId id, long identityId, MyCharacter character, MyPromoteLevel promoteLevel)
        {
            Id = id;
            IdentityId = identityId;
            Character = character;
            PromoteLevel = promoteLevel;
        }

        public PlayerId Id { get; }
        public long IdentityId { get; }
        public MyCharacter Character { get; }
        public ulong SteamUserId => Id.SteamId;
        public MyPromoteLevel PromoteLevel { get; }
    }
}

namespace Sandbox.Game.Multiplayer
{
    using Sandbox.Game.World;

    public class MyPlayerCollection
    {
        private readonly Dictionary<MyPlayer.PlayerId, MyPlayer> _players = new Dictionary<MyPlayer.PlayerId, MyPlayer>();
        private long _lastIdentityId;

        /// <summary>Puts a player on the server; a player who joins again keeps their identity.</summary>
        public MyPlayer Add(ulong steamId, MyCharacter character, MyPromoteLevel promoteLevel)
        {
            var id = new MyPlayer.PlayerId(steamId);
            var identityId = TryGetIdentityId(steamId);
            // A new player's identity id here is a counter that starts at 1. The game draws
            // identity ids from its entity id generator, so they are large numbers.
            return _players[id] = new MyPlayer(id, identityId == 0 ? ++_lastIdentityId : identityId, character, promoteLevel);
        }

        /// <summary>0 when the player has no identity on this server.</summary>
        public long TryGetIdentityId(ulong steamId, int serialId = 0) =>
            _players.TryGetValue(new MyPlayer.PlayerId(steamId, serialId), out var player) ? player.IdentityId : 0;

        public bool TryGetPlayerId(long identityId, out MyPlayer.PlayerId result)
        {
            var player = _players.Values.FirstOrDefault(p => p.IdentityId == identityId);
            result = player?.Id ?? default;
            return player != null;
        }

        public bool TryGetPlayerById(MyPlayer.PlayerId id, out MyPlayer player) => _players.TryGetValue(id, out player);
    }

    public static class Sync
    {
        /// <summary>A dedicated server is the server.</summary>
        public static bool IsServer { get; set; } = true;
    }
}
