/*
 * Data shapes for the configured perks: each PerkReward ties a store product to a cooldown and a
 * list of item rewards, which the claim command reads to decide how often and what to grant.
 */
using VRage.Collections;
using System.Xml.Serialization;

using Newtonsoft.Json;

using TebexPlus.Types;

using VRage.Game;
using VRage.Game.ModAPI;

namespace TebexPlus;

public class TimeRestriction
{
    public int Hour { get; set; } = 0;
    public int Day { get; set; } = 0;
    public int Month { get; set; } = 0;
    public int Year { get; set; } = 0;
}

public class Reward
{
    public string ItemName { get; set; }
    /// <summary>
    /// At 1 or more the item is always given; below that, a random roll must come out at or under
    /// this value.
    /// </summary>
    public float ChanceToDrop { get; set; } = 1f;
    public ItemType ItemType { get; set; }
    public int MinAmount { get; set; }
    public int MaxAmount { get; set; }
}

public class PerkReward
{
    public TimeRestriction TimeRestriction { get; set; }
    public ProductData Product { get; set; } = new();
    public ObservableCollection<Reward> Rewards { get; set; } = [];
    public bool CanAccumulate { get; set; } = false;
    public bool SingleUse { get; set; } = false;
    public bool GrantsWhitelist { get; set; } = false;
    public int HangarSlotBoost { get; set; } = 0;
}
