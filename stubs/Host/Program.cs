/*
 * Example host, not the game: see World.cs.
 */
using VikingCosmeticMod;
using VikingCosmeticMod.Host;

var world = new World(Path.Combine(Directory.GetCurrentDirectory(), "host-data"));
System.Console.WriteLine("ok " + Plugin.CosmeticsReady);
