/*
 * Wraps one native GIF encoder handle. The constructor creates it, Add appends RGBA frames with a
 * delay, Frames reports the count, and Finish copies the encoded bytes into a managed array.
 * Dispose frees the handle and nulls it, after which Add returns false, Frames 0 and Finish an
 * empty array.
 */
using System;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>호스트가 소유한 순차 GIF 인코더.</summary>
public sealed unsafe class CoreGif : IDisposable
{
    private XhwpGif* _g;

    public CoreGif(int width, int height, bool looped, bool transparent)
    {
        // Width and height are cast to ushort, so values above 65535 wrap instead of failing.
        _g = Xhwp.xhwp_gif_new((ushort)width, (ushort)height, looped ? (byte)1 : (byte)0, transparent ? (byte)1 : (byte)0);
        if (_g == null) throw new InvalidOperationException("gif");
    }

    public bool Add(ReadOnlySpan<byte> rgba, int delayCs)
    {
        if (_g == null) return false;
        // Negative delays are clamped to 0 before the uint cast, and the pinned span passes a
        // stable pointer with its byte length.
        fixed (byte* p = rgba) return Xhwp.xhwp_gif_add(_g, p, (nuint)rgba.Length, (uint)Math.Max(0, delayCs)) != 0;
    }

    public int Frames => _g == null ? 0 : (int)Xhwp.xhwp_gif_frames(_g);

    public byte[] Finish()
    {
        if (_g == null) return [];
        nuint n = 0;
        return CoreView.TakeBytes(Xhwp.xhwp_gif_finish(_g, &n), n);
    }

    public void Dispose()
    {
        if (_g != null)
        {
            Xhwp.xhwp_gif_free(_g);
            // Clearing the pointer lets Dispose run twice without freeing twice.
            _g = null;
        }
    }
}
