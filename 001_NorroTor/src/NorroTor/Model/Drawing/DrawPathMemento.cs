/*
 * Restore applies saved state to a DrawPath list and returns a memento.
 */
using System.Collections.Generic;

namespace NorroTor.Model.Drawing
{
    public abstract class DrawPathMemento : IMemento<List<DrawPath>>
    {
        public abstract IMemento<List<DrawPath>> Restore(List<DrawPath> target);
    }
}
