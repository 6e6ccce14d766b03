/*
 * Edits the server-side entity type definitions in their JSON behavior lists. Every player type
 * gets the immobilizable behavior. Other types get both the behavior and the immobilized AI task,
 * but only if they already have a taskai behavior and pass the config rules, which check the
 * always list, land habitat, the never list, excluded tags and weight in that order. The number
 * and codes of catchable creature types are then logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace Bola;

/// <summary>
/// Decides which creature types the bola can catch and equips that behavior.
/// </summary>
internal static class BolaTargets
{
    public const string BehaviorCode = "bola.immobilizable";
    public const string AiTaskCode = "bola.immobilizedcommand";

    /// <summary>Equips the catchable behavior on players and every catchable creature, and adds the immobilized task to the creatures' AI.</summary>
    public static void Apply(ICoreAPI api, BolaConfig config, ILogger logger)
    {
        TagSetFast excludedTags = ExcludedTagSet(api, config.excludedTags, logger);
        AssetLocation[] never = Patterns(config.neverBolaable);
        AssetLocation[] always = Patterns(config.alwaysBolaable);

        List<string> catchable = new();
        foreach (EntityProperties type in api.World.EntityTypes)
        {
            // Types without a server behavior list are skipped entirely, player types included.
            if (type?.Code == null || type.Server?.BehaviorsAsJsonObj == null) continue;

            // Player types get the behavior without any config filtering and without an AI task,
            // and they are not counted as catchable.
            if (type.Class == "EntityPlayer")
            {
                AddBehavior(type);
                continue;
            }

            int taskAi = IndexOf(type.Server.BehaviorsAsJsonObj, "taskai");
            // A creature without a taskai behavior is never made catchable, since the task would
            // have nowhere to go.
            if (taskAi < 0 || !IsCatchable(type, config, excludedTags, never, always)) continue;

            AddAiTask(type.Server.BehaviorsAsJsonObj, taskAi);
            AddBehavior(type);
            catchable.Add(type.Code.ToString());
        }

        logger.Notification("{0} creature types can be caught in a bola", catchable.Count);
        logger.Debug("Catchable in a bola: {0}", string.Join(", ", catchable));
    }

    private static bool IsCatchable(EntityProperties type, BolaConfig config, TagSetFast excludedTags, AssetLocation[] never, AssetLocation[] always)
    {
        // A match on the always list wins over every other rule, including habitat and weight; the
        // never list applies only to land creatures.
        if (always.Any(pattern => WildcardUtil.Match(pattern, type.Code))) return true;
        if (type.Habitat != EnumHabitat.Land) return false;
        if (never.Any(pattern => WildcardUtil.Match(pattern, type.Code))) return false;
        if (type.Tags.Overlaps(ref excludedTags)) return false;
        // A weight exactly equal to maxWeight still counts as catchable.
        return type.Weight <= config.maxWeight;
    }

    /// <summary>
    /// Tags that match nothing are skipped with a notice instead of disabling the whole set.
    /// </summary>
    private static TagSetFast ExcludedTagSet(ICoreAPI api, string[] tags, ILogger logger)
    {
        TagSetFast set = TagSetFast.Empty;
        TagSetFast tagSet = default;
        // A null tag list is treated as empty, which excludes nothing.
        foreach (string tag in tags ?? Array.Empty<string>())
        {
            if (api.EntityTagRegistry.TryCreateTagSet(ref tagSet, tag) == TagRegistryError.None)
            {
                // Valid tags are merged, so a type carrying any one of them is excluded.
                set |= tagSet;
            } else
            {
                logger.Notification("Bola config: no entity has the tag '{0}', ignored", tag);
            }
        }
        return set;
    }

    private static AssetLocation[] Patterns(string[] codes)
    {
        return (codes ?? Array.Empty<string>()).Select(code => new AssetLocation(code)).ToArray();
    }

    private static int IndexOf(JsonObject[] behaviors, string code)
    {
        for (int i = 0; i < behaviors.Length; i++)
        {
            if (behaviors[i]["code"].AsString() == code) return i;
        }
        return -1;
    }

    /// <summary>Equips the catchable behavior server and client side, the same handler serves both.</summary>
    private static void AddBehavior(EntityProperties type)
    {
        type.Server.BehaviorsAsJsonObj = WithBehavior(type.Server.BehaviorsAsJsonObj);
        if (type.Client != null)
        {
            type.Client.BehaviorsAsJsonObj = WithBehavior(type.Client.BehaviorsAsJsonObj);
        }
    }

    private static JsonObject[] WithBehavior(JsonObject[] behaviors)
    {
        if (behaviors == null) behaviors = Array.Empty<JsonObject>();
        // Returns the list unchanged if the behavior is already present, so applying it twice adds
        // no duplicate.
        if (IndexOf(behaviors, BehaviorCode) >= 0) return behaviors;
        // The new behavior is placed before the existing ones.
        return new JsonObject[] { new(new JObject { ["code"] = BehaviorCode }) }.Concat(behaviors).ToArray();
    }

    /// <summary>Adds the immobilized task to the creature type's taskai, leaving the existing tasks untouched.</summary>
    private static void AddAiTask(JsonObject[] behaviors, int taskAi)
    {
        // Edits a deep copy and puts a new JsonObject into the array slot, so the token held by
        // the original JsonObject stays unchanged.
        JToken token = behaviors[taskAi].Token.DeepClone();
        if (token["aitasks"] is not JArray tasks)
        {
            tasks = new JArray();
            token["aitasks"] = tasks;
        }
        // Skips types whose taskai already lists the task, so no duplicate is added.
        if (tasks.Any(task => (string)task["code"] == AiTaskCode)) return;
        tasks.Add(new JObject
        {
            ["code"] = AiTaskCode,
            ["priority"] = 5,
            ["priorityForCancel"] = 4.9
        });
        behaviors[taskAi] = new JsonObject(token);
    }
}
