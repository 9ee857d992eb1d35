// The example: does the game's part for the mod in the stand-in game, and no more. It loads the
// mod from its output folder, lays a patch of soil with a strip of stone, joins a player, spawns a
// wolf, walks both, lands a jump, renders frames and prints what was drawn and what was logged.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

string modFolder = args.Length > 0 ? args[0]
    : Assembly.GetEntryAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
string dataFolder = Path.Combine(Path.GetTempPath(), "footprints-example");

var game = new StandInGame(dataFolder);
game.LoadMod(modFolder);
game.Start();

// Soil from x -8..8 and z -8..16 at y 0, with a strip of stone across z 10..11, which takes no prints.
for (int x = -8; x <= 8; x++)
    for (int z = -8; z <= 16; z++)
        game.SetBlock(new BlockPos(x, 0, z), z is 10 or 11 ? "game:rock-granite" : "game:soil-medium-normal");

var player = game.JoinPlayer("Walker", new Vec3d(0.5, 1, 0.5), admin: true);
game.Run(2.5);

void Walk(int steps)
{
    for (int i = 0; i < steps; i++)
    {
        game.WalkPlayer(player, 0, 0.8);
        game.Run(0.3);
    }
}

Console.WriteLine("-- the player walks north over soil, jumps and lands hard, walks on over the stone strip");
Walk(6);
game.LandPlayer(player, -0.2);
Walk(8);

Console.WriteLine("-- a wolf walks west");
var wolf = game.SpawnEntity("game:wolf", new Vec3d(6.5, 1, -4.5));
wolf.AnimManager.StartAnimation("walk");
game.SetMotion(wolf, -0.01, 0);
game.Run(12);
wolf.AnimManager.StopAnimation("walk");
game.SetMotion(wolf, 0, 0);
game.Run(1);

Console.WriteLine("-- the last frame drew:");
foreach (var group in game.Graphics.Draws.GroupBy(d => game.Graphics.TextureName(d.Texture)))
    Console.WriteLine($"   {group.Count(),3} prints with {group.Key}");
Console.WriteLine($"   {game.Graphics.Binds.Count} texture binds, {game.Graphics.Meshes.Count} meshes uploaded, shaders: {string.Join(", ", game.Graphics.Programs.Keys)}");
Console.WriteLine($"-- settings files: {string.Join(", ", Directory.GetFiles(Path.Combine(dataFolder, "ModConfig")).Select(Path.GetFileName))}");
Console.WriteLine($"-- the log (echoed above as it came) holds {game.Logger.Lines.Length} lines");

game.Dispose();
