// Stand-in for System.Formats.Tar, which net48 lacks: what Updater calls, read by SharpZipLib.
using ICSharpCode.SharpZipLib.Tar;

namespace System.Formats.Tar;

/// <summary>
/// System.Formats.Tar names many more entry types, such as links; here, other type flags cast to
/// unnamed values.
/// </summary>
internal enum TarEntryType : byte { V7RegularFile = 0, RegularFile = (byte)'0', Directory = (byte)'5' }

internal sealed class TarReader(Stream stream) : TarInputStream(stream, Text.Encoding.UTF8)
{
    /// <summary>
    /// System.Formats.Tar's GetNextEntry takes an optional copyData argument; this one has none.
    /// </summary>
    public new TarEntry? GetNextEntry() => base.GetNextEntry() is { } entry ? new TarEntry(this, entry) : null;
}

internal sealed class TarEntry(TarInputStream input, ICSharpCode.SharpZipLib.Tar.TarEntry entry)
{
    public string Name => entry.Name;
    public TarEntryType EntryType => (TarEntryType)entry.TarHeader.TypeFlag;

    public void ExtractToFile(string path, bool overwrite)
    {
        using var output = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew);
        input.CopyEntryContents(output);
    }
}
