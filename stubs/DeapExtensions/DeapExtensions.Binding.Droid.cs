// Stand-in for DeapExtensions (grouped-list binding for MvvmCross on Android): the group list view the layouts name.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace DeapExtensions.Binding.Droid.Views
{
    // Grouped list: ItemsSource holds groups, each group is itself the list of its items. Each group
    // shows as a header row (GroupTemplate, bound to the group) followed by its item rows
    // (MvxItemTemplate, bound to the item); positions count the headers. FirstVisiblePosition, Count
    // and SetSelectionFromTop, which the app calls, come from ListView.
    public class BindableGroupListView : ListView
    {
        private readonly BindableGroupListAdapter _adapter;

        public BindableGroupListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _adapter = new BindableGroupListAdapter(context)
            {
                ItemTemplateId = attrs == null ? 0 : attrs.GetAttributeResourceValue(null, "MvxItemTemplate", 0),
                GroupTemplateId = attrs == null ? 0 : attrs.GetAttributeResourceValue(null, "GroupTemplate", 0)
            };
            Adapter = _adapter;
            base.ItemClick += OnItemClick;
        }

        public IEnumerable ItemsSource
        {
            get { return _adapter.ItemsSource; }
            set { _adapter.ItemsSource = value; }
        }

        public new ICommand ItemClick { get; set; }

        public ICommand GroupClick { get; set; }

        private void OnItemClick(object sender, ItemClickEventArgs e)
        {
            var command = _adapter.IsGroup(e.Position) ? GroupClick : ItemClick;
            var item = _adapter.GetRawItem(e.Position);
            if (command != null && command.CanExecute(item))
                command.Execute(item);
        }
    }

    public class BindableGroupListAdapter : MvxAdapter
    {
        public BindableGroupListAdapter(Context context)
            : base(context)
        {
        }

        public int GroupTemplateId { get; set; }

        public override int Count
        {
            get { return Groups().Sum(g => 1 + g.Cast<object>().Count()); }
        }

        public bool IsGroup(int position)
        {
            foreach (var group in Groups())
            {
                if (position == 0)
                    return true;
                var count = group.Cast<object>().Count();
                if (position <= count)
                    return false;
                position -= 1 + count;
            }
            return false;
        }

        public override object GetRawItem(int position)
        {
            foreach (var group in Groups())
            {
                if (position == 0)
                    return group;
                var count = group.Cast<object>().Count();
                if (position <= count)
                    return group.Cast<object>().ElementAt(position - 1);
                position -= 1 + count;
            }
            return null;
        }

        public override int GetPosition(object item)
        {
            var position = 0;
            foreach (var group in Groups())
            {
                if (Equals(group, item))
                    return position;
                position++;
                foreach (var candidate in group)
                {
                    if (Equals(candidate, item))
                        return position;
                    position++;
                }
            }
            return AdapterView.InvalidPosition;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            return GetBoundView(convertView, IsGroup(position) ? GroupTemplateId : ItemTemplateId, GetRawItem(position));
        }

        private IEnumerable<IEnumerable> Groups()
        {
            return ItemsSource == null ? Enumerable.Empty<IEnumerable>() : ItemsSource.Cast<IEnumerable>();
        }
    }
}

namespace DeapExtensions.Binding.Droid.Target
{
    // Setup imports this namespace but uses nothing from it; the type keeps the namespace in the assembly.
    public static class DeapTargetBindings
    {
    }
}
