/*
 * Tests of the rules that the jobs rest on: config look-ups, the catch rules, the rope tables, the
 * thrower's sparing, the hold's timing and restoring, and the server's checks of a release.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace Bola.Tests;

public class RuleTests {
    /// <summary>
    /// Random whose NextDouble always returns the given value, so a weighted draw lands at a chosen
    /// point; other Random members are not overridden.
    /// </summary>
    class FixedRandom(double value) : Random {
        public override double NextDouble() => value;
    }

    [Fact]
    public void DurationPrefersTheExactCodeThenAWildcardThenTheBaseTime() {
        // Both a wildcard and the exact code cover game:wolf-male, and the exact one, 40, is
        // expected to win.
        var config = new BolaConfig { immobilizationTimeOverrides = new() { ["game:wolf-*"] = 30, ["game:wolf-male"] = 40 } };
        Assert.Equal(40, config.GetImmobilizationTime("game:wolf-male"));
        // wolf-female matches only the wildcard, so 30; a code with no entry, or null, falls back
        // to the base 20.
        Assert.Equal(30, config.GetImmobilizationTime("game:wolf-female"));
        Assert.Equal(20, config.GetImmobilizationTime("game:bear-brown"));
        Assert.Equal(20, config.GetImmobilizationTime(null));
        // Tied time is expected at 80 for wolf-male, whose override here is 40.
        Assert.Equal(80, config.GetTiedImmobilizationTime("game:wolf-male"));
    }

    [Fact]
    public void AlwaysListWinsOverHabitatAndNeverListAndWeightUpToTheLimitCounts() {
        // elk-* is on the never list, salmon and bear-* are on the always list, and the weight
        // limit rises to 700.
        var play = new Play(("server/ModConfig/BolaConfig.json",
            "{\"alwaysBolaable\": [\"game:salmon\", \"game:bear-*\", \"game:butterfly\"], \"neverBolaable\": [\"game:elk-*\"], \"maxWeight\": 700}"));
        // Against the default list, elk-male is gone and salmon, bear-brown and moose-male are
        // added; the listed butterfly does not appear.
        Assert.Contains("Catchable in a bola: game:bear-brown, game:moose-male, game:pig-baby, game:salmon, game:wolf-male", play.Output);
    }

    [Fact]
    public void RopeTablesDrawByWeightAndSkipUnusableEntries() {
        var rules = new RopeReturnRules();
        // Draws at 0.05, 0.6 and 0.99 are expected to give 0, 3 and 4 ropes from the default
        // ground table.
        Assert.Equal(0, rules.ChooseGroundImpact(new FixedRandom(0.05)));
        Assert.Equal(3, rules.ChooseGroundImpact(new FixedRandom(0.6)));
        Assert.Equal(4, rules.ChooseGroundImpact(new FixedRandom(0.99)));
        // Entries that are null or hold zero, NaN or negative numbers; draws at 0.4 and 0.6 are
        // expected to give 0 and 8.
        var odd = new RopeReturnRules { uncatchableHit = [null!, new(5, 0), new(6, float.NaN), new(7, -1), new(-2, 1), new(8, 1)] };
        Assert.Equal(0, odd.ChooseUncatchableHit(new FixedRandom(0.4)));
        Assert.Equal(8, odd.ChooseUncatchableHit(new FixedRandom(0.6)));
        // An empty table is expected to give 0 ropes rather than fail.
        Assert.Equal(0, new RopeReturnRules { catchableHit = [] }.ChooseCatchableHit(new FixedRandom(0.5)));
    }

    [Fact]
    public void ThrowerIsSparedForTheFirst500Milliseconds() {
        // The tick lets p1's join settle before the bola is built by hand.
        var play = new Play().Run("join p1", "tick 0.1");
        var world = play.Game.Server.World;
        var bola = (EntityThrownBola)world.ClassRegistry.CreateEntity(world.GetEntityType(new AssetLocation("bola:thrownbola")));
        bola.FiredBy = play.Entity(1);
        bola.ProjectileStack = new ItemStack(world.GetItem(new AssetLocation("bola:bola")));
        // The bola is placed half a block from p1, who stands at the origin.
        bola.Pos.SetPosWithDimension(new Vec3d(0.5, 0, 0));
        world.SpawnEntity(bola);
        // At 0.46 s p1 is not held; by 0.52 s, past 500 ms, p1 is caught.
        play.Run("tick 0.46");
        Assert.Equal(0, play.Hold(1).Immobilized);
        play.Run("tick 0.06");
        Assert.Equal(1, play.Hold(1).Immobilized);
    }

    [Fact]
    public void HitsAndWaterShortenTheHoldAndReleaseRestoresTheFormerGeneration() {
        var play = new Play().Run("join p1", "spawn game:wolf-male 0 0 3", "spawn game:elk-male 0 0 -3", "give p1 bola:bola 2").Throw("p1", 2);
        float before = play.Hold(2).Accumulated;
        // One point of damage from p1 is expected to add 0.3 s to the accumulated time.
        play.Entity(2).ReceiveDamage(new DamageSource { CauseEntity = play.Entity(1) }, 1);
        Assert.Equal(before + 0.3f, play.Hold(2).Accumulated, 3);

        // With water in the wolf's cell, the rest of the 20 s hold runs out between 5.5 and 6.1 s.
        play.Run("water 0 0 3", "tick 5.5");
        Assert.Equal(1, play.Hold(2).Immobilized);
        play.Run("tick 0.6");
        Assert.Equal(0, play.Hold(2).Immobilized);

        // The elk gets generation 3 before it is caught and is expected to keep 3 both during the
        // hold and after release.
        play.Entity(3).WatchedAttributes.SetInt("generation", 3);
        play.Throw("p1", 3);
        Assert.Equal(3, play.Entity(3).WatchedAttributes.GetInt("generation"));
        play.Run("tick 20");
        Assert.Equal(0, play.Hold(3).Immobilized);
        Assert.Equal(3, play.Entity(3).WatchedAttributes.GetInt("generation"));
    }

    [Fact]
    public void FollowUpHitComesOnlyFromAnAttackerWithinFiveBlocksAndNeverForPlayers() {
        // p2 at (0, 0, 3) is entity 2 and the wolf at (3, 0, 5) entity 3; both are caught.
        var play = new Play().Run("join p1", "join p2 0 0 3", "spawn game:wolf-male 3 0 5", "give p1 bola:bola 2").Throw("p1", 2).Throw("p1", 3);
        Assert.Equal(1, play.Hold(2).Immobilized);
        Assert.Equal(1, play.Hold(3).Immobilized);
        play.Run("tick 20");
        Assert.Equal(0, play.Hold(2).Immobilized);
        Assert.Equal(0, play.Hold(3).Immobilized);
        // Neither release brings a follow-up hit: p2 is a player, and the wolf is √34 ≈ 5.83
        // blocks from p1 at the origin, beyond five.
        Assert.DoesNotContain("takes 0 Injury damage", play.Output);
    }

    [Fact]
    public void SneakInteractWithAnEmptyHandIsSwallowedOnlyOnAHeldEntity() {
        // Before any catch, a sneaking right click with an empty hand still mounts the elk.
        var play = new Play().Run("join p1", "join p2 2 0 4", "spawn game:elk-male 0 0 4", "give p1 bola:bola 1", "key p2 sneak on", "look p2 3",
            "mouse p2 right down", "tick 0.1", "mouse p2 right up", "tick 0.1");
        Assert.Contains("p2 mounts elk-male#3", play.Output);

        // Once the elk is caught, the same sneaking click is swallowed, so only one mount line
        // exists.
        play.Run("key p2 sneak off", "tick 0.1").Throw("p1", 3).Run("key p2 sneak on", "mouse p2 right down", "tick 0.1", "mouse p2 right up", "tick 0.1");
        Assert.Single(play.Output.Split('\n'), line => line.Contains("p2 mounts"));
        // Without sneak the click goes through and a second mount line appears.
        play.Run("key p2 sneak off", "mouse p2 right down", "tick 0.1");
        Assert.Equal(2, play.Output.Split('\n').Count(line => line.Contains("p2 mounts")));
    }

    [Fact]
    public void ReleaseIsRefusedUnsneakingEarlyForAnotherTargetOutOfReachOrAfterLeaving() {
        // Release time is 1 s; p2 stands at (2, 0, 3), wolf 3 at (0, 0, 3) and wolf 4 at (0, 0,
        // -3).
        var play = new Play(("server/ModConfig/BolaConfig.json", "{\"releaseTime\": 1}"))
            .Run("join p1", "join p2 2 0 3", "spawn game:wolf-male 0 0 3", "spawn game:wolf-male 0 0 -3", "give p1 bola:bola 2")
            .Throw("p1", 3).Throw("p1", 4);
        // Sends a release step from p2's client, ticks 0.02 s so it arrives, then runs one more
        // command.
        void Send(long id, BolaReleaseStep step, string then = "tick 0.02") {
            play.Game.Clients["p2"].Api.Network.Channels["Bola"].SendPacket(new BolaReleaseMessage { EntityId = id, Step = step });
            play.Run("tick 0.02", then);
        }

        // The Start arrives before sneak is on, so the Complete a second later is refused.
        Send(3, BolaReleaseStep.Start, "key p2 sneak on");
        play.Run("tick 1");
        Send(3, BolaReleaseStep.Complete);
        // This Complete comes a few hundredths of a second after its Start; the next Complete, a
        // second later, is refused too, so the early one ended that attempt.
        Send(3, BolaReleaseStep.Start);
        Send(3, BolaReleaseStep.Complete, "tick 1");
        Send(3, BolaReleaseStep.Complete);
        Send(3, BolaReleaseStep.Start, "tick 1");
        // The Complete names wolf 4 while the Start was for wolf 3.
        Send(4, BolaReleaseStep.Complete);
        Send(3, BolaReleaseStep.Start);
        // At x 9, p2 is 9 blocks from wolf 3, out of reach.
        play.Entity(2).Pos.X = 9;
        play.Run("tick 1");
        Send(3, BolaReleaseStep.Complete);
        play.Entity(2).Pos.X = 2;
        Send(3, BolaReleaseStep.Start);
        // Leaving and joining again between Start and Complete voids the Start.
        play.Run("leave p2", "join p2 2 0 3", "key p2 sneak on", "tick 1");
        Send(3, BolaReleaseStep.Complete);
        Assert.Equal(1, play.Hold(3).Immobilized);
        Assert.Equal(1, play.Hold(4).Immobilized);

        // A sneaking Start, a full second, then a Complete for the same near wolf finally frees
        // it.
        Send(3, BolaReleaseStep.Start, "tick 1");
        Send(3, BolaReleaseStep.Complete);
        Assert.Equal(0, play.Hold(3).Immobilized);
    }
}
