/*
 * Runs whole installs against the served copy of the site and checks the files, links, registry
 * entry, resumption after a pause, retries and uninstall. Sandbox gives each test its own site,
 * working folder and clean uninstall entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class InstallTests : Sandbox
{
    // Mono puts the Start-menu link in the working folder.
    string StartLink => Path.Combine(home, "리베라.lnk");
    string DesktopLink => Path.Combine(home, "Desktop", "리베라.lnk");

    /// <summary>
    /// Digest hashes a file on disk, and its output must match both the catalog hashes and the
    /// names of the block files.
    /// </summary>
    static string Hash(string path) => (string)Libera.Call("Digest", path);

    /// <summary>
    /// An F row splits into F, hash, length and name, so index 1 is the expected hash and index 3
    /// is the path inside Game.
    /// </summary>
    static string[][] Files => File.ReadAllLines(Path.Combine(Libera.Out, "site", "catalog.txt")).Where(l => l.StartsWith("F|")).Select(l => l.Split('|')).ToArray();

    [Fact]
    public void InstallsVerifiesAndRegisters()
    {
        string root = Libera.Install(Path.Combine(home, "Games"));
        Assert.Equal(Path.Combine(home, "Games", "Libera"), root);
        foreach (string[] file in Files) Assert.Equal(file[1], Hash(Path.Combine(root, "Game", file[3])));
        Assert.True(File.Exists(Path.Combine(root, "Game", ".installed")));
        Assert.False(Directory.Exists(Path.Combine(root, "Downloads")));
        Assert.Equal(Hash(Libera.Program.Location), Hash(Path.Combine(root, "LiberaSetup.exe")));
        foreach (string link in new[] { StartLink, DesktopLink }) Assert.Equal(Path.Combine(root, "Game", "Libera.exe"), File.ReadAllLines(link)[0]);
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(Libera.Entry)) Assert.Equal(root, entry.GetValue("InstallLocation"));
    }

    [Fact]
    public void PausedRunKeepsItsBlocksAndResumes()
    {
        CancellationTokenSource pause = new CancellationTokenSource();
        // Cancelling from the status callback stops the run as soon as downloading is reported.
        // ThrowsAny also accepts subclasses of OperationCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => Libera.Install(Path.Combine(home, "Games"), pause.Token, text => { if (text.StartsWith("필요한 파일 다운로드")) pause.Cancel(); }));
        string[] kept = Directory.GetFiles(Path.Combine(home, "Games", "Libera", "Downloads"), "*.bin");
        Assert.NotEmpty(kept);
        // Each kept block is whole, because its file name equals the digest of its contents.
        foreach (string block in kept) Assert.Equal(Path.GetFileNameWithoutExtension(block), Hash(block));
        string root = Libera.Install(Path.Combine(home, "Games"));
        Assert.True(File.Exists(Path.Combine(root, "Game", ".installed")));
        // Assert.Single with a value demands exactly one request for each kept block across both
        // runs, so the resumed run reused the blocks it kept.
        foreach (string block in kept) Assert.Single(site.Fetched(), Path.GetFileNameWithoutExtension(block));
    }

    [Fact]
    public void MissingBlockFailsAfterRetriesAndInstallsNothing()
    {
        string missing = Directory.GetFiles(Path.Combine(site.Folder, "data")).First();
        File.Delete(missing);
        Assert.ThrowsAny<Exception>(() => Libera.Install(Path.Combine(home, "Games")));
        // The missing block is requested three times in all before the install gives up.
        Assert.Equal(3, site.Fetched().Count(hash => hash == Path.GetFileNameWithoutExtension(missing)));
        Assert.False(Directory.Exists(Path.Combine(home, "Games", "Libera", "Game")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Libera.Entry));
    }

    [Fact]
    public void LinksMoveOnlyFromThePreviousInstall()
    {
        string root = Libera.Install(Path.Combine(home, "Games"));
        // The second install finds the first through Registered, which Libera.Install stores in
        // previous, and moves its links to the new folder.
        string moved = Libera.Install(Path.Combine(home, "Moved"));
        Assert.Equal(Path.Combine(moved, "Game", "Libera.exe"), File.ReadAllLines(DesktopLink)[0]);
        File.WriteAllLines(DesktopLink, new[] { "/elsewhere/Libera.exe", "/elsewhere", "/elsewhere/Libera.exe,0" });
        Libera.Install(Path.Combine(home, "Games"));
        Assert.Equal("/elsewhere/Libera.exe", File.ReadAllLines(DesktopLink)[0]);
        // Only the start link, which still pointed at Moved, follows the install back to Games.
        Assert.Equal(Path.Combine(root, "Game", "Libera.exe"), File.ReadAllLines(StartLink)[0]);
    }

    [Fact]
    public void UninstallRemovesWhatItInstalled()
    {
        string root = Libera.Install(Path.Combine(home, "Games"));
        File.WriteAllText(Path.Combine(root, "Game", "notes.txt"), "mine");
        // Yes and then OK are clicked on the message boxes as they appear, so Remove runs without
        // a user.
        Libera.Answer("Yes", "OK");
        Libera.Call("Remove");
        foreach (string[] file in Files) Assert.False(File.Exists(Path.Combine(root, "Game", file[3])));
        // A file the catalog doesn't list survives the uninstall.
        Assert.True(File.Exists(Path.Combine(root, "Game", "notes.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "Downloads")));
        Assert.False(File.Exists(StartLink) || File.Exists(DesktopLink));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Libera.Entry));
    }
}
