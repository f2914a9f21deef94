using NorroTor.Model.Drawing;

#nullable enable
namespace Torbeno.Mobile
{
    /// <summary>
    /// None comes first, so default(ViewAction) and unset fields read as no action.
    /// </summary>
    public enum ViewAction
    {
        None,
        Cancel,
        Save,
        Send,
        Target,
        Paint,
        Undo,
        Redo,
        CopyMode_doChoice,
        CopyMode_setMark
    }
}
