namespace XHwp.Core;

using System.Globalization;

/// <summary>대화상자 값과 엔진 값 사이의 바꿈.</summary>
public static class DialogBindings
{
    /// <summary>"#RRGGBB"를 COLORREF(0x00BBGGRR)로.</summary>
    public static uint ColorRef(string hex)
    {
        // "#1A3380" parses to 0x1A3380 and swaps to 0x0080331A. Text that is not hex throws.
        var rgb = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
    }
}
