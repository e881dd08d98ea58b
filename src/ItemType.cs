/*
 * Item categories a reward can name, chosen in the reward editor.
 */
namespace TebexPlus
{
    public enum ItemType
    {
        Component,
        Ingot,
        Ore,
        GunOrTool,
        PhysicalItem,
        Thruster,
        Consumable,
        SeedItem
    }
}
