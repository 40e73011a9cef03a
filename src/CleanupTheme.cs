/*
 * Shared look of the cleanup window: spacing constants, palette, DPI scaling, cached fonts,
 * embedded images and drawing helpers, plus callout colours, a motion gate and the custom controls
 * built on them. Pixel sizes go through Px, which scales logical 96-dpi values to the screen DPI
 * or an override, while fonts are sized in points and only take the ratio of the override to the
 * screen DPI. The heading's timer asks CleanupMotion on every tick and stops itself when animation
 * is off or the window is minimised; WakeEffects starts it again. The scene, frame and logo each
 * load an embedded image at construction, cache a rendered bitmap per size and dispose both with
 * the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Spacing and size constants are logical pixels at 96 dpi and must pass through Px before being
/// used as real pixels.
/// </summary>
internal static class CleanupLook {
    internal const int SpaceXS = 4;
    internal const int SpaceS = 8;
    internal const int SpaceM = 12;
    internal const int SpaceL = 16;
    internal const int SpaceXL = 24;
    internal const int ButtonHeight = 36;
    internal const int RowHeight = 36;
    internal const int AdviceWidth = 340;

    internal static readonly Color Royal = Color.FromArgb(0x0F, 0x27, 0xA8);
    internal static readonly Color Ink = Color.FromArgb(0x32, 0x23, 0x17);
    internal static readonly Color Muted = Color.FromArgb(0x56, 0x40, 0x2D);
    internal static readonly Color Gold = Color.FromArgb(0xE3, 0xA2, 0x1F);
    internal static readonly Color GoldLine = Color.FromArgb(0xD6, 0xAA, 0x5A);
    internal static readonly Color GoldDeep = Color.FromArgb(0x9B, 0x6A, 0x1E);
    internal static readonly Color Parchment = Color.FromArgb(0xFC, 0xF4, 0xE0);
    internal static readonly Color ParchmentLow = Color.FromArgb(0xF7, 0xEA, 0xD0);
    internal static readonly Color Paper = Color.FromArgb(0xFF, 0xFA, 0xF0);
    internal static readonly Color GreenTop = Color.FromArgb(0x1E, 0x7E, 0x36);
    internal static readonly Color GreenBottom = Color.FromArgb(0x14, 0x58, 0x1F);
    internal static readonly Color GreenHover = Color.FromArgb(0x23, 0x8B, 0x3D);
    internal static readonly Color GreenInk = Color.FromArgb(0xFF, 0xFC, 0xF0);
    internal static readonly Color GreenShadow = Color.FromArgb(0x14, 0x46, 0x14);
    internal static readonly Color AllClearGreen = Color.FromArgb(0x1B, 0x67, 0x36);

    internal static readonly Color NoticeNavy = Color.FromArgb(0x1F, 0x3B, 0x63);
    internal static readonly Color NoticeGold = Color.FromArgb(0xE0, 0xB2, 0x4A);
    internal static readonly Color NoticeBody = Color.White;
    internal static readonly Color NoticeWell = Color.FromArgb(0xF3, 0xF5, 0xF8);
    internal static readonly Color NoticeInk = Color.FromArgb(0x1E, 0x24, 0x30);
    internal static readonly Color NoticeMuted = Color.FromArgb(0x5A, 0x63, 0x72);
    internal static readonly Color NoticeLine = Color.FromArgb(0xD5, 0xDB, 0xE3);

    // When set, used instead of the screen DPI for scaling.
    internal static int? DpiOverride;
    /// <summary>
    /// Zero means not yet read; the desktop DPI is read once on first use and then kept for the
    /// process lifetime.
    /// </summary>
    private static int screenDpi;
    internal static int ScreenDpi {
        get {
            if (screenDpi == 0) {
                using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) {
                    screenDpi = (int)screen.DpiX;
                }
            }
            return screenDpi;
        }
    }
    /// <summary>
    /// At 96 dpi Px(12) is 12, at 144 dpi it is 12*144/96 = 18; the floor of 1 keeps even Px(0) at
    /// one pixel.
    /// </summary>
    internal static int Px(int logical) {
        return Math.Max(1, (int)Math.Round(logical * (DpiOverride ?? ScreenDpi) / 96.0));
    }
    // 1.0 unless a DPI override is set, then its ratio to the screen DPI.
    private static float FontScale {
        get {
            // An override of 192 on a 96-dpi screen gives 2.0, so a 20-point font becomes 40
            // points.
            return DpiOverride.HasValue ? DpiOverride.Value / (float)ScreenDpi : 1f;
        }
    }

    // Fonts are cached per family, scaled size and style.
    private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    /// <summary>
    /// The key uses the invariant culture so the decimal separator stays the same on any locale;
    /// the returned font is shared from the cache, so callers must not dispose it.
    /// </summary>
    internal static Font TextFont(string family, float points, FontStyle style) {
        float scaled = points * FontScale;
        string key = family + "|"
            + scaled.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "|" + (int)style;
        Font font;
        if (!fonts.TryGetValue(key, out font)) {
            font = new Font(family, scaled, style);
            fonts.Add(key, font);
        }
        return font;
    }

    /// <summary>
    /// The resource is copied into a new Bitmap so the stream and decoded source can be disposed
    /// here, since an image read from a stream needs that stream kept open; the caller owns and
    /// disposes the returned image.
    /// </summary>
    internal static Image ImageResource(string name) {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream stream = assembly.GetManifestResourceStream(name))
        using (Image source = Image.FromStream(stream)) {
            return new Bitmap(source);
        }
    }

    internal static GraphicsPath Rounded(Rectangle bounds, int diameter) {
        GraphicsPath path = new GraphicsPath();
        // The diameter is clamped to the shorter side so opposite arcs cannot overlap: a 100x20
        // rectangle asked for 30 gets 20, giving fully round ends. The caller owns the returned
        // path.
        diameter = Math.Min(diameter, Math.Min(bounds.Width, bounds.Height));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    // Four-point sparkle: outer points at `y - radius` etc., inner points at radius*0.3.
    internal static void DrawSparkle(Graphics graphics, float x, float y, float radius, int alpha) {
        // Sparkles under 2 pixels or fully transparent are skipped; this also keeps negative alpha
        // away from Color.FromArgb.
        if (radius < 2f || alpha <= 0) {
            return;
        }
        float inner = radius * 0.3f;
        using (GraphicsPath path = new GraphicsPath()) {
            path.AddPolygon(new[] {
                new PointF(x, y - radius), new PointF(x + inner, y - inner),
                new PointF(x + radius, y), new PointF(x + inner, y + inner),
                new PointF(x, y + radius), new PointF(x - inner, y + inner),
                new PointF(x - radius, y), new PointF(x - inner, y - inner)
            });
            // Alpha is capped at 255, which the heading's largest pulse (205 + 50) just reaches.
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(Math.Min(255, alpha), Gold))) {
                graphics.FillPath(brush, path);
            }
        }
    }
}

// Colours of an advice callout, by severity.
internal sealed class CalloutStyle {
    internal Color Back;
    internal Color Bar;
    internal Color Title;
    internal Color Text;
    internal Color Line;

    /// <summary>
    /// Each call builds a new instance; Info and any other value fall through to the last colour
    /// set.
    /// </summary>
    internal static CalloutStyle For(AdviceSeverity severity) {
        if (severity == AdviceSeverity.Blocked) {
            return new CalloutStyle {
                Back = Color.FromArgb(0xFD, 0xE8, 0xE8), Bar = Color.FromArgb(0xC6, 0x1A, 0x1A),
                Title = Color.FromArgb(0xA8, 0x00, 0x14), Text = Color.FromArgb(0x6E, 0x0D, 0x0D),
                Line = Color.FromArgb(0xF2, 0xB8, 0xB8)
            };
        }
        if (severity == AdviceSeverity.Warning) {
            return new CalloutStyle {
                Back = Color.FromArgb(0xFD, 0xF3, 0xDC), Bar = Color.FromArgb(0x9B, 0x6A, 0x1E),
                Title = Color.FromArgb(0x7A, 0x4E, 0x00), Text = Color.FromArgb(0x5E, 0x43, 0x0D),
                Line = Color.FromArgb(0xEB, 0xD5, 0xA8)
            };
        }
        return new CalloutStyle {
            Back = Color.FromArgb(0xE9, 0xF0, 0xFB), Bar = Color.FromArgb(0x1F, 0x3B, 0x63),
            Title = Color.FromArgb(0x15, 0x33, 0x8F), Text = Color.FromArgb(0x2A, 0x3A, 0x55),
            Line = Color.FromArgb(0xC0, 0xD2, 0xEA)
        };
    }
}

// Reduced-motion and minimised-window gate.
internal static class CleanupMotion {
    /// <summary>
    /// Action code passed to SystemParametersInfo to read the client-area animation setting into an
    /// int.
    /// </summary>
    private const uint GetClientAreaAnimation = 0x1042;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    private static extern bool SystemParametersInfo(uint action, uint parameter,
        ref int value, uint update);

    /// <summary>
    /// A forced value wins; otherwise Windows is queried on every read, and a failed call or a
    /// missing entry point counts as animations on.
    /// </summary>
    internal static bool Enabled {
        get {
            if (ForcedAnimations.HasValue) {
                return ForcedAnimations.Value;
            }
            int enabled = 1;
            try {
                // When the call reports failure the value may not have been filled, so it is reset
                // to on.
                if (!SystemParametersInfo(GetClientAreaAnimation, 0, ref enabled, 0)) {
                    enabled = 1;
                }
            } catch (EntryPointNotFoundException) {
                enabled = 1;
            }
            return enabled != 0;
        }
    }

    /// <summary>
    /// Also off while the control's form is minimised; a null control or one not yet on a form
    /// counts as visible.
    /// </summary>
    internal static bool Animating(Control control) {
        if (!Enabled) {
            return false;
        }
        Form form = control == null ? null : control.FindForm();
        return form == null || form.WindowState != FormWindowState.Minimized;
    }

    // Forces the animation decision while set.
    internal static bool? ForcedAnimations = null;
}

// Heading with gold sparkles flanking the centred text, pulsing while
// animations are enabled and the window is not minimised.
internal sealed class CleanupHeading : Control {
    /// <summary>
    /// Radians; growing 0.12 every 50 ms tick gives about 2.4 per second, one full pulse roughly
    /// every 2.6 seconds.
    /// </summary>
    private float phase;
    private readonly Timer twinkle = new Timer { Interval = 50 };

    internal CleanupHeading() {
        // Fully owner-drawn and double-buffered; the transparent back colour lets the scene behind
        // show through.
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        AccessibleRole = AccessibleRole.StaticText;
        // The gate is checked on every tick, so minimising the window or turning animations off
        // stops the timer; only WakeEffects starts it again.
        twinkle.Tick += (sender, args) => {
            if (!CleanupMotion.Animating(this)) {
                twinkle.Stop();
                return;
            }
            phase += 0.12f;
            Invalidate();
        };
    }

    internal bool EffectsActive {
        get { return twinkle.Enabled; }
    }

    /// <summary>
    /// Needs a created handle; before that, OnHandleCreated makes the call once the handle exists.
    /// </summary>
    internal void WakeEffects() {
        if (IsHandleCreated && CleanupMotion.Animating(this)) {
            twinkle.Start();
        }
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Start the pulse as soon as the handle exists.
        WakeEffects();
    }

    internal Font HeadingFont {
        get { return CleanupLook.TextFont("Georgia", 20f, FontStyle.Bold); }
    }

    // True when the text plus the flanking sparkles fit the control.
    internal bool TextFits() {
        Size measured = TextRenderer.MeasureText(Text, HeadingFont);
        // Reserves four SpaceXL widths for the sparkles: 96 pixels at 96 dpi, so 300-pixel-wide
        // text needs a control at least 396 wide.
        int breath = 4 * CleanupLook.Px(CleanupLook.SpaceXL);
        return measured.Width + breath <= Width && measured.Height <= Height;
    }

    protected override void OnTextChanged(EventArgs e) {
        base.OnTextChanged(e);
        AccessibleName = Text;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        TextRenderer.DrawText(graphics, Text, HeadingFont, ClientRectangle,
            CleanupLook.Royal, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        // The text is measured again after drawing to place the sparkles just outside it, each big
        // one Px(SpaceXL) beyond half the text width from the centre.
        Size measured = TextRenderer.MeasureText(graphics, Text, HeadingFont);
        float mid = Height / 2f;
        float gap = measured.Width / 2f + CleanupLook.Px(CleanupLook.SpaceXL);
        float outer = CleanupLook.Px(CleanupLook.SpaceS);
        float offsetY = outer * 0.6f;
        // The two sine values are half a cycle apart, so left and right pulse in turn, and each
        // small sparkle follows the opposite side's signal. At 96 dpi the big sparkles swing
        // between radius 6.5 and 9.5 and alpha 155 to 255, while the small ones keep radius 3.6,
        // sit 17.6 pixels further out and 4.8 lower, with alpha 90 to 210.
        float sinLeft = (float)Math.Sin(phase);
        float sinRight = (float)Math.Sin(phase + Math.PI);
        CleanupLook.DrawSparkle(graphics, Width / 2f - gap, mid,
            outer + sinLeft * 1.5f, 205 + (int)(sinLeft * 50));
        CleanupLook.DrawSparkle(graphics, Width / 2f - gap - outer * 2.2f, mid + offsetY,
            outer * 0.45f, 150 + (int)(sinRight * 60));
        CleanupLook.DrawSparkle(graphics, Width / 2f + gap, mid,
            outer + sinRight * 1.5f, 205 + (int)(sinRight * 50));
        CleanupLook.DrawSparkle(graphics, Width / 2f + gap + outer * 2.2f, mid + offsetY,
            outer * 0.45f, 150 + (int)(sinLeft * 60));
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            twinkle.Dispose();
        }
        base.Dispose(disposing);
    }
}

// The window background: the game background at cover fit, drawn once per
// size into a cached 32bpp bitmap.
internal sealed class CleanupScene : TableLayoutPanel {
    /// <summary>
    /// Rendered background at the current client size, rebuilt only when the size changes.
    /// </summary>
    private Bitmap backdrop;
    private readonly Image background = CleanupLook.ImageResource("game-background.jpg");

    internal CleanupScene() {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        // A zero-sized Bitmap cannot be created, so nothing is drawn while the panel has no area.
        if (Width == 0 || Height == 0) {
            return;
        }
        if (backdrop == null || backdrop.Size != ClientSize) {
            if (backdrop != null) {
                backdrop.Dispose();
            }
            // Premultiplied ARGB, so the cached bitmap is copied straight onto the screen on each
            // paint.
            backdrop = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(backdrop)) {
                // Cover fit takes the larger ratio so the image fills both directions and the
                // overflow is centred and cropped: a 1920x1080 image in 800x600 scales by 0.556 to
                // about 1067x600 and starts about 133 pixels left of the edge.
                float scale = Math.Max(Width / (float)background.Width, Height / (float)background.Height);
                float drawWidth = background.Width * scale;
                float drawHeight = background.Height * scale;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(background,
                    (Width - drawWidth) / 2f, (Height - drawHeight) / 2f, drawWidth, drawHeight);
            }
        }
        e.Graphics.DrawImageUnscaled(backdrop, 0, 0);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (backdrop != null) {
                backdrop.Dispose();
            }
            background.Dispose();
        }
        base.Dispose(disposing);
    }
}

// The game logo, centred and scaled to fit, at most 252 logical pixels wide.
internal sealed class CleanupLogo : Control {
    private readonly Image logo = CleanupLook.ImageResource("game-logo.png");

    internal CleanupLogo() {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e) {
        int maxWidth = CleanupLook.Px(252);
        // The value is the drawn width: the smallest of Px(252), the control width and the width
        // the height allows at the logo's aspect. A 500x250 logo in a 400x100 control at 96 dpi is
        // drawn 200x100, centred.
        float scale = Math.Min(maxWidth, Math.Min(Width, Height * (float)logo.Width / logo.Height));
        float drawHeight = scale * logo.Height / logo.Width;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(logo, (Width - scale) / 2f, (Height - drawHeight) / 2f, scale, drawHeight);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            logo.Dispose();
        }
        base.Dispose(disposing);
    }
}

// A framed panel: the panel image drawn nine-slice (96px source corners)
// behind its content, cached per size.
internal sealed class CleanupFrame : Panel {
    /// <summary>
    /// Cached nine-slice rendering; overlayBorder is kept so a change of border, such as a new DPI
    /// override at the same size, also rebuilds it.
    /// </summary>
    private Bitmap overlay;
    private int overlayBorder;
    private readonly Image frame = CleanupLook.ImageResource("game-panel.png");

    internal CleanupFrame() {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.Transparent;
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        // The base paint comes first so the transparent panel shows its parent before the frame is
        // laid over it.
        base.OnPaintBackground(e);
        // The border is Px(54) but at most half of each side, so opposite corners meet without
        // crossing: an 80-pixel-high panel gets a 40-pixel border. Panels under 2 pixels in either
        // direction draw no frame.
        int border = Math.Min(CleanupLook.Px(54), Math.Min(Width / 2, Height / 2));
        if (border < 1) {
            return;
        }
        if (overlay == null || overlay.Size != ClientSize || overlayBorder != border) {
            if (overlay != null) {
                overlay.Dispose();
            }
            overlay = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            overlayBorder = border;
            using (Graphics graphics = Graphics.FromImage(overlay)) {
                DrawFrame(graphics, border);
            }
        }
        e.Graphics.DrawImageUnscaled(overlay, 0, 0);
    }

    private void DrawFrame(Graphics graphics, int border) {
        // Four cut lines per axis split source and destination into a 3x3 grid; the fixed 96-pixel
        // source corners are drawn into border-sized corners, so at 96 dpi they shrink to 54
        // pixels.
        int[] sourceX = { 0, 96, frame.Width - 96, frame.Width };
        int[] sourceY = { 0, 96, frame.Height - 96, frame.Height };
        int[] destinationX = { 0, border, Width - border, Width };
        int[] destinationY = { 0, border, Height - border, Height };
        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        using (ImageAttributes attributes = new ImageAttributes()) {
            // Mirrored wrapping gives the interpolation real pixels to read just past each slice's
            // edge instead of empty ones, which keeps seams from showing where slices are
            // stretched.
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            // Corners scale in both directions to the border size, edge pieces stretch along their
            // edge, and the centre stretches both ways.
            for (int row = 0; row < 3; row++) {
                for (int column = 0; column < 3; column++) {
                    graphics.DrawImage(frame,
                        Rectangle.FromLTRB(destinationX[column], destinationY[row],
                            destinationX[column + 1], destinationY[row + 1]),
                        sourceX[column], sourceY[row],
                        sourceX[column + 1] - sourceX[column], sourceY[row + 1] - sourceY[row],
                        GraphicsUnit.Pixel, attributes);
                }
            }
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (overlay != null) {
                overlay.Dispose();
            }
            frame.Dispose();
        }
        base.Dispose(disposing);
    }
}

// Double-buffered content host.
internal sealed class CleanupContent : TableLayoutPanel {
    /// <summary>
    /// DoubleBuffered is protected on Control, so these small subclasses exist just to turn it on
    /// for the content host, the toolbar and labels.
    /// </summary>
    internal CleanupContent() {
        DoubleBuffered = true;
    }
}

// Double-buffered row of action buttons.
internal sealed class CleanupToolbar : FlowLayoutPanel {
    internal CleanupToolbar() {
        DoubleBuffered = true;
    }
}

// Double-buffered label.
internal sealed class CleanupLabel : Label {
    internal CleanupLabel() {
        DoubleBuffered = true;
    }
}
