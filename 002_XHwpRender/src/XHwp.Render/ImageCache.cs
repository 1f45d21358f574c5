/*
 * Decodes image data fetched by id through a caller-supplied delegate and memoises each result,
 * including failures as null, so an id is fetched and decoded at most once. Effect variants are
 * built from the cached decode on first request and kept per id and effect. FewColours runs a
 * colour-count test and keeps its result per image. Dispose releases the images in both image
 * dictionaries but leaves the colour-test results.
 */
using System.Drawing;
using System.Drawing.Imaging;
using XHwp.Core;

namespace XHwp.Render;

/// <summary>
/// Decodes BINDATASTORAGE blobs via System.Drawing and caches the images.
/// </summary>
public sealed class ImageCache : IDisposable
{
    private readonly Func<ushort, byte[]?> _bytes;
    /// <summary>
    /// Null entries are stored too, so missing, empty or undecodable data is not fetched again.
    /// </summary>
    private readonly Dictionary<ushort, Image?> _images = new();
    private readonly Dictionary<(ushort, DlImageEffect), Image?> _effected = new();
    /// <summary>
    /// Keyed by image reference, so each distinct Image object is scanned once.
    /// </summary>
    private readonly Dictionary<Image, bool> _few = new();

    public ImageCache(Func<ushort, byte[]?> bytes) => _bytes = bytes;

    public Image? Get(ushort id)
    {
        if (_images.TryGetValue(id, out var cached))
        {
            return cached;
        }
        Image? img = null;
        var b = _bytes(id);
        // Null or zero-length data skips decoding and caches null for the id.
        if (b is { Length: > 0 })
        {
            try
            {
                // The stream stays open, since GDI+ needs the source stream for as long as an
                // image read from it is in use.
                img = Image.FromStream(new MemoryStream(b));
            }
            catch (Exception)
            {
                img = null; // undecodable data
            }
        }
        _images[id] = img;
        return img;
    }

    /// <summary>
    /// true when <paramref name="img"/> carries at most <paramref name="n"/> distinct
    /// ARGB colours. A line-art sprite is flat colour regions plus an anti-aliased
    /// outline, so its fills collapse to a handful of distinct values; a photograph
    /// carries tens of thousands. The result is cached per image.
    /// </summary>
    public bool FewColours(Image img, int n)
    {
        if (_few.TryGetValue(img, out var c))
        {
            return c;
        }
        bool few = false;
        // Non-Bitmap images, such as metafiles, are reported as not few.
        if (img is Bitmap b)
        {
            try
            {
                // Converting to 32bpp premultiplied ARGB gives one uint per pixel whatever the
                // source format, so equal colours compare as equal words.
                using var px = b.Clone(new Rectangle(0, 0, b.Width, b.Height),
                    PixelFormat.Format32bppPArgb);
                var bd = px.LockBits(new Rectangle(0, 0, px.Width, px.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try
                {
                    var set = new HashSet<uint>();
                    few = true;
                    // The outer loop stops as soon as the limit is exceeded.
                    for (int y = 0; y < px.Height && few; y++)
                    {
                        unsafe
                        {
                            uint* row = (uint*)((byte*)bd.Scan0 + y * bd.Stride);
                            for (int x = 0; x < px.Width; x++)
                            {
                                // Add returns false for a repeat, so the count is checked only for
                                // new colours; with n = 4, the fifth distinct value makes Count 5
                                // and ends the scan.
                                if (set.Add(row[x]) && set.Count > n)
                                {
                                    few = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                finally { px.UnlockBits(bd); }
            }
            catch (Exception) { few = false; }
        }
        _few[img] = few;
        return few;
    }

    /// <summary>
    /// Like <see cref="Get(ushort)"/> but applies the image-fill effect once to a
    /// 32bpp copy and caches the result per (id, effect).
    /// </summary>
    public Image? Get(ushort id, DlImageEffect? effect)
    {
        // A null or identity effect returns the plain cached image and adds nothing to _effected.
        if (effect is not { } e || e.IsIdentity) return Get(id);
        var key = (id, e);
        if (_effected.TryGetValue(key, out var cached)) return cached;
        Bitmap? bmp = null;
        var src = Get(id);
        if (src != null)
        {
            try
            {
                // Redrawing into a fresh 32bpp buffer gives Apply a fixed B,G,R,A byte layout.
                bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(bmp))
                    g.DrawImage(src, 0, 0, src.Width, src.Height);
                Apply(bmp, e);
            }
            catch (Exception) { bmp?.Dispose(); bmp = null; }
        }
        // A failed build is cached as null, so it is not retried.
        _effected[key] = bmp;
        return bmp;
    }

    /// <summary>
    /// Each pixel's R, G and B bytes go through the effect and are written back; the alpha byte is
    /// left unchanged, and the channels passed in are premultiplied values.
    /// </summary>
    private static void Apply(Bitmap bmp, DlImageEffect e)
    {
        var r = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var d = bmp.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            unsafe
            {
                for (int y = 0; y < bmp.Height; y++)
                {
                    byte* p = (byte*)d.Scan0 + y * d.Stride;
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        var a = p + x * 4;
                        var (rr, gg, bb) =
                            e.Apply(a[2], a[1], a[0]);
                        a[0] = bb; a[1] = gg; a[2] = rr;
                    }
                }
            }
        }
        finally { bmp.UnlockBits(d); }
    }

    /// <summary>
    /// The cache owns every image it returns, so callers must not use them after this.
    /// </summary>
    public void Dispose()
    {
        foreach (var v in _images.Values) v?.Dispose();
        _images.Clear();
        foreach (var v in _effected.Values) v?.Dispose();
        _effected.Clear();
    }
}
