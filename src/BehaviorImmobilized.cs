/*
 * Holds an entity in place after a bola hit and frees it when its time runs out. All state lives
 * in a "bola" tree of watched attributes, so it is saved and synced to clients; each property
 * writes through and marks that path dirty. Once Bolaed is set above zero, the server tick raises
 * knockback resistance, stops walking for non-players, drops riders and mounts, and applies the
 * rope-tie rules. It also accumulates time until release. Damage, a held player clicking
 * bare-handed, water and Release all shorten the hold.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Bola;

internal class BehaviorImmobilized(Entity entity) : EntityBehavior(entity) {
    /// <summary>
    /// Added to AccumulatedTime on each server tick that a held player holds left mouse with an
    /// empty active slot, on top of the tick's own time; ten such ticks take an extra second off.
    /// </summary>
    private readonly float playerUntieSpeed = 0.1f;
    /// <summary>
    /// Knockback resistance from before the hold, restored on release, because the tick forces 10
    /// while held.
    /// </summary>
    private float kbresist;

    public Entity attacker;

    /// <summary>
    /// Set on the first held tick so the pre-hold generation and knockback resistance are captured
    /// once, and are not overwritten by the values the hold itself imposes.
    /// </summary>
    public bool GenerationGrabbedOnce {
        get => entity.WatchedAttributes.GetTreeAttribute("bola")!.GetBool("generationgrabbedonce");
        set {
            entity.WatchedAttributes.GetTreeAttribute("bola")!.SetBool("generationgrabbedonce", value);
            entity.WatchedAttributes.MarkPathDirty("bola");
        }
    }

    /// <summary>
    /// Rope-tie generation from before the hold; it is written back on release so the raised value
    /// lasts only while held.
    /// </summary>
    private int GenerationBeforeBolaed {
        get => entity.WatchedAttributes.GetTreeAttribute("bola")!.GetInt("generationbeforebolaed");
        set {
            entity.WatchedAttributes.GetTreeAttribute("bola")!.SetInt("generationbeforebolaed", value);
            entity.WatchedAttributes.MarkPathDirty("bola");
        }
    }

    /// <summary>
    /// Hold length in seconds. It comes from the config with per-entity overrides, and switches to
    /// the tied time while roped.
    /// </summary>
    public float BolaedDuration {
        get => entity.WatchedAttributes.GetTreeAttribute("bola")!.GetFloat("bolaedduration");
        set {
            entity.WatchedAttributes.GetTreeAttribute("bola")!.SetFloat("bolaedduration", value);
            entity.WatchedAttributes.MarkPathDirty("bola");
        }
    }

    /// <summary>
    /// Nonzero while held; the AI task runs only when it is exactly 1.
    /// </summary>
    public int Bolaed {
        get => entity.WatchedAttributes.GetTreeAttribute("bola")!.GetInt("immobilized");
        set {
            entity.WatchedAttributes.GetTreeAttribute("bola")!.SetInt("immobilized", value);
            entity.WatchedAttributes.MarkPathDirty("bola");
        }
    }

    /// <summary>
    /// Seconds counted toward BolaedDuration; reset to 0 on release.
    /// </summary>
    public float AccumulatedTime {
        get => entity.WatchedAttributes.GetTreeAttribute("bola")!.GetFloat("accumulatedtime");
        set {
            entity.WatchedAttributes.GetTreeAttribute("bola")!.SetFloat("accumulatedtime", value);
            entity.WatchedAttributes.MarkPathDirty("bola");
        }
    }

    private bool IsRoped {
        get => entity.WatchedAttributes.GetTreeAttribute("bola")!.GetBool("isroped");
        set {
            entity.WatchedAttributes.GetTreeAttribute("bola")!.SetBool("isroped", value);
            entity.WatchedAttributes.MarkPathDirty("bola");
        }
    }

    private IPlayer? player;
    private EntityAgent? playeragent;
    public bool wasRoped = false;
    public bool playerDamageLogOnce = false;

    public override void Initialize(EntityProperties properties, JsonObject attributes) {
        base.Initialize(properties, attributes);

        kbresist = properties.KnockbackResistance;

        // The tree is created only when absent, so a hold already stored in the attributes is
        // kept.
        if (entity.WatchedAttributes.GetTreeAttribute("bola") == null) {
            var config = entity.World.Api.ModLoader.GetModSystem<BolaModSystem>().Config;
            entity.WatchedAttributes.SetAttribute("bola", new TreeAttribute());
            GenerationBeforeBolaed = entity.WatchedAttributes.GetInt("generation", 0);
            BolaedDuration = config.GetImmobilizationTime(entity.Code?.ToString());
            Bolaed = 0;
            AccumulatedTime = 0;
            IsRoped = false;
        }

        // Cached so the tick can read the hotbar and controls without a lookup each time.
        if (entity is EntityPlayer entityPlayer) {
            player = entity.World.PlayerByUid(entityPlayer.PlayerUID);
            playeragent = entityPlayer;
        }
    }

    /// <summary>
    /// Trappable means the code path contains "baby", or there is a positive trapChance either in a
    /// "trappable" tree or as a top-level float attribute.
    /// </summary>
    private bool IsTrappable() {
        var trappableTree = entity.Attributes.GetTreeAttribute("trappable");
        var hasTrapChance = false;

        if (trappableTree != null && trappableTree.TryGetFloat("trapChance") is { } trapChance) {
            if (trapChance > 0) hasTrapChance = true;
        }

        if (entity.Attributes.GetAttribute("trapChance") is { } attribute) {
            if (attribute is FloatAttribute { value: > 0 }) hasTrapChance = true;
        }

        return entity.Code.Path.Contains("baby") || hasTrapChance;
    }

    public override void OnGameTick(float deltaTime) {
        // All changes happen on the server; clients only see the synced attributes.
        if (entity.World is IClientWorldAccessor) return;

        if (Bolaed > 0) {
            if (!GenerationGrabbedOnce) {
                kbresist = entity.Properties.KnockbackResistance;
                GenerationBeforeBolaed = entity.WatchedAttributes.GetInt("generation", 0);
                GenerationGrabbedOnce = true;
            }

            entity.Properties.KnockbackResistance = 10f;

            if (entity is EntityPlayer playerEntity) {
                // The in-game error repeats every tick during the first second of accumulated
                // time, while the damage-log chat message is sent once per hold.
                if (AccumulatedTime < 1) ((IServerPlayer)entity.World.PlayerByUid(playerEntity.PlayerUID))
                    .SendIngameError("errorCode", Lang.Get("bola:code-ingameerror-bolaed-initial"));

                if (!playerDamageLogOnce) {
                    ((IServerPlayer)entity.World.PlayerByUid(playerEntity.PlayerUID)).SendMessage(GlobalConstants.DamageLogChatGroup, Lang.Get("bola:code-ingameerror-bolaed-initial"), EnumChatType.Notification);
                    playerDamageLogOnce = true;
                }

                if (player != null && playeragent != null) {
                    if (playeragent.MountedOn != null) {
                        ((IServerPlayer)entity.World.PlayerByUid(playerEntity.PlayerUID))
                            .SendIngameError("errorCode", Lang.Get("bola:code-ingameerror-bolaed-mountingplayer"));
                        playeragent.TryUnmount();
                    }

                    if (player.InventoryManager.ActiveHotbarSlot.Empty && playeragent.Controls.LeftMouseDown) AccumulatedTime += playerUntieSpeed;
                }
            }

            if (entity is not EntityPlayer) {
                // A -1 walkspeed modifier under its own key, so release removes exactly this one.
                entity.Stats.Set("walkspeed", "bola.bola", -1f);
            }

            if (entity.GetBehavior<EntityBehaviorRideable>() != null) {
                foreach (var seat in entity.GetBehavior<EntityBehaviorRideable>()!.Seats) {
                    if (seat != null && seat.Passenger is EntityPlayer passenger)
                        ((IServerPlayer)entity.World.PlayerByUid(passenger.PlayerUID))
                            .SendIngameError("errorCode", Lang.Get("bola:code-ingameerror-bolaed-mountingcreature"));
                }
            }

            // Passengers are warned and then unmounted on every held tick, so nobody stays mounted
            // while it is held.
            entity.GetBehavior<EntityBehaviorRideable>()?.UnmountPassengers();

            RopeTieableHandling();

            AccumulatedTime += deltaTime;

            // The && binds before the ||. Example: with a duration of 20 and feet in liquid, the
            // entity is freed once 20/3 ≈ 6.67 seconds have built up.
            if (AccumulatedTime >= BolaedDuration || entity.FeetInLiquid && AccumulatedTime >= BolaedDuration / 3) {
                entity.Properties.KnockbackResistance = kbresist;
                entity.Stats.Remove("walkspeed", "bola.bola");

                if (entity.GetBehavior<EntityBehaviorRopeTieable>() != null) {
                    // Only rope-tieable entities had their generation raised by
                    // RopeTieableHandling, so only they get it back.
                    entity.WatchedAttributes.SetInt("generation", GenerationBeforeBolaed);
                }

                var config = entity.World.Api.ModLoader.GetModSystem<BolaModSystem>().Config;
                // Resets the hold so the next bola starts untied, with a fresh duration from the
                // current config.
                BolaedDuration = config.GetImmobilizationTime(entity.Code?.ToString());
                IsRoped = false;
                wasRoped = false;
                playerDamageLogOnce = false;
                GenerationGrabbedOnce = false;
                Bolaed = 0;
                AccumulatedTime = 0;

                // Players get no follow-up hit. For others, an attacker within 5 blocks (squared
                // distance under 25) deals a zero-damage hit that names itself as the cause.
                if (attacker == null || entity is EntityPlayer) return;
                if (entity.Pos.SquareDistanceTo(attacker.Pos.X, attacker.Pos.Y, attacker.Pos.Z) < 25)
                    entity.ReceiveDamage(new DamageSource {
                        Source = attacker is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                        CauseEntity = attacker
                    }, 0);
            }
        }
    }

    public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) {
        base.OnEntityReceiveDamage(damageSource,ref damage);

        // Recorded on every hit, held or not; CauseEntity wins over SourceEntity.
        attacker = damageSource.CauseEntity ?? damageSource.SourceEntity;
        // Each hit while held takes 0.3 seconds off the remaining time.
        if (Bolaed > 0)
            AccumulatedTime += 0.3f;
    }

    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) {
        // A sneak-interact with an empty hand on a held entity is swallowed, so later behaviors
        // never see it.
        if (mode == EnumInteractMode.Interact && Bolaed > 0 && byEntity.Controls.Sneak && itemslot.Empty) {
            handled = EnumHandling.PreventSubsequent;
            return;
        }

        base.OnInteract(byEntity, itemslot, hitPosition, mode, ref handled);
    }

    public void Release() {
        // Fills the timer so the next server tick frees the entity through the usual release path.
        if (Bolaed > 0) AccumulatedTime = BolaedDuration;
    }

    private void RopeTieableHandling() {
        if (entity.GetBehavior<EntityBehaviorRopeTieable>() == null) return;

        var config = entity.World.Api.ModLoader.GetModSystem<BolaModSystem>().Config;
        // Runs every held tick. Trappable entities get bolaedGenerationTrappable (default 5) and
        // others bolaedGeneration (default 2); Math.Max never lowers a higher pre-hold generation.
        var returnRopeGeneration = IsTrappable() ? config.bolaedGenerationTrappable : config.bolaedGeneration;
        entity.WatchedAttributes.SetInt("generation", Math.Max(GenerationBeforeBolaed, returnRopeGeneration));

        // Roped means the rope-tie behavior holds any cloth ids. The duration then becomes the
        // tied time, 80 by default, counted against the time already accumulated.
        IsRoped = entity.GetBehavior<EntityBehaviorRopeTieable>().ClothIds is { value.Length: > 0 };
        if (IsRoped) {
            BolaedDuration = config.GetTiedImmobilizationTime(entity.Code?.ToString());
            wasRoped = true;

            // Each tick that a roped entity collides horizontally, it is lifted 1.5 blocks.
            if (entity.CollidedHorizontally) {
                entity.Pos.Y += 1.5;
            }
        }
    }

    public override void OnEntityDespawn(EntityDespawnData despawn) {
        base.OnEntityDespawn(despawn);

    }

    public override string PropertyName() {
        return "bola.immobilizable";
    }

    /// <summary>
    /// Shows the remaining whole seconds, truncated: a duration of 20 with 12.7 accumulated shows
    /// 7.
    /// </summary>
    public override void GetInfoText(StringBuilder infotext) {
        if (!entity.Alive)
            return;

        if (Bolaed > 0) {
            if (IsRoped) {
                infotext.AppendLine(Lang.Get("bola:code-infotext-immobilizedroped", (int)(BolaedDuration - AccumulatedTime)));
            }
            else {
                infotext.AppendLine(Lang.Get("bola:code-infotext-immobilized", (int)(BolaedDuration - AccumulatedTime)));
            }
        }
    }
}
