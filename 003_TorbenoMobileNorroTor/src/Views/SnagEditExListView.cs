using Android.Content;
using Android.Util;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels.Tree3;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Bound list of the edit fields of a record, named in the diary and snag edit layouts. Its rows
    /// hold input fields, so the edit views let the items take focus. Each row gets the layout of
    /// its field editor's kind.
    /// </summary>
    public class SnagEditExListView : MvxListView
    {
        public SnagEditExListView(Context context, IAttributeSet attrs)
            : base(context, attrs, new EditFieldAdapter(context))
        {
        }

        /// <summary>
        /// Picks the row layout by the editor kind of the item; a kind not listed here gets the
        /// list's MvxItemTemplate.
        /// </summary>
        private class EditFieldAdapter : MvxAdapter
        {
            public EditFieldAdapter(Context context)
                : base(context)
            {
            }

            protected override View GetBindableView(View convertView, object dataContext, int templateId)
            {
                return base.GetBindableView(convertView, dataContext, TemplateFor(dataContext, templateId));
            }

            private static int TemplateFor(object item, int templateId)
            {
                if (item is SectionViewModel)
                    return Resource.Layout.EditSectionItem;
                if (item is TextEditViewModel || item is TextAutocompleteEditViewModel
                    || item is TextHtmlViewModel || item is NumberEditViewModel)
                    return Resource.Layout.EditTextItem;
                if (item is DateEditViewModel)
                    return Resource.Layout.EditDateItem;
                if (item is TreeMemberEditViewModel)
                    return Resource.Layout.EditMemberItem;
                if (item is TreeRoomEditViewModel || item is RoomEditViewModel)
                    return Resource.Layout.EditRoomItem;
                if (item is SingleSelectionEditViewModel || item is MemberSelectionEditViewModel)
                    return Resource.Layout.EditSelectionItem;
                if (item is CheckBoxListEditViewModel)
                    return Resource.Layout.EditCheckBoxListItem;
                if (item is ImagesEditViewModel || item is ImagesFeedbackEditViewModel)
                    return Resource.Layout.EditImagesItem;
                if (item is GeoCoordinateEditViewModel)
                    return Resource.Layout.EditGeoCoordinateItem;
                if (item is DuplicateSnagViewModel)
                    return Resource.Layout.EditDuplicateItem;
                return templateId;
            }
        }
    }
}
