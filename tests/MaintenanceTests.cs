/*
 * Tests repair, update and release checks on an install that the constructor makes fresh for each
 * test, because xunit builds a new instance per test. Maintain repeats the maintenance launch
 * against the served site. The update test creates serial 2 by running the publisher in-process
 * into that site.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

public class MaintenanceTests : Sandbox
{
    static readonly Type Release = Libera.Program.GetType("Release");
    readonly string root;

    public MaintenanceTests()
    {
        root = Libera.Install(Path.Combine(home, "Games"));
    }

    /// <summary>
    /// What Start does for --repair or --update; gives the last status it showed.
    /// </summary>
    string Maintain(bool repair)
    {
        string status = null;
        Libera.Set("maintenance", true);
        Libera.Set("repair", repair);
        Libera.Set("root", root);
        Libera.Call("WaitForLauncher");
        // The release that Latest returns for this root goes to UseRelease before Install runs.
        Libera.Call("UseRelease", Libera.Call(Release, null, "Latest", root));
        // The last argument is false here, where Libera.Install passes true with the shortcut box
        // ticked.
        Libera.Call("Install", new Action<int, string>((value, text) => status = text), CancellationToken.None, false);
        File.WriteAllText(Path.Combine(root, ".release"), Release.GetField("Serial").GetValue(Libera.Get("release")).ToString());
        return status;
    }

    string Notice => File.ReadAllText(Path.Combine(site.Folder, "update.txt"));

    /// <summary>
    /// Column 1 of a B row is the compressed block's hash, which is also the name the site serves
    /// it under and the value Fetched records.
    /// </summary>
    static string[] Blocks(string catalog) => catalog.Split('\n').Where(row => row.StartsWith("B|")).Select(row => row.Split('|')[1]).ToArray();

    [Fact]
    public void RepairMendsTheDamagedFileFromLocalData()
    {
        string client = Path.Combine(root, "Game", "Ashwatch.exe"), good = File.ReadAllText(client);
        // The file keeps its length and only its first character changes, so a size check alone
        // would miss the damage.
        File.WriteAllText(client, "X" + good.Substring(1));
        int before = site.Fetched().Count;
        Assert.Equal("복구 완료   ·   1개 파일 복구", Maintain(true));
        Assert.Equal(good, File.ReadAllText(client));
        int fetched = site.Fetched().Count - before;
        // Repair fetches at least one block, but not every block.
        Assert.InRange(fetched, 1, Blocks(Notice).Length - 1);
        Assert.Equal("무결성 검사 완료   ·   7개 파일 모두 정상", Maintain(true));
        // The second pass finds all seven files sound and requests nothing more.
        Assert.Equal(before + fetched, site.Fetched().Count);
    }

    [Fact]
    public void UpdateDownloadsOnlyTheChangedBlocksAndUninstallRemovesItsFiles()
    {
        string game = Site.Temp();
        string[] old = Blocks(Notice);
        Site.Copy(Path.Combine(Libera.Out, "game"), game);
        File.AppendAllText(Path.Combine(game, "Libera.xaml"), "<!-- serial 2 -->\n");
        Directory.CreateDirectory(Path.Combine(game, "Extra"));
        File.WriteAllText(Path.Combine(game, "Extra", "Patch.txt"), "added by serial 2");
        // Publishing into the served folder keeps serial 1's blocks and rewrites catalog.txt and
        // update.txt. The publisher returns 0 on success.
        Assert.Equal(0, Assembly.Load("Publisher").EntryPoint.Invoke(null, new object[] { new[] { game, "2", site.Folder } }));
        int before = site.Fetched().Count;
        Assert.StartsWith("업데이트 완료", Maintain(false));
        string[] changed = Blocks(Notice).Except(old).ToArray(), fetched = site.Fetched().Skip(before).ToArray();
        Assert.NotEmpty(fetched);
        // Every block the update requested is new in serial 2, so no block it already had was
        // downloaded again.
        Assert.All(fetched, hash => Assert.Contains(hash, changed));
        Assert.Equal(File.ReadAllText(Path.Combine(game, "Libera.xaml")), File.ReadAllText(Path.Combine(root, "Game", "Libera.xaml")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(root, ".release")));
        // The uninstaller starts as Main does, from the catalog it embeds.
        Libera.Call("ReadCatalog");
        Libera.Answer("Yes", "OK");
        Libera.Call("Remove");
        // The whole Game folder is gone, including Extra\Patch.txt, which only serial 2 lists.
        Assert.False(Directory.Exists(Path.Combine(root, "Game")));
        Directory.Delete(game, true);
    }

    [Fact]
    public void ParseRefusesChangedTextAndOlderSerials()
    {
        Assert.NotNull(Libera.Call(Release, null, "Parse", Notice, 1L));
        // Changing the serial inside the signed text must fail even with 0 as the bound.
        Assert.Throws<InvalidDataException>(() => Libera.Call(Release, null, "Parse", Notice.Replace("Libera1|1|", "Libera1|9|"), 0L));
        // A serial-1 notice passes with 1 as the bound above but is refused with 2.
        Assert.Throws<InvalidDataException>(() => Libera.Call(Release, null, "Parse", Notice, 2L));
    }

    [Fact]
    public void CurrentHoldsUntilACheckedFileChanges()
    {
        object release = Libera.Call(Release, null, "Parse", Notice, 0L);
        string game = Path.Combine(root, "Game");
        Assert.True((bool)Libera.Call(Release, release, "Current", game));
        File.AppendAllText(Path.Combine(game, "Knight.png"), "x");
        // One byte appended to a checked file makes Current false.
        Assert.False((bool)Libera.Call(Release, release, "Current", game));
    }
}
