namespace XHwp.Core;

/// <summary>거터 붙임표(0x0050 62px) — calc_line_x bounds 정확값 (Issue #270).</summary>
/// <param name="Kind">0=열거호(pt=0.35mm), 1=대쉬(62px), 2=자동 줄 번호(pt=0)</param>
public sealed record DlLine(
    int X1,
    int Y1,
    int X2,
    int Y2,
    int Width,
    uint Color,
    byte Kind)
    : DlItem;
