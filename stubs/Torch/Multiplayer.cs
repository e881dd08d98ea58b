// Stand-in for the host's multiplayer manager: a joining player gets a character with an empty
// inventory in the game's player list, and PlayerJoined is raised.
using System;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.World;
using VRage.Game.ModAPI;

namespace Torch.API
{
    public interface IPlayer
    {
        ulong SteamId { get; }
    }
}

namespace Torch.API.Managers
{
    public interface IMultiplayerManagerServer
    {
        event Action<IPlayer> PlayerJoined;
    }
}

namespace Torch.Managers
{
    using Torch.API;
    using Torch.API.Managers;

    public class MultiplayerManagerDedicated : IMultiplayerManagerServer
    {
        private class Player : IPlayer
        {
            public ulong SteamId { get; set; }
        }

        public event Action<IPlayer> PlayerJoined;

        public MyPlayer Join(ulong steamId, MyPromoteLevel promoteLevel = MyPromoteLevel.None)
        {
            var player = MySession.Static.Players.Add(steamId, new MyCharacter(), promoteLevel);
            MyEntities.Add(player.Character);
            PlayerJoined?.Invoke(new Player { SteamId = steamId });
            return player;
        }
    }
}
