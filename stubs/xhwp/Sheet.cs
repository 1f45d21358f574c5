// A plain stand-in for the xhwp engine's spreadsheet side (no calculation engine). A workbook, in
// its plain form, is CSV text: one sheet, cells of text or numbers. A locked workbook is
// "XSHEETLOCK" + the CSV locked as Doc.Lock locks a document. The grid is fixed: 4800 × 1500
// HWPUNIT cells. Objects (pictures, shapes, equations) share one list.
// The analysis tools (data tables, scenarios, solver, forecast, consolidation, invalid cells) are the
// calculation engine's own work: here they keep what they are given and answer in the shape their
// wrapper reads.
// call ops: objects, set_object_hidden, set_object_name, group_shapes, ungroup_shape, delete_shapes,
//   move_shape, move_shapes, add_shape, add/set/delete_equation_object, equation_object,
//   set_password, set_sheet_background, sheet_background, theme_info, set_theme, phonetic,
//   layout_ruler, make_data_table, data_table_at, scenarios, solver_model, solver_solve,
//   forecast_sheet, consolidate, consolidated, invalid_cells, vba_msgbox, vba_inputbox.
// call_bytes ops: global "csv_rows" (CSV bytes to {rows}); workbook "range_svg" {r: [r0, c0, r1, c1]}.
// global_call ops: "ui_lang".
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed unsafe class Sheet
{
    public const int ColW = 4800, RowH = 1500, EmuPerHu = 127;
    public const int PaperW = 59528, PaperH = 84188, MarginX = 5040, MarginY = 5400, HeaderY = 2160;
    public const int ColsPerPage = (PaperW - 2 * MarginX) / ColW, RowsPerPage = (PaperH - 2 * MarginY) / RowH;
    static readonly byte[] Magic = "XSHEETLOCK"u8.ToArray();

    public static delegate* unmanaged[Cdecl]<void*, sbyte*, int, sbyte*, int> MsgBox;
    public static delegate* unmanaged[Cdecl]<void*, sbyte*, sbyte*, sbyte*, sbyte*> InputBox;
    public static void* UiCtx;
    public static string UiLang = "ko";

    public string Name = "Sheet1";
    public readonly SortedDictionary<(int Row, int Col), string> Cells = [];
    public readonly List<JsonObject> Objects = [];
    public readonly Dictionary<ushort, byte[]> Bins = [];
    public string? Password, Path;
    public byte[]? Background;
    public JsonObject Theme = new() { ["name"] = "Office", ["fonts"] = new JsonArray("맑은 고딕", "맑은 고딕") };
    public readonly JsonArray DataTables = [], Scenarios = [];
    public JsonObject? Solver, Forecast, Consolidation;

    static Sheet()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static bool IsLocked(ReadOnlySpan<byte> b) => b.StartsWith(Magic);

    public static Sheet? Open(ReadOnlySpan<byte> bytes, string name, string? password, out string? error)
    {
        error = null;
        if (IsLocked(bytes))
        {
            if (password == null) { error = "암호가 걸린 통합 문서입니다."; return null; }
            if (Doc.Unlock(bytes[Magic.Length..], password) is not { } plain)
            { error = "암호가 맞지 않습니다."; return null; }
            bytes = plain;
        }
        if (bytes.IndexOf((byte)0) >= 0) { error = "CSV 통합 문서가 아닙니다."; return null; }
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(949).GetString(bytes); }
        var sheet = new Sheet { Name = System.IO.Path.GetFileNameWithoutExtension(name) is { Length: > 0 } n ? n : "Sheet1", Password = password };
        var rows = XHwpStub.Csv.Parse(text.TrimStart('\uFEFF'), text.Count(c => c == '\t') > text.Count(c => c == ',') ? '\t' : ',');
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Count; c++)
                if (rows[r][c].Length > 0) sheet.Cells[(r, c)] = rows[r][c];
        return sheet;
    }

    public (int Rows, int Cols) Extent => Cells.Count == 0 ? (0, 0) : (Cells.Keys.Max(k => k.Row) + 1, Cells.Keys.Max(k => k.Col) + 1);

    public static string Ref(int row, int col)
    {
        var s = "";
        for (int c = col + 1; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
        return s + (row + 1);
    }

    public static bool IsNumber(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    public string Csv(char delim)
    {
        var (rows, cols) = Extent;
        var sb = new StringBuilder();
        for (int r = 0; r < rows; r++)
            sb.Append(string.Join(delim, Enumerable.Range(0, cols).Select(c => XHwpStub.Csv.Field(Cells.GetValueOrDefault((r, c), ""), delim)))).Append("\r\n");
        return sb.ToString();
    }

    public byte[] Locked(byte[] entropy) => [.. Magic, .. Doc.Lock(Encoding.UTF8.GetBytes(Csv(',')), Password!, entropy)];

    /// <summary>A minimal XLSX: one worksheet of inline strings and numbers. Like the engine's output, the
    /// worksheet lists x14ac in mc:Ignorable without declaring it.</summary>
    public byte[] Xlsx()
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); w.Write(xml); }
            const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
            Part("[Content_Types].xml", head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            Part("_rels/.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Part("xl/workbook.xml", head + $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"{WebUtility.HtmlEncode(Name)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Part("xl/_rels/workbook.xml.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            var data = new StringBuilder();
            foreach (var row in Cells.GroupBy(c => c.Key.Row))
            {
                data.Append($"<row r=\"{row.Key + 1}\" x14ac:dyDescent=\"0.3\">");
                foreach (var (k, v) in row)
                    data.Append(IsNumber(v) ? $"<c r=\"{Ref(k.Row, k.Col)}\"><v>{v}</v></c>"
                        : $"<c r=\"{Ref(k.Row, k.Col)}\" t=\"inlineStr\"><is><t>{WebUtility.HtmlEncode(v)}</t></is></c>");
                data.Append("</row>");
            }
            Part("xl/worksheets/sheet1.xml", head + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" mc:Ignorable=\"x14ac\">"
                + $"<sheetData>{data}</sheetData></worksheet>");
        }
        return ms.ToArray();
    }

    /// <summary>BGRA pixels: white, grid lines, a dark box inside each cell that holds a value.</summary>
    public byte[] Render(int w, int h, uint zoom, int top, int left)
    {
        var px = new byte[w * h * 4];
        Array.Fill(px, (byte)255);
        double k = Math.Max(10, zoom) / 100.0 / 75; // 75 HWPUNIT a pixel at 100 %
        int cw = Math.Max(2, (int)(ColW * k)), rh = Math.Max(2, (int)(RowH * k));
        void Px(int x, int y, byte v) { if (x >= 0 && y >= 0 && x < w && y < h) { int i = (y * w + x) * 4; (px[i], px[i + 1], px[i + 2]) = (v, v, v); } }
        for (int x = 0; x < w; x += cw) for (int y = 0; y < h; y++) Px(x, y, 208);
        for (int y = 0; y < h; y += rh) for (int x = 0; x < w; x++) Px(x, y, 208);
        foreach (var (r, c) in Cells.Keys)
            if (r >= top && c >= left)
                for (int y = (r - top) * rh + rh / 4; y < (r - top + 1) * rh - rh / 4; y++)
                    for (int x = (c - left) * cw + cw / 8; x < (c - left + 1) * cw - cw / 8; x++) Px(x, y, 40);
        return px;
    }

    public JsonNode? Ruler(int row, int col)
    {
        var (rows, cols) = Extent;
        int across = Math.Max(1, (Math.Max(cols, col + 1) + ColsPerPage - 1) / ColsPerPage), down = Math.Max(1, (Math.Max(rows, row + 1) + RowsPerPage - 1) / RowsPerPage);
        int pc = col / ColsPerPage, pr = row / RowsPerPage;
        return new JsonObject
        {
            ["page"] = pr * across + pc, ["count"] = across * down,
            ["paper"] = new JsonArray(PaperW, PaperH), ["margins"] = new JsonArray(MarginX, MarginX, MarginY, MarginY, HeaderY, HeaderY),
            ["scale"] = 1.0, ["origin"] = new JsonArray(MarginX, MarginY), ["col0"] = pc * ColsPerPage, ["row0"] = pr * RowsPerPage,
        };
    }

    static string Ask(delegate* unmanaged[Cdecl]<void*, sbyte*, sbyte*, sbyte*, sbyte*> f, string a, string b, string c)
    {
        sbyte* pa = N.Str(a), pb = N.Str(b), pc = N.Str(c);
        try
        {
            var r = f(UiCtx, pa, pb, pc);
            if (r == null) return "";
            try { return N.S(r) ?? ""; } finally { NativeMemory.Free(r); }
        }
        finally { NativeMemory.Free(pa); NativeMemory.Free(pb); NativeMemory.Free(pc); }
    }

    static JsonObject Ok(JsonObject? more = null) { var o = more ?? []; o["ok"] = true; return o; }
    static JsonObject Fail(string e) => new() { ["ok"] = false, ["error"] = e };

    JsonObject? Obj(JsonNode? index) => (int)N.Num(index) is var i && i >= 0 && i < Objects.Count ? Objects[i] : null;

    void Renumber() { for (int i = 0; i < Objects.Count; i++) Objects[i]["index"] = i; }

    public int AddObject(string kind, JsonObject o)
    {
        o["kind"] = kind;
        o["name"] ??= $"{kind} {Objects.Count + 1}";
        o["hidden"] = false;
        Objects.Add(o);
        Renumber();
        return Objects.Count - 1;
    }

    public JsonNode? Call(JsonObject r)
    {
        switch ((string?)r["op"])
        {
            case "objects": return new JsonArray(Objects.Select(o => o.DeepClone()).ToArray());
            case "set_object_hidden" when Obj(r["index"]) is { } o: o["hidden"] = (bool?)r["hidden"] ?? true; return Ok();
            case "set_object_name" when Obj(r["index"]) is { } o: o["name"] = (string?)r["name"] ?? ""; return Ok();
            case "group_shapes":
            {
                var idx = (r["indices"] as JsonArray ?? []).Select(x => (int)N.Num(x)).Distinct().Order().ToList();
                if (idx.Count < 2 || idx.Any(i => i < 0 || i >= Objects.Count)) return Fail("묶을 개체가 둘 이상 있어야 합니다.");
                var members = idx.Select(i => (JsonNode)Objects[i]).ToArray();
                foreach (var i in idx.OrderDescending()) Objects.RemoveAt(i);
                foreach (var m in members) ((JsonObject)m).Remove("index");
                int g = AddObject("group", new JsonObject { ["members"] = new JsonArray(members), ["from"] = Anchor(members.Min(m => At(m!["from"]).X), members.Min(m => At(m!["from"]).Y)), ["to"] = Anchor(members.Max(m => At(m!["to"]).X), members.Max(m => At(m!["to"]).Y)) });
                return Ok(new JsonObject { ["index"] = g });
            }
            case "ungroup_shape" when Obj(r["index"]) is { } o && (string?)o["kind"] == "group":
            {
                Objects.Remove(o);
                foreach (var m in o["members"]!.AsArray().ToArray()) { o["members"]!.AsArray().Remove(m); Objects.Add((JsonObject)m!); }
                Renumber();
                return Ok(new JsonObject { ["count"] = Objects.Count });
            }
            case "delete_shapes":
            {
                var idx = (r["indices"] as JsonArray ?? []).Select(x => (int)N.Num(x)).Where(i => i >= 0 && i < Objects.Count).Distinct().OrderDescending().ToList();
                foreach (var i in idx) Objects.RemoveAt(i);
                Renumber();
                return Ok(new JsonObject { ["deleted"] = idx.Count });
            }
            case "move_shape" when Obj(r["index"]) is { } o && r["from"] is JsonArray && r["to"] is JsonArray:
                o["from"] = r["from"]!.DeepClone(); o["to"] = r["to"]!.DeepClone();
                return Ok();
            case "move_shapes":
                foreach (var b in (r["boxes"] as JsonArray ?? []).OfType<JsonArray>())
                    if (Obj(b[0]) is { } o && b.Count == 5)
                    {
                        double D(int i) => b[i]!.GetValue<double>();
                        o["from"] = Anchor(D(1), D(2)); o["to"] = Anchor(D(3), D(4));
                    }
                return Ok();
            case "add_shape": return Ok(new JsonObject { ["index"] = AddObject("shape", new JsonObject { ["from"] = r["from"]?.DeepClone(), ["to"] = r["to"]?.DeepClone(), ["shape"] = (string?)r["shape"] ?? "rect" }) });
            case "add_equation_object":
                return Ok(new JsonObject { ["index"] = AddObject("equation", new JsonObject { ["from"] = r["from"]?.DeepClone(), ["to"] = r["to"]?.DeepClone(), ["script"] = (string?)r["script"] ?? "", ["size_pt"] = r["size_pt"]?.DeepClone() }) });
            case "set_equation_object" when Obj(r["index"]) is { } o && (string?)o["kind"] == "equation":
                o["script"] = (string?)r["script"] ?? ""; o["size_pt"] = r["size_pt"]?.DeepClone(); return Ok();
            case "delete_equation_object" when Obj(r["index"]) is { } o && (string?)o["kind"] == "equation":
                Objects.Remove(o); Renumber(); return Ok();
            case "equation_object": return Obj(r["index"]) is { } eq && (string?)eq["kind"] == "equation" ? eq.DeepClone() : null;
            case "set_password": Password = (string?)r["password"] is { Length: > 0 } pw ? pw : null; return Ok(new JsonObject { ["has"] = Password != null });
            case "set_sheet_background":
                Background = (string?)r["hex"] is { Length: > 0 } hex ? Convert.FromHexString(hex) : null;
                return Ok(new JsonObject { ["has"] = Background != null });
            case "sheet_background": return new JsonObject { ["has"] = Background != null, ["size"] = Background?.Length ?? 0 };
            case "theme_info": return Theme.DeepClone();
            case "set_theme": Theme = r["theme"] as JsonObject ?? Theme; return Ok();
            case "phonetic": return JsonValue.Create(Cells.GetValueOrDefault(((int)N.Num(r["row"]), (int)N.Num(r["col"])), ""));
            case "layout_ruler": return Ruler((int)N.Num(r["row"]), (int)N.Num(r["col"]));
            case "make_data_table":
            {
                var t = new JsonObject { ["r"] = r["r"]?.DeepClone(), ["row_input"] = r["row_input"]?.DeepClone(), ["col_input"] = r["col_input"]?.DeepClone() };
                DataTables.Add((JsonNode)t);
                return Ok(new JsonObject { ["table"] = t.DeepClone() });
            }
            case "data_table_at":
            {
                int row = (int)N.Num(r["row"]), col = (int)N.Num(r["col"]);
                return DataTables.OfType<JsonObject>().FirstOrDefault(t => t["r"] is JsonArray a && a.Count == 4
                    && N.Num(a[0]) <= row && row <= N.Num(a[2]) && N.Num(a[1]) <= col && col <= N.Num(a[3]))?.DeepClone();
            }
            case "scenarios": return Scenarios.DeepClone();
            case "solver_model": return Solver?.DeepClone();
            // Nothing is solved. The model is only stored and echoed back with status "kept", and
            // a request without an object model clears the stored one.
            case "solver_solve": Solver = r["model"] as JsonObject; return Ok(new JsonObject { ["status"] = "kept", ["model"] = Solver?.DeepClone() });
            // Nothing is forecast. The range and options are only kept for the wrapper to read
            // back.
            case "forecast_sheet": Forecast = new JsonObject { ["r"] = r["r"]?.DeepClone(), ["opts"] = r["opts"]?.DeepClone() }; return Ok(new JsonObject { ["kept"] = Forecast.DeepClone() });
            case "consolidate": Consolidation = (JsonObject)r.DeepClone(); return Ok();
            // Always an empty list here, even after consolidate has stored a request, because
            // working out the consolidated result is the calculation engine's job and this stub
            // has none.
            case "consolidated": return new JsonArray();
            // Always an empty list here, because finding invalid cells is the calculation engine's
            // job and this stub has none.
            case "invalid_cells": return new JsonArray();
            case "vba_msgbox" when MsgBox != null:
            {
                sbyte* p = N.Str((string?)r["prompt"] ?? ""), t = N.Str((string?)r["title"] ?? "");
                try { return Ok(new JsonObject { ["result"] = MsgBox(UiCtx, p, (int)N.Num(r["buttons"]), t) }); }
                finally { NativeMemory.Free(p); NativeMemory.Free(t); }
            }
            case "vba_inputbox" when InputBox != null:
                return Ok(new JsonObject { ["result"] = Ask(InputBox, (string?)r["prompt"] ?? "", (string?)r["title"] ?? "", (string?)r["default"] ?? "") });
        }
        return Fail($"모르는 작업입니다: {(string?)r["op"]}");
    }

    /// <summary>The point of an anchor [col, col offset (EMU), row, row offset (EMU)].</summary>
    public static (double X, double Y) At(JsonNode? a) => a is JsonArray { Count: 4 } v
        ? (N.Num(v[0]) * ColW + N.Num(v[1]) / (double)EmuPerHu, N.Num(v[2]) * RowH + N.Num(v[3]) / (double)EmuPerHu) : (0, 0);

    public static JsonArray Anchor(double x, double y)
    {
        int col = (int)Math.Max(0, x / ColW), row = (int)Math.Max(0, y / RowH);
        return new JsonArray(col, (long)Math.Round((x - col * ColW) * EmuPerHu), row, (long)Math.Round((y - row * RowH) * EmuPerHu));
    }

    /// <summary>A cell range as SVG: a rect and the text of each cell.</summary>
    public string Svg(int r0, int c0, int r1, int c1)
    {
        var sb = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{(c1 - c0 + 1) * 64}\" height=\"{(r1 - r0 + 1) * 20}\">");
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                sb.Append($"<rect x=\"{(c - c0) * 64}\" y=\"{(r - r0) * 20}\" width=\"64\" height=\"20\" fill=\"none\" stroke=\"#d0d0d0\"/>");
                if (Cells.TryGetValue((r, c), out var v)) sb.Append($"<text x=\"{(c - c0) * 64 + 2}\" y=\"{(r - r0) * 20 + 15}\">{WebUtility.HtmlEncode(v)}</text>");
            }
        return sb.Append("</svg>").ToString();
    }
}

