/*
 * Stand-in for the game's own content code: the entity behaviors the stand-in's types use
 * (health, passive physics, task AI, rideable seats, rope tying, aiming accuracy), the AI task
 * registry with a plain idle task, and the collision tester.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent;

public class CollisionTester { }

public static class AiTaskRegistry {
    public static readonly Dictionary<string, Type> TaskTypes = new();
    public static void Register<T>(string code) where T : AiTaskBase => TaskTypes[code] = typeof(T);
}

/// <summary>Always wants to run, at whatever priority its config gives, playing its animation.</summary>
public class AiTaskIdle(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : AiTaskBase(entity, taskConfig, aiConfig) {
    public override bool ShouldExecute() => true;
}

/// <summary>Keeps "currenthealth" in the "health" tree and kills the entity at zero.</summary>
public class EntityBehaviorHealth(Entity entity) : EntityBehavior(entity) {
    public override void Initialize(EntityProperties properties, JsonObject attributes) {
        if (entity.WatchedAttributes.GetTreeAttribute("health") != null) return;
        var tree = new TreeAttribute();
        tree.SetFloat("currenthealth", attributes["maxhealth"].AsFloat(10));
        entity.WatchedAttributes.SetAttribute("health", tree);
    }

    public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) {
        var tree = entity.WatchedAttributes.GetTreeAttribute("health");
        float health = tree.GetFloat("currenthealth") - damage;
        tree.SetFloat("currenthealth", health);
        if (health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
    }

    public override string PropertyName() => "health";
}

/// <summary>
/// Gravity, motion and collision with the server's terrain, one axis at a time in small steps; a
/// blocked axis loses its motion, sets the collision flags and, when newly blocked, calls OnCollided.
/// </summary>
public class EntityBehaviorPassivePhysics(Entity entity) : EntityBehavior(entity) {
    const double GravityPerSecond = 0.25, Step = 0.05;
    public float CollisionYExtra = 1;

    public override void OnGameTick(float dt) {
        if (entity.World is not IServerWorldAccessor world) return;
        EntityPos pos = entity.Pos;
        double[] p = [pos.X, pos.Y, pos.Z], motion = [pos.Motion.X, pos.Motion.Y - GravityPerSecond * dt, pos.Motion.Z];
        bool[] blocked = new bool[3];
        for (int axis = 0; axis < 3; axis++) {
            double move = motion[axis] * dt * 60;
            int steps = (int)Math.Ceiling(Math.Abs(move) / Step);
            for (int i = 0; i < steps; i++) {
                p[axis] += move / steps;
                if (!Collides(world, p)) continue;
                p[axis] -= move / steps;
                blocked[axis] = true;
                motion[axis] = 0;
                break;
            }
        }
        if (blocked[1]) { motion[0] *= 0.7; motion[2] *= 0.7; }
        bool newHit = blocked[1] && !entity.CollidedVertically || (blocked[0] || blocked[2]) && !entity.CollidedHorizontally;
        pos.X = p[0]; pos.Y = p[1]; pos.Z = p[2];
        pos.Motion.Set(motion[0], motion[1], motion[2]);
        entity.CollidedVertically = blocked[1];
        entity.CollidedHorizontally = blocked[0] || blocked[2];
        entity.Collided = entity.CollidedVertically || entity.CollidedHorizontally;
        if (newHit) entity.OnCollided();
    }

    bool Collides(IServerWorldAccessor world, double[] p) {
        Cuboidf box = entity.SelectionBox;
        for (int x = (int)Math.Floor(p[0] + box.X1); x <= (int)Math.Floor(p[0] + box.X2 - 1e-6); x++)
            for (int y = (int)Math.Floor(p[1] + box.Y1); y <= (int)Math.Floor(p[1] + box.Y2 - 1e-6); y++)
                for (int z = (int)Math.Floor(p[2] + box.Z1); z <= (int)Math.Floor(p[2] + box.Z2 - 1e-6); z++)
                    if (world.IsSolid(x, y, z)) return true;
        return false;
    }

    public override string PropertyName() => "passivephysics";
}

/// <summary>
/// Builds the type's aitasks through the registry; each server tick starts the highest-priority
/// task that wants to run and outranks the running one's priorityForCancel, and finishes the
/// running one when it stops continuing.
/// </summary>
public class EntityBehaviorTaskAI(Entity entity) : EntityBehavior(entity) {
    readonly List<AiTaskBase> tasks = new();
    AiTaskBase active;

    public override void Initialize(EntityProperties properties, JsonObject attributes) {
        foreach (JToken task in attributes["aitasks"].Token as JArray ?? []) {
            if (AiTaskRegistry.TaskTypes.TryGetValue((string)task["code"], out Type type))
                tasks.Add((AiTaskBase)Activator.CreateInstance(type, entity, new JsonObject(task), attributes));
        }
        tasks.Sort((a, b) => b.Priority.CompareTo(a.Priority));
    }

    public override void OnGameTick(float deltaTime) {
        if (entity.World is not IServerWorldAccessor) return;
        foreach (var task in tasks) {
            if (task == active || active != null && task.Priority <= active.PriorityForCancel) break;
            if (!task.ShouldExecute()) continue;
            active?.FinishExecute(true);
            active = task;
            task.StartExecute();
            break;
        }
        if (active != null && !active.ContinueExecute(deltaTime)) {
            active.FinishExecute(false);
            active = null;
        }
    }

    public override string PropertyName() => "taskai";
}

/// <summary>One seat; an interact with an empty hand takes it.</summary>
public class EntityBehaviorRideable(Entity entity) : EntityBehavior(entity), IMountable {
    class Seat(IMountable supplier) : IMountableSeat {
        public Entity Passenger { get; set; }
        public IMountable MountSupplier => supplier;
    }

    public readonly List<IMountableSeat> Seats = new();
    public Entity OnEntity => entity;

    public override void Initialize(EntityProperties properties, JsonObject attributes) => Seats.Add(new Seat(this));

    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) {
        IMountableSeat seat = Seats.FirstOrDefault(s => s.Passenger == null);
        if (mode != EnumInteractMode.Interact || !itemslot.Empty || byEntity.MountedOn != null || seat == null) return;
        seat.Passenger = byEntity;
        byEntity.MountedOn = seat;
        entity.World.Event($"{byEntity} mounts {entity}");
        handled = EnumHandling.PreventSubsequent;
    }

    public void UnmountPassengers() {
        foreach (var seat in Seats) (seat.Passenger as EntityAgent)?.TryUnmount();
    }

    public override string PropertyName() => "rideable";
}

/// <summary>An interact with rope ties the entity, once its "generation" reaches the type's minGeneration.</summary>
public class EntityBehaviorRopeTieable(Entity entity) : EntityBehavior(entity) {
    public IntArrayAttribute ClothIds = new();
    int minGeneration;

    public override void Initialize(EntityProperties properties, JsonObject attributes) => minGeneration = attributes["minGeneration"].AsInt();

    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) {
        if (mode != EnumInteractMode.Interact || itemslot.Itemstack?.Code.Path != "rope" || ClothIds.value.Length > 0) return;
        handled = EnumHandling.PreventSubsequent;
        int generation = entity.WatchedAttributes.GetInt("generation");
        if (generation < minGeneration) {
            ((byEntity as EntityPlayer)?.Player as IServerPlayer)?.SendIngameError("cannottie", $"generation {generation} is below {minGeneration}");
            return;
        }
        itemslot.TakeOut(1);
        ClothIds.value = [1];
        entity.World.Event($"{byEntity} ties {entity} with rope");
    }

    public override string PropertyName() => "ropetieable";
}

/// <summary>While the "aiming" attribute is 1, accuracy grows to 1 over half a second; each aim draws a new random pitch and yaw offset.</summary>
public class EntityBehaviorAimingAccuracy(Entity entity) : EntityBehavior(entity) {
    float aimedSeconds;

    public override void OnGameTick(float deltaTime) {
        if (entity.Attributes.GetInt("aiming") != 1) {
            aimedSeconds = 0;
            entity.Attributes.SetFloat("aimingAccuracy", 0);
            return;
        }
        if (aimedSeconds == 0) {
            entity.WatchedAttributes.SetDouble("aimingRandPitch", entity.World.Rand.NextDouble() * 2 - 1);
            entity.WatchedAttributes.SetDouble("aimingRandYaw", entity.World.Rand.NextDouble() * 2 - 1);
        }
        aimedSeconds += deltaTime;
        entity.Attributes.SetFloat("aimingAccuracy", Math.Min(1, aimedSeconds * 2));
    }

    public override string PropertyName() => "aimingaccuracy";
}
