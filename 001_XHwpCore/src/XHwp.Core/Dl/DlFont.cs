namespace XHwp.Core;

/// <summary>DOCUMENT_FONT(0x0001) 서체별 메타 — 폰트 본체 경로 직접 로드(Issue #269).</summary>
/// <param name="PostScript">PostScript 이름</param>
/// <param name="Family">글꼴 family 이름(예: "Noto Serif KR")</param>
public readonly record struct DlFont(uint Face, string PostScript, string Family);
