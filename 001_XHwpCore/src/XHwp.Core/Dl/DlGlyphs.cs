namespace XHwp.Core;

/// <summary>한 줄의 단일 서체 글리프 열 — polygon 채움. 폰트 본체 경로(AppearanceItem::glyph 재현)만 대상, tab_leader 미포함.</summary>
/// <param name="Font">0x0002 서체 인덱스</param>
/// <param name="Size">0x0016 줄 pt×100 (내용 스케일 Y 포함)</param>
/// <param name="SizeX">dh 표시 폭 px</param>
/// <param name="Color">BGR 0x00BBGGRR</param>
/// <param name="Flags">bit0 bold 가짜 볼드, bit1 italic 기울임, bit2 outline</param>
public sealed record DlGlyphs(
    uint Font,
    int Size,
    int SizeX,
    uint Color,
    byte Flags,
    DlGlyph[] Glyphs)
    : DlItem
{
    public int BoxDy { get; init; }

    /// <summary>
    /// Each property tests one Flags bit on its own, so the styles can combine; bits above bit2 are
    /// ignored here.
    /// </summary>
    public bool FakeBold => (Flags & 0b001) != 0;
    public bool FakeItalic => (Flags & 0b010) != 0;
    public bool Outline => (Flags & 0b100) != 0;
}
