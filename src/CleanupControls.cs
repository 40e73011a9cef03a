using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// The results list: the four columns a finding fills, one full-row selection at a time, row tool
// tips, and rows of the theme's height.
internal sealed class CleanupResults : ListView {
    // A list view has no row height of its own; the height of its small images sets it.
    private readonly ImageList rowHeight = new ImageList();

    internal CleanupResults() {
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = false;
        HideSelection = false;
        ShowItemToolTips = true;
        HeaderStyle = ColumnHeaderStyle.Nonclickable;
        BorderStyle = BorderStyle.None;
        DoubleBuffered = true;
        BackColor = CleanupLook.Paper;
        ForeColor = CleanupLook.Ink;
        Columns.Add("Name");
        Columns.Add("Activity");
        Columns.Add("Status");
        Columns.Add("Location");
        rowHeight.ImageSize = new Size(1, CleanupLook.Px(CleanupLook.RowHeight));
        SmallImageList = rowHeight;
    }

    // The columns share the list's width, so no horizontal scroll bar appears: the name 30%, the
    // activity 13%, the status 24%, and the location takes the rest.
    internal void FitColumns() {
        int width = ClientSize.Width;
        if (width <= 0) {
            return;
        }
        Columns[0].Width = width * 30 / 100;
        Columns[1].Width = width * 13 / 100;
        Columns[2].Width = width * 24 / 100;
        Columns[3].Width = width - Columns[0].Width - Columns[1].Width - Columns[2].Width;
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        FitColumns();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            rowHeight.Dispose();
        }
        base.Dispose(disposing);
    }
}

// A painted button: the primary one green with a shadow edge, the secondary one parchment with a
// gold line. Both lighten under the pointer and fade while disabled. It sizes itself to its text
// unless AutoSize is turned off.
internal sealed class CleanupButton : Button {
    private readonly bool primary;
    private bool hover;

    internal CleanupButton(string text, bool primary) {
        this.primary = primary;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = CleanupLook.TextFont("Segoe UI Semibold", 10f, FontStyle.Regular);
        Margin = new Padding(0, 0, CleanupLook.Px(CleanupLook.SpaceS), 0);
        Text = text;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoSize = true;
        Height = CleanupLook.Px(CleanupLook.ButtonHeight);
    }

    public override Size GetPreferredSize(Size proposedSize) {
        Size text = TextRenderer.MeasureText(Text, Font);
        return new Size(text.Width + 2 * CleanupLook.Px(CleanupLook.SpaceL), CleanupLook.Px(CleanupLook.ButtonHeight));
    }

    protected override void OnMouseEnter(EventArgs e) {
        base.OnMouseEnter(e);
        hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        hover = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        int radius = CleanupLook.Px(8);
        int shadow = primary && Enabled ? CleanupLook.Px(2) : 0;
        Rectangle face = new Rectangle(0, 0, Width - 1, Height - 1 - shadow);
        Color ink;
        if (primary && Enabled) {
            // The shadow edge sits below the face, so the button reads as raised.
            using (GraphicsPath edge = CleanupLook.Rounded(new Rectangle(0, shadow, Width - 1, Height - 1 - shadow), radius))
            using (SolidBrush brush = new SolidBrush(CleanupLook.GreenShadow)) {
                graphics.FillPath(brush, edge);
            }
            using (GraphicsPath path = CleanupLook.Rounded(face, radius))
            using (LinearGradientBrush brush = new LinearGradientBrush(face, hover ? CleanupLook.GreenHover : CleanupLook.GreenTop,
                CleanupLook.GreenBottom, LinearGradientMode.Vertical)) {
                graphics.FillPath(brush, path);
            }
            ink = CleanupLook.GreenInk;
        } else {
            // A disabled primary button takes the secondary look, muted, so it never reads as the
            // next step.
            Color back = !Enabled ? CleanupLook.ParchmentLow : hover ? CleanupLook.Paper : CleanupLook.Parchment;
            using (GraphicsPath path = CleanupLook.Rounded(face, radius)) {
                using (SolidBrush brush = new SolidBrush(back)) {
                    graphics.FillPath(brush, path);
                }
                using (Pen line = new Pen(Enabled ? CleanupLook.GoldLine : Color.FromArgb(120, CleanupLook.GoldLine))) {
                    graphics.DrawPath(line, path);
                }
            }
            ink = Enabled ? CleanupLook.Ink : Color.FromArgb(150, CleanupLook.Muted);
        }
        TextRenderer.DrawText(graphics, Text, Font, face, ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (Focused && ShowFocusCues) {
            Rectangle cue = Rectangle.Inflate(face, -CleanupLook.Px(3), -CleanupLook.Px(3));
            ControlPaint.DrawFocusRectangle(graphics, cue, ink, Color.Transparent);
        }
    }
}

// The window's game cursor: the embedded pointer drawn at the screen's scale, with its hot spot at
// the tip.
internal sealed class HdCursor : IDisposable {
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo {
        internal bool Icon;
        internal int HotspotX;
        internal int HotspotY;
        internal IntPtr Mask;
        internal IntPtr Color;
    }

