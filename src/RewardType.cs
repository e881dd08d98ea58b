/*
 * Maps each reward item category to the game object builder type that Give in TorchCommands
 * creates for it; the reward's ItemName then becomes that builder's subtype.
 */
using System;
using System.Collections.Generic;

using SpaceEngineers.ObjectBuilders.Definitions;

using VRage.Game;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;

namespace TebexPlus;

public static class RewardType
{
    /// <summary>
    /// Give looks a category up with the indexer, so a category absent from this table throws
    /// instead of returning false.
    /// </summary>
    public static readonly Dictionary<ItemType, Type> RewardTypeMap = new()
    {
        { ItemType.Component, typeof(MyObjectBuilder_Component) },
        { ItemType.Ingot, typeof(MyObjectBuilder_Ingot) },
        { ItemType.Ore, typeof(MyObjectBuilder_Ore) },
        { ItemType.GunOrTool, typeof(MyObjectBuilder_PhysicalGunObject) },
        { ItemType.PhysicalItem, typeof(MyObjectBuilder_PhysicalObject) },
        { ItemType.Consumable, typeof(MyObjectBuilder_ConsumableItem) },
        { ItemType.SeedItem, typeof(Sandbox.Common.ObjectBuilders.MyObjectBuilder_SeedItem) },
        { ItemType.Thruster, typeof(Sandbox.Common.ObjectBuilders.MyObjectBuilder_Thrust) }
    };
}
