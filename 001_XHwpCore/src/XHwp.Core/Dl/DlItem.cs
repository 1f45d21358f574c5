namespace XHwp.Core;

/// <summary>한컴 dc 트리 표준 표현의 평면 리프 (Issue #267). 페이지 서브트리 DFS 수집으로 채워진다.</summary>
public abstract record DlItem;
