/*
 * Simulates a thrown bola. While airborne it tumbles, and on the server it hits the nearest
 * interactable creature within half a block, deals blunt damage, marks the creature immobilized
 * through BehaviorImmobilized when it carries the "bola" tree attribute, may drop rope, and then
 * despawns. Impacts with terrain bounce it, may shatter it by chance and may reward rope when no
 * creature was hit. OnGameTick records the motion and clears beforeCollided each tick, so
 * OnCollided handles one impact per tick using the velocity from before the collision. Rope
 * amounts and hold times come from the BolaModSystem config.
 */
#nullable enable

using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Bola;

internal class EntityThrownBola : Entity {
	/// <summary>
	/// Velocity saved at the end of each tick, so impact handling uses the motion from before the
	/// collision rather than the motion after it.
	/// </summary>
	protected Vec3d motionBeforeCollide = new Vec3d();
	protected bool beforeCollided;
	protected bool stuck;

	public bool NonCollectible = true;

	protected CollisionTester collTester = new CollisionTester();

	public Entity? FiredBy;
	public float Damage;
	public int DamageTier;

	public ItemStack? ProjectileStack;

	protected bool didHitAnyCreature;
	protected long msLaunch;

	public float VerticalImpactBreakChance = 1f;
	public float HorizontalImpactBreakChance = 1f;
	public float ImpactParticleSize = 1.5f;
	public int ImpactParticleCount = 10;
	/// <summary>
	/// Seconds spent touching terrain. It grows only while collided and is not reset in flight, so
	/// separate landings add up toward the one-second despawn.
	/// </summary>
	public float collidedAccum = 0f;

	public override bool IsInteractable => false;

