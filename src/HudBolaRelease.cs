/*
 * Draws a release-progress ring at the screen centre from BolaReleaseClient.Progress, polling it
 * every 20 ms. The HUD opens while progress is zero or more, closes when it is negative, and
 * redraws the ring while open. The dialog is composed once the player's own data arrives.
 */
#nullable enable

using Cairo;
using Vintagestory.API.Client;

namespace Bola;

internal class HudBolaRelease : HudElement {
	private static readonly double[] FillColor = [0.95, 0.85, 0.55, 0.9];
	private static readonly double[] BackColor = [0, 0, 0, 0.4];

	private const double Size = 56;
	private const double LineWidth = 5;
	private const int RedrawMs = 20;

	private readonly BolaReleaseClient release;
	private GuiElementCustomDraw? ring;

	public HudBolaRelease(ICoreClientAPI capi, BolaReleaseClient release) : base(capi) {
		this.release = release;
		capi.Event.RegisterGameTickListener(_ => Update(), RedrawMs);
	}

	public override bool Focusable => false;

	public override string? ToggleKeyCombinationCode => null;

	public override bool ShouldReceiveKeyboardEvents() => false;

	public override bool ShouldReceiveMouseEvents() => false;

	public override void OnOwnPlayerDataReceived() => Compose();

	private void Compose() {
		ElementBounds bounds = ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 0, Size, Size);
		ElementBounds ringBounds = ElementBounds.Fixed(0, 0, Size, Size);

		SingleComposer = capi.Gui.CreateCompo("bola-release", bounds)
			.AddDynamicCustomDraw(ringBounds, Draw, "ring")
			.Compose(true);

		// Stays null until composition, which is why Update redraws it through a null check.
		ring = (GuiElementCustomDraw) SingleComposer.GetElement("ring");
	}

	private void Draw(Context ctx, ImageSurface surface, ElementBounds bounds) {
		double lineWidth = GuiElement.scaled(LineWidth);
		double cx = bounds.InnerWidth / 2;
		double cy = bounds.InnerHeight / 2;
		// Half the stroke width is subtracted so the line stays inside the bounds; unscaled, this
		// gives 28 − 2.5 = 25.5.
		double radius = System.Math.Min(cx, cy) - lineWidth / 2;
		const double start = -System.Math.PI / 2;
		const double full = 2 * System.Math.PI;

		ctx.LineWidth = lineWidth;

		ctx.SetSourceRGBA(BackColor[0], BackColor[1], BackColor[2], BackColor[3]);
		ctx.Arc(cx, cy, radius, 0, full);
		ctx.Stroke();

		float progress = release.Progress;
		if (progress <= 0) {
			return;
		}

		ctx.SetSourceRGBA(FillColor[0], FillColor[1], FillColor[2], FillColor[3]);
		// Sweeps from the top of the ring. With Cairo's downward y axis, growing angles go
		// clockwise, so a progress of 0.25 ends at the right side.
		ctx.Arc(cx, cy, radius, start, start + full * progress);
		ctx.Stroke();
	}

	private void Update() {
		bool shouldBeOpen = release.Progress >= 0;
		if (shouldBeOpen && !IsOpened()) {
			TryOpen();
		}
		else if (!shouldBeOpen && IsOpened()) {
			TryClose();
		}

		if (shouldBeOpen) {
			ring?.Redraw();
		}
	}
}
