#nullable disable

using System;
using System.Runtime.InteropServices;

namespace XHwp.Core.Native;

/// <summary>
/// Because the class is static and unsafe, it cannot be instantiated, and every member may use
/// pointer types without its own unsafe modifier; callers still need an unsafe context and a
/// project built with AllowUnsafeBlocks. The library name has no extension, so the runtime tries
/// the platform's usual file names for it. It loads the library at the first call to any import and
/// throws DllNotFoundException there if none is found, or EntryPointNotFoundException if a function
/// name is absent from the loaded library.
/// </summary>
public static unsafe class Xhwp
{

	/// <summary>
	/// Fourteen contiguous selectors, 0 through 13. They are int constants while the native
	/// selector parameters below are uint. A non-negative constant expression converts implicitly,
	/// so XHWP_MOVE_DOC_END can be passed as is, but an int variable holding one needs an explicit
	/// (uint) cast.
	/// </summary>
	public const int XHWP_MOVE_LEFT = 0;
	public const int XHWP_MOVE_RIGHT = 1;
	public const int XHWP_MOVE_WORD_LEFT = 2;
	public const int XHWP_MOVE_WORD_RIGHT = 3;
	public const int XHWP_MOVE_UP = 4;
	public const int XHWP_MOVE_DOWN = 5;
	public const int XHWP_MOVE_LINE_START = 6;
	public const int XHWP_MOVE_LINE_END = 7;
	public const int XHWP_MOVE_PARA_START = 8;
	public const int XHWP_MOVE_PARA_END = 9;
	public const int XHWP_MOVE_PAGE_UP = 10;
	public const int XHWP_MOVE_PAGE_DOWN = 11;
	public const int XHWP_MOVE_DOC_START = 12;
	public const int XHWP_MOVE_DOC_END = 13;
	/// <summary>
	/// Three values, 0 to 2. Each group of constants restarts at zero, so a bare number cannot show
	/// which group it came from, and calling code should pass the named constant.
	/// </summary>
	public const int XHWP_BOUNDS_WORD = 0;
	public const int XHWP_BOUNDS_PARAGRAPH = 1;
	public const int XHWP_BOUNDS_LINE = 2;
	/// <summary>
	/// Zero goes to NONE, leaving 1 through 10 for real kinds; a uint that was never written, or
	/// default(uint), compares equal to XHWP_NODE_NONE rather than to a valid kind.
	/// </summary>
	public const int XHWP_NODE_NONE = 0;
	public const int XHWP_NODE_SECTION = 1;
	public const int XHWP_NODE_MASTER_PAGE = 2;
	public const int XHWP_NODE_PARAGRAPH = 3;
	public const int XHWP_NODE_TABLE = 4;
	public const int XHWP_NODE_ROW = 5;
	public const int XHWP_NODE_CELL = 6;
	public const int XHWP_NODE_OBJECT = 7;
	public const int XHWP_NODE_NOTE = 8;
	public const int XHWP_NODE_HEADER_FOOTER = 9;
	public const int XHWP_NODE_FIELD = 10;
	/// <summary>
	/// Values 0 to 2, the same numbers as the BOUNDS group, so passing a constant from the wrong
	/// group compiles without complaint.
	/// </summary>
	public const int XHWP_BREAK_PAGE = 0;
	public const int XHWP_BREAK_COLUMN = 1;
	public const int XHWP_BREAK_SECTION = 2;
	/// <summary>
	/// Unlike the groups above, these four are distinct powers of two and work as bit flags: OR
	/// them to build a set and test with &amp;. For example 1 | 2 | 4 gives 7, and 7 &amp;
	/// XHWP_CMD_DIALOG is 0, so that set lacks the dialog bit. Any combination falls in the range 0
	/// to 15.
	/// </summary>
	public const int XHWP_CMD_IMPLEMENTED = 1;
	public const int XHWP_CMD_ENABLED = 2;
	public const int XHWP_CMD_CHECKED = 4;
	public const int XHWP_CMD_DIALOG = 8;

	/// <summary>
	/// Returns a raw sbyte* with no length and no string marshalling. Reading it as text means
	/// walking to a terminator, for example with Marshal.PtrToStringUTF8((nint)p), which returns
	/// null for a null pointer. The runtime never frees pointers returned this way on its own.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_version();

	/// <summary>
	/// Takes no handle, so what it reports cannot be tied by its arguments to any one font set,
	/// document or editor.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_last_panic();

	/// <summary>
	/// The result is a byte rather than a bool. A bool return would be marshalled as a four-byte
	/// Win32 BOOL, which is not blittable and is wider than the one-byte result declared here.
	/// Callers compare with 0, and the same holds for every byte-returning import below.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_debug_panic(sbyte* msg);

	/// <summary>
	/// Creates the font set that later calls take as XhwpFonts*. Only a pointer crosses the
	/// boundary, so whatever it points at is neither tracked nor moved by the garbage collector.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpFonts* xhwp_fonts_new();

	/// <summary>
	/// The handle is passed by value, so the caller's variable still holds the old address after
	/// this returns; clearing it on the managed side keeps later code from passing it again.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_fonts_free(XhwpFonts* f);

	/// <summary>
	/// data is a raw pointer with an explicit length, so a managed array must stay pinned for the
	/// whole call, for instance inside a fixed block; the collector could move an unpinned array
	/// mid-call. len is a nuint, as wide as a native pointer.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_fonts_add_data(XhwpFonts* f, byte* data, nuint len);

	/// <summary>
	/// Only a pointer is passed for the path, with no length, so the end of the text has to be
	/// marked inside the buffer itself.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_fonts_add_file(XhwpFonts* f, sbyte* utf8_path);

	/// <summary>
	/// Returns nothing, so a caller cannot learn from this signature whether the data was accepted;
	/// the same goes for xhwp_fonts_load_fontinfo below.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_fonts_load_fontmap(XhwpFonts* f, byte* data, nuint len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_fonts_load_fontinfo(XhwpFonts* f, byte* data, nuint len);

	/// <summary>
	/// Unlike the two loaders above, this one reports back a uint, and it takes a single text
	/// pointer rather than a byte buffer with a length.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_fonts_load_compat_map(XhwpFonts* f, sbyte* tsv_utf8);

	/// <summary>
	/// lang is an unsigned 32-bit code. The result is another raw text pointer, with the same
	/// reading concerns as the other sbyte* results.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_fonts_resolve_family(XhwpFonts* f, sbyte* name_utf8, uint lang);

	/// <summary>
	/// Data comes back through three channels: the byte* result plus the ttc_index and len values
	/// written through the caller's pointers. Pass the address of a local for each, such as
	/// &amp;index and &amp;len, and read them only after the call.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_fonts_face_data(XhwpFonts* f, uint face, uint* ttc_index, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_fonts_office_text(XhwpFonts* f, uint face, float px, float* @out, uint cap);

	/// <summary>
	/// gid is a ushort, which limits glyph ids to 0 through 65535; out and cap follow the same
	/// caller-owned buffer rule as xhwp_fonts_office_text.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_fonts_glyph_outline(XhwpFonts* f, uint face, ushort gid, float* @out, uint cap);

