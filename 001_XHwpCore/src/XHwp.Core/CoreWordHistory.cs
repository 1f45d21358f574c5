using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>실행 취소·다시 실행을 적용하고 그 뒤의 캐럿 위치를 돌려준다.</summary>
public static class CoreWordHistory
{
    public static InputCtx? Apply(CoreEditor editor, bool redo)
    {
        // Snapshot first, to detect a change that reports no position.
        ulong gen = editor.Generation;
        int depth = editor.UndoDepth;
        XhwpPos? pos = redo ? editor.Redo() : editor.Undo();
        // 세대와 Undo 깊이가 그대로면 적용할 것이 없다.
        if (pos == null && editor.Generation == gen && editor.UndoDepth == depth) return null;
        // Changed but no position returned: caret goes to document start, or body origin if that
        // move fails.
        var at = pos ?? editor.Move(new XhwpCaret { pos = Pos.Body(0, 0), goal_x = Pos.NoGoal }, Move.DocStart)?.pos ?? Pos.Body(0, 0);
        return new InputCtx(at, at, false);
    }
}
