namespace BrawlRecompiled;

/// <summary>
/// Installs another player's mod from a dragged zip or folder: finds the Wii build inside (a few
/// levels deep) and copies it into the games folder as its own build, keeping every other installed
/// game intact.
/// </summary>
internal static class ModInstall
{
    public static string Install(string source, string sdDir, Action<int>? progress = null)
    {
        string? temp = null;
        try
        {
            string scanRoot = source;
            string ext = Path.GetExtension(source).ToLowerInvariant();
            if (File.Exists(source))
            {
                if (ext is ".rar" or ".7z") throw new InvalidDataException(
                    "That's a " + ext + " archive. Extract it first (7-Zip or WinRAR), then choose the extracted folder.");
                if (ext != ".zip") throw new InvalidDataException(
                    "Choose the mod's .zip download, or the folder it was extracted to.");
                // A fresh GUID per install keeps separate extractions from sharing or clashing
                // with a leftover folder.
                temp = Path.Combine(Path.GetTempPath(), "BrawlRecompiled-mod-" + Guid.NewGuid().ToString("N"));
                System.IO.Compression.ZipFile.ExtractToDirectory(source, temp);
                scanRoot = temp;
            }

            string build = FindBuild(scanRoot)
                ?? throw new InvalidDataException("No Wii SD card build in there (no RSBE01.GCT). "
                    + "Use the mod's Wii / console download, not the Dolphin one.");
            // When the zip's own root is the build, the folder is named after the zip without its
            // ".zip" extension, so "MyMod.zip" installs as "MyMod".
            string name = Path.GetFileName(build == temp ? source[..^4] : build);
            string dest = Path.Combine(sdDir, name);
            // Paths are compared in full, without trailing separators and ignoring case, so a
            // build picked from inside the games folder is not copied onto itself.
            if (Path.GetFullPath(build).TrimEnd('\\', '/')
                .Equals(Path.GetFullPath(dest).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return name;            // already installed in place

            int copied = 0;
            foreach (string file in Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(dest, Path.GetRelativePath(build, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Same-named files are overwritten on reinstall, but files already in the
                // destination that the mod lacks stay.
                File.Copy(file, target, true);
                progress?.Invoke(++copied);
            }
            return name;
        }
        finally
        {
            // Cleanup failure is swallowed so it never replaces the result or the original
            // exception.
            if (temp != null) try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>A folder is a build if its root holds RSBE01.GCT; otherwise look a few levels down.</summary>
    private static string? FindBuild(string root)
    {
        var level = new List<string> { root };
        // Breadth-first over the root plus four levels below it, so the shallowest match wins.
        for (int depth = 0; depth < 5 && level.Count > 0; depth++)
        {
            foreach (var dir in level)
                if (Directory.EnumerateFiles(dir).Any(f =>
                    Path.GetFileName(f).Equals("RSBE01.GCT", StringComparison.OrdinalIgnoreCase)))
                    return dir;
            level = level.SelectMany(d =>
            {
                // An unreadable folder counts as empty instead of aborting the whole search.
                try { return Directory.GetDirectories(d); } catch { return Array.Empty<string>(); }
            }).ToList();
        }
        return null;
    }
}