	/// <summary>
	/// error_out points at the caller's own sbyte* variable, and the native side can store a text
	/// pointer there. Initialising that local to null first means a call that stores nothing leaves
	/// null behind, which is easy to test. This shape repeats in every import with an sbyte** err
	/// or error_out parameter.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpDoc* xhwp_doc_open(byte* data, nuint len, sbyte** error_out);

	/// <summary>
	/// Needs no input bytes, in contrast to xhwp_doc_open, and has no error out-parameter.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpDoc* xhwp_doc_new();

	/// <summary>
	/// Returns a byte buffer with its length in *len and takes no handle at all.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_blank_hwpx(nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_doc_free(XhwpDoc* d);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_doc_section_count(XhwpDoc* d);

	/// <summary>
	/// Takes both a document and a font set, so both must exist before a layout is built. The
	/// returned XhwpLayout* is its own handle, with xhwp_layout_free below, separate from the
	/// document's.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpLayout* xhwp_layout(XhwpDoc* d, XhwpFonts* f);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_layout_free(XhwpLayout* l);

	/// <summary>
	/// all is a byte used as a flag, so pass 0 or 1. catalog_json is a text pointer, so JSON built
	/// as a C# string must first be encoded into a byte buffer that stays valid for the call.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_doc_font_status_json(XhwpDoc* d, XhwpFonts* f, sbyte* catalog_json, byte all);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_layout_page_count(XhwpLayout* l);

	/// <summary>
	/// Reports the size through two int pointers and a byte result; width and height are signed
	/// 32-bit values, while page is an unsigned index.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_layout_page_size(XhwpLayout* l, uint page, int* width, int* height);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_layout_font_face(XhwpLayout* l, uint font_index);

	/// <summary>
	/// Pairs a byte* result with its length in *len, the same pair xhwp_bytes_free takes at the end
	/// of the class.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_layout_bytes(XhwpLayout* l, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_layout_json(XhwpLayout* l);

	/// <summary>
	/// Opens directly into an editor from bytes plus a font set, without going through an XhwpDoc.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpEditor* xhwp_editor_open(byte* data, nuint len, XhwpFonts* f, sbyte** error_out);

	/// <summary>
	/// Has two sbyte** outputs, info_json and error_out, so the caller keeps two pointer locals and
	/// passes the address of each; first_pages is a plain uint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpEditor* xhwp_word_open(byte* data, nuint len, sbyte* name, sbyte* options_json, XhwpFonts* f, uint first_pages, sbyte** info_json, sbyte** error_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_word_outline_json(XhwpEditor* e);

	/// <summary>
	/// Takes four uint values beside the bytes and fonts. None has a default, so every call must
	/// supply all four.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpEditor* xhwp_editor_open_with(byte* data, nuint len, XhwpFonts* f, uint window_first, uint window_last, uint step_pages, uint first_pages, sbyte** error_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_font_status_json(XhwpEditor* e, XhwpFonts* f, sbyte* catalog_json, byte all);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_free(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_page_count(XhwpEditor* e);

	/// <summary>
	/// Both display imports return a byte buffer sized through *len rather than text, so the length
	/// written there is the only way to know how many bytes to read.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_display(XhwpEditor* e, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_print_display(XhwpEditor* e, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_last_relayout(XhwpEditor* e);

	/// <summary>
	/// XhwpPos is handed over by address, so the caller keeps the struct in its own memory,
	/// typically as a stack local passed as &amp;pos. A local's address needs no pinning, while a
	/// field of a managed object does.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_text(XhwpEditor* e, XhwpPos* para);

	/// <summary>
	/// at and caret_out are separate pointers, so the starting position stays in one struct and the
	/// position written back lands in another, and the two can be compared after the call.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_insert(XhwpEditor* e, XhwpPos* at, sbyte* utf8, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_delete(XhwpEditor* e, XhwpPos* a, XhwpPos* b, XhwpPos* caret_out);

	/// <summary>
	/// forward is a byte flag, 0 or 1, instead of a bool, which keeps the call blittable.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_delete_char(XhwpEditor* e, XhwpPos* at, byte forward, XhwpPos* caret_out);

	/// <summary>
	/// Takes a range a..b plus replacement text in one call rather than as a separate delete and
	/// insert.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_replace(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* utf8, XhwpPos* caret_out);

	/// <summary>
	/// Undo and redo take only the editor and a caret out-parameter; no position goes in.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_undo(XhwpEditor* e, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_undo_label(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_redo(XhwpEditor* e, XhwpPos* caret_out);

	/// <summary>
	/// which is unsigned and value is a signed int, so negative values can be passed; char_format
	/// and para_format share this exact shape.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_char_format(XhwpEditor* e, XhwpPos* a, XhwpPos* b, uint which, int value);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_para_format(XhwpEditor* e, XhwpPos* a, XhwpPos* b, uint which, int value);

	/// <summary>
	/// ctrl and row are ushort, so a row index above 65535 cannot be expressed; op is a uint
	/// selector.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_table_row(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort row, uint op);

	/// <summary>
	/// x and y are signed ints, so points above or to the left of a page's origin can be passed;
	/// page is unsigned.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_hit(XhwpEditor* e, uint page, int x, int y, XhwpPos* pos_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_objects_json(XhwpEditor* e, uint page);

	/// <summary>
	/// Writes a position and a ushort control index through two pointers. Those outputs have the
	/// types that the para and ctrl parameters of xhwp_editor_online_video_json,
	/// xhwp_editor_object_geometry and xhwp_editor_delete_control take.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_object_at(XhwpEditor* e, uint page, int x, int y, XhwpPos* para_out, ushort* ctrl_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_edit_target(XhwpEditor* e, uint target, uint sec, uint index);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_view_flags(XhwpEditor* e, uint flags);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_print_skip(XhwpEditor* e, uint mask);

	/// <summary>
	/// Sets a page count and returns nothing. xhwp_editor_continue_layout and its millisecond
	/// variant below take their own amount per call and report back a byte.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_layout_budget(XhwpEditor* e, uint pages);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_continue_layout(XhwpEditor* e, uint pages);

	/// <summary>
	/// The amount is given as a double number of milliseconds, so fractional values such as 2.5 can
	/// be expressed.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_continue_layout_ms(XhwpEditor* e, double ms);

	/// <summary>
	/// Returns a signed long, while page counts and indices elsewhere in the editor are uint, so
	/// this result has room for negative values that no uint page index can hold.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern long xhwp_editor_stale_from(XhwpEditor* e);

	/// <summary>
	/// Three signed ints; nothing in the signature stops a negative width, min_font or margin from
	/// being passed.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_reflow(XhwpEditor* e, int width, int min_font, int margin);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_outline_view(XhwpEditor* e, sbyte* json, int width);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_outline_rows(XhwpEditor* e);

	/// <summary>
	/// Reads from one position struct and writes a rectangle through rect_out; both point into
	/// caller memory.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_caret(XhwpEditor* e, XhwpPos* pos, XhwpRect* rect_out);

	/// <summary>
	/// Fills a caller-owned XhwpRect array of capacity cap and returns a nuint. cap is the only
	/// size the native side sees, so an array of 8 rects goes with a cap of 8, never more.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_selection(XhwpEditor* e, XhwpPos* a, XhwpPos* b, XhwpRect* @out, nuint cap);

