/*
 * Non-generic base for edit view models that holds an untyped tree value and value; the value
 * constructor sets only TreeValueInternal.
 */
using Torbeno.Mobile.NorroTor.Views.Tree3;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
  public class EditViewModelBase : Torbeno.Mobile.PropertyChangedBase
  {
    public object TreeValueInternal { get; protected set; }

    public object ValueInternal { get; protected set; }

    public EditViewModelBase()
    {
    }

    public EditViewModelBase(object value)
    {
      this.TreeValueInternal = value;
    }
  }
}
