/*
 * The start of AMediaConverter.exe: a dark window around a WaveView, with a status line, the
 * selection switch, a zoom slider and a Play button that runs the play position in real time.
 * Audio comes from a 16-bit PCM WAV at 48 kHz, named on the command line or dropped on the view;
 * no sound is played, since audio output is a device outside this source.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Windows Forms and the OLE drag and drop used by the view need the UI thread to be a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // This must run before the first window is created, so it comes ahead of the form below.
        Application.SetCompatibleTextRenderingDefault(false);
        Form form = new Form { Text = "AMedia Converter", BackColor = Theme.Backdrop, AutoScaleMode = AutoScaleMode.None, StartPosition = FormStartPosition.CenterScreen };
        // The screen's DPI over 96 gives the scale, so 144 dpi gives 1.5; it is set before the
        // layout below is scaled by it.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Theme.K = g.DpiX / 96f;
        Theme.LoadAccent();
        // The title bar can only be changed once a window handle exists, so this waits for one.
        form.HandleCreated += delegate { Theme.DarkTitleBar(form.Handle); };

        // The layout is written in 96-dpi pixels for a 900 x 460 surface and is scaled as a whole
        // once every control is added.
        GlassBack back = new GlassBack { Size = new Size(900, 460) };
        WaveView view = new WaveView { Bounds = new Rectangle(16, 16, 868, 330), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AllowDrop = true };
        GlassCheck edit = new GlassCheck(false) { Bounds = new Rectangle(16, 360, 150, 28), Text = "Edit selection", Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        Label zoomLabel = new Label { Text = "Zoom", Location = new Point(180, 366), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        GlassSlider zoom = new GlassSlider { Bounds = new Rectangle(226, 360, 200, 28), Value = 1, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        GlassButton play = new GlassButton(GlassStyle.Primary) { Bounds = new Rectangle(444, 358, 90, 32), Text = "Play", Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        GlassProgress progress = new GlassProgress { Bounds = new Rectangle(550, 371, 334, 6), Visible = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
        Label status = new Label { Bounds = new Rectangle(16, 404, 868, 40), ForeColor = Theme.Sub, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
        foreach (Control c in new Control[] { view, edit, zoomLabel, zoom, play, progress, status })
            back.Controls.Add(c);
        // Scale multiplies the bounds of back and all its children by K. Docking is set only
        // afterwards, so Fill then sizes back to the form rather than to the scaled 900 x 460.
        back.Scale(new SizeF(Theme.K, Theme.K));
        Theme.Apply(back, back);
        back.Dock = DockStyle.Fill;
        form.Controls.Add(back);
        form.ClientSize = new Size(Theme.S(900), Theme.S(460));

        EventHandler showStatus = delegate
        {
            // A negative SelA means there is no selection.
            string sel = view.SelA >= 0 ? WaveView.Clock(view.SelA, true) + " - " + WaveView.Clock(view.SelB, true) : "none";
            status.Text = "Selection " + sel + "    Playhead " + WaveView.Clock(view.Playhead, true) + "    View " + WaveView.Clock(view.ViewStart, true) + " - " + WaveView.Clock(view.ViewStart + view.ViewLen, true);
        };
        // One handler serves all three view events, and open calls it again after a file loads.
        view.SelectionChanged += showStatus;
        view.PlayheadChanged += showStatus;
        view.ViewChanged += showStatus;
        // The view repaints so that the selection appears or disappears at once.
        edit.CheckedChanged += delegate { view.ShowSelection = edit.Checked; view.Invalidate(); };
        zoom.ValueChanged += delegate
        {
            // The slider value divides the duration, and the new view keeps the old centre: for a
            // 10 s file shown whole, zoom 4 gives 2.5 s starting at 3.75 s.
            double len = view.Duration / zoom.Value;
            view.SetView(view.ViewStart + view.ViewLen / 2 - len / 2, len);
        };

        // Playback runs on the clock from the playhead; a timer moves the play position.
        Timer timer = new Timer { Interval = 40 };
        // This measures wall time since Play, while from holds the playhead it started at.
        Stopwatch clock = new Stopwatch();
        double from = 0;
        EventHandler stop = delegate
        {
            timer.Stop();
            // -1 is passed for no play position.
            view.SetPlayPos(-1);
            progress.Visible = false;
            play.Text = "Play";
        };
        timer.Tick += delegate
        {
            // Adding the elapsed time to the start keeps real time even when ticks arrive late,
            // instead of counting 40 ms per tick.
            double t = from + clock.Elapsed.TotalSeconds;
            if (t >= view.Duration) { stop(null, EventArgs.Empty); return; }
            view.SetPlayPos(t);
            // The fraction played scales to the bar: 2.5 s of 10 s with a Maximum of 1000 gives
            // 250.
            progress.Value = (int)(t / view.Duration * progress.Maximum);
        };
        play.Click += delegate
        {
            if (timer.Enabled) { stop(null, EventArgs.Empty); return; }
            // Nothing is loaded yet.
            if (view.Duration <= 0) return;
            from = view.Playhead;
            clock.Restart();
            progress.Visible = true;
            play.Text = "Stop";
            timer.Start();
        };

        Action<string> open = delegate(string path)
        {
            // On failure the message is shown, and the old file, view and playback stay as they
            // were.
            string err = Load(view, path);
            if (err != null) { MessageBox.Show(form, err, form.Text); return; }
            // A running playback is stopped because its start and end belong to the old file, and
            // the zoom returns to the whole file.
            stop(null, EventArgs.Empty);
            zoom.Value = 1;
            showStatus(null, EventArgs.Empty);
        };
        // Without a Copy effect on enter, the drop is refused.
        view.DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        view.DragDrop += delegate(object s, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0) open(files[0]);
        };
        // Opening from Shown lets an error box appear over a visible form.
        form.Shown += delegate { if (args.Length > 0) open(args[0]); };
        Application.Run(form);
    }

    /// <summary>
    /// Reads a 16-bit PCM WAV at 48 kHz into an envelope of the first channel and shows it in
    /// view. Returns null when loaded, or the message to show, leaving the view as it was.
    /// </summary>
    internal static string Load(WaveView view, string path)
    {
        // Every format error returns this one message, which names the file.
        string bad = "Not a 16-bit PCM WAV at 48 kHz: " + Path.GetFileName(path);
        try
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // The RIFF header is an id, a 32-bit size that is skipped here, and the form type
                // WAVE.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") return bad;
                r.ReadInt32();
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") return bad;
                int channels = 0;
                bool pcm = false;
                // Chunks are walked until data. A file that ends first throws
                // EndOfStreamException, which is caught below as a bad file.
                while (true)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        byte[] fmt = r.ReadBytes(size);
                        // The fmt chunk holds the format tag at byte 0 (1 for PCM), channels at 2,
                        // sample rate at 4 and bits per sample at 14.
                        channels = BitConverter.ToInt16(fmt, 2);
                        pcm = BitConverter.ToInt16(fmt, 0) == 1 && BitConverter.ToInt32(fmt, 4) == Envelope.Rate && BitConverter.ToInt16(fmt, 14) == 16 && channels > 0;
                    }
                    else if (id == "data")
                    {
                        // A data chunk that comes before any fmt chunk, or after one that did not
                        // match, is refused.
                        if (!pcm) return bad;
                        // A length past the end of the file, as a streaming writer may leave, is cut to
                        // what is there.
                        int frames = (int)(Math.Min(size, r.BaseStream.Length - r.BaseStream.Position) / (2 * channels));
                        Envelope env = new Envelope();
                        // Frames interleave 2-byte samples, so a frame is 2 * channels bytes; the
                        // stereo test file of 130 frames has 520 data bytes. One read fetches a
                        // whole block of frames.
                        byte[] block = new byte[Envelope.Block * 2 * channels];
                        for (int done = 0; done < frames; done += Envelope.Block)
                        {
                            // The last block may be short: the load test's 130 frames give blocks
                            // of 64, 64 and 2.
                            int n = Math.Min(Envelope.Block, frames - done);
                            r.Read(block, 0, n * 2 * channels);
                            // Starting from the opposite extremes lets the first sample set both
                            // values.
                            short mn = short.MaxValue, mx = short.MinValue;
                            for (int i = 0; i < n; i++)
                            {
                                // The first channel's sample of frame i sits at the start of that
                                // frame.
                                short v = BitConverter.ToInt16(block, i * 2 * channels);
                                if (v < mn) mn = v;
                                if (v > mx) mx = v;
                            }
                            env.Add(mn, mx);
                        }
                        // Reset drops the old file's selection and playhead.
                        view.Reset();
                        // Duration comes from frames, so 48000 frames is 1.0 s.
                        view.SetData(env, frames / (double)Envelope.Rate);
                        return null;
                    }
                    // Chunks are padded to an even length.
                    else r.ReadBytes(size + (size & 1));
                }
            }
        }
        catch (EndOfStreamException) { return bad; }
        catch (IOException ex) { return ex.Message; }
        catch (UnauthorizedAccessException ex) { return ex.Message; }
    }
}
