using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XHwp.Core.Native;

/// <summary>One step into a table cell along a position path.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpCellStep
{
    /// <summary>
    /// Field order and types must match the native struct exactly. Sequential layout pads like a C
    /// compiler would, so reordering or retyping a field breaks the exchange.
    /// </summary>
    public uint para;
    public ushort ctrl;
    public ushort cell;
}

/// <summary>One caret position inside the document tree.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpPos
{
    public uint sec;
    public uint depth;
    public _path_e__FixedBuffer path;
    public uint para;
    public uint off;

    /// <summary>
    /// The path has room for exactly eight cell steps. Changing that count changes the struct size
    /// the native side expects.
    /// </summary>
    [InlineArray(8)]
    public struct _path_e__FixedBuffer
    {
        public XhwpCellStep e0;
    }
}

/// <summary>An editing caret: a position plus direction preference.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpCaret
{
    public XhwpPos pos;
    /// <summary>
    /// upstream is a single byte, so three padding bytes come before goal_x.
    /// </summary>
    public byte upstream;
    public int goal_x;
}

/// <summary>Layout metrics of the caret.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpCaretInfo
{
    public uint page;
    public int x;
    public int top;
    public int height;
    public int spacing;
    public int baseline;
    public int size;
    public int offset;
    public uint script;
    public uint char_shape;
}

/// <summary>A table cell's position, geometry, and span.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpCell
{
    public XhwpPos table;
    public ushort ctrl;
    public ushort cell;
    public ushort row;
    public ushort col;
    public ushort row_span;
    public ushort col_span;
    public XhwpRect rect;
}

/// <summary>Page-space rectangle.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpRect
{
    public uint page;
    public int x;
    public int y;
    public int w;
    public int h;
}

/// <summary>Geometry of one laid-out page.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpPageInfo
{
    public uint section;
    public uint number;
    public int width;
    public int height;
    public _body_e__FixedBuffer body;
    public _header_e__FixedBuffer header;
    public _footer_e__FixedBuffer footer;
    public uint column_count;
    public byte vertical;

    /// <summary>
    /// body, header and footer are four ints each. Their order in the struct, not the order of
    /// these declarations, fixes the layout.
    /// </summary>
    [InlineArray(4)]
    public struct _body_e__FixedBuffer
    {
        public int e0;
    }

    [InlineArray(4)]
    public struct _footer_e__FixedBuffer
    {
        public int e0;
    }

    [InlineArray(4)]
    public struct _header_e__FixedBuffer
    {
        public int e0;
    }
}

/// <summary>Snapshot of the command context.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpCmdCtx
{
    public XhwpPos anchor;
    public XhwpPos caret;
    /// <summary>
    /// The same byte-then-int padding as in XhwpCaret applies here.
    /// </summary>
    public byte upstream;
    public int goal_x;
    public byte has_cells;
    public XhwpPos cell_table;
    public ushort cell_ctrl;
    public ushort r0, c0, r1, c1;
    public ushort anchor_row, anchor_col;
    public byte has_object;
    public XhwpPos object_para;
    public ushort object_ctrl;
}

/// <summary>A digital-signing plan with caller-provided signer callback.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct XhwpSigner
{
    public byte* certs;
    public nuint* cert_lens;
    public nuint cert_count;
    public uint algorithm;
    /// <summary>
    /// Only a method marked UnmanagedCallersOnly with the Cdecl convention can back this pointer,
    /// and no exception may escape it into native code.
    /// </summary>
    public delegate* unmanaged[Cdecl]<void*, byte*, nuint, byte*, nuint, nuint> sign;
    public void* ctx;
}

/// <summary>An open editor session (opaque).</summary>
public struct XhwpEditor { }

/// <summary>A font registry (opaque).</summary>
public struct XhwpFonts { }

/// <summary>A parsed document (opaque).</summary>
public struct XhwpDoc { }

/// <summary>A laid-out document (opaque).</summary>
public struct XhwpLayout { }

/// <summary>An open workbook (opaque).</summary>
public struct XhwpSheet { }

/// <summary>An open presentation (opaque).</summary>
public struct XhwpSlides { }

/// <summary>An open PDF document (opaque).</summary>
public struct XhwpPdfDoc { }

/// <summary>An animated GIF being encoded (opaque).</summary>
public struct XhwpGif { }

/// <summary>A frozen copy of an editor's document (opaque).</summary>
public struct XhwpSnapshot { }

/// <summary>A spelling session with its own ignore list (opaque).</summary>
public struct XhwpSpellSession { }

/// <summary>Where a model pushes its streamed events for one agent step (opaque).</summary>
public struct XhwpAgentSink { }

/// <summary>A cancel flag for a running agent turn (opaque).</summary>
public struct XhwpAgentCancel { }
