// The rules, branches and error paths that the jobs rest on, related cases grouped.
using System.Numerics;
using components.Footprints;
using Footprints.src.behaviors.server;
using Footprints.src.managers.rendering;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

namespace Footprints.Tests;

/// <summary>
/// Each test builds its own ModGame with using, so the game is shut down and its data folder
/// deleted even when an assertion fails; settings are changed on Core's static config objects
/// between steps, and the checks read prints, draws or log lines.
/// </summary>
public class RuleTests
{
    [Fact]
    public void PlayerPrintsFollowTheSwitchesAndThePlayersEntity()
    {
        using var g = new ModGame();
        var entity = g.Player.ClientPlayer.Entity;

        // Two single steps are taken while sneaking, the second after ToggleWhenSneaking is turned
        // off, and the count of one shows that only one of them leaves a print.
        entity.Controls.Sneak = true;
        g.Walk(1);
        Core.ConfigClient.ToggleWhenSneaking = false;
        g.Walk(1);
        entity.Controls.Sneak = false;
        Assert.Single(g.Prints);

        Core.ConfigClient.TogglePlayers = false;
        g.Walk(1);
        Core.ConfigClient.TogglePlayers = true;
        // The broadcast turns player prints off from the server side; the Tick lets the packet
        // arrive before the step, and that step leaves no print although the client switch is back
        // on.
        PlayerFootprintsSync.serverChannel.BroadcastPacket(new PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg { value = false });
        g.Game.Tick();
        g.Walk(1);
        Assert.Single(g.Prints);

        PlayerFootprintsSync.serverChannel.BroadcastPacket(new PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg { value = true });
        g.Game.Tick();
        g.Walk(1);
        Assert.Equal(2, g.Prints.Count);

        // The guest stands away from the player's path; after ReloadPlayer a single WalkPlayer,
        // with no Run, is enough for its print to be the third.
        var guest = g.Game.JoinPlayer("Guest", new Vec3d(-3.5, 1, -3.5));
        g.Game.ReloadPlayer(guest);
        g.Game.WalkPlayer(guest, 0, 0.8);
        Assert.Equal(3, g.Prints.Count);

        // After the server entity is despawned for a disconnect, walking the player adds no print.
        g.Game.Despawn(g.Player.Entity, EnumDespawnReason.Disconnect);
        g.Walk(1);
        Assert.Equal(3, g.Prints.Count);
    }

    [Fact]
    public void PlayerTextureComesFromModThenSkinUnlessCustom()
    {
        using var g = new ModGame(g => g.ContentMod("races", ("config/footprints/races.json",
            "[{ TextureId: 'playerkobold', TargetPlayerRaces: ['kobold'] }, { TextureId: 'playerfox', TargetModIds: ['foxmod'] }]")));
        var entity = g.Player.ClientPlayer.Entity;

        Assert.Equal("player", TexturesManager.GetPlayerTexture(entity));
        entity.WatchedAttributes.SetString("skinModel", "game:kobold-tall");
        Assert.Equal("playerkobold", TexturesManager.GetPlayerTexture(entity));
        // Both entries match here, the race one through the kobold skin and the mod one through
        // foxmod, and the mod entry is the one returned.
        g.Game.EnabledModIds.Add("foxmod");
        Assert.Equal("playerfox", TexturesManager.GetPlayerTexture(entity));

        // With custom prints on, the drawn texture file is playercustom.png rather than the mod or
        // skin texture.
        Core.ConfigClient.CustomPlayerPrints = true;
        g.Walk(1);
        var print = g.Prints.Single();
        Assert.Equal("playercustom.png", Path.GetFileName(g.Game.Graphics.TextureName(TexturesManager.GetTexture(false, print.Texture)).Path));
        Assert.Single(g.Game.Graphics.Draws);
    }

    [Fact]
    public void AnimalPrintsFollowTheSwitchesAndTheHigherPriority()
    {
        // Two patches give the wolf the footprint behaviour twice: once with priority 2 and the
        // deer texture, once with no priority and the chicken texture.
        using var g = new ModGame(g => g.ContentMod("packs", ("patches/wolf.json",
            "[{ op: 'add', file: 'game:entities/land/wolf.json', path: '/client/behaviors/-', value: { code: 'EntityFootprintsBehavior', attributes: { texture: 'deer', priority: 2 } } }," +
            " { op: 'add', file: 'game:entities/land/wolf.json', path: '/client/behaviors/-', value: { code: 'EntityFootprintsBehavior', attributes: { texture: 'chicken' } } }]")));
        // The whitelist leaves out the deer at z 2.5, domesticated off leaves out the generation 1
        // wolf and lore monster off leaves out the drifter, so only the wild wolf at z -6.5
        // prints, always with the deer texture.
        Core.ConfigClient.ToggleAnimalsWhitelist = true;
        Core.ConfigClient.AnimalsWhitelist = new() { "game:wolf", "game:drifter" };
        Core.ConfigClient.ToggleDomesticated = false;
        Core.ConfigClient.ToggleLoreMonster = false;
        g.WalkingAnimal("game:wolf", -6.5);
        g.WalkingAnimal("game:wolf", -2.5, generation: 1);
        g.WalkingAnimal("game:deer", 2.5);
        g.WalkingAnimal("game:drifter", 6.5);
        g.Game.Run(5);
        Assert.NotEmpty(g.Prints);
        Assert.All(g.Prints, p => Assert.Equal(("deer", -7), (p.Texture, (int)Math.Floor(p.Position.Z))));

        Core.ConfigClient.ToggleLoreMonster = true;
        g.Game.Run(5);
        Assert.Contains(g.Prints, p => p.Texture == "drifter");
    }

