namespace XHwp.Core;

/// <summary>CoreAdapter Formats 표 행. Name은 파일형식 다이얼로그 title에 쓴다(HwpEditor.cs OpenFile).</summary>
public sealed record CoreFormat(
    string Format,
    string Name,
    string[] Exts,
    bool WinOpen,
    bool WinSave,
    bool Read,
    bool Write,
    bool PerPage);

/// <summary>CoreAdapter.ImportInfo 표준 스키마(handoff 제10.2). 값은 vocab ∪ {"unknown","none"} 폐집합.</summary>
public sealed record ImportInfo(
    string Format,
    bool Template,
    bool Foreign,
    string[] Warnings);
