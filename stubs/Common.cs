/*
 * Stand-in for the game's common API: asset codes, mods and their loader, the core API of either
 * side, class registries, items, stacks and slots, players, agents and their controls, AI task
 * base, network channel base and the world with its clock, tick listeners and callbacks. Types the
 * game declares as interfaces are plain classes here where only the stand-in implements them.
 */
using System.Text;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

/// <summary>
/// Runs the common API as plain in-memory state that prints what happens. Sounds, particles, drops,
/// unmounts and spawns become lines through IWorldAccessor.Event. Time only moves when
/// TickScheduler is called with a step, which then fires the due tick listeners and one-shot
/// callbacks.
/// </summary>
public class AssetLocation {
    public string Domain, Path;
    public AssetLocation(string code) {
        int colon = code.IndexOf(':');
        Domain = colon < 0 ? "game" : code[..colon];
        Path = code[(colon + 1)..];
    }
    public override string ToString() => Domain + ":" + Path;
    public override bool Equals(object obj) => obj is AssetLocation other && other.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
}

public enum EnumAppSide { Server = 1, Client = 2 }
public static class EnumAppSideExtensions {
    public static bool IsServer(this EnumAppSide side) => side == EnumAppSide.Server;
}

public enum EnumHandHandling { NotHandled, Handled, PreventDefault }
public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
public enum EnumInteractMode { Attack, Interact }
public enum EnumItemUseCancelReason { ReleasedMouse, ChangeSlot, Death }
public enum EnumChatType { Notification }
public enum EnumDamageSource { Entity, Player, Unknown }
public enum EnumDamageType { Injury, BluntAttack }
public enum EnumEntityAction { Forward, Backward, Left, Right, Jump, Sneak, Sprint, Glide, Up, Down, LeftMouseDown, RightMouseDown }

public class DamageSource {
    public EnumDamageSource Source;
    public EnumDamageType Type;
    public Entity SourceEntity, CauseEntity;
    public int DamageTier;
    public float YDirKnockbackDiv = 1;
}

public class EntitySelection { public Entity Entity; public Vec3d HitPosition; }
public class BlockSelection { }

/// <summary>Writes "[side] level: message" lines.</summary>
public class ILogger(TextWriter output, string side) {
    void Log(string level, string format, object[] args) => output.WriteLine($"[{side}] {level}: " + string.Format(format, args));
    public void Event(string format, params object[] args) => Log("Event", format, args);
    public void Notification(string format, params object[] args) => Log("Notification", format, args);
    public void Debug(string format, params object[] args) => Log("Debug", format, args);
}

public class ModInfo { public string ModID, Name, Version; }
public class Mod { public ModInfo Info; public ILogger Logger; }

public abstract class ModSystem {
    public Mod Mod;
    public virtual void StartPre(ICoreAPI api) { }
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
}

/// <summary>Makes one instance of each ModSystem class of the mod's assembly and starts them in the game's order.</summary>
public class IModLoader {
    public readonly List<ModSystem> Systems = new();
    public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Starts every concrete ModSystem of the assembly on whichever side this API is, in the order
    /// the assembly lists the types. The game also asks each system's ShouldLoad for the side and
    /// sorts the systems by ExecuteOrder. This loader never calls AssetsFinalize.
    /// </summary>
    public void StartMod(ICoreAPI api, System.Reflection.Assembly assembly, ModInfo info) {
        foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract)) {
            var system = (ModSystem)Activator.CreateInstance(type);
            system.Mod = new Mod { Info = info, Logger = api.World.Logger };
            Systems.Add(system);
        }
        foreach (var system in Systems) system.StartPre(api);
        foreach (var system in Systems) system.Start(api);
        foreach (var system in Systems) {
            if (api is ICoreServerAPI sapi) system.StartServerSide(sapi);
            if (api is ICoreClientAPI capi) system.StartClientSide(capi);
        }
    }
}

