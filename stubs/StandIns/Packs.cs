// Stand-in for the packs host (CPM_PACKS_URL): replaces the real server that holds the catalogue
// _CloudPackList.tsv, each pack's files (SKU/SKU.db, sounds, SKU.wav, SKU.zip, SKUB.zip, SKU.png),
// the icons, _Icons/_Icons_Images.zip, _MasterDB.zip, the news feed and the licences.
// Text files come from data/ on each request; binary files are made at start into <work>/packs.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace StandIns;

public class Packs
{
    readonly string dataDir, root, baseUrl;
    public List<Dictionary<string, string>> Rows = new();

    public Packs(string dataDir, string workDir, string baseUrl)
    {
        this.dataDir = dataDir;
        this.baseUrl = baseUrl;
        root = Path.Combine(workDir, "packs");
        Directory.CreateDirectory(root);
    }

    public string Root => root;
    public string PacksUrl => baseUrl + "/packs";

    // Data lines of a data file, without the '#' comment lines.
    string[] DataLines(string file) =>
        File.ReadAllLines(Path.Combine(dataDir, file)).Where(l => !l.StartsWith("#")).ToArray();

    static string Date(int days) => DateTime.Today.AddDays(days).ToString("M/d/yyyy", CultureInfo.InvariantCulture);

    // The catalogue as served: comment lines dropped, {TODAY+-N} filled in, "\n" line ends.
    public string Catalogue()
    {
        var lines = DataLines("_CloudPackList.tsv").Where(l => l.Trim() != "");
        var text = string.Join("\n", lines) + "\n";
        return System.Text.RegularExpressions.Regex.Replace(text, @"\{TODAY([+-]\d+)?\}",
            m => Date(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0));
    }

    public void LoadRows()
    {
        var lines = Catalogue().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var cols = lines[0].Split('\t');
        Rows = lines.Skip(1).Select(l => l.Split('\t')).Where(f => f.Length == cols.Length)
            .Select(f => cols.Zip(f).ToDictionary(p => p.First, p => p.Second)).ToList();
    }

    public Dictionary<string, string> Find(string sku) => Rows.FirstOrDefault(r => r["SKU"] == sku);
    static string Prefix(string sku) => sku.Split('-')[0];

