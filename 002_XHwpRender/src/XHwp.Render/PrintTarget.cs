using System;
using System.Collections.Generic;
using System.Linq;

namespace XHwp.Render;

/// <summary>
/// Chooses which printer to show pre-selected in the Print dialog: the
/// remembered printer if it's still installed, otherwise the system
/// default, otherwise whatever's first. Both comparisons are case-insensitive.
/// </summary>
public static class PrintTarget
{
    /// <summary>
    /// Returns the entry from names in its own casing, not the argument's; the result is null only
    /// when names is empty.
    /// </summary>
    public static string? Select(IReadOnlyList<string> names, string? remembered, string? systemDefault)
        => names.FirstOrDefault(n => string.Equals(n, remembered, StringComparison.OrdinalIgnoreCase))
        ?? names.FirstOrDefault(n => string.Equals(n, systemDefault, StringComparison.OrdinalIgnoreCase))
        ?? names.FirstOrDefault();
}
