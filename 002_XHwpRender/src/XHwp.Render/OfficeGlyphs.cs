/*
 * Builds and caches glyph outlines whose y coordinates are bent through a per-font, per-size
 * piecewise-linear table. Callers get a table from Map, then pass it to Get. Get loads the outline
 * from CoreFonts.GlyphOutline and Build turns it into System.Drawing path points and type bytes.
 * One lock guards all three caches, and null results are cached too.
 */
using System.Drawing;
using XHwp.Core;

namespace XHwp.Render;

/// <summary>
/// Office/GDI 방식 글리프 도우미 — <c>CoreFonts.OfficeText</c>(세로 매핑)와
/// <c>GlyphOutline</c>(글리프 윤곽, font units)을 조합하고 결과를 캐시한다.
/// </summary>
public sealed class OfficeGlyphs
{
    private readonly CoreFonts _fonts;
    private readonly object _lock = new();

    private readonly Dictionary<(uint Face, int PxKey), float[]?> _maps = new();
    private readonly Dictionary<(uint Face, int GdiKey, ushort Gid), Glyph?> _glyphs = new();
    private readonly Dictionary<(uint Face, ushort Gid), float[]?> _outlines = new(); // font units

    public OfficeGlyphs(CoreFonts fonts) => _fonts = fonts;

    /// <summary>
    /// Sizes of 29 px or more share key -1. Smaller sizes are keyed in thousandths of a pixel, so
    /// 12.3456 becomes 12346.
    /// </summary>
    private static int Key(float px) => px >= 29 ? -1 : (int)Math.Round(px * 1000);

    /// <summary>
    /// XHWP_EXP_PPTHEIGHT0 환경 변수가 있으면 true가 되어 <see cref="Map"/>이 null을 돌려준다.
    /// </summary>
    public static bool Off { get; set; } = Environment.GetEnvironmentVariable("XHWP_EXP_PPTHEIGHT0") != null;

    /// <summary>글꼴·픽셀 크기별 세로 매핑 표(캐시됨).</summary>
    public float[]? Map(uint face, float px)
    {
        // !(px > 0) also rejects NaN.
        if (Off || !(px > 0)) return null;
        var key = (face, Key(px));
        // A null from OfficeText is stored, so a failed lookup is not retried.
        lock (_lock)
            return _maps.TryGetValue(key, out var m) ? m : _maps[key] = _fonts.OfficeText(face, px);
    }

    public static float MapVertical(float[] m, float y)
    {
        // m[1] is the pair count, m[2] the slope below the first pair, and m[3] the slope past the
        // last pair. The (source y, mapped y) pairs start at m[4]. An empty or short table leaves
        // y unchanged.
        var nn = (int)m[1];
        if (nn <= 0 || m.Length < 4 + 2 * nn) return y;
        float sB = m[2], dE = m[3], a0 = m[4], px0 = m[5];
        // With a0=0, px0=10, sB=0.5 and y=-4, the result is 8.
        if (y <= a0) return px0 + (y - a0) * sB;
        for (int j = 0; j < nn - 1; j++)
        {
            float t0 = m[4 + 2 * j], g0 = m[5 + 2 * j], t1 = m[6 + 2 * j], g1 = m[7 + 2 * j];
            // Equal t values return g1, which avoids dividing by zero. With pairs (0,0) and
            // (100,50), y=40 gives 20.
            if (y <= t1)
                return t1 > t0 ? g0 + (y - t0) * (g1 - g0) / (t1 - t0) : g1;
        }
        float tLast = m[4 + 2 * (nn - 1)];
        return m[5 + 2 * (nn - 1)] + (y - tLast) * dE;
    }

    public Glyph? Get(uint face, ushort gid, float px, float[] map)
    {
        // The map is not in the key, so the first map used for a face, size key and gid decides
        // every later result.
        var key = (face, Key(px), gid);
        lock (_lock)
        {
            if (_glyphs.TryGetValue(key, out var g)) return g;
            // Outlines do not depend on size, so they are cached per face and gid.
            if (!_outlines.TryGetValue((face, gid), out var c))
                _outlines[(face, gid)] = c = _fonts.GlyphOutline(face, gid);
            return _glyphs[key] = c == null ? null : Build(c, map);
        }
    }

    /// <summary>윤곽을 경로 점/종류로 변환: x는 그대로, y는 매핑을 거친다.</summary>
    public static Glyph? Build(float[] c, float[] map)
    {
        PointF Q(float x, float y) => new(x, MapVertical(map, y));

        var pts = new List<PointF>();
        var types = new List<byte>();
        var cur = default(PointF);

        // c[0] holds units per em, and commands start at index 1.
        int i = 1;
        while (i < c.Length)
        {
            var op = (int)c[i];
            switch (op)
            {
                case 0: // MOVE
                    cur = Q(c[i + 1], c[i + 2]);
                    pts.Add(cur);
                    types.Add(0);
                    i += 3;
                    break;
                case 1: // LINE
                    cur = Q(c[i + 1], c[i + 2]);
                    pts.Add(cur);
                    types.Add(1);
                    i += 3;
                    break;
                case 2: // QUAD → cubic
                {
                    var q1 = Q(c[i + 1], c[i + 2]);
                    var q2 = Q(c[i + 3], c[i + 4]);
                    // Each cubic control point lies two thirds of the way from an endpoint toward
                    // q1. With cur=(0,0), q1=(30,30) and q2=(60,0), this gives (20,20) and
                    // (40,20).
                    pts.Add(new PointF(cur.X + 2f / 3 * (q1.X - cur.X), cur.Y + 2f / 3 * (q1.Y - cur.Y)));
                    pts.Add(new PointF(q2.X + 2f / 3 * (q1.X - q2.X), q2.Y + 2f / 3 * (q1.Y - q2.Y)));
                    pts.Add(q2);
                    types.Add(3);
                    types.Add(3);
                    types.Add(3);
                    cur = q2;
                    i += 5;
                    break;
                }
                case 3: // BEZIER
                    pts.Add(Q(c[i + 1], c[i + 2]));
                    pts.Add(Q(c[i + 3], c[i + 4]));
                    cur = Q(c[i + 5], c[i + 6]);
                    pts.Add(cur);
                    types.Add(3);
                    types.Add(3);
                    types.Add(3);
                    i += 7;
                    break;
                case 4: // CLOSE
                    // 0x80 marks the last point as closing its figure.
                    if (types.Count > 0) types[^1] |= 0x80;
                    i += 1;
                    break;
                default:
                    // An unknown op ends parsing but keeps the points built so far.
                    i = c.Length;
                    break;
            }
        }

        return new Glyph(c[0], pts.ToArray(), types.ToArray());
    }

    public sealed record Glyph(float Upem, PointF[] Points, byte[] Types);
}