	/// <summary>
	/// Composition spans three imports: set takes a position and text, commit takes text and writes
	/// a caret, and cancel takes only the editor. Nothing is returned that would carry the
	/// composition from one call to the next, so the editor handle is the only link between them.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_composition(XhwpEditor* e, XhwpPos* at, sbyte* utf8);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_commit_composition(XhwpEditor* e, sbyte* utf8, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_cancel_composition(XhwpEditor* e);

	/// <summary>
	/// generation is a 64-bit ulong; compare successive values for equality rather than assuming
	/// any particular step between them.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern ulong xhwp_editor_generation(XhwpEditor* e);

	/// <summary>
	/// Fills a caller-owned uint array of capacity cap and returns a nuint. The elements have the
	/// same type as the page parameter of xhwp_editor_page_display.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_changed_pages(XhwpEditor* e, uint* @out, nuint cap);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_page_display(XhwpEditor* e, uint page, nuint* len);

	/// <summary>
	/// Three out pointers, two signed ints and one uint, all written into caller locals.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_page_paper(XhwpEditor* e, uint page, int* width, int* height, uint* number);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_section_count(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_track_change_count(XhwpEditor* e);

	/// <summary>
	/// These three getters take only the editor and return text pointers.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_styles_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_summary_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_face_names_json(XhwpEditor* e);

	/// <summary>
	/// Produces an XhwpCaret from a page point. The XhwpCaret* parameters of caret_rect,
	/// caret_info, move and bounds below take the same struct type, so a caret from here can feed
	/// them.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_hit_caret(XhwpEditor* e, uint page, int x, int y, XhwpCaret* @out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_caret_rect(XhwpEditor* e, XhwpCaret* c, XhwpRect* @out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_caret_info(XhwpEditor* e, XhwpCaret* c, XhwpCaretInfo* @out);

	/// <summary>
	/// c is passed by address rather than by value, so the native side can both read and overwrite
	/// the caller's caret; how is a uint selector.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_move(XhwpEditor* e, XhwpCaret* c, uint how);

	/// <summary>
	/// kind is a uint, and the result comes back as a pair of positions through a_out and b_out.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_bounds(XhwpEditor* e, XhwpCaret* c, uint kind, XhwpPos* a_out, XhwpPos* b_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_table_col(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort col, uint op);

	/// <summary>
	/// Four ushort values r0, c0, r1 and c1 follow the table position and control index.
	/// xhwp_editor_cell_rects, xhwp_editor_cells_patch_json and xhwp_editor_cells_equalize take the
	/// same group in the same order.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_table_merge(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort r0, ushort c0, ushort r1, ushort c1);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_table_unmerge(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort row, ushort col);

	/// <summary>
	/// cell is a single ushort index here, unlike the row and column pairs taken by merge and
	/// unmerge.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_table_cell_text(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort cell, sbyte* utf8);

	/// <summary>
	/// Carries a byte buffer with its length, an extension string, signed int w and h, a byte flag
	/// and a caret out-parameter; the buffer must stay pinned for the call.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_insert_picture(XhwpEditor* e, XhwpPos* at, byte* data, nuint len, sbyte* ext, int w, int h, byte inline_, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_insert_control_json(XhwpEditor* e, XhwpPos* at, sbyte* json, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_insert_online_video(XhwpEditor* e, XhwpPos* at, byte* poster_png, nuint len, int w, int h, sbyte* video_json, sbyte* title, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_online_video_json(XhwpEditor* e, XhwpPos* para, ushort ctrl);

	/// <summary>
	/// The signature offers no way to leave a value out, so every call supplies all four geometry
	/// ints alongside the uint mask.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_object_geometry(XhwpEditor* e, XhwpPos* para, ushort ctrl, uint mask, int horz_offset, int vert_offset, int w, int h);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_control_patch_json(XhwpEditor* e, XhwpPos* para, ushort ctrl, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_delete_control(XhwpEditor* e, XhwpPos* para, ushort ctrl, XhwpPos* caret_out);

	/// <summary>
	/// The three *_patch_json imports differ only in their scope argument: a position range for
	/// character and paragraph, and a uint section index for sections.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_char_patch_json(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_para_patch_json(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_section_patch_json(XhwpEditor* e, uint sec, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_model_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_bin_data(XhwpEditor* e, ushort id, nuint* len);

	/// <summary>
	/// Binary data is keyed by a ushort id. add_bin_data writes one through id_out, and
	/// xhwp_editor_bin_data, set_bin_data and set_bin_link take an id of that type as input.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_add_bin_data(XhwpEditor* e, byte* data, nuint len, sbyte* ext, ushort* id_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_bin_data(XhwpEditor* e, ushort id, byte* data, nuint len, sbyte* ext);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_bin_link(XhwpEditor* e, ushort id, sbyte* link_abs, sbyte* link_rel);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_bin_list_json(XhwpEditor* e);

	/// <summary>
	/// Returns bytes and can also hand back an error text pointer.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_word_field_preview(XhwpEditor* e, nuint* len, sbyte** error_out);

	/// <summary>
	/// format is an unsigned selector; the result comes with its length in *len and a possible
	/// error pointer in *error_out.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_save(XhwpEditor* e, uint format, nuint* len, sbyte** error_out);

	/// <summary>
	/// Node ids are 64-bit ulongs. node_parent returns the same type, node_children and nodes_at
	/// fill ulong arrays, and node_json takes one, so ids from any of them can be fed back into the
	/// others.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_node_kind(XhwpEditor* e, ulong id);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_node_range(XhwpEditor* e, ulong id, XhwpPos* a_out, XhwpPos* b_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern ulong xhwp_editor_node_parent(XhwpEditor* e, ulong id);

	/// <summary>
	/// Fills a caller-owned ulong array of capacity cap and returns a nuint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_node_children(XhwpEditor* e, ulong id, ulong* @out, nuint cap);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_nodes_at(XhwpEditor* e, XhwpPos* pos, ulong* @out, nuint cap);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_node_json(XhwpEditor* e, ulong id);

	/// <summary>
	/// begin_group and end_group exchange no token, so they can only be paired by call order on the
	/// same editor. Calling code that can throw between them should make the end call in a finally
	/// block.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_begin_group(XhwpEditor* e, sbyte* label);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_end_group(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_char_shape_json(XhwpEditor* e, XhwpPos* pos);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_para_shape_json(XhwpEditor* e, XhwpPos* pos);

	/// <summary>
	/// Setting a typing patch returns a byte, while clearing it returns nothing and takes no
	/// position.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_typing_patch_json(XhwpEditor* e, XhwpPos* pos, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_clear_typing_patch(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_insert_shaped(XhwpEditor* e, XhwpPos* pos, sbyte* utf8, sbyte* json, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_list_len(XhwpEditor* e, XhwpPos* pos);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_insert_break(XhwpEditor* e, XhwpPos* pos, uint kind, XhwpPos* caret_out);

	/// <summary>
	/// Reads a range from a and b and writes the result into a separate pair of structs, a_out and
	/// b_out.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_normalize_range(XhwpEditor* e, XhwpPos* a, XhwpPos* b, XhwpPos* a_out, XhwpPos* b_out);

	/// <summary>
	/// Writes an XhwpCell through out from a page point given in the same page, x and y form as
	/// xhwp_editor_hit.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_cell_at(XhwpEditor* e, uint page, int x, int y, XhwpCell* @out);

