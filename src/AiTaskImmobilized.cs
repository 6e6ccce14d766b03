/*
 * Runs while the entity's immobilized behavior reports Bolaed equal to exactly 1, and keeps
 * running only as long as that holds. On start it picks a resting animation the loaded shape
 * contains. It prefers the entity's configured animation metadata for that code and otherwise
 * builds new metadata from the code.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Bola;

internal class AiTaskImmobilized(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : AiTaskBase(entity, taskConfig, aiConfig) {
    private static readonly string[] Animations = ["sleep", "sit", "lie"];

    public override bool ShouldExecute() {
        return entity?.GetBehavior<BehaviorImmobilized>()?.Bolaed == 1;
    }

    public override void StartExecute() {
        animMeta ??= PickAnimation();

        base.StartExecute();
    }

    /// <summary>
    /// Tries sleep, then sit, then lie. It returns null when there is no loaded shape or none of
    /// the three exist, which leaves animMeta null so the next start searches again.
    /// </summary>
    private AnimationMetaData? PickAnimation() {
        var shape = entity.Properties.Client?.LoadedShapeForEntity;
        if (shape?.AnimationsByCrc32 == null) return null;
        foreach (var code in Animations) {
            if (shape.AnimationsByCrc32.ContainsKey(AnimationMetaData.GetCrc32(code))) {
                return entity.Properties.Client.Animations?.FirstOrDefault(a => a.Code == code) ??
                       new AnimationMetaData { Code = code, Animation = code }.Init();
            }
        }
        return null;
    }

    public override bool ContinueExecute(float dt) {
        return entity?.GetBehavior<BehaviorImmobilized>()?.Bolaed == 1;
    }
}
