/*
 * Stand-in for the publisher's packing and signing, which can't be had here.
 * Usage: mono Publisher.exe <game folder> <serial> <site folder>
 * Writes <site>/catalog.txt (F rows in file order, then B rows), the gzip-compressed blocks as
 * <site>/data/<compressed hash>.bin, where blocks of earlier serials stay, and the release notice
 * <site>/update.txt: the base64 signature over everything after the first line, then
 * Libera1|serial|launcher hash|client hash, then the catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

static class Publisher
{
    /// <summary>
    /// Small, so that the stand-in game spans several blocks and some files cross a block's edge.
    /// </summary>
    const int BlockSize = 1024;

    static string Hash(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    static int Main(string[] args)
    {
        long serial;
        if (args.Length != 3 || !long.TryParse(args[1], out serial))
        {
            Console.Error.WriteLine("usage: mono Publisher.exe <game folder> <serial> <site folder>");
            return 2;
        }
        string game = Path.GetFullPath(args[0]).TrimEnd('/', '\\'), data = Path.Combine(args[2], "data");
        Directory.CreateDirectory(data);
        // Names as the catalog holds them, with Windows separators, in ordinal order.
        SortedDictionary<string, byte[]> files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (string path in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
            files.Add(path.Substring(game.Length + 1).Replace('/', '\\'), File.ReadAllBytes(path));
        StringBuilder catalog = new StringBuilder();
        foreach (var file in files) catalog.Append("F|" + Hash(file.Value) + "|" + file.Value.Length + "|" + file.Key + "\n");
        byte[] whole = files.Values.SelectMany(b => b).ToArray();
        for (int start = 0; start < whole.Length; start += BlockSize)
        {
            byte[] raw = new byte[Math.Min(BlockSize, whole.Length - start)];
            Array.Copy(whole, start, raw, 0, raw.Length);
            MemoryStream packed = new MemoryStream();
            using (GZipStream zip = new GZipStream(packed, CompressionMode.Compress)) zip.Write(raw, 0, raw.Length);
            byte[] block = packed.ToArray();
            string hash = Hash(block);
            File.WriteAllBytes(Path.Combine(data, hash + ".bin"), block);
            catalog.Append("B|" + hash + "|" + block.Length + "|" + raw.Length + "|" + Hash(raw) + "\n");
        }
        string document = "Libera1|" + serial + "|" + Hash(files["Libera.exe"]) + "|" + Hash(files[@"Ashwatch_Data\Managed\Assembly-CSharp.dll"]) + "\n" + catalog;
        byte[] signature;
        using (StreamReader key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PublisherKey")))
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key.ReadToEnd());
            signature = rsa.SignData(Encoding.UTF8.GetBytes(document), "SHA256");
        }
        File.WriteAllText(Path.Combine(args[2], "catalog.txt"), catalog.ToString());
        File.WriteAllText(Path.Combine(args[2], "update.txt"), Convert.ToBase64String(signature) + "\n" + document);
        Console.WriteLine("Published serial " + serial + ": " + files.Count + " files in " + (whole.Length + BlockSize - 1) / BlockSize + " blocks, " + args[2]);
        return 0;
    }
}