	/// <summary>
	/// Fills up to cap XhwpRect values for a cell range and returns a nuint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_cell_rects(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort r0, ushort c0, ushort r1, ushort c1, XhwpRect* @out, nuint cap);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_cells_patch_json(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort r0, ushort c0, ushort r1, ushort c1, sbyte* json);

	/// <summary>
	/// width and height are byte flags rather than bools.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_cells_equalize(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort r0, ushort c0, ushort r1, ushort c1, byte width, byte height);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_page_info(XhwpEditor* e, uint page, XhwpPageInfo* @out);

	/// <summary>
	/// Fills a caller-owned array of signed ints with capacity cap and returns a nuint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_page_columns(XhwpEditor* e, uint page, int* xw_pairs, nuint cap);

	/// <summary>
	/// copy_json returns text for a range, and paste_json takes text plus a target position, so the
	/// output of one has the input type of the other.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_copy_json(XhwpEditor* e, XhwpPos* a, XhwpPos* b);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_paste_json(XhwpEditor* e, XhwpPos* pos, sbyte* json, XhwpPos* caret_out);

	/// <summary>
	/// HTML and RTF each have a paste import that writes a caret and a separate fragment import
	/// that returns text instead.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_paste_html(XhwpEditor* e, XhwpPos* pos, sbyte* html, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_paste_rtf(XhwpEditor* e, XhwpPos* pos, sbyte* rtf, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_html_fragment_json(XhwpEditor* e, XhwpPos* pos, sbyte* html);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_rtf_fragment_json(XhwpEditor* e, XhwpPos* pos, sbyte* rtf);

	/// <summary>
	/// copy is a byte flag. The _ex variant below reports two positions, start_out and end_out,
	/// where this one reports a single caret.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_move_range(XhwpEditor* e, XhwpPos* a, XhwpPos* b, XhwpPos* to, byte copy, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_move_range_ex(XhwpEditor* e, XhwpPos* a, XhwpPos* b, XhwpPos* to, byte copy, XhwpPos* start_out, XhwpPos* end_out);

	/// <summary>
	/// client_id is a 64-bit ulong; starting and stopping return nothing.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_collab_start(XhwpEditor* e, ulong client_id);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_collab_stop(XhwpEditor* e);

	/// <summary>
	/// take_ops_json returns text, and apply_ops_json takes text and returns a signed int rather
	/// than the byte used by most editor calls.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_take_ops_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern int xhwp_editor_apply_ops_json(XhwpEditor* e, sbyte* ops_json);

	/// <summary>
	/// Values are stored and read by a text key; extra_keys_json takes no key.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_extra_json(XhwpEditor* e, sbyte* key, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_extra_json(XhwpEditor* e, sbyte* key);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_extra_keys_json(XhwpEditor* e);

	/// <summary>
	/// mask_char is a uint and cipher_b64 a text pointer. protect_range returns a byte, while
	/// unprotect_range returns a signed int.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_protect_range(XhwpEditor* e, XhwpPos* a, XhwpPos* b, uint mask_char, sbyte* cipher_b64);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_protected_json(XhwpEditor* e, XhwpPos* a, XhwpPos* b);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern int xhwp_editor_unprotect_range(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* originals_json);

	/// <summary>
	/// read_only is a byte flag; xhwp_editor_is_read_only returns a byte.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_read_only(XhwpEditor* e, byte read_only);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_distribution_json(XhwpEditor* e);

	/// <summary>
	/// Passwords travel as raw text pointers. The buffers holding them live wherever the caller
	/// allocated them and are not cleared by this binding.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_distribution(XhwpEditor* e, sbyte* password, byte no_copy, byte no_print);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_distribution_edit(XhwpEditor* e, sbyte* password);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_distribution_change(XhwpEditor* e, sbyte* old_password, sbyte* new_password, byte no_copy, byte no_print);

	/// <summary>
	/// Takes no editor, unlike the other privacy imports.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_privacy_kinds_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_privacy_find_json(XhwpEditor* e, sbyte* query, XhwpPos* a, XhwpPos* b);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_privacy_has_password(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_privacy_set_password(XhwpEditor* e, sbyte* old, sbyte* new_password);

	/// <summary>
	/// Takes a range, a format text, a uint mask, a password text and a caret out-parameter;
	/// unprotect below returns a signed int instead of a byte.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_privacy_protect(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* format, uint mask, sbyte* password, XhwpPos* caret_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern int xhwp_editor_privacy_unprotect(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* password);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_in_protected_run(XhwpEditor* e, XhwpPos* pos);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_history_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern ulong xhwp_editor_history_add(XhwpEditor* e, sbyte* date, sbyte* author, sbyte* desc, byte @lock);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_history_delete(XhwpEditor* e, ulong n);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_history_set_desc(XhwpEditor* e, ulong n, sbyte* desc);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_history_set_auto(XhwpEditor* e, byte on);

	/// <summary>
	/// Returns bytes and their length for one ulong entry number.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_history_version(XhwpEditor* e, ulong n, nuint* len);

	/// <summary>
	/// Takes two ulong entry numbers, a and b, of the same type that history_add returns.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_history_compare_json(XhwpEditor* e, ulong a, ulong b);

	/// <summary>
	/// Needs only the bytes and their length, with no handle, so it can run before choosing between
	/// xhwp_editor_open and xhwp_editor_open_with_password.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_is_encrypted(byte* data, nuint len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpEditor* xhwp_editor_open_with_password(byte* data, nuint len, sbyte* password, XhwpFonts* fonts, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_file_password(XhwpEditor* e, sbyte* password);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_has_file_password(XhwpEditor* e);

	/// <summary>
	/// Takes two editors, dst first and src second; swapping them still compiles because both are
	/// XhwpEditor*.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_copy_file_password(XhwpEditor* dst, XhwpEditor* src);

	/// <summary>
	/// entropy is a caller-supplied byte buffer with its own length, separate from the output
	/// length written through len.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_save_with_entropy(XhwpEditor* e, uint format, byte* entropy, nuint entropy_len, nuint* len, sbyte** err);

	/// <summary>
	/// first and last are uint pages; xhwp_editor_compact_display takes a uint max_pages and
	/// returns a uint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_display_window(XhwpEditor* e, uint first, uint last);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_compact_display(XhwpEditor* e, uint max_pages);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_display_memory_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_accessibility_json(XhwpEditor* e, uint page);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_is_read_only(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_view_settings_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_view_settings_json(XhwpEditor* e, sbyte* json);

	/// <summary>
	/// change_count is a 64-bit ulong, like generation above.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern ulong xhwp_editor_change_count(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_fonts_add_hft_dir(XhwpFonts* f, sbyte* hancom_fonts_dir);

	/// <summary>
	/// scan_file needs no font set and returns text, while add_face_info takes a font set, a path
	/// and a face JSON text.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_fonts_scan_file(sbyte* path);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_fonts_add_face_info(XhwpFonts* f, sbyte* path, sbyte* face_json);

	/// <summary>
	/// Eight arguments: the editor, a font set given separately, an options text, a watermark byte
	/// buffer with its length, a signer pointer, and the usual length and error outputs.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_export_pdf(XhwpEditor* e, XhwpFonts* fonts, sbyte* options_json, byte* watermark_image, nuint watermark_len, XhwpSigner* signer, nuint* len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_print_setup_json(XhwpEditor* e);

