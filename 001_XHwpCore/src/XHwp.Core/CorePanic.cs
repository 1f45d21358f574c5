/*
 * Fetches the panic message that native code has recorded and returns it as a managed string. It
 * can also raise a native panic on purpose, so that this capture path can be tested.
 */
using System.Runtime.InteropServices;
using System.Text;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>直近の FFI panic（native 側が thread_local に保持）を取り出す。takes ownership。</summary>
public static class CorePanic
{
    public static unsafe string? Take()
    {
        var p = Xhwp.xhwp_last_panic();
        if (p is null) return null;
        // The native string is freed in finally, so it is released even if the conversion throws.
        try { return Marshal.PtrToStringUTF8((nint)p); }
        finally { Xhwp.xhwp_string_free(p); }
    }

    /// <summary>診断用に native 側で panic を起こす（捕捉経路の検証用）。</summary>
    public static unsafe bool Debug(string msg)
    {
        fixed (byte* p = Encoding.UTF8.GetBytes(msg + "\0"))
            return Xhwp.xhwp_debug_panic((sbyte*)p) != 0;
    }
}
