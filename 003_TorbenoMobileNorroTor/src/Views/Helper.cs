using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    public static class Helper
    {
        /// <summary>
        /// Sets the height of the list to the height of all its rows and dividers, so a list inside
        /// a scrolling page shows every row. A list without adapter is left as it is.
        /// </summary>
        public static void GetListViewSize(MvxListView listView)
        {
            var adapter = listView.Adapter;
            if (adapter == null)
                return;

            int totalHeight = 0;
            for (int i = 0; i < adapter.Count; i++)
            {
                View listItem = adapter.GetView(i, null, listView);
                listItem.Measure(0, 0);
                totalHeight += listItem.MeasuredHeight;
            }

            // An inflated list always carries the layout parameters of its parent.
            var layoutParameters = listView.LayoutParameters;
            layoutParameters.Height = totalHeight + (listView.DividerHeight * (adapter.Count - 1));
            listView.LayoutParameters = layoutParameters;
            listView.RequestLayout();
        }
    }
}
