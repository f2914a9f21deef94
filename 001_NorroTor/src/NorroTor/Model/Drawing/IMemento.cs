/*
 * Declares a memento that applies saved state to a target of type T.
 */
#nullable enable
namespace NorroTor.Model.Drawing
{
    public interface IMemento<T>
    {
        /// <summary>
        /// Restore returns another memento, which is non-nullable under the enabled nullable
        /// context.
        /// </summary>
        IMemento<T> Restore(T target);
    }
}
#nullable restore