static unsafe class SheetExports
{
    static Sheet S(XhwpSheet* s) => N.Get<Sheet>(s);

    static XhwpSheet* Opened(byte* data, nuint len, sbyte* name, string? password, sbyte** err)
    {
        var sheet = Sheet.Open(N.Span(data, len), N.S(name) ?? "", password, out var e);
        if (sheet == null) { N.Err(err, e!); return null; }
        return (XhwpSheet*)N.Handle(sheet);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_open")]
    static XhwpSheet* Open(byte* data, nuint len, sbyte* name, XhwpFonts* fonts, sbyte** err) => Opened(data, len, name, null, err);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_open_password")]
    static XhwpSheet* OpenPassword(byte* data, nuint len, sbyte* name, sbyte* password, XhwpFonts* fonts, sbyte** err) => Opened(data, len, name, N.S(password), err);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_new_blank")] static XhwpSheet* NewBlank(XhwpFonts* fonts) => (XhwpSheet*)N.Handle(new Sheet());
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_free")] static void Free(XhwpSheet* s) => N.Free(s);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_set_vba_ui")]
    static void SetVbaUi(delegate* unmanaged[Cdecl]<void*, sbyte*, int, sbyte*, int> msgbox, delegate* unmanaged[Cdecl]<void*, sbyte*, sbyte*, sbyte*, sbyte*> inputbox, void* ctx)
    { Sheet.MsgBox = msgbox; Sheet.InputBox = inputbox; Sheet.UiCtx = ctx; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_needs_password")] static byte NeedsPassword(byte* data, nuint len) => N.B(Sheet.IsLocked(N.Span(data, len)));
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_has_password")] static byte HasPassword(XhwpSheet* s) => N.B(S(s).Password != null);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_set_path")] static uint SetPath(XhwpSheet* s, sbyte* path) { S(s).Path = N.S(path); return 1; }
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_set_ui_lang")] static void SetUiLang(sbyte* code) => Sheet.UiLang = N.S(code) ?? "ko";
    /// <summary>
    /// Does nothing and ignores the index. A workbook here is always one sheet, as Open and
    /// xhwp_sheet_info_json show.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_set_sheet")] static void SetSheet(XhwpSheet* s, uint index) { }
    /// <summary>
    /// Does nothing, because the grid is fixed at ColW × RowH and there is no layout to redo.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_relayout")] static void Relayout(XhwpSheet* s) { }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_info_json")]
    static sbyte* Info(XhwpSheet* s)
    {
        var (rows, cols) = S(s).Extent;
        return N.Json(new JsonObject
        {
            ["sheets"] = new JsonArray(new JsonObject { ["name"] = S(s).Name, ["rows"] = rows, ["cols"] = cols }),
            ["active"] = 0, ["path"] = S(s).Path, ["has_password"] = S(s).Password != null, ["objects"] = S(s).Objects.Count,
        });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_view_json")]
    static sbyte* View(XhwpSheet* s) => N.Json(new JsonObject { ["zoom"] = 100, ["top_row"] = 0, ["left_col"] = 0, ["gridlines"] = true, ["lang"] = Sheet.UiLang });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_render")]
    static byte* Render(XhwpSheet* s, uint w, uint h, uint zoom, uint top, uint left, nuint* len) =>
        w == 0 || h == 0 ? null : N.Bytes(S(s).Render((int)w, (int)h, zoom, (int)top, (int)left), len);

    /// <summary>The cell under a point, and the topmost object whose anchored box holds it (-1 when none).</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_hit_json")]
    static sbyte* Hit(XhwpSheet* s, int x, int y)
    {
        int row = Math.Max(0, y / Sheet.RowH), col = Math.Max(0, x / Sheet.ColW);
        int obj = S(s).Objects.FindLastIndex(o => Sheet.At(o["from"]) is var a && Sheet.At(o["to"]) is var b && x >= a.X && x < b.X && y >= a.Y && y < b.Y);
        return N.Json(new JsonObject { ["row"] = row, ["col"] = col, ["ref"] = Sheet.Ref(row, col), ["object"] = obj });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_cell_rect")]
    static byte CellRect(XhwpSheet* s, uint row, uint col, int* o)
    {
        if (row >= 1048576 || col >= 16384) return 0;
        (o[0], o[1], o[2], o[3]) = ((int)col * Sheet.ColW, (int)row * Sheet.RowH, Sheet.ColW, Sheet.RowH);
        return 1;
    }

    /// <summary>No merges: each cell is its own range.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_merge_of")]
    static void MergeOf(XhwpSheet* s, uint row, uint col, uint* o) => (o[0], o[1], o[2], o[3], o[4]) = (0, row, col, row, col);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_cell_info_json")]
    static sbyte* CellInfo(XhwpSheet* s, uint row, uint col)
    {
        var v = S(s).Cells.GetValueOrDefault(((int)row, (int)col));
        return N.Json(new JsonObject
        {
            ["row"] = row, ["col"] = col, ["ref"] = Sheet.Ref((int)row, (int)col), ["value"] = v,
            ["type"] = v == null ? "empty" : Sheet.IsNumber(v) ? "number" : "text",
        });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_extent")]
    static void Extent(XhwpSheet* s, uint* o) => (o[0], o[1]) = ((uint)S(s).Extent.Rows, (uint)S(s).Extent.Cols);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_pos")]
    static double Pos(XhwpSheet* s, uint axis, uint index) => (double)index * (axis == 1 ? Sheet.ColW : Sheet.RowH);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_index_at")]
    static uint IndexAt(XhwpSheet* s, uint axis, double pos) => (uint)Math.Max(0, Math.Floor(pos / (axis == 1 ? Sheet.ColW : Sheet.RowH)));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_bin_data")]
    static byte* BinData(XhwpSheet* s, ushort id, nuint* len) => S(s).Bins.TryGetValue(id, out var b) ? N.Bytes(b, len) : null;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_add_picture")]
    static int AddPicture(XhwpSheet* s, byte* data, nuint len, uint row, uint col)
    {
        var bytes = N.Span(data, len).ToArray();
        bool known = bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) || bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8 }) || bytes.AsSpan().StartsWith("BM"u8);
        if (!known) return -1;
        var sheet = S(s);
        var bin = (ushort)(sheet.Bins.Count + 1);
        sheet.Bins[bin] = bytes;
        return sheet.AddObject("picture", new JsonObject
        {
            ["bin"] = bin, ["from"] = new JsonArray(col, 0, row, 0), ["to"] = new JsonArray(col + 2, 0, row + 5, 0),
        });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_call")]
    static sbyte* Call(XhwpSheet* s, sbyte* json) => N.J(json) is JsonObject r ? N.Json(S(s).Call(r)) : null;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_global_call")]
    static sbyte* GlobalCall(sbyte* json) => N.Json((string?)N.J(json)?["op"] == "ui_lang"
        ? new JsonObject { ["lang"] = Sheet.UiLang } : new JsonObject { ["ok"] = false, ["error"] = "모르는 작업입니다." });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_call_bytes")]
    static byte* CallBytes(XhwpSheet* s, sbyte* json, byte* data, nuint dataLen, nuint* len, sbyte** err)
    {
        var r = N.J(json) as JsonObject;
        switch ((string?)r?["op"])
        {
            case "csv_rows":
                var rows = Csv.Parse(Encoding.UTF8.GetString(N.Span(data, dataLen)).TrimStart('\uFEFF'), ',');
                var o = new JsonObject { ["rows"] = new JsonArray(rows.Select(row => (JsonNode)new JsonArray(row.Select(f => (JsonNode)f).ToArray())).ToArray()) };
                return N.Bytes(Encoding.UTF8.GetBytes(o.ToJsonString()), len);
            case "range_svg" when s != null && r!["r"] is JsonArray a && a.Count == 4:
                return N.Bytes(Encoding.UTF8.GetBytes(S(s).Svg((int)N.Num(a[0]), (int)N.Num(a[1]), (int)N.Num(a[2]), (int)N.Num(a[3]))), len);
        }
        N.Err(err, $"모르는 작업입니다: {(string?)r?["op"]}");
        return null;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_csv")]
    static byte* CsvBytes(XhwpSheet* s, byte delim, byte bom, byte cp949, uint mode, nuint* len)
    {
        var text = S(s).Csv((char)delim);
        var enc = cp949 != 0 ? Encoding.GetEncoding(949) : new UTF8Encoding(false);
        byte[] pre = bom != 0 && cp949 == 0 ? [0xEF, 0xBB, 0xBF] : [];
        return N.Bytes([.. pre, .. enc.GetBytes(text)], len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_xlsx")] static byte* Xlsx(XhwpSheet* s, nuint* len) => N.Bytes(S(s).Xlsx(), len);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_xlsx_locked")]
    static byte* XlsxLocked(XhwpSheet* s, byte* entropy, nuint n, nuint* len) =>
        S(s).Password == null ? N.Bytes(S(s).Xlsx(), len) : N.Bytes(S(s).Locked(N.Span(entropy, n).ToArray()), len);

    /// <summary>A plain PDF of the cells' text, a line per row.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_sheet_pdf")]
    static byte* Pdf(XhwpSheet* s, nuint* len, sbyte** err)
    {
        var (rows, cols) = S(s).Extent;
        var lines = Enumerable.Range(0, rows).Select(r => string.Join("  ", Enumerable.Range(0, cols).Select(c => S(s).Cells.GetValueOrDefault((r, c), ""))));
        return N.Bytes(PdfDoc.OfLines(lines.Chunk(45).DefaultIfEmpty([])).Write(), len);
    }
}
