/*
 * Stand-in for the game's entities: types, positions, behaviors, stats and the base Entity with
 * damage through its behaviors, death, interaction, info text, animations and its bytes for the
 * clients' copies.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

/// <summary>
/// Keeps entity state as plain fields and lists. Behaviors are built at Initialize from the side's
/// behavior configs whose codes are registered. Damage, death and animations change only fields and
/// print event lines.
/// </summary>
public enum EnumHabitat { Land, Sea, Underwater, Air }

public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }

public class EntityDespawnData { public EnumDespawnReason Reason; public DamageSource DamageSourceForDeath; }

public class EntitySidedProperties {
    public JsonObject[] BehaviorsAsJsonObj = [];
    public Shape LoadedShapeForEntity;
    public AnimationMetaData[] Animations = [];
}

/// <summary>An entity type as loaded from its JSON; each entity gets its own shallow copy.</summary>
public class EntityProperties {
    public AssetLocation Code;
    public string Class;
    public EnumHabitat Habitat;
    public float Weight, KnockbackResistance, EyeHeight;
    public Vec3f HitboxSize;
    public TagSetFast Tags;
    public JsonObject Attributes;
    public EntitySidedProperties Client, Server;

    public EntityProperties Clone() => (EntityProperties)MemberwiseClone();
}

public class EntityPos {
    public double X, Y, Z;
    public float Yaw, Pitch, Roll;
    public Vec3d Motion = new();

    public Vec3d XYZ => new(X, Y, Z);
    public void SetPosWithDimension(Vec3d pos) { X = pos.X; Y = pos.Y; Z = pos.Z; }
    public void SetFrom(EntityPos pos) { X = pos.X; Y = pos.Y; Z = pos.Z; Yaw = pos.Yaw; Pitch = pos.Pitch; Roll = pos.Roll; Motion.Set(pos.Motion); }
    public EntityPos BehindCopy(double offset) {
        var copy = new EntityPos();
        copy.SetFrom(this);
        copy.X -= Math.Sin(Yaw) * offset;
        copy.Z -= Math.Cos(Yaw) * offset;
        return copy;
    }
    public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    public double SquareDistanceTo(EntityPos pos) => SquareDistanceTo(pos.X, pos.Y, pos.Z);
}

public abstract class EntityBehavior(Entity entity) {
    public Entity entity = entity;
    public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
    public virtual void OnGameTick(float deltaTime) { }
    public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
    public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
    public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
    public virtual void GetInfoText(StringBuilder infotext) { }
    public abstract string PropertyName();
}

/// <summary>Named modifiers per stat; the blended value is 1 plus their sum.</summary>
public class EntityStats {
    readonly Dictionary<string, Dictionary<string, float>> stats = new();
    public void Set(string category, string code, float value, bool persistent = false) {
        if (!stats.TryGetValue(category, out var mods)) stats[category] = mods = new();
        mods[code] = value;
    }
    public void Remove(string category, string code) => stats.GetValueOrDefault(category)?.Remove(code);
    public float GetBlended(string category) => 1 + (stats.GetValueOrDefault(category)?.Values.Sum() ?? 0);
}

/// <summary>
/// Only records which codes run and animates nothing, unlike the game's manager, which plays them
/// on the shape.
/// </summary>
public class AnimationManager {
    public readonly HashSet<string> Running = new();
    public void StartAnimation(AnimationMetaData meta) => Running.Add(meta.Code);
    public void StartAnimation(string code) => Running.Add(code);
    public void StopAnimation(string code) => Running.Remove(code);
}

public class Entity {
    public long EntityId;
    public IWorldAccessor World;
    public ICoreAPI Api;
    public EntityProperties Properties;
    public EntityPos Pos = new();
    public SyncedTreeAttribute WatchedAttributes = new();
    public TreeAttribute Attributes = new();
    public EntityStats Stats = new();
    public AnimationManager AnimManager = new();
    public List<EntityBehavior> Behaviors = new();
    public Cuboidf SelectionBox = new();
    public bool Alive = true, Despawned;
    public bool Collided, CollidedHorizontally, CollidedVertically, FeetInLiquid;

    public AssetLocation Code => Properties?.Code;
    public virtual bool IsInteractable => true;
    public bool ShouldDespawn => !Alive;
    public Vec3d LocalEyePos => new(0, Properties?.EyeHeight ?? 0, 0);

    public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d) {
        Api = api;
        World = api.World;
        Properties = properties.Clone();
        float w = properties.HitboxSize?.X ?? 0.5f, h = properties.HitboxSize?.Y ?? 0.5f;
        SelectionBox = new Cuboidf { X1 = -w / 2, Z1 = -w / 2, X2 = w / 2, Y2 = h, Z2 = w / 2 };
        var sided = api.Side == EnumAppSide.Server ? properties.Server : properties.Client;
        foreach (JsonObject config in sided?.BehaviorsAsJsonObj ?? []) {
            if (api.ClassRegistry.BehaviorClasses.TryGetValue(config["code"].AsString(), out Type type)) {
                var behavior = (EntityBehavior)Activator.CreateInstance(type, this);
                Behaviors.Add(behavior);
                behavior.Initialize(Properties, config);
            }
        }
    }

    public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

    public virtual void OnGameTick(float dt) {
        foreach (var behavior in Behaviors.ToArray()) behavior.OnGameTick(dt);
    }

    public virtual void OnCollided() { }
    public virtual void OnCollideWithLiquid() { }
    public virtual bool CanCollect(Entity byEntity) => false;

    /// <summary>Every behavior sees the hit and may change the damage; true when damage landed.</summary>
    public virtual bool ReceiveDamage(DamageSource damageSource, float damage) {
        if (!Alive) return false;
        foreach (var behavior in Behaviors.ToArray()) behavior.OnEntityReceiveDamage(damageSource, ref damage);
        World.Event($"{this} takes {damage:0.##} {damageSource.Type} damage from {damageSource.CauseEntity?.ToString() ?? damageSource.Source.ToString()}");
        return damage > 0;
    }

    /// <summary>
    /// Only marks the entity dead and prints; the game's Die also lets each behavior react to the
    /// death.
    /// </summary>
    public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null) {
        if (!Alive) return;
        Alive = false;
        World.Event($"{this} dies ({reason})");
    }

    public virtual void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode) {
        EnumHandling handled = EnumHandling.PassThrough;
        foreach (var behavior in Behaviors.ToArray()) {
            behavior.OnInteract(byEntity, slot, hitPosition, mode, ref handled);
            if (handled == EnumHandling.PreventSubsequent) break;
        }
    }

    public virtual string GetInfoText() {
        var text = new StringBuilder();
        foreach (var behavior in Behaviors) behavior.GetInfoText(text);
        return text.ToString();
    }

    public void StartAnimation(string code) => AnimManager.StartAnimation(code);
    public void StopAnimation(string code) => AnimManager.StopAnimation(code);

    public virtual void ToBytes(BinaryWriter writer, bool forClient) {
        writer.Write(EntityId);
        foreach (double v in new[] { Pos.X, Pos.Y, Pos.Z, Pos.Yaw, Pos.Pitch, Pos.Roll, Pos.Motion.X, Pos.Motion.Y, Pos.Motion.Z }) writer.Write(v);
        writer.Write(Alive);
        writer.Write(FeetInLiquid);
        WatchedAttributes.ToBytes(writer);
    }

    public virtual void FromBytes(BinaryReader reader, bool fromServer) {
        EntityId = reader.ReadInt64();
        Pos.X = reader.ReadDouble(); Pos.Y = reader.ReadDouble(); Pos.Z = reader.ReadDouble();
        Pos.Yaw = (float)reader.ReadDouble(); Pos.Pitch = (float)reader.ReadDouble(); Pos.Roll = (float)reader.ReadDouble();
        Pos.Motion.Set(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        Alive = reader.ReadBoolean();
        FeetInLiquid = reader.ReadBoolean();
        WatchedAttributes.FromBytes(reader);
    }

    public override string ToString() => $"{Code?.Path}#{EntityId}";
}
