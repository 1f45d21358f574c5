using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace XHwp.Core
{
    /// Value form of the sheet's page ruler. Mapping: X =
    /// sheetStart + (paper − origin) / Scale; dragging a band edge solves the
    /// margin the same way.
    public sealed record SheetPageRuler(int Page, int Count,
                                        double PaperW, double PaperH,
                                        double Scale, double[] Margins,
                                        double OriginX, double OriginY,
                                        int Col0, int Row0)
    {
        /// Engine margin points are HWPUNIT (7200/inch).
        public const double Inch = 7200;
        /// A drag may not squeeze the body under half an inch.
        public const double MinBody = 3600;

        /// The `sheet-page-layout` host message; null on a malformed body or a
        /// non-positive scale.
        public static SheetPageRuler Parse(JsonNode n)
        {
            if (n is not JsonObject o
                || o["paper"] is not JsonArray p || p.Count != 2
                || o["margins"] is not JsonArray m || m.Count != 6
                || o["origin"] is not JsonArray or0 || or0.Count != 2)
                return null;
            var scale = N(o["scale"]);
            if (!(scale > 0)) return null;
            return new SheetPageRuler(I(o["page"]), I(o["count"]),
                N(p[0]), N(p[1]), scale,
                m.Select(N).ToArray(), N(or0[0]), N(or0[1]),
                I(o["col0"]), I(o["row0"]));
        }

        // Absent fields read as 0.
        static double N(JsonNode x) => x?.GetValue<double>() ?? 0;
        static int I(JsonNode x) => x is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;

        /// Page size on the drag's axis.
        public double Paper(bool horizontal) => horizontal ? PaperW : PaperH;
        public double Origin(bool horizontal) => horizontal ? OriginX : OriginY;
        /// The two margins bounding the body on the axis, in wire units.
        public (double start, double end) Edges(bool horizontal)
            => horizontal ? (Margins[0], Margins[1]) : (Margins[2], Margins[3]);

        /// Sheet coordinate of a paper position on the drag's axis.
        public double SheetAt(bool horizontal, double paper, double sheetStart)
            => sheetStart + (paper - Origin(horizontal)) / Scale;

        /// Paper position of a sheet coordinate — the inverse of `SheetAt`.
        public double PaperAt(bool horizontal, double sheet, double sheetStart)
            => Origin(horizontal) + (sheet - sheetStart) * Scale;

        /// The six margins (inches) with band `which` (0..3: left,right,top,bottom)
        /// dragged to paper position `paper`, clamped so the body keeps at least
        /// MinBody. null on an out-of-range band or a change under 1pt.
        public double[] Dragged(int which, double paper)
        {
            if (which is < 0 or > 3 || !double.IsFinite(paper)) return null;
            var horizontal = which < 2;
            var size = Paper(horizontal);
            var (head, tail) = Edges(horizontal);
            var dragged = which % 2 == 0 ? paper : size - paper;
            var opposite = which % 2 == 0 ? tail : head;
            var max = Math.Max(0, size - opposite - MinBody);
            // the clamped value in HWPUNIT, snapped to hundredths of an inch and
            // kept within the bound floored to whole hundredths
            dragged = Math.Min(
                Math.Round(Math.Clamp(dragged, 0, max) / Inch * 100) / 100 * Inch,
                Math.Floor(max / Inch * 100) / 100 * Inch);
            var ms = (double[])Margins.Clone();
            if (Math.Abs(ms[which] - dragged) < 1) return null;  // sub-point
            ms[which] = dragged;
            // the header/footer margin may not exceed the dragged top/bottom margin
            if (which == 2) ms[4] = Math.Min(ms[4], dragged);
            if (which == 3) ms[5] = Math.Min(ms[5], dragged);
            return ms.Select(x => Math.Round(x / Inch, 4)).ToArray();
        }
    }
}
