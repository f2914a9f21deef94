using System.Collections.Generic;

namespace NorroTor.Model.Drawing
{
    /// <summary>
    /// Keeps undo and redo mementos for one subject. Restoring a memento yields its opposite, which
    /// goes onto the other stack; a new step clears the redo stack.
    /// </summary>
    public class UndoRedoHistory<T>
    {
        private readonly T subject;
        private readonly Stack<IMemento<T>> undoStack = new Stack<IMemento<T>>();
        private readonly Stack<IMemento<T>> redoStack = new Stack<IMemento<T>>();

        public UndoRedoHistory(T subject)
        {
            this.subject = subject;
        }

        public bool CanUndo
        {
            get
            {
                return undoStack.Count > 0;
            }
        }

        public bool CanRedo
        {
            get
            {
                return redoStack.Count > 0;
            }
        }

        /// <summary>
        /// Records a step that has been (or is about to be) applied to the subject.
        /// </summary>
        public void Do(IMemento<T> memento)
        {
            undoStack.Push(memento);
            redoStack.Clear();
        }

        public void Undo()
        {
            redoStack.Push(undoStack.Pop().Restore(subject));
        }

        public void Redo()
        {
            undoStack.Push(redoStack.Pop().Restore(subject));
        }
    }
}
