/*
 * Tests of the setup program: an install from its embedded payload, and the silent start's exit
 * codes. They run in a temporary working directory, where Mono puts the Start-menu shortcut, and
 * remove the uninstall entry afterwards.
 */
extern alias setup;

using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using SetupForm = setup::SetupForm;

public class SetupTests : IDisposable
{
    readonly string work = Path.Combine(Path.GetTempPath(), "amc-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The old directory is saved so Dispose can restore it for later tests.
    /// </summary>
    readonly string oldDir = Environment.CurrentDirectory;

    public SetupTests()
    {
        Directory.CreateDirectory(work);
        Environment.CurrentDirectory = work;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = oldDir;
        // Passing false keeps the delete quiet when no key was written.
        Registry.CurrentUser.DeleteSubKeyTree(SetupForm.UninstallKey, false);
        Directory.Delete(work, true);
    }

    [Fact]
    public void InstallsThePayloadAndRegistersIt()
    {
        string dir = Path.Combine(work, "app");
        double last = -1;
        // The progress callback must end at 1.0, the whole install.
        SetupForm.Install(dir, false, delegate(double f) { last = f; });
        string exe = Path.Combine(dir, "AMediaConverter.exe");
        Assert.True(File.Exists(exe));
        Assert.Equal(1.0, last);
        long bytes = 0;
        foreach (string f in Directory.GetFiles(dir)) bytes += new FileInfo(f).Length;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SetupForm.UninstallKey))
        {
            Assert.Equal("AMedia Converter", key.GetValue("DisplayName"));
            Assert.Equal(dir, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + exe + "\" --uninstall", key.GetValue("UninstallString"));
            // EstimatedSize is the installed files' bytes over 1024, rounded down.
            Assert.Equal((int)(bytes / 1024), key.GetValue("EstimatedSize"));
            Assert.Equal(1, key.GetValue("NoRepair"));
        }
        // On Mono the shortcut stub writes plain text, so its lines can be read back.
        string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AMedia Converter.lnk");
        Assert.Contains("TargetPath=" + exe, File.ReadAllText(lnk));
    }

    [Fact]
    public void SilentStartExitsZeroOrOne()
    {
        // This calls Main through reflection: /S is the silent start, /D= names the folder, and
        // the boxed return value is the exit code.
        object main = typeof(SetupForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { "/S", "/D=" + Path.Combine(work, "app") } });
        Assert.Equal(0, main);
        Assert.True(File.Exists(Path.Combine(work, "app", "AMediaConverter.exe")));

        // A file where the folder should be cannot become one.
        string file = Path.Combine(work, "file");
        File.WriteAllText(file, "");
        TextWriter err = Console.Error;
        StringWriter captured = new StringWriter();
        Console.SetError(captured);
        // The lower-case /s is accepted as well.
        try { main = typeof(SetupForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { "/s", "/D=" + file } }); }
        finally { Console.SetError(err); }
        Assert.Equal(1, main);
        // The failure shows as exit code 1, with the exception type written to standard error.
        Assert.Contains("IOException", captured.ToString());
    }
}
