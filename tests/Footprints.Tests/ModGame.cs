// Starts the mod the way the example does: the stand-in game loads it from its output folder,
// with a soil patch under the player, and shuts it down again. The mod keeps static state, so the
// tests run one at a time.
using System.Reflection;
using components.Footprints;
using Footprints;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Footprints.Tests;

public sealed class ModGame : IDisposable
{
    public static readonly string ModFolder = typeof(ModGame).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;

    public readonly string DataFolder = Directory.CreateTempSubdirectory("footprints-test").FullName;
    public StandInGame Game;
    public ServerPlayer Player;

    /// <summary>
    /// Settings files and content mods are written by prepare, before the game starts.
    /// </summary>
    public ModGame(Action<ModGame> prepare = null)
    {
        Game = new StandInGame(DataFolder);
        Game.Logger.Echo = false;
        Game.LoadMod(ModFolder);
        prepare?.Invoke(this);
        Game.Start();
        for (int x = -8; x <= 8; x++)
            for (int z = -8; z <= 8; z++)
                Game.SetBlock(new BlockPos(x, 0, z), "game:soil-medium-normal");
        Player = Game.JoinPlayer("Walker", new Vec3d(0.5, 1, 0.5), admin: true);
        // The player tracker hooks in 2 s after the client starts.
        Game.Run(2.1);
    }

    public void WriteConfig(string file, string json)
    {
        Directory.CreateDirectory(Path.Combine(DataFolder, "ModConfig"));
        File.WriteAllText(Path.Combine(DataFolder, "ModConfig", file), json);
    }

    /// <summary>
    /// Loads another mod that only brings assets: files by path under assets/&lt;modid&gt;/.
    /// </summary>
    public void ContentMod(string modId, params (string Path, string Json)[] files)
    {
        string folder = Path.Combine(DataFolder, "Mods", modId);
        foreach (var (path, json) in files)
        {
            string file = Path.Combine(folder, "assets", modId, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
        }
        File.WriteAllText(Path.Combine(folder, "modinfo.json"), $"{{ \"modid\": \"{modId}\" }}");
        Game.LoadMod(folder);
    }

    public List<Footprint> Prints => Core.renderer.footprints.Values.OrderBy(f => f.Id).ToList();

    public void Walk(int steps, double dz = 0.8)
    {
        for (int i = 0; i < steps; i++)
        {
            Game.WalkPlayer(Player, 0, dz);
            Game.Run(0.3);
        }
    }

    /// <summary>
    /// Spawns an animal at x 6.5 that walks west at 0.6 blocks a second, and returns the
    /// server's copy.
    /// </summary>
    public Entity WalkingAnimal(string code, double z, int generation = 0)
    {
        var entity = Game.SpawnEntity(code, new Vec3d(6.5, 1, z));
        Game.ClientCopy(entity).WatchedAttributes.SetInt("generation", generation);
        entity.AnimManager.StartAnimation("walk");
        Game.SetMotion(entity, -0.01, 0);
        return entity;
    }

    public static bool WaitFor(Func<bool> condition, int seconds = 6)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public void Dispose()
    {
        Game.Dispose();
        Directory.Delete(DataFolder, true);
    }
}
