/*
 * Stand-in for the game itself: loads the assets and the mod, runs one server and a client per
 * joined player in one process on a 20 ms tick, and takes the example's typed commands. Clients
 * mirror the server's entities through their bytes each tick, send their player's controls to the
 * server, and packets cross on the next tick. Not rebuilt: rendering, sound, real networking,
 * world generation and creature movement; sounds, particles, errors and chat are printed.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn;

public class Game {
    /// <summary>A joined player: its client API, its player on the server and the server's state of its item use.</summary>
    public class Client {
        public ICoreClientAPI Api;
        public IServerPlayer Player;
        public long LookedAtId = -1, UseStartMs;
        public bool RightWasDown, Using, PlayerDataReceived;
        public CollectibleObject UsedItem;
        /// <summary>The controls of the client's own player, which its copy of the player's entity uses.</summary>
        public EntityControls Controls = new();
    }

    public const float TickSeconds = 0.02f;
    static readonly string BaseDir = AppContext.BaseDirectory;

    public readonly ICoreServerAPI Server = new() { Side = EnumAppSide.Server };
    public readonly Dictionary<string, Client> Clients = new();
    readonly TextWriter output;
    readonly string dataPath;
    readonly Assembly modAssembly;
    readonly ModInfo modInfo;

    public Game(string dataPath, Assembly modAssembly, TextWriter output) {
        this.dataPath = dataPath;
        this.modAssembly = modAssembly;
        this.output = output;
        modInfo = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(BaseDir, "modinfo.json")));
        foreach (string file in AssetFiles("lang", "en.json"))
            foreach (var (key, value) in JObject.Parse(File.ReadAllText(file)))
                Lang.Entries[$"{Domain(file)}:{key}"] = (string)value;

        var world = new IServerWorldAccessor();
        Server.EntityTagRegistry = new EntityTagRegistry();
        Server.Event = new IServerEventAPI(world);
        Setup(Server, world, "server", Path.Combine(dataPath, "server"));
        foreach (string file in AssetFiles("entities", "*.json")) world.EntityTypes.Add(ReadEntityType(Domain(file), JObject.Parse(File.ReadAllText(file))));
        Start(Server);
    }

    static IEnumerable<string> AssetFiles(string folder, string pattern) =>
        Directory.GetDirectories(Path.Combine(BaseDir, "assets")).Select(d => Path.Combine(d, folder))
            .Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, pattern, SearchOption.AllDirectories)).Order();

    static string Domain(string assetFile) => Path.GetRelativePath(Path.Combine(BaseDir, "assets"), assetFile).Split(Path.DirectorySeparatorChar)[0];

    EntityProperties ReadEntityType(string domain, JObject json) {
        float Float(string key, float def) => (float?)json[key] ?? def;
        string[] tags = json["tags"]?.ToObject<string[]>() ?? [];
        return new EntityProperties {
            Code = new AssetLocation(domain + ":" + json["code"]),
            Class = (string)json["class"] ?? "EntityAgent",
            Habitat = Enum.Parse<EnumHabitat>((string)json["habitat"] ?? "Land", true),
            Weight = Float("weight", 0), KnockbackResistance = Float("knockbackResistance", 0), EyeHeight = Float("eyeHeight", 0),
            HitboxSize = new Vec3f((float?)json["hitboxSize"]?["x"] ?? 0.5f, (float?)json["hitboxSize"]?["y"] ?? 0.5f, 0),
            Tags = Server.EntityTagRegistry.Register(tags),
            Attributes = new JsonObject(json["attributes"]),
            Client = Sided(json["client"]), Server = Sided(json["server"]),
        };
    }

    static EntitySidedProperties Sided(JToken json) => json == null ? null : new EntitySidedProperties {
        BehaviorsAsJsonObj = json["behaviors"]?.Select(b => new JsonObject(b)).ToArray(),
        Animations = json["animations"]?.ToObject<AnimationMetaData[]>() ?? [],
        LoadedShapeForEntity = json["shape"]?["base"] is { } shape ? LoadShape(new AssetLocation((string)shape)) : null,
    };

    static Shape LoadShape(AssetLocation code) {
        var shape = new Shape();
        var json = JObject.Parse(File.ReadAllText(Path.Combine(BaseDir, "assets", code.Domain, "shapes", code.Path + ".json")));
        foreach (var animation in json["animations"] ?? new JArray()) shape.AnimationsByCrc32[AnimationMetaData.GetCrc32((string)animation["code"])] = (string)animation["code"];
        return shape;
    }

    void Setup(ICoreAPI api, IWorldAccessor world, string name, string path) {
        api.World = world;
        api.DataPath = path;
        world.Api = api;
        world.Name = name;
        world.Out = output;
        world.Logger = new ILogger(output, name);
        api.RegisterItemClass("Item", typeof(Item));
        foreach (var type in new[] { typeof(Entity), typeof(EntityAgent), typeof(EntityPlayer) }) api.RegisterEntity(type.Name, type);
        api.RegisterEntityBehaviorClass("health", typeof(EntityBehaviorHealth));
        api.RegisterEntityBehaviorClass("passivephysics", typeof(EntityBehaviorPassivePhysics));
        api.RegisterEntityBehaviorClass("taskai", typeof(EntityBehaviorTaskAI));
        api.RegisterEntityBehaviorClass("rideable", typeof(EntityBehaviorRideable));
        api.RegisterEntityBehaviorClass("ropetieable", typeof(EntityBehaviorRopeTieable));
        api.RegisterEntityBehaviorClass("aimingaccuracy", typeof(EntityBehaviorAimingAccuracy));
        AiTaskRegistry.Register<AiTaskIdle>("idle");
    }

    /// <summary>Starts the mod on a side, makes the items from their types, finalizes the assets and loads the items.</summary>
    void Start(ICoreAPI api) {
        api.ModLoader.StartMod(api, modAssembly, modInfo);
        foreach (string file in AssetFiles("itemtypes", "*.json")) {
            var json = JObject.Parse(File.ReadAllText(file));
            var item = (Item)Activator.CreateInstance(api.ClassRegistry.ItemClasses[(string)json["class"] ?? "Item"]);
            item.Code = new AssetLocation(Domain(file) + ":" + json["code"]);
            item.MaxStackSize = (int?)json["maxstacksize"] ?? 64;
            item.Attributes = new JsonObject(json["attributes"]);
            api.World.Collectibles.Add(item);
        }
        foreach (var system in api.ModLoader.Systems) system.AssetsFinalize(api);
        foreach (var collectible in api.World.Collectibles) collectible.OnLoaded(api);
    }

    public void Join(string name, double x = 0, double y = 0, double z = 0) {
        var player = new IServerPlayer { PlayerUID = name, PlayerName = name };
        var client = new Client { Api = new ICoreClientAPI { Side = EnumAppSide.Client, EntityTagRegistry = Server.EntityTagRegistry }, Player = player };
        var world = new IClientWorldAccessor { Player = new IClientPlayer { PlayerUID = name, PlayerName = name, InventoryManager = player.InventoryManager } };
        client.Api.Event = new IEventAPI(world);
        Setup(client.Api, world, name, Path.Combine(dataPath, name));
        world.EntityTypes = Server.World.EntityTypes;
        Start(client.Api);
        Clients[name] = client;

        var entity = (EntityPlayer)Server.ClassRegistry.CreateEntity(Server.World.GetEntityType(new AssetLocation("game:player")));
        entity.WatchedAttributes.SetString("playerUID", name);
        entity.Player = player;
        entity.Pos.SetPosWithDimension(new Vec3d(x, y, z));
        player.Entity = entity;
        Server.World.AllOnlinePlayers.Add(player);
        Server.World.SpawnEntity(entity);
        Server.Event.TriggerPlayerJoin(player);
    }

    public void Leave(string name) {
        var client = Clients[name];
        Clients.Remove(name);
        Server.Event.TriggerPlayerDisconnect(client.Player);
        Server.World.AllOnlinePlayers.Remove(client.Player);
        client.Player.Entity.TryUnmount();
        Despawn(Server.World, client.Player.Entity, EnumDespawnReason.Disconnect);
    }

    static void Despawn(IWorldAccessor world, Entity entity, EnumDespawnReason reason) {
        foreach (var behavior in entity.Behaviors) behavior.OnEntityDespawn(new EntityDespawnData { Reason = reason });
        world.LoadedEntities.Remove(entity.EntityId);
        entity.Despawned = true;
        if (world is IServerWorldAccessor) world.Event($"{entity} despawns ({reason})");
    }

    public void Tick(double seconds) {
        // Runs whole fixed 20 ms steps, and Math.Round uses banker's rounding, so "tick 0.05"
        // rounds 2.5 down to 2 steps; the game runs on real elapsed time instead.
        for (int i = (int)Math.Round(seconds / TickSeconds); i > 0; i--) TickOnce();
    }

    void TickOnce() {
        var world = Server.World;
        foreach (var client in Clients.Values) {
            var packets = client.Api.Network.ToServer.ToArray();
            client.Api.Network.ToServer.Clear();
            foreach (var (channel, index, data) in packets) Server.Network.Channels[channel].Receive(index, data, client.Player);
            client.Player.Entity.Controls.CopyFrom(client.Controls);
            // The server takes the entity named by the look command as the selection, rather than
            // casting a ray along the player's view as the game does.
            client.Player.CurrentEntitySelection = Selection(client.Player.Entity, world.GetEntityById(client.LookedAtId));
            UpdateItemUse(client);
        }
        world.TickScheduler(TickSeconds);
        foreach (var entity in world.LoadedEntities.Values.ToArray()) {
            entity.FeetInLiquid = world.WaterCells.Contains(((int)Math.Floor(entity.Pos.X), (int)Math.Floor(entity.Pos.Y), (int)Math.Floor(entity.Pos.Z)));
            if (!entity.Despawned) entity.OnGameTick(TickSeconds);
        }
        foreach (var dead in world.LoadedEntities.Values.Where(e => !e.Alive).ToArray()) Despawn(world, dead, EnumDespawnReason.Death);
        var snapshot = world.LoadedEntities.Values.Select(entity => {
            var stream = new MemoryStream();
            // Every loaded entity is written in full for every client on every tick, whereas the
            // game sends only the entities within each player's tracking range.
            entity.ToBytes(new BinaryWriter(stream), true);
            return (entity, stream.ToArray());
        }).ToArray();
        foreach (var client in Clients.Values) TickClient(client, snapshot);
    }

    static Vec3d Eye(Entity entity) => entity.Pos.XYZ.Add(0, entity.LocalEyePos.Y, 0);

    float SecondsUsed(Client client) => (Server.World.ElapsedMilliseconds - client.UseStartMs) / 1000f;

    /// <summary>The looked-at entity while some part of it is within the player's picking range of its eyes.</summary>
    static EntitySelection Selection(EntityPlayer player, Entity target) {
        if (player == null || target == null || !target.Alive) return null;
        Vec3d eye = Eye(player);
        double distance = target.SelectionBox.ToDouble().Translate(target.Pos.X, target.Pos.Y, target.Pos.Z).ShortestDistanceFrom(eye.X, eye.Y, eye.Z);
        return distance <= player.Player.WorldData.PickingRange ? new EntitySelection { Entity = target, HitPosition = target.Pos.XYZ } : null;
    }

    /// <summary>Right mouse down starts the active item's use, or interacts with the selected entity when the item doesn't take it.</summary>
    void UpdateItemUse(Client client) {
        EntityPlayer agent = client.Player.Entity;
        ItemSlot slot = client.Player.InventoryManager.ActiveHotbarSlot;
        EntitySelection selection = client.Player.CurrentEntitySelection;
        bool down = agent.Controls.RightMouseDown;
        float seconds = SecondsUsed(client);
        if (down && !client.RightWasDown) {
            var handling = EnumHandHandling.NotHandled;
            // Item use runs here only on the server's item, with no block selection and firstEvent
            // always true; in the game the client starts the use on its own item too and passes
            // the block being looked at.
            slot.Itemstack?.Collectible.OnHeldInteractStart(slot, agent, null, selection, true, ref handling);
            if (handling == EnumHandHandling.PreventDefault) {
                client.Using = true;
                client.UsedItem = slot.Itemstack.Collectible;
                client.UseStartMs = Server.World.ElapsedMilliseconds;
            }
            else selection?.Entity.OnInteract(agent, slot, selection.HitPosition, EnumInteractMode.Interact);
        }
        else if (client.Using && down && !client.UsedItem.OnHeldInteractStep(seconds, slot, agent, null, selection)) {
            client.Using = false;
            client.UsedItem.OnHeldInteractStop(seconds, slot, agent, null, selection);
        }
        else if (client.Using && !down) {
            client.Using = false;
            if (client.UsedItem.OnHeldInteractCancel(seconds, slot, agent, null, selection, EnumItemUseCancelReason.ReleasedMouse))
                client.UsedItem.OnHeldInteractStop(seconds, slot, agent, null, selection);
        }
        client.RightWasDown = down;
    }

    /// <summary>Delivers the server's packets, mirrors the server's entities from this tick's bytes of them, then runs the client's tick.</summary>
    void TickClient(Client client, (Entity Entity, byte[] Bytes)[] snapshot) {
        var capi = client.Api;
        var world = capi.World;
        var packets = client.Player.ToClient.ToArray();
        client.Player.ToClient.Clear();
        foreach (var (channel, index, data) in packets) capi.Network.Channels[channel].Receive(index, data);

        foreach (var (entity, bytes) in snapshot) {
            var reader = new BinaryReader(new MemoryStream(bytes));
            if (world.LoadedEntities.TryGetValue(entity.EntityId, out Entity copy)) {
                copy.FromBytes(reader, true);
                continue;
            }
            EntityProperties type = world.GetEntityType(entity.Code);
            copy = capi.ClassRegistry.CreateEntity(type);
            copy.World = world;
            copy.Api = capi;
            copy.FromBytes(reader, true);
            if (copy is EntityPlayer player && player.PlayerUID == world.Player.PlayerUID) {
                player.Player = world.Player;
                player.Controls = client.Controls;
                world.Player.Entity = player;
            }
            copy.Initialize(type, capi, 0);
            world.LoadedEntities[copy.EntityId] = copy;
        }
        // A client drops any copy the server no longer has with the reason Removed, even when the
        // server despawned it for Death or Disconnect.
        foreach (var gone in world.LoadedEntities.Values.Where(e => Server.World.GetEntityById(e.EntityId) == null).ToArray()) Despawn(world, gone, EnumDespawnReason.Removed);
        world.Player.CurrentEntitySelection = Selection(world.Player.Entity, world.GetEntityById(client.LookedAtId));

        if (!client.PlayerDataReceived && world.Player.Entity != null) {
            client.PlayerDataReceived = true;
            foreach (var dialog in capi.Gui.Dialogs) dialog.OnOwnPlayerDataReceived();
        }
        world.TickScheduler(TickSeconds);
        foreach (var entity in world.LoadedEntities.Values.ToArray()) entity.OnGameTick(TickSeconds);
    }

    /// <summary>Puts the stacks into the player's hotbar, onto stacks of the same item first, each up to its stack size.</summary>
    public void Give(string name, string code, int quantity) {
        Item item = Server.World.GetItem(new AssetLocation(code)) ?? throw new ArgumentException("no item " + code);
        var slots = Clients[name].Player.InventoryManager.Hotbar;
        foreach (var slot in slots.Where(s => s.Itemstack?.Collectible == item).Concat(slots.Where(s => s.Empty))) {
            slot.Itemstack ??= new ItemStack(item, 0);
            int moved = Math.Min(quantity, item.MaxStackSize - slot.Itemstack.StackSize);
            slot.Itemstack.StackSize += moved;
            if ((quantity -= moved) == 0) break;
        }
    }

    /// <summary>Changing the active slot cancels a running use.</summary>
    public void Select(string name, int slotNumber) {
        var client = Clients[name];
        var inventory = client.Player.InventoryManager;
        if (client.Using) {
            client.Using = false;
            client.UsedItem.OnHeldInteractCancel(SecondsUsed(client), inventory.ActiveHotbarSlot,
                client.Player.Entity, null, client.Player.CurrentEntitySelection, EnumItemUseCancelReason.ChangeSlot);
        }
        inventory.ActiveHotbarSlotNumber = slotNumber;
    }

    /// <summary>Turns the player's eyes toward the middle of the entity and selects it.</summary>
    public void Look(string name, long id) {
        var client = Clients[name];
        Entity target = Server.World.GetEntityById(id) ?? throw new ArgumentException("no entity " + id);
        EntityPos pos = client.Player.Entity.Pos;
        Vec3d to = target.Pos.XYZ.Add(0, target.SelectionBox.Y2 / 2, 0) - Eye(client.Player.Entity);
        pos.Yaw = (float)Math.Atan2(to.X, to.Z);
        pos.Pitch = (float)Math.Atan2(to.Y, Math.Sqrt(to.X * to.X + to.Z * to.Z));
        client.LookedAtId = id;
    }

    /// <summary>A key press or release as the client's input handlers let it through to its player's controls.</summary>
    public void Key(string name, EnumEntityAction action, bool on) {
        var client = Clients[name];
        if (client.Api.Input.TriggerInWorldAction(action, on)) client.Controls[action] = on;
    }

    public void Mouse(string name, bool left, bool down) {
        var input = Clients[name].Api.Input.InWorldMouseButton;
        if (left) input.Left = down; else input.Right = down;
        Key(name, left ? EnumEntityAction.LeftMouseDown : EnumEntityAction.RightMouseDown, down);
    }

    public string Show(long id, string name = null) {
        if (name != null) {
            Entity copy = Clients[name].Api.World.GetEntityById(id);
            return copy == null ? $"{name} sees no entity {id}" : $"{copy} on {name}: {copy.GetInfoText().Trim()}";
        }
        Entity e = Server.World.GetEntityById(id);
        if (e == null) return $"no entity {id}";
        var text = new StringBuilder($"{e} at {e.Pos.XYZ} walkspeed {e.Stats.GetBlended("walkspeed"):0.##} knockback {e.Properties.KnockbackResistance:0.##}");
        text.Append($" animations [{string.Join(" ", e.AnimManager.Running)}]");
        if (e is EntityAgent agent) text.Append($" controls [{agent.Controls}] mounted on {agent.MountedOn?.MountSupplier.OnEntity.ToString() ?? "nothing"}");
        if (e.GetBehavior<EntityBehaviorRopeTieable>() is { } rope) text.Append($" tied {rope.ClothIds.value.Length > 0}");
        return text.Append($" watched {e.WatchedAttributes} attributes {e.Attributes}").ToString();
    }

    public string Inventory(string name) {
        var inventory = Clients[name].Player.InventoryManager;
        var text = new StringBuilder();
        for (int i = 0; i < inventory.Hotbar.Length; i++) {
            if (!inventory.Hotbar[i].Empty || i == inventory.ActiveHotbarSlotNumber)
                text.AppendLine($"{(i == inventory.ActiveHotbarSlotNumber ? "*" : " ")}{i}: {inventory.Hotbar[i].Itemstack?.ToString() ?? "empty"}");
        }
        ItemSlot active = inventory.ActiveHotbarSlot;
        if (active.Empty) return text.ToString();
        active.Itemstack.Collectible.GetHeldItemInfo(active, text, Server.World, false);
        foreach (var help in active.Itemstack.Collectible.GetHeldInteractionHelp(active)) text.AppendLine($"{help.MouseButton} mouse: {Lang.Get(help.ActionLangCode)}");
        return text.ToString();
    }

    /// <summary>Writes the player's HUD ring as last drawn; the share of its drawn pixels where the fill colour outweighs the backing tells the progress.</summary>
    public (bool Open, int Drawn, double Filled) Hud(string name, string file = null) {
        var dialog = Clients[name].Api.Gui.Dialogs.FirstOrDefault();
        var surface = dialog?.SingleComposer?.Elements.Values.OfType<GuiElementCustomDraw>().FirstOrDefault()?.Surface;
        if (surface == null) return (false, 0, 0);
        if (file != null) surface.WriteToPng(file);
        byte[] data = surface.Data;
        int drawn = 0, bright = 0;
        for (int i = 0; i < data.Length; i += 4) {
            if (data[i + 3] == 0) continue;
            drawn++;
            if (data[i + 2] * 2 > data[i + 3]) bright++;
        }
        return (dialog.IsOpened(), drawn, drawn == 0 ? 0 : (double)bright / drawn);
    }

    /// <summary>Runs one line of the example's commands and prints what it shows.</summary>
    public void Execute(string line) {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        double D(int i) => double.Parse(a[i], CultureInfo.InvariantCulture);
        (int, int, int) Cell() => ((int)D(1), (int)D(2), (int)D(3));
        try {
            switch (a[0]) {
                case "join": if (a.Length > 4) Join(a[1], D(2), D(3), D(4)); else Join(a[1]); break;
                case "leave": Leave(a[1]); break;
                case "spawn":
                    Entity entity = Server.ClassRegistry.CreateEntity(Server.World.GetEntityType(new AssetLocation(a[1])) ?? throw new ArgumentException("no entity type " + a[1]));
                    entity.Pos.SetPosWithDimension(new Vec3d(D(2), D(3), D(4)));
                    Server.World.SpawnEntity(entity);
                    break;
                case "give": Give(a[1], a[2], int.Parse(a[3])); break;
                case "select": Select(a[1], int.Parse(a[2])); break;
                case "look": Look(a[1], long.Parse(a[2])); break;
                case "key": Key(a[1], Enum.Parse<EnumEntityAction>(a[2], true), a[3] == "on"); break;
                case "mouse": Mouse(a[1], a[2] == "left", a[3] == "down"); break;
                case "block": Server.World.SolidCells.Add(Cell()); break;
                case "water": Server.World.WaterCells.Add(Cell()); break;
                case "tick": Tick(D(1)); break;
                case "show": output.WriteLine(Show(long.Parse(a[1]), a.Length > 2 ? a[2] : null)); break;
                case "inv": output.Write(Inventory(a[1])); break;
                case "hud":
                    var (open, drawn, filled) = Hud(a[1], a[2]);
                    output.WriteLine($"hud of {a[1]}: {(open ? "open" : "closed")}, {drawn} pixels drawn, {filled:P0} of them filled");
                    break;
                default: output.WriteLine("unknown command: " + a[0]); break;
            }
        }
        catch (Exception e) when (e is ArgumentException or KeyNotFoundException or IndexOutOfRangeException or FormatException) {
            output.WriteLine($"cannot {line}: {e.Message}");
        }
    }
}
