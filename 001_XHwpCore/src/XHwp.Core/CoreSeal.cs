/*
 * Renders a seal to PNG by passing the spec, serialized to JSON, a font name and the shared native
 * font set to native code. A null result becomes InvalidDataException.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>
/// 印影の画像化。fonts のポインタと spec を native 側へ直接渡して PNG を得る。
/// </summary>
public static class CoreSeal
{
    [DllImport("xhwp", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    static extern unsafe byte* xhwp_seal_png(
        XhwpFonts* fonts, sbyte* spec, sbyte* font, nuint* len, sbyte** error);

    /// <summary>印影の PNG。失敗で <see cref="InvalidDataException"/>。</summary>
    public static unsafe byte[] Png(CoreFonts fonts, JsonObject spec, string font = "")
    {
        var s = CoreConvert.Utf8(spec.ToJsonString());
        var f = CoreConvert.Utf8(font);
        nuint len;
        sbyte* err = null;
        byte* b;
        var added = false;
        // AddRef keeps the font handle from being released while native code is using fonts.Ptr.
        // The matching release in finally runs only if the reference was actually taken.
        fonts.DangerousAddRef(ref added);
        try
        {
            fixed (byte* ps = s, pf = f) b = xhwp_seal_png(fonts.Ptr, (sbyte*)ps, (sbyte*)pf, &len, &err);
            if (b is null) throw new InvalidDataException(CoreConvert.Take(err) ?? "seal");
            return CoreView.TakeBytes(b, len);
        }
        finally { if (added) fonts.DangerousRelease(); }
    }
}
