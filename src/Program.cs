/*
 * Routes the command line: four three-argument modes (--extract, --import-save, --savekey,
 * --savetest) work without a window and return an exit code. Any other arguments build MainForm,
 * which either starts the game straight away or runs as the launcher window.
 */
namespace BrawlRecompiled;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Headless GameCube extraction for the manual-fix flow.
        if (args.Length == 3 && args[0] == "--extract")
        {
            var log = new List<string>();
            try
            {
                // Exit codes for --extract are 3 when the disc reports a problem, 1 on any
                // exception, 2 when extraction left holes, and 0 when clean. Every path writes
                // extract.log into the output folder first.
                using var disc = WiiDisc.Open(args[1]);
                log.Add($"game {disc.GameId} rev {disc.Revision} \"{disc.Title}\" problem=\"{disc.Problem()}\"");
                if (disc.Problem().Length > 0)
                {
                    // The output folder may not exist yet on this early exit, so it is created
                    // before the log is written.
                    Directory.CreateDirectory(args[2]);
                    File.WriteAllLines(Path.Combine(args[2], "extract.log"), log);
                    return 3;
                }
                // Progress is logged only on every 500th file, which keeps the log short.
                int n = disc.Extract(args[2],
                    (done, total, name) => { if (done % 500 == 0) log.Add($"{done}/{total} {name}"); });
                log.Add($"extracted {n} files, holes {disc.Holes}");
                Directory.CreateDirectory(args[2]);
                File.WriteAllLines(Path.Combine(args[2], "extract.log"), log);
                return disc.Holes == 0 ? 0 : 2;
            }
            catch (Exception ex)
            {
                log.Add("ERROR " + ex);
                Directory.CreateDirectory(args[2]);
                File.WriteAllLines(Path.Combine(args[2], "extract.log"), log);
                return 1;
            }
        }
        if (args.Length == 3 && args[0] == "--import-save")
        {
            try
            {
                Console.WriteLine(string.Join(" ", WiiSave.Import(args[1], args[2])));
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        if (args.Length == 3 && args[0] == "--savekey")
        {
            File.WriteAllText(args[2], WiiSave.GameSaveKey(args[1]));
            return 0;
        }
        if (args.Length == 3 && args[0] == "--savetest")
        {
            // Round-trip check: the input folder's files are packed into data.bin and read back.
            // The exit code is 0 only if the same names come back with identical bytes.
            var files = Directory.GetFiles(args[1]).ToDictionary(Path.GetFileName, File.ReadAllBytes)!;
            Directory.CreateDirectory(args[2]);
            string dataBin = Path.Combine(args[2], "data.bin");
            File.WriteAllBytes(dataBin, WiiSave.WriteDataBin(files));
            var back = WiiSave.ReadDataBin(File.ReadAllBytes(dataBin));
            return back.Count == files.Count
                && files.All(f => back.TryGetValue(f.Key, out var b) && b.AsSpan().SequenceEqual(f.Value)) ? 0 : 1;
        }

        ApplicationConfiguration.Initialize();

        int shotIdx = Array.IndexOf(args, "--screenshot");
        bool selftest = args.Contains("--selftest");
        bool updateNow = args.Contains("--update");
        // The screenshot path is the argument after --screenshot, and it is null when that flag is
        // the last argument.
        var main = new MainForm(selftest, shotIdx >= 0 && shotIdx + 1 < args.Length ? args[shotIdx + 1] : null, updateNow);
        // From the desktop shortcut: start the game now, no window to click through.
        // A smoke screenshot has to show the launcher itself, even when Play is remembered.
        if (!selftest && shotIdx < 0 && !updateNow && !args.Contains("--settings") && main.TryStartGame()) return 0;
        Application.Run(main);
        return 0;
    }
}
