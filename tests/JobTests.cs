/*
 * One test a job of the mod, each played through the stand-in as the example plays it.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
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
}
