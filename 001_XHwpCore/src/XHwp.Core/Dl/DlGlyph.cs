namespace XHwp.Core;

/// <param name="Id">0x0017 글리프 인덱스 (폰트별 gid 도메인)</param>
/// <param name="X">줄 좌표계 절대 px (LayoutPdf 줄 메타 + LineScaleX/Y 적용 완료)</param>
/// <param name="Y">ascent 밴드 유니칸셈</param>
/// <param name="Ch">가장 가까운 0x0003 논리 좌표 straight lookup 히트, 0=유령 글리프 (Issue #262)</param>
public readonly record struct DlGlyph(ushort Id, int X, int Y, uint Ch);
