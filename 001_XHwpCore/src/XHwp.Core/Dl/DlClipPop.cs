/*
 * Declares a field-less drawing-list item, the pop counterpart to DlClipPush.
 */
namespace XHwp.Core;

public sealed record DlClipPop : DlItem;
