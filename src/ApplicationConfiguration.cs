namespace BrawlRecompiled;

// .NET 6+ generates this for Windows Forms; net48 needs its own.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
