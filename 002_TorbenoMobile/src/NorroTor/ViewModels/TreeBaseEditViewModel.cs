/*
 * Builds an editor for one tree base item by turning each of its key/value pairs, except the tree
 * id, into a text field captioned from the item's type definition. Initialize runs during
 * construction and sets the waiting flag while it builds. It stores the fields twice, once for
 * binding and once internally, each with a different image editor type filtered out. The
 * constructor also sets up an empty app-bar button collection.
 */
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class TreeBaseEditViewModel : FrameViewModelBase, IDisposable
    {
        private TreeBaseItemInfo Snag;

        private BindableCollection<EditViewModelBase> _Values;
        public BindableCollection<EditViewModelBase> Values
        {
            get
            {
                return _Values;
            }
            set
            {
                _Values = value;
                NotifyOfPropertyChange(() => Values);
            }
        }

        public TreeBaseEditViewModel(AppContext context, IFragmentNavigationService navigation, TreeBaseItemInfo snag)
            : base(context, navigation)
        {
            Snag = snag;
            // Any non-null collection makes ShowApplicationBar true, even while it is empty.
            this.ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
            var saveButton = new ApplicationBarIconButton()
            {
                IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative),
                Text = context.Catalog.GetString("Übernehmen")
            };

            Initialize(context, snag);
        }

        private List<EditViewModelBase> ValuesInternal;

        private void Initialize(AppContext context, TreeBaseItemInfo snag)
        {
            IsWaiting = true;
            try
            {
                var viewModelsInternal = GetFieldViewModels(context, snag);
                // GetFieldViewModels only creates TextEditViewModel items, so both filters keep
                // every field.
                this.Values = new BindableCollection<EditViewModelBase>(viewModelsInternal.Where(o => !(o is ImageEditViewModel)));
                this.ValuesInternal = new List<EditViewModelBase>(viewModelsInternal.Where(o => !(o is ImagesEditViewModel)));
            }
            finally
            {
                IsWaiting = false;
            }
        }

        private List<EditViewModelBase> GetFieldViewModels(AppContext context, TreeBaseItemInfo snag)
        {
            List<EditViewModelBase> ret = new List<EditViewModelBase>();

            foreach (KeyValuePair<string,string> tf in snag.Values)
            {
                string key = tf.Key;
                string strValue = tf.Value;

                // The tree id is never shown as a field.
                if (key != "treeId")
                {
                    // Keys match with or without the treeXf_ prefix in either direction: key
                    // treeXf_Char004 matches property Char004, and key Char004 matches
                    // treeXf_Char004. First throws InvalidOperationException when no property
                    // matches, which aborts Initialize and so the constructor.
                    string caption = snag.TypeInfo.Properties.First(kvp => key.Replace("treeXf_", "") == kvp.Key || kvp.Key.Replace("treeXf_","") == key || kvp.Key==key).Value.Name;

                    var valueTree = new Tree3Value<string>(
                            new Tree3Info.Field
                            {
                                Intern = key,
                                DefaultValue = "",
                                Head = caption
                            },
                            strValue);

                    ret.Add(new TextEditViewModel(valueTree, false, ""));
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the first public SnagRecord property value equal to treeValue, so the result
        /// equals the input. It throws ArgumentException when no property matches.
        /// </summary>
        private static object GetTreeValue(SnagRecord snag, object treeValue)
        {
            foreach (var prop in typeof(SnagRecord).GetProperties())
            {
                var value = prop.GetValue(snag);
                if (value != null && value.Equals(treeValue))
                {
                    return value;
                }
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Dispose(true) only suppresses finalization; no resources are released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
