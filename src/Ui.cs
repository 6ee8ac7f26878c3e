/*
 * Paints a set of owner-drawn Windows Forms controls from shared helpers in a static class: an
 * eight-sided cut-corner outline, a gold gradient ring, a shaded diamond with a highlight, colour
 * lightening and darkening, and shadowed text. The button, round button, progress bar and
 * scrolling text view each take over all painting with double buffering. Each keeps its own hover,
 * press or scroll state from mouse events and calls Invalidate, so OnPaint redraws purely from
 * that state. The progress bar runs a 30 ms timer that advances a phase value for its marquee. The
 * text view measures its wrapped text height to derive the scroll range, thumb size and thumb
 * position.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>
/// Holds three public fields and no behaviour; the strings start null and Size starts at zero until
/// a caller assigns them.
/// </summary>
internal class Entry
{
    public string Md5;
    public long Size;
    public string Path;
}

// Rich, RPG-style ornate UI for Avalon. Everything is drawn owner-side: a
// gilded plaque with gem corners around buttons, a crystal-bar progress meter,
// a scroll with stylized thumb, and a gem close button. Georgia (serif) is
// used for button text.
internal static class Rpg
{
    public static readonly Color Bg = Color.FromArgb(18, 12, 26);
    public static readonly Color Panel = Color.FromArgb(30, 21, 42);
    public static readonly Color GoldDark = Color.FromArgb(120, 78, 26);
    public static readonly Color Gold = Color.FromArgb(214, 166, 74);
    public static readonly Color GoldLight = Color.FromArgb(252, 226, 150);
    public static readonly Color Text1 = Color.FromArgb(240, 230, 210);
    public static readonly Color Muted = Color.FromArgb(186, 170, 204);

    // Plaque: a rectangle whose corners are pinched into small points, like a
    // cut-gemstone plate rather than a plain squircle.
    public static GraphicsPath Plaque(RectangleF r, float cut)
    {
        // Cuts each corner back by cut along both edges; for r = (0,0,100,40) and cut 8 the points
        // run (8,0), (92,0), (100,8), (100,32), (92,40), (8,40), (0,32), (0,8). The caller owns
        // the returned path, and every caller here disposes it with using.
        var p = new GraphicsPath();
        p.AddPolygon(new[] {
            new PointF(r.Left + cut, r.Top),   new PointF(r.Right - cut, r.Top),
            new PointF(r.Right, r.Top + cut),   new PointF(r.Right, r.Bottom - cut),
            new PointF(r.Right - cut, r.Bottom), new PointF(r.Left + cut, r.Bottom),
            new PointF(r.Left, r.Bottom - cut), new PointF(r.Left, r.Top + cut) });
        return p;
    }

    // Gilded ring: lighter on top, richer darkish gold below, with a dark line.
    public static void Frame(Graphics g, RectangleF r, float cut, float width)
    {
        // The inner outline is inset by width on every side, and its cut shrinks to cut minus 0.6
        // × width but never below 1; for cut 12 and width 4 that gives 9.6. The region is outer
        // minus inner, so only the band between them is filled.
        using (GraphicsPath outer = Plaque(r, cut))
        using (GraphicsPath inner = Plaque(new RectangleF(r.X + width, r.Y + width,
                   r.Width - 2 * width, r.Height - 2 * width), Math.Max(1, cut - width * 0.6f)))
        using (Region ring = new Region(outer))
        {
            ring.Exclude(inner);
            // The brush rectangle reaches one pixel above and below r, so the ring's top and
            // bottom rows fall inside the gradient rather than on its boundary.
            using (LinearGradientBrush gb = new LinearGradientBrush(
                new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), GoldLight, GoldDark,
                LinearGradientMode.Vertical))
            {
                // The four-stop blend overrides the constructor's two colours: light at the top,
                // gold at 35%, dark at 70% and gold again at the bottom.
                ColorBlend cb = new ColorBlend(4);
                cb.Colors = new[] { GoldLight, Gold, GoldDark, Gold };
                cb.Positions = new[] { 0f, 0.35f, 0.7f, 1f };
                gb.InterpolationColors = cb;
                g.FillRegion(gb, ring);
            }
            // Both edges are stroked after the fill, so the dark lines sit on top of the gradient.
            using (Pen line = new Pen(Color.FromArgb(200, 20, 10, 6), 1.2f))
            {
                g.DrawPath(line, outer);
                g.DrawPath(line, inner);
            }
        }
    }

    // A single gem: a small faceted diamond that reads as a jewel.
    public static void Gem(Graphics g, PointF c, float size, Color color)
    {
        // Vertices lie size away from c on each axis, so the diamond spans 2 × size in both
        // directions.
        PointF[] pts = {
            new PointF(c.X, c.Y - size), new PointF(c.X + size, c.Y),
            new PointF(c.X, c.Y + size), new PointF(c.X - size, c.Y) };
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddPolygon(pts);
            using (PathGradientBrush pg = new PathGradientBrush(path))
            {
                // The lit centre is moved up and left by a quarter of size, so the bright part
                // sits top-left while the rim darkens by 45%. The edge pen is size / 5 wide but at
                // least 1, so size 9 gives 1.8 and size 3.5 gives 1.
                pg.CenterColor = Lighter(color, 0.55f);
                pg.SurroundColors = new[] { Darker(color, 0.45f) };
                pg.CenterPoint = new PointF(c.X - size * 0.25f, c.Y - size * 0.25f);
                g.FillPath(pg, path);
            }
            using (Pen edge = new Pen(GoldLight, Math.Max(1f, size / 5)))
                g.DrawPath(edge, path);
        }
        // The white spot is 0.32 × size across and placed up-left of centre, over the fill and the
        // edge.
        using (SolidBrush shine = new SolidBrush(Color.FromArgb(220, 255, 255, 255)))
            g.FillEllipse(shine, c.X - size * 0.45f, c.Y - size * 0.5f, size * 0.32f, size * 0.32f);
    }

    /// <summary>
    /// Moves each channel toward 255 by fraction k and keeps alpha; with k 0.55, a channel of 150
    /// becomes 150 + 105 × 0.55 = 207.75, truncated to 207. A k outside 0..1 can push a channel
    /// past 0..255, which Color.FromArgb rejects with an exception.
    /// </summary>
    public static Color Lighter(Color c, float k)
    {
        return Color.FromArgb(c.A, (int)(c.R + (255 - c.R) * k), (int)(c.G + (255 - c.G) * k), (int)(c.B + (255 - c.B) * k));
    }
    /// <summary>
    /// Scales each channel by 1 − k and keeps alpha; with k 0.45, a channel of 230 becomes 126.5,
    /// truncated to 126.
    /// </summary>
    public static Color Darker(Color c, float k)
    {
        return Color.FromArgb(c.A, (int)(c.R * (1 - k)), (int)(c.G * (1 - k)), (int)(c.B * (1 - k)));
    }

    public static void ShadowText(Graphics g, string text, Font font, Color color,
        RectangleF r, StringFormat f)
    {
        // The translucent black copy is drawn first, 1.5 px right and 2 px down, so the real text
        // lands on top of its shadow.
        using (SolidBrush sh = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
        using (SolidBrush br = new SolidBrush(color))
        {
            g.DrawString(text, font, sh, new RectangleF(r.X + 1.5f, r.Y + 2, r.Width, r.Height), f);
            g.DrawString(text, font, br, r, f);
        }
    }
}

// The signature RPG button: a gilded plaque with a gem at each end and serif
// type. The primary action is drawn in warm gold.
internal class RpgButton : Control
{
    public Color GemColor = Color.FromArgb(150, 70, 230);
    public bool Primary;
    /// <summary>
    /// Set only by the mouse handlers below and read only in OnPaint; every handler calls
    /// Invalidate so the new state shows.
    /// </summary>
    bool hover, down;

    public RpgButton()
    {
        // BackColor can be set to Transparent on the next line only because
        // SupportsTransparentBackColor is on; Windows Forms throws otherwise.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = new Font("Georgia", 11f, FontStyle.Bold);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so a press dragged off the button is not left drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The gem radius is 9 or 6, and the body is inset by radius + 3, so gems centred on its
        // side edges stay inside the control. For a 200 px primary button: inset 12 and body width
        // 175, and the left gem spans x 3 to 21. A press shifts the body down 1 px.
        float gem = Primary ? 9f : 6f;
        float inset = gem + 3;
        RectangleF r = new RectangleF(inset, 2 + (down ? 1 : 0), Width - 2 * inset - 1, Height - 5);
        float cut = Primary ? 12f : 8f;
        bool en = Enabled;

        // soft bloom under the whole thing when hot
        if (en && hover)
        {
            using (GraphicsPath bloom = Rpg.Plaque(new RectangleF(r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6), cut + 3))
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(Primary ? 90 : 60, 255, 210, 120)))
                g.FillPath(bb, bloom);
        }

        // a is the top colour and b the bottom; the disabled grey takes precedence over Primary,
        // and hover brightens both ends.
        Color a, b;
        if (!en) { a = Color.FromArgb(70, 62, 78); b = Color.FromArgb(40, 34, 46); }
        else if (Primary) { a = hover ? Color.FromArgb(255, 226, 140) : Color.FromArgb(246, 206, 112); b = hover ? Color.FromArgb(196, 128, 40) : Color.FromArgb(168, 104, 30); }
        else { a = hover ? Color.FromArgb(96, 58, 132) : Color.FromArgb(74, 44, 104); b = hover ? Color.FromArgb(46, 26, 66) : Color.FromArgb(34, 20, 50); }

        using (GraphicsPath body = Rpg.Plaque(r, cut))
        using (LinearGradientBrush lb = new LinearGradientBrush(r, a, b, LinearGradientMode.Vertical))
            g.FillPath(lb, body);

        // glass highlight at the top
        using (GraphicsPath gloss = Rpg.Plaque(new RectangleF(r.X + 4, r.Y + 4, r.Width - 8, r.Height * 0.42f), Math.Max(2f, cut - 4)))
        using (SolidBrush gb = new SolidBrush(Color.FromArgb(en ? (Primary ? 70 : 28) : 12, 255, 255, 255)))
            g.FillPath(gb, gloss);

        // Drawn after the fill and gloss so the ring covers their edges.
        Rpg.Frame(g, r, cut, Primary ? 4f : 3f);

        // gem orbs at both ends
        Color gc = en ? GemColor : Color.FromArgb(90, 80, 100);
        // Drawn after the frame so the gems overlap it, centred on the body's left and right edges
        // at mid-height.
        Rpg.Gem(g, new PointF(r.Left, r.Top + r.Height / 2), gem, gc);
        Rpg.Gem(g, new PointF(r.Right, r.Top + r.Height / 2), gem, gc);

        using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            Color tc = !en ? Color.FromArgb(130, 120, 140)
                                : Primary ? Color.FromArgb(52, 26, 8) : Rpg.GoldLight;
            // On an enabled primary button, a pale copy 1.5 px lower takes the place of
            // ShadowText's dark offset copy.
            if (Primary && en)
            {
                // warm highlight edge
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(150, 255, 240, 200)))
                using (SolidBrush br = new SolidBrush(tc))
                { g.DrawString(Text, Font, sh, new RectangleF(r.X, r.Y + 1.5f, r.Width, r.Height), f); g.DrawString(Text, Font, br, r, f); }
            }
            else
                Rpg.ShadowText(g, Text, Font, tc, r, f);
        }
    }
}

// Round gem-backed button (close / minimise): a gem with an X or minus,
// instead of a flat rounded button.
internal class GemButton : Control
{
    /// <summary>
    /// Starts as Color.Empty unless the caller sets it. Only a Symbol equal to "x" draws a cross;
    /// any other value, including null, draws a minus.
    /// </summary>
    public Color GemColor;
    public string Symbol;
    bool hover;

    public GemButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        // Painting centres the gem on both Width and Height, but the symbol uses Width / 2 for
        // both coordinates, so the two line up only when the control is square.
        Size = new Size(30, 30);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The radius is Width / 2 − 2, so at the default width of 30 the diamond spans x 2 to 28;
        // hover lightens the colour by 25%.
        Rpg.Gem(g, new PointF(Width / 2f, Height / 2f), Width / 2f - 2f, hover ? Rpg.Lighter(GemColor, 0.25f) : GemColor);
        using (Pen p = new Pen(Color.FromArgb(235, 255, 255, 255), 2f))
        {
            // Each stroke runs 4.5 px either side of centre, 9 px in all; the minus sits 1 px
            // below centre.
            float c = Width / 2f, r = 4.5f;
            if (Symbol == "x") { g.DrawLine(p, c - r, c - r, c + r, c + r); g.DrawLine(p, c - r, c + r, c + r, c - r); }
            else g.DrawLine(p, c - r, c + 1, c + r, c + 1);
        }
    }
}

// Crystal-bar progress: a cut-corner trough with a glass vein, a slide of
// color and a moving shimmer. Value 0..Maximum; Marquee slides forever.
internal class RpgProgress : Control
{
    /// <summary>
    /// Plain field: changing it neither re-clamps the stored value nor repaints.
    /// </summary>
    public int Maximum = 1000;
    int value;
    bool marquee;
    /// <summary>
    /// Moves from −0.4 up past 1.4 and wraps back, so the marquee segment can start and end fully
    /// off the bar.
    /// </summary>
    float phase; // shimmer along the fill
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

    public RpgProgress()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        timer.Interval = 30;
        // Each 30 ms tick adds 0.012, so one sweep from −0.4 to past 1.4 takes about 150 ticks,
        // roughly 4.5 seconds. A Forms timer ticks on the UI thread, so Invalidate can be called
        // directly.
        timer.Tick += delegate { phase += 0.012f; if (phase > 1.4f) phase = -0.4f; Invalidate(); };
    }

    public int Value
    {
        get { return value; }
        // Clamps into 0..Maximum: 1500 with Maximum 1000 stores 1000, and a negative input stores
        // 0.
        set { this.value = Math.Max(0, Math.Min(Maximum, value)); Invalidate(); }
    }

    public bool Marquee
    {
        get { return marquee; }
        // Starts or stops the timer without resetting phase, so a restarted marquee resumes where
        // it stopped.
        set { marquee = value; timer.Enabled = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF full = new RectangleF(1, 1, Width - 3, Height - 3);
        using (GraphicsPath trough = Rpg.Plaque(full, 7f))
        using (SolidBrush tb = new SolidBrush(Color.FromArgb(14, 8, 20)))
            g.FillPath(tb, trough);

        // The fill area sits 4 px inside the trough, within the 3 px frame drawn last.
        RectangleF inner = new RectangleF(full.X + 4, full.Y + 4,
                                          full.Width - 8, full.Height - 8);
        float left = 0, right = 0;
        // The marquee ignores Value. For an inner width of 200 and phase 0.5, the segment runs
        // from 100 to 160. At phase −0.4, right is negative; at 1.2, left (240) passes right
        // (200); both cases are skipped below.
        if (marquee)
        {
            // a 30%-wide moving segment marching around
            left = Math.Max(0, phase) * inner.Width;
            right = Math.Min(1, phase + 0.3f) * inner.Width;
        }
        else if (Maximum > 0)
            right = inner.Width * value / Maximum;

        // Skips spans under 1 px, which also covers empty and inverted marquee spans.
        if (right - left > 1)
        {
            RectangleF seg = new RectangleF(inner.X + left, inner.Y, right - left, inner.Height);
            // The gradient spans the whole inner width, not the segment, so each x always has the
            // same colour: a short fill is purple, and gold shows only near the right end.
            using (LinearGradientBrush lb = new LinearGradientBrush(
                new RectangleF(inner.X, inner.Y, inner.Width, inner.Height),
                Color.FromArgb(120, 50, 200), Color.FromArgb(246, 196, 90), LinearGradientMode.Horizontal))
            {
                g.FillRectangle(lb, seg);
            }
            // shimmering vein
            using (SolidBrush sv = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                g.FillRectangle(sv, seg.X, seg.Y, seg.Width, seg.Height * 0.45f);
        }
        // Drawn last so the gold ring covers the edges of the trough and the fill.
        Rpg.Frame(g, full, 7f, 3f);
    }
}

// The patch notes as a storybook scroll. The scrollbar is a stylized
// gem-studded tracer rather than the classic square control.
internal class NewsView : Control
{
    /// <summary>
    /// Width of the scrollbar strip at the right edge.
    /// </summary>
    const int Bar = 16;
    /// <summary>
    /// Pixels scrolled from the top; Measure and ScrollTo keep it within 0..MaxOffset.
    /// </summary>
    int offset;
    int contentHeight;

    public NewsView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // New text returns to the top before it is measured.
        offset = 0; Measure(); Invalidate(); base.OnTextChanged(e);
    }
    protected override void OnResize(EventArgs e) { Measure(); base.OnResize(e); }
    /// <summary>
    /// Measure does nothing until a handle exists, so handle creation triggers the first
    /// measurement; resizing and font changes re-measure because wrapping and line height change.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Measure(); }
    protected override void OnFontChanged(EventArgs e) { Measure(); base.OnFontChanged(e); }

    /// <summary>
    /// Always reserves the bar and a 10 px gap, even when no bar is drawn, and never goes below 10
    /// px.
    /// </summary>
    Rectangle TextArea { get { return new Rectangle(0, 0, Math.Max(10, Width - Bar - 10), Height); } }
    /// <summary>
    /// For 900 px of content in a 300 px view this is 600; HasBar is true only when the text
    /// overflows.
    /// </summary>
    int MaxOffset { get { return Math.Max(0, contentHeight - Height); } }
    bool HasBar { get { return MaxOffset > 0; } }

    void Measure()
    {
        if (Width <= 0 || Height <= 0 || !IsHandleCreated) return;
        using (Graphics g = CreateGraphics())
        {
            // The appended newline makes the measured height include one more line, which leaves
            // room below the last line at full scroll.
            SizeF sz = g.MeasureString(Text + "\n", Font, TextArea.Width);
            contentHeight = (int)Math.Ceiling(sz.Height);
        }
        // A new height or size can shrink the range, so the current offset is pulled back inside
        // it.
        offset = Math.Max(0, Math.Min(offset, MaxOffset));
    }

    Rectangle Track
    {
        get { return new Rectangle(Width - Bar, 0, Bar, Height); }
    }

    Rectangle Thumb
    {
        get
        {
            Rectangle tr = Track;
            // The thumb takes the visible fraction of the track, between 34 px and the full track
            // height. With Height 300 and content 900 it is 100 px, and at offset 300 it starts at
            // (300 − 100) × 300 / 600 = 100. Math.Max(1, …) guards contentHeight 0 before the
            // first measure.
            int h = Math.Max(34, tr.Height * tr.Height / Math.Max(1, contentHeight));
            h = Math.Min(h, tr.Height);
            int y = MaxOffset == 0 ? 0 : (tr.Height - h) * offset / MaxOffset;
            return new Rectangle(tr.X, tr.Y + y, tr.Width, h);
        }
    }

    void ScrollTo(int value)
    {
        int next = Math.Max(0, Math.Min(MaxOffset, value));
        // Clamps the target and repaints only when the offset actually changes.
        if (next != offset) { offset = next; Invalidate(); }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each 120-unit notch is worth 48 px, so one notch down (Delta −120) adds 48 to the offset;
        // smaller deltas from touchpads scroll in proportion.
        ScrollTo(offset - e.Delta * 48 / 120);
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Taking focus on entry lets wheel events reach the view without a click.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { Focus(); base.OnMouseEnter(e); }

    bool dragging;
    /// <summary>
    /// The mouse Y and offset at press time; each move is computed from these, so rounding does not
    /// build up over a drag.
    /// </summary>
    int dragY, dragOffset;
    bool thumbHover;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        if (HasBar && e.Button == MouseButtons.Left && Track.Contains(e.Location))
        {
            Rectangle t = Thumb;
            // A press on the thumb starts a drag and captures the mouse so moves keep arriving
            // outside the control. A press elsewhere on the track pages by Height − 30 toward the
            // click.
            if (t.Contains(e.Location)) { dragging = true; dragY = e.Y; dragOffset = offset; Capture = true; }
            else ScrollTo(offset + (e.Y < t.Top ? -1 : 1) * (Height - 30));
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging)
        {
            Rectangle tr = Track, th = Thumb;
            int room = tr.Height - th.Height;
            // Scales mouse pixels by MaxOffset / room: with room 200 and MaxOffset 600, a 30 px
            // drag scrolls 90 px. Room is 0 when the thumb fills the track, and then nothing
            // moves.
            if (room > 0) ScrollTo(dragOffset + (e.Y - dragY) * MaxOffset / room);
        }
        // Repaints only when thumb hover flips; the hand cursor shows anywhere over the track
        // while a bar exists.
        bool hover = HasBar && Thumb.Contains(e.Location);
        if (hover != thumbHover) { thumbHover = hover; Invalidate(); }
        Cursor = HasBar && Track.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    /// <summary>
    /// Always ends any drag and releases capture, then repaints to drop the highlighted thumb
    /// colours.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { dragging = false; Capture = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnMouseLeave(EventArgs e)
    {
        if (thumbHover) { thumbHover = false; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        Rectangle a = TextArea;
        // Clipping keeps text out of the bar strip. The layout width matches the width used in
        // Measure so wrapping agrees, and shifting up by offset scrolls the text.
        g.SetClip(a);
        using (SolidBrush text = new SolidBrush(ForeColor))
            g.DrawString(Text, Font, text,
                         new RectangleF(0, -offset, a.Width, contentHeight + Font.Height));
        g.ResetClip();

        // reading fade under the last lines while more can scroll
        if (offset < MaxOffset)
        {
            Rectangle fade = new Rectangle(0, Height - 22, a.Width, 22);
            using (LinearGradientBrush fb = new LinearGradientBrush(
                       new Rectangle(0, Height - 23, a.Width, 24), Color.FromArgb(0, BackColor), BackColor, LinearGradientMode.Vertical))
                g.FillRectangle(fb, fade);
        }

        // No track or thumb is drawn when the content fits.
        if (!HasBar) return;
        Rectangle tr = Track;
        RectangleF track = new RectangleF(tr.X + 3, tr.Y + 1, tr.Width - 6, tr.Height - 2);
        using (GraphicsPath tpath = Rpg.Plaque(track, 4f))
        using (LinearGradientBrush tb = new LinearGradientBrush(track,
                   Color.FromArgb(10, 6, 16), Color.FromArgb(28, 18, 40), LinearGradientMode.Horizontal))
        {
            g.FillPath(tb, tpath);
            using (Pen tp = new Pen(Color.FromArgb(150, Rpg.GoldDark), 1f)) g.DrawPath(tp, tpath);
        }
        Rpg.Gem(g, new PointF(tr.X + tr.Width / 2f, tr.Y + 4), 3.5f, Rpg.Gold);
        Rpg.Gem(g, new PointF(tr.X + tr.Width / 2f, tr.Bottom - 5), 3.5f, Rpg.Gold);

        // crystal thumb with gold grip lines
        Rectangle t = Thumb;
        RectangleF tf = new RectangleF(t.X + 1, t.Y + 2, t.Width - 2, t.Height - 4);
        // Hover or drag brightens both thumb colours and adds a glow under the thumb.
        Color a1 = thumbHover || dragging ? Color.FromArgb(255, 230, 150) : Color.FromArgb(240, 200, 110);
        Color a2 = thumbHover || dragging ? Color.FromArgb(190, 124, 40) : Color.FromArgb(150, 96, 28);
        if (thumbHover || dragging)
            using (GraphicsPath lg = Rpg.Plaque(new RectangleF(tf.X - 2, tf.Y - 2, tf.Width + 4, tf.Height + 4), 6f))
            using (SolidBrush lb = new SolidBrush(Color.FromArgb(70, 255, 210, 120)))
                g.FillPath(lb, lg);
        using (GraphicsPath tp = Rpg.Plaque(tf, 4f))
        using (LinearGradientBrush tb = new LinearGradientBrush(tf, a1, a2, LinearGradientMode.Horizontal))
        {
            g.FillPath(tb, tp);
            using (Pen p = new Pen(Color.FromArgb(220, 40, 20, 6), 1f)) g.DrawPath(p, tp);
        }
        // thumb inner shading stripe
        using (SolidBrush sh = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
            g.FillRectangle(sh, tf.X + 2, tf.Y + 3, tf.Width * 0.35f, tf.Height - 6);
        // gold grip lines around the center gem
        float cx = tf.X + tf.Width / 2, cy = tf.Y + tf.Height / 2;
        using (Pen p = new Pen(Color.FromArgb(160, 70, 40, 10), 1f))
        using (Pen hl = new Pen(Color.FromArgb(150, 255, 240, 200), 1f))
        {
            // Grip pairs sit 9 and 12 px from centre, each a dark line over a light one. A pair is
            // skipped when |dy| + 2 exceeds half the thumb height. The 34 px minimum keeps all
            // four, but a 20 px track gives a 16 px face whose half of 8 drops every pair.
            foreach (float dy in new[] { -12f, -9f, 9f, 12f })
            {
                if (Math.Abs(dy) + 2 > tf.Height / 2) continue;
                g.DrawLine(p, tf.X + 3, cy + dy, tf.Right - 3, cy + dy);
                g.DrawLine(hl, tf.X + 3, cy + dy + 1, tf.Right - 3, cy + dy + 1);
            }
        }
        // Uses the same purple as RpgButton's default GemColor.
        Rpg.Gem(g, new PointF(cx, cy), 4.5f, Color.FromArgb(150, 70, 230));
    }
}
