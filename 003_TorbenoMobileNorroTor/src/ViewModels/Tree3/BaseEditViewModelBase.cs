using System.Linq.Expressions;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    /// <summary>
    /// Provides a default EditViewModel implementation for types with a single serializable field,
    /// already containing methods to set and get the value of the field.
    /// </summary>
    public class BaseEditViewModelBase<T> : EditViewModelBase
    {
        private T _Value;
        private string _Label;

        /// <summary>
        /// Gets/sets the actual value represented by this view model
        /// </summary>
        public virtual T Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                // ValueInternal is kept in step with Value here, so code reading the base class
                // sees the same value after every assignment.
                ValueInternal = value;
                NotifyOfPropertyChange(() => Value);
                // DisplayValue is derived from Value and has no setter, so its change must be
                // announced here or bound views keep showing the old text.
                NotifyOfPropertyChange(() => DisplayValue);
            }
        }

        /// <summary>
        /// Gets the display value (value.ToString() to be precise)
        /// </summary>
        public string DisplayValue
        {
            get
            {
                // Null values give a null display string rather than an empty one.
                if (Value == null)
                {
                    return null;
                }

                return Value.ToString();
            }
        }

        /// <summary>
        /// Gets/sets an optional user-defined label for display.
        /// </summary>
        public string Label
        {
            get { return _Label; }
            set
            {
                _Label = value;
                NotifyOfPropertyChange(() => Label);
            }
        }

        /// <summary>
        /// Creates an empty <see cref="BaseEditViewModelBase{T}"/>
        /// </summary>
        public BaseEditViewModelBase()
        {
        }

        /// <summary>
        /// Creates a <see cref="BaseEditViewModelBase{T}"/> with the specified value and label.
        /// </summary>
        public BaseEditViewModelBase(T value, string label) : base(value)
        {
            // A null label is replaced by a visible placeholder, so Label is never null after this
            // constructor runs.
            Label = label ?? "<no label>";
            Value = value;
        }
    }
}
