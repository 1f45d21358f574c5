// A plain stand-in for the xhwp engine: a font registry that keeps each face's bytes and family,
// without reading the font. Glyph outlines are boxes; the Office vertical map is linear.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed unsafe class Fonts
{
    public const float Upem = 1000;
    public sealed class Face { public required string Family; public byte* Data; public nuint Len; }
    public readonly List<Face> Faces = [];

    public uint Add(byte[] data, string family)
    {
        var p = (byte*)NativeMemory.Alloc((nuint)Math.Max(1, data.Length));
        data.CopyTo(new Span<byte>(p, data.Length));
        lock (Faces) { Faces.Add(new Face { Family = family, Data = p, Len = (nuint)data.Length }); return (uint)Faces.Count - 1; }
    }

    public static string FamilyOf(string path) => Path.GetFileNameWithoutExtension(path);

    public static bool IsFontFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".ttf" or ".otf" or ".ttc" or ".otc" or ".hft";

    /// <summary>The family a display list names: the first face's, or the stand-in's own.</summary>
    public string Family => Faces.Count > 0 ? Faces[0].Family : "XHwp Stub";
}

static unsafe class FontExports
{
    static Fonts F(XhwpFonts* f) => N.Get<Fonts>(f);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_new")]
    static XhwpFonts* New() => (XhwpFonts*)N.Handle(new Fonts());

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_free")]
    static void Free(XhwpFonts* f)
    {
        if (f == null) return;
        foreach (var face in F(f).Faces) NativeMemory.Free(face.Data);
        N.Free(f);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_add_data")]
    static uint AddData(XhwpFonts* f, byte* data, nuint len) =>
        F(f).Add(N.Span(data, len).ToArray(), "Face " + F(f).Faces.Count);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_add_file")]
    static uint AddFile(XhwpFonts* f, sbyte* path)
    {
        var p = N.S(path) ?? "";
        return File.Exists(p) ? F(f).Add(File.ReadAllBytes(p), Fonts.FamilyOf(p)) : uint.MaxValue;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_scan_file")]
    static sbyte* ScanFile(sbyte* path)
    {
        var p = N.S(path) ?? "";
        if (!File.Exists(p)) return null;
        return N.Json(new JsonArray(new JsonObject
        {
            ["index"] = 0, ["families"] = new JsonArray(Fonts.FamilyOf(p)), ["weight"] = 400, ["italic"] = false,
        }));
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_add_face_info")]
    static uint AddFaceInfo(XhwpFonts* f, sbyte* path, sbyte* faceJson)
    {
        var p = N.S(path) ?? "";
        if (!File.Exists(p) || N.J(faceJson) is not JsonObject face) return 0;
        var family = (string?)face["families"]?[0] ?? Fonts.FamilyOf(p);
        return F(f).Add(File.ReadAllBytes(p), family) + 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_add_hft_dir")]
    static uint AddHftDir(XhwpFonts* f, sbyte* dir)
    {
        var d = N.S(dir) ?? "";
        if (!Directory.Exists(d)) return 0;
        uint n = 0;
        foreach (var p in Directory.GetFiles(d).Where(Fonts.IsFontFile).Order())
        { F(f).Add(File.ReadAllBytes(p), Fonts.FamilyOf(p)); n++; }
        return n;
    }

    /// <summary>Hancom's FontMap.dat and fontinfo.dat change nothing in the stand-in's layout.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_load_fontmap")]
    static void LoadFontMap(XhwpFonts* f, byte* data, nuint len) { }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_load_fontinfo")]
    static void LoadFontInfo(XhwpFonts* f, byte* data, nuint len) { }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_load_compat_map")]
    static uint LoadCompatMap(XhwpFonts* f, sbyte* tsv) =>
        (uint)(N.S(tsv) ?? "").Split('\n').Count(l => l.StartsWith("map\t", StringComparison.Ordinal));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_face_data")]
    static byte* FaceData(XhwpFonts* f, uint face, uint* ttcIndex, nuint* len)
    {
        var faces = F(f).Faces;
        if (face >= faces.Count) { *len = 0; return null; }
        *ttcIndex = 0;
        *len = faces[(int)face].Len;
        return faces[(int)face].Data;
    }

    /// <summary>The vertical map, linear: y in font units to px × y / upem.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_office_text")]
    static uint OfficeText(XhwpFonts* f, uint face, float px, float* o, uint cap)
    {
        if (face >= F(f).Faces.Count || cap < 8) return 0;
        float[] m = [px, 2, px / Fonts.Upem, px / Fonts.Upem, 0, 0, Fonts.Upem, px];
        for (int i = 0; i < m.Length; i++) o[i] = m[i];
        return (uint)m.Length;
    }

    /// <summary>A glyph is a box from (100, 0) to (900, 700) in font units, units-per-em first; a space is empty.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_fonts_glyph_outline")]
    static uint GlyphOutline(XhwpFonts* f, uint face, ushort gid, float* o, uint cap)
    {
        if (face >= F(f).Faces.Count) return 0;
        float[] c = gid == ' ' ? [Fonts.Upem] : [Fonts.Upem, 0, 100, 0, 1, 900, 0, 1, 900, 700, 1, 100, 700, 4];
        if (c.Length > cap) return (uint)c.Length;
        for (int i = 0; i < c.Length; i++) o[i] = c[i];
        return (uint)c.Length;
    }
}