    [Fact]
    public void PrintsLieOnlyOnWholeGroundThatTakesThem()
    {
        using var g = new ModGame();
        // Grounded asks for a print at z 0.5 with yaw 0, a side offset of 0.15 and the player
        // texture.
        Vec3f Grounded(double x, double y = 1) => Footprint.GetGroundedPos(new Vec3d(x, y, 0.5), 0, 0.15f, true, "player", 0);

        // From x 0.5 the print comes back at 0.65, 0.15 over, lying on the soil top at y 1.
        Assert.Equal((0.65f, 1f), (MathF.Round(Grounded(0.5).X, 3), Grounded(0.5).Y));
        // The soil ends at x = 9: a print 0.03 from the edge would hang over it.
        Assert.Null(Grounded(8.82));
        // At 8.70 the print's side reaches 8.85, 0.15 inside the soil's end, so it is kept.
        Assert.NotNull(Grounded(8.70));
        // Started at y 4.5, the print is not carried 3.5 blocks down to the soil.
        Assert.Null(Grounded(0.5, 4.5));

        g.Game.SetBlock(new BlockPos(1, 1, 0), "game:tallgrass-medium-free");
        g.Game.SetBlock(new BlockPos(2, 1, 0), "game:soil-medium-normal");
        // Tall grass on the block above does not lift the print off the soil top at y 1.
        Assert.Equal(1f, Grounded(1.5).Y);
        Assert.NotNull(Footprint.ShouldSpawnFootprint(new BlockPos(1, 0, 0), true));
        // With true, soil under a full soil block takes no print; with false the block above is
        // not held against it; the grass block itself never takes one.
        Assert.Null(Footprint.ShouldSpawnFootprint(new BlockPos(2, 0, 0), true));
        Assert.NotNull(Footprint.ShouldSpawnFootprint(new BlockPos(2, 0, 0), false));
        Assert.Null(Footprint.ShouldSpawnFootprint(new BlockPos(1, 1, 0), true));
    }

    [Fact]
    public void DrawingMirrorsFadesCapsAndSkipsMissingTextures()
    {
        using var g = new ModGame();
        g.Walk(2);
        var graphics = g.Game.Graphics;
        // DrawAt picks the one draw whose worldPos x is within 0.001 of dx, and fails if no draw
        // or more than one is there.
        Draw DrawAt(float dx) => graphics.Draws.Single(d => MathF.Abs(((Vec3f)d.Uniforms["worldPos"]).X - dx) < 1e-3);
        g.Game.Tick();

        Draw right = DrawAt(-0.15f), left = DrawAt(0.15f);
        Assert.True(((Vec2f)right.Uniforms["uvMin"]).X < ((Vec2f)right.Uniforms["uvMax"]).X);
        // The left print has its u range reversed, which mirrors the texture, and it draws with an
        // alpha multiplier of 0.8.
        Assert.True(((Vec2f)left.Uniforms["uvMin"]).X > ((Vec2f)left.Uniforms["uvMax"]).X);
        Assert.Equal(0.8f, (float)left.Uniforms["alphaMul"], 2);

        // The left print is 0.35 s old: at 1 s of a 2 s life it is half faded.
        Core.ConfigServer.PlayerFootprintLifespan = 2;
        g.Game.Run(0.65);
        // Half the life is left, and 0.5 times the 0.8 base gives 0.4.
        Assert.Equal(0.4f, (float)DrawAt(0.15f).Uniforms["alphaMul"], 3);

        Core.ConfigServer.PlayerFootprintLifespan = 100;
        // Without sneaking the prints fade out over SneakFadeOutSpeed (0.5 s), then fade in again.
        Core.ConfigClient.RequireSneaking = true;
        g.Game.Tick();
        // One tick after RequireSneaking turns on while not sneaking, the sneak factor has dropped
        // from 1 to 0.9, and it multiplies the life fraction and the 0.8 base.
        Assert.Equal(g.Prints[1].RemainingLifeFraction * 0.9f * 0.8f, (float)DrawAt(0.15f).Uniforms["alphaMul"], 3);
        g.Game.Run(0.5);
        Assert.Empty(graphics.Draws);
        g.Player.ClientPlayer.Entity.Controls.Sneak = true;
        g.Game.Tick();
        // Sneaking again, one tick raises the factor from 0 to 0.1.
        Assert.Equal(g.Prints[1].RemainingLifeFraction * 0.1f * 0.8f, (float)DrawAt(0.15f).Uniforms["alphaMul"], 3);

        Core.ConfigClient.RequireSneaking = false;
        Core.ConfigClient.MaxVisibleFootprints = 1;
        g.Game.Tick();
        Assert.Single(graphics.Draws);

        // With the textures gone, a second of ticks draws nothing, and the missing texture is
        // logged on one line only, not once per frame.
        TexturesManager.Dispose();
        g.Game.Run(1);
        Assert.Empty(graphics.Draws);
        Assert.Single(g.Game.Logger.Lines, l => l.Contains("Texture for [player] not found"));
    }

