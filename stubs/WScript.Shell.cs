/*
 * Stand-in for the Windows shell's COM object "WScript.Shell", which Mono cannot create. It holds
 * only what SetupForm.Shortcut calls: CreateShortcut, the four shortcut values and Save, which
 * writes them as a plain text file at the shortcut's path instead of a binary .lnk. Setup.csproj
 * compiles it only when not building on Windows, where the real COM object is used.
 */
using System.IO;

namespace WScript
{
    internal class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    internal class Shortcut
    {
        readonly string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public Shortcut(string path) { this.path = path; }

        /// <summary>
        /// Replaces a file already at the path, as the shell does.
        /// </summary>
        public void Save()
        {
            File.WriteAllLines(path, new string[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
