using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// A copy of out/site served by python3's http.server on a free loopback port, with the installer's
/// settings pointed at it.
/// </summary>
sealed class Site : IDisposable
{
    public readonly string Folder = Temp();
    readonly Process server;
    readonly List<string> log = new List<string>();

    public Site()
    {
        Copy(Path.Combine(Libera.Out, "site"), Folder);
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 " + port + " --directory \"" + Folder + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        server.ErrorDataReceived += (s, e) => { lock (log) if (e.Data != null) log.Add(e.Data); };
        server.BeginErrorReadLine();
        for (int i = 0; ; i++)
            try { using (new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
        Environment.SetEnvironmentVariable("LIBERA_DATA_URL", "http://127.0.0.1:" + port + "/data/");
        Environment.SetEnvironmentVariable("LIBERA_UPDATE_URL", "http://127.0.0.1:" + port + "/update.txt");
    }

    public static string Temp()
    {
        string folder = Path.Combine(Path.GetTempPath(), "libera-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string copy = to + file.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    /// <summary>
    /// The hashes of the blocks asked for so far, once for every request.
    /// </summary>
    public List<string> Fetched()
    {
        // The server logs a request before it sends the body; give the line time to arrive.
        Thread.Sleep(300);
        lock (log) return log.Where(l => l.Contains("GET /data/")).Select(l => l.Substring(l.IndexOf("GET /data/") + 10, 64)).ToList();
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// A served site and a working folder of its own, which also takes the desktop link; the uninstall
/// entry is removed before and after.
/// </summary>
public abstract class Sandbox : IDisposable
{
    internal readonly Site site = new Site();
    protected readonly string home = Site.Temp();

    protected Sandbox()
    {
        Environment.CurrentDirectory = home;
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(home, "Desktop"));
        Registry.CurrentUser.DeleteSubKey(Libera.Entry, false);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKey(Libera.Entry, false);
        site.Dispose();
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(home, true);
    }
}
