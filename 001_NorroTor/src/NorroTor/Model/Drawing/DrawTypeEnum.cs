namespace NorroTor.Model.Drawing
{
    /// <summary>
    /// None is the zero value, so a default DrawTypeEnum means no tool selected.
    /// </summary>
    public enum DrawTypeEnum
    {
        None,
        Pen,
        Line,
        Rectangle,
        Arrow,
        Point,
        Text,
        Erase,
        CheckMark,
        Cross,
        ShowMarks,
        // SubsamplingScaleImageView names three tools differently from the view model that sets
        // them ("Stift", "Punkt", "Häkchen"), and the view model the marks' showing MarkingPoint.
        Freehand = Pen,
        Circle = Point,
        Check = CheckMark,
        MarkingPoint = ShowMarks
    }
}