public class ClassRegistry {
    public readonly Dictionary<string, Type> ItemClasses = new(), EntityClasses = new(), BehaviorClasses = new();

    public Entity CreateEntity(EntityProperties type) {
        var entity = (Entity)Activator.CreateInstance(EntityClasses[type.Class]);
        entity.Properties = type;
        return entity;
    }
}

/// <summary>The API that a side hands to the mod; ModConfig files are JSON in the side's data folder.</summary>
public abstract class ICoreAPI {
    public EnumAppSide Side;
    public IWorldAccessor World;
    public IModLoader ModLoader = new();
    public ClassRegistry ClassRegistry = new();
    public EntityTagRegistry EntityTagRegistry;
    public string DataPath;

    string ConfigPath(string filename) => System.IO.Path.Combine(DataPath, "ModConfig", filename);

    public T LoadModConfig<T>(string filename) {
        string path = ConfigPath(filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T config, string filename) {
        Directory.CreateDirectory(System.IO.Path.Combine(DataPath, "ModConfig"));
        File.WriteAllText(ConfigPath(filename), JsonConvert.SerializeObject(config, Formatting.Indented));
    }

    public void RegisterItemClass(string className, Type type) => ClassRegistry.ItemClasses[className] = type;
    public void RegisterEntity(string className, Type type) => ClassRegistry.EntityClasses[className] = type;
    public void RegisterEntityBehaviorClass(string code, Type type) => ClassRegistry.BehaviorClasses[code] = type;
}

public class CollectibleObject {
    public AssetLocation Code;
    public int MaxStackSize = 64;
    public JsonObject Attributes = new(null);

    public virtual void OnLoaded(ICoreAPI api) { }
    public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity) => "interactstatic";
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => false;
    public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
    public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => [];

    /// <summary>Fills an emptied slot from another slot of the player's hotbar whose stack matches.</summary>
    public void RefillSlotIfEmpty(ItemSlot slot, EntityAgent byEntity, Func<ItemStack, bool> matcher) {
        if (!slot.Empty || byEntity is not EntityPlayer { Player: { } player }) return;
        ItemSlot source = player.InventoryManager.Hotbar.FirstOrDefault(s => s != slot && !s.Empty && matcher(s.Itemstack));
        if (source == null) return;
        slot.Itemstack = source.Itemstack;
        source.Itemstack = null;
    }
}

public class Item : CollectibleObject { }

public class ItemStack {
    public CollectibleObject Collectible;
    public AssetLocation Code;
    public int StackSize;

    public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; Code = collectible.Code; StackSize = stackSize; }
    public ItemStack(BinaryReader reader) { Code = new AssetLocation(reader.ReadString()); StackSize = reader.ReadInt32(); }
    public ItemStack(BinaryReader reader, IWorldAccessor world) : this(reader) => ResolveBlockOrItem(world);

    public bool ResolveBlockOrItem(IWorldAccessor world) => (Collectible = world.GetItem(Code)) != null;
    public void ToBytes(BinaryWriter writer) { writer.Write(Code.ToString()); writer.Write(StackSize); }
    public override string ToString() => $"{StackSize}x {Code}";
}

public class ItemSlot {
    public ItemStack Itemstack;
    public bool Empty => Itemstack == null;

    public ItemStack TakeOut(int quantity) {
        if (Empty) return null;
        var taken = new ItemStack(Itemstack.Collectible, Math.Min(quantity, Itemstack.StackSize));
        if ((Itemstack.StackSize -= taken.StackSize) <= 0) Itemstack = null;
        return taken;
    }
    /// <summary>
    /// Empty here; in the game it tells the slot's inventory that the slot changed, so that it gets
    /// synced.
    /// </summary>
    public void MarkDirty() { }
}

public class IPlayerInventoryManager {
    public ItemSlot[] Hotbar = Enumerable.Range(0, 10).Select(_ => new ItemSlot()).ToArray();
    public int ActiveHotbarSlotNumber;
    public ItemSlot ActiveHotbarSlot => Hotbar[ActiveHotbarSlotNumber];
}

