/*
 * Renders a custom-painted WinForms card in one of four states and cross-fades from the old
 * picture to the new one. Each Show method builds a content key and hands it to Apply. Apply
 * ignores a repeated key, snapshots the current picture into a bitmap when animation can run,
 * replaces the shared fields and requests a repaint. OnPaint draws the new state through
 * DrawPanel, then lays the snapshot over it with opacity falling as fade rises. One 33 ms timer
 * advances the fade, the scanning pill and the severity pulse, and stops itself once nothing
 * moves; WakeEffects starts it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

/// <summary>
/// The advice card, drawn whole onto the notice. It has no child controls,
/// so nothing else draws a border or a sub-box.
/// It has four moods: scanning, all clear, a plain message, and a piece of
/// advice. Advice shows the headline in a severity-coloured callout, the
/// problem, the numbered steps, a restart badge when a restart is needed
/// and, where there is room, the path and details of what was found.
/// </summary>
internal sealed class CleanupAdvicePanel : Control {
	/// <summary>
	/// Idle holds a caller-supplied title and body. Advice is the only state that reads the advice
	/// field.
	/// </summary>
	private enum PanelState { Scanning, AllClear, Idle, Advice }

	/// <summary>
	/// The field starts in Scanning, but contentKey starts empty, so the first ShowScanning call
	/// still goes through Apply.
	/// </summary>
	private PanelState state = PanelState.Scanning;
	/// <summary>
	/// Identifies what is on screen. Apply compares each new key with it to skip redundant repaints
	/// and fades.
	/// </summary>
	private string contentKey = "";
	private Advice advice;
	private string idleTitle = "";
	private string idleBody = "";
	private string detailPath = "";
	private string detailText = "";
	/// <summary>
	/// scanPhase stays in [0,1) and is the pill's share of its travel. pulsePhase grows without
	/// bound and is used as a radian angle for Math.Sin.
	/// </summary>
	private float scanPhase;
	private float pulsePhase;
	/// <summary>
	/// Runs from 0 to 1; at 1 the snapshot is no longer drawn. fadingOut belongs to this control
	/// and is disposed when a fade completes, when it is replaced, or in Dispose.
	/// </summary>
	private float fade = 1f;
	private Bitmap fadingOut;
	/// <summary>
	/// Recomputed by DrawAdvice on each advice paint; in other states it keeps the last value
	/// computed.
	/// </summary>
	private Rectangle calloutBounds;

	/// <summary>
	/// 33 ms gives roughly 30 ticks a second.
	/// </summary>
	private readonly Timer effects = new Timer { Interval = 33 };

	internal CleanupAdvicePanel() {
		// UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer keeps all drawing in
		// OnPaint without flicker between frames. SupportsTransparentBackColor is required before
		// a Transparent BackColor is accepted.
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
			| ControlStyles.SupportsTransparentBackColor
			| ControlStyles.AllPaintingInWmPaint
			| ControlStyles.OptimizedDoubleBuffer, true);
		BackColor = Color.Transparent;
		TabStop = false;
		AccessibleRole = AccessibleRole.Pane;
		AccessibleName = "Checking this PC";
		// When animations are off, the tick stops the timer at once with no repaint. Otherwise it
		// advances whatever is moving and repaints once.
		effects.Tick += delegate {
			if (!CleanupMotion.Animating(this)) { effects.Stop(); return; }
			bool hadMovement = false;
			if (fade < 1f) {
				// A step of 0.15 finishes a fade in 7 ticks: 0.15 × 7 = 1.05, capped at 1, about
				// 230 ms.
				fade = Math.Min(1f, fade + 0.15f);
				// On the tick that reaches 1 the snapshot is freed and no movement is reported for
				// the fade, so the timer can stop after this last repaint.
				if (fade >= 1f && fadingOut != null) { fadingOut.Dispose(); fadingOut = null; }
				else hadMovement = true;
			}
			if (state == PanelState.Scanning) {
				// At 0.016 per tick one sweep takes about 63 ticks, roughly two seconds.
				// Subtracting instead of resetting keeps the overshoot.
				scanPhase += 0.016f; if (scanPhase >= 1f) scanPhase -= 1f;
				hadMovement = true;
			}
			if (Pulsing) { pulsePhase += 0.09f; hadMovement = true; }
			// Invalidate still runs after Stop, so the finished frame is painted. From then on
			// DrawScanning and DrawAdvice see the timer disabled and draw their resting forms.
			if (!hadMovement) effects.Stop();
			Invalidate();
		};
	}

	/// <summary>
	/// Any advice severity other than Info pulses the callout's colour bar.
	/// </summary>
	private bool Pulsing {
		get { return state == PanelState.Advice && advice != null && advice.Severity != AdviceSeverity.Info; }
	}

	/// <summary>
	/// Reports whether the effects timer is currently running.
	/// </summary>
	internal bool EffectsActive { get { return effects.Enabled; } }
	/// Test hooks: the callout's exact colour-bar bounds and what is showing.
	internal Rectangle CalloutBounds { get { return calloutBounds; } }
	internal string StateName { get { return state.ToString(); } }
	internal string Headline { get { return advice == null ? null : advice.Headline; } }
	internal string ActionWord { get { return advice == null ? null : advice.Action; } }
	/// <summary>
	/// Reflects only whether a restart is asked for; DrawAdvice still leaves the badge out when it
	/// does not fit.
	/// </summary>
	internal bool RestartBadgeShown { get { return state == PanelState.Advice && advice != null && advice.RestartNeeded; } }

	/// The timer stops when nothing moves or animations are off; every call
	/// that changes what is shown starts it again whenever something may run.
	internal void WakeEffects() {
		bool needed = fade < 1f || state == PanelState.Scanning || Pulsing;
		// Without a window handle the timer is not started; OnHandleCreated calls this again
		// later.
		if (needed && IsHandleCreated && CleanupMotion.Animating(this)) effects.Start();
	}

	/// If the handle comes after the first change of content, nothing else
	/// would start the effects once the window is up.
	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		WakeEffects();
	}

	internal void ShowScanning() {
		Apply("scanning", PanelState.Scanning, null, null,
			"Checking this PC", "Installed apps, running programs and common folders are being read.");
	}
	internal void ShowAllClear() {
		Apply("allclear", PanelState.AllClear, null, null,
			"All clear", "No software named by the Syphon Shield was found.");
	}
	internal void ShowIdle(string title, string body) {
		// Title and body are part of the key, so a different message refreshes and the same
		// message repeated is skipped.
		Apply("idle|" + title + "|" + body, PanelState.Idle, null, null, title, body);
	}
	internal void ShowAdvice(Advice next, Finding finding) {
		// Null advice is ignored and the current content stays. A null finding or null finding
		// fields become empty strings, so the key and details are never null.
		if (next == null) return;
		string name = finding == null ? "" : (finding.Name ?? "");
		string path = finding == null ? "" : (finding.Path ?? "");
		string details = finding == null ? "" : (finding.Details ?? "");
		// The key joins every field that affects the drawing, steps joined by newlines. A change
		// to any one field refreshes and fades; an identical resend does nothing.
		string key = "advice|" + next.Headline + "|" + next.Problem + "|" + next.Severity + "|"
			+ next.RestartNeeded + "|" + next.Action + "|" + String.Join("\n", next.Steps ?? new string[0])
			+ "|" + name + "|" + path + "|" + details;
		// The details array always holds exactly two entries, path then details, matching the
		// indices Apply reads.
		Apply(key, PanelState.Advice, next, new[] { path, details }, next.Headline, next.Problem);
	}

	private void Apply(string key, PanelState next, Advice given, string[] details,
			string title, string body) {
		if (key == contentKey) return; // the same content again
		// The snapshot is taken only with a handle, a non-zero size and animations on. Otherwise
		// the new content appears at once and fade is left as it is.
		if (IsHandleCreated && Width > 0 && Height > 0 && CleanupMotion.Animating(this)) {
			// The thing on screen now fades out over the thing being asked for.
			if (fadingOut != null) fadingOut.Dispose();
			// A premultiplied ARGB bitmap keeps the areas outside the rounded corners transparent
			// in the snapshot.
			fadingOut = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
			using (Graphics shot = Graphics.FromImage(fadingOut)) DrawPanel(shot);
			// Resetting fade here makes WakeEffects below see fade < 1 and start the timer.
			fade = 0f;
		}
		contentKey = key;
		state = next;
		advice = given;
		// Non-advice states pass null details, which clears both detail lines.
		detailPath = details == null ? "" : details[0];
		detailText = details == null ? "" : details[1];
		// Every state stores its title and body here. Scanning draws only idleBody; Advice uses
		// these two only for the accessible name.
		idleTitle = title;
		idleBody = body;
		// The pulse restarts from zero on every content change.
		pulsePhase = 0f;
		// Mirrors the visible text, for example "All clear. No software named by the Syphon Shield
		// was found."
		AccessibleName = title + ". " + body;
		Invalidate();
		WakeEffects();
	}

	protected override void OnPaint(PaintEventArgs e) {
		// The new content is drawn first and the snapshot goes over it at opacity 1 − fade; at
		// fade 0.45 the old picture shows at 55%.
		DrawPanel(e.Graphics);
		if (fadingOut != null && fade < 1f) {
			using (ImageAttributes fader = new ImageAttributes()) {
				ColorMatrix matrix = new ColorMatrix();
				// A new ColorMatrix is the identity, so only the alpha channel is scaled.
				matrix.Matrix33 = 1f - fade; // opacity rides the alpha channel
				fader.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
				e.Graphics.DrawImage(fadingOut,
					new Rectangle(0, 0, fadingOut.Width, fadingOut.Height),
					0, 0, fadingOut.Width, fadingOut.Height, GraphicsUnit.Pixel, fader);
			}
		}
	}

	private void DrawPanel(Graphics g) {
		// Width − 1 and Height − 1 keep the outline pen inside the right and bottom edges. Below
		// 20 px either way nothing is drawn and the area stays transparent.
		Rectangle full = new Rectangle(0, 0, Width - 1, Height - 1);
		if (full.Width < 20 || full.Height < 20) return;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		int radius = CleanupLook.Px(10);
		int header = CleanupLook.Px(40);
		int inset = CleanupLook.Px(16);
		using (GraphicsPath body = CleanupLook.Rounded(full, radius)) {
			using (SolidBrush face = new SolidBrush(CleanupLook.NoticeBody)) g.FillPath(face, body);
			Region previous = g.Clip;
			// Clipping to the rounded body lets the header and gold rule be filled as plain
			// rectangles that still follow the top corners.
			g.SetClip(body);
			using (SolidBrush bar = new SolidBrush(CleanupLook.NoticeNavy)) {
				g.FillRectangle(bar, 0, 0, Width, header);
			}
			using (SolidBrush gold = new SolidBrush(CleanupLook.NoticeGold)) {
				g.FillRectangle(gold, 0, header, Width, CleanupLook.Px(2));
			}
			TextRenderer.DrawText(g, "What the Shield found",
				CleanupLook.TextFont("Segoe UI Semibold", 10f, FontStyle.Regular),
				new Rectangle(CleanupLook.Px(14), 0, Width - CleanupLook.Px(28), header),
				Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
					| TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
			// The clip is restored before the content is drawn, and the saved Region is disposed
			// once it has been put back.
			g.Clip = previous;
			previous.Dispose();
			int top = header + CleanupLook.Px(2) + CleanupLook.Px(16);
			// If Px leaves values unchanged, a 400×300 control gives full 399×299, top 58, and
			// content (16, 58, 367, 225).
			Rectangle content = new Rectangle(inset, top, full.Width - 2 * inset, full.Bottom - inset - top);
			if (content.Width > 20 && content.Height > 20) {
				// Any state other than the first three falls to DrawAdvice, which relies on advice
				// being non-null; ShowAdvice returns early on null, so Advice is never applied
				// with null.
				if (state == PanelState.Scanning) DrawScanning(g, content);
				else if (state == PanelState.AllClear) DrawAllClear(g, content);
				else if (state == PanelState.Idle) DrawIdle(g, content);
				else DrawAdvice(g, content);
			}
			// The outline is drawn last so it lies over the header and the contents.
			using (Pen line = new Pen(CleanupLook.NoticeLine)) g.DrawPath(line, body);
		}
	}

	/// Left-aligned wrapping text. Returns the pixel height consumed, which
	/// is why this takes no minimum - every caller lays down what comes next
	/// from the previous bottom instead of guessing.
	private static int WrapDraw(Graphics g, string text, Font font, Rectangle bounds, Color color) {
		// Empty text consumes no height, but the caller's added gap still applies.
		if (String.IsNullOrEmpty(text) || bounds.Width < 1) return 0;
		// The near-unbounded height measures the full wrapped text. The height of bounds is not
		// used, so the text is not clipped to it.
		int height = TextRenderer.MeasureText(g, text, font, new Size(bounds.Width, 100000),
			TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height;
		TextRenderer.DrawText(g, text, font, new Rectangle(bounds.X, bounds.Y, bounds.Width, height),
			color, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
		return height;
	}

	private void DrawScanning(Graphics g, Rectangle r) {
		int top = r.Top;
		top += WrapDraw(g, "Checking this PC…",
			CleanupLook.TextFont("Segoe UI Semibold", 11f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, r.Height), CleanupLook.NoticeNavy) + CleanupLook.Px(8);
		top += WrapDraw(g, idleBody,
			CleanupLook.TextFont("Segoe UI", 9.75f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, r.Height), CleanupLook.NoticeMuted) + CleanupLook.Px(16);
		// The pill travels only while the effects run; otherwise it rests in
		// the middle of the track.
		int barH = CleanupLook.Px(10);
		Rectangle slot = new Rectangle(r.X, top, r.Width, barH);
		using (GraphicsPath track = CleanupLook.Rounded(slot, barH)) {
			using (SolidBrush back = new SolidBrush(CleanupLook.ParchmentLow)) g.FillPath(back, track);
			// The pill is a third of the track, at least 20 px. Travel is track plus pill, so it
			// enters fully off the left and leaves fully off the right: a 300 px track gives pill
			// 100, with x running from X − 100 to X + 300.
			int pill = Math.Max(20, slot.Width / 3);
			int travel = slot.Width + pill;
			// At rest the same 300 px track puts the pill at X + 100, centred.
			int x = effects.Enabled && state == PanelState.Scanning ? slot.X - pill + (int)(scanPhase * travel)
				: slot.X + (slot.Width - pill) / 2;
			Region previous = g.Clip;
			g.SetClip(track);
			Rectangle pillRect = new Rectangle(x, slot.Y, pill, slot.Height);
			// The brush rectangle is one pixel wider on each side than the filled pill, so the
			// fill stays inside the gradient's own span.
			using (LinearGradientBrush glow = new LinearGradientBrush(
					Rectangle.Inflate(pillRect, 1, 0),
					Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)) {
				ColorBlend blend = new ColorBlend();
				// Transparent at both ends and solid gold at the centre, giving a soft-edged glow.
				blend.Colors = new[] { Color.FromArgb(0, CleanupLook.Gold), CleanupLook.Gold, Color.FromArgb(0, CleanupLook.Gold) };
				blend.Positions = new[] { 0f, 0.5f, 1f };
				glow.InterpolationColors = blend;
				g.FillRectangle(glow, pillRect);
			}
			g.Clip = previous;
			previous.Dispose();
			using (Pen line = new Pen(CleanupLook.GoldLine)) g.DrawPath(line, track);
		}
		top += slot.Height + CleanupLook.Px(16);
		WrapDraw(g, "This can take a moment. The list fills in as soon as the check finishes.",
			CleanupLook.TextFont("Segoe UI", 9f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, r.Height), CleanupLook.NoticeMuted);
	}

	private void DrawAllClear(Graphics g, Rectangle r) {
		// The tick's points are fractions of s, so the mark scales with the circle.
		int s = CleanupLook.Px(44);
		Rectangle circle = new Rectangle(r.X, r.Top, s, s);
		using (SolidBrush fill = new SolidBrush(CleanupLook.AllClearGreen)) g.FillEllipse(fill, circle);
		using (Pen tick = new Pen(Color.White, CleanupLook.Px(4))) {
			tick.StartCap = LineCap.Round;
			tick.EndCap = LineCap.Round;
			g.DrawLines(tick, new[] {
				new PointF(circle.X + s * 0.27f, circle.Y + s * 0.53f),
				new PointF(circle.X + s * 0.44f, circle.Y + s * 0.70f),
				new PointF(circle.X + s * 0.74f, circle.Y + s * 0.33f)
			});
		}
		// The heading takes the space right of the circle at the same height and is centred
		// vertically against it.
		Rectangle heading = new Rectangle(circle.Right + CleanupLook.Px(12), circle.Y,
			r.Right - circle.Right - CleanupLook.Px(12), s);
		TextRenderer.DrawText(g, "All clear",
			CleanupLook.TextFont("Segoe UI", 13f, FontStyle.Bold), heading,
			CleanupLook.AllClearGreen, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
		int top = circle.Bottom + CleanupLook.Px(16);
		top += WrapDraw(g,
			"No software named by the Syphon Shield was found on this PC. Start SyphonPC and log in again.",
			CleanupLook.TextFont("Segoe UI", 9.75f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, r.Height), CleanupLook.NoticeInk) + CleanupLook.Px(12);
		WrapDraw(g, "If login still fails, use Copy details and send the report to support.",
			CleanupLook.TextFont("Segoe UI", 9f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, r.Height), CleanupLook.NoticeMuted);
	}

	private void DrawIdle(Graphics g, Rectangle r) {
		int top = r.Top;
		top += WrapDraw(g, idleTitle,
			CleanupLook.TextFont("Segoe UI Semibold", 11f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, r.Height), CleanupLook.NoticeNavy) + CleanupLook.Px(8);
		WrapDraw(g, idleBody,
			CleanupLook.TextFont("Segoe UI", 9.75f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, r.Height), CleanupLook.NoticeMuted);
	}

	private void DrawAdvice(Graphics g, Rectangle r) {
		CalloutStyle style = CalloutStyle.For(advice.Severity);
		Font adviceHead = CleanupLook.TextFont("Segoe UI", 11.5f, FontStyle.Bold);
		Font adviceText = CleanupLook.TextFont("Segoe UI", 9.75f, FontStyle.Regular);
		int bar = CleanupLook.Px(5);
		int pad = CleanupLook.Px(12);
		// Leaves room for the colour bar and padding on both sides of the headline.
		int textWidth = r.Width - bar - 2 * pad;

		// The callout: a rounded box with one colour-bar edge in the
		// colours of its severity.
		Size calloutSize = TextRenderer.MeasureText(g, advice.Headline, adviceHead,
			new Size(textWidth, 100000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
		int calloutText = calloutSize.Height;
		// The callout spans the full content width and is as tall as the wrapped headline plus
		// padding above and below.
		calloutBounds = new Rectangle(r.X, r.Top, r.Width, pad + calloutText + pad);
		using (GraphicsPath box = CleanupLook.Rounded(calloutBounds, CleanupLook.Px(6))) {
			using (SolidBrush paperFill = new SolidBrush(style.Back)) g.FillPath(paperFill, box);
			Region previous = g.Clip;
			g.SetClip(box);
			// Alpha swings between 185 (sine −1) and 255 (sine 1). When not pulsing or when the
			// timer is stopped, the bar is solid.
			int alpha = Pulsing && effects.Enabled
				? 185 + (int)(70 * (0.5 + 0.5 * Math.Sin(pulsePhase))) : 255;
			using (SolidBrush edge = new SolidBrush(Color.FromArgb(alpha, style.Bar))) {
				g.FillRectangle(edge, calloutBounds.X, calloutBounds.Y, bar, calloutBounds.Height);
			}
			g.Clip = previous;
			previous.Dispose();
			using (Pen rule = new Pen(style.Line)) g.DrawPath(rule, box);
		}
		// Drawn after the clip is restored, offset past the bar and padding, inside the measured
		// height.
		TextRenderer.DrawText(g, advice.Headline, adviceHead,
			new Rectangle(r.X + bar + pad, r.Top + pad, textWidth, calloutText), style.Title,
			TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);

		int top = calloutBounds.Bottom + CleanupLook.Px(16);
		int numberWidth = CleanupLook.Px(22);
		Font numbers = CleanupLook.TextFont("Segoe UI", 8.75f, FontStyle.Bold);
		string badge = "↻ Restart Windows needed";
		Size problemSize = TextRenderer.MeasureText(g, advice.Problem, adviceText,
			new Size(r.Width, 100000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
		int problemHeight = problemSize.Height;
		string[] steps = advice.Steps ?? new string[0];

		// The details sit at the bottom of the card only when everything
		// above them fits; otherwise they are left out.
		int stepsHeight = steps.Length == 0 ? 0 : CleanupLook.Px(16) + CleanupLook.Px(4);
		foreach (string step in steps) {
			string number, rest;
			SplitStep(step, out number, out rest);
			stepsHeight += TextRenderer.MeasureText(g, rest, adviceText,
				new Size(r.Width - numberWidth, 100000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + CleanupLook.Px(4);
		}
		// The badge estimate is its text height plus the pill's vertical padding of 2 × 4 and an 8
		// px margin.
		int awareHeight = advice.RestartNeeded ? TextRenderer.MeasureText(g, badge, numbers).Height
			+ 2 * CleanupLook.Px(4) + CleanupLook.Px(8) : 0;
		int contentHeight = problemHeight + CleanupLook.Px(12) + stepsHeight + awareHeight;
		int detailTop = DetailsWellTop(g, r);
		// Example: detailTop 240, top 120, contentHeight 100. Then 240 ≥ 232, so the details show
		// and content stops at 236. With contentHeight 110 the check fails, the details are
		// dropped and content may reach r.Bottom.
		bool detailsAtBottom = detailTop >= top + contentHeight + CleanupLook.Px(12);
		int contentLimit = detailsAtBottom ? detailTop - CleanupLook.Px(4) : r.Bottom;

		// Whatever does not fit is left out.
		if (top + problemHeight <= contentLimit) {
			TextRenderer.DrawText(g, advice.Problem, adviceText,
				new Rectangle(r.X, top, r.Width, problemHeight), CleanupLook.NoticeInk,
				TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
			top += problemHeight + CleanupLook.Px(12);
		}
		// The section starts only with 40 px of room for the label and at least a first step.
		if (steps.Length > 0 && top + CleanupLook.Px(40) <= contentLimit) {
			TextRenderer.DrawText(g, "WHAT TO DO",
				CleanupLook.TextFont("Segoe UI", 8f, FontStyle.Bold), new Rectangle(r.X, top, r.Width, CleanupLook.Px(16)),
				CleanupLook.NoticeMuted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
			top += CleanupLook.Px(16) + CleanupLook.Px(4);
			for (int i = 0; i < steps.Length; i++) {
				string number, rest;
				SplitStep(steps[i], out number, out rest);
				int stepHeight = TextRenderer.MeasureText(g, rest, adviceText,
					new Size(r.Width - numberWidth, 100000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
				// Drawing stops at the first step that does not fit, so later, shorter steps are
				// not drawn either.
				if (top + stepHeight > contentLimit) break;
				// The number column is drawn only when SplitStep found a leading number.
				if (number != null) {
					TextRenderer.DrawText(g, number, CleanupLook.TextFont("Segoe UI", 9.75f, FontStyle.Bold),
						new Rectangle(r.X, top, numberWidth, CleanupLook.Px(20)), CleanupLook.GoldDeep,
						TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
				}
				TextRenderer.DrawText(g, rest, adviceText,
					new Rectangle(r.X + numberWidth, top, r.Width - numberWidth, stepHeight), CleanupLook.NoticeInk,
					TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
				top += stepHeight + CleanupLook.Px(4);
			}
			top += CleanupLook.Px(4);
		}

		// The badge sits wherever the steps ended, or directly under the problem when the steps
		// section was skipped.
		if (advice.RestartNeeded) {
			Size badgeSize = TextRenderer.MeasureText(g, badge, numbers);
			Rectangle pill = new Rectangle(r.X, top,
				badgeSize.Width + 2 * CleanupLook.Px(10), badgeSize.Height + 2 * CleanupLook.Px(4));
			// The badge is dropped rather than drawn across the limit.
			if (pill.Bottom <= contentLimit) {
				using (GraphicsPath capsule = CleanupLook.Rounded(pill, pill.Height)) {
					using (SolidBrush backing = new SolidBrush(Color.FromArgb(251, 238, 209)))
						g.FillPath(backing, capsule);
					using (Pen rim = new Pen(CleanupLook.GoldDeep)) g.DrawPath(rim, capsule);
				}
				TextRenderer.DrawText(g, badge, numbers, pill, Color.FromArgb(122, 78, 0),
					TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			}
		}

		// Below the steps and the badge, which stop above it, so nothing
		// overlaps.
		if (detailsAtBottom) DrawDetailsWell(g, r, detailTop);
	}

	/// Steps may arrive as "1. rest" - the number is split off and drawn in
	/// its own column.
	private static void SplitStep(string step, out string number, out string rest) {
		rest = step ?? "";
		number = null;
		int dot = rest.IndexOf(". ", StringComparison.Ordinal);
		// "12. Open Settings" gives dot 2 and a digits-only prefix, so number is "12." and rest is
		// "Open Settings". "Step 3. x" has dot 6 and is left whole. A leading ". " has dot 0 and
		// is left whole.
		if (dot > 0 && dot <= 2
			&& rest.Substring(0, dot).Trim(new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }).Length == 0) {
			number = rest.Substring(0, dot + 1);
			rest = rest.Substring(dot + 2);
		}
	}

	/// Up to two lines, the path then the details of what was found; either
	/// or both may be absent, and with neither the well does not draw.
	private string[] DetailLines() {
		List<string> lines = new List<string>(2);
		if (!String.IsNullOrEmpty(detailPath)) lines.Add(detailPath);
		if (!String.IsNullOrEmpty(detailText)) lines.Add(detailText);
		return lines.ToArray();
	}

	private int DetailsWellTop(Graphics g, Rectangle r) {
		string[] lines = DetailLines();
		// With no lines this returns r.Bottom; DrawAdvice may then choose the bottom layout, but
		// DrawDetailsWell returns early.
		if (lines.Length == 0) return r.Bottom;
		// "Ag" covers ascender and descender, giving one monospace line height.
		int lineHeight = TextRenderer.MeasureText(g, "Ag", CleanupLook.TextFont("Consolas", 8.25f, FontStyle.Regular)).Height;
		int height = 2 * CleanupLook.Px(8) + lines.Length * lineHeight;
		// The well's full height is the label (16), a gap (4) and the box. Two lines of 13 px give
		// a box of 16 + 26 = 42, so the top is r.Bottom − 62.
		return r.Bottom - height - CleanupLook.Px(16) - CleanupLook.Px(4);
	}

	private void DrawDetailsWell(Graphics g, Rectangle r, int top) {
		string[] lines = DetailLines();
		if (lines.Length == 0 || top <= r.Top) return;
		Font mono = CleanupLook.TextFont("Consolas", 8.25f, FontStyle.Regular);
		int lineHeight = TextRenderer.MeasureText(g, "Ag", mono).Height;
		TextRenderer.DrawText(g, "Details",
			CleanupLook.TextFont("Segoe UI Semibold", 8.25f, FontStyle.Regular),
			new Rectangle(r.X, top, r.Width, CleanupLook.Px(16)), CleanupLook.NoticeMuted,
			TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
		Rectangle panel = new Rectangle(r.X, top + CleanupLook.Px(16) + CleanupLook.Px(4), r.Width,
			2 * CleanupLook.Px(8) + lines.Length * lineHeight);
		using (GraphicsPath box = CleanupLook.Rounded(panel, CleanupLook.Px(8))) {
			using (SolidBrush back = new SolidBrush(CleanupLook.NoticeWell)) g.FillPath(back, box);
			using (Pen line = new Pen(CleanupLook.NoticeLine)) g.DrawPath(line, box);
		}
		int y = panel.Y + CleanupLook.Px(8);
		for (int i = 0; i < lines.Length; i++) {
			// The path line uses PathEllipsis, which trims the middle and keeps the file name
			// visible. The match is by value, so a details text equal to the path is trimmed the
			// same way.
			TextFormatFlags path = lines[i] == detailPath ? TextFormatFlags.PathEllipsis : TextFormatFlags.EndEllipsis;
			TextRenderer.DrawText(g, lines[i], mono,
				new Rectangle(panel.X + CleanupLook.Px(8), y, panel.Width - 2 * CleanupLook.Px(8), lineHeight),
				Color.FromArgb(60, 66, 76), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | path);
			y += lineHeight;
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			// Frees the timer and any snapshot still held from an unfinished fade.
			effects.Dispose();
			if (fadingOut != null) fadingOut.Dispose();
		}
		base.Dispose(disposing);
	}
}
