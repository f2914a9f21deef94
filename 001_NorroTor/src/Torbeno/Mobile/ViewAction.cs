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
        CopyMode_setMark,
        // SubsamplingScaleImageView.Action is bound to FileTreeImageViewModel.Action; the view
        // and the view model name the same actions differently.
        Share = Send,
        Mark = Target,
        SelectMarkingForDuplicate = CopyMode_doChoice,
        SetDuplicate = CopyMode_setMark,
        RemoveMarking = Cancel,
        Confirm = Save,
        SaveAndLeave = Share,
        Draw = Mark,
        PaintOnOff = Paint,
        UndoDraw = Undo,
        RedoDraw = Redo,
        ShowMarking = SelectMarkingForDuplicate,
        DuplicateRecords = SetDuplicate
    }
}
