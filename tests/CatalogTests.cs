/*
 * Checks the installer's catalog handling, its destination folder rules and the install window by
 * calling Setup's private static members through Libera. Several tests call ReadCatalog first,
 * because what they check depends on what it loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class CatalogTests
{
    static string Embedded()
    {
        // Setup's Resource method is cast to a Stream here, and the text read from it is the
        // catalog the installer carries inside itself.
        using (StreamReader reader = new StreamReader((Stream)Libera.Call("Resource", "Catalog"))) return reader.ReadToEnd();
    }

    [Fact]
    public void EmbeddedCatalogDescribesTheStandInGame()
    {
        Libera.Call("ReadCatalog");
        long size = Directory.GetFiles(Path.Combine(Libera.Out, "game"), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        Assert.Equal(size, (long)Libera.Get("installSize"));
    }

    [Fact]
    public void BadCatalogsAreRefused()
    {
        string good = Embedded();
        string lastBlock = good.TrimEnd('\n').Split('\n').Last() + "\n";
        // Each of four edits must be refused: a name that climbs out with "..\", a second
        // Knight.png, no Libera.exe entry, and a dropped last B row. The last edit works because
        // the publisher writes all block rows after the file rows.
        foreach (string bad in new[] { good.Replace("|Mark.png", "|..\\Mark.png"), good.Replace("|Mark.png", "|Knight.png"), good.Replace("|Libera.exe", "|Launcher.exe"), good.Replace(lastBlock, "") })
            Assert.Throws<InvalidDataException>(() => Libera.Call("Catalog", bad));
        // The unedited text must pass, so the refusals above come from the edits and not from the
        // text itself.
        Libera.Call("Catalog", good);
    }

    [Fact]
    public void DestinationAddsLiberaOnceAndOwnedAcceptsIt()
    {
        string parent = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string root = (string)Libera.Call("Destination", parent);
        Assert.Equal(Path.Combine(parent, "Libera"), root);
        // A path that already ends in Libera comes back unchanged instead of gaining a second
        // Libera.
        Assert.Equal(root, Libera.Call("Destination", root));
        // The folder doesn't exist yet, because Destination only builds the path.
        Assert.False((bool)Libera.Call("Owned", root));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, ".libera-install"), "LiberaOnline-Client-1");
        Assert.True((bool)Libera.Call("Owned", root));
        Directory.Delete(parent, true);
    }

    [Fact]
    public void RelativeBadAndOccupiedFoldersAreRefused()
    {
        string parent = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.StartsWith("드라이브 또는 전체 경로를 입력하세요.", Assert.Throws<IOException>(() => Libera.Call("Destination", "Games")).Message);
        Assert.StartsWith("드라이브 또는 전체 경로를 입력하세요.", Assert.Throws<IOException>(() => Libera.Call("Destination", "")).Message);
        Assert.Equal("폴더 이름을 확인해 주세요.", Assert.Throws<IOException>(() => Libera.Call("Destination", parent + "/Games.")).Message);
        Directory.CreateDirectory(Path.Combine(parent, "Libera"));
        File.WriteAllText(Path.Combine(parent, "Libera", "notes.txt"), "mine");
        // The catalog is loaded before ValidateDestination, in the same order Libera.Install uses.
        Libera.Call("ReadCatalog");
        Assert.StartsWith("기존 Libera 폴더에 다른 파일이 있습니다.", Assert.Throws<IOException>(() => Libera.Call("ValidateDestination", parent)).Message);
        Directory.Delete(parent, true);
    }

    [Fact]
    public void WindowShowsTheLiveHint()
    {
        Libera.Call("ReadCatalog");
        Libera.Set("maintenance", false);
        Libera.Set("root", Libera.Get("DefaultRoot"));
        // Passing true lets CreateInstance use a non-public constructor of Setup.
        using (Form window = (Form)Activator.CreateInstance(Libera.Setup, true))
        {
            Label hint = (Label)Libera.Get("hint", window);
            Assert.Equal("설치 위치   " + Libera.Get("DefaultRoot"), hint.Text);
            ((TextBox)Libera.Get("folder", window)).Text = "/srv/Games";
            // Typing a folder updates the hint at once, with Libera appended as Destination does.
            Assert.Equal("설치 위치   /srv/Games/Libera", hint.Text);
        }
    }
}
