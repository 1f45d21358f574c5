/*
 * Defines a vector path item holding fill, stroke settings, an even-odd flag and ordered
 * argument-carrying commands.
 */
namespace XHwp.Core;

public enum DlPathOp : byte { MoveTo, LineTo, QuadTo, CurveTo, Arc, Close }
public readonly record struct DlPathCmd(DlPathOp Op, int[] Args);

public sealed record DlPath(uint Fill, bool HasStroke, int StrokeWidth, uint StrokeColor,
    byte StrokeKind, bool EvenOdd, DlPathCmd[] Commands) : DlItem;
