/*
 * Wraps a native spreadsheet-engine workbook pointer in a SafeHandle and exposes the engine's
 * features. Most methods build a JSON request with an "op" field and send it through Call, or
 * through CallBytesOn when binary data is involved. The engine's UTF-8 reply is parsed, and many
 * methods substitute an empty object or array when the reply is missing or has another shape. A
 * workbook comes from Open or NewBlank, and ReleaseHandle frees it; Open registers the VBA dialog
 * callbacks on its first use. AlignBoxes works purely in managed code, and AnchorAt combines the
 * engine's Pos and IndexAt to turn positions into cell anchors with EMU offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>Excel 워크북 핸들.</summary>
public sealed unsafe partial class CoreSheet : SafeHandle
{
    /// <summary>
    /// MsgBoxThunk calls this with the prompt, button code and title, and returns its int result to
    /// the engine. When it is unset or throws, the engine receives 1.
    /// </summary>
    public static Func<string, int, string, int> VbaMsgBox;
    /// <summary>
    /// InputBoxThunk calls this with prompt, title and default text; a null result reaches the
    /// engine as a null pointer.
    /// </summary>
    public static Func<string, string, string, string> VbaInputBox;
    /// <summary>
    /// Set after Open registers the thunks, so registration happens only on the first Open; it is
    /// static and shared by every workbook.
    /// </summary>
    private static bool _vbaUiSet;

    public const int HU = 75;
    /// <summary>행·열 최대.</summary>
    public const int MaxRows = 1048576;
    public const int MaxCols = 16384;

    /// <summary>EMU와 HWPUNIT의 비.</summary>
    public const int EmuPerHu = 127;
    /// <summary>데이터 표 만들기.</summary>
    public JsonObject MakeDataTable(JsonArray range, string rowInput, string colInput)
        => Call(new JsonObject { ["op"] = "make_data_table", ["r"] = range.DeepClone(), ["row_input"] = rowInput, ["col_input"] = colInput }) as JsonObject ?? new JsonObject();

    /// <summary>
    /// Unlike the neighbouring wrappers, this returns null when the reply is not a JSON object
    /// instead of an empty object.
    /// </summary>
    public JsonObject DataTableAt(int row, int col)
        => Call(new JsonObject { ["op"] = "data_table_at", ["row"] = row, ["col"] = col }) as JsonObject;

    /// <summary>시나리오·해 찾기 모델.</summary>
    public JsonArray Scenarios() => Call(new JsonObject { ["op"] = "scenarios" }) as JsonArray ?? new JsonArray();
    /// <summary>
    /// Like DataTableAt, this can return null when the engine's reply is not an object.
    /// </summary>
    public JsonObject SolverModel() => Call(new JsonObject { ["op"] = "solver_model" }) as JsonObject;
    /// <summary>자료 유효성 검사에 어긋나는 셀.</summary>
    public JsonArray InvalidCells() => Call(new JsonObject { ["op"] = "invalid_cells" }) as JsonArray ?? new JsonArray();

    /// <summary>해 찾기 모델을 푼다.</summary>
    public JsonObject Solve(JsonObject model) => Call(new JsonObject { ["op"] = "solver_solve", ["model"] = model.DeepClone() }) as JsonObject ?? new JsonObject();

    /// <summary>"예측 시트 만들기". 요청 {r:범위, opts:옵션}.</summary>
    public JsonObject Forecast(JsonArray range, JsonObject options)
        => Call(new JsonObject { ["op"] = "forecast_sheet", ["r"] = range.DeepClone(), ["opts"] = options.DeepClone() }) as JsonObject ?? new JsonObject();

    /// <summary>데이터 통합. preview면 결과만 미리 본다.</summary>
    public JsonNode Consolidate(JsonObject request, bool preview = false)
    {
        // The clone keeps the caller's object unchanged when "op" is written. The other wrappers
        // clone their arguments because System.Text.Json will not attach a node that already has a
        // parent.
        JsonObject rq = (JsonObject)request.DeepClone();
        // Preview selects the "consolidated" op, and the raw reply is returned without coercing it
        // to an object.
        rq["op"] = preview ? "consolidated" : "consolidate";
        return Call(rq);
    }

    /// <summary>수식 개체.</summary>
    public JsonObject EquationObject(int index)
        => Call(new JsonObject { ["op"] = "equation_object", ["index"] = index }) as JsonObject;

    /// <summary>수식 개체 추가.</summary>
    public JsonNode AddEquationObject(JsonArray from, JsonArray to, string script, double sizePt = 20)
        => Call(new JsonObject { ["op"] = "add_equation_object", ["from"] = from.DeepClone(), ["to"] = to.DeepClone(), ["script"] = script, ["size_pt"] = sizePt });
    /// <summary>
    /// Without an explicit size the script is set at 20 pt, the same default AddEquationObject
    /// uses.
    /// </summary>
    public JsonNode SetEquationObject(int index, string script, double sizePt = 20)
        => Call(new JsonObject { ["op"] = "set_equation_object", ["index"] = index, ["script"] = script, ["size_pt"] = sizePt });
    public JsonNode DeleteEquationObject(int index)
        => Call(new JsonObject { ["op"] = "delete_equation_object", ["index"] = index });

    /// <summary>시트 암호. 비우면 해제.</summary>
    public JsonObject SetPassword(string password)
        => Call(new JsonObject { ["op"] = "set_password", ["password"] = string.IsNullOrEmpty(password) ? null : password }) as JsonObject ?? new JsonObject();

    /// <summary>시트 배경 그림. PNG/JPG/BMP 바이트 열 — 비우면 뺀다.</summary>
    public JsonObject SetBackground(byte[] picture)
        => Call(new JsonObject { ["op"] = "set_sheet_background", ["hex"] = picture != null && picture.Length > 0 ? Convert.ToHexString(picture) : null }) as JsonObject ?? new JsonObject();

    /// <summary>시트 배경 그림이 있는가.</summary>
    public bool HasBackground
        => (Call(new JsonObject { ["op"] = "sheet_background" }) as JsonObject)?["has"]?.GetValue<bool>() ?? false;

    /// <summary>개체 숨기기.</summary>
    public JsonObject SetObjectHidden(int index, bool hidden)
        => Call(new JsonObject { ["op"] = "set_object_hidden", ["index"] = index, ["hidden"] = hidden }) as JsonObject ?? new JsonObject();
    /// <summary>
    /// The index refers to the same object numbering as SetObjectHidden and the group, ungroup and
    /// delete calls.
    /// </summary>
    public JsonObject SetObjectName(int index, string name)
        => Call(new JsonObject { ["op"] = "set_object_name", ["index"] = index, ["name"] = name }) as JsonObject ?? new JsonObject();

    /// <summary>여러 개체 묶기.</summary>
    public JsonObject GroupShapes(IEnumerable<int> indices)
        => Call(new JsonObject { ["op"] = "group_shapes", ["indices"] = new JsonArray(indices.Select(static i => (JsonNode)i).ToArray()) }) as JsonObject ?? new JsonObject();
    /// <summary>묶음 풀기.</summary>
    public JsonObject UngroupShape(int index)
        => Call(new JsonObject { ["op"] = "ungroup_shape", ["index"] = index }) as JsonObject ?? new JsonObject();
    /// <summary>여러 개체 지우기.</summary>
    public JsonObject DeleteShapes(IEnumerable<int> indices)
        => Call(new JsonObject { ["op"] = "delete_shapes", ["indices"] = new JsonArray(indices.Select(static i => (JsonNode)i).ToArray()) }) as JsonObject ?? new JsonObject();

    /// <summary>여러 개체 한꺼번에 옮기기. boxes = [(인덱스, x0,y0,x1,y1)...].</summary>
    public JsonObject MoveShapes(IEnumerable<(int I, double X0, double Y0, double X1, double Y1)> boxes)
        => Call(new JsonObject { ["op"] = "move_shapes", ["boxes"] = new JsonArray(boxes.Select(static b => (JsonNode)new JsonArray(b.I, b.X0, b.Y0, b.X1, b.Y1)).ToArray()) }) as JsonObject ?? new JsonObject();

    /// <summary>맞춤 — boxes = [(인덱스, left, top, right, bottom)]. how = "left"|"center"|"right"|"top"|"middle"|"bottom"|"hdist"|"vdist".
    /// 기준은 선택한 상자 전체의 경계다. hdist/vdist는 첫·끝 개체를 고정하고 간격을 고르게 나눈다.</summary>
    public static List<(int I, double Left, double Top, double Right, double Bottom)> AlignBoxes(IReadOnlyList<(int I, double Left, double Top, double Right, double Bottom)> boxes, string how)
    {
        // A list is materialised so that the bounds below and the later passes all enumerate the
        // same snapshot.
        List<(int I, double Left, double Top, double Right, double Bottom)> list = boxes.ToList();
        // Aligning needs at least two boxes and distributing needs three, since the first and last
        // stay fixed. Otherwise an empty list comes back, meaning nothing moves.
        if (list.Count < 2 || ((how is "hdist" or "vdist") && list.Count < 3)) return new List<(int, double, double, double, double)>();
        // The reference is the bounding box of the whole selection, not any single box.
        double l = list.Min(static b => b.Left), t = list.Min(static b => b.Top), r = list.Max(static b => b.Right), bottom = list.Max(static b => b.Bottom);
        switch (how)
        {
            // Each edge case only changes the moved coordinate and keeps the size through Shift.
            case "left": return list.Select(b => Shift(b, l, b.Top)).ToList();
            // Example: with l=0 and r=100, a box 20 wide gets left = 50 - 10 = 40, so its centre
            // sits at 50.
            case "center": return list.Select(b => Shift(b, (l + r) / 2 - (b.Right - b.Left) / 2, b.Top)).ToList();
            case "right": return list.Select(b => Shift(b, r - (b.Right - b.Left), b.Top)).ToList();
            case "top": return list.Select(b => Shift(b, b.Left, t)).ToList();
            case "middle": return list.Select(b => Shift(b, b.Left, (t + bottom) / 2 - (b.Bottom - b.Top) / 2)).ToList();
            case "bottom": return list.Select(b => Shift(b, b.Left, bottom - (b.Bottom - b.Top))).ToList();
        }
        // Any other value of how falls through to an empty result.
        if (how != "hdist" && how != "vdist") return new List<(int, double, double, double, double)>();
        bool h = how == "hdist";
        // Boxes are sorted by their leading edge, so the leftmost (or topmost) is placed first at
        // the selection's start.
        List<(int I, double Left, double Top, double Right, double Bottom)> ordered = list.OrderBy(b => h ? b.Left : b.Top).ToList();
        double used = ordered.Sum(b => h ? b.Right - b.Left : b.Bottom - b.Top);
        // Example: widths 10, 20 and 10 inside l=0 and r=100 use 40, so the gap is (100-40)/2 =
        // 30. The boxes land at 0, 40 and 90, and the last one ends at 100. Overlapping boxes can
        // produce a negative gap.
        double gap = ((h ? r - l : bottom - t) - used) / (ordered.Count - 1);
        double pos = h ? l : t;
        List<(int I, double Left, double Top, double Right, double Bottom)> output = new();
        foreach ((int I, double Left, double Top, double Right, double Bottom) b in ordered)
        {
            // The output follows the sorted order rather than the input order; callers match
            // results to shapes through the carried index I.
            output.Add(h ? Shift(b, pos, b.Top) : Shift(b, b.Left, pos));
            pos += (h ? b.Right - b.Left : b.Bottom - b.Top) + gap;
        }
        return output;
    }
    /// <summary>
    /// The box's top-left corner moves to (x, y) while its width and height stay the same.
    /// </summary>
    static (int, double, double, double, double) Shift((int I, double Left, double Top, double Right, double Bottom) b, double x, double y) => (b.I, x, y, x + b.Right - b.Left, y + b.Bottom - b.Top);

    /// <summary>활성 Office 테마.</summary>
    public JsonObject ThemeInfo() => Call(new JsonObject { ["op"] = "theme_info" }) as JsonObject ?? new JsonObject();

    /// <summary>셀 글자의 윗주(소리값).</summary>
    public string Phonetic(int row, int col)
        => Call(new JsonObject { ["op"] = "phonetic", ["row"] = row, ["col"] = col })?.GetValue<string>() ?? "";

    /// <summary>
    /// Same as GlobalCallBytes, but aimed at this workbook's pointer.
    /// </summary>
    public (byte[] Bytes, JsonNode Json, string Svg) CallBytes(JsonObject request, ReadOnlySpan<byte> data, bool bytesAnswer)
        => CallBytesOn(Ptr, request, data, bytesAnswer);

    /// <summary>워크북 없이 치는 전역 호출.</summary>
    public static JsonNode GlobalCall(JsonObject request)
    {
        // The request bytes stay pinned only during the native call. A null reply string gives a
        // null result rather than an exception.
        fixed (byte* q = CoreConvert.Utf8(request.ToJsonString()))
            return CoreConvert.Take(Xhwp.xhwp_sheet_global_call((sbyte*)q)) is { } s ? JsonNode.Parse(s) : null;
    }

    /// <summary>워크북 없이 치는 바이트 호출.</summary>
    public static (byte[] Bytes, JsonNode Json, string Svg) GlobalCallBytes(JsonObject request, ReadOnlySpan<byte> data, bool bytesAnswer)
        => CallBytesOn(null, request, data, bytesAnswer);

    /// <summary>
    /// 바이트 호출. bytesAnswer면 답의 바이트를, 아니면 답을 JSON으로(<c>&lt;svg</c>로 시작하면 SVG 글로) 읽는다.
    /// 답이 없으면 엔진의 오류를 <c>{ok:false, error}</c>로 돌린다. s가 null이면 전역 호출이다.
    /// </summary>
    static (byte[] Bytes, JsonNode Json, string Svg) CallBytesOn(XhwpSheet* s, JsonObject request, ReadOnlySpan<byte> data, bool bytesAnswer)
    {
        // n receives the reply length and err an optional engine error pointer. Both are filled by
        // the native call before they are read.
        nuint n;
        sbyte* err = null;
        byte[] output;
        fixed (byte* q = CoreConvert.Utf8(request.ToJsonString()), d = data)
            output = CoreView.TakeBytes(Xhwp.xhwp_sheet_call_bytes(s, (sbyte*)q, d, (nuint)data.Length, &n, &err), n);
        // The error object is only ever returned for a byte answer or when the text reply is
        // empty.
        var failed = err is null ? null : new JsonObject { ["ok"] = false, ["error"] = CoreView.Error(err) };
        if (bytesAnswer) return (output, failed, "");
        // Text replies are decoded as UTF-8 and then classified as SVG or JSON.
        var text = Encoding.UTF8.GetString(output);
        // A reply starting with "<svg" after leading whitespace is returned as SVG text, with
        // empty bytes and null JSON.
        if (text.TrimStart().StartsWith("<svg", StringComparison.Ordinal)) return ([], null, text);
        // An empty reply yields the error object, which is itself null when the engine reported no
        // error.
        return ([], text.Length > 0 ? JsonNode.Parse(text) : failed, "");
    }


    /// <summary>
    /// Null native strings become "" so the user callbacks never receive null arguments.
    /// </summary>
    static string Str(sbyte* p) => p is null ? "" : Marshal.PtrToStringUTF8((nint)p) ?? "";

    /// <summary>
    /// UnmanagedCallersOnly with Cdecl lets Open pass this method's address to the engine as a
    /// function pointer. Exceptions must not cross back into native code, which is why both thunks
    /// catch everything.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static int MsgBoxThunk(void* ctx, sbyte* prompt, int buttons, sbyte* title)
    {
        try { return VbaMsgBox?.Invoke(Str(prompt), buttons, Str(title)) ?? 1; }
        catch { return 1; }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static sbyte* InputBoxThunk(void* ctx, sbyte* prompt, sbyte* title, sbyte* def)
    {
        try
        {
            string a = VbaInputBox?.Invoke(Str(prompt), Str(title), Str(def));
            if (a is null) return null;
            byte[] b = Encoding.UTF8.GetBytes(a);
            // The answer goes to the engine as a NUL-terminated UTF-8 buffer from NativeMemory.
            // This code does not free it.
            byte* o = (byte*)NativeMemory.Alloc((nuint)b.Length + 1);
            b.AsSpan().CopyTo(new Span<byte>(o, b.Length));
            o[b.Length] = 0;
            return (sbyte*)o;
        }
        catch { return null; }
    }

    /// <summary>
    /// Holding the fonts object keeps the fonts handle passed to the engine referenced for as long
    /// as the workbook lives.
    /// </summary>
    public CoreFonts Fonts { get; }
    public IReadOnlyList<int> GroupSheets => Array.Empty<int>();
    public ulong Edits => 0;

    /// <summary>
    /// The base starts with a zero handle and ownsHandle true. SetHandle then stores the pointer,
    /// so ReleaseHandle runs on dispose or finalisation.
    /// </summary>
    CoreSheet(XhwpSheet* s, CoreFonts fonts) : base(IntPtr.Zero, true)
    {
        Fonts = fonts;
        SetHandle((nint)s);
    }

    /// <summary>
    /// A zero pointer counts as invalid, so ReleaseHandle is not called for it.
    /// </summary>
    public override bool IsInvalid => handle == IntPtr.Zero;
    XhwpSheet* Ptr => (XhwpSheet*)handle;

    protected override bool ReleaseHandle()
    {
        Xhwp.xhwp_sheet_free((XhwpSheet*)handle);
        return true;
    }

    /// <summary>
    /// This checks the raw file bytes without opening a workbook, so callers can ask for a password
    /// before calling Open.
    /// </summary>
    public static bool NeedsPassword(ReadOnlySpan<byte> bytes)
    {
        fixed (byte* p = bytes)
            return Xhwp.xhwp_sheet_needs_password(p, (nuint)bytes.Length) != 0;
    }

    public bool HasPassword => Xhwp.xhwp_sheet_has_password(Ptr) != 0;

    /// <summary>열었던 실제 파일 경로.</summary>
    public uint SetPath(string path)
    {
        // A null path is passed as a null pointer rather than as an empty string.
        if (path is null) return Xhwp.xhwp_sheet_set_path(Ptr, null);
        fixed (byte* p = CoreConvert.Utf8(path)) return Xhwp.xhwp_sheet_set_path(Ptr, (sbyte*)p);
    }

    /// <summary>데스크톱 화면 언어.</summary>
    public static void SetUiLang(string code)
    {
        fixed (byte* p = CoreConvert.Utf8(code)) Xhwp.xhwp_sheet_set_ui_lang((sbyte*)p);
    }

    /// <summary>워크북을 연다 — 처음 한 번 VBA 대화 상자 썽크를 엔진에 건다. 열지 못하면 InvalidDataException.</summary>
    public static CoreSheet Open(ReadOnlySpan<byte> bytes, string name, CoreFonts fonts, string password = null)
    {
        // The thunk registration happens only once and is not tied to any particular workbook.
        if (!_vbaUiSet)
        {
            Xhwp.xhwp_sheet_set_vba_ui(&MsgBoxThunk, &InputBoxThunk, null);
            _vbaUiSet = true;
        }
        sbyte* err = null;
        XhwpSheet* s;
        // When password is null the pw pointer is null as well, and the password-free open entry
        // point is used.
        fixed (byte* b = bytes, n = CoreConvert.Utf8(name), pw = password is null ? null : CoreConvert.Utf8(password))
            s = password is null
                ? Xhwp.xhwp_sheet_open(b, (nuint)bytes.Length, (sbyte*)n, fonts.Ptr, &err)
                : Xhwp.xhwp_sheet_open_password(b, (nuint)bytes.Length, (sbyte*)n, (sbyte*)pw, fonts.Ptr, &err);
        // The engine's error text becomes the exception message.
        if (s is null) throw new InvalidDataException(CoreView.Error(err));
        return new CoreSheet(s, fonts);
    }

    public static CoreSheet NewBlank(CoreFonts fonts)
    {
        XhwpSheet* s = Xhwp.xhwp_sheet_new_blank(fonts.Ptr);
        if (s is null) throw new InvalidOperationException("new workbook");
        return new CoreSheet(s, fonts);
    }

    /// <summary>
    /// A null, unparsable-to-object or non-object reply becomes an empty object, so Info, View, Hit
    /// and CellInfo never return null.
    /// </summary>
    static JsonObject Obj(string json) => (json is null ? null : JsonNode.Parse(json) as JsonObject) ?? new JsonObject();

    public JsonObject Info() => Obj(CoreConvert.Take(Xhwp.xhwp_sheet_info_json(Ptr)));

    public void SetSheet(uint index) => Xhwp.xhwp_sheet_set_sheet(Ptr, index);

    public void Relayout() => Xhwp.xhwp_sheet_relayout(Ptr);

    public JsonObject View() => Obj(CoreConvert.Take(Xhwp.xhwp_sheet_view_json(Ptr)));

    public byte[] Render(uint width, uint height, uint zoom, uint topRow, uint leftCol)
    {
        nuint n;
        return CoreView.TakeBytes(Xhwp.xhwp_sheet_render(Ptr, width, height, zoom, topRow, leftCol, &n), n);
    }

    public JsonObject Hit(int x, int y) => Obj(CoreConvert.Take(Xhwp.xhwp_sheet_hit_json(Ptr, x, y)));

    public (int X, int Y, int W, int H)? CellRect(uint row, uint col)
    {
        int* o = stackalloc int[4];
        // A zero return means the engine did not fill the rectangle, so the result is null rather
        // than four stale stack values.
        return Xhwp.xhwp_sheet_cell_rect(Ptr, row, col, o) == 0 ? null : (o[0], o[1], o[2], o[3]);
    }

    public (uint Sheet, uint Top, uint Left, uint Bottom, uint Right) MergeOf(uint row, uint col)
    {
        uint* o = stackalloc uint[5];
        // The return value is ignored here, so all five values are read whatever the call reports.
        Xhwp.xhwp_sheet_merge_of(Ptr, row, col, o);
        return (o[0], o[1], o[2], o[3], o[4]);
    }

    public JsonObject CellInfo(uint row, uint col) => Obj(CoreConvert.Take(Xhwp.xhwp_sheet_cell_info_json(Ptr, row, col)));

    public (uint Rows, uint Cols) Extent()
    {
        uint* o = stackalloc uint[2];
        // The engine writes the row count and then the column count into the two slots.
        Xhwp.xhwp_sheet_extent(Ptr, o);
        return (o[0], o[1]);
    }

    /// <summary>열·행 i의 가장자리 위치.</summary>
    public double Pos(uint axis, uint index) => Xhwp.xhwp_sheet_pos(Ptr, axis, index);
    /// <summary>위치가 속한 열·행.</summary>
    public uint IndexAt(uint axis, double pos) => Xhwp.xhwp_sheet_index_at(Ptr, axis, pos);

    /// <summary>워크북이 품은 바이너리 데이터를 원본 바이트 그대로 돌려준다, 없으면 null.</summary>
    public byte[] BinData(ushort id)
    {
        nuint n;
        byte* p = Xhwp.xhwp_sheet_bin_data(Ptr, id, &n);
        // A null pointer from the engine means the id has no data, so the result is null instead
        // of an empty array.
        return p is null ? null : CoreView.TakeBytes(p, n);
    }

    /// <summary>PDF로 저장. 실패하면 InvalidDataException.</summary>
    public byte[] Pdf()
    {
        nuint n;
        sbyte* err = null;
        byte* p = Xhwp.xhwp_sheet_pdf(Ptr, &n, &err);
        if (p is null)
            throw new InvalidDataException(CoreView.Error(err));
        return CoreView.TakeBytes(p, n);
    }

    /// <summary>그림 추가. data＝JPG/PNG/BMP.</summary>
    public int AddPicture(byte[] data, uint row, uint col)
    {
        fixed (byte* p = data) return Xhwp.xhwp_sheet_add_picture(Ptr, p, (nuint)data.Length, row, col);
    }

    /// <summary>
    /// Any reply that is not a JSON number, including null, yields NaN.
    /// </summary>
    public double Number(JsonObject request) => Call(request) is JsonValue v && v.TryGetValue<double>(out double r) ? r : double.NaN;

    public byte[] Xlsx()
    {
        nuint n;
        // A password-protected workbook is exported through the locked entry point with a fresh
        // 64-byte key from RandomNumberGenerator on each call. That output skips
        // XlsxNamespaces.Complete, which only the plain export passes through.
        if (HasPassword)
        {
            byte[] key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(64);
            fixed (byte* p = key) return CoreView.TakeBytes(Xhwp.xhwp_sheet_xlsx_locked(Ptr, p, (nuint)key.Length, &n), n);
        }
        return XlsxNamespaces.Complete(CoreView.TakeBytes(Xhwp.xhwp_sheet_xlsx(Ptr, &n), n));
    }

    public byte[] Csv(byte delim, bool bom, bool cp949, bool asOpened = false)
    {
        nuint n;
        // The booleans travel to the engine as 0 or 1.
        return CoreView.TakeBytes(Xhwp.xhwp_sheet_csv(Ptr, delim, (byte)(bom ? 1u : 0u), (byte)(cp949 ? 1u : 0u), asOpened ? 1u : 0u, &n), n);
    }

    public JsonNode Call(JsonObject request)
    {
        // The request is serialised to UTF-8 and pinned for the call, and a null reply becomes a
        // null node.
        fixed (byte* p = CoreConvert.Utf8(request.ToJsonString()))
            return CoreConvert.Take(Xhwp.xhwp_sheet_call(Ptr, (sbyte*)p)) is { } s ? JsonNode.Parse(s) : null;
    }

    /// <summary>좌표 (x,y) — 앵커(열, 열 오프셋 EMU, 행, 행 오프셋 EMU).</summary>
    public JsonArray AnchorAt(double x, double y)
    {
        // Negative coordinates are clamped to 0 first, so the anchor never lies before the first
        // row or column.
        x = Math.Max(0, x); y = Math.Max(0, y);
        // Axis 1 is used for columns and axis 0 for rows, as in Pos below.
        uint col = IndexAt(1, x), row = IndexAt(0, y);
        // Example: x=130 in a column whose left edge is at 100 gives an offset of 30 HU, which is
        // 30 × 127 = 3810 EMU.
        return new JsonArray { col, (long)Math.Round((x - Pos(1, col)) * EmuPerHu), row, (long)Math.Round((y - Pos(0, row)) * EmuPerHu) };
    }

    /// <summary>
    /// The corners are normalised with Min and Max, so a drag in any direction gives a "from"
    /// anchor at the top-left and a "to" anchor at the bottom-right.
    /// </summary>
    public JsonNode MoveShape(int index, double x0, double y0, double x1, double y1) =>
        Call(new JsonObject
        {
            ["op"] = "move_shape",
            ["index"] = index,
            ["from"] = AnchorAt(Math.Min(x0, x1), Math.Min(y0, y1)),
            ["to"] = AnchorAt(Math.Max(x0, x1), Math.Max(y0, y1))
        });

    /// <summary>쪽 금자.</summary>
    public SheetPageRuler LayoutRuler(int row, int col) =>
        SheetPageRuler.Parse(Call(new JsonObject
        {
            ["op"] = "layout_ruler",
            ["include"] = new JsonArray(row, col),
            ["row"] = row,
            ["col"] = col
        }));

}
