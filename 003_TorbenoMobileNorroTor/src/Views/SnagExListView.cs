using Android.Content;
using Android.Util;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Bound list of the snags, the file tree, the photo shelf groups and the diary entries to copy,
    /// named in their layouts. The fragments keep its scroll position through FirstVisiblePosition
    /// and SetSelectionFromTop. Each row gets the layout of the view its item is shown in.
    /// </summary>
    public class SnagExListView : MvxListView
    {
        public SnagExListView(Context context, IAttributeSet attrs)
            : base(context, attrs, new SwitchableViewAdapter(context))
        {
        }

        /// <summary>
        /// Picks the row layout by the SiteViewName of the item; a view not listed here, or the
        /// same rows in other sizes (the sizes come from the item's previews), gets the list's
        /// MvxItemTemplate.
        /// </summary>
        private class SwitchableViewAdapter : MvxAdapter
        {
            public SwitchableViewAdapter(Context context)
                : base(context)
            {
            }

            protected override View GetBindableView(View convertView, object dataContext, int templateId)
            {
                return base.GetBindableView(convertView, dataContext, TemplateFor(dataContext as ISwitchableView, templateId));
            }

            private static int TemplateFor(ISwitchableView item, int templateId)
            {
                switch (item?.SiteViewName)
                {
                    case "NoPic":
                    case "ExtraLargeNoPic":
                        return Resource.Layout.SnagListItemNoPic;
                    case "FeedBack":
                        return Resource.Layout.SnagListItemFeedBack;
                    case "CreateDayBTB":
                        return Resource.Layout.DiaryCopyListItemCreateDay;
                }
                return templateId;
            }
        }
    }
}
