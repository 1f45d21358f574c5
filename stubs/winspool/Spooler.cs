// A plain stand-in for the Windows spooler (winspool.drv): one printer, named by the PRINTER
// environment variable, which is also the default printer; none when PRINTER is unset. Its
// DEVMODEW answers A4 portrait.
using System.Runtime.InteropServices;

namespace SpoolStub;

static unsafe class Spooler
{
    const int DevModeSize = 220, OffSize = 68, OffFields = 72, OffOrientation = 76, OffPaperSize = 78;
    const uint DmOrientation = 1, DmPaperSize = 2;
    const nint PrinterHandle = 0x5050;

    [DllImport("libc", EntryPoint = "getenv")] static extern nint GetEnv(byte* name);

    static string? Printer
    {
        get { fixed (byte* n = "PRINTER\0"u8) return Marshal.PtrToStringUTF8(GetEnv(n)) is { Length: > 0 } p ? p : null; }
    }

    [UnmanagedCallersOnly(EntryPoint = "GetDefaultPrinterW")]
    static int GetDefaultPrinterW(char* buf, int* len)
    {
        if (Printer is not { } name) { *len = 0; return 0; }
        if (buf == null || *len < name.Length + 1) { *len = name.Length + 1; return 0; }
        name.AsSpan().CopyTo(new Span<char>(buf, name.Length));
        buf[name.Length] = '\0';
        *len = name.Length + 1;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "OpenPrinterW")]
    static int OpenPrinterW(char* name, nint* handle, nint defaults)
    {
        *handle = 0;
        // The defaults argument (requested access and data type) is ignored; only a name equal to
        // PRINTER, ignoring case, opens.
        if (Printer is not { } p || !string.Equals(new string(name), p, StringComparison.OrdinalIgnoreCase)) return 0;
        *handle = PrinterHandle;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "ClosePrinter")]
    static int ClosePrinter(nint handle) => handle == PrinterHandle ? 1 : 0;

    /// <summary>Mode 0 answers the DEVMODEW size; DM_OUT_BUFFER (2) fills it with A4 portrait.</summary>
    [UnmanagedCallersOnly(EntryPoint = "DocumentPropertiesW")]
    static int DocumentPropertiesW(nint hwnd, nint handle, char* name, byte* outDm, byte* inDm, int mode)
    {
        if (handle != PrinterHandle) return -1;
        if (mode == 0) return DevModeSize;
        // The input DEVMODE and any DM_IN_BUFFER (8) request are ignored here, while Windows would
        // merge inDm into the output.
        if ((mode & 2) == 0 || outDm == null) return -1;
        var dm = new Span<byte>(outDm, DevModeSize);
        dm.Clear();
        var device = new string(name);
        MemoryMarshal.AsBytes(device.AsSpan(0, Math.Min(31, device.Length))).CopyTo(dm);
        BitConverter.TryWriteBytes(dm[OffSize..], (ushort)DevModeSize);
        BitConverter.TryWriteBytes(dm[OffFields..], DmOrientation | DmPaperSize);
        BitConverter.TryWriteBytes(dm[OffOrientation..], (short)1);
        BitConverter.TryWriteBytes(dm[OffPaperSize..], (short)9);
        return 1;
    }
}
