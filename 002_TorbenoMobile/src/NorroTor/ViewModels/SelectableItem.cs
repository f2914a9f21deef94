/*
 * Bindable list item holding display text, a value, and selected and enabled flags; every setter
 * raises a change notification, even when the new value equals the old one.
 */
namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class SelectableItem : PropertyChangedBase
    {

        private string content;

        public string Content
        {
            get { return this.content; }
            set
            {
                this.content = value;
                this.NotifyOfPropertyChange(() => this.Content);
            }
        }

        private string _value;

        public string Value
        {
            get { return this._value; }
            set
            {
                this._value = value;
                this.NotifyOfPropertyChange(() => this.Value);
            }
        }

        private bool isSelected;

        /// <summary>
        /// Both flags start false, so a new item is unselected and disabled until set.
        /// </summary>
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                this.isSelected = value;
                this.NotifyOfPropertyChange(() => this.IsSelected);
            }
        }

        private bool isEnabled;

        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set
            {
                this.isEnabled = value;
                this.NotifyOfPropertyChange(() => this.IsEnabled);
            }
        }
    }
}
