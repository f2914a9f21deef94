using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Base of the item view models: raises PropertyChanged for a property named by a lambda or a
    /// string. An empty name tells listeners that every property may have changed.
    /// </summary>
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            NotifyOfPropertyChange(PropertyName(property));
        }

        public void NotifyOfPropertyChange(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Refresh()
        {
            NotifyOfPropertyChange(string.Empty);
        }

        private static string PropertyName<TProperty>(Expression<Func<TProperty>> property)
        {
            var member = property.Body as MemberExpression;
            if (member == null)
                throw new ArgumentException("The expression must name a property", "property");
            return member.Member.Name;
        }
    }
}
