namespace MeadHall.PlayerInstaller;

/// <summary>
/// Environment.ProcessPath for the .NET Framework build: the program's own exe.
/// (Under Mono the process is the mono runtime, which must not be copied or started.)
/// </summary>
static class ProcessPathPolyfill
{
    extension(Environment)
    {
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }
}
