using System.ComponentModel;

namespace Torbeno.Mobile
{
    /// <summary>
    /// The value of one Tree3 field of a record together with the field's definition. Records keep
    /// their values under this untyped base and cast them to Tree3Value&lt;T&gt;.
    /// </summary>
    public abstract class Tree3Value : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Torbeno.Tree3Info.Field FieldInfo { get; private set; }

        /// <summary>
        /// The field's caption (Head).
        /// </summary>
        public string Label
        {
            get { return FieldInfo.Head; }
        }

        public abstract object ValueInternal { get; }

        protected Tree3Value(Torbeno.Tree3Info.Field fieldInfo)
        {
            FieldInfo = fieldInfo;
        }

        /// <summary>
        /// An empty name tells listeners that every property may have changed.
        /// </summary>
        public void NotifyOfPropertyChange(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
