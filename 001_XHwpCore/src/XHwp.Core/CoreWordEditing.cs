/*
 * Moves editing into the header or footer. The gallery command runs first when a gallery JSON is
 * supplied, and its returned context then feeds the goto command. The result is returned with a
 * caret whose offset in the first body paragraph is corrected for text that grew there.
 */
using System.Text.Json;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>편집 중 머리말·꼬리말 진입.</summary>
public static class CoreWordEditing
{
    /// <summary>진입 전에 현재 문단의 길이를 기억해, 본문 첫 문단의 길이가 늘었으면
    /// 그만큼 캐럿 오프셋을 덧대 보정한다.</summary>
    public static (InputResult Result, XhwpPos Caret) HeaderFooter(CoreEditor editor, InputCtx ctx, bool footer, string galleryJson = null)
    {
        var caret = ctx.Caret;
        // The length is taken before any command runs, and null paragraph text counts as 0.
        int before = editor.ParagraphText(caret)?.Length ?? 0;
        bool created = false;
        InputResult result;
        if (galleryJson != null)
        {
            var gallery = editor.Command("WordHeaderFooterGallery", ctx, galleryJson);
            // A failed gallery command ends the call with its own result and the caret unchanged.
            if (!gallery.Ok) return (gallery, caret);
            created = gallery.Changed;
            ctx = gallery.Ctx ?? ctx;
        }
        result = editor.Command(footer ? "WordGotoFooter" : "WordGotoHeader", ctx);
        // Changed stays true when the gallery changed the document, even if the goto command
        // reports no change.
        if (created) result = result with { Changed = true };
        // Only a caret past the start of the first top-level paragraph is shifted. For example,
        // before=10, after=14 and off=3 give off=7.
        if (result.Ok && caret.depth == 0 && caret.para == 0 && caret.off > 0)
        {
            // Null text afterwards falls back to before, so the shift is 0.
            int after = editor.ParagraphText(caret)?.Length ?? before;
            int shift = after - before;
            // A shrinking paragraph never moves the caret back.
            if (shift > 0) caret.off += (uint)shift;
        }
        return (result, caret);
    }
}
