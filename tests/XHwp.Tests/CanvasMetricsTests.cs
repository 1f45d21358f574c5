/*
 * Checks how pages are laid out on the canvas in facing mode, and how a page rectangle is rounded
 * to device pixels.
 */
using XHwp.Core;

namespace XHwp.Tests;

public class CanvasMetricsTests
{
    [Fact]
    public void FacingPlacesTheFirstPageAloneOnTheRight()
    {
        var pages = new List<(double w, double h)> { (100, 200), (120, 180), (100, 200) };
        // The column width is the widest page, 120. The first page sits alone in the right column:
        // x = 10 + 120 + 12 + (120 − 100) / 2 = 152. The total width is 10 + 120 + 12 + 120 + 10 =
        // 272.
        var p = CanvasMetrics.Place(pages, CanvasMetrics.PageMode.Facing, 1, marginPaper: 10);

        // 칸 폭은 가장 넓은 쪽(120), 칸 사이 12, 쪽은 칸 가운데.
        Assert.Equal(new CanvasMetrics.Rect(152, 10, 100, 200), p.Pages[0]);
        Assert.Equal(new CanvasMetrics.Rect(10, 221.85, 120, 180), p.Pages[1]);
        Assert.Equal(new CanvasMetrics.Rect(152, 221.85, 100, 200), p.Pages[2]);
        Assert.Equal(272, p.Width);
        Assert.Equal(431.85, p.Height, 6);
    }

    [Fact]
    public void PageDeviceRectGivesEdgesUpAndTheSize()
    {
        // Each edge is rounded up (10.2 → 11, 110.2 → 111, 20.5 → 21, 220.5 → 221). The size is
        // the difference of the rounded edges: 111 − 11 = 100 and 221 − 21 = 200.
        Assert.Equal((11, 21, 100, 200), CanvasMetrics.PageDeviceRect(10.2, 20.5, 110.2, 220.5));
    }
}
