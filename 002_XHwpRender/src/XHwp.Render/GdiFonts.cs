/*
 * Loads each document font face into GDI as a private in-memory font and builds HFONT handles
 * keyed by face and size, caching both. Get looks up the face's metadata, makes sure its bytes are
 * loaded once per path key, then fills a LOGFONTW and creates the font. Dispose deletes the cached
 * HFONTs before removing the memory fonts.
 */
#nullable enable
using XHwp.Core;
using static XHwp.Render.Gdi;

namespace XHwp.Render;

/// <summary>문서 글꼴(FontFaces)을 GDI 에 메모리 로드하고 HFONT 핸들을 캐시한다.</summary>
public sealed class GdiFonts : IDisposable
{
    private readonly CoreFonts _fonts;
    private readonly IReadOnlyDictionary<uint, FontSetup.FaceMeta> _meta;
    private readonly Dictionary<string, nint> _loaded = new();
    private readonly Dictionary<(uint, int), nint> _hfonts = new();

    public GdiFonts(CoreFonts fonts, IReadOnlyDictionary<uint, FontSetup.FaceMeta> meta)
    {
        _fonts = fonts;
        _meta = meta;
    }

    private OfficeGlyphs? _office;
    public OfficeGlyphs Office => _office ??= new OfficeGlyphs(_fonts);

    /// <summary>(face,size) -> 배율 적용된 HFONT. caller 가 SelectObject 후 마지막에 DeleteObject.</summary>
    public nint Get(uint face, string fallbackName, int size)
    {
        // The cache key includes size, so the same face at another size creates a new HFONT.
        if (_hfonts.TryGetValue((face, size), out var h)) return h;

        _meta.TryGetValue(face, out var meta);
        // Faces without a Path get a synthetic key, for example face 3 becomes "#3".
        string key = meta.Path ?? $"#{face}";
        Load(face, key);

        unsafe
        {
            LOGFONTW lf = new()
            {
                lfHeight = -size,
                lfWeight = meta.Path != null ? meta.Weight : 400,
                lfItalic = (byte)(meta.Italic ? 1 : 0),
                lfCharSet = 1, // DEFAULT_CHARSET — 유니코드 map 기반
                lfOutPrecision = 7, // OUT_TT_ONLY_PRECIS
                lfQuality = 5, // CLEARTYPE_QUALITY
            };
            string family = string.IsNullOrEmpty(meta.Family) ? fallbackName : meta.Family;
            var span = new Span<char>(lf.lfFaceName, 32);
            // lfFaceName holds 32 chars, so at most 31 are copied and the zeroed last slot stays
            // as the terminator.
            family.AsSpan(0, Math.Min(31, family.Length)).CopyTo(span);
            h = CreateFontIndirectW(&lf);
        }
        _hfonts[(face, size)] = h;
        return h;
    }

    private void Load(uint face, string key)
    {
        // Faces sharing one path share a single memory font.
        if (_loaded.ContainsKey(key)) return;
        var data = _fonts.FaceData(face, out _);
        nint memHFont = 0;
        if (!data.IsEmpty)
        {
            unsafe
            {
                fixed (byte* p = &data.GetPinnableReference())
                {
                    uint count = 0;
                    memHFont = AddFontMemResourceEx(p, (uint)data.Length, 0, &count);
                }
            }
        }
        // Zero is stored for empty data or a failed add, so the face is not loaded again.
        _loaded[key] = memHFont;
    }

    public void Dispose()
    {
        foreach (var h in _hfonts.Values) if (h != 0) DeleteObject(h);
        foreach (var h in _loaded.Values) if (h != 0) RemoveFontMemResourceEx(h);
        _hfonts.Clear(); _loaded.Clear();
    }
}
