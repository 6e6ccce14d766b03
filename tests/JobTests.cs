/*
 * One test a job of the mod, each played through the stand-in as the example plays it.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace Bola.Tests;

public class JobTests {
    const string ServerConfig = "server/ModConfig/BolaConfig.json";

    [Fact]
    public void StartWritesRewritesOrReplacesTheConfigAndEquipsCatchableTypes() {
        var fresh = new Play();
        var written = JObject.Parse(File.ReadAllText(Path.Combine(fresh.Data, ServerConfig)));
        Assert.Equal(3, (float)written["releaseTime"]!);
        Assert.Contains("3 creature types can be caught in a bola", fresh.Output);
        Assert.Contains("Catchable in a bola: game:elk-male, game:pig-baby, game:wolf-male", fresh.Output);
        Assert.Equal(2, fresh.Game.Server.World.GetItem(new AssetLocation("bola:bola")).MaxStackSize);
        EntityProperties wolf = fresh.Game.Server.World.GetEntityType(new AssetLocation("game:wolf-male"));
        Assert.Equal("bola.immobilizable", wolf.Server.BehaviorsAsJsonObj[0]["code"].AsString());
        Assert.Contains("bola.immobilizedcommand", wolf.Server.BehaviorsAsJsonObj.Single(b => b["code"].AsString() == "taskai").Token.ToString());
        Assert.Equal("bola.immobilizable", fresh.Game.Server.World.GetEntityType(new AssetLocation("game:player")).Server.BehaviorsAsJsonObj[0]["code"].AsString());

        var present = new Play((ServerConfig, "{\"maxStackSize\": 5, \"releaseTime\": 4, \"neverBolaable\": null}"));
        var rewritten = JObject.Parse(File.ReadAllText(Path.Combine(present.Data, ServerConfig)));
        Assert.Equal(4, (float)rewritten["releaseTime"]!);
        Assert.Equal(20, (float)rewritten["immobilizationTime"]!);
        Assert.Equal(3, rewritten["neverBolaable"]!.Count());
        Assert.Equal(5, present.Game.Server.World.GetItem(new AssetLocation("bola:bola")).MaxStackSize);

        var broken = new Play((ServerConfig, "{ \"releaseTime\": "));
        Assert.Equal(3, (float)JObject.Parse(File.ReadAllText(Path.Combine(broken.Data, ServerConfig)))["releaseTime"]!);
    }

    [Fact]
    public void JoiningClientUsesTheServersConfig() {
        var play = new Play((ServerConfig, "{\"releaseTime\": 5}"), ("p1/ModConfig/BolaConfig.json", "{\"releaseTime\": 1}"));
        play.Run("join p1");
        var client = play.Game.Clients["p1"].Api.ModLoader.GetModSystem<BolaModSystem>();
        Assert.Equal(1, client.Config.releaseTime);
        play.Run("tick 0.1");
        Assert.Equal(5, client.Config.releaseTime);
    }

    static ItemSlot[] Hotbar(Play play, string name) => play.Game.Clients[name].Player.InventoryManager.Hotbar;

    [Fact]
    public void ThrowAfterAFullAimTakesOneBolaAndRefillsTheSlot() {
        var play = new Play().Run("join p1", "spawn game:wolf-male 4 0 0", "give p1 bola:bola 3", "look p1 2", "mouse p1 right down", "tick 0.1");
        Assert.Equal(1, play.Entity(1).Attributes.GetInt("aiming"));
        Assert.Contains("bola-aim", play.Entity(1).AnimManager.Running);
        Assert.Contains("sound game:sounds/bow-draw at p1", play.Output);

        play.Run("mouse p1 right up", "tick 0.5", "mouse p1 right down", "tick 0.5", "select p1 1", "mouse p1 right up", "tick 0.5", "select p1 0");
        Assert.DoesNotContain("spawns thrownbola", play.Output);
        Assert.Equal(2, Hotbar(play, "p1")[0].Itemstack.StackSize);

        play.Run("mouse p1 right down", "tick 0.5", "mouse p1 right up", "tick 0.02");
        var bola = play.Game.Server.World.LoadedEntities.Values.OfType<EntityThrownBola>().Single();
        Vec3d motion = bola.Pos.Motion, look = new Vec3d(4, 0.45, 0) - new Vec3d(0, 1.7, 0);
        Assert.True((motion.X * look.X + motion.Y * look.Y + motion.Z * look.Z) / motion.Length() / look.Length() > 0.95);
        Assert.Equal(1, Hotbar(play, "p1")[0].Itemstack.StackSize);

        play.Run("tick 1", "mouse p1 right down", "tick 0.5", "mouse p1 right up", "tick 0.02");
        Assert.Equal(1, Hotbar(play, "p1")[0].Itemstack.StackSize);
        Assert.True(Hotbar(play, "p1")[1].Empty);
        string inventory = play.Game.Inventory("p1");
        Assert.Contains("0.1 blunt damage when thrown", inventory);
        Assert.Contains("Right mouse: Throw", inventory);
    }

    [Fact]
    public void ThrownBolaHoldsCatchableTargetsDropsRopeOffOthersAndBreaksOnTheGround() {
        var play = new Play().Run("join p1", "spawn game:wolf-male 4 0 0", "spawn game:bear-brown -4 0 0", "give p1 bola:bola 2");
        play.Throw("p1", 2);
        Assert.Equal(1, play.Hold(2).Immobilized);
        Assert.Equal(9.9f, play.Entity(2).WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth"), 3);

        play.Throw("p1", 3);
        Assert.Matches(@"drops [12]x game:rope at \(-4, 0, 0\)", play.Output);
        Assert.Contains("p1 error errorCode: This creature can't be caught in a bola", play.Output);

        play = new Play().Run("join p1", "give p1 bola:bola 1", "mouse p1 right down", "tick 0.5", "mouse p1 right up", "tick 0.1");
        var copy = play.Game.Clients["p1"].Api.World.LoadedEntities.Values.OfType<EntityThrownBola>().Single();
        Assert.Equal("bola:bola", copy.ProjectileStack.Collectible.Code.ToString());
        play.Run("tick 2");
        Assert.Contains("sound game:sounds/thud at thrownbola", play.Output);
        Assert.Empty(play.Game.Server.World.LoadedEntities.Values.OfType<EntityThrownBola>());
    }
}
