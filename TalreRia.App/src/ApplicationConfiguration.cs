namespace TalreRia.App;

/// <summary>
/// What .NET's Windows Forms SDK generates for <c>ApplicationConfiguration.Initialize()</c>; net48
/// has no generator, so it is written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
