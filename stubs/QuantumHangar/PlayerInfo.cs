// Stand-in for another plugin, the hangar plugin, whose slot count the plugin's hangar patch raises: only
// the player record that the patch reads.
using System.Runtime.CompilerServices;

namespace QuantumHangar.HangarChecks
{
    public class PlayerInfo
    {
        private readonly int _configuredSlots;

        public PlayerInfo(ulong steamId, int configuredSlots)
        {
            SteamId = steamId;
            _configuredSlots = configuredSlots;
            GetMaxHangarSlot();
        }

        public ulong SteamId { get; }

        /// <summary>Not inlined, so a patch on the getter reaches every caller.</summary>
        public int MaxHangarSlots { [MethodImpl(MethodImplOptions.NoInlining)] get; private set; }

        /// <summary>Works out the player's slot count from the plugin's settings.</summary>
        private int GetMaxHangarSlot() => MaxHangarSlots = _configuredSlots;
    }
}
