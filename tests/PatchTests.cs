/*
 * Tests the conveyor-sorter patch and the hangar-slot boost. The sorter tests build a grid holding
 * a storage block with 500 ice and some drain-all sorters, call UpdateAfterSimulation10 a counted
 * number of times, and compare the inventory totals. Each count is meant to hit or miss the pull
 * and push calls of every sorter.
 */
using System.Linq;
using QuantumHangar.HangarChecks;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Multiplayer;
using Torch.Utils;
using VRage.Game;
using Xunit;

namespace TebexPlus.Tests;

public class PatchTests
{
    /// <summary>
    /// This adds up the amounts of every item in the block's inventory.
    /// </summary>
    private static int Items(MyConveyorSorter block) => block.GetInventory().GetItems().Sum(i => i.Amount);

    /// <summary>A grid with a storage block holding 500 ice, and drain-all sorters.</summary>
    private static (MyConveyorSorter Storage, MyConveyorSorter[] Sorters) Grid(int sorters)
    {
        var grid = new MyCubeGrid();
        // The storage is also a sorter but does not drain, so it only serves as the source the
        // drain-all sorters pull from.
        var storage = new MyConveyorSorter();
        storage.Init(new MyObjectBuilder_CubeBlock(), grid);
        storage.GetInventory().Add(new MyPhysicalInventoryItem(500, new MyObjectBuilder_Ore { SubtypeName = "Ice" }), 500);
        var drains = Enumerable.Range(0, sorters).Select(_ => new MyConveyorSorter { DrainAll = true }).ToArray();
        foreach (var sorter in drains)
            sorter.Init(new MyObjectBuilder_CubeBlock(), grid);
        return (storage, drains);
    }

    [Fact]
    public void ASorterPullsUpTo1000OnEvery100thCallAndPushesOnEvery40th()
    {
        TestHost.Start();
        var (storage, sorters) = Grid(1);
        var sorter = sorters[0];

        // The pull limit is read from a private field, so the test fails if the patch does not set
        // it to 1000.
        Assert.Equal(1000, sorter.GetPrivateField<int>("MAX_ITEMS_TO_PULL_IN_ONE_TICK"));
        // Calls 1 through 99 pull nothing.
        for (var call = 1; call < 100; call++)
            sorter.UpdateAfterSimulation10();
        Assert.Equal(0, Items(sorter));
        // The 100th call pulls all 500 pieces, which is under the 1000 limit.
        sorter.UpdateAfterSimulation10();
        Assert.Equal(500, Items(sorter));
        // Calls 101 through 120 include call 120, a multiple of 40. The assertion expects that one
        // push to move 10 back, leaving 490 and 10.
        for (var call = 101; call <= 120; call++)
            sorter.UpdateAfterSimulation10();
        Assert.Equal((490, 10), (Items(sorter), Items(storage)));
    }

    [Fact]
    public void EachSorterKeepsItsOwnCounts()
    {
        TestHost.Start();
        var (_, sorters) = Grid(4);
        foreach (var sorter in sorters)
            sorter.GetInventory().Add(new MyPhysicalInventoryItem(100, new MyObjectBuilder_Ingot { SubtypeName = "Iron" }), 100);

        // Forty rounds give each sorter exactly one 40th call. If the counts were shared, the four
        // sorters would not each push once, and each would not end at 100 − 10 = 90.
        for (var round = 0; round < 40; round++)
            foreach (var sorter in sorters)
                sorter.UpdateAfterSimulation10();

        Assert.All(sorters, sorter => Assert.Equal(90, Items(sorter)));
    }

    [Fact]
    public void WithThePatchOffTheGamesUpdateRunsButNotForASorterThatIsNotWorkingOrOffTheServer()
    {
        var host = TestHost.Start();
        host.Plugin.Config.EnableConveyorSorterPatch = false;
        var (_, sorters) = Grid(3);
        // The disabled and off-server sorters run first while the storage still holds 500, so
        // their empty inventories can't come from an emptied source.
        sorters[1].Enabled = false;

        sorters[1].UpdateAfterSimulation10();
        Sync.IsServer = false;
        try { sorters[2].UpdateAfterSimulation10(); }
        finally { Sync.IsServer = true; }
        sorters[0].UpdateAfterSimulation10();

        Assert.Equal([500, 0, 0], sorters.Select(Items));
    }

    [Fact]
    public void HangarSlotsGainTheLargestBoostBoughtAndOthersKeepTheBase()
    {
        TestHost.Store.RecordPurchase(501, 1);
        TestHost.Store.RecordPurchase(501, 2);
        TestHost.Store.RecordPurchase(502, 3);
        var small = TestHost.Perk(1, "Starter");
        small.HangarSlotBoost = 2;
        var large = TestHost.Perk(2, "Supporter");
        large.HangarSlotBoost = 5;
        TestHost.Start(perks: [small, large]);

        // Player 501 bought boosts of 2 and 5. Only the largest counts, so 10 + 5 = 15, not 17.
        Assert.Equal(15, new PlayerInfo(501, 10).MaxHangarSlots);
        // Product 3 has no perk here, so player 502 keeps the base of 10.
        Assert.Equal(10, new PlayerInfo(502, 10).MaxHangarSlots);
        Assert.Equal(10, new PlayerInfo(503, 10).MaxHangarSlots);

        // With an empty key, even a buyer keeps the base.
        TestHost.Start(apiKey: "", perks: [small, large]);
        Assert.Equal(10, new PlayerInfo(501, 10).MaxHangarSlots);
    }
}
