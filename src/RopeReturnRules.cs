/*
 * Holds three weighted rope-return tables, for catchable hits, uncatchable hits and ground
 * impacts, and draws an amount from one of them by roulette selection. protobuf-net serializes the
 * rules using the numbered members.
 */
#nullable enable

using System;
using ProtoBuf;

namespace Bola;

/**
 * Probability mass function over the number of rope returned. Each event
 * outcome draws once from its own distribution; weights are normalized at
 * draw time, so they need not sum to 1.
 */
[ProtoContract]
public class RopeReturnOutcome {
	[ProtoMember(1)]
	public int amount;

	[ProtoMember(2)]
	public float weight;

	public RopeReturnOutcome() { }

	public RopeReturnOutcome(int amount, float weight) {
		this.amount = amount;
		this.weight = weight;
	}
}

[ProtoContract]
public class RopeReturnRules {
	[ProtoMember(1, OverwriteList = true)]
	public RopeReturnOutcome[] catchableHit = Array.Empty<RopeReturnOutcome>();

	[ProtoMember(2, OverwriteList = true)]
	public RopeReturnOutcome[] uncatchableHit = Array.Empty<RopeReturnOutcome>();

	[ProtoMember(3, OverwriteList = true)]
	public RopeReturnOutcome[] groundImpact = Array.Empty<RopeReturnOutcome>();

	/// <summary>
	/// In the defaults, ground impact weights sum to 1, giving 2 rope half the time, while
	/// catchable hits always return 0.
	/// </summary>
	public RopeReturnRules() {
		catchableHit = new RopeReturnOutcome[] {
				new RopeReturnOutcome(0, 1f),
		};

		uncatchableHit = new RopeReturnOutcome[] {
				new RopeReturnOutcome(1, 0.33f),
				new RopeReturnOutcome(2, 0.67f),
		};

		groundImpact = new RopeReturnOutcome[] {
				new RopeReturnOutcome(0, 0.0625f),
				new RopeReturnOutcome(2, 0.5f),
				new RopeReturnOutcome(3, 0.25f),
				new RopeReturnOutcome(4, 0.1875f),
		};
	}

	/// <summary>
	/// Deep-copies each table so the new rules share no outcome objects with previous. Null tables
	/// become empty, and null entries stay null.
	/// </summary>
	public RopeReturnRules(RopeReturnRules? previous) {
		catchableHit = Copy(previous?.catchableHit);
		uncatchableHit = Copy(previous?.uncatchableHit);
		groundImpact = Copy(previous?.groundImpact);
	}

	public int ChooseCatchableHit(Random random) => Choose(catchableHit, random);

	public int ChooseUncatchableHit(Random random) => Choose(uncatchableHit, random);

	public int ChooseGroundImpact(Random random) => Choose(groundImpact, random);

	private static int Choose(RopeReturnOutcome[] outcomes, Random random) {
		if (outcomes == null || random == null) {
			return 0;
		}

		double total = 0;
		foreach (RopeReturnOutcome outcome in outcomes) {
			if (IsUsable(outcome)) {
				total += outcome.weight;
			}
		}

		// A table with no usable weight, including an empty one, yields 0 rope.
		if (total <= 0) {
			return 0;
		}

		// With the ground defaults and a roll of 0.6, the pick passes 0.0625 (leaving 0.5375),
		// passes 0.5 (leaving 0.0375), then falls under 0.25 and returns 3.
		double pick = random.NextDouble() * total;
		foreach (RopeReturnOutcome outcome in outcomes) {
			if (!IsUsable(outcome)) {
				continue;
			}

			if (pick < outcome.weight) {
				// Negative amounts are returned as 0.
				return Math.Max(0, outcome.amount);
			}

			pick -= outcome.weight;
		}

		return 0;
	}

	/// <summary>
	/// Both passes use this check, so the total and the walk skip the same entries. Null, zero,
	/// negative, NaN and infinite weights are ignored.
	/// </summary>
	private static bool IsUsable(RopeReturnOutcome outcome) {
		return outcome != null && outcome.weight > 0
								&& !float.IsNaN(outcome.weight)
								&& !float.IsInfinity(outcome.weight);
	}

	private static RopeReturnOutcome[] Copy(RopeReturnOutcome[]? source) {
		if (source == null) {
			return Array.Empty<RopeReturnOutcome>();
		}

		RopeReturnOutcome[] copy = new RopeReturnOutcome[source.Length];
		for (int i = 0; i < source.Length; i++) {
			RopeReturnOutcome outcome = source[i];
			copy[i] = outcome == null ? null! : new RopeReturnOutcome(outcome.amount, outcome.weight);
		}
		return copy;
	}
}
