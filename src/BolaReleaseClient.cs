/*
 * Every 20 ms, checks whether the local player is sneaking with an empty right hand and holding
 * right click on a living, caught entity in the crosshair. It sends Start when such a hold begins
 * or moves to a new target, Cancel when the hold breaks, and a single Complete once Progress
 * reaches 1. Progress is also exposed for the release HUD to display.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Bola;

/// <summary>
/// Tracks a release hold on the client: sends one hold while the player holds right click on a
/// bolaed creature with a free hand, and completes it once the configured time has passed — the
/// server checks the time for real, so nothing here matters for security.
/// </summary>
internal class BolaReleaseClient
{
    private const int TickMs = 20;

    private readonly ICoreClientAPI capi;
    private readonly IClientNetworkChannel channel;
    // Function returning the current config, as the releaseTime may be changed over the session.
    private readonly Func<BolaConfig> config;

    private long holdStartMs;
    private bool completeSent;
    /// <summary>
    /// A value of -1 means no hold is running; Progress and Update both test for a negative value.
    /// </summary>
    private long holdEntityId = -1;

    public BolaReleaseClient(ICoreClientAPI capi, IClientNetworkChannel channel, Func<BolaConfig> config)
    {
        this.capi = capi;
        this.channel = channel;
        this.config = config;
        capi.Event.RegisterGameTickListener(_ => Update(), TickMs);
    }

    /// <summary>Hold progress from 0 to 1 while a hold is running, -1 otherwise.</summary>
    public float Progress
    {
        get
        {
            if (holdEntityId < 0) return -1;
            // releaseTime is clamped to at least 0.01 s, so a zero config can't divide by zero;
            // with releaseTime 2 and 500 ms elapsed, Progress is 0.25.
            float releaseTime = Math.Max(0.01f, config().releaseTime);
            return Math.Min(1f, (capi.World.ElapsedMilliseconds - holdStartMs) / (releaseTime * 1000));
        }
    }

    private void Update()
    {
        EntityPlayer player = capi.World.Player?.Entity;
        Entity target = capi.World.Player?.CurrentEntitySelection?.Entity;
        bool holding = player != null && target != null && target != player
            && target.Alive && BolaRelease.IsBolaed(target) && BolaRelease.IsHolding(player)
            && capi.Input.InWorldMouseButton.Right;

        if (!holding)
        {
            // Sends Cancel only if a hold was actually running, so idle ticks send nothing.
            if (holdEntityId >= 0) Send(holdEntityId, BolaReleaseStep.Cancel);
            holdEntityId = -1;
            return;
        }

        // Switching targets cancels the old hold and starts a new one with a fresh start time;
        // this tick returns, so completion is checked from the next tick on.
        if (target.EntityId != holdEntityId)
        {
            if (holdEntityId >= 0) Send(holdEntityId, BolaReleaseStep.Cancel);
            holdEntityId = target.EntityId;
            holdStartMs = capi.World.ElapsedMilliseconds;
            completeSent = false;
            Send(holdEntityId, BolaReleaseStep.Start);
            return;
        }

        // completeSent lets Complete go out only once per hold; if the server rejects it, holding
        // on sends nothing more until the hold breaks and restarts.
        if (!completeSent && Progress >= 1)
        {
            completeSent = true;
            Send(holdEntityId, BolaReleaseStep.Complete);
        }
    }

    private void Send(long entityId, BolaReleaseStep step)
    {
        channel.SendPacket(new BolaReleaseMessage { EntityId = entityId, Step = step });
    }
}
