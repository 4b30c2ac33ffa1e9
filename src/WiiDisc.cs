/*
 * Reads a Wii disc image. The constructor parses the disc header, Problem checks the game and the
 * common key file, and Extract locates the data partition, decrypts its title key, and then walks
 * the file system table, writing each file under a folder. Partition data is read through
 * CopyData, which maps data offsets onto 0x8000-byte clusters and decrypts them with the title
 * key, so titleKey and dataStart must be set first, as Extract does. U32, Put and Crypt are shared
 * helpers that WiiSave and the tests also use.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrawlRecompiled;

// Extracts the game data partition of a Wii disc image with the user's common key.
internal sealed class WiiDisc : IDisposable
{
    /// <summary>
    /// Each cluster holds 0x400 bytes before its 0x7C00 encrypted data bytes, and bytes 0x3D0 to
    /// 0x3DF of the cluster serve as the IV for that data.
    /// </summary>
    private const int ClusterSize = 0x8000, DataSize = 0x7C00;
    private static readonly byte[] Zeros = new byte[ClusterSize];
    private static string CommonKeyPath => Path.Combine(AppContext.BaseDirectory, "keys", "common-key.bin");

    private readonly FileStream image;
    private readonly uint magic;
    private byte[] titleKey = [];
    private long dataStart;

    public string GameId { get; }
    public int Revision { get; }
    public string Title { get; }
    public int Holes { get; private set; }

    private WiiDisc(FileStream image)
    {
        this.image = image;
        var header = Read(0, 0x60);
        GameId = Encoding.ASCII.GetString(header, 0, 6);
        Revision = header[7];
        magic = U32(header, 0x18);
        Title = Encoding.ASCII.GetString(header, 0x20, 0x40).Split('\0')[0];
    }

    public static WiiDisc Open(string path) => new(File.OpenRead(path));

    public string Problem()
    {
        if (magic != 0x5D1C9EA3) return "This is no Wii disc image (a compressed or GameCube one?): use a plain .iso dump.";
        if (GameId != "RSBE01") return $"This disc is {GameId}, not RSBE01: use the game's own disc.";
        return File.Exists(CommonKeyPath) ? "" : $"The Wii common key is missing: put it into {CommonKeyPath}.";
    }

    public int Extract(string folder, Action<int, int, string> progress)
    {
        // Wii discs hold the data partition (type 0) in the first group of tables.
        long entry = (long)U32(Read(0x40004, 4), 0) << 2;
        while (U32(Read(entry + 4, 4), 0) != 0) entry += 8;
        // Table values are offsets shifted right by 2. Example: 0x40004 holding 0x10008 gives a
        // table at 0x40020; the loop stops at the first entry whose type word is 0, and that
        // entry's offset 0x14000 gives the partition at 0x50000.
        long partition = (long)U32(Read(entry, 4), 0) << 2;
        var header = Read(partition, 0x2C0);
        var iv = header.Skip(0x1DC).Take(8).Concat(new byte[8]).ToArray(); // the title ID, then zeros
        // The 16 encrypted title-key bytes at 0x1BF are decrypted with the common key; the data
        // offset at 0x2B8, for example 0x8000, lies 0x20000 bytes past the partition.
        titleKey = Crypt(File.ReadAllBytes(CommonKeyPath), iv, header, 0x1BF, 16);
        dataStart = partition + ((long)U32(header, 0x2B8) << 2);

        var boot = ReadData(0x424, 8);
        // The FST offset and size stored at data offset 0x424 are also shifted by 2.
        var fst = ReadData((long)U32(boot, 0) << 2, U32(boot, 4) << 2);
        // FST entries are 12 bytes each, the root's third word holds the entry count, and the name
        // table follows the entries. total counts file entries, which have type byte 0, for
        // progress.
        int entries = (int)U32(fst, 8), total = Enumerable.Range(1, entries - 1).Count(i => fst[i * 12] == 0), done = 0;
        // A folder entry's third word is the index just past its last child, so a folder is popped
        // when i reaches that End; the root's End equals entries, so it is never popped.
        var folders = new Stack<(int End, string Path)>();
        folders.Push((entries, ""));
        for (int i = 1; i < entries; i++)
        {
            while (i >= folders.Peek().End) folders.Pop();
            // Bytes 1 to 3 of an entry give the name's offset within the name table.
            int at = i * 12, name = entries * 12 + (int)(U32(fst, at) & 0xFFFFFF);
            string path = folders.Peek().Path + Encoding.ASCII.GetString(fst, name, Array.IndexOf(fst, (byte)0, name) - name);
            if (fst[at] == 1)
            {
                folders.Push(((int)U32(fst, at + 8), path + "/"));
                continue;
            }
            string target = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A file entry holds its data offset, shifted by 2, and then its byte size.
            using (var output = File.Create(target)) CopyData((long)U32(fst, at + 4) << 2, U32(fst, at + 8), output);
            progress(++done, total, path);
        }
        return done;
    }

    private byte[] ReadData(long offset, long size)
    {
        using var buffer = new MemoryStream();
        CopyData(offset, size, buffer);
        return buffer.ToArray();
    }

    // A cluster past the end (trimmed) or all zeros (scrubbed) is a hole, read as zeros.
    private void CopyData(long offset, long size, Stream output)
    {
        for (int n; size > 0; offset += n, size -= n)
        {
            // Example: offset 0x1000 with size 0x7000 copies 0x6C00 bytes from cluster 0 starting
            // at 0x1000, then 0x400 bytes from cluster 1 starting at 0.
            int within = (int)(offset % DataSize);
            n = (int)Math.Min(size, DataSize - within);
            long cluster = dataStart + offset / DataSize * ClusterSize;
            var raw = Read(cluster, ClusterSize);
            // Holes grows once per chunk, so a hole cluster read by several calls is counted each
            // time.
            bool hole = cluster + ClusterSize > image.Length || raw.AsSpan().SequenceEqual(Zeros);
            if (hole) Holes++;
            output.Write(hole ? Zeros : Crypt(titleKey, raw.AsSpan(0x3D0, 16).ToArray(), raw, 0x400, DataSize), within, n);
        }
    }

    private byte[] Read(long offset, int count)
    {
        var buffer = new byte[count];
        image.Position = offset;
        image.Read(buffer, 0, count); // past the end: zeros
        return buffer;
    }

    /// <summary>
    /// Example: bytes 5D 1C 9E A3 give 0x5D1C9EA3.
    /// </summary>
    internal static uint U32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

    // Big-endian u32 values, as pairs of offset and value.
    internal static void Put(byte[] b, params int[] pairs)
    {
        for (int i = 0; i < pairs.Length; i += 2)
            for (int j = 0; j < 4; j++) b[pairs[i] + j] = (byte)(pairs[i + 1] >> (24 - 8 * j));
    }

    // AES-128-CBC without padding, for discs and SD saves.
    internal static byte[] Crypt(byte[] key, byte[] iv, byte[] data, int offset, int count, bool encrypt = false)
    {
        using var aes = Aes.Create();
        aes.Padding = PaddingMode.None;
        // With no padding, count must be a multiple of 16.
        return (encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv)).TransformFinalBlock(data, offset, count);
    }

    public void Dispose() => image.Dispose();
}
