/*
 * Checks that starting the loader creates the config file, patches Player.Save and loads the store
 * for the local player. Checks that stopping the world removes the patch and leaves the plug-in
 * not operational and not ready.
 */
using BepInEx;
using HarmonyLib;
using Xunit;

namespace VikingCosmeticMod.Tests;

public sealed class PluginTests : WorldTest
{
    [Fact]
    public void LoaderStartBindsConfigPatchesAndLoadsTheLocalPlayersStore()
    {
        var save = AccessTools.Method(typeof(Player), nameof(Player.Save));
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")));
        Assert.True(Plugin.IsOperational);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(save).Owners);
        Assert.Same(World.Player, Plugin.StateOwner);
        Assert.True(Plugin.CosmeticsReady);

        World.Stop();
        Assert.False(Plugin.IsOperational);
        Assert.Empty(Harmony.GetPatchInfo(save).Owners);
        Assert.False(Plugin.CosmeticsReady);
    }
}
