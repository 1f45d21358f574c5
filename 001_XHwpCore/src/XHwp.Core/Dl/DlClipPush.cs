namespace XHwp.Core;

/// <summary>그리기 영역(rect)으로 곧이은 다음 항목을 다듬는다.</summary>
public sealed record DlClipPush(int X, int Y, int W, int H) : DlItem;
