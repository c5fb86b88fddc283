using VikingCosmeticMod.Host;
using Xunit;

// The plug-in and the stand-in engine keep static state, as a game process does: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingCosmeticMod.Tests;

/// <summary>
/// Each test gets the example host's world in its own folder, closed afterwards.
/// </summary>
public abstract class WorldTest : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vcm-" + Guid.NewGuid().ToString("N"));
    internal readonly World World;

    /// <summary>
    /// The log is cleared first, so a test sees only the lines of its own world.
    /// </summary>
    protected WorldTest()
    {
        BepInEx.Logging.ManualLogSource.Lines.Clear();
        World = new World(_root);
    }

    internal Inventory Bag => World.Player.GetInventory();
    internal ItemDrop.ItemData Item(string name) => Bag.GetAllItems().First(i => i.m_dropPrefab.name == name);
    internal InventoryElement Cell(string name) => World.Find(name).GetComponent<InventoryElement>();
    internal InventoryElement Grid(ItemDrop.ItemData item) => World.Gui.m_playerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y);
    internal string Message => World.Hud.m_lastMessage;

    internal void Open() => World.Open();
    internal void CtrlRightClick(ItemDrop.ItemData item) => World.CtrlRightClick(Grid(item).GetComponent<UIInputHandler>());

    public void Dispose()
    {
        World.Close();
        Directory.Delete(_root, true);
    }
}
