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

    protected WorldTest() { World = new World(_root); }

    public void Dispose()
    {
        World.Close();
        Directory.Delete(_root, true);
    }
}