	/// <summary>
	/// ocr is an unmanaged Cdecl function pointer taking (void*, uint, uint, byte*) and returning
	/// sbyte*; the last type argument is the return type. A C# target must be a static method
	/// marked UnmanagedCallersOnly with the Cdecl convention, taken with &amp;Method, and it needs
	/// no GC keep-alive the way a delegate would. It must not let an exception escape, or the
	/// process is torn down. Its sbyte* result has to stay valid after it returns, which a fixed
	/// block or stack buffer inside it would not. ocr_ctx has the same void* type as the callback's
	/// first parameter.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdf_import(byte* data, nuint len, XhwpFonts* fonts, delegate* unmanaged[Cdecl]<void*, uint, uint, byte*, sbyte*> ocr, void* ocr_ctx, sbyte* options_json, uint format, nuint* out_len, sbyte** err);

	/// <summary>
	/// Same callback type as xhwp_pdf_import, without a font set.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_image_import(byte* data, nuint len, delegate* unmanaged[Cdecl]<void*, uint, uint, byte*, sbyte*> ocr, void* ocr_ctx, sbyte* options_json, uint format, nuint* out_len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_convert_formats_json();

	/// <summary>
	/// Returns bytes with only out_len; there is no error out-parameter, so no error text can come
	/// back from this call through its parameters.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_ooxml_save_locked(byte* data, nuint len, sbyte* password, byte* entropy, nuint entropy_len, nuint* out_len);

	/// <summary>
	/// Has info_json and err as two separate text outputs. out_format is a uint, while the export
	/// imports below take format as text.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_convert_import(byte* data, nuint len, sbyte* name, sbyte* options_json, uint out_format, nuint* out_len, sbyte** info_json, sbyte** err);

	/// <summary>
	/// The editor export takes format as text and the font set separately; the _locked variant adds
	/// an entropy buffer with its length.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_convert_export(XhwpEditor* e, sbyte* format, sbyte* options_json, XhwpFonts* fonts, nuint* out_len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_editor_convert_export_locked(XhwpEditor* e, sbyte* format, sbyte* options_json, XhwpFonts* fonts, byte* entropy, nuint entropy_len, nuint* out_len, sbyte** err);

	/// <summary>
	/// Returns text rather than bytes and takes no font set.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_convert_report(XhwpEditor* e, sbyte* format, sbyte* options_json);

	/// <summary>
	/// Converts from raw bytes with no editor handle, taking a name and a format text.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_convert_export(byte* data, nuint len, sbyte* name, sbyte* format, sbyte* options_json, XhwpFonts* fonts, nuint* out_len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_cmd_list();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_cmd_schema_json(sbyte* id);

	/// <summary>
	/// XhwpCmdCtx is passed by address; xhwp_cmd_execute_ctx_json and xhwp_cmd_query_ctx_json below
	/// take the context as text instead.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_cmd_default_json(XhwpEditor* e, sbyte* id, XhwpCmdCtx* ctx);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_cmd_default_json_with(XhwpEditor* e, sbyte* id, XhwpCmdCtx* ctx, sbyte* params_json);

	/// <summary>
	/// The uint result has room for any OR of the XHWP_CMD bits defined at the top of the class.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_cmd_state(XhwpEditor* e, sbyte* id, XhwpCmdCtx* ctx);

	/// <summary>
	/// ids_json carries the command ids as one text. Results are written into a caller-owned uint
	/// array of capacity cap, and a nuint is returned.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_cmd_states(XhwpEditor* e, sbyte* ids_json, XhwpCmdCtx* ctx, uint* @out, nuint cap);

	/// <summary>
	/// Returns a byte and writes result text through result_json, so the caller supplies the
	/// address of an sbyte* local to receive it.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_cmd_execute_json(XhwpEditor* e, sbyte* id, XhwpCmdCtx* ctx, sbyte* params_json, sbyte** result_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_cmd_execute_ctx_json(XhwpEditor* e, sbyte* id, sbyte* ctx_json, sbyte* params_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_cmd_query_ctx_json(XhwpEditor* e, sbyte* id, sbyte* ctx_json);

	/// <summary>
	/// The agent imports are of two kinds: calls with no editor, such as xhwp_agent_tools and
	/// xhwp_agent_messages_json, and calls keyed by the editor.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_tools();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_agent_configure(XhwpEditor* e, sbyte* policy_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_call(XhwpEditor* e, sbyte* tool, sbyte* args_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_events(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_pending_approvals(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_agent_approve(XhwpEditor* e, sbyte* token);

	/// <summary>
	/// tracked is a byte flag; the result is bytes with len and error_out, like xhwp_editor_save.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_agent_save(XhwpEditor* e, uint format, byte tracked, nuint* len, sbyte** error_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_agent_loop_configure(XhwpEditor* e, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_agent_loop_reset(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_loop_state_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_messages_json();

	/// <summary>
	/// f takes (void*, sbyte*, XhwpAgentSink*) and returns int. Its third argument has the type
	/// that xhwp_agent_sink_event accepts, so the callback can pass it straight on. ctx has the
	/// same void* type as f's first parameter. The UnmanagedCallersOnly, Cdecl and no-exception
	/// rules of the OCR callback apply here too.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_agent_set_model(XhwpEditor* e, delegate* unmanaged[Cdecl]<void*, sbyte*, XhwpAgentSink*, int> f, void* ctx);

	/// <summary>
	/// f returns void and takes (void*, sbyte*).
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_agent_set_event_callback(XhwpEditor* e, delegate* unmanaged[Cdecl]<void*, sbyte*, void> f, void* ctx);

	/// <summary>
	/// f returns int and takes (void*, sbyte*); ctx is again a separate void* argument.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_agent_set_approver(XhwpEditor* e, delegate* unmanaged[Cdecl]<void*, sbyte*, int> f, void* ctx);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_agent_sink_event(XhwpAgentSink* sink, sbyte* event_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_run_turn(XhwpEditor* e, sbyte* request);

	/// <summary>
	/// Hands out a separate XhwpAgentCancel* with its own free function, so code holding it does
	/// not need the editor pointer to call xhwp_agent_cancel.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpAgentCancel* xhwp_agent_cancel_handle(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_agent_cancel(XhwpAgentCancel* c);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_agent_cancel_free(XhwpAgentCancel* c);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_suggestions(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_user_call(XhwpEditor* e, sbyte* tool, sbyte* args_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_agent_director(XhwpEditor* e, sbyte* op, sbyte* args_json);

	/// <summary>
	/// author and date are text; the track-view and change-resolution calls below take uint
	/// selectors and ids.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_tracking(XhwpEditor* e, sbyte* author, sbyte* date);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_track_view(XhwpEditor* e, uint view);

	/// <summary>
	/// accept is a byte flag and change_id a uint, with the range a..b passed alongside; the result
	/// is a signed int.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern int xhwp_editor_resolve_changes(XhwpEditor* e, byte accept, uint change_id, XhwpPos* a, XhwpPos* b);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_changes_json(XhwpEditor* e);

	/// <summary>
	/// change_range writes one pair of positions, while change_ranges_json returns text.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_change_range(XhwpEditor* e, uint change_id, XhwpPos* a_out, XhwpPos* b_out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_change_ranges_json(XhwpEditor* e, uint change_id);

