/*
 * Provides a single-choice field editor whose entries are Pair objects identified by Id, along
 * with generic key/title pair types that display their Title. SingleSelectionEditViewModel lists
 * the choices, optionally headed by a localized "Not selected" entry with Id 0. It maps the
 * selected Pair to the nullable int Value of its tree field, falling back to the field's default
 * value for non-positive ids.
 */
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.ViewModels.Tree3;
using static Torbeno.Tree3Info;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    public class PairBase
    {
        public object KeyValue { get; protected set; }
        public String Title { get; protected set; }

        public PairBase(String title, object keyValue)
        {
            KeyValue = keyValue;
            Title = title;
        }

        public override string ToString()
        {
            return Title;
        }

        public override bool Equals(object obj)
        {
            var p = obj as PairBase;
            if (p == null)
                return base.Equals(obj);
            return p.KeyValue == KeyValue;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class Pair<T> : PairBase
    {
        public T Key { get; protected set; }

        public Pair(String title, T key) : base(title, key)
        {
            Key = key;
        }

        public override string ToString()
        {
            return Title;
        }

        public override bool Equals(object obj)
        {
            var p = obj as Pair<T>;
            if (p == null)
                return base.Equals(obj);
            return p.Key.Equals(Key);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
        /// <summary>
        /// Id-based entry used by SingleSelectionEditViewModel; Equals treats two instances with
        /// the same Id as equal, and ToString shows the Title.
        /// </summary>
        public class Pair
        {
            public int Id { get; set; }
            public String Title { get; set; }

            public override string ToString()
            {
                return Title;
            }

            public override bool Equals(object obj)
            {
                var p = obj as Pair;
            if (p == null)
                return base.Equals(obj);
            return p.Id == Id;
            }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }


    public class SingleSelectionEditViewModel : EditViewModelBase<int?>
    {
        public bool IsEnabled { get; protected set; }

        /// <summary>
        /// Parses a decimal integer string and returns null when the text is null or not a valid
        /// int; for example, "12" gives 12 and "x" gives null.
        /// </summary>
        public static int? MaybeToInt(String s)
        {
            int r;
            if(int.TryParse(s,out r))
            {
                return r;
            }
            return null;
        }


        private BindableCollection<Pair> _Items;
        public BindableCollection<Pair> Items
        {
            get {
                
                return _Items; }
            set
            {
                _Items = value;
                NotifyOfPropertyChange(() => Items);
            }
        }

        private Pair _SelectedValue;
        public Pair SelectedValue
        {
            get { return _SelectedValue; }
            set
            {
                _SelectedValue = value;
                // A null selection clears Value, and any positive Id is stored as is. An Id of 0
                // or less stands for no real choice and yields the field's DefaultValue parsed as
                // int, or 0 when it does not parse. For example, the placeholder with DefaultValue
                // "3" gives 3, and with an empty default it gives 0.
                Value = value == null ?
                    (int?)null :
                    (value.Id <= 0 ? MaybeToInt(TreeValue.FieldInfo.DefaultValue) ?? 0 : value.Id);
                NotifyOfPropertyChange(() => SelectedValue);
            }
        }

        
        public SingleSelectionEditViewModel(AppContext context, Tree3Value<int?> treeValue, IEnumerable<Pair> values, bool required, bool isenabled)
            : base(treeValue)
        {
            // Optional fields get the placeholder entry with Id 0 placed before the given values.
            IEnumerable<Pair> vals = required ? 
                values 
                : new Pair[] { new Pair { Id=0, Title=context.Tr("Not selected", "Keine Auswahl", "Pas de choix")} }
                .Union(values);



            Items = new BindableCollection<Pair>(vals);
            IsEnabled = isenabled;
            // A stored value selects the entry with the same Id; when none matches, SelectedValue
            // stays null and Value keeps the stored number. With no stored value the first entry
            // is selected, which for optional fields is the placeholder and so stores the default
            // as SelectedValue describes.
            if (treeValue.Value.HasValue)
            {
                var match = vals.FirstOrDefault(v => v.Id == treeValue.Value.Value);
                if (match != null)
                    SelectedValue = match;
            }
            else
                SelectedValue = vals.First();
        }
    }
}
