using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NLog;
using TebexPlus.Types;
using Torch.API.Plugins;
using Torch.Managers.PatchManager;

namespace TebexPlus.Patches
{
    [PatchShim]
    public static class QuantumHangarPatch
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Looks for QuantumHangar among the assemblies already loaded, so it must load first. If
        /// it or PlayerInfo is missing, only an error is logged, but a missing getter throws.
        /// </summary>
        public static void Patch(PatchContext ctx)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var assembly = assemblies.FirstOrDefault(x => x.GetName().Name == "QuantumHangar");
            
            if (assembly == null)
            {
                _log.Error("QuantumHangar not found.");
                return;
            }

            _playerInfo = assembly.GetType("QuantumHangar.HangarChecks.PlayerInfo");
            
            if (_playerInfo == null)
            {
                _log.Error("PlayerInfo not found.");
                return;
            }

            MethodInfo method = _playerInfo.GetMethod("get_MaxHangarSlots", BindingFlags.Instance | BindingFlags.Public);
            MethodInfo patch = typeof(QuantumHangarPatch).GetMethod(nameof(GetHangarAddonSlotAmount), BindingFlags.Static | BindingFlags.Public);
            if (method == null) throw new MissingMethodException("get_MaxHangarSlots method not found.");
            if (patch == null) throw new MissingMethodException("GetHangarAddonSlotAmount method not found.");

            _log.Info("Successfully prepared to patch QuantumHangar.");
            // As a suffix this runs after the MaxHangarSlots getter and can overwrite its result.
            ctx.GetPattern(method).Suffixes.Add(patch);
        }

        /// <summary>
        /// Assigned in Patch before the suffix is registered, so it is non-null whenever the suffix
        /// runs.
        /// </summary>
        private static Type _playerInfo = null;
        
        /// <summary>
        /// The base count is the property's backing field, not the getter's value. The boost added
        /// is the largest HangarSlotBoost among the perks the player owns. For example, with perks
        /// of 2 and 5 both owned, a base of 10 becomes 15. If the method or the backing field is
        /// missing, the getter's result is left as is.
        /// </summary>
        public static void GetHangarAddonSlotAmount(object __instance, ref int __result)
        {
            MethodInfo getHangarMethod = _playerInfo.GetMethod("GetMaxHangarSlot", BindingFlags.Instance | BindingFlags.NonPublic);

            if (getHangarMethod == null)
            {
                _log.Error("Method 'GetMaxHangarSlot' not found.");
                return;
            }

            getHangarMethod.Invoke(__instance, new object[] {});
            var steamId = _playerInfo.GetProperty("SteamId").GetValue(__instance);

            int? oldMax = null;
            // Reading the backing field directly avoids calling the patched getter again from
            // inside its own suffix.
            FieldInfo field = _playerInfo.GetField("<MaxHangarSlots>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);

            if (field != null)
            {
                oldMax = (int?)field.GetValue(__instance);
                _log.Info($"Value of MaxHangarSlots: {oldMax}");
            }
            else
            {
                _log.Error("Backing field not found.");
                return;
            }

            // SteamId must be a boxed ulong, since unboxing any other type throws. A player
            // missing from the cache, or read before the first cache build, keeps the base count.
            if (PluginMain.PlayerDataCache == null || !PluginMain.PlayerDataCache.TryGetValue((ulong)steamId, out PlayerData playerData))
            {
                _log.Info("Returning normal hangar slots as player data is null.");
                __result = oldMax.Value;
                return;
            }
            
            // Sorted descending, so the first owned perk found below is the one with the most
            // extra slots.
            List<PerkReward> applicableRewards = PluginMain.Instance.Config.PerkRewards
                .Where(x => x.HangarSlotBoost > 0)
                .OrderByDescending(x => x.HangarSlotBoost)
                .ToList();

            if (applicableRewards.Count == 0)
            {
                _log.Info("Returning normal hangar slots as no perks with more slots were found.");
                __result = oldMax.Value;
                return;
            }

            foreach (PerkReward reward in applicableRewards)
            {
                if (playerData.CheckPlayerForProductQuick(reward.Product.ProductId))
                {
                    _log.Info($"Player has perk {reward.Product.ProductId} granting {reward.HangarSlotBoost} slots.");
                    __result = reward.HangarSlotBoost + oldMax.Value;
                    return;
                }
            }
            
            _log.Info("Returning normal hangar slots as no perks with more slots were found (level 2).");
            __result = oldMax.Value;
        }
    }
}
