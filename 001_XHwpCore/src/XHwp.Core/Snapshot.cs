/*
 * Holds a native copy of an editor document in a SafeHandle and turns it into file bytes. Take
 * makes the copy from an editor, Write produces the chosen format, and the copy is freed when the
 * handle is released.
 */
using System.Runtime.InteropServices;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>エディタ文書の写し（保存用）。</summary>
public sealed class CoreSnapshot : SafeHandle
{
    unsafe CoreSnapshot(XhwpSnapshot* s)
        : base(IntPtr.Zero, ownsHandle: true) => SetHandle((nint)s);

    public override bool IsInvalid => handle == IntPtr.Zero;
    protected override unsafe bool ReleaseHandle()
    {
        Xhwp.xhwp_snapshot_free((XhwpSnapshot*)handle);
        return true;
    }

    /// <summary>版の写し（取れなければ <see langword="null"/>）。</summary>
    public static unsafe CoreSnapshot? Take(CoreEditor ed)
    {
        var p = Xhwp.xhwp_editor_snapshot(ed.Ptr);
        // A null native result returns null rather than wrapping a zero handle.
        return p is null ? null : new CoreSnapshot(p);
    }

    /// <summary>0 = HWP 5.0・1 = HWPX。失敗で <see cref="InvalidDataException"/>。</summary>
    public unsafe byte[] Write(uint format = 0)
    {
        nuint len;
        sbyte* error = null;
        var p = Xhwp.xhwp_snapshot_write((XhwpSnapshot*)handle, format, &len, &error);
        if (p is null)
        {
            var msg = error is null
                ? "snapshot write failed"
                : (Marshal.PtrToStringUTF8((nint)error) ?? "snapshot write failed");
            // The error string is freed only after it has been copied into msg.
            if (error is not null) Xhwp.xhwp_string_free(error);
            throw new InvalidDataException(msg);
        }
        // The checked cast throws OverflowException when len exceeds int.MaxValue, and finally
        // still frees the native buffer.
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }
}
