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
    /// <summary>
    /// Path of the server's config under the data folder; a client's own copy sits under the
    /// player's name instead, as in p1/ModConfig/BolaConfig.json.
    /// </summary>
    const string ServerConfig = "server/ModConfig/BolaConfig.json";

    [Fact]
    public void StartWritesRewritesOrReplacesTheConfigAndEquipsCatchableTypes() {
        // No files are written first, so the test expects the mod to create the server config
        // itself with releaseTime 3; without that file the read below would throw.
        var fresh = new Play();
        var written = JObject.Parse(File.ReadAllText(Path.Combine(fresh.Data, ServerConfig)));
        Assert.Equal(3, (float)written["releaseTime"]!);
        Assert.Contains("3 creature types can be caught in a bola", fresh.Output);
        // The names are expected in this alphabetical order, and their count of 3 matches the line
        // above.
        Assert.Contains("Catchable in a bola: game:elk-male, game:pig-baby, game:wolf-male", fresh.Output);
        // A max stack of 2 is the default, and other tests rely on it when a give of 3 bolas fills
        // two hotbar slots.
        Assert.Equal(2, fresh.Game.Server.World.GetItem(new AssetLocation("bola:bola")).MaxStackSize);
        EntityProperties wolf = fresh.Game.Server.World.GetEntityType(new AssetLocation("game:wolf-male"));
        // The immobilizable behavior is expected first in the wolf's server behaviors, the taskai
        // entry is expected to name the immobilized command, and the player type gets the same
        // behavior.
        Assert.Equal("bola.immobilizable", wolf.Server.BehaviorsAsJsonObj[0]["code"].AsString());
        Assert.Contains("bola.immobilizedcommand", wolf.Server.BehaviorsAsJsonObj.Single(b => b["code"].AsString() == "taskai").Token.ToString());
        Assert.Equal("bola.immobilizable", fresh.Game.Server.World.GetEntityType(new AssetLocation("game:player")).Server.BehaviorsAsJsonObj[0]["code"].AsString());

        // A partial file: releaseTime and maxStackSize are kept, the missing immobilizationTime is
        // filled with 20, and the null neverBolaable becomes a list of 3.
        var present = new Play((ServerConfig, "{\"maxStackSize\": 5, \"releaseTime\": 4, \"neverBolaable\": null}"));
        var rewritten = JObject.Parse(File.ReadAllText(Path.Combine(present.Data, ServerConfig)));
        Assert.Equal(4, (float)rewritten["releaseTime"]!);
        Assert.Equal(20, (float)rewritten["immobilizationTime"]!);
        Assert.Equal(3, rewritten["neverBolaable"]!.Count());
        Assert.Equal(5, present.Game.Server.World.GetItem(new AssetLocation("bola:bola")).MaxStackSize);

        // Truncated JSON cannot be parsed, so the file is expected to be replaced by the defaults,
        // releaseTime 3 among them.
        var broken = new Play((ServerConfig, "{ \"releaseTime\": "));
        Assert.Equal(3, (float)JObject.Parse(File.ReadAllText(Path.Combine(broken.Data, ServerConfig)))["releaseTime"]!);
    }

    [Fact]
    public void JoiningClientUsesTheServersConfig() {
        // The server's file says 5 and p1's own file says 1, so the value in force shows where the
        // client's config came from.
        var play = new Play((ServerConfig, "{\"releaseTime\": 5}"), ("p1/ModConfig/BolaConfig.json", "{\"releaseTime\": 1}"));
        play.Run("join p1");
        var client = play.Game.Clients["p1"].Api.ModLoader.GetModSystem<BolaModSystem>();
        // Before any tick the client still runs on its local file, because packets only reach it
        // on the next tick.
        Assert.Equal(1, client.Config.releaseTime);
        play.Run("tick 0.1");
        Assert.Equal(5, client.Config.releaseTime);
        BolaConfig server = play.Game.Server.ModLoader.GetModSystem<BolaModSystem>().Config;
        // Tag lists and rope tables are expected to travel with the config too, not just the plain
        // numbers.
        Assert.Equal(server.excludedTags, client.Config.excludedTags);
        Assert.Equal(server.ropeReturnRules.groundImpact.Length, client.Config.ropeReturnRules.groundImpact.Length);
    }

    /// <summary>
    /// Reads the client's copy of the hotbar, so the counts checked are what that client sees.
    /// </summary>
    static ItemSlot[] Hotbar(Play play, string name) => play.Game.Clients[name].Player.InventoryManager.Hotbar;

    [Fact]
    public void ThrowAfterAFullAimTakesOneBolaAndRefillsTheSlot() {
        // p1 is entity 1 and the wolf entity 2; 0.1 s of right click starts the aim, marked by the
        // aiming attribute, the bola-aim animation and the bow-draw sound.
        var play = new Play().Run("join p1", "spawn game:wolf-male 4 0 0", "give p1 bola:bola 3", "look p1 2", "mouse p1 right down", "tick 0.1");
        Assert.Equal(1, play.Entity(1).Attributes.GetInt("aiming"));
        Assert.Contains("bola-aim", play.Entity(1).AnimManager.Running);
        Assert.Contains("sound game:sounds/bow-draw at p1", play.Output);

        // Neither the 0.1 s aim nor a 0.5 s aim released after switching to slot 1 throws, so slot
        // 0 keeps 2; with a max stack of 2 the third bola went to slot 1.
        play.Run("mouse p1 right up", "tick 0.5", "mouse p1 right down", "tick 0.5", "select p1 1", "mouse p1 right up", "tick 0.5", "select p1 0");
        Assert.DoesNotContain("spawns thrownbola", play.Output);
        Assert.Equal(2, Hotbar(play, "p1")[0].Itemstack.StackSize);

        play.Run("mouse p1 right down", "tick 0.5", "mouse p1 right up", "tick 0.02");
        var bola = play.Game.Server.World.LoadedEntities.Values.OfType<EntityThrownBola>().Single();
        // The aim line runs from (0, 1.7, 0) to (4, 0.45, 0), near the wolf.
        Vec3d motion = bola.Pos.Motion, look = new Vec3d(4, 0.45, 0) - new Vec3d(0, 1.7, 0);
        // Cosine of the angle between the bola's motion and that line; above 0.95 means within
        // about 18 degrees.
        Assert.True((motion.X * look.X + motion.Y * look.Y + motion.Z * look.Z) / motion.Length() / look.Length() > 0.95);
        Assert.Equal(1, Hotbar(play, "p1")[0].Itemstack.StackSize);

        // The second throw again leaves slot 0 at 1 and empties slot 1, so the thrown bola is
        // replaced from slot 1.
        play.Run("tick 1", "mouse p1 right down", "tick 0.5", "mouse p1 right up", "tick 0.02");
        Assert.Equal(1, Hotbar(play, "p1")[0].Itemstack.StackSize);
        Assert.True(Hotbar(play, "p1")[1].Empty);
        // The item's hover text is expected to name its damage and its throw control.
        string inventory = play.Game.Inventory("p1");
        Assert.Contains("0.1 blunt damage when thrown", inventory);
        Assert.Contains("Right mouse: Throw", inventory);
    }

    [Fact]
    public void ThrownBolaHoldsCatchableTargetsDropsRopeOffOthersAndBreaksOnTheGround() {
        // The wolf is entity 2 and the bear entity 3; p1 has two bolas for the two throws.
        var play = new Play().Run("join p1", "spawn game:wolf-male 4 0 0", "spawn game:bear-brown -4 0 0", "give p1 bola:bola 2");
        play.Throw("p1", 2);
        Assert.Equal(1, play.Hold(2).Immobilized);
        // The wolf's health after the hit is expected at 9.9, checked to three decimals.
        Assert.Equal(9.9f, play.Entity(2).WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth"), 3);

        play.Throw("p1", 3);
        // The bear can't be held, so 1 or 2 ropes drop at its spot and the thrower gets an error.
        Assert.Matches(@"drops [12]x game:rope at \(-4, 0, 0\)", play.Output);
        Assert.Contains("p1 error errorCode: This creature can't be caught in a bola", play.Output);

        // A fresh game with nothing to aim at, so the bola flies until it comes down.
        play = new Play().Run("join p1", "give p1 bola:bola 1", "mouse p1 right down", "tick 0.5", "mouse p1 right up", "tick 0.1");
        // The client's world holds its own copy of the flying bola, and that copy is expected to
        // carry the bola item stack.
        var copy = play.Game.Clients["p1"].Api.World.LoadedEntities.Values.OfType<EntityThrownBola>().Single();
        Assert.Equal("bola:bola", copy.ProjectileStack.Collectible.Code.ToString());
        // Two more seconds let it land: a thud plays and the server no longer has the thrown
        // entity.
        play.Run("tick 2");
        Assert.Contains("sound game:sounds/thud at thrownbola", play.Output);
        Assert.Empty(play.Game.Server.World.LoadedEntities.Values.OfType<EntityThrownBola>());
    }

    [Fact]
    public void HeldCreatureRestsUntilItsTimeRunsOutThenGetsAllBack() {
        // The wolf stands 3 blocks from p1 at (0, 0, 3).
        var play = new Play().Run("join p1", "spawn game:wolf-male 0 0 3", "give p1 bola:bola 1").Throw("p1", 2);
        Entity wolf = play.Entity(2);
        // While held, walk speed is 0, knockback resistance 10 and the sleep animation runs.
        Assert.Equal(0, wolf.Stats.GetBlended("walkspeed"));
        Assert.Equal(10, wolf.Properties.KnockbackResistance);
        Assert.Contains("sleep", wolf.AnimManager.Running);
        // 19 s is the base 20 s less about the second that aiming and flight took.
        Assert.Contains("Caught in a bola: 19 s left", play.Game.Show(2, "p1"));

        // 20 s outlast the hold, so all is expected back: walk speed 1, no knockback resistance,
        // only idle running, and a follow-up hit of 0 Injury damage from p1.
        play.Run("tick 20");
        Assert.Equal(0, play.Hold(2).Immobilized);
        Assert.Equal(1, wolf.Stats.GetBlended("walkspeed"));
        Assert.Equal(0, wolf.Properties.KnockbackResistance);
        Assert.Equal(["idle"], wolf.AnimManager.Running);
        Assert.Contains("wolf-male#2 takes 0 Injury damage from p1", play.Output);
    }

    [Fact]
    public void HeldCreatureCanBeTiedWithRopeAndThenHoldsForTheTiedTime() {
        // p2 at (1, 0, 3) tries to tie the elk, entity 3, with rope before it is caught, which is
        // refused for generation 0.
        var play = new Play().Run("join p1", "join p2 1 0 3", "spawn game:elk-male 0 0 4", "give p1 bola:bola 1", "give p2 game:rope 2", "look p2 3",
            "mouse p2 right down", "tick 0.1", "mouse p2 right up");
        Assert.Contains("p2 error cannottie: generation 0 is below 2", play.Output);

        // Once caught, the elk's generation reads 2 and the same rope click ties it.
        play.Throw("p1", 3).Run("mouse p2 right down", "tick 0.1", "mouse p2 right up");
        Assert.Equal(2, play.Entity(3).WatchedAttributes.GetInt("generation"));
        Assert.Contains("p2 ties elk-male#3 with rope", play.Output);
        // Tied, the hold lasts 80 s, and the label shows 79 s after about a second has passed.
        Assert.Equal(80, play.Hold(3).Duration);
        Assert.Contains("Caught in a bola and tied: 79 s left", play.Game.Show(3, "p1"));
    }

    [Fact]
    public void RidersOfAHeldCreatureAndHeldRidersArePutOff() {
        // p2 at (2, 0, 4) mounts elk entity 3; the throw at that elk puts p2 off with an error.
        var play = new Play().Run("join p1", "join p2 2 0 4", "spawn game:elk-male 0 0 4", "spawn game:elk-male 4 0 4", "give p1 bola:bola 2",
            "look p2 3", "mouse p2 right down", "tick 0.1", "mouse p2 right up").Throw("p1", 3);
        Assert.Contains("p2 error errorCode: This creature is caught in a bola and can't be ridden", play.Output);
        Assert.Contains("p2 gets off elk-male#3", play.Output);

        // Then p2 mounts elk entity 4 and is itself hit as entity 2, so a held rider is put off
        // too and MountedOn ends up null.
        play.Run("look p2 4", "mouse p2 right down", "tick 0.1", "mouse p2 right up").Throw("p1", 2);
        Assert.Contains("p2 error errorCode: You can't ride while caught in a bola", play.Output);
        Assert.Contains("p2 gets off elk-male#4", play.Output);
        Assert.Null(((EntityAgent)play.Entity(2)).MountedOn);
    }

    [Fact]
    public void HeldPlayerIsToldCantMoveAndFreesItselfFasterByClicking() {
        // p2, entity 2, holds forward before the throw, and the catch is expected to clear it.
        var play = new Play().Run("join p1", "join p2 0 0 3", "give p1 bola:bola 1", "key p2 forward on").Throw("p1", 2);
        var controls = ((EntityAgent)play.Entity(2)).Controls;
        Assert.False(controls[EnumEntityAction.Forward]);
        // Assert.Single with a filter demands exactly one matching line, so the chat notice goes
        // out only once.
        Assert.Single(play.Output.Split('\n'), line => line.Contains("p2 chat group -5: You have been caught in a bola!"));
        Assert.Contains("p2 error errorCode: You have been caught in a bola!", play.Output);

        // Pressing forward again is refused with the remaining time, while sneak still goes
        // through.
        play.Run("key p2 forward on", "key p2 sneak on", "tick 0.1");
        Assert.Contains("[p2] error bolaed: You are caught in a bola and can't move for 19 more seconds", play.Output);
        Assert.False(controls[EnumEntityAction.Forward]);
        Assert.True(controls.Sneak);

        // A second of left clicking is expected to add more than 5 s to the accumulated time,
        // against about 1 s from waiting alone.
        float before = play.Hold(2).Accumulated;
        play.Run("mouse p2 left down", "tick 1");
        Assert.True(play.Hold(2).Accumulated - before > 5);
    }

    [Fact]
    public void SneakingPlayerFreesAHeldCreatureByHoldingRightClickForTheServersReleaseTime() {
        // p2 at (2, 0, 3) sneaks and holds right click on the wolf, entity 3.
        var play = new Play((ServerConfig, "{\"releaseTime\": 2}"), ("p2/ModConfig/BolaConfig.json", "{\"releaseTime\": 0.5}"))
            .Run("join p1", "join p2 2 0 3", "spawn game:wolf-male 0 0 3", "give p1 bola:bola 1").Throw("p1", 3)
            .Run("key p2 sneak on", "look p2 3", "mouse p2 right down", "tick 1.5");
        // After 1.5 s the wolf is still held, though p2's own file asks for 0.5 s; by 2.1 s the
        // server's 2 s have passed and it is freed.
        Assert.Equal(1, play.Hold(3).Immobilized);
        play.Run("tick 0.6");
        Assert.Equal(0, play.Hold(3).Immobilized);
    }

    [Fact]
    public void ReleaseRingShowsWhileTheHoldRunsAndFillsWithItsProgress() {
        // No config is written, so the default release time of 3 s applies.
        var play = new Play().Run("join p1", "join p2 2 0 3", "spawn game:wolf-male 0 0 3", "give p1 bola:bola 1").Throw("p1", 3)
            .Run("key p2 sneak on", "look p2 3", "mouse p2 right down", "tick 1");
        string file = Path.Combine(play.Data, "ring.png");
        // Given a file path, Hud also writes the ring image there; after 1 of 3 s it should be
        // about a third full.
        var early = play.Game.Hud("p2", file);
        Assert.True(early.Open);
        Assert.InRange(early.Filled, 0.2, 0.45);
        Assert.True(File.Exists(file));
        play.Run("tick 1");
        // After 2 of 3 s it should be roughly two thirds full.
        Assert.InRange(play.Game.Hud("p2").Filled, 0.55, 0.8);
        play.Run("tick 1.1");
        // By 3.1 s the release is done and the ring has closed.
        Assert.False(play.Game.Hud("p2").Open);
    }
}