    // Same as the program's Encryption.getHashData: base64 of MD5 of UTF-8 text, '=' removed,
    // then the file-name-invalid characters of this OS replaced by '_'.
    public static string HashName(string text)
    {
        var b64 = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(text))).Replace("=", "");
        return string.Join("_", b64.Split(Path.GetInvalidFileNameChars()));
    }

    // Writes the files that change with the data (catalogue, news, licences) before each request
    // to them, so the static file server can answer GET and HEAD alike.
    public void Refresh(string path)
    {
        if (path == "/_CloudPackList.tsv")
            WriteAtomic(Path.Combine(root, "_CloudPackList.tsv"), Catalogue());
        else if (path == "/_RSS/2020.85.xml")
        {
            var xml = File.ReadAllText(Path.Combine(dataDir, "news.xml"));
            if (xml.StartsWith("<!--")) xml = xml.Substring(xml.IndexOf("-->") + 3).TrimStart();
            Directory.CreateDirectory(Path.Combine(root, "_RSS"));
            WriteAtomic(Path.Combine(root, "_RSS", "2020.85.xml"), xml.Replace("{BASE}", baseUrl));
        }
        else if (path.StartsWith("/_EULA/") && path.EndsWith(".rtf"))
        {
            var prefix = Path.GetFileNameWithoutExtension(path);
            var row = Rows.FirstOrDefault(r => Prefix(r["SKU"]) == prefix);
            if (row == null) return; // unknown prefix: no file, so 404
            var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs20 ");
            foreach (var line in DataLines("eula.txt"))
                sb.Append(RtfEscape(line.Replace("{PREFIX}", prefix).Replace("{COMPANY}", row["company"]))).Append(@"\par ");
            sb.Append('}');
            Directory.CreateDirectory(Path.Combine(root, "_EULA"));
            WriteAtomic(Path.Combine(root, "_EULA", prefix + ".rtf"), sb.ToString());
        }
    }

    // Writes beside the target and renames, so a download running at the same time sees a whole file.
    static void WriteAtomic(string path, string text)
    {
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
    }

    static string RtfEscape(string s) => s.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}");

    // Makes every binary file of every pack in the catalogue, plus icons, image archive and master db.
    public void Generate()
    {
        LoadRows();
        var allSounds = new List<(string folder, string file)>();
        string icons = Path.Combine(root, "_Icons");
        Directory.CreateDirectory(icons);
        using var imagesZip = new MemoryStream();
        var zipped = new HashSet<string>();
        using (var zip = new ZipArchive(imagesZip, ZipArchiveMode.Create, true))
        {
            foreach (var row in Rows)
            {
                string sku = row["SKU"], dir = Path.Combine(root, sku);
                Directory.CreateDirectory(dir);
                var folders = (row.GetValueOrDefault("folders") ?? "Sounds").Split(',', StringSplitOptions.RemoveEmptyEntries);
                int count = int.TryParse(row.GetValueOrDefault("sound_count"), out var n) ? n : 4;
                var sounds = new List<(string folder, string file)>();
                for (int i = 0; i < count; i++)
                {
                    string sub = folders[i % folders.Length];
                    string file = $"{sub}_{i / folders.Length + 1:00}.wav";
                    Directory.CreateDirectory(Path.Combine(dir, "Sounds", sub));
                    // Sounds here are generated sine tones rather than a pack's real recordings.
                    // Sound i lasts a quarter second and plays at 220 + 40·i Hz plus the SKU's
                    // seed mod 200. For example, with that remainder at 50, the third sound (i =
                    // 2) is 220 + 80 + 50 = 350 Hz.
                    File.WriteAllBytes(Path.Combine(dir, "Sounds", sub, file), Wav(220 + 40 * i + Seed(sku) % 200, 0.25));
                    sounds.Add(($"{PacksUrl}/{sku}/Sounds/{sub}", file));
                }
                allSounds.AddRange(sounds);
                WriteDb(Path.Combine(dir, sku + ".db"), sounds);
                // The pack's preview is a generated one-second tone at 330 Hz plus the seed mod
                // 300, not a real demo.
                File.WriteAllBytes(Path.Combine(dir, sku + ".wav"), Wav(330 + Seed(sku) % 300, 1.0));
                File.WriteAllBytes(Path.Combine(dir, sku + ".png"), Png(Seed(sku), 128, false));
                // Both archives hold only a short generated text note. SKU.zip adds a single
                // half-second 440 Hz tone, in place of the real extras and bonus content.
                WriteZip(Path.Combine(dir, sku + ".zip"), ($"{row["library_name"]} extras.txt", Encoding.UTF8.GetBytes($"Extras of {row["library_title"]} ({sku}), made by the stand-in.\n")),
                    ("Extras/Tone.wav", Wav(440, 0.5)));
                WriteZip(Path.Combine(dir, sku + "B.zip"), ($"{row["library_name"]} bonus.txt", Encoding.UTF8.GetBytes($"Bonus of {row["library_title"]} ({sku}), made by the stand-in.\n")));

                string prefix = Prefix(sku);
                // Icons and images are flat squares in a colour taken from the seed, drawn here
                // rather than real artwork. Icons get a darker 6-pixel frame, and images get
                // diagonal stripes.
                File.WriteAllBytes(Path.Combine(icons, prefix + ".png"), Png(Seed(prefix), 64, true));
                // Images/ by SKU and by PREFIX-000 (Assistant.GetIconOtherFullPath), Icons/ by prefix.
                foreach (var (name, seed, icon) in new[] { ("Images/" + HashName(sku), Seed(sku), false),
                             ("Images/" + HashName(prefix + "-000"), Seed(prefix), false), ("Icons/" + HashName(prefix), Seed(prefix), true) })
                    if (zipped.Add(name))
                        AddEntry(zip, name + ".png", Png(seed, icon ? 64 : 128, icon));
            }
        }
        File.WriteAllBytes(Path.Combine(icons, "_Icons_Images.zip"), imagesZip.ToArray());

        string master = Path.Combine(root, "master.db");
        WriteDb(master, allSounds);
        WriteZip(Path.Combine(root, "_MasterDB.zip"), ("master.db", File.ReadAllBytes(master)));
        File.Delete(master);
    }

    static int Seed(string s) => MD5.HashData(Encoding.UTF8.GetBytes(s))[0] * 7 + MD5.HashData(Encoding.UTF8.GetBytes(s))[1];

    static void WriteDb(string path, List<(string folder, string file)> sounds)
    {
        if (File.Exists(path)) File.Delete(path);
        using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        con.Open();
        var cmd = con.CreateCommand();
        cmd.CommandText = "CREATE TABLE sound (id INTEGER PRIMARY KEY, path TEXT, folder TEXT, filename TEXT)";
        cmd.ExecuteNonQuery();
        foreach (var (folder, file) in sounds)
        {
            cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO sound (path, folder, filename) VALUES ($p, $f, $n)";
            cmd.Parameters.AddWithValue("$p", folder + "/" + file);
            cmd.Parameters.AddWithValue("$f", folder);
            cmd.Parameters.AddWithValue("$n", file);
            cmd.ExecuteNonQuery();
        }
    }

    static void WriteZip(string path, params (string name, byte[] data)[] entries)
    {
        using var fs = File.Create(path);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        foreach (var (name, data) in entries) AddEntry(zip, name, data);
    }

    static void AddEntry(ZipArchive zip, string name, byte[] data)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(data);
    }

    // 16-bit mono PCM sine tone with a short fade out.
    static byte[] Wav(double freq, double seconds, int rate = 22050)
    {
        int samples = (int)(rate * seconds);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (int i = 0; i < samples; i++)
            w.Write((short)(Math.Sin(2 * Math.PI * freq * i / rate) * 12000 * (1 - (double)i / samples)));
        w.Flush();
        return ms.ToArray();
    }

    // RGB PNG: a colour from the seed with stripes (images) or a frame (icons).
    static byte[] Png(int seed, int size, bool icon)
    {
        byte r = (byte)(60 + seed * 37 % 180), g = (byte)(60 + seed * 61 % 180), b = (byte)(60 + seed * 89 % 180);
        var raw = new MemoryStream();
        for (int y = 0; y < size; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < size; x++)
            {
                bool mark = icon ? (x < 6 || y < 6 || x >= size - 6 || y >= size - 6) : ((x + y) / 16 % 2 == 0);
                raw.Write(mark ? new[] { (byte)(r / 2), (byte)(g / 2), (byte)(b / 2) } : new[] { r, g, b });
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BE(ihdr, 0, size); BE(ihdr, 4, size); ihdr[8] = 8; ihdr[9] = 2;
        Chunk(png, "IHDR", ihdr);
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw.ToArray());
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void BE(byte[] a, int o, int v) { a[o] = (byte)(v >> 24); a[o + 1] = (byte)(v >> 16); a[o + 2] = (byte)(v >> 8); a[o + 3] = (byte)v; }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[4]; BE(head, 0, data.Length); s.Write(head);
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(body);
        uint c = 0xFFFFFFFF;
        foreach (var x in body) { c ^= x; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1)); }
        var crc = new byte[4]; BE(crc, 0, (int)~c); s.Write(crc);
    }
}
