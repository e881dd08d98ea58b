// Stand-in for the game's conveyor sorter block, its grid and the grid's conveyor system: blocks on a
// grid are joined by conveyors, and a sorter pulls items from the other blocks' inventories and pushes
// them on. The patched methods are not inlined, so a patch reaches every caller.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using VRage.Game;
using VRage.Game.Entity;

namespace Sandbox.Game.Entities
{
    public class MyCubeGrid : MyEntity
    {
        public List<MyEntity> Blocks { get; } = new List<MyEntity>();
    }
}

namespace Sandbox.Game.Entities.Cube
{
    public class MyConveyorSorter : MyEntity
    {
        private MyInventoryConstraint m_inventoryConstraint = new MyInventoryConstraint();
        private int MAX_ITEMS_TO_PULL_IN_ONE_TICK = 10;

        public MyConveyorSorter() => Inventory = new MyInventory(1000);

        public MyCubeGrid CubeGrid { get; private set; }
        public bool DrainAll { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsFunctional { get; set; } = true;
        public bool IsWorking => Enabled && IsFunctional;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(MyObjectBuilder_CubeBlock objectBuilder, MyCubeGrid cubeGrid)
        {
            CubeGrid = cubeGrid;
            cubeGrid.Blocks.Add(this);
        }

        /// <summary>The game's own update: a drain-all sorter pushes what it holds, else pulls.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAfterSimulation10()
        {
            if (!DrainAll)
                return;
            if (Inventory.GetItemsCount() > 0)
                MyGridConveyorSystem.PushAnyRequest(this, Inventory, 10u);
            else
                MyGridConveyorSystem.PullAllRequestForSorter(this, Inventory, m_inventoryConstraint, MAX_ITEMS_TO_PULL_IN_ONE_TICK);
        }
    }
}

namespace Sandbox.Game.GameSystems
{
    public static class MyGridConveyorSystem
    {
        /// <summary>Moves up to max item units from the block's inventory into the other inventories on its grid.</summary>
        public static void PushAnyRequest(MyConveyorSorter block, MyInventory inventory, uint max) =>
            Move(new[] { inventory }, OtherInventories(block), (int)max);

        /// <summary>Moves up to maxItems item units from the other inventories on the grid into the sorter's; true when any moved.</summary>
        public static bool PullAllRequestForSorter(MyConveyorSorter block, MyInventory inventory, MyInventoryConstraint constraint, int maxItems) =>
            Move(OtherInventories(block), new[] { inventory }, maxItems) > 0;

        private static List<MyInventory> OtherInventories(MyConveyorSorter block) =>
            block.CubeGrid.Blocks.Where(b => b != block).Select(b => b.GetInventory()).Where(i => i != null).ToList();

        private static int Move(IEnumerable<MyInventory> from, IEnumerable<MyInventory> to, int max)
        {
            var moved = 0;
            foreach (var source in from)
            foreach (var item in source.GetItems().ToList())
            foreach (var target in to)
            {
                var amount = (int)Math.Min(Math.Min(max - moved, item.Amount), target.MaxVolume - target.CurrentVolume);
                if (amount <= 0 || !target.Add(item, amount))
                    continue;
                source.Remove(item, amount);
                moved += amount;
            }
            return moved;
        }
    }
}
