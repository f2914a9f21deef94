/*
 * Wraps a Tree3Value<T> for editing. The constructor copies the tree value's label and value, and
 * setting Value writes to both the base value and the tree value, so the two stay the same.
 */
using Torbeno.Mobile.NorroTor.Views.Tree3;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
  public class EditViewModelBase<T> : BaseEditViewModelBase<T>
  {
    public Tree3Value<T> TreeValue { get; protected set; }

    public override T Value
    {
      get
      {
        return base.Value;
      }
      set
      {
        base.Value = value;
        // Writes straight through to TreeValue, so this setter needs a non-null TreeValue.
        this.TreeValue.Value = value;
      }
    }

    public EditViewModelBase(Tree3Value<T> treeValue)
    {
      this.TreeValueInternal = (object) treeValue;
      this.TreeValue = treeValue;
      this.Label = treeValue != null ? treeValue.Label : "";
      // With a null tree value the label is empty and Value is left unset, because the Value
      // setter would write to the null TreeValue.
      if (treeValue == null)
        return;
      this.Value = treeValue.Value;
    }
  }
}
