using System.Collections.Generic;

namespace NorroTor.Model.Drawing
{
    /// <summary>
    /// Records the removal of a path from position index. Restore puts the path back there and
    /// returns the memento that removes it again.
    /// </summary>
    public class RemoveDrawPathMemento : DrawPathMemento
    {
        private readonly int index;
        private readonly DrawPath path;

        public RemoveDrawPathMemento(int index, DrawPath path)
        {
            this.index = index;
            this.path = path;
        }

        public override IMemento<List<DrawPath>> Restore(List<DrawPath> target)
        {
            target.Insert(index, path);
            return new InsertedDrawPathMemento(index, path);
        }

        /// <summary>
        /// The opposite step: the path is back at index, and Restore removes it again.
        /// </summary>
        private class InsertedDrawPathMemento : DrawPathMemento
        {
            private readonly int index;
            private readonly DrawPath path;

            public InsertedDrawPathMemento(int index, DrawPath path)
            {
                this.index = index;
                this.path = path;
            }

            public override IMemento<List<DrawPath>> Restore(List<DrawPath> target)
            {
                target.RemoveAt(index);
                return new RemoveDrawPathMemento(index, path);
            }
        }
    }
}
