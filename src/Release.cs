/*
 * Latest reads the last recorded serial from a file under the root, downloads the notice over TLS
 * 1.2 and passes it to Parse. Parse verifies an RSA signature with a key embedded as an assembly
 * resource, then splits the header line into a serial and two hashes, keeping the remaining rows
 * as the catalog. Current compares SHA-256 hashes of installed files against those values. Current
 * relies on fields that only Parse fills.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal sealed class Release
{
    public string Catalog;
    public string LauncherHash;
    public string ClientHash;
    public long Serial;
    public static string Hash(string path)
    {
        // A missing file yields an empty string, which never equals a 64-digit header hash, so
        // Current returns false.
        if (!File.Exists(path)) return "";
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
    public static Release Parse(string data, long minimum)
    {
        // The first line carries the base64 signature and must be 1 to 1024 characters; the whole
        // text is capped at 512 KiB.
        int first = data.IndexOf('\n'); if (first <= 0 || first > 1024 || data.Length > 512 * 1024) throw new InvalidDataException();
        byte[] signature = Convert.FromBase64String(data.Substring(0, first));
        string document = data.Substring(first + 1);
        using (Stream key = Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdateKey"))
        using (StreamReader reader = new StreamReader(key))
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(reader.ReadToEnd());
            // The signature covers everything after the first newline, so header and catalog are
            // both covered.
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(document), "SHA256", signature)) throw new InvalidDataException();
        }
        // With no second newline, IndexOf gives -1 and Substring throws.
        first = document.IndexOf('\n'); string[] meta = document.Substring(0, first).Split('|');
        // A recorded minimum of 7 rejects serial 6 but accepts 7.
        long serial = 0; if (meta.Length != 4 || meta[0] != "Libera1" || !long.TryParse(meta[1], out serial) || serial < minimum || !Regex.IsMatch(meta[2], "^[A-F0-9]{64}$") || !Regex.IsMatch(meta[3], "^[A-F0-9]{64}$")) throw new InvalidDataException();
        return new Release { Serial = serial, LauncherHash = meta[2], ClientHash = meta[3], Catalog = document.Substring(first + 1) };
    }
    public static Release Latest(string root)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // A missing or unparsable file leaves the minimum at 0, since TryParse sets it to 0 on
        // failure.
        string serialPath = Path.Combine(root, ".release"); long minimum = 0; if (File.Exists(serialPath)) long.TryParse(File.ReadAllText(serialPath), out minimum);
        // The environment variable LIBERA_UPDATE_URL, when set, points at another notice.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("LIBERA_UPDATE_URL") ?? "https://updates.example/download/update.txt"); request.AllowAutoRedirect = false; request.Timeout = 12000; request.ReadWriteTimeout = 12000; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false, true))) {
            // The buffer is one character over the limit, so filling it means the response is too
            // long; the strict UTF-8 decoder throws on invalid bytes.
            char[] buffer = new char[512 * 1024 + 1]; int count = reader.ReadBlock(buffer, 0, buffer.Length); if (response.StatusCode != HttpStatusCode.OK || count == buffer.Length) throw new InvalidDataException();
            return Parse(new string(buffer, 0, count), minimum);
        }
    }
    public bool Current(string game)
    {
        if (Hash(Path.Combine(game, "Libera.exe")) != LauncherHash || Hash(Path.Combine(game, "Ashwatch_Data", "Managed", "Assembly-CSharp.dll")) != ClientHash) return false;
        string[] rows = Catalog.Split('\n');
        // Field 3 becomes the case-insensitive name key and field 1 the expected hash; a duplicate
        // name or a row with fewer than four fields throws.
        var files = rows.Where(row => row.StartsWith("F|", StringComparison.Ordinal)).Select(row => row.Split('|')).ToDictionary(f => f[3], f => f[1], StringComparer.OrdinalIgnoreCase);
        foreach (string name in new[] { "Ashwatch.exe", "Libera.xaml", "Knight.png", "Mark.png", "UnityPlayer.dll" }) if (!files.ContainsKey(name) || Hash(Path.Combine(game, name)) != files[name]) return false;
        return true;
    }
}