	/// <summary>
	/// lock_input returns a ulong and unlock_input takes a ulong token, so the value from the first
	/// has the type the second expects.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern ulong xhwp_editor_lock_input(XhwpEditor* e, sbyte* reason);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_unlock_input(XhwpEditor* e, ulong token);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_input_locked(XhwpEditor* e);

	/// <summary>
	/// insert_memo returns a ulong, the type that memo_reply and memo_delete take as memo.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern ulong xhwp_editor_insert_memo(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* author, sbyte* date, sbyte* text);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_memo_reply(XhwpEditor* e, ulong memo, sbyte* author, sbyte* text);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_memo_delete(XhwpEditor* e, ulong memo);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_memos_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_editor_memo_count(XhwpEditor* e);

	/// <summary>
	/// group_mark returns a nuint and rollback_to takes one, so a mark kept in a nuint local can be
	/// passed back unchanged; storing it in a smaller integer type could truncate it in a 64-bit
	/// process.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_group_mark(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_rollback_to(XhwpEditor* e, nuint mark);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_ux_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_ux_json(XhwpEditor* e, sbyte* patch_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_view_json(XhwpEditor* e, sbyte* view_json);

	/// <summary>
	/// time_ms is a signed 64-bit long, and ctx_json and the text are raw pointers. The typing
	/// calls return text rather than a byte or a position out-parameter.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_type(XhwpEditor* e, sbyte* ctx_json, sbyte* utf8, long time_ms);

	/// <summary>
	/// forward is a byte flag here as well.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_type_delete(XhwpEditor* e, sbyte* ctx_json, byte forward, long time_ms);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_type_backtab(XhwpEditor* e, sbyte* ctx_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_commit_composition_typed(XhwpEditor* e, sbyte* ctx_json, sbyte* utf8, long time_ms);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_end_typing_run(XhwpEditor* e);

	/// <summary>
	/// undo_depth returns a nuint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_editor_undo_depth(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_status_json(XhwpEditor* e, sbyte* ctx_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_column_block_json(XhwpEditor* e, sbyte* ctx_json);

	/// <summary>
	/// The dictionary loaders take no editor, so their arguments do not tie what they load to any
	/// one editor; each returns a nuint. replace is a byte flag.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_dict_load_quick_correct(sbyte* tsv, byte replace);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_dict_load_hanja(sbyte* tsv);

	/// <summary>
	/// Takes a byte buffer with a length rather than the single text pointer the other loaders
	/// take.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_dict_load_hanja_table(byte* bytes, nuint len);

	/// <summary>
	/// Takes an id text beside the data text; xhwp_dict_lookup_json takes an id and a word in the
	/// same order.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_dict_load_bilingual(sbyte* id, sbyte* tsv);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_dict_lookup_json(sbyte* id, sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_thesaurus_json(sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_thesaurus_antonyms_json(sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_hanja_table_len();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_hanja_targets_json(XhwpEditor* e, sbyte* ctx_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_hanja_candidates_json(sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_hanja_apply_json(XhwpEditor* e, sbyte* ctx_json, sbyte* target_json, sbyte* hanja, uint format, sbyte* template_or_null);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_spin_json(sbyte* spec_json, sbyte* op_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_spin_rules_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_messages_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_number_formats_json();

	/// <summary>
	/// Takes five uints and returns text; n is unsigned, so a number below zero cannot be passed.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_page_number_text(uint n, uint format, uint prefix, uint suffix, uint side);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_input_rules_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_copy_formats_json(XhwpEditor* e, XhwpPos* a, XhwpPos* b);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_clipboard_rules_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_message_boxes_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_f9_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_hanja_window_json(sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_ribbon_lists_json();

	/// <summary>
	/// clicks is a uint count, while margin and upstream are byte flags.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_click_range_json(XhwpEditor* e, XhwpPos* pos, uint clicks, byte margin, byte upstream);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_ux_pending_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_cell_block_keys_json();

	/// <summary>
	/// Both handle imports take the same rect_json, rules_json and inline_obj arguments and no
	/// editor; the hit variant adds a signed x and y.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_object_handles_json(sbyte* rect_json, sbyte* rules_json, byte inline_obj);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_object_hit_handle_json(sbyte* rect_json, sbyte* rules_json, byte inline_obj, int x, int y);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_object_drag_json(XhwpEditor* e, sbyte* drag_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_bookmarks_json(XhwpEditor* e);

	/// <summary>
	/// name is text; caret_out receives the resulting position.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_goto_bookmark(XhwpEditor* e, sbyte* name, XhwpPos* caret_out);

	/// <summary>
	/// Same shape as xhwp_editor_caret_rect with an added uint page_hint argument.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_caret_rect_on(XhwpEditor* e, XhwpCaret* c, uint page_hint, XhwpRect* @out);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_scripts_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_script(XhwpEditor* e, sbyte* name, sbyte* source);

	/// <summary>
	/// on is a byte flag and height a signed int.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_memo_view(XhwpEditor* e, byte on);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_editor_set_memo_header(XhwpEditor* e, int height);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_memo_boxes_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_container_kind(XhwpEditor* e, XhwpPos* pos);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_tags_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_xref_targets_json(XhwpEditor* e, sbyte* kind);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_xref_contents_json(sbyte* kind);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_bib_sources_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_bib_types_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_mailmerge_fields_json(XhwpEditor* e);

	/// <summary>
	/// Reads raw bytes together with a kind text, with no editor.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_mailmerge_source_json(byte* data, nuint len, sbyte* kind);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_manuscript_list_json();

	/// <summary>
	/// Takes the editor after the id and returns bytes with len and err.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_manuscript_new(sbyte* id, XhwpEditor* e, nuint* len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_track_display(XhwpEditor* e, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_track_display_json(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_editor_set_hanja_reading(XhwpEditor* e, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_hanja_reading_json(XhwpEditor* e);

	/// <summary>
	/// Returns a nuint and takes no handle.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_set_roman_user_json(sbyte* json);

	/// <summary>
	/// A snapshot is its own handle with write and free functions. xhwp_snapshot_write takes only
	/// the snapshot, not the editor, and returns bytes with len and err.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSnapshot* xhwp_editor_snapshot(XhwpEditor* e);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_snapshot_write(XhwpSnapshot* s, uint format, nuint* len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_snapshot_free(XhwpSnapshot* s);

	/// <summary>
	/// Spell data loads from a byte buffer into no handle. Unloading is keyed by a language text
	/// rather than by anything load returned, because load gives back only a byte.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_spell_load(byte* bytes, nuint len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_spell_installed_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_spell_unload(sbyte* lang);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_spell_check_word(sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_spell_suggest_json(sbyte* word, uint max);

	/// <summary>
	/// Adding and removing user words each take one word; xhwp_spell_set_user_words takes a whole
	/// text and returns a nuint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_spell_add_user_word(sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_spell_remove_user_word(sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_spell_user_words();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern nuint xhwp_spell_set_user_words(sbyte* text);

	/// <summary>
	/// A session is a separate handle from the editor. The editor spell imports below take both, so
	/// a session must exist before them.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSpellSession* xhwp_spell_session_new();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_spell_session_free(XhwpSpellSession* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_spell_session_ignore(XhwpSpellSession* s, sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_spell_session_unignore(XhwpSpellSession* s, sbyte* word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_spell_session_ignored(XhwpSpellSession* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_spell_session_set_ignored(XhwpSpellSession* s, sbyte* text);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_spell_session_clear(XhwpSpellSession* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_spell_check_text_json(XhwpSpellSession* s, sbyte* text);