    [Fact]
    public void ShaderAndTexturesReloadUntilTheRendererIsDisposed()
    {
        using var g = new ModGame();
        g.Walk(1);
        var graphics = g.Game.Graphics;
        var shader = graphics.Programs["footprintshader"];
        int texture = TexturesManager.GetTexture(false, "player");

        g.Game.Client.Events.RaiseReloadShader();
        g.Game.Client.Events.RaiseReloadTextures();
        g.Game.Tick();
        Assert.True(shader.Disposed);
        Assert.NotSame(shader, graphics.Programs["footprintshader"]);
        // After both reloads the old program is disposed, a new one is used, and the print is
        // drawn with a new texture id that still names player.png.
        Assert.NotEqual(texture, graphics.Draws.Single().Texture);
        Assert.Equal("player.png", Path.GetFileName(graphics.TextureName(graphics.Draws.Single().Texture).Path));

        Core.renderer.Dispose();
        g.Game.Tick();
        Assert.Empty(graphics.Draws);
        Assert.Empty(graphics.Meshes);
        Assert.Empty(Core.renderer.footprints);
        // Once the renderer is disposed, a shader reload leaves the program disposed rather than
        // building a new one.
        g.Game.Client.Events.RaiseReloadShader();
        Assert.True(graphics.Programs["footprintshader"].Disposed);
    }

    [Fact]
    public void UVStoresPickClampAndNormalise()
    {
        // InitDict starts from an empty store; the paw texture gets three 32 by 32 variants side
        // by side.
        UVCoordStorage.InitDict();
        UVCoordStorage.RegisterPrintTexture_High("paw", new() { new(0, 0, 32, 32), new(32, 0, 32, 32), new(64, 0, 32, 32) });

        Assert.InRange(UVCoordStorage.GetInitTextureIndex("paw", false), 0, 2);
        Assert.Equal(-1, UVCoordStorage.GetInitTextureIndex("paw", true));
        // Variant 5 is past the three registered ones and is clamped to the last, at x 64.
        var print = new Footprint(new Vec3f(0, 1, 0), 0, true, false, 1, "paw", true, 5);
        Assert.Equal(new Vector4(64, 0, 32, 32), UVCoordStorage.GetCoords(print, false));
        Assert.Null(UVCoordStorage.GetCoords(print, true));
        // An index of -1 falls back to the first variant.
        Assert.Equal(new Vector4(0, 0, 32, 32), UVCoordStorage.GetRawUV("paw", -1, false));
        // The result is left and top over the atlas size, then right and bottom: 32/128, 0/64,
        // 64/128, 32/64.
        Assert.Equal(new Vector4(0.25f, 0, 0.5f, 0.5f), UVCoordStorage.NormalizeUV(new(32, 0, 32, 32), 128, 64));
        // An unregistered texture counts as one variant of size type 2.
        Assert.Equal((1, 2), (UVCoordStorage.GetVariantCount("none"), UVCoordStorage.GetSizeTypeFromTexture("none")));
    }

    [Fact]
    public void AnAnimalWhoseTickThrowsIsDroppedFromTheTicks()
    {
        using var g = new ModGame();
        g.WalkingAnimal("game:wolf", -4.5);
        g.Game.Run(1);
        int before = g.Prints.Count;

        var renderer = Core.renderer;
        // With the renderer gone, the animal's tick throws; after the renderer is back, the count
        // stays the same and the exception is logged once, so the animal is no longer ticked.
        Core.renderer = null;
        g.Game.Run(6);
        Core.renderer = renderer;
        g.Game.Run(4);

        Assert.Equal(before, g.Prints.Count);
        Assert.Single(g.Game.Logger.Lines, l => l.StartsWith("[Error] [Footprints] System.NullReferenceException"));
    }
}
