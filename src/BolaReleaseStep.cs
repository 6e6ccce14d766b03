/*
 * Steps a bola release can take: start, cancel or complete.
 */
#nullable enable

namespace Bola;

public enum BolaReleaseStep {
	Start,
	Cancel,
	Complete,
}