	public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d) {
		base.Initialize(properties, api, InChunkIndex3d);
		msLaunch = World.ElapsedMilliseconds;
		if (ProjectileStack?.Collectible != null) {
			ProjectileStack.ResolveBlockOrItem(World);
		}

		GetBehavior<EntityBehaviorPassivePhysics>().CollisionYExtra = 0f;
	}

	public override void OnGameTick(float dt) {
		base.OnGameTick(dt);

		if (ShouldDespawn) return;

		stuck = Collided;

		if (stuck) {
			Pos.Pitch = 0;
			Pos.Roll = 0;
			Pos.Yaw = GameMath.PIHALF;
			collidedAccum += dt;
			if (NonCollectible && collidedAccum > 1) {
				Die(EnumDespawnReason.Death);
			}
		}
		else {
			// Angles follow world time rather than dt. Pitch completes a turn every 300·2π ≈ 1885
			// ms and yaw every 400·2π ≈ 2513 ms.
			Pos.Pitch = (World.ElapsedMilliseconds / 300f) % GameMath.TWOPI;
			Pos.Roll = 0;
			Pos.Yaw = (World.ElapsedMilliseconds / 400f) % GameMath.TWOPI;
		}

		if (World is IServerWorldAccessor) {
			Entity? entity = World.GetNearestEntity(
					Pos.XYZ,
					5,
					5,
					(Entity e) => {
						// A candidate must not be the bola itself. It must not be the thrower
						// within 500 ms of launch: a bola launched at 1000 ms spares its thrower
						// until 1500 ms. It must be interactable, and its selection box must lie
						// under 0.5 blocks from the bola; the 5-block range only bounds the scan.
						return e.EntityId != this.EntityId
							   && !(FiredBy != null && e.EntityId == FiredBy.EntityId && World.ElapsedMilliseconds - msLaunch < 500)
							   && e.IsInteractable
							   && (e.SelectionBox.ToDouble().Translate(e.Pos.X, e.Pos.Y, e.Pos.Z)
								   .ShortestDistanceFrom(Pos.X, Pos.Y, Pos.Z) < 0.5);
					}
			);

			if (entity != null) {
				DamageSource damageSource = new DamageSource() {
						Source = FiredBy is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
						SourceEntity = this,
						CauseEntity = FiredBy,
						Type = EnumDamageType.BluntAttack,
						DamageTier = DamageTier,
						YDirKnockbackDiv = 3f
				};

				bool didReceiveDamage = entity.ReceiveDamage(damageSource, Damage);

				BolaConfig config = World.Api.ModLoader.GetModSystem<BolaModSystem>().Config;
				ITreeAttribute? treeAttribute = entity.WatchedAttributes.GetTreeAttribute("bola");
				// Holding a target needs the "bola" watched tree and dry feet. The timers reset
				// only when the target is not already held, so a second hit keeps the running hold
				// and only replaces the attacker.
				if (treeAttribute != null && !entity.FeetInLiquid) {
					if (entity.GetBehavior<BehaviorImmobilized>().Bolaed == 0) {
						entity.GetBehavior<BehaviorImmobilized>().AccumulatedTime = 0;
						entity.GetBehavior<BehaviorImmobilized>().BolaedDuration = config.GetImmobilizationTime(entity.Code?.ToString());
						entity.GetBehavior<BehaviorImmobilized>().GenerationGrabbedOnce = false;
						entity.GetBehavior<BehaviorImmobilized>().playerDamageLogOnce = false;
						entity.GetBehavior<BehaviorImmobilized>().wasRoped = false;
					}
					entity.GetBehavior<BehaviorImmobilized>().Bolaed = 1;
					entity.GetBehavior<BehaviorImmobilized>().attacker = FiredBy;
				}

				World.PlaySoundAt(new AssetLocation("game:sounds/arrow-impact"), this, null, false, 32f);
				World.SpawnCubeParticles(Pos.XYZ.AddCopy(Pos.Motion.X, Pos.Motion.Y, Pos.Motion.Z), ProjectileStack, 0.2f, 12, 1.2f);

				// Rope returns only when a player threw the bola and damage landed. A target with
				// the "bola" tree counts as catchable even when the hold was skipped for liquid.
				// Any other target drops rope at its own position and shows the thrower an error.
				if (FiredBy is EntityPlayer firedByPlayer && didReceiveDamage) {
					didHitAnyCreature = true;

					if (treeAttribute != null) {
						World.PlaySoundFor(new AssetLocation("game:sounds/player/projectilehit"), firedByPlayer.Player, false, 24f, 1f);

						int returnedRopeAmount = config.GetRopeReturnRules().ChooseCatchableHit(World.Rand);
						if (returnedRopeAmount > 0) {
							ItemStack returnedRopeStack = new ItemStack(World.GetItem(new AssetLocation("rope")), returnedRopeAmount);
							World.SpawnItemEntity(returnedRopeStack, Pos.XYZ);
						}
					}
					else {
						int returnedRopeAmount = config.GetRopeReturnRules().ChooseUncatchableHit(World.Rand);
						if (returnedRopeAmount > 0) {
							ItemStack returnedRopeStack = new ItemStack(World.GetItem(new AssetLocation("rope")), returnedRopeAmount);
							World.SpawnItemEntity(returnedRopeStack, entity.Pos.XYZ);
						}

						(World.PlayerByUid(firedByPlayer.PlayerUID) as IServerPlayer)!.SendIngameError("errorCode", Lang.Get("bola:code-ingameerror-cannotbebolaed"));
					}
				}

				// Any hit consumes the bola and skips the motion bookkeeping below.
				Die(EnumDespawnReason.Death);
				return;
			}
		}

		// Cleared each tick so the next OnCollided call handles a fresh impact.
		beforeCollided = false;
		motionBeforeCollide.Set(Pos.Motion.X, Pos.Motion.Y, Pos.Motion.Z);
	}

	public override void OnCollided() {
		if (!beforeCollided && World is IServerWorldAccessor) {
			// Impact strength is speed times four, clamped to 0..1, so a speed of 0.2 gives 0.8.
			// It sets the thud volume, and breaking needs a strength above 0.1, which means a
			// speed over 0.025.
			float impactStrength = GameMath.Clamp((float)motionBeforeCollide.Length() * 4, 0, 1);


			if (CollidedHorizontally) {
				// An axis the physics zeroed gets -1, which reflects the saved velocity at 40%. An
				// axis still moving keeps its direction at 40%.
				float signX = Pos.Motion.X == 0 ? -1 : 1;
				float signZ = Pos.Motion.Z == 0 ? -1 : 1;

				Pos.Motion.X = signX * motionBeforeCollide.X * 0.4f;
				Pos.Motion.Z = signZ * motionBeforeCollide.Z * 0.4f;

				// NextDouble() > 1 - chance succeeds with about the given probability: a chance of
				// 0.3 needs a roll above 0.7.
				if (impactStrength > 0.1f && World.Rand.NextDouble() > 1f - HorizontalImpactBreakChance) {
					World.SpawnCubeParticles(
							Pos.XYZ.OffsetCopy(0, 0.2, 0),
							ProjectileStack,
							0.5f,
							ImpactParticleCount,
							ImpactParticleSize,
							null,
							new Vec3f(signX * (float)motionBeforeCollide.X * 8, 0, signZ * (float)motionBeforeCollide.Z * 8)
					);
					Die();
				}
			}

			if (CollidedVertically && motionBeforeCollide.Y <= 0) {
				// Landing bounce: a Y motion of -0.5 becomes 0.15, which is then clamped to 0.1.
				Pos.Motion.Y = GameMath.Clamp(motionBeforeCollide.Y * -0.3f, -0.1f, 0.1f);
				if (impactStrength > 0.1f && World.Rand.NextDouble() > 1f - VerticalImpactBreakChance) {
					World.SpawnCubeParticles(
							Pos.XYZ.OffsetCopy(0, 0.2, 0),
							ProjectileStack,
							0.5f,
							ImpactParticleCount,
							ImpactParticleSize,
							null,
							new Vec3f((float)motionBeforeCollide.X * 8, (float)-motionBeforeCollide.Y * 6, (float)motionBeforeCollide.Z * 8)
					);
					Die();
				}
			}

			World.PlaySoundAt(new AssetLocation("game:sounds/thud"), this, null, false, 32f, impactStrength);
			World.SpawnCubeParticles(Pos.XYZ.OffsetCopy(0, 0.25, 0), ProjectileStack, 0.5f, ImpactParticleCount, ImpactParticleSize, null, new Vec3f((float)motionBeforeCollide.X * 8, (float)-motionBeforeCollide.Y * 6, (float)motionBeforeCollide.Z * 8));

			// The ground rope reward applies only while no creature has been hit.
			if (!didHitAnyCreature) {
				BolaConfig config = World.Api.ModLoader.GetModSystem<BolaModSystem>().Config;
				int rewardedRope = config.GetRopeReturnRules().ChooseGroundImpact(World.Rand);
				if (rewardedRope > 0) {
					ItemStack rewardedRopeStack = new ItemStack(World.GetItem(new AssetLocation("rope")), rewardedRope);
					World.SpawnItemEntity(rewardedRopeStack, Pos.XYZ);
				}
			}

			WatchedAttributes.MarkAllDirty();
		}

		// Blocks repeated impact handling until the next tick clears the flag.
		beforeCollided = true;
	}

	public override bool CanCollect(Entity byEntity) {
		return false;
	}

	public override void OnCollideWithLiquid() {
		base.OnCollideWithLiquid();
	}

	/// <summary>
	/// FromBytes must read the same fields in this order: base data, then beforeCollided, then the
	/// stack.
	/// </summary>
	public override void ToBytes(BinaryWriter writer, bool forClient) {
		base.ToBytes(writer, forClient);
		writer.Write(beforeCollided);
		ProjectileStack!.ToBytes(writer);
	}

	public override void FromBytes(BinaryReader reader, bool fromServer) {
		base.FromBytes(reader, fromServer);
		beforeCollided = reader.ReadBoolean();
		ProjectileStack = (World == null) ? new ItemStack(reader) : new ItemStack(reader, World);
	}
}