public class IWorldPlayerData { public float PickingRange = 4.5f; }

public class IPlayer {
    public string PlayerUID, PlayerName;
    public EntityPlayer Entity;
    public IPlayerInventoryManager InventoryManager = new();
    public IWorldPlayerData WorldData = new();
    public EntitySelection CurrentEntitySelection;
}

public class EntityControls {
    readonly bool[] flags = new bool[Enum.GetValues<EnumEntityAction>().Length];
    public bool this[EnumEntityAction action] { get => flags[(int)action]; set => flags[(int)action] = value; }
    public bool Sneak => this[EnumEntityAction.Sneak];
    public bool LeftMouseDown => this[EnumEntityAction.LeftMouseDown];
    public bool RightMouseDown => this[EnumEntityAction.RightMouseDown];
    public void StopAllMovement() => Array.Clear(flags, 0, (int)EnumEntityAction.LeftMouseDown);
    public void CopyFrom(EntityControls other) => other.flags.CopyTo(flags, 0);
    public override string ToString() => string.Join(" ", Enum.GetValues<EnumEntityAction>().Where(a => this[a]));
}

public interface IMountable { Entity OnEntity { get; } }
public interface IMountableSeat { Entity Passenger { get; set; } IMountable MountSupplier { get; } }

public class EntityAgent : Entity {
    public EntityControls Controls = new();
    public IMountableSeat MountedOn;
    public virtual ItemSlot RightHandItemSlot => null;

    public bool TryUnmount() {
        if (MountedOn == null) return false;
        World.Event($"{this} gets off {MountedOn.MountSupplier.OnEntity}");
        MountedOn.Passenger = null;
        MountedOn = null;
        return true;
    }
}

public class EntityPlayer : EntityAgent {
    public IPlayer Player;
    public string PlayerUID => WatchedAttributes.GetString("playerUID");
    public override ItemSlot RightHandItemSlot => Player?.InventoryManager.ActiveHotbarSlot;
    public override string ToString() => PlayerUID;
}

public class Shape { public Dictionary<uint, string> AnimationsByCrc32 = new(); }

public class AnimationMetaData {
    public string Code, Animation;
    /// <summary>
    /// Returns itself unchanged; the game's Init also fills in derived fields such as the code's
    /// CRC.
    /// </summary>
    public AnimationMetaData Init() => this;

    public static uint GetCrc32(string text) {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in Encoding.UTF8.GetBytes(text.ToLowerInvariant())) {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        return ~crc;
    }
}

/// <summary>A task of the taskai behavior; it plays animMeta while it runs.</summary>
public abstract class AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) {
    protected EntityAgent entity = entity;
    protected AnimationMetaData animMeta = taskConfig["animation"].AsString() is { } code ? new() { Code = code, Animation = code } : null;
    public float Priority = taskConfig["priority"].AsFloat(), PriorityForCancel = taskConfig["priorityForCancel"].AsFloat(taskConfig["priority"].AsFloat());

    public abstract bool ShouldExecute();
    public virtual void StartExecute() { if (animMeta != null) entity.AnimManager.StartAnimation(animMeta); }
    public virtual bool ContinueExecute(float dt) => true;
    public virtual void FinishExecute(bool cancelled) { if (animMeta != null) entity.AnimManager.StopAnimation(animMeta.Code); }
}

/// <summary>A named channel; message types are known by their registration index and sent as protobuf.</summary>
public abstract class INetworkChannel {
    protected readonly List<Type> types = new();
    protected readonly Dictionary<Type, Delegate> handlers = new();

    public INetworkChannel RegisterMessageType(Type type) { types.Add(type); return this; }

    protected (int, byte[]) Pack<T>(T message) {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        return (types.IndexOf(typeof(T)), stream.ToArray());
    }

