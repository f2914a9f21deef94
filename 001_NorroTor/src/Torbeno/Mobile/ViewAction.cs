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
        Share,
        Mark,
        Paint,
        Undo,
        Redo,
        SelectMarkingForDuplicate,
        SetDuplicate,
        // SubsamplingScaleImageView.Action is bound to FileTreeImageViewModel.Action; the view
        // names the same actions differently from the view model.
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
