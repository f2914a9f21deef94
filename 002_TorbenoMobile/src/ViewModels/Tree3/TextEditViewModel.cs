/*
 * A plain text field editor with an enabled flag and bindable wrapping, whose initial text can
 * come from a default.
 */
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System;
using System.Windows;

namespace Torbeno.Mobile.ViewModels.Tree3
{
    public class TextEditViewModel : EditViewModelBase<string>
    {
        public bool IsEnabled { get; protected set; }

        TextWrapping _Wrapping = TextWrapping.NoWrap;
        public TextWrapping Wrapping
        {
            get { return _Wrapping; }
            set
            {
                _Wrapping = value;
                NotifyOfPropertyChange(() => Wrapping);
            }
        }

        public TextEditViewModel(Tree3Value<string> treeValue, bool disabled, String defaultValue = null)
            : base(treeValue)
        {
            IsEnabled = !disabled;
            // A non-null default is used only when the stored text is null, empty or whitespace;
            // for example, stored "  " with default "n/a" gives "n/a". Otherwise the stored text
            // is kept.
            Value = defaultValue != null && String.IsNullOrWhiteSpace(treeValue.Value) ? defaultValue : treeValue.Value;
        }
    }
}
