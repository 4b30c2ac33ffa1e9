/*
 * Runs the launcher end to end. Commands go through the assembly's entry point with command-line
 * arguments, MainForm is built directly, the screenshot case runs in a Mono child process, and
 * updates are fetched from a local Python release server. The constructor runs before each test:
 * it writes fresh random keys, empties engine/UserData and work, and makes work the current
 * directory, so relative paths in the tests land there. Disc builds a small encrypted image that
 * WiiDisc can extract.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Xunit;
using static BrawlRecompiled.WiiDisc;

namespace BrawlRecompiled.Tests;

// One class, so that the tests run one at a time: they share keys/, engine/ and work/.
public sealed class LauncherTests
{
    /// <summary>
    /// Trailing slashes are trimmed so that the joined paths, compared as text against the engine
    /// log, have single slashes.
    /// </summary>
    private static readonly string Base = AppContext.BaseDirectory.TrimEnd('/'), UserData = Base + "/engine/UserData";
    private readonly byte[] commonKey = Random(16);

    public LauncherTests()
    {
        Directory.CreateDirectory(Base + "/keys");
        File.WriteAllBytes(Base + "/keys/common-key.bin", commonKey);
        File.WriteAllBytes(Base + "/keys/sd-key.bin", Random(16));
        File.WriteAllBytes(Base + "/keys/sd-iv.bin", Random(16));
        foreach (string dir in new[] { UserData, Base + "/work" }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // sd/Other is the build that the remembered-play test selects.
        Directory.CreateDirectory(UserData + "/sd/Other");
        File.Delete(Base + "/engine/engine.log");
        Environment.CurrentDirectory = Directory.CreateDirectory(Base + "/work").FullName;
    }

    /// <summary>
    /// Main must return an int; the result is its exit code.
    /// </summary>
    private static int Run(params string[] args) => (int)typeof(WiiDisc).Assembly.EntryPoint!.Invoke(null, [args])!;

    private static byte[] Random(int n)
    {
        var bytes = new byte[n];
        new Random().NextBytes(bytes);
        return bytes;
    }

    // A data partition at 0x50000 of two clusters, with dir/a.bin across both.
    private byte[] Disc(byte[] a)
    {
        var data = new byte[0xF800];
        // At 0x424, the FST sits at 0x120<<2 = 0x480 and is 0xC<<2 = 0x30 bytes long. Its root has
        // 3 entries; entry 1 is folder "dir" at name offset 1, ending at entry 3; entry 2 is file
        // "a.bin" at name offset 5, with data at 0x400<<2 = 0x1000 and size a.Length. Names start
        // at 0x480 + 3*12 = 0x4A4.
        Put(data, 0x424, 0x120, 0x428, 0xC, 0x480, 0x01000000, 0x488, 3, 0x48C, 0x01000001, 0x494, 3, 0x498, 5, 0x49C, 0x400, 0x4A0, a.Length);
        Encoding.ASCII.GetBytes("dir\0a.bin").CopyTo(data, 0x4A5);
        a.CopyTo(data, 0x1000);
        var image = new byte[0x80000];
        Encoding.ASCII.GetBytes("RSBE01").CopyTo(image, 0);
        // One partition table whose offset 0x10008<<2 gives 0x40020; its first entry points to
        // 0x14000<<2 = 0x50000 with type 0. The title ID 0x10000 sits at 0x501DC, and data begins
        // 0x8000<<2 past the partition, at 0x70000.
        Put(image, 0x18, 0x5D1C9EA3, 0x40000, 1, 0x40004, 0x10008, 0x40020, 0x14000, 0x501DC, 0x10000, 0x502B8, 0x8000);
        var titleKey = Random(16);
        // The IV is the title ID followed by zero bytes, as Extract builds it.
        Crypt(commonKey, image.Skip(0x501DC).Take(16).ToArray(), titleKey, 0, 16, true).CopyTo(image, 0x501BF);
        // The two clusters at 0x70000 and 0x78000 each get a random IV and 0x7C00 encrypted data
        // bytes.
        for (int at = 0x70000; at < image.Length; at += 0x8000)
        {
            Random(16).CopyTo(image, at + 0x3D0);
            Crypt(titleKey, image.Skip(at + 0x3D0).Take(16).ToArray(), data, (at - 0x70000) / 0x8000 * 0x7C00, 0x7C00, true).CopyTo(image, at + 0x400);
        }
        return image;
    }

    [Fact]
    public void ExtractWritesTheFilesAndCountsHoles()
    {
        // a occupies data offsets 0x1000 to 0x8000, which runs past the 0x7C00 end of the first
        // cluster.
        byte[] a = Random(0x7000), image = Disc(a);
        File.WriteAllBytes("disc.iso", image);
        Assert.Equal(0, Run("--extract", "disc.iso", "out"));
        Assert.Equal(a, File.ReadAllBytes("out/dir/a.bin"));
        // Cutting the image at 0x7C000 leaves the cluster at 0x78000 incomplete, so it reads as
        // one hole, and the command is expected to exit with 2.
        File.WriteAllBytes("disc.iso", image.Take(0x7C000).ToArray());
        Assert.Equal(2, Run("--extract", "disc.iso", "out"));
        Assert.Contains("extracted 1 files, holes 1", File.ReadAllText("out/extract.log"));
    }

    [Fact]
    public void SaveCommands()
    {
        Directory.CreateDirectory("files");
        File.WriteAllBytes("files/rsbe.dat", Random(1000));
        File.WriteAllBytes("files/replay.bin", Random(100));
        // --savetest is expected to write sd/data.bin from the files folder.
        Assert.Equal(0, Run("--savetest", "files", "sd"));
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(0, Run("--import-save", "sd/data.bin", "save"));
        Assert.Equal(File.ReadAllBytes("files/rsbe.dat"), File.ReadAllBytes("save/rsbe.dat"));
        // The imported names are printed separated by spaces in no fixed order, so they are sorted
        // before comparing.
        Assert.Equal(["replay.bin", "rsbe.dat"], output.ToString().Trim().Split(' ').OrderBy(n => n));

        Assert.Equal(0, Run("--savekey", "RSBE01", "key.txt"));
        Assert.Equal("0001000052534245", File.ReadAllText("key.txt"));
    }

    [Fact]
    public void RememberedPlayStartsTheEngineWithTheBuild()
    {
        File.WriteAllLines(UserData + "/launcher.txt", ["Other", "True"]);
        // This fails first because engine/UserData/game does not exist yet.
        using (var form = new MainForm(false, null, false)) Assert.False(form.TryStartGame());
        Directory.CreateDirectory(UserData + "/game");
        using (var form = new MainForm(false, null, false)) Assert.True(form.TryStartGame());
        // The engine starts without being waited for, so its log is polled for up to 5 seconds.
        for (int i = 0; i < 100 && !File.Exists(Base + "/engine/engine.log"); i++) Thread.Sleep(50);
        // The log is expected to hold the working directory and then the build path argument.
        Assert.Equal($"{Base}/engine {UserData}/sd/Other\n", File.ReadAllText(Base + "/engine/engine.log"));
    }

    [Fact]
    public void ScreenshotWritesAPng()
    {
        // Under Mono, a window needs a process of its own.
        using var launcher = Process.Start("mono", $"{Base}/Launcher.exe --screenshot shot.png")!;
        // Waits up to 60 seconds; a PNG file starts with 0x89 followed by PNG.
        Assert.True(launcher.WaitForExit(60000));
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes("shot.png").Take(4));
    }

    [Fact]
    public void ModInstallFindsTheBuildInAZip()
    {
        Directory.CreateDirectory("mod/a/b/MyMod");
        File.WriteAllText("mod/a/b/MyMod/RSBE01.GCT", "codes");
        ZipFile.CreateFromDirectory("mod", "mod.zip");
        // The build is the folder that holds RSBE01.GCT, however deep it sits; a zip with the file
        // at its root is named after the zip file.
        Assert.Equal("MyMod", ModInstall.Install("mod.zip", UserData + "/sd"));
        Assert.Equal("codes", File.ReadAllText(UserData + "/sd/MyMod/RSBE01.GCT"));
        ZipFile.CreateFromDirectory("mod/a/b/MyMod", "Flat.zip");
        Assert.Equal("Flat", ModInstall.Install("Flat.zip", "sd"));
    }

    [Fact]
    public async Task UpdateInstallsTheReleaseButNotIntoUserData()
    {
        Directory.CreateDirectory("tree/v1.2/engine/UserData");
        Directory.CreateDirectory("root/engine/UserData");
        File.WriteAllText("tree/v1.2/engine/new.txt", "new");
        File.WriteAllText("tree/v1.2/engine/UserData/save.dat", "theirs");
        File.WriteAllText("root/engine/UserData/save.dat", "mine");
        Process.Start("tar", "-czf Launcher-Linux.tar.gz -C tree v1.2")!.WaitForExit();
        // The last word of the server's first output line is read as its port.
        using var server = Process.Start(new ProcessStartInfo("python3", Base + "/../../../../stubs/releases.py 0 v1.2.0 .") { RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            Environment.SetEnvironmentVariable("BRAWLRECOMPILED_API", "http://127.0.0.1:" + server.StandardOutput.ReadLine()!.Split(' ').Last());
            // 1.3.0 is newer than v1.2.0, so no release is offered.
            Assert.Null(await Updater.CheckAsync("1.3.0", true));
            await Updater.InstallAsync((await Updater.CheckAsync("1.0.0", true))!, Path.GetFullPath("root"));
            Assert.Equal("new", File.ReadAllText("root/engine/new.txt"));
            // The release's own UserData/save.dat must not replace the local one.
            Assert.Equal("mine", File.ReadAllText("root/engine/UserData/save.dat"));
        }
        finally { server.Kill(); }
    }
}
