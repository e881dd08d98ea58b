// Stand-in for the game's object builders: the saved form of items and blocks, created by type.
using System;
using VRage.Game;

namespace VRage.ObjectBuilders
{
    public abstract class MyObjectBuilder_Base
    {
    }

    public struct MyObjectBuilderType
    {
        public Type Type { get; }

        private MyObjectBuilderType(Type type) => Type = type;

        public static explicit operator MyObjectBuilderType(Type type) => new MyObjectBuilderType(type);
    }

    public static class MyObjectBuilderSerializer
    {
        public static MyObjectBuilder_Base CreateNewObject(MyObjectBuilderType type) =>
            (MyObjectBuilder_Base)Activator.CreateInstance(type.Type);
    }
}

namespace VRage.Game
{
    using VRage.ObjectBuilders;

    public class MyObjectBuilder_PhysicalObject : MyObjectBuilder_Base
    {
        public string SubtypeName { get; set; }
    }

    public class MyObjectBuilder_Component : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_Ingot : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_Ore : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_PhysicalGunObject : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_CubeBlock : MyObjectBuilder_Base { }
}

namespace SpaceEngineers.ObjectBuilders.Definitions
{
    public class MyObjectBuilder_ConsumableItem : VRage.Game.MyObjectBuilder_PhysicalObject { }
}

namespace Sandbox.Common.ObjectBuilders
{
    public class MyObjectBuilder_SeedItem : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_Thrust : MyObjectBuilder_CubeBlock { }
}

namespace VRage.Collections
{
    public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
    }
}
