/*
 * Stand-in for the game's server API: the server side's core API, world, players, events and
 * network channels. Packets wait in the player's queue until the next tick delivers them.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

public class IServerNetworkChannel(string name) : INetworkChannel {
    public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }

    public void SendPacket<T>(T message, params IServerPlayer[] players) {
        var (index, data) = Pack(message);
        // Only appends the packed message to each given player's ToClient queue, where the game
        // sends it over the network.
        foreach (var player in players) player.ToClient.Add((name, index, data));
    }
}

public class IServerNetworkAPI {
    public readonly Dictionary<string, IServerNetworkChannel> Channels = new();
    public IServerNetworkChannel RegisterChannel(string name) => Channels[name] = new IServerNetworkChannel(name);
}

public class IEventAPI(IWorldAccessor world) {
    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) => world.RegisterGameTickListener(onGameTick, millisecondInterval);
}

public class IServerEventAPI(IWorldAccessor world) : IEventAPI(world) {
    public event Action<IServerPlayer> PlayerJoin, PlayerDisconnect;
    public void TriggerPlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);
    public void TriggerPlayerDisconnect(IServerPlayer player) => PlayerDisconnect?.Invoke(player);
}

public class IServerPlayer : IPlayer {
    public readonly List<(string Channel, int Index, byte[] Data)> ToClient = new();

    /// <summary>
    /// Hands the error to the world's Event method as a text line, where the game shows it on the
    /// player's client.
    /// </summary>
    public void SendIngameError(string code, string message = null) => Entity.World.Event($"{PlayerUID} error {code}: {message}");
    public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => Entity.World.Event($"{PlayerUID} chat group {groupId}: {message}");
}

/// <summary>The server's world: its players and its terrain, solid cells and water cells, with solid ground below y = 0.</summary>
public class IServerWorldAccessor : IWorldAccessor {
    public readonly List<IServerPlayer> AllOnlinePlayers = new();
    public readonly HashSet<(int, int, int)> SolidCells = new(), WaterCells = new();

    public override IPlayer PlayerByUid(string uid) => AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == uid);

    public bool IsSolid(int x, int y, int z) => y < 0 || SolidCells.Contains((x, y, z));
}

public class ICoreServerAPI : ICoreAPI {
    public IServerNetworkAPI Network = new();
    public IServerEventAPI Event;
    public new IServerWorldAccessor World => (IServerWorldAccessor)base.World;
}
