/*
 * Tracks one release hold per player on the server. A Start packet records the target and the
 * server time, but only if the release checks pass; Cancel discards the hold. Complete succeeds
 * only for the same entity, only once enough time has passed within the tolerance, and only if the
 * checks pass again, and then it frees the creature through its BehaviorImmobilized.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Bola;

/// <summary>
/// Counts the hold server side and releases the creature when it completes, with a little
/// tolerance for lag and clock differences.
/// </summary>
internal class BolaReleaseServer
{
    // Some tolerance for lag when counting up the hold on the server.
    private const long TimeToleranceMs = 300;
    // Some tolerance for picking range, to protect against lag.
    private const float ReachTolerance = 1.5f;

    private readonly ICoreServerAPI sapi;
    // Function returning the current config, as it may be reloaded over the session.
    private readonly System.Func<BolaConfig> config;

    /// <summary>
    /// Keyed by player UID, so each player has at most one hold, and a valid new Start overwrites
    /// the previous one.
    /// </summary>
    private readonly Dictionary<string, (long EntityId, long StartMs)> holds = new();

    public BolaReleaseServer(ICoreServerAPI sapi, System.Func<BolaConfig> config)
    {
        this.sapi = sapi;
        this.config = config;
        // Drops a disconnecting player's hold so that no entry is left behind for them.
        sapi.Event.PlayerDisconnect += (IServerPlayer player) => holds.Remove(player.PlayerUID);
    }

    public void OnMessage(IServerPlayer player, BolaReleaseMessage message)
    {
        switch (message.Step)
        {
            case BolaReleaseStep.Start:
                // A Start that fails the checks records nothing.
                if (CanRelease(player, message.EntityId, out _))
                {
                    holds[player.PlayerUID] = (message.EntityId, sapi.World.ElapsedMilliseconds);
                }
                break;

            case BolaReleaseStep.Cancel:
                holds.Remove(player.PlayerUID);
                break;

            case BolaReleaseStep.Complete:
                // The hold is removed before the time and range checks, so a Complete that arrives
                // too early uses up the hold, and the client has to start over.
                if (!holds.TryGetValue(player.PlayerUID, out (long EntityId, long StartMs) hold) || hold.EntityId != message.EntityId) return;
                holds.Remove(player.PlayerUID);

                // With releaseTime 3, at least 3000 ms are needed: 2750 ms elapsed plus 300 gives
                // 3050 and passes, while 2600 plus 300 gives 2900 and fails.
                if (sapi.World.ElapsedMilliseconds - hold.StartMs + TimeToleranceMs < config().releaseTime * 1000) return;
                // Checks again at completion, because during the hold the creature may have been
                // freed, died or moved out of reach, or the player may have stopped sneaking.
                if (!CanRelease(player, message.EntityId, out Entity entity)) return;
                entity.GetBehavior<BehaviorImmobilized>()?.Release();
                break;
        }
    }

    private bool CanRelease(IServerPlayer player, long entityId, out Entity entity)
    {
        entity = sapi.World.GetEntityById(entityId);
        EntityPlayer agent = player.Entity;
        if (agent == null || entity == null || entity == agent || !entity.Alive) return false;
        if (!BolaRelease.IsBolaed(entity) || !BolaRelease.IsHolding(agent)) return false;

        // Compares squared distances; for example, a picking range of 4.5 plus 1.5 gives 6, so the
        // target must be within 36 squared blocks.
        float reach = player.WorldData.PickingRange + ReachTolerance;
        return agent.Pos.SquareDistanceTo(entity.Pos) <= reach * reach;
    }
}
