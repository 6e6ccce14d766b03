/*
 * Loads the mod's config and sets up the "Bola" network channel on both sides. The server sends
 * its config to each player who joins and hands release packets to a BolaReleaseServer, while the
 * client replaces its own config with the one it receives. Start registers the item, thrown
 * entity, behavior and AI task classes under the mod ID. On the client, movement input is blocked
 * while the local player's "bola" watched attribute has a positive "immobilized" value, and a 50
 * ms tick stops any ongoing movement once, when the player is caught. After assets load, the
 * server sets the bola's stack size and equips the catchable entity types.
 */
using System;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Bola;

public class BolaModSystem : ModSystem
{
    /// <summary>
    /// Holds this side's channel: the server channel on the server, the client channel on the
    /// client; later code casts it back to the side-specific type.
    /// </summary>
    public INetworkChannel channel;

    public BolaConfig Config { get; protected set; }

    public override void StartPre(ICoreAPI api)
    {
        base.StartPre(api);

        ModConfig.ReadConfig(api);

        // Falls back to the defaults when no config file exists, and keeps the rewritten file in sync
        // when the config schema changes between versions.
        Config = api.LoadModConfig<BolaConfig>("BolaConfig.json") ?? new BolaConfig();
        api.StoreModConfig(Config, "BolaConfig.json");

        // Both branches register the same two message types in the same order, so the two ends of
        // the channel agree on which message is which.
        if (api is ICoreServerAPI sapi)
        {
            IServerNetworkChannel channel = sapi.Network.RegisterChannel("Bola");
            channel.RegisterMessageType(typeof(BolaConfig));
            channel.RegisterMessageType(typeof(BolaReleaseMessage));

            // The release server reads Config through a lambda, so it sees the current value even
            // after Config is reassigned.
            BolaReleaseServer releaseServer = new(sapi, () => Config);
            channel.SetMessageHandler<BolaReleaseMessage>(releaseServer.OnMessage);

            this.channel = channel;
            sapi.Event.PlayerJoin += OnPlayerJoin;
        }
        else if (api is ICoreClientAPI capi)
        {
            IClientNetworkChannel channel = capi.Network.RegisterChannel("Bola");
            channel.RegisterMessageType(typeof(BolaConfig));
            channel.RegisterMessageType(typeof(BolaReleaseMessage));
            // Only the client handles BolaConfig packets; the server only handles release packets.
            channel.SetMessageHandler<BolaConfig>(OnConfigReceived);
            this.channel = channel;
        }

        api.World.Logger.Event("Bola started");
    }

    public void OnConfigReceived(BolaConfig config)
    {
        // Replaces the local config with the server's copy, so the server's settings, such as
        // releaseTime, win over the client's own file.
        Config = config;
    }

    public void OnPlayerJoin(IServerPlayer byPlayer)
    {
        (channel as IServerNetworkChannel)?.SendPacket(Config, byPlayer);
    }

    public override void Start(ICoreAPI api)
    {
        // BolaTargets uses the fixed codes "bola.immobilizable" and "bola.immobilizedcommand", so
        // these prefixed registrations only match it while the mod ID is "bola".
        api.RegisterItemClass(Mod.Info.ModID + ".bolaitem", typeof(BolaItem));

        api.RegisterEntity(Mod.Info.ModID + ".thrownbola", typeof(EntityThrownBola));
        api.RegisterEntityBehaviorClass(Mod.Info.ModID + ".immobilizable", typeof(BehaviorImmobilized));
        AiTaskRegistry.Register<AiTaskImmobilized>(Mod.Info.ModID + ".immobilizedcommand");
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        // StartPre has already run at this point, so channel holds the client channel and the cast
        // succeeds.
        BolaReleaseClient release = new(capi, (IClientNetworkChannel)channel, () => Config);
        capi.Gui.RegisterDialog(new HudBolaRelease(capi, release));

        // While the local player is bolaed, block the movement input and stop any
        // movement that was going on at the moment of being caught.
        capi.Input.InWorldAction += (EnumEntityAction action, bool on, ref EnumHandling handled) =>
        {
            // Only presses of movement actions are considered; key releases pass through, so held
            // keys can still be let go.
            if (!on || !IsMovement(action)) return;
            ITreeAttribute bolaAttr = capi.World.Player?.Entity?.WatchedAttributes.GetTreeAttribute("bola");
            if (bolaAttr == null || bolaAttr.GetInt("immobilized") <= 0) return;

            handled = EnumHandling.PreventDefault;
            // Remaining whole seconds, for example duration 8 and accumulated 5.6 give 2.4, which
            // becomes 2; an overrun gives a negative value, which is clamped to 0.
            int timeLeft = Math.Max(0, (int)(bolaAttr.GetFloat("bolaedduration") - bolaAttr.GetFloat("accumulatedtime")));
            capi.TriggerIngameError(this, "bolaed", Lang.Get("bola:code-ingameerror-bolaed-movement", timeLeft));
        };

        // The closure keeps wasBolaed between ticks, so StopAllMovement fires only on the change
        // from free to caught, not on every tick.
        bool wasBolaed = false;
        capi.Event.RegisterGameTickListener(_ =>
        {
            EntityPlayer player = capi.World.Player?.Entity;
            if (player == null) return;
            // A missing "bola" tree makes the comparison null > 0, which is false, so the player
            // counts as free.
            bool bolaed = player.WatchedAttributes.GetTreeAttribute("bola")?.GetInt("immobilized", 0) > 0;
            if (bolaed && !wasBolaed)
            {
                player.Controls.StopAllMovement();
            }
            wasBolaed = bolaed;
        }, 50);
    }

    /// <summary>
    /// Covers vertical and gliding movement as well, so a caught player can't jump, fly or swim
    /// away.
    /// </summary>
    private static bool IsMovement(EnumEntityAction action) => action is
        EnumEntityAction.Forward or
        EnumEntityAction.Backward or
        EnumEntityAction.Left or
        EnumEntityAction.Right or
        EnumEntityAction.Jump or
        EnumEntityAction.Sprint or
        EnumEntityAction.Glide or
        EnumEntityAction.Up or
        EnumEntityAction.Down;

    public override void AssetsFinalize(ICoreAPI api)
    {
        // The stack size and entity behaviors are changed only on the server.
        if (api.Side.IsServer())
        {
            foreach (CollectibleObject collectible in api.World.Collectibles)
            {
                // Matches only the collectible with code "bola:bola" and stops at the first match.
                if (collectible?.Code.Domain == "bola" && collectible.Code.Path == "bola")
                {
                    // A maxStackSize of 0 means unset and gives a stack of 2; any other value, for
                    // example 5, is used as is.
                    if (Config.maxStackSize != 0)
                    {
                        collectible.MaxStackSize = Config.maxStackSize;
                    } else
                    {
                        collectible.MaxStackSize = 2;
                    }
                    break;
                }
            }

            BolaTargets.Apply(api, Config, Mod.Logger);
        }
    }
}
