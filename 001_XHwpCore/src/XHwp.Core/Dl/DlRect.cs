namespace XHwp.Core;

/// <summary>채움 사각 — 스탬프/도형/문단 그림자/단색 그림. 자기 포함 Rect; 계산된 직사작계 도형은 relto 미보정 (Issue #266).</summary>
public sealed record DlRect(int X, int Y, int W, int H, uint Fill)
    : DlItem;