    [DllImport("user32.dll", EntryPoint = "GetIconInfo", ExactSpelling = true)]
    private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("user32.dll", EntryPoint = "CreateIconIndirect", ExactSpelling = true)]
    private static extern IntPtr CreateIconIndirect(ref IconInfo info);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", ExactSpelling = true)]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject", ExactSpelling = true)]
    private static extern bool DeleteObject(IntPtr handle);

    private readonly IntPtr handle;
    internal Cursor Cursor { get; private set; }

    private HdCursor(IntPtr handle) {
        this.handle = handle;
        Cursor = new Cursor(handle);
    }

    // Null where Windows cannot make the cursor; the window then keeps the system pointer.
    internal static HdCursor Load() {
        int size = CleanupLook.Px(32);
        using (Image source = CleanupLook.ImageResource("game-cursor.png"))
        using (Bitmap scaled = new Bitmap(size, size, PixelFormat.Format32bppArgb)) {
            using (Graphics graphics = Graphics.FromImage(scaled)) {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, size, size);
            }
            IntPtr icon = scaled.GetHicon();
            try {
                IconInfo info;
                if (!GetIconInfo(icon, out info)) {
                    return null;
                }
                // GetIconInfo hands over copies of both bitmaps, which are freed once the cursor
                // holds its own.
                info.Icon = false;
                info.HotspotX = 0;
                info.HotspotY = 0;
                IntPtr cursor = CreateIconIndirect(ref info);
                DeleteObject(info.Mask);
                DeleteObject(info.Color);
                return cursor == IntPtr.Zero ? null : new HdCursor(cursor);
            } finally {
                DestroyIcon(icon);
            }
        }
    }

    public void Dispose() {
        Cursor.Dispose();
        DestroyIcon(handle);
    }
}

// A short trail of fading gold sparkles behind the pointer while it moves over the window. It owns
// no window of its own: each sparkle is drawn onto the control under it, and the area a faded
// sparkle covered is repainted by that control, so nothing is ever covered or blocked.
internal sealed class TrailOverlay : IDisposable {
    private sealed class Sparkle {
        internal Control Target;
        internal Point Centre;
        internal int Age;
    }

    private const int Life = 12;
    private readonly Form owner;
    private readonly Timer timer = new Timer { Interval = 30 };
    private readonly List<Sparkle> sparkles = new List<Sparkle>();
    private Point last;

    internal TrailOverlay(Form owner) {
        this.owner = owner;
        timer.Tick += (sender, args) => Step();
    }

    internal void Wake() {
        if (!owner.IsDisposed && CleanupMotion.Animating(owner)) {
            last = Cursor.Position;
            timer.Start();
        }
    }

    // Stops the trail and repaints what it drew, so nothing is left behind.
    internal void Sleep() {
        timer.Stop();
        Erase();
        sparkles.Clear();
    }

    private void Step() {
        if (owner.IsDisposed || !CleanupMotion.Animating(owner)) {
            Sleep();
            return;
        }
        // The sparkles drawn last time are repainted away first, then the living ones are drawn
        // a little smaller and fainter.
        Erase();
        foreach (Sparkle sparkle in sparkles) {
            sparkle.Age++;
        }
        sparkles.RemoveAll(sparkle => sparkle.Age >= Life || sparkle.Target.IsDisposed);
        Point pointer = Cursor.Position;
        int step = CleanupLook.Px(6);
        // A resting pointer adds nothing, so the trail fades out behind it.
        if (Math.Abs(pointer.X - last.X) + Math.Abs(pointer.Y - last.Y) >= step && owner.Bounds.Contains(pointer)) {
            Control target = TargetAt(pointer);
            if (target != null) {
                sparkles.Add(new Sparkle { Target = target, Centre = target.PointToClient(pointer) });
            }
            last = pointer;
        }
        foreach (Sparkle sparkle in sparkles) {
            using (Graphics graphics = sparkle.Target.CreateGraphics()) {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float fade = 1f - sparkle.Age / (float)Life;
                CleanupLook.DrawSparkle(graphics, sparkle.Centre.X, sparkle.Centre.Y, Radius() * fade, (int)(230 * fade));
            }
        }
    }

    private static float Radius() {
        return CleanupLook.Px(CleanupLook.SpaceS);
    }

    private void Erase() {
        int reach = (int)Math.Ceiling(Radius()) + 2;
        HashSet<Control> touched = new HashSet<Control>();
        foreach (Sparkle sparkle in sparkles) {
            if (sparkle.Target.IsDisposed) {
                continue;
            }
            sparkle.Target.Invalidate(new Rectangle(sparkle.Centre.X - reach, sparkle.Centre.Y - reach, 2 * reach, 2 * reach));
            touched.Add(sparkle.Target);
        }
        // Repainting now, before the next sparkles are drawn, keeps the order right.
        foreach (Control control in touched) {
            control.Update();
        }
    }

    // The deepest visible control of the window under a screen point.
    private Control TargetAt(Point screen) {
        Control target = owner.ClientRectangle.Contains(owner.PointToClient(screen)) ? owner : null;
        while (target != null) {
            Control child = target.GetChildAtPoint(target.PointToClient(screen), GetChildAtPointSkip.Invisible);
            if (child == null) {
                break;
            }
            target = child;
        }
        return target;
    }

    public void Dispose() {
        Sleep();
        timer.Dispose();
    }
}