	/// <summary>
	/// first is a position pointer and max_chars a uint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_spell_scan_json(XhwpEditor* e, XhwpSpellSession* s, XhwpPos* first, uint max_chars);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_spell_issues_json(XhwpEditor* e, XhwpSpellSession* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_spell_at_json(XhwpEditor* e, XhwpSpellSession* s, XhwpPos* pos, uint max_suggestions);

	/// <summary>
	/// page is a signed int here, unlike the uint page parameters of the other editor imports;
	/// typing is a position pointer.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_editor_spell_marks_json(XhwpEditor* e, XhwpSpellSession* s, int page, XhwpPos* typing);

	/// <summary>
	/// now and last_seen are signed 64-bit longs; token, keys and device are text pointers.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_account_license_status(sbyte* token, sbyte* keys, long now, sbyte* device, long last_seen);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_account_license_sign(sbyte* seed_hex, sbyte* claims_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_account_key_line(sbyte* kid, sbyte* seed_hex);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_account_merge(sbyte* stored, sbyte* incoming);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_account_set_words(sbyte* value);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_account_set_from_words(sbyte* prev, sbyte* words, long now_ms);

	/// <summary>
	/// view_kind and open_route take raw bytes, a length and a name, with no handle, so they can
	/// run before any document object exists.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_view_kind(byte* data, nuint len, sbyte* name);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_open_route(byte* data, nuint len, sbyte* name);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_open_messages_json();

	/// <summary>
	/// Slides open from bytes, a name and a font set, with an error out-parameter; the password
	/// variant adds a password text before the font set.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSlides* xhwp_slides_open(byte* data, nuint len, sbyte* name, XhwpFonts* fonts, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSlides* xhwp_slides_open_with_password(byte* data, nuint len, sbyte* name, sbyte* password, XhwpFonts* fonts, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_slides_has_password(XhwpSlides* s);

	/// <summary>
	/// save_locked and save return bytes with only len and no error out-parameter; xhwp_slides_pdf
	/// adds err.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_slides_save_locked(XhwpSlides* s, byte* entropy, nuint entropy_len, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_slides_free(XhwpSlides* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_slides_info_json(XhwpSlides* s);

	/// <summary>
	/// Returns a uint and writes width and height through two int pointers.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_slides_size(XhwpSlides* s, int* w, int* h);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_slides_page_display(XhwpSlides* s, uint page, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_slides_relayout(XhwpSlides* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_slides_bin_data(XhwpSlides* s, ushort id, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_slides_pdf(XhwpSlides* s, nuint* len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSlides* xhwp_slides_new_blank(XhwpFonts* fonts);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSlides* xhwp_slides_new_blank_region(XhwpFonts* fonts, sbyte* region);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_slides_save(XhwpSlides* s, nuint* len);

	/// <summary>
	/// Position and size are signed 64-bit longs here, wider than the int coordinates of the editor
	/// imports, and the result is a long as well.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern long xhwp_slides_insert_picture(XhwpSlides* s, uint slide, byte* data, nuint len, sbyte* ext, long x, long y, long w, long h);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_slides_call(XhwpSlides* s, sbyte* json);

	/// <summary>
	/// Takes slides_json, image bytes with their length and an extension text, and returns a uint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_slides_set_background_picture(XhwpSlides* s, sbyte* slides_json, byte* data, nuint len, sbyte* ext);

	/// <summary>
	/// bare is a uint rather than a byte flag; hide_json is text.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_slides_layer_display(XhwpSlides* s, uint slide, sbyte* hide_json, uint bare, nuint* len);

	/// <summary>
	/// The *_call_bytes imports take a request text plus an input byte buffer and return bytes with
	/// len and err, while the plain *_call imports return text only.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_slides_call_bytes(XhwpSlides* s, sbyte* json, byte* data, nuint data_len, nuint* len, sbyte** err);

	/// <summary>
	/// global_call takes no slides handle.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_slides_global_call(sbyte* json);

	/// <summary>
	/// variant is a uint among the text arguments; err receives a possible error text.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSlides* xhwp_slides_new_from(XhwpFonts* fonts, sbyte* region, sbyte* id, sbyte* family, uint variant, sbyte** err);

	/// <summary>
	/// width and height are ushorts, which caps each at 65535; looped and transparent are byte
	/// flags.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpGif* xhwp_gif_new(ushort width, ushort height, byte looped, byte transparent);

	/// <summary>
	/// rgba comes with an explicit len and must stay pinned for the call; delay_cs is a uint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_gif_add(XhwpGif* g, byte* rgba, nuint len, uint delay_cs);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_gif_frames(XhwpGif* g);

	/// <summary>
	/// finish returns bytes with *len; xhwp_gif_frames returns a uint, and xhwp_gif_free is
	/// declared separately.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_gif_finish(XhwpGif* g, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_gif_free(XhwpGif* g);

	/// <summary>
	/// Sheets can be opened plainly, with a password, or through an import description. Each opener
	/// takes bytes, a length, a name and a font set and has an err out-parameter.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSheet* xhwp_sheet_open(byte* data, nuint len, sbyte* name, XhwpFonts* fonts, sbyte** err);

	/// <summary>
	/// Needs only bytes and a length, so it can be asked before choosing between xhwp_sheet_open
	/// and xhwp_sheet_open_password.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_sheet_needs_password(byte* data, nuint len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSheet* xhwp_sheet_open_password(byte* data, nuint len, sbyte* name, sbyte* password, XhwpFonts* fonts, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSheet* xhwp_sheet_open_import(byte* data, nuint len, sbyte* name, sbyte* imp_json, XhwpFonts* fonts, sbyte** err);

	/// <summary>
	/// Takes no font set and returns text; n is a uint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_csv_preview(byte* data, nuint len, sbyte* imp_json, uint n);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_sheet_set_path(XhwpSheet* s, sbyte* path);

	/// <summary>
	/// Takes only a code text and no sheet, so its arguments cannot aim the setting at one sheet.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_sheet_set_ui_lang(sbyte* code);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_sheet_has_password(XhwpSheet* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_xlsx_locked(XhwpSheet* s, byte* entropy, nuint entropy_len, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_sheet_free(XhwpSheet* s);

	/// <summary>
	/// delim is a single byte, so only delimiters that fit in one byte can be passed, for example
	/// (byte)',' which is 44 or (byte)'\t' which is 9. bom and cp949 are byte flags and mode a
	/// uint.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_csv(XhwpSheet* s, byte delim, byte bom, byte cp949, uint mode, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_sheet_info_json(XhwpSheet* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_sheet_set_sheet(XhwpSheet* s, uint index);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_sheet_relayout(XhwpSheet* s);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_sheet_view_json(XhwpSheet* s);

	/// <summary>
	/// Five uint arguments and a length out; none is signed, so top_row and left_col cannot be
	/// negative.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_render(XhwpSheet* s, uint width, uint height, uint zoom, uint top_row, uint left_col, nuint* len);

	/// <summary>
	/// x and y are signed ints.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_sheet_hit_json(XhwpSheet* s, int x, int y);

