/*
 * Owns a native spell-check session through SafeHandle, so the session is freed once when disposed
 * or finalized. Instance methods work on that session's pointer, while the static members act on
 * engine-wide dictionaries and user words. Engine replies arrive as JSON strings through Take and
 * fall back to an empty array when absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>맞춤법 검사 세션.</summary>
public sealed class CoreSpell : SafeHandle
{
    public unsafe CoreSpell() : base(IntPtr.Zero, ownsHandle: true)
    {
        // If the engine returns a null session, the handle stays zero, IsInvalid is true and
        // ReleaseHandle is not called.
        SetHandle((IntPtr)Native.Xhwp.xhwp_spell_session_new());
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    internal unsafe Native.XhwpSpellSession* Ptr => (Native.XhwpSpellSession*)handle;

    protected override unsafe bool ReleaseHandle()
    {
        Native.Xhwp.xhwp_spell_session_free((Native.XhwpSpellSession*)handle);
        return true;
    }

    /// <summary>문자열 한 묶음 검사 → 오류 목록(JSON 배열).</summary>
    public unsafe JsonArray CheckText(string text)
    {
        string? json;
        // The buffer is pinned only for the call; Take copies the reply before anything else runs.
        fixed (byte* b = CoreConvert.Utf8(text))
            json = CoreConvert.Take(Native.Xhwp.xhwp_spell_check_text_json(Ptr, (sbyte*)b));
        return (json is null ? null : JsonNode.Parse(json)) as JsonArray ?? [];
    }

    /// <summary>이 세션에서 단어를 무시한다.</summary>
    public unsafe void Ignore(string word)
    {
        fixed (byte* b = CoreConvert.Utf8(word)) Native.Xhwp.xhwp_spell_session_ignore(Ptr, (sbyte*)b);
    }

    /// <summary>맞춤법 사전 번들을 넘겨준다.</summary>
    public static unsafe bool Load(ReadOnlySpan<byte> bytes)
    {
        // A nonzero engine result means the bundle was accepted.
        fixed (byte* b = bytes) return Native.Xhwp.xhwp_spell_load(b, (nuint)bytes.Length) != 0;
    }

    /// <summary>올린 사전들(JSON 배열).</summary>
    public static unsafe JsonArray Installed()
    {
        var json = CoreConvert.Take(Native.Xhwp.xhwp_spell_installed_json());
        return (json is null ? null : JsonNode.Parse(json)) as JsonArray ?? [];
    }

    /// <summary>한 단어가 사전에 있는지</summary>
    public static unsafe bool Check(string word)
    {
        fixed (byte* b = CoreConvert.Utf8(word)) return Native.Xhwp.xhwp_spell_check_word((sbyte*)b) != 0;
    }

    /// <summary>한 단어의 바꾸기 제안(최대 max개)</summary>
    public static unsafe List<string> Suggest(string word, uint max)
    {
        string? json;
        fixed (byte* b = CoreConvert.Utf8(word)) json = CoreConvert.Take(Native.Xhwp.xhwp_spell_suggest_json((sbyte*)b, max));
        // Null and empty suggestions are filtered out, so fewer than max items may come back.
        return (json is null ? null : JsonNode.Parse(json)) as JsonArray is { } a
            ? [.. a.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0)]
            : [];
    }

    /// <summary>사용자 단어 추가. 추가됐으면 true.</summary>
    public static unsafe bool AddUserWord(string word)
    {
        fixed (byte* b = CoreConvert.Utf8(word)) return Native.Xhwp.xhwp_spell_add_user_word((sbyte*)b) != 0;
    }

    /// <summary>
    /// Returns an empty string when the engine gives no text.
    /// </summary>
    public static unsafe string UserWords() => CoreConvert.Take(Native.Xhwp.xhwp_spell_user_words()) ?? "";

    /// <summary>저장된 목록으로 교체. 엔진이 돌려준 값을 그대로 돌린다.</summary>
    public static unsafe int SetUserWords(string text)
    {
        fixed (byte* b = CoreConvert.Utf8(text)) return (int)Native.Xhwp.xhwp_spell_set_user_words((sbyte*)b);
    }
}
