/*
 * Checks the latest release and installs it over this copy. CheckAsync returns a Release only when
 * the tag is newer and has an asset for the platform. InstallAsync downloads that asset to
 * update.download under the root, then unpacks the zip or tar.gz over the root, sending each entry
 * through Target to drop the archive's top folder and reject saves and outside paths. The running
 * executable is renamed to .old first, and CleanUp deletes that file later.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace BrawlRecompiled;

/// <summary>
/// Checks the project's GitHub releases and replaces the installed copy in place.
/// Saves under engine/UserData are never overwritten by a release archive.
/// </summary>
internal static class Updater
{
    private const string Repo = "example-dev/BrawlRecompiled";

    /// <summary>GitHub's API refuses requests without a User-Agent.</summary>
    private static HttpClient Client()
    {
        // The long timeout covers the asset download. CheckAsync shortens it before its first
        // request, while HttpClient still allows the change.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BrawlRecompiled-Launcher");
        return http;
    }

    public static async Task<Release?> CheckAsync(string currentVersion, bool linux)
    {
        try
        {
            using var http = Client();
            http.Timeout = TimeSpan.FromSeconds(10);
            // The BRAWLRECOMPILED_API environment variable, when set, replaces the API base
            // address.
            var api = await http.GetStringAsync(
                $"{Environment.GetEnvironmentVariable("BRAWLRECOMPILED_API") ?? "https://api.github.com"}/repos/{Repo}/releases/latest");
            using var doc = JsonDocument.Parse(api);
            string tag = doc.RootElement.GetProperty("tag_name").GetString() ?? "";
            // A leading v is trimmed, so tag v1.3.0 against current 1.2.4 gives an update. An
            // unparsable tag or version, or a tag that is not newer, gives null.
            if (!Version.TryParse(tag.TrimStart('v'), out var latest)
                || !Version.TryParse(currentVersion, out var current) || latest <= current)
                return null;

            string platform = linux ? "-Linux.tar.gz" : "-Windows.zip";
            foreach (var asset in doc.RootElement.GetProperty("assets").EnumerateArray())
            {
                string name = asset.GetProperty("name").GetString() ?? "";
                if (name.EndsWith(platform, StringComparison.OrdinalIgnoreCase))
                    return new Release(tag.TrimStart('v'),
                        asset.GetProperty("browser_download_url").GetString()!, name);
            }
            return null;          // a release, but not one for this platform
        }
        catch (Exception) { return null; }   // offline or rate-limited: stay silent
    }

    /// <summary>The launcher's own folder, if it holds the engine executable.</summary>
    public static string? InstallRoot(string engineExeName)
    {
        string baseDir = AppContext.BaseDirectory;
        // Returns null when engine/<exe> is not beside the launcher.
        return File.Exists(Path.Combine(baseDir, "engine", engineExeName)) ? baseDir : null;
    }

    public static async Task InstallAsync(Release release, string root, Action<int>? progress = null)
    {
        // The download lands inside the install root and is deleted in the finally block, whether
        // installing succeeds or throws.
        string temp = Path.Combine(root, "update.download");
        try
        {
            using (var http = Client())
            using (var response = await http.GetAsync(release.AssetUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length, total is 0 and progress stays at 0 until the end.
                long total = response.Content.Headers.ContentLength ?? 0;
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = File.Create(temp);
                var buffer = new byte[64 * 1024];
                long done = 0;
                int reported = -1;
                int n;
                while ((n = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                    // The download fills 0 to 90, leaving the rest for extraction, so 30 MB of 60
                    // MB reports 45. The callback fires only when the value changes.
                    int pct = total > 0 ? (int)(done * 90 / total) : 0;
                    if (pct != reported) progress?.Invoke(reported = pct);
                }
            }

            await Task.Run(() =>
            {
                if (release.AssetName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using var zip = ZipFile.OpenRead(temp);
                    foreach (var entry in zip.Entries)
                    {
                        string? target = Target(root, entry.FullName);
                        if (target == null) continue;
                        if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            // This must come before extraction because overwriting the running
                            // executable fails on Windows, while renaming it does not.
                            MoveAsideIfRunning(target);
                            entry.ExtractToFile(target, true);
                        }
                    }
                }
                else
                {
                    using var input = File.OpenRead(temp);
                    using var gzip = new GZipStream(input, CompressionMode.Decompress);
                    using var tar = new System.Formats.Tar.TarReader(gzip);
                    System.Formats.Tar.TarEntry? entry;
                    while ((entry = tar.GetNextEntry()) != null)
                    {
                        string? target = Target(root, entry.Name);
                        if (target == null) continue;
                        // Only directories and regular files are written; any other tar entry type
                        // is skipped.
                        if (entry.EntryType == System.Formats.Tar.TarEntryType.Directory)
                            Directory.CreateDirectory(target);
                        else if (entry.EntryType is System.Formats.Tar.TarEntryType.RegularFile
                                 or System.Formats.Tar.TarEntryType.V7RegularFile)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            MoveAsideIfRunning(target);
                            entry.ExtractToFile(target, true);
                        }
                    }
                }
            });
            progress?.Invoke(100);
        }
        finally
        {
            // A failed delete is ignored, while download and extraction errors still reach the
            // caller.
            try { File.Delete(temp); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Maps an archive entry, below its top-level folder, onto the install root.
    /// Entries under engine/UserData and paths outside the root are skipped.
    /// </summary>
    private static string? Target(string root, string entryName)
    {
        string name = entryName.Replace('\\', '/');
        // The first path segment is the archive's top folder and is dropped, so
        // BrawlRecompiled-1.2/engine/a.dll becomes engine/a.dll under root.
        int slash = name.IndexOf('/');
        if (slash < 0) return null;                      // top-level file (README etc): skip
        string rel = name[(slash + 1)..];
        // && binds tighter than ||, so an empty remainder is skipped, and so is anything below
        // engine/UserData/. That folder's own entry passes, so the folder itself can still be
        // created.
        if (rel.Length == 0 || rel.StartsWith("engine/UserData/", StringComparison.OrdinalIgnoreCase)
            && rel != "engine/UserData/") return null;   // never let releases reach into saves

        string full = Path.GetFullPath(Path.Combine(root, rel));
        // Comparing the resolved path with the resolved root rejects entries that use .. to climb
        // out of it.
        return full.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// A running executable can be renamed on both platforms but not overwritten on Windows.
    /// The old one is cleaned up on the next start.
    /// </summary>
    private static void MoveAsideIfRunning(string path)
    {
        // Only the current process's own executable is moved, and the match ignores case.
        if (!string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(path)) return;
        string old = path + ".old";
        // File.Move throws if the destination exists, so a leftover .old from an earlier update is
        // removed first.
        if (File.Exists(old)) File.Delete(old);
        File.Move(path, old);
    }

    public static void CleanUp()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // Any failure, such as the old file still being in use, is ignored and the file stays.
            if (exe != null && File.Exists(exe + ".old")) File.Delete(exe + ".old");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Version is the tag without its leading v. AssetName's extension decides between zip and
    /// tar.gz extraction.
    /// </summary>
    public sealed record Release(string Version, string AssetUrl, string AssetName);
}
