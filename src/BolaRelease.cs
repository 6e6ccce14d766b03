/*
 * Defines the release packet, which carries a target entity ID and a hold step as protobuf fields
 * 1 and 2, along with the two checks that client and server both use to decide whether a release
 * hold is valid.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Bola;

[ProtoContract]
public class BolaReleaseMessage
{
    [ProtoMember(1)]
    public long EntityId;

    [ProtoMember(2)]
    public BolaReleaseStep Step;
}

/// <summary>
/// Helpers shared by the client holding logic and the server validation that mirrors it.
/// </summary>
internal static class BolaRelease
{
    /// <summary>
    /// An entity counts as caught only while the "immobilized" integer in its "bola" watched tree
    /// is positive; a null entity or a missing tree gives false.
    /// </summary>
    public static bool IsBolaed(Entity entity)
    {
        if (entity == null) return false;
        return entity.WatchedAttributes.GetTreeAttribute("bola")?.GetInt("immobilized") > 0;
    }

    /// <summary>Right click only releases a creature while sneaking with an empty hand.</summary>
    public static bool IsHolding(EntityAgent byEntity) => byEntity.Controls.Sneak && (byEntity.RightHandItemSlot?.Empty ?? false);
}
