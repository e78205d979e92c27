/*
 * Tests of the converter's controls and its start: the WaveView's mouse, view and paint rules,
 * the envelope, the glass check box, slider and progress bar, and loading a WAV.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Opens the protected mouse and paint handlers to the tests.
/// </summary>
internal class TestWave : WaveView
{
    /// <summary>
    /// Each helper calls the protected handler directly, so no shown window or real input is
    /// needed.
    /// </summary>
    public void Down(int x, int y, MouseButtons b) { OnMouseDown(new MouseEventArgs(b, 1, x, y, 0)); }
    /// <summary>
    /// Moves report no button, so drags rely on the press that Down recorded.
    /// </summary>
    public void Drag(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
    public void Up(int x, int y, MouseButtons b) { OnMouseUp(new MouseEventArgs(b, 1, x, y, 0)); }
    /// <summary>
    /// A delta of 120 is one wheel notch.
    /// </summary>
    public void Wheel(int x, int y, int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, x, y, delta)); }
    public void PaintTo(Graphics g) { OnPaint(new PaintEventArgs(g, ClientRectangle)); }

    /// <summary>
    /// A 1000 x 300 view of 10 s, so 100 px are 1 s on the main strip; the overview starts at y 266.
    /// </summary>
    public static TestWave Loaded()
    {
        // 7500 entries at the 750 per second that the envelope test checks make up the 10 s passed
        // to SetData.
        Envelope env = new Envelope();
        for (int i = 0; i < 7500; i++) env.Add(-12000, 12000);
        TestWave w = new TestWave { Size = new Size(1000, 300) };
        w.SetData(env, 10);
        return w;
    }
}

internal class TestCheck : GlassCheck
{
    public TestCheck(bool radio) : base(radio) { }
    /// <summary>
    /// This calls OnClick directly, so toggling needs no mouse or handle.
    /// </summary>
    public void ClickIt() { OnClick(EventArgs.Empty); }
}

internal class TestSlider : GlassSlider
{
    public void Down(int x) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0)); }
    public void Drag(int x) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, 10, 0)); }
    public void Up(int x) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0)); }
}

public class WaveViewTests
{
    [Fact]
    public void DragSelectsAndClickSetsPlayhead()
    {
        TestWave w = TestWave.Loaded();
        int selEvents = 0, headEvents = 0;
        w.SelectionChanged += delegate { selEvents++; };
        w.PlayheadChanged += delegate { headEvents++; };
        // The press is at 3 s and the release at 1 s: the selection is stored low end first and
        // reported once.
        w.Down(300, 100, MouseButtons.Left); w.Drag(100, 100); w.Up(100, 100, MouseButtons.Left);
        Assert.Equal(1.0, w.SelA, 6); Assert.Equal(3.0, w.SelB, 6);
        Assert.Equal(0, w.Playhead); Assert.Equal(1, selEvents); Assert.Equal(0, headEvents);

        // Under 4 px is a click: the playhead moves and the selection stays.
        w.Down(500, 100, MouseButtons.Left); w.Drag(503, 100); w.Up(503, 100, MouseButtons.Left);
        Assert.Equal(5.03, w.Playhead, 6); Assert.Equal(1.0, w.SelA, 6); Assert.Equal(1, headEvents);
    }

    [Fact]
    public void EdgeDragsStayApartAndNeedShownSelection()
    {
        TestWave w = TestWave.Loaded();
        // The selection is set directly while ShowSelection is still false.
        w.SelA = 2; w.SelB = 4;
        // Hidden selection: a press on the edge starts a new selection instead.
        w.Down(200, 100, MouseButtons.Left); w.Drag(250, 100); w.Up(250, 100, MouseButtons.Left);
        Assert.Equal(2.0, w.SelA, 6); Assert.Equal(2.5, w.SelB, 6);

        w.ShowSelection = true; w.SelA = 2; w.SelB = 4;
        // The left edge at 2 s, dragged past the right edge to 9 s, stops 0.05 s short of it.
        w.Down(200, 100, MouseButtons.Left); w.Drag(900, 100); w.Up(900, 100, MouseButtons.Left);
        Assert.Equal(3.95, w.SelA, 6); Assert.Equal(4.0, w.SelB, 6);
        w.SelA = 2;
        // In the same way, the right edge dragged down to 0.1 s stops 0.05 s above the left edge
        // at 2 s.
        w.Down(400, 100, MouseButtons.Left); w.Drag(10, 100); w.Up(10, 100, MouseButtons.Left);
        Assert.Equal(2.0, w.SelA, 6); Assert.Equal(2.05, w.SelB, 6);
        // Edge drags leave the playhead alone.
        Assert.Equal(0, w.Playhead);
    }

    [Fact]
    public void PanOverviewAndWheelMoveTheView()
    {
        TestWave w = TestWave.Loaded();
        int viewEvents = 0;
        w.ViewChanged += delegate { viewEvents++; };
        // This is a 4 s view from 2 s, so 250 px is 1 s.
        w.SetView(2, 4);
        // 250 px right is a quarter width, so the view moves back a quarter of 4 s.
        w.Down(500, 100, MouseButtons.Right); w.Drag(750, 100); w.Up(750, 100, MouseButtons.Right);
        Assert.Equal(1.0, w.ViewStart, 6); Assert.Equal(4.0, w.ViewLen, 6);

        // The overview spans the whole file: x 800 is 8 s, which becomes the centre.
        w.Down(800, 280, MouseButtons.Left); w.Up(800, 280, MouseButtons.Left);
        Assert.Equal(6.0, w.ViewStart, 6);
        // The overview press makes no selection, and -1 means none.
        Assert.Equal(-1, w.SelA);

        // One notch in at x 250 keeps the time under the cursor where it was.
        w.Fit();
        // One notch divides the length by 1.35, so 10 s becomes about 7.41 s and the start about
        // 0.65 s, which keeps 2.5 s at a quarter of the width.
        w.Wheel(250, 100, 120);
        Assert.Equal(10 / 1.35, w.ViewLen, 6);
        Assert.Equal(2.5, w.ViewStart + 0.25 * w.ViewLen, 6);
        // There is one ViewChanged each for SetView, the pan, the overview press, Fit and the
        // wheel.
        Assert.Equal(5, viewEvents);
    }

    [Fact]
    public void SetViewClampsAndPlayPosPagesWhenZoomed()
    {
        TestWave w = TestWave.Loaded();
        // The length is raised to at least 0.5 s, and the start is clamped to 0.
        w.SetView(-5, 0.1);
        Assert.Equal(0, w.ViewStart); Assert.Equal(0.5, w.ViewLen);
        // A view that runs past the end is pushed back to end at 10 s.
        w.SetView(9.8, 1);
        Assert.Equal(9, w.ViewStart); Assert.Equal(1, w.ViewLen);
        // The length is capped at the duration, which counts as not zoomed.
        w.SetView(3, 100);
        Assert.Equal(0, w.ViewStart); Assert.Equal(10, w.ViewLen); Assert.False(w.IsZoomed);

        // When not zoomed, the play position does not move the view.
        w.SetPlayPos(7);
        Assert.Equal(0, w.ViewStart);
        w.SetView(0, 2);
        w.SetPlayPos(1.5);
        Assert.Equal(0, w.ViewStart);
        // Past the end of a 2 s view it pages, so the position sits 0.1 s, a twentieth of the
        // view, after the new start.
        w.SetPlayPos(2.5);
        Assert.Equal(2.4, w.ViewStart, 6);
        // -1 leaves the view where it is.
        w.SetPlayPos(-1);
        Assert.Equal(2.4, w.ViewStart, 6);
    }

    [Fact]
    public void ClockFormats()
    {
        // Hours appear only when needed, minutes are not padded, the flag adds tenths, and
        // negative times show as zero.
        Assert.Equal("1:02:05.4", WaveView.Clock(3725.4, true));
        Assert.Equal("1:02:05", WaveView.Clock(3725.4, false));
        Assert.Equal("1:15", WaveView.Clock(75, false));
        Assert.Equal("0:00", WaveView.Clock(-3, false));
    }

    [Fact]
    public void PaintsTheWaveform()
    {
        TestWave w = TestWave.Loaded();
        using (Bitmap bmp = new Bitmap(1000, 300))
        {
            using (Graphics g = Graphics.FromImage(bmp)) w.PaintTo(g);
            // The wave strip runs from y 18 to 258, and peaks of 12000 reach from y 66 to 210.
            Assert.Equal(Color.FromArgb(169, 184, 214).ToArgb(), bmp.GetPixel(500, 100).ToArgb());
            Assert.NotEqual(Color.FromArgb(169, 184, 214).ToArgb(), bmp.GetPixel(500, 40).ToArgb());
        }
    }

    [Fact]
    public void EnvelopeGrowsPastItsFirstBlock()
    {
        Envelope env = new Envelope();
        // 65537 adds go one past 65536, so storage must grow; entry 65536 holds 536 and entry 999
        // holds -999.
        for (int i = 0; i <= 65536; i++) env.Add((short)-(i % 1000), (short)(i % 1000));
        Assert.Equal(65537, env.Count);
        Assert.Equal((short)536, env.Max[65536]);
        Assert.Equal((short)-999, env.Min[999]);
        // Seconds is the count over 750 entries per second.
        Assert.Equal(65537 / 750.0, env.Seconds, 6);
    }
}

public class GlassTests
{
    [Fact]
    public void RadiosClearTheirGroupAndChecksToggle()
    {
        Panel p = new Panel();
        TestCheck a = new TestCheck(true), b = new TestCheck(true), box = new TestCheck(false);
        p.Controls.AddRange(new Control[] { a, b, box });
        int changes = 0;
        a.CheckedChanged += delegate { changes++; };
        // A second click on a checked radio leaves it checked and raises no second change.
        a.ClickIt();
        a.ClickIt();
        Assert.True(a.Checked); Assert.Equal(1, changes);
        // The plain box shares the panel but is not part of the radio group.
        box.ClickIt();
        b.ClickIt();
        Assert.False(a.Checked); Assert.True(b.Checked); Assert.True(box.Checked); Assert.Equal(2, changes);
        box.ClickIt();
        // Unchecking the box leaves the radio alone.
        Assert.False(box.Checked); Assert.True(b.Checked);
    }

    [Fact]
    public void SliderFollowsThePressedMouseAndClamps()
    {
        TestSlider s = new TestSlider { Width = 200 };
        // x 90 of 200 px gives 5, and dragging to 500 px clamps to 10.
        s.Down(90);
        Assert.Equal(5, s.Value);
        s.Drag(500);
        Assert.Equal(10, s.Value);
        s.Up(500);
        // After the release, moves no longer change the value.
        s.Drag(10);
        Assert.Equal(10, s.Value);
        // Values that are set directly are clamped too, to 1 at the bottom.
        s.Value = -4;
        Assert.Equal(1, s.Value);
    }

    [Fact]
    public void ProgressClamps()
    {
        GlassProgress bar = new GlassProgress();
        // The bar holds 0 to 1000, and values outside that range are clamped.
        bar.Value = 2500;
        Assert.Equal(1000, bar.Value);
        bar.Value = -1;
        Assert.Equal(0, bar.Value);
    }
}

public class LoadTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test gets its
    /// own empty folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "amc-load-" + Guid.NewGuid().ToString("N"));

    public LoadTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Writes a 16-bit PCM WAV whose left channel is left(i) and right channel a constant 30000.
    /// </summary>
    string Wav(string name, int rate, int frames, Func<int, short> left)
    {
        string path = Path.Combine(dir, name);
        using (BinaryWriter bw = new BinaryWriter(File.Create(path)))
        {
            // The RIFF size is the 36 header bytes after it plus 4 bytes per stereo frame.
            bw.Write("RIFF".ToCharArray()); bw.Write(36 + frames * 4); bw.Write("WAVE".ToCharArray());
            // This writes a 16-byte fmt: PCM tag 1, 2 channels, the rate, byte rate rate * 4,
            // block align 4 and 16 bits.
            bw.Write("fmt ".ToCharArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)2);
            bw.Write(rate); bw.Write(rate * 4); bw.Write((short)4); bw.Write((short)16);
            bw.Write("data".ToCharArray()); bw.Write(frames * 4);
            // The right channel stays at 30000, so reading the wrong channel would show in the
            // envelope.
            for (int i = 0; i < frames; i++) { bw.Write(left(i)); bw.Write((short)30000); }
        }
        return path;
    }

    [Fact]
    public void LoadsTheFirstChannelOfAWav()
    {
        WaveView w = new WaveView();
        string path = Wav("a.wav", 48000, 130, delegate(int i) { return (short)(i * 100 - 6000); });
        Assert.Null(Program.Load(w, path));
        Assert.Equal(130 / 48000.0, w.Duration, 9);
        // The 130 frames make blocks of 64, 64 and 2.
        Assert.Equal(3, w.Env.Count);
        // Block 0 runs from -6000 to 300 at frame 63, and block 2 holds frames 128 and 129.
        Assert.Equal(-6000, w.Env.Min[0]); Assert.Equal(300, w.Env.Max[0]);
        Assert.Equal(6800, w.Env.Min[2]); Assert.Equal(6900, w.Env.Max[2]);
        // A load shows the whole file.
        Assert.Equal(w.Duration, w.ViewLen);
    }

    [Fact]
    public void RefusesOtherFilesAndKeepsTheView()
    {
        WaveView w = new WaveView();
        Program.Load(w, Wav("a.wav", 48000, 48000, delegate(int i) { return (short)i; }));
        Envelope env = w.Env;
        string text = Path.Combine(dir, "note.txt");
        File.WriteAllText(text, "not audio");
        Assert.Contains("note.txt", Program.Load(w, text));
        // A 44.1 kHz WAV is refused too.
        Assert.NotNull(Program.Load(w, Wav("b.wav", 44100, 100, delegate(int i) { return 0; })));
        // After both refusals, the first file's envelope and its 1 s duration remain.
        Assert.Same(env, w.Env); Assert.Equal(1.0, w.Duration);
    }
}