	/// <summary>
	/// xywh4 receives ints with no count passed beside it, so the caller's buffer has to be as
	/// large as what the native side writes.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_sheet_cell_rect(XhwpSheet* s, uint row, uint col, int* xywh4);

	/// <summary>
	/// Returns nothing and writes through r0c0r1c1, again with no count beside the pointer.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_sheet_merge_of(XhwpSheet* s, uint row, uint col, uint* r0c0r1c1);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_sheet_cell_info_json(XhwpSheet* s, uint row, uint col);

	/// <summary>
	/// Another uncounted uint out-pointer with a void result.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_sheet_extent(XhwpSheet* s, uint* last_row_col2);

	/// <summary>
	/// pos returns a double for an axis and an index, and index_at takes an axis and a double, so
	/// the result of one has the input type of the other.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern double xhwp_sheet_pos(XhwpSheet* s, uint axis, uint index);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_sheet_index_at(XhwpSheet* s, uint axis, double pos);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_pdf(XhwpSheet* s, nuint* len, sbyte** err);

	/// <summary>
	/// first and count are uints, opts is text, and the result is bytes with len.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_print_xhdl(XhwpSheet* s, sbyte* opts, uint first, uint count, nuint* len);

	/// <summary>
	/// Returns a signed int; row and col are uints.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern int xhwp_sheet_add_picture(XhwpSheet* s, byte* data, nuint len, uint row, uint col);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_pdf_with(XhwpSheet* s, sbyte* opts, nuint* len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSheet* xhwp_sheet_new_blank(XhwpFonts* fonts);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpSheet* xhwp_sheet_new_blank_region(XhwpFonts* fonts, sbyte* region);

	/// <summary>
	/// Takes no handle; the region parameters of the *_new_blank_region imports are text pointers.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_regions_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_xlsx(XhwpSheet* s, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_bin_data(XhwpSheet* s, ushort id, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_sheet_call(XhwpSheet* s, sbyte* json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_sheet_call_bytes(XhwpSheet* s, sbyte* json, byte* data, nuint data_len, nuint* len, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_sheet_global_call(sbyte* json);

	/// <summary>
	/// Installs two callbacks and one shared ctx, with no sheet handle. msgbox takes (void*,
	/// sbyte*, int, sbyte*) and returns int. inputbox takes (void*, sbyte*, sbyte*, sbyte*) and
	/// returns sbyte*, whose target must outlive the callback's return. Both are Cdecl unmanaged
	/// function pointers, with the same rules as the OCR callback.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_sheet_set_vba_ui(delegate* unmanaged[Cdecl]<void*, sbyte*, int, sbyte*, int> msgbox, delegate* unmanaged[Cdecl]<void*, sbyte*, sbyte*, sbyte*, sbyte*> inputbox, void* ctx);

	/// <summary>
	/// Global, with no handle: text goes in and nothing comes back.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_pdf_set_font_dirs(sbyte* dirs_one_per_line);

	/// <summary>
	/// bold is a byte flag, and the byte result is the only feedback.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_pdf_set_generic_font(sbyte* kind, byte bold, sbyte* path);

	/// <summary>
	/// Takes a password and err beside the bytes, and no font set, unlike the editor, slides and
	/// sheet openers.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern XhwpPdfDoc* xhwp_pdfdoc_open(byte* data, nuint len, sbyte* password, sbyte** err);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_pdfdoc_free(XhwpPdfDoc* d);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_info_json(XhwpPdfDoc* d);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint xhwp_pdfdoc_page_count(XhwpPdfDoc* d);

	/// <summary>
	/// w and h are floats and rotate a uint, all written into caller locals.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_pdfdoc_page_size(XhwpPdfDoc* d, uint page, float* w, float* h, uint* rotate);

	/// <summary>
	/// The three render imports return bytes and write a width and height into *w and *h plus the
	/// byte count into *len; scale is a float.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_render(XhwpPdfDoc* d, uint page, float scale, uint* w, uint* h, nuint* len);

	/// <summary>
	/// max_w and max_h are uint inputs, while *w and *h come back as outputs.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_render_fit(XhwpPdfDoc* d, uint page, uint max_w, uint max_h, uint* w, uint* h, nuint* len);

	/// <summary>
	/// x, y, tw and th are uints, so the tile origin cannot be negative.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_render_tile(XhwpPdfDoc* d, uint page, float scale, uint x, uint y, uint tw, uint th, uint* w, uint* h, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_pdfdoc_set_annotations(XhwpPdfDoc* d, byte on);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_text_json(XhwpPdfDoc* d, uint page);

	/// <summary>
	/// match_case and whole_word are byte flags.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_find_json(XhwpPdfDoc* d, uint page, sbyte* query, byte match_case, byte whole_word);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_outline_json(XhwpPdfDoc* d);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_links_json(XhwpPdfDoc* d, uint page);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte xhwp_pdfdoc_editable(XhwpPdfDoc* d);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_call(XhwpPdfDoc* d, sbyte* req_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_call_bytes(XhwpPdfDoc* d, sbyte* req_json, byte* data, nuint data_len, nuint* len, sbyte** err);

	/// <summary>
	/// Returns text rather than a byte and takes a uint at, a password and pages_json.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_insert_file(XhwpPdfDoc* d, uint at, byte* data, nuint len, sbyte* password, sbyte* pages_json);

	/// <summary>
	/// Takes a kind text, a byte buffer with its length, and uint w and h.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_pdfdoc_insert_image(XhwpPdfDoc* d, uint at, sbyte* kind, byte* data, nuint len, uint w, uint h);

	/// <summary>
	/// save_copy, save and current take only the document and *len and return bytes without an
	/// error out-parameter; extract adds pages_json and err.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_save_copy(XhwpPdfDoc* d, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_save(XhwpPdfDoc* d, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_current(XhwpPdfDoc* d, nuint* len);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_pdfdoc_extract(XhwpPdfDoc* d, sbyte* pages_json, nuint* len, sbyte** err);

	/// <summary>
	/// Needs a font set, a spec text and a font text, and returns bytes with len and err.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern byte* xhwp_seal_png(XhwpFonts* fonts, sbyte* spec_json, sbyte* font, nuint* len, sbyte** err);

	/// <summary>
	/// Reads from bytes with a name, options and a font set and returns text; the batch import
	/// below takes a paths text instead of bytes.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_doc_read_json(byte* data, nuint len, sbyte* name, sbyte* options_json, XhwpFonts* fonts);

	/// <summary>
	/// password and pages_spec are text, and no font set is taken.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_doc_pdf_quality_json(byte* data, nuint len, sbyte* name, sbyte* password, sbyte* pages_spec);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_doc_read_codes_json();

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_doc_read_batch_json(sbyte* paths_json, sbyte* options_json);

	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* xhwp_gallery_thumb_svg(sbyte* gallery, sbyte* item);

	/// <summary>
	/// Takes the pointer and its length together, the same pair the byte-returning imports give
	/// back through byte* and *len, so the length from that call must be kept until this one.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_bytes_free(byte* p, nuint len);

	/// <summary>
	/// Takes only the pointer, matching the bare sbyte* results returned across the class.
	/// </summary>
	[DllImport("xhwp", CallingConvention = CallingConvention.Cdecl)]
	public static extern void xhwp_string_free(sbyte* s);
}
