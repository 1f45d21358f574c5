/*
 * Covers typing and deleting through input contexts, undo and redo with the caret each returns,
 * saving and reopening a password-locked file, and snapshots. A context returned by one call is
 * passed into the next, so consecutive edits continue from the caret the last one left. Save
 * formats are chosen by number: 0 gives the locked form when a password is set, and 1 gives plain
 * text.
 */
using XHwp.Core;
using XHwp.Core.Native;

namespace XHwp.Tests;

/// <summary>Typing, undo and redo, saving with a password and snapshots, through the engine stand-in.</summary>
public class EditingTests
{
    [Fact]
    public void TypingThroughAContextEditsTheParagraph()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Blank(fonts);
        // Type returns a context whose caret is after the inserted text. Typing "world" through it
        // continues there: 6 + 5 = 11.
        var r = ed.Type(EngineTests.At(0, 0), "hello ");
        Assert.True(r.Ok && r.Changed);
        r = ed.Type(r.Ctx!, "world");
        Assert.Equal(11u, r.Ctx!.Caret.off);
        // A backward delete removes "d", and the caret moves from 11 to 10.
        r = ed.TypeDelete(r.Ctx!, forward: false);
        Assert.Equal("hello worl", ed.ParagraphText(Pos.Body(0, 0)));
        Assert.Equal(10u, r.Ctx!.Caret.off);

        // A backward delete at offset 0 still succeeds but reports no change.
        var start = ed.TypeDelete(EngineTests.At(0, 0), forward: false);
        Assert.True(start.Ok);
        Assert.False(start.Changed);
    }

    [Fact]
    public void HistoryUndoesAndRedoesTheLastChange()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("abc"), fonts);
        // With an empty history, undo returns null.
        Assert.Null(CoreWordHistory.Apply(ed, redo: false));
        var gen = ed.Generation;
        // One typed run adds one undo level and raises Generation.
        ed.Type(EngineTests.At(0, 3), "def");
        Assert.Equal(1, ed.UndoDepth);
        Assert.True(ed.Generation > gen);

        // Undo restores "abc" and leaves the caret at 3, where the insertion began; redo puts
        // "def" back.
        var undone = CoreWordHistory.Apply(ed, redo: false)!;
        Assert.Equal("abc", ed.ParagraphText(Pos.Body(0, 0)));
        Assert.Equal(3u, undone.Caret.off);
        Assert.NotNull(CoreWordHistory.Apply(ed, redo: true));
        Assert.Equal("abcdef", ed.ParagraphText(Pos.Body(0, 0)));
    }

    [Fact]
    public void LockedSaveReopensOnlyWithItsPassword()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("비밀 문서"), fonts);
        // After a password is set, save format 0 is encrypted and two saves give different bytes.
        // Format 1 throws IOException. Opening without the password throws InvalidDataException,
        // and opening with a wrong one throws WrongPasswordException.
        Assert.True(ed.SetFilePassword("pw1"));
        var locked = ed.SaveFile(0);
        Assert.True(CoreConvert.IsEncrypted(locked));
        Assert.NotEqual(locked, ed.SaveFile(0));
        Assert.Throws<IOException>(() => ed.SaveFile(1));
        Assert.Throws<InvalidDataException>(() => CoreEditor.Open(locked, fonts));
        Assert.Throws<WrongPasswordException>(() => CoreEditor.OpenWithPassword(locked, "nope", fonts));

        using var back = CoreEditor.OpenWithPassword(locked, "pw1", fonts);
        Assert.Equal("비밀 문서", back.ParagraphText(Pos.Body(0, 0)));
        Assert.True(back.HasFilePassword);
    }

    [Fact]
    public void SnapshotWritesTheTextOfBeforeAnEdit()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("before"), fonts);
        // A snapshot taken before the edit still writes "before", while Save(1) of the editor
        // writes the edited "xbefore"; both end with a newline.
        using var snap = CoreSnapshot.Take(ed)!;
        ed.Type(EngineTests.At(0, 0), "x");
        Assert.Equal("before\n", System.Text.Encoding.UTF8.GetString(snap.Write()));
        Assert.Equal("xbefore\n", System.Text.Encoding.UTF8.GetString(ed.Save(1)));
    }
}