    /// <summary>Decodes a packet by its type index and hands it to that type's handler, with the sender first where there is one.</summary>
    public void Receive(int index, byte[] data, params object[] sender) {
        object message = Serializer.NonGeneric.Deserialize(types[index], new MemoryStream(data));
        handlers.GetValueOrDefault(types[index])?.DynamicInvoke([.. sender, message]);
    }
}

/// <summary>A side's world: its entities, clock, random source, tick listeners and callbacks, and printed events.</summary>
public abstract class IWorldAccessor {
    public ICoreAPI Api;
    public ILogger Logger;
    public TextWriter Out;
    public string Name;
    public long ElapsedMilliseconds;
    /// <summary>
    /// Seeded with 1, so every run draws the same numbers; the game's world random is not fixed
    /// this way.
    /// </summary>
    public Random Rand = new(1);
    public List<CollectibleObject> Collectibles = new();
    public List<EntityProperties> EntityTypes = new();
    public readonly SortedDictionary<long, Entity> LoadedEntities = new();
    readonly List<(Action<float> Action, int Interval, long[] Last)> listeners = new();
    readonly List<(long At, Action<float> Action)> callbacks = new();

    public ClassRegistry ClassRegistry => Api.ClassRegistry;
    public abstract IPlayer PlayerByUid(string uid);

    public void Event(string text) => Out.WriteLine($"[{Name}] {text}");

    public EntityProperties GetEntityType(AssetLocation code) => EntityTypes.FirstOrDefault(t => t.Code.Equals(code));
    public Item GetItem(AssetLocation code) => Collectibles.OfType<Item>().FirstOrDefault(c => c.Code.Equals(code));
    public Entity GetEntityById(long id) => LoadedEntities.GetValueOrDefault(id);
    long lastEntityId;

    public void SpawnEntity(Entity entity) {
        entity.EntityId = ++lastEntityId;
        entity.Initialize(entity.Properties, Api, 0);
        LoadedEntities[entity.EntityId] = entity;
        Event($"spawns {entity} at {entity.Pos.XYZ}");
    }

    public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches) =>
        LoadedEntities.Values.Where(e => e.Alive && Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && matches(e))
            .MinBy(e => e.Pos.SquareDistanceTo(position.X, position.Y, position.Z));

    public long RegisterGameTickListener(Action<float> onTick, int millisecondInterval) {
        listeners.Add((onTick, millisecondInterval, [ElapsedMilliseconds]));
        return listeners.Count;
    }

    public long RegisterCallback(Action<float> onDelayed, int millisecondDelay) {
        callbacks.Add((ElapsedMilliseconds + millisecondDelay, onDelayed));
        return callbacks.Count;
    }

    /// <summary>Advances the clock and runs the listeners and callbacks that are due.</summary>
    public void TickScheduler(float dt) {
        ElapsedMilliseconds += (long)Math.Round(dt * 1000);
        foreach (var (action, interval, last) in listeners.ToArray()) {
            if (ElapsedMilliseconds - last[0] < interval) continue;
            action((ElapsedMilliseconds - last[0]) / 1000f);
            last[0] = ElapsedMilliseconds;
        }
        foreach (var due in callbacks.Where(c => c.At <= ElapsedMilliseconds).ToArray()) {
            callbacks.Remove(due);
            due.Action(dt);
        }
    }

    /// <summary>
    /// These four only print an event line; the game plays the sound, shows the particles and
    /// spawns a dropped item entity.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
        Event($"sound {location} at {atEntity} (volume {volume:0.##})");
    public void PlaySoundFor(AssetLocation location, IPlayer forPlayer, bool randomizePitch = true, float range = 32, float volume = 1) =>
        Event($"sound {location} for {forPlayer.PlayerUID}");
    public void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) =>
        Event($"{quantity} particles of {item?.Code} at {pos}");
    public void SpawnItemEntity(ItemStack itemstack, Vec3d position) => Event($"drops {itemstack} at {position}");
}
