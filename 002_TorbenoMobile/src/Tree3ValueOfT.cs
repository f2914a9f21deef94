namespace Torbeno.Mobile
{
    /// <summary>
    /// Typed value of one Tree3 field. Every write of Value raises PropertyChanged, which is how a
    /// record learns that a field was edited.
    /// </summary>
    public class Tree3Value<T> : Tree3Value
    {
        private T value;

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                NotifyOfPropertyChange(nameof(Value));
            }
        }

        public override object ValueInternal
        {
            get { return value; }
        }

        public Tree3Value(Torbeno.Tree3Info.Field fieldInfo, T value)
            : base(fieldInfo)
        {
            this.value = value;
        }
    }
}
