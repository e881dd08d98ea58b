/*
 * Prefix patches on the conveyor sorter. Patch hooks Init and UpdateAfterSimulation10. PrefixInit
 * raises each sorter's pull limit to 1000. When the config switch is on, the update prefix
 * replaces the game's own update with a push and pull schedule kept in a per-sorter counter table.
 * A prefix that returns false skips the original method, and one that returns true lets it run.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using NLog;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using Sandbox.Game.Multiplayer;
using Torch.Managers.PatchManager;
using Torch.Utils;
using VRage.Game;
using VRage.Game.Entity;

namespace TebexPlus.Patches
{
    [PatchShim]
    public static class MyConveyorSorterPatch
    {
        /// <summary>
        /// Kept per sorter, so each sorter pushes on its own 40th call and pulls on its own 100th.
        /// </summary>
        private class FrameCounters
        {
            public int m_pushRequestFrameCounter = 0;
            public int m_pullRequestFrameCounter = 0;
        }

        /// <summary>
        /// Keys are held weakly, so an entry lasts only as long as its sorter and removed sorters
        /// leave no counters behind.
        /// </summary>
        private static readonly ConditionalWeakTable<MyConveyorSorter, FrameCounters> Counters = new();

        public static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static void Patch(PatchContext ctx)
        {
            try
            {
                // Methods are matched by name and parameter count. Any lookup failure lands in the
                // catch and only gets logged, so a hook added before the failure stays and the
                // later one is never added.
                var init = Utilities.FindOverloadMethod(typeof(MyConveyorSorter).GetMethods(BindingFlags.Public | BindingFlags.Instance), "Init", 2);
                Log.Warn("Patching "+init.DeclaringType?.FullName+"."+init.Name);
                ctx.GetPattern(init).Prefixes.Add(typeof(MyConveyorSorterPatch).GetMethod(nameof(PrefixInit), BindingFlags.Static | BindingFlags.Public));
            
                var update10 = Utilities.FindOverloadMethod(typeof(MyConveyorSorter).GetMethods(BindingFlags.Public | BindingFlags.Instance), "UpdateAfterSimulation10", 0);
                Log.Warn("Patching "+update10.DeclaringType?.FullName+"."+update10.Name);
                ctx.GetPattern(update10).Prefixes.Add(typeof(MyConveyorSorterPatch).GetMethod(nameof(UpdateAfterSimulation10Patch), BindingFlags.Static | BindingFlags.Public));
                
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public static void PrefixInit(MyObjectBuilder_CubeBlock objectBuilder, MyCubeGrid cubeGrid, MyConveyorSorter __instance)
        {
            // Sets the private field by reflection before Init runs. If the field does not exist,
            // the ?. makes this do nothing. The pull below reads the same field back as its item
            // limit.
            typeof(MyConveyorSorter).GetField("MAX_ITEMS_TO_PULL_IN_ONE_TICK", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(__instance, 1000);
        }
        
        public static bool UpdateAfterSimulation10Patch(MyConveyorSorter __instance)
        {
            // A sorter that is not on the server, not in drain-all mode, or not enabled,
            // functional and working skips both this code and the game's own update.
            if (!(Sync.IsServer && __instance.DrainAll && __instance.Enabled && __instance.IsFunctional && __instance.IsWorking))
            {
                return false;
            }

            if (PluginMain.Instance.Config.EnableConveyorSorterPatch)
            {
                var counters = Counters.GetOrCreateValue(__instance);
                counters.m_pushRequestFrameCounter++;
                // The counter resets at 40, so a push is tried on every 40th call, and only when
                // the inventory holds at least one item.
                if (counters.m_pushRequestFrameCounter >= 40)
                {
                    counters.m_pushRequestFrameCounter = 0;
                    MyInventory inventory = __instance.GetInventory();
                    if (inventory.GetItemsCount() > 0)
                    {
                        MyGridConveyorSystem.PushAnyRequest(__instance, inventory, 10u);
                    }
                }
                counters.m_pullRequestFrameCounter++;
                if (counters.m_pullRequestFrameCounter >= 100)
                {
                    counters.m_pullRequestFrameCounter = 0;
                    var inventory = __instance.GetInventory();
                    // Pulls stop once the inventory is 99% full by volume.
                    if (inventory.VolumeFillFactor < 0.99f)
                    {
                        var status = MyGridConveyorSystem.PullAllRequestForSorter(__instance, inventory, __instance.GetPrivateField<MyInventoryConstraint>("m_inventoryConstraint"),
                            __instance.GetPrivateField<int>("MAX_ITEMS_TO_PULL_IN_ONE_TICK"));

                        if (status)
                        {
                            // A successful pull sets the counter to 100, so the next call raises
                            // it to 101 and pulls again at once. A sorter that keeps finding items
                            // therefore pulls on every call instead of every 100th.
                            counters.m_pullRequestFrameCounter = 100;
                        }
                    }
                }

                // Returning false keeps the game's own update from also running. With the switch
                // off, the true below lets it run instead.
                return false;
            }
            return true;
        }
    }
}
