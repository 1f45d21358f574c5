using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace XHwp.Core;

/// <summary>
/// XLSX 부품의 뿌리 요소가 mc:Ignorable에 적은 접두사를 선언하지 않았으면 표준 URI로 선언해 준다.
/// 선언 없는 접두사가 있으면 Excel이 파일을 고치겠다고 묻는다.
/// </summary>
public static partial class XlsxNamespaces
{
    static readonly Dictionary<string, string> Known = new()
    {
        ["x14ac"] = "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac",
        ["x14"] = "http://schemas.microsoft.com/office/spreadsheetml/2009/9/main",
        ["x15"] = "http://schemas.microsoft.com/office/spreadsheetml/2010/11/main",
        ["x16r2"] = "http://schemas.microsoft.com/office/spreadsheetml/2015/02/main",
        ["xr"] = "http://schemas.microsoft.com/office/spreadsheetml/2014/revision",
        ["xr2"] = "http://schemas.microsoft.com/office/spreadsheetml/2015/revision2",
        ["xr3"] = "http://schemas.microsoft.com/office/spreadsheetml/2016/revision3",
        ["xr6"] = "http://schemas.microsoft.com/office/spreadsheetml/2016/revision6",
        ["xr10"] = "http://schemas.microsoft.com/office/spreadsheetml/2016/revision10",
    };

    [GeneratedRegex(@"<(?![?!])[^>]*>")]
    private static partial Regex RootTag();

    [GeneratedRegex(@"\smc:Ignorable=""([^""]*)""")]
    private static partial Regex Ignorable();

    /// <summary>고칠 부품이 없거나 zip이 아니면 받은 바이트를 그대로 돌린다.</summary>
    public static byte[] Complete(byte[] xlsx)
    {
        var parts = new List<(string Name, byte[] Data)>();
        var changed = false;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(xlsx), ZipArchiveMode.Read);
            foreach (var e in zip.Entries)
            {
                using var ms = new MemoryStream();
                using (var s = e.Open()) s.CopyTo(ms);
                var data = ms.ToArray();
                if (e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && Fix(data) is { } fixedData)
                { data = fixedData; changed = true; }
                parts.Add((e.FullName, data));
            }
        }
        catch (InvalidDataException) { return xlsx; }
        if (!changed) return xlsx;
        var outStream = new MemoryStream();
        using (var zip = new ZipArchive(outStream, ZipArchiveMode.Create, true))
            foreach (var (name, data) in parts)
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(data);
            }
        return outStream.ToArray();
    }

    /// <summary>고친 부품 바이트. 고칠 것이 없으면 null.</summary>
    static byte[]? Fix(byte[] data)
    {
        var xml = Encoding.UTF8.GetString(data);
        var root = RootTag().Match(xml);
        if (!root.Success || Ignorable().Match(root.Value) is not { Success: true } ign) return null;
        var add = new StringBuilder();
        foreach (var prefix in ign.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (!root.Value.Contains($"xmlns:{prefix}=") && Known.TryGetValue(prefix, out var uri))
                add.Append($" xmlns:{prefix}=\"{uri}\"");
        if (add.Length == 0) return null;
        var tag = root.Value.Insert(ign.Index, add.ToString());
        return Encoding.UTF8.GetBytes(xml[..root.Index] + tag + xml[(root.Index + root.Length)..]);
    }
}
