// Stand-in for the game's entities and inventories: an entity may own an inventory, a character is
// one, and an inventory holds items up to its maximum volume (each item unit takes one unit of volume).
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game;
using VRage.Game;
using VRage.Game.Entity;

namespace VRage.Game.Entity
{
    public class MyEntity
    {
        internal MyInventory Inventory { get; set; }
    }
}

namespace Sandbox.Game.Entities
{
    public static class MyEntities
    {
        public static event Action<MyEntity> OnEntityAdd;

        public static void Add(MyEntity entity) => OnEntityAdd?.Invoke(entity);

        public static MyInventory GetInventory(this MyEntity entity) => entity.Inventory;
    }
}

namespace Sandbox.Game.Entities.Character
{
    public class MyCharacter : MyEntity
    {
        public MyCharacter() => Inventory = new MyInventory(400);
    }
}

namespace VRage.Game
{
    public class MyPhysicalInventoryItem
    {
        public MyPhysicalInventoryItem(int amount, MyObjectBuilder_PhysicalObject content)
        {
            Amount = amount;
            Content = content;
        }

        public int Amount { get; internal set; }
        public MyObjectBuilder_PhysicalObject Content { get; }
    }
}

namespace Sandbox.Game
{
    public class MyInventory
    {
        private readonly List<MyPhysicalInventoryItem> _items = new List<MyPhysicalInventoryItem>();

        public MyInventory(float maxVolume) => MaxVolume = maxVolume;

        public float MaxVolume { get; private set; }
        public float CurrentVolume => _items.Sum(i => i.Amount);
        public float VolumeFillFactor => CurrentVolume / MaxVolume;

        public List<MyPhysicalInventoryItem> GetItems() => _items;
        public int GetItemsCount() => _items.Count;

        /// <summary>Lifts the volume limit until FixInventoryVolume sets one again.</summary>
        public void ResetVolume() => MaxVolume = float.MaxValue;

        public void FixInventoryVolume(float maxVolume) => MaxVolume = maxVolume;

        /// <summary>Stacks with an item of the same type and subtype; refuses what does not fit.</summary>
        public bool Add(MyPhysicalInventoryItem item, int amount)
        {
            if (amount <= 0 || CurrentVolume + amount > MaxVolume)
                return false;
            var stack = _items.FirstOrDefault(i => i.Content.GetType() == item.Content.GetType() && i.Content.SubtypeName == item.Content.SubtypeName);
            if (stack == null)
                _items.Add(new MyPhysicalInventoryItem(amount, item.Content));
            else
                stack.Amount += amount;
            return true;
        }

        /// <summary>Takes up to amount units off the stack; an emptied stack is gone.</summary>
        internal void Remove(MyPhysicalInventoryItem item, int amount)
        {
            item.Amount -= amount;
            if (item.Amount <= 0)
                _items.Remove(item);
        }
    }

    public class MyInventoryConstraint
    {
    }
}
