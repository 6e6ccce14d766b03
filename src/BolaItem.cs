/*
 * A throwable bola item. Holding right mouse starts an aim animation and sound; releasing after at
 * least 0.35 seconds spawns a thrown bola entity carrying one item from the slot, the thrower and
 * the damage. Aim state is kept in the thrower's "aiming" and "aimingCancel" attributes, which the
 * step, cancel and stop handlers read so a cancelled aim throws nothing. The launch velocity mixes
 * the look direction and aim jitter with the thrower's motion and any mount's motion.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Bola;

internal class BolaItem : Item {
    private float damage;
    private string? aimAnimation;
    private string? throwAnimation;

    /// <summary>
    /// Item attributes can set damage and animation codes; missing keys fall back to 0.1 damage and
    /// the bola-aim and bola-throw animations.
    /// </summary>
    public override void OnLoaded(ICoreAPI api) {
        base.OnLoaded(api);

        damage = Attributes["damage"].AsFloat(0.1f);
        aimAnimation = Attributes["aimAnimation"].AsString("bola-aim");
        throwAnimation = Attributes["throwAnimation"].AsString("bola-throw");
    }

    /// <summary>
    /// Returning null means no default third-person use animation; the item starts its own aim and
    /// throw animations.
    /// </summary>
    public override string? GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity) {
        return null;
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling) {
        byEntity.Attributes.SetInt("aiming", 1);
        // Clears a cancel flag left by an earlier aim so this one can throw.
        byEntity.Attributes.SetInt("aimingCancel", 0);
        byEntity.StartAnimation(aimAnimation);

        IPlayer? dualCallByPlayer = null;
        if (byEntity is EntityPlayer entityPlayer) dualCallByPlayer = byEntity.World.PlayerByUid(entityPlayer.PlayerUID);

        byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/bow-draw"), byEntity, dualCallByPlayer, false, 8);
        handling = EnumHandHandling.PreventDefault;
    }
   
    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel) {
        // Returning false ends the use once an aim has been cancelled.
        if (byEntity.Attributes.GetInt("aimingCancel", 0) == 1) return false;
        return true;
    }

    /// <summary>
    /// Any cancel ends the aim. Only a reason other than releasing the mouse sets the cancel flag,
    /// so a plain release still reaches OnHeldInteractStop and throws.
    /// </summary>
    public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, EnumItemUseCancelReason cancelReason) {
        byEntity.Attributes.SetInt("aiming", 0);
        byEntity.StopAnimation(aimAnimation);

        if (cancelReason != EnumItemUseCancelReason.ReleasedMouse) {
            byEntity.Attributes.SetInt("aimingCancel", 1);
        }

        return true;
    }

    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel) {
        if (byEntity.Attributes.GetInt("aimingCancel", 0) == 1) return;

        byEntity.Attributes.SetInt("aiming", 0);
        byEntity.StopAnimation(aimAnimation);
        
        // A press under 0.35 seconds ends the aim without throwing or using up an item.
        if (secondsUsed < 0.35f) return;

        var projectileStack = slot.TakeOut(1);
        slot.MarkDirty();

        IPlayer? dualCallByPlayer = null;
        if (byEntity is EntityPlayer entityPlayer) dualCallByPlayer = byEntity.World.PlayerByUid(entityPlayer.PlayerUID);

        byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/player/throw"), byEntity, dualCallByPlayer, false, 8);
        byEntity.World.PlaySoundAt(new AssetLocation("bola:sounds/throw"), byEntity, dualCallByPlayer, true, 32f);

        var type = byEntity.World.GetEntityType(new AssetLocation("bola:thrownbola"));
        var entity = (EntityThrownBola)byEntity.World.ClassRegistry.CreateEntity(type);
        entity.FiredBy = byEntity;
        entity.Damage = damage;
        entity.ProjectileStack = projectileStack;


        // Jitter shrinks as accuracy grows. With accuracy 0.6 and a stored random pitch of 1, the
        // pitch offset is 1 × 0.4 × 0.75 = 0.3.
        var aimingAccuracy = byEntity.Attributes.GetFloat("aimingAccuracy", 0);
        var randPitch = byEntity.WatchedAttributes.GetDouble("aimingRandPitch", 1) * (1 - aimingAccuracy) * 0.75;
        var randYaw = byEntity.WatchedAttributes.GetDouble("aimingRandYaw", 1) * (1 - aimingAccuracy) * 0.75;

        var speedmul = 1.5f;
        // The thrower's motion and any mount's motion are each scaled by 1.5 and added to the
        // throw.
        var throwerSpeedOffset = byEntity.Pos.Motion * speedmul;

        var speedOffsetMul = 1.5f;
        var entitySpeedOffset = new Vec3d();
        if (byEntity.MountedOn != null) {
            var mountEntity = byEntity.MountedOn.MountSupplier?.OnEntity;
            if (mountEntity != null) entitySpeedOffset = mountEntity.Pos.Motion * speedOffsetMul;
        }

        var position = byEntity.Pos.XYZ.Add(0, byEntity.LocalEyePos.Y, 0);
        // A one-block step along the jittered pitch and yaw, halved, plus those motion terms; a
        // thrower standing still launches at 0.5 along the aim.
        var velocity = (position.AheadCopy(1, byEntity.Pos.Pitch + randPitch, byEntity.Pos.Yaw + randYaw) - position) * 0.5 + throwerSpeedOffset + entitySpeedOffset;

        // Spawns 0.21 behind the thrower at eye height.
        entity.Pos.SetPosWithDimension(byEntity.Pos.BehindCopy(0.21).XYZ.Add(0, byEntity.LocalEyePos.Y, 0));
        entity.Pos.Motion.Set(velocity);

        entity.Pos.SetFrom(entity.Pos);
        entity.World = byEntity.World;

        byEntity.World.SpawnEntity(entity);
        byEntity.StartAnimation(throwAnimation);

        // The throw animation is stopped 400 milliseconds later.
        byEntity.World.RegisterCallback(_ => {
            byEntity.AnimManager.StopAnimation(throwAnimation);
        }, 400);

        // Only players get the emptied slot refilled, and only from a stack whose collectible is a
        // BolaItem.
        if (byEntity is EntityPlayer) RefillSlotIfEmpty(slot, byEntity, stack => stack.Collectible is BolaItem);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

        // Shows the damage value read in OnLoaded.
        dsc.AppendLine(Lang.Get("{0} blunt damage when thrown", damage));
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) {
        return [
            new WorldInteraction {
                ActionLangCode = "heldhelp-throw",
                MouseButton = EnumMouseButton.Right
            },
            ..base.GetHeldInteractionHelp(inSlot)
        ];
    }
}
