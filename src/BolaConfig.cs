/*
 * Settings for how long bolas hold, which rope-tie generation a hold imposes, and which entities
 * qualify, serialized with protobuf-net. The copy constructor rebuilds a config from another,
 * copying collections and falling back to defaults where the source has nulls. Duration lookups go
 * through GetDuration, which prefers an exact code match, then the first wildcard match, then the
 * base time.
 */
using System.ComponentModel;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using ProtoBuf;

namespace Bola;

/// <summary>
/// ProtoMember numbers identify fields in the serialized data and must not change for existing
/// members; numbers 4 to 8 are unused here.
/// </summary>
[ProtoContract]
public class BolaConfig {
    [ProtoMember(1)] [DefaultValue(20)] public float immobilizationTime = 20;
    [ProtoMember(2)] [DefaultValue(80)] public float tiedImmobilizationTime = 80;
    [ProtoMember(3)] [DefaultValue(2)] public int maxStackSize = 2;

    [ProtoMember(9)]
    [DefaultValue(2)]
    public int bolaedGeneration = 2;

    [ProtoMember(10)]
    [DefaultValue(5)]
    public int bolaedGenerationTrappable = 5;

    [ProtoMember(11)]
    [DefaultValue(500f)]
    public float maxWeight = 500;
    [ProtoMember(12, OverwriteList = true)] public string[] excludedTags = ["mechanical", "rust-creature", "boss", "bot", "humanoid", "swarm"];
    [ProtoMember(13, OverwriteList = true)] public string[] neverBolaable = ["*:bear-*", "game:earthworm", "game:grub"];
    [ProtoMember(14, OverwriteList = true)] public string[] alwaysBolaable = [];
    [ProtoMember(15)]
    [DefaultValue(3f)] 
    public float releaseTime = 3;
    [ProtoMember(16)] public Dictionary<string, float> immobilizationTimeOverrides = new();
    [ProtoMember(17)] public Dictionary<string, float> tiedImmobilizationTimeOverrides = new();
    [ProtoMember(18)] public RopeReturnRules ropeReturnRules = new();

    public BolaConfig() { }

    /// <summary>
    /// Arrays keep the source's instances, falling back to this instance's defaults when null,
    /// while the dictionaries are copied so later edits don't reach the source. The rope rules are
    /// built anew through their copy constructor, or as defaults when null.
    /// </summary>
    public BolaConfig(BolaConfig previousConfig) {
        immobilizationTime = previousConfig.immobilizationTime;
        tiedImmobilizationTime = previousConfig.tiedImmobilizationTime;
        maxStackSize = previousConfig.maxStackSize;
        bolaedGeneration = previousConfig.bolaedGeneration;
        bolaedGenerationTrappable = previousConfig.bolaedGenerationTrappable;
        maxWeight = previousConfig.maxWeight;
        excludedTags = previousConfig.excludedTags ?? excludedTags;
        neverBolaable = previousConfig.neverBolaable ?? neverBolaable;
        alwaysBolaable = previousConfig.alwaysBolaable ?? alwaysBolaable;
        releaseTime = previousConfig.releaseTime;
        immobilizationTimeOverrides = previousConfig.immobilizationTimeOverrides == null
            ? new Dictionary<string, float>()
            : new Dictionary<string, float>(previousConfig.immobilizationTimeOverrides);
        tiedImmobilizationTimeOverrides = previousConfig.tiedImmobilizationTimeOverrides == null
            ? new Dictionary<string, float>()
            : new Dictionary<string, float>(previousConfig.tiedImmobilizationTimeOverrides);
        ropeReturnRules = previousConfig.ropeReturnRules == null
            ? new RopeReturnRules()
            : new RopeReturnRules(previousConfig.ropeReturnRules);
    }

    public float GetImmobilizationTime(string? entityCode) {
        return GetDuration(immobilizationTimeOverrides, entityCode, immobilizationTime);
    }

    public float GetTiedImmobilizationTime(string? entityCode) {
        return GetDuration(tiedImmobilizationTimeOverrides, entityCode, tiedImmobilizationTime);
    }

    /// <summary>
    /// Never returns null; a missing rules object gives a new default one on each call.
    /// </summary>
    public RopeReturnRules GetRopeReturnRules() {
        return ropeReturnRules ?? new RopeReturnRules();
    }

    /// <summary>
    /// Example: with overrides {"game:wolf-*": 30} and the code "game:wolf-male", there is no exact
    /// key, so the wildcard match returns 30. When several wildcards match, dictionary order
    /// decides. A null code or map gives the fallback.
    /// </summary>
    private static float GetDuration(Dictionary<string, float>? overrides, string? entityCode, float fallback) {
        if (entityCode == null || overrides == null) return fallback;
        if (overrides.TryGetValue(entityCode, out var exactValue)) return exactValue;

        var matchingCode = new AssetLocation(entityCode);
        foreach (var pair in overrides) {
            if (WildcardUtil.Match(new AssetLocation(pair.Key), matchingCode)) return pair.Value;
        }
        return fallback;
    }
}
