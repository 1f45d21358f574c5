using System.Runtime.InteropServices;

namespace XHwp.Tests;

/// <summary>The stand-in printer: the spooler stand-in serves the printer that PRINTER names.</summary>
static class StandIn
{
    public const string Printer = "XHwp Test Printer";

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => setenv("PRINTER", Printer, 1);
}
