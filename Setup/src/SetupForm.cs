/*
 * Shows a dark-themed setup window, or runs without one when given /S, to unpack a zip embedded as
 * a manifest resource into a per-user folder. It then creates Start menu and optional desktop
 * shortcuts and writes a current-user uninstall entry. The window checks its input and runs the
 * static Install on a worker thread, which reports a 0 to 1 fraction that BeginInvoke passes back
 * to the progress bar. Two flags carry state: busy blocks closing while the worker runs, and done
 * turns the Install button into Finish. Main calls Install directly for silent runs, with no
 * progress callback and no desktop shortcut.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

// AMedia Converter Setup.
// Installs per-user (no admin prompt) into %LOCALAPPDATA%\Programs\AMedia Converter:
// unpacks the embedded payload, creates shortcuts, registers with Windows.
internal class SetupForm : Form
{
    const string AppName = "AMedia Converter";
    const string Version = "1.0.0";
    const string Publisher = "Garlevel Technology Limited";
    const string ExeName = "AMediaConverter.exe";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AMediaConverter";

    TextBox tbDir;
    GlassButton btnBrowse, btnInstall, btnCancel;
    GlassCheck cbDesktop, cbLaunch;
    GlassProgress bar;
    Label status;
    /// <summary>
    /// busy is true only while the install thread runs; done is set once it succeeds and stays set.
    /// </summary>
    bool done, busy;

    public static string DefaultDir
    {
        // Per-user location under local app data, so writing there needs no elevation.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName); }
    }

    public SetupForm()
    {
        Text = "AMedia Converter Setup";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Backdrop;
        AutoScaleMode = AutoScaleMode.None;
        // Theme.K gets the screen DPI divided by 96, e.g. 1.5 at 144 DPI, and back.Scale below
        // multiplies every layout rectangle by it.
        using (var g = Graphics.FromHwnd(IntPtr.Zero)) Theme.K = g.DpiX / 96f;
        Theme.LoadAccent();
        try { Icon = new Icon(Res("app.ico")); } catch { }

        var back = new GlassBack { Size = new Size(540, 410) };
        var logo = new ImageBox { Bounds = new Rectangle(30, 28, 76, 76) };
        try { logo.Img = Image.FromStream(Res("logo.png")); } catch { }
        var title = new Label { Text = AppName, Location = new Point(122, 32), AutoSize = true, Font = new Font("Segoe UI Semibold", 18f) };
        var byline = new Label { Text = "Version " + Version + "  ·  " + Publisher, Location = new Point(125, 74), AutoSize = true, ForeColor = Color.DimGray };
        var dirLabel = new Label { Text = "Install to:", Location = new Point(30, 136), AutoSize = true };
        tbDir = new TextBox { Bounds = new Rectangle(30, 162, 384, 24), Text = DefaultDir };
        btnBrowse = new GlassButton { Bounds = new Rectangle(426, 158, 84, 30), Text = "Browse..." };
        cbDesktop = new GlassCheck(false) { Bounds = new Rectangle(30, 204, 320, 24), Text = "Create a desktop shortcut", Checked = true };
        cbLaunch = new GlassCheck(false) { Bounds = new Rectangle(30, 232, 320, 24), Text = "Open AMedia Converter when setup finishes", Checked = true };
        var note = new Label { Text = "For your Windows account only, no admin rights needed. About 230 MB.", Bounds = new Rectangle(30, 266, 480, 20), ForeColor = Color.DimGray };
        bar = new GlassProgress { Bounds = new Rectangle(30, 316, 480, 6) };
        status = new Label { Bounds = new Rectangle(30, 328, 480, 20), ForeColor = Color.DimGray, Text = "Ready to install." };
        btnCancel = new GlassButton { Bounds = new Rectangle(270, 360, 100, 36), Text = "Cancel" };
        btnInstall = new GlassButton(GlassStyle.Primary) { Bounds = new Rectangle(380, 360, 130, 36), Text = "Install", Font = new Font("Segoe UI Semibold", 10f) };
        foreach (var c in new Control[] { logo, title, byline, dirLabel, tbDir, btnBrowse, cbDesktop, cbLaunch, note, bar, status, btnCancel, btnInstall })
            back.Controls.Add(c);
        // These controls are grouped into one card drawn by the backdrop; the header, progress bar
        // and buttons sit outside it.
        back.Cards.Add(new Control[] { dirLabel, tbDir, btnBrowse, cbDesktop, cbLaunch, note });
        // Scaling must run after all children are added, or controls added later would keep their
        // unscaled 96 DPI bounds.
        back.Scale(new SizeF(Theme.K, Theme.K));
        Theme.Apply(back, back);
        back.Dock = DockStyle.Fill;
        Controls.Add(back);
        ClientSize = new Size(Theme.S(540), Theme.S(410));

        btnBrowse.Click += delegate
        {
            using (var dlg = new FolderBrowserDialog { Description = "Choose where to install AMedia Converter" })
                if (dlg.ShowDialog(this) == DialogResult.OK) tbDir.Text = Path.Combine(dlg.SelectedPath, AppName);
        };
        btnCancel.Click += delegate { Close(); };
        btnInstall.Click += delegate
        {
            // After a successful install the same button acts as Finish: it launches the app if
            // that box is still ticked, then closes.
            if (done) { if (cbLaunch.Checked) LaunchApp(tbDir.Text); Close(); return; }
            StartInstall();
        };
        // Closing is refused while files are being written, so the window cannot vanish
        // mid-install.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.DarkTitleBar(Handle); }

    protected override void OnPaintBackground(PaintEventArgs e) { Theme.PaintBackdrop(e.Graphics, this); }

    /// <summary>
    /// Returns null if no resource has that name; callers in the constructor swallow the resulting
    /// failures, so a missing icon or logo only leaves it blank.
    /// </summary>
    static Stream Res(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }

    void StartInstall()
    {
        string dir = tbDir.Text.Trim();
        // An empty or whitespace-only path does nothing and leaves the form ready.
        if (dir == "") return;
        // Files of a running copy could not be overwritten, so setup stops and lets the user
        // retry.
        if (System.Diagnostics.Process.GetProcessesByName("AMediaConverter").Length > 0)
        {
            MessageBox.Show(this, "AMedia Converter is open. Please close it, then click Install again.", Text);
            return;
        }
        // The checkbox is read here on the UI thread, because the worker must not touch controls.
        bool desktop = cbDesktop.Checked;
        busy = true;
        // cbLaunch stays enabled, so the user can still change the launch choice while files are
        // copied.
        btnInstall.Enabled = btnCancel.Enabled = btnBrowse.Enabled = tbDir.Enabled = cbDesktop.Enabled = false;
        status.Text = "Installing...";
        new System.Threading.Thread(delegate()
        {
            string err = null;
            // The 0 to 1 fraction is scaled to the bar's 0 to 1000 range, e.g. 0.25 becomes 250.
            try { Install(dir, desktop, delegate(double f) { BeginInvoke((Action)delegate { bar.Value = (int)(f * bar.Maximum); }); }); }
            catch (Exception ex) { err = ex.Message; }
            BeginInvoke((Action)delegate
            {
                busy = false;
                if (err != null)
                {
                    status.Text = "Setup failed: " + err;
                    // On failure every input is re-enabled so the user can fix the folder and
                    // click Install again.
                    btnInstall.Enabled = btnCancel.Enabled = btnBrowse.Enabled = tbDir.Enabled = cbDesktop.Enabled = true;
                    return;
                }
                done = true;
                bar.Value = bar.Maximum;
                status.Text = "AMedia Converter is installed. Find it in the Start menu" + (desktop ? " or on your desktop." : ".");
                btnInstall.Text = "Finish";
                btnInstall.Enabled = true;
                btnCancel.Visible = false;
            });
        }) { IsBackground = true }.Start();
    }

    public static void Install(string dir, bool desktop, Action<double> progress)
    {
        // Created before GetFullPath so a relative path resolves against the current directory
        // once it exists.
        Directory.CreateDirectory(dir);
        string baseDir = Path.GetFullPath(dir);
        using (var zip = new ZipArchive(Res("payload.zip"), ZipArchiveMode.Read))
        {
            long total = 0, done = 0;
            // Total is the sum of uncompressed entry sizes, so progress follows bytes written
            // rather than file count.
            foreach (var e in zip.Entries) total += e.Length;
            var buf = new byte[1024 * 1024];
            foreach (var entry in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                // Entries whose resolved full path does not begin with the install folder are
                // skipped.
                if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                // Zip folder entries end in a slash and carry no data; they only create the
                // directory.
                if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var src = entry.Open())
                using (var dst = File.Create(target))
                {
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        // Reported after each chunk of up to 1 MB; an empty payload reports 1 at
                        // once, avoiding division by zero, e.g. 3 MB of 12 MB reports 0.25.
                        if (progress != null) progress(total == 0 ? 1 : (double)done / total);
                    }
                }
            }
            string exe = Path.Combine(baseDir, ExeName);
            // Shortcuts and the registry entry are written only after every file is extracted, so
            // a failed extraction leaves no shortcut pointing at a missing exe.
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AMedia Converter.lnk"), exe, baseDir);
            if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AMedia Converter.lnk"), exe, baseDir);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", Publisher);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("InstallLocation", baseDir);
                key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                key.SetValue("URLInfoAbout", "https://garlevel.example");
                // EstimatedSize is in kilobytes, e.g. 235,929,600 bytes gives 230,400.
                key.SetValue("EstimatedSize", (int)(total / 1024), RegistryValueKind.DWord);
                // NoModify and NoRepair hide the Modify and Repair actions in the Windows
                // uninstall list.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
    }

    // Shortcut via WScript.Shell late binding, so no COM interop assembly is needed.
    static void Shortcut(string lnk, string target, string workDir)
    {
        // Where the program carries a stand-in (stubs/, off Windows), it takes the COM object's place.
        Type t = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type shortcutType = sc.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
        // The ,0 suffix selects the first icon inside the target exe.
        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Convert, extract and clean up video and audio" });
        // Nothing is written to disk until Save is called; an existing .lnk at that path is
        // replaced.
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    static void LaunchApp(string dir)
    {
        // Launch errors are ignored so Finish still closes the window.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(dir, ExeName)) { WorkingDirectory = dir }); }
        catch { }
    }

    // Silent install for automation: /S [/D=path]
    [STAThread]
    static int Main(string[] args)
    {
        // A failed DPI-awareness call is ignored; setup still runs.
        try { NativeDpi(); } catch { }
        bool silent = false; string dir = DefaultDir;
        foreach (string a in args)
        {
            if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silent = true;
            else if (a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) dir = a.Substring(3);
        }
        if (silent)
        {
            // Exit code 0 means success and 1 means failure, with the exception text written to
            // standard error.
            try { Install(dir, false, null); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
        return 0;
    }

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    static void NativeDpi() { SetProcessDPIAware(); }
}
