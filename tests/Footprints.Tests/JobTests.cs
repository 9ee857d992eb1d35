// One test a job, each through the mod as the stand-in game starts it.
using Footprints.src.behaviors.server;
using Footprints.src.Config;
using Footprints.src.configs;
using Footprints.src.managers.rendering;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.MathTools;

namespace Footprints.Tests;

/// <summary>
/// Each test starts the mod in a ModGame and disposes it when the test ends. Tests read and change
/// static state on Core and FootprintRenderer, such as ConfigClient, ConfigServer, renderer and
/// footprintsByBlock, and the assertions depend on that state as the game left it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Gives a point at height 1 over the given x and z, which is the top face of ground blocks at
    /// y 0 where the placement tests put their prints.
    /// </summary>
    private static Vec3f At(float x, float z) => new(x, 1, z);

    [Fact]
    public void StartWritesDefaultSettingsAndHonoursEditedOnes()
    {
        // With no config files written beforehand, starting the game must create both JSON files
        // under ModConfig with their defaults filled in.
        using (var fresh = new ModGame())
        {
            var client = JObject.Parse(File.ReadAllText(Path.Combine(fresh.DataFolder, "ModConfig", "Footprints-Client.json")));
            var server = JObject.Parse(File.ReadAllText(Path.Combine(fresh.DataFolder, "ModConfig", "Footprints-Server.json")));
            Assert.True((bool)client["FootprintEffect"]);
            Assert.True((bool)server["AffectAnimals"]);
        }

        // The setup callback writes partial files before the mod starts, so each field that is
        // present overrides its default, and the result shows up in Core's live config objects.
        using var edited = new ModGame(g =>
        {
            g.WriteConfig("Footprints-Client.json", "{ \"TogglePlayers\": false }");
            g.WriteConfig("Footprints-Server.json", "{ \"SurfaceMaterials\": [\"stone\"] }");
        });
        Assert.False(Core.ConfigClient.TogglePlayers);
        Assert.Equal(new[] { "stone" }, Core.ConfigServer.SurfaceMaterials);
    }

    [Fact]
    public void CatalogueRegistersWantedDefinitionsAndLogsMissingOnes()
    {
        // The extras content mod brings two definitions: 'Unwanted', which nothing asks for, and
        // 'elf', which has one bad UV row and a one-number image size. Its patch gives the deer a
        // behaviour whose texture 'Moose' has no definition.
        using var g = new ModGame(g => g.ContentMod("extras",
            ("config/footprints/extras.json", "[{ TextureId: 'Unwanted', TexturePathHigh: 'footprints:textures/prints/deer.png' }," +
                "{ TextureId: 'elf', TargetPlayerRaces: ['elf'], UvsHigh: [[0, 0, 32, 32], [32, 0]], ImageSizeHigh: [64] }]"),
            ("patches/deer.json", "[{ op: 'add', file: 'game:entities/land/deer.json', path: '/client/behaviors/-'," +
                " value: { code: 'EntityFootprintsBehavior', attributes: { texture: 'Moose' } } }]")));

        // The high texture and the low texture of one definition resolve to separate paths, and
        // the low one sits under low/.
        Assert.Equal("footprints:textures/prints/wolf.png", g.Game.Graphics.TextureName(TexturesManager.GetTexture(false, "wolf")).ToString());
        Assert.Equal("footprints:textures/prints/low/wolf.png", g.Game.Graphics.TextureName(TexturesManager.GetTexture(true, "wolf")).ToString());
        Assert.Equal(2, UVCoordStorage.GetVariantCount("wolf"));
        // Only wanted ids are registered; the rest fall back.
        Assert.Equal(TexturesManager.GetTexture(false, "fallback"), TexturesManager.GetTexture(false, "unwanted"));
        // UV rows with fewer than four numbers and image sizes with fewer than two are dropped.
        Assert.Equal(1, UVCoordStorage.GetVariantCount("elf"));
        // ImageSizeHigh [64] has only one number, so no dimension is stored for elf.
        Assert.Null(UVCoordStorage.GetImageDimension(false, "elf"));
        // The warning names the id in lowercase even though the patch wrote 'Moose', so ids are
        // compared lowercased, as 'unwanted' above also shows.
        Assert.Contains(g.Game.Logger.Lines, l => l.StartsWith("[Warning]") && l.Contains("'moose'"));
    }

    [Fact]
    public void PlayerFootstepsLeaveAlternatingPrints()
    {
        using var g = new ModGame();
        // Four footsteps of the local player.
        g.Walk(4);

        var prints = g.Prints;
        Assert.Equal(4, prints.Count);
        Assert.All(prints, p => Assert.Equal("player", p.Texture));
        // Prints alternate and begin with the right foot (LeftFoot false).
        Assert.Equal(new[] { false, true, false, true }, prints.Select(p => p.LeftFoot));
        // Y is 1.01, just above the ground top at 1.
        Assert.All(prints, p => Assert.Equal(1.01f, p.Position.Y, 3));
        // Walking north, the right foot lies west of the path and the left east.
        Assert.Equal(0.35f, prints[0].Position.X, 3);
        Assert.Equal(0.65f, prints[1].Position.X, 3);
    }

    [Fact]
    public void LandingLeavesPrintsByItsForce()
    {
        using var g = new ModGame();
        var entity = g.Player.ClientPlayer.Entity;
        // Each landing is moved 2 blocks along Z, so its prints are not refused for being too
        // close to the earlier ones.
        void MoveOn() => entity.Pos.Z += 2;

        // A fall speed of -0.2 counts as a hard landing and leaves two prints.
        g.Game.LandPlayer(g.Player, -0.2);
        Assert.Equal(2, g.Prints.Count);

        MoveOn();
        entity.Pos.Motion = new Vec3d(0.01, 0, 0.01);
        // At -0.12, a player who is still moving leaves one print (3 in total)...
        g.Game.LandPlayer(g.Player, -0.12);
        Assert.Equal(3, g.Prints.Count);

        MoveOn();
        entity.Pos.Motion = new Vec3d(0, 0, 0);
        // ...while a player standing still leaves two (5 in total).
        g.Game.LandPlayer(g.Player, -0.12);
        Assert.Equal(5, g.Prints.Count);

        MoveOn();
        // Upward speed and a fall as soft as -0.1 leave nothing.
        g.Game.LandPlayer(g.Player, 0.2);
        g.Game.LandPlayer(g.Player, -0.1);
        Assert.Equal(5, g.Prints.Count);

        // A second hard landing on the same spot: its first print is refused as too close, so the
        // second would fall on the same spot too and is shifted a step offset sideways instead.
        MoveOn();
        // A smaller MinimalDistance lets the sideways-shifted print be accepted, so the two
        // landings add 2 + 1 prints, giving 8.
        Core.ConfigClient.MinimalDistance = 0.1f;
        g.Game.LandPlayer(g.Player, -0.2);
        g.Game.LandPlayer(g.Player, -0.2);
        Assert.Equal(8, g.Prints.Count);
        Assert.Equal(0.8f, g.Prints[^1].Position.X, 3);
    }

    [Fact]
    public void StepAnimationsSetTheMovingFlagOnTheClientCopy()
    {
        using var g = new ModGame();
        var wolf = g.Game.SpawnEntity("game:wolf", new Vec3d(4.5, 1, 4.5));
        // Ticks once so the server flag reaches the client copy, then reads WA_isMoving there.
        bool Moving(Vintagestory.API.Common.Entities.Entity e)
        {
            g.Game.Tick();
            return g.Game.ClientCopy(e).WatchedAttributes.GetBool(EntityFootprintsBehaviorSync.WA_isMoving);
        }

        wolf.AnimManager.StartAnimation("idle");
        Assert.False(Moving(wolf));
        // "Walk", "walk" and "sprint-run" all count as step animations, so names are matched
        // regardless of case; "idle" does not count.
        wolf.AnimManager.StartAnimation("Walk");
        Assert.True(Moving(wolf));
        wolf.AnimManager.StartAnimation("sprint-run");
        // Stopping Walk while sprint-run still plays keeps the flag set. It clears only when no
        // step animation is left.
        wolf.AnimManager.StopAnimation("Walk");
        Assert.True(Moving(wolf));
        wolf.AnimManager.StopAnimation("sprint-run");
        Assert.False(Moving(wolf));

        // With AffectAnimals off, an animal spawned afterwards never gets the flag, even while it
        // walks.
        Core.ConfigServer.AffectAnimals = false;
        var deer = g.Game.SpawnEntity("game:deer", new Vec3d(-4.5, 1, 4.5));
        deer.AnimManager.StartAnimation("walk");
        Assert.False(Moving(deer));
    }

    [Fact]
    public void WalkingAnimalLeavesAlternatingPrintsSpacedByItsStep()
    {
        using var g = new ModGame();
        g.WalkingAnimal("game:wolf", -4.5);
        // Twelve units of game time let the wolf take several steps.
        g.Game.Run(12);

        var prints = g.Prints;
        Assert.True(prints.Count >= 2);
        Assert.All(prints, p => Assert.Equal("wolf", p.Texture));
        Assert.Equal(prints.Select((_, i) => i % 2 == 1), prints.Select(p => p.LeftFoot));
        // The shortest step: the minimal distance plus stepDistance 1.2 times the lowest variance
        // 0.3 times the pause factor at this speed.
        float shortest = Core.ConfigClient.MinimalStepDistance + 1.2f * 0.3f * GameMath.Lerp(0.6f, 2.0f, (0.01f - 0.001f) / 0.014f);
        // The wolf walks toward −X, so each print's X minus the next print's X is the step length.
        // 1e-3 allows for float rounding.
        Assert.All(prints.Zip(prints.Skip(1)), pair => Assert.True(pair.First.Position.X - pair.Second.Position.X >= shortest - 1e-3));
    }

    [Fact]
    public void PlacementFollowsTheRules()
    {
        using var g = new ModGame();
        var renderer = Core.renderer;
        var player = g.Player.ClientPlayer.Entity;
        var deer = g.Game.ClientCopy(g.Game.SpawnEntity("game:deer", new Vec3d(-3.5, 1, -3.5)));
        var drifter = g.Game.ClientCopy(g.Game.SpawnEntity("game:drifter", new Vec3d(-5.5, 1, -3.5)));
        var chicken = g.Game.ClientCopy(g.Game.SpawnEntity("game:chicken", new Vec3d(-7.5, 1, -3.5)));
        g.Game.SetBlock(new BlockPos(2, 0, 2), "game:rock-granite");

        // An empty texture id gives null.
        Assert.Null(renderer.AddFootprint(player, At(1.5f, 1.5f), 0, true, false, 1, "", 0, 1));
        // The granite block under (2.5, 2.5) does not take prints, so this gives null.
        Assert.Null(renderer.AddFootprint(player, At(2.5f, 2.5f), 0, true, false, 1, "player", 0, 1));
        Assert.Equal(1.01f, renderer.AddFootprint(player, At(1.5f, 1.5f), 0, true, false, 1, "player", 0, 1).Y, 3);
        // This point is about 0.18 from the print just placed, so it is refused.
        Assert.Null(renderer.AddFootprint(player, At(1.6f, 1.65f), 0, true, false, 1, "player", 0, 1));

        // The entitySize attribute scales the player's print, giving the second size, 2.
        player.WatchedAttributes.SetFloat("entitySize", 2);
        renderer.AddFootprint(player, At(3.5f, 3.5f), 0, true, false, 1, "player", 0, 1);
        renderer.AddFootprint(deer, At(-3.5f, -3.5f), 0, false, false, 1, "deer", 0, 1.2f);
        renderer.AddFootprint(drifter, At(-5.5f, -3.5f), 0, false, false, 1, "drifter", 0, 1);
        renderer.AddFootprint(chicken, At(-7.5f, -3.5f), 0, false, false, 1, "chicken", 0, 100);
        // The expected sizes fix how the last argument, entitySize and each entity type combine. A
        // chicken given 100 ends at 10.
        Assert.Equal(new[] { 1f, 2f, 1.44f, 0.75f, 10f }, g.Prints.Select(p => MathF.Round(p.Size, 2)));

        // Setting the cap to the current count makes the next add return null, so a count equal to
        // MaxFootprints is already full.
        Core.ConfigClient.MaxFootprints = renderer.footprints.Count;
        Assert.Null(renderer.AddFootprint(player, At(5.5f, 5.5f), 0, true, false, 1, "player", 0, 1));
    }

    [Fact]
    public void FramesDrawVisiblePrintsWithOneBindPerTexture()
    {
        using var g = new ModGame();
        var wolf = g.Game.ClientCopy(g.Game.SpawnEntity("game:wolf", new Vec3d(3.5, 1, 3.5)));
        // Two player prints and one near wolf print are visible. The wolf print at (7.5, -7.5) is
        // added after RenderDistance is cut to 6 and is not drawn.
        g.Walk(2);
        Core.renderer.AddFootprint(wolf, At(3.5f, 3.5f), 0, false, false, 1, "wolf", 0, 1);
        Core.ConfigClient.RenderDistance = 6;
        Core.renderer.AddFootprint(wolf, At(7.5f, -7.5f), 0, false, false, 1, "wolf", 0, 1);

        g.Game.Tick();

        var graphics = g.Game.Graphics;
        // Three draws sorted by file name, but only two binds, one for each distinct texture, and
        // blending stays off.
        Assert.Equal(new[] { "player.png", "player.png", "wolf.png" },
            graphics.Draws.Select(d => Path.GetFileName(graphics.TextureName(d.Texture).Path)).Order());
        Assert.Equal(2, graphics.Binds.Count);
        Assert.True(graphics.Blend is false);
    }

    [Fact]
    public void PrintsFadeOverTheirLifeAndAreThenRemoved()
    {
        using var g = new ModGame();
        Core.ConfigServer.PlayerFootprintLifespan = 2;
        g.Walk(2);
        var prints = g.Prints;

        // After 0.4 of the two-unit lifespan, the first print reports half its life left.
        g.Game.Run(0.4);
        Assert.Equal(0.5f, prints[0].RemainingLifeFraction, 2);
        g.Game.Run(2);
        Assert.All(prints, p => Assert.True(p.IsExpired));
        // Removal from both collections is not immediate, so the test polls until both are empty.
        Assert.True(ModGame.WaitFor(() => Core.renderer.footprints.IsEmpty && FootprintRenderer.footprintsByBlock.IsEmpty));
    }

    [Fact]
    public void ChangingTheGroundUnderPrintsRemovesThem()
    {
        using var g = new ModGame();
        g.Game.SetBlock(new BlockPos(0, 1, 2), "game:tallgrass-medium-free");
        // The tallgrass at (0,1,2) does not stop prints: the second and third land in block row z
        // 2.
        g.Walk(3);
        var prints = g.Prints;
        Assert.Equal(new[] { 1, 2, 2 }, prints.Select(p => (int)Math.Floor(p.Position.Z)));

        // Clearing a plant above the ground leaves the prints alone.
        g.Game.SetBlock(new BlockPos(0, 1, 2), "game:air");
        Assert.DoesNotContain(prints, p => p.IsExpired);

        // Replacing the ground block under row z 2 expires just the prints above it and removes
        // their footprintsByBlock entry, which is keyed by the block the print sits in.
        g.Game.SetBlock(new BlockPos(0, 0, 2), "game:rock-granite");
        Assert.Equal(new[] { false, true, true }, prints.Select(p => p.IsExpired));
        Assert.False(FootprintRenderer.footprintsByBlock.ContainsKey(new BlockPos(0, 1, 2)));

        // A block laid on a print is judged by the ground under the print, whatever lies above.
        g.Game.SetBlock(new BlockPos(0, 2, 1), "game:soil-medium-normal");
        g.Game.SetBlock(new BlockPos(0, 1, 1), "game:soil-medium-normal");
        Assert.True(prints[0].IsExpired);
    }

    [Fact]
    public void AdminSettingsAreSavedAndSpreadWhileOthersAreRefused()
    {
        using var g = new ModGame();
        // A joining player is sent the server config, the AffectPlayer flag and the
        // BroadcastServerConfigs flag.
        var guest = g.Game.JoinPlayer("Guest", new Vec3d(3.5, 1, 3.5));
        Assert.Contains(guest.ReceivedPackets, p => p is ClientServerConfigSync.NetworkApiConfigClientServerSync s
            && JsonConvert.DeserializeObject<ConfigServer>(s.ConfigData).AnimalFootprintLifespan == Core.ConfigServer.AnimalFootprintLifespan);
        Assert.Contains(guest.ReceivedPackets, p => p is PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg { value: true });
        Assert.Contains(guest.ReceivedPackets, p => p is ServerConfigsSync.NetworkApiConfigServerSync { BroadcastServerConfigs: true });

        var packet = new ClientServerConfigSync.NetworkApiConfigClientServerSync
        {
            ConfigData = JsonConvert.SerializeObject(new ConfigServer { AffectPlayer = false, AnimalFootprintLifespan = 33 })
        };
        // A packet from the guest, who lacks controlserver, gets one refusal message and leaves
        // the setting unchanged.
        g.Game.Network.SendToServer(guest, ClientServerConfigSync.Channel, packet);
        g.Game.Tick();
        Assert.Equal("You need the controlserver privilege to change the footprints server settings.", guest.Messages.Single());
        Assert.NotEqual(33, Core.ConfigServer.AnimalFootprintLifespan);

        // The same packet sent through the local client channel is accepted.
        ClientServerConfigSync.clientChannel.SendPacket(packet);
        g.Game.Run(0.1);
        // The accepted settings are written to disk and to OriginalConfigServer. AffectPlayer
        // false is spread to the guest, and after that walking leaves no prints.
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(g.DataFolder, "ModConfig", "Footprints-Server.json")));
        Assert.Equal(33, (int)saved["AnimalFootprintLifespan"]);
        Assert.Equal(33, Core.OriginalConfigServer.AnimalFootprintLifespan);
        Assert.Contains(guest.ReceivedPackets, p => p is PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg { value: false });
        g.Walk(2);
        Assert.Empty(g.Prints);
    }

    [Fact]
    public void DebugLoggingLaysAGridOfEveryVariantAndLogsStats()
    {
        using var g = new ModGame(g => g.WriteConfig("Footprints-Client.json", "{ \"DebugLogging\": true }"));
        // With DebugLogging on, 1.1 units of game time are enough for the debug grid to be laid.
        g.Game.Run(1.1);

        // Nine prints, with one log line for each of them and one summary line.
        Assert.Equal(9, g.Prints.Count);
        Assert.Equal(9, g.Game.Logger.Lines.Count(l => l.Contains("[Footprints Debug] (")));
        Assert.Contains(g.Game.Logger.Lines, l => l.Contains("Spawned 9 debug footprints"));
        // In front of the player, who faces north from (0.5, 0.5).
        Assert.All(g.Prints, p => Assert.True(p.Position.Z >= 2.5f && p.Position.X < 2.5f));

        // Keeps running the game until the LOD stats line reports the 9 prints against the 2000
        // cap.
        Assert.True(ModGame.WaitFor(() =>
        {
            g.Game.Run(1.1);
            return g.Game.Logger.Lines.Any(l => l.Contains("[FootprintsLOD] total=9(Max:2000)"));
        }, 10));
    }
}
