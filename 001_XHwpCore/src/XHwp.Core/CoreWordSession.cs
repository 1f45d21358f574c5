using System.Text.Json.Nodes;
namespace XHwp.Core;

/// <summary>한/글 대신 열어 주는 형식</summary>
public static class CoreWordSession
{
    /// <summary>파일을 이 창에서 열 수 있는가.</summary>
    public static bool IsDocx(ReadOnlySpan<byte> bytes, string name)
    {
        var probe = CoreView.Route(bytes, name);
        if (probe["format"]?.ToString() == "docx") return true;
        // 암호가 걸린 워드 문서도 이 창으로 열어 준다.
        return probe["format"]?.ToString() == "ooxml-encrypted" && probe["kind"]?.ToString() == "document";
    }
}
