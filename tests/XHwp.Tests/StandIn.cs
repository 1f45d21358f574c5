using System.Runtime.InteropServices;

namespace XHwp.Tests;

/// <summary>The stand-in printer: the spooler stand-in serves the printer that PRINTER names.</summary>
static class StandIn
{
    public const string Printer = "XHwpTestPrinter";

    /// <summary>
    /// Native code reads the process environment, which managed SetEnvironmentVariable leaves
    /// unchanged on Unix.
    /// </summary>
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>The per-user folders (LocalApplicationData) of this run.</summary>
    public static readonly string UserData = Directory.CreateTempSubdirectory("xhwp-user").FullName;

    /// <summary>
    /// Runs before any test, so every test sees both variables.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        setenv("PRINTER", Printer, 1);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", UserData);
    }
}
