/*
 * Owner-drawn controls built on GlassControl take their sizes, colors and rounded shapes from
 * Theme. Each one stores its state in a private field, clamps or checks it in a property setter,
 * calls Invalidate so OnPaint redraws from that field, and for check boxes and sliders raises a
 * change event. Radio-style check boxes also clear their sibling radios under the same Parent. The
 * last classes are plain data holders with no behavior beyond a display string.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class GlassCheck : GlassControl
{
    /// <summary>
    /// When true, a click only checks the control, and checking it unchecks every other Radio
    /// GlassCheck under the same Parent.
    /// </summary>
    public bool Radio;
    bool isChecked;
    public bool Checked
    {
        get { return isChecked; }
        set
        {
            // This early return ends the recursion: clearing a sibling that is already false
            // returns at once. It also keeps CheckedChanged from firing when the value does not
            // change.
            if (isChecked == value)
                return;
            isChecked = value;
            // Groups are formed only by sharing a Parent, so every radio in one container is in
            // one group, and a control with no Parent is never grouped.
            if (value && Radio && Parent != null)
                foreach (Control c in Parent.Controls)
                {
                    var g = c as GlassCheck;
                    if (g != null && g != this && g.Radio)
                        g.Checked = false;
                }
            Invalidate();
            if (CheckedChanged != null)
                CheckedChanged(this, EventArgs.Empty);
        }
    }
    public event EventHandler CheckedChanged;

    public GlassCheck(bool radio)
    {
        this.Radio = radio;
    }

    protected override void OnClick(EventArgs e)
    {
        // A radio can't be unchecked by clicking it; only checking another radio in its group
        // clears it.
        if (Radio)
            Checked = true;
        else
            Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float bs = Theme.S(16f);
        // The box is Theme.S(16) square, centered vertically and one pixel in from the left edge.
        var box = new RectangleF(1, (Height - bs) / 2f, bs, bs);
        Color acc = Theme.Accent;
        if (Radio)
        {
            if (isChecked)
            {
                using (var b = new SolidBrush(Enabled ? acc : Theme.Dim)) g.FillEllipse(b, box);
                // The inner dot is 40% of the box and centered, so with bs 16 it is 6.4 across and
                // offset 4.8 from the box edge.
                float d = bs * 0.4f;
                g.FillEllipse(Brushes.White, box.X + (bs - d) / 2f, box.Y + (bs - d) / 2f, d, d);
            }
            else
            {
                using (var b = new SolidBrush(Color.FromArgb(hover ? 30 : 14, 255, 255, 255))) g.FillEllipse(b, box);
                using (var p = new Pen(Color.FromArgb(Enabled ? 130 : 50, 255, 255, 255), Theme.K)) g.DrawEllipse(p, box);
            }
        }
        else
        {
            using (var path = Theme.Round(box, Theme.S(4f)))
            {
                if (isChecked)
                {
                    using (var b = new SolidBrush(Enabled ? acc : Theme.Dim)) g.FillPath(b, path);
                    // The tick's three points are fractions of bs, so the mark scales with the
                    // box.
                    using (var p = new Pen(Color.White, Theme.S(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(p, new PointF[] { new PointF(box.X + bs * 0.25f, box.Y + bs * 0.52f), new PointF(box.X + bs * 0.43f, box.Y + bs * 0.70f), new PointF(box.X + bs * 0.76f, box.Y + bs * 0.32f) });
                }
                else
                {
                    using (var b = new SolidBrush(Color.FromArgb(hover ? 30 : 14, 255, 255, 255))) g.FillPath(b, path);
                    using (var p = new Pen(Color.FromArgb(Enabled ? 130 : 50, 255, 255, 255), Theme.K)) g.DrawPath(p, path);
                }
            }
        }
        // Text starts after the box plus a gap of Theme.S(9) and uses the rest of the width.
        var r = new Rectangle((int)(bs + Theme.S(9f)), 0, Width - (int)(bs + Theme.S(9f)), Height);
        TextRenderer.DrawText(g, Text, Font, r, Enabled ? Theme.Text : Theme.Dim,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

internal class GlassSlider : GlassControl
{
    public int Minimum = 1, Maximum = 10;
    int val = 5;
    public int Value
    {
        get { return val; }
        set
        {
            // The value is clamped before it is compared, so setting 0 with Minimum 1 stores 1 and
            // raises ValueChanged only if val was not already 1.
            int v = Math.Max(Minimum, Math.Min(Maximum, value));
            if (v == val)
                return;
            val = v;
            Invalidate();
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }
    }
    public event EventHandler ValueChanged;

    float Pad
    {
        get { return Theme.S(10f); }
    }

    float XFor(int v)
    {
        // Maps v linearly onto the track from Pad to Width - Pad. For example, with Width 200, Pad
        // 10 and a range of 1 to 10, v 5 gives 10 + 180 * 4 / 9 = 90. Math.Max prevents dividing
        // by zero when Minimum equals Maximum.
        return Pad + (Width - 2f * Pad) * (v - Minimum) / Math.Max(1, Maximum - Minimum);
    }

    void SetFromX(int x)
    {
        // This inverts XFor and rounds to the nearest step, so x 90 gives round(80 / 180 * 9) = 4,
        // which is a value of 5. Positions past either end are clamped by Value.
        Value = Minimum + (int)Math.Round((x - Pad) / Math.Max(1f, Width - 2f * Pad) * (Maximum - Minimum));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
            SetFromX(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Moves change the value only while pressed is true.
        if (pressed)
            SetFromX(e.X);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float cy = Height / 2f, tr = Theme.S(4f);
        Color acc = Enabled ? Theme.Accent : Theme.Dim;
        using (var path = Theme.Round(new RectangleF(Pad, cy - tr / 2f, Width - 2f * Pad, tr), tr / 2f))
            using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(b, path);
        float kx = XFor(val);
        // The accent fill runs from the track start to the knob. The width is at least tr, so at
        // Minimum it is still a round cap instead of zero width.
        using (var path = Theme.Round(new RectangleF(Pad, cy - tr / 2f, Math.Max(tr, kx - Pad), tr), tr / 2f))
            using (var b = new SolidBrush(acc)) g.FillPath(b, path);
        for (int v = Minimum; v <= Maximum; v++)
        {
            float x = XFor(v);
            // Dots at or left of the knob get alpha 0, so only steps beyond the value are visible.
            using (var b = new SolidBrush(Color.FromArgb(v <= val ? 0 : 70, 255, 255, 255))) g.FillEllipse(b, x - 1.5f, cy - 1.5f, 3, 3);
        }
        // The knob is 18 scaled units while pressed and 16 otherwise, and the halo below adds 3
        // pixels on each side.
        float d = Theme.S(pressed ? 18 : 16);
        using (var b = new SolidBrush(Theme.A(acc, 70))) g.FillEllipse(b, kx - d / 2f - 3, cy - d / 2f - 3, d + 6, d + 6);
        g.FillEllipse(Brushes.White, kx - d / 2f, cy - d / 2f, d, d);
        using (var p = new Pen(acc, Theme.S(2f))) g.DrawEllipse(p, kx - d / 2f, cy - d / 2f, d, d);
    }
}

internal class ImageBox : GlassControl
{
    public Image Img;

    public ImageBox()
    {
        Cursor = Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Img == null)
            return;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The image is stretched to the whole client area without keeping its aspect ratio.
        e.Graphics.DrawImage(Img, ClientRectangle);
    }
}

internal class GlassProgress : GlassControl
{
    int val;
    public int Value
    {
        get { return val; }
        // Value is clamped to 0..Maximum and repaints on every set, even when unchanged; no event
        // is raised.
        set { val = Math.Max(0, Math.Min(Maximum, value)); Invalidate(); }
    }
    public int Maximum = 1000;

    public GlassProgress()
    {
        Cursor = Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Using Height - 1 keeps the anti-aliased edge inside the control, and a radius of half
        // that height makes both ends semicircles.
        float r = Height - 1, rad = r / 2f;
        using (var path = Theme.Round(new RectangleF(0, 0, Width - 1, r), rad))
            using (var b = new SolidBrush(Color.FromArgb(26, 255, 255, 255))) g.FillPath(b, path);
        if (val <= 0)
            return;
        // The width is proportional to val but at least r, so a small value still shows a full
        // circle. For example, Width 201 with val 250 of 1000 gives 50.
        float w = Math.Max(r, (Width - 1) * (float)val / Maximum);
        // An angle of 0 makes the gradient horizontal, shading from darker accent at the left to
        // lighter accent at the right end of the fill.
        using (var path = Theme.Round(new RectangleF(0, 0, w, r), rad))
            using (var b = new LinearGradientBrush(new RectangleF(0, 0, w + 1, r), Theme.Mix(Theme.Accent, Color.Black, 0.15f), Theme.Mix(Theme.Accent, Color.White, 0.30f), 0f))
                g.FillPath(b, path);
    }
}

internal class Fmt
{
    public string Label, Ext;
    public bool Video, Lossy;

    public Fmt(string label, string ext, bool video, bool lossy)
    {
        Label = label;
        Ext = ext;
        Video = video;
        Lossy = lossy;
    }

    /// <summary>
    /// Returning Label makes list and combo controls show the label text.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}

/// <summary>
/// These fields have no ranges enforced here.
/// </summary>
internal class NzSettings
{
    public int Strength;
    public int Volume;
    public bool Voice;
    public bool Level;
}

/// <summary>
/// Links an Input string to the ListViewItem that shows it.
/// </summary>
internal class Job
{
    public string Input;
    public ListViewItem Item;
}
