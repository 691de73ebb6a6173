/*
 * Stand-in for the Windows shell's WScript.Shell object, which can't be had here; compiled into the
 * installer on non-Windows builds. A link is a text file of three lines: TargetPath,
 * WorkingDirectory and IconLocation.
 */
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public sealed class WshShell
{
    public WshShortcut CreateShortcut(string path) => new WshShortcut(path);
}

public sealed class WshShortcut
{
    readonly string path;
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";

    internal WshShortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        string[] lines = File.ReadAllLines(path);
        TargetPath = lines[0];
        WorkingDirectory = lines[1];
        IconLocation = lines[2];
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation });
    }
}
