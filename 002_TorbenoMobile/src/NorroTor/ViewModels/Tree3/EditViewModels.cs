/*
 * Builds the editors for tree field values: a member picker, a member drop-down, a date field and
 * an image field, all sharing one base chain. BaseEditViewModelBase keeps the value and raises
 * Value and DisplayValue changes; EditViewModelBase of T overrides Value so every assignment also
 * writes into the wrapped Tree3Value, which is how edits reach the model. The untyped
 * EditViewModelBase exposes the tree value and current value as plain objects. Each editor decides
 * from the field's access and an enabled flag whether its edit action runs, and the image editor
 * recomputes its preview path whenever Value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Android.Media;
using Android.Graphics;
using Android.OS;

using static Android.Media.MediaRecorder;

using System.Reactive.Linq;
using Android.Content.Res; using Xamarin.Essentials;

using static Android.Provider.MediaStore;

using Android.Provider;

using Java.Util;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;

using Path = System.IO.Path;
using Cirrious.CrossCore.UI;
using Torbeno.Mobile.Data;
using System.Windows;
using System.Windows.Input;
using static Torbeno.Tree3Info;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    public class TreeMemberEditViewModel : EditViewModelBase<int?>
    {
        /// <summary>
        /// Builds the picker page; it receives SetValue so the picker can write its choice back
        /// into this editor.
        /// </summary>
        public delegate MemberPickerViewModelBase GetPickerViewModelDelegate(
    IFragmentNavigationService navigation,
    Action<int?> setValue,
    Torbeno.UserInfo roomInfo,
    int? memberIdentifier,
    String title);
        #region private fields
        private IFragmentNavigationService Navigation;
        private Torbeno.UserInfo MemberInfo;
        private int? MemberIdentifier;
        private Action<int?> SetValue;
        private String Title;
        private AppContext Context;
        #endregion
        #region public properties
        private GetPickerViewModelDelegate GetViewModel;
        public bool IsEnabled { get; set; }
        #endregion
        #region constructor
        public TreeMemberEditViewModel(AppContext context,
                                       Tree3Value<int?> treeValue,
                                       IFragmentNavigationService navigation,
                                       Torbeno.UserInfo userInfo,
                                       GetPickerViewModelDelegate getViewModel,
                                       string title)
            : base(treeValue)
        {
            Context = context;
            Navigation = navigation;
            MemberInfo = userInfo;
            MemberIdentifier = treeValue.Value;
            // The callback updates both the identifier passed to later pickers and Value, which
            // also writes the tree value.
            SetValue = s => { MemberIdentifier = s; Value = s; };
            GetViewModel = getViewModel;
            // Any access other than Normal clears the picker factory, which makes Edit do nothing
            // even when IsEnabled is true.
            if (treeValue.FieldInfo.Access != Field.AccEnum.Normal)
                GetViewModel = null;
            Title = title;

        }
        #endregion

        #region edit -> MemberSelection
        public void Edit(object o)
        {
            // Editing needs both a picker factory and IsEnabled; the picker opens with the current
            // identifier as its starting point.
            if ((GetViewModel != null) && IsEnabled)
            {
                var vm = GetViewModel(Navigation, SetValue, MemberInfo,
                    MemberIdentifier, Title);

                Navigation.Go(vm);
            }
        }
        #endregion
        #region title getter

        /// <summary>
        /// Getter for the member name
        /// of the selected member
        /// or a "not selected" text
        /// </summary>
        public string MemberName
        {
            get
            {
                // An unset value or an identifier not found among the users both show the
                // localized "Not selected" text.
                if (!Value.HasValue) return Context.Tr("Not selected", "Keine Auswahl", "Pas de choix");
                if (MemberInfo.Users.Where(m => m.Id == Value.Value).FirstOrDefault() == null) return Context.Tr("Not selected", "Keine Auswahl", "Pas de choix");
                return MemberInfo.Users.Where(m => m.Id == Value.Value).FirstOrDefault().Name;
            }
        }
        #endregion
        #region commands
        public ICommand EditCommand
        {
            get
            {
                return new MvxCommand<Object>(this.Edit);
            }
        }
        #endregion
    }

    public class MemberSelectionEditViewModel : EditViewModelBase<int?>
    {
        #region public properties
        public bool IsEnabled { get; protected set; }

        #endregion
        #region private fields
        private BindableCollection<Torbeno.UserItem> _Items;
        private Torbeno.UserItem _SelectedValue;
        #endregion
        #region public properties
        
        /// <summary>
        /// All selectable values into the picker 
        /// </summary>
        public BindableCollection<Torbeno.UserItem> Items
        {
            get
            {
                return _Items;
            }
            set
            {
                _Items = value;
                NotifyOfPropertyChange(() => Items);
            }
        }
        /// <summary>
        /// Currently selected value
        /// Propagates change into value
        /// </summary>
        public Torbeno.UserItem SelectedValue
        {
            get
            {
                return _SelectedValue;
            }
            set
            {
                _SelectedValue = value;
                // Null gives a null value; an Id of zero or less, such as the placeholder, takes
                // the field's default parsed as a number, or 0 if it does not parse; for example
                // DefaultValue "5" gives 5 and "abc" gives 0.
                Value = value == null ? (int?)null :
                    (value.Id <= 0) ? MaybeToInt(TreeValue.FieldInfo.DefaultValue).GetValueOrDefault()
                    : value.Id;
                NotifyOfPropertyChange(() => SelectedValue);
            }
        }
        #endregion
        #region private methods
        /// <summary>
        /// Convert value into int or null
        /// </summary>
        /// <param name="s">value</param>
        /// <returns>int or null</returns>
        public static int? MaybeToInt(string s)
        {
            int i;
            // Returns the parsed number, or null when the text is null or not a whole number.
            if (Int32.TryParse(s, out i))
                return i;
            return null;
        }
        #endregion
        #region constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="treeValue">Value being edited</param>
        /// <param name="values">Selectable values (not used)</param>
        /// <param name="required">whether the value may be empty</param>
        /// <param name="isenabled">True if the value is editable/selectable</param>
        public MemberSelectionEditViewModel(AppContext context,
            Tree3Value<int?> treeValue,
            IEnumerable<Pair> values,
            bool required,
            bool isenabled,
            Torbeno.UserInfo ui)
            : base(treeValue)
        {
            // Builds a list of the users with a placeholder entry of Id 0 put at the front.
            var l = ui.Users.ToList();
            l.Insert(0, new Torbeno.UserItem() { Id = 0, Name = context.Tr("Not selected", "Keine Auswahl", "Pas de choix") });
            // Required fields use the users without the placeholder, so an empty choice cannot be
            // picked.
            var l2 = required ? ui.Users.ToList() : l;
            Items = new BindableCollection<Torbeno.UserItem>(l2);

            IsEnabled = isenabled;
            // An existing value selects the matching entry, or null when no entry has that Id;
            // with no value the first entry is selected, which is the placeholder when not
            // required.
            if (treeValue.Value.HasValue)
                SelectedValue = l2.FirstOrDefault(v => v.Id == treeValue.Value);
            else SelectedValue = l2.First();
        }
        #endregion
    }


    /// <summary>
    /// View Model for "Date" type fields.
    /// </summary>
    public class DateEditViewModel : EditViewModelBase<DateTime?>
    {
        #region IsEnabled getter
        protected bool _IsEnabled;
        public bool IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                _IsEnabled = value;
                NotifyOfPropertyChange(() => IsEnabled);
            }
        }
        #endregion




        #region constructor
        public DateEditViewModel(Tree3Value<DateTime?> treeValue,
            bool isEnabled,
            String disabilityReason)
            : base(treeValue)
        {
            
                // Only Normal access lets the isEnabled argument decide; other access always
                // disables the field and leaves the label as it is.
                if (treeValue.FieldInfo.Access == Field.AccEnum.Normal)
                {
                    // A disabled editable field gets a marker and the reason appended on a new
                    // line of its label.
                    if (!isEnabled)
                        Label = Label + " (deaktiviert)\n" + disabilityReason;
                    IsEnabled = isEnabled;
                }
                else IsEnabled = false;

        }
        #endregion

        private async void ClickValue(object sender)
        {
            if (!IsEnabled)
                return;
           

            var dpd = Mvx.Resolve<IDataPickerDialogService>();

            // The picker opens on the current value, and its result becomes Value, which also
            // updates the tree value.
            var d = await dpd.ShowAsync(Value);

            Value = d;
           
        }

        public ICommand ClickValueCommand
        {
            get { return new MvxCommand<Object>(ClickValue); }
        }




    }

    /// <summary>
    /// Holds the edited tree value and the current value as plain objects.
    /// </summary>
    public class EditViewModelBase : PropertyChangedBase
    {
        public Object TreeValueInternal { get; protected set; }
        public Object ValueInternal { get; protected set; }
        /// <summary>
        /// Basic constructor
        /// 
        /// </summary>
        public EditViewModelBase()
            : base()
        {

        }
        /// <summary>
        /// Constructor with initial value
        /// </summary>
        /// <param name="value"></param>
        public EditViewModelBase(Object value)
            : this()
        {
            // The stored object is whatever is passed; BaseEditViewModelBase passes the plain
            // value here, while the generic editor later sets the tree value itself.
            TreeValueInternal = value;
        }

    }

    /// <summary>
    /// Generic base of EditViewModelBases.
    /// All derived classes provide a property TreeValue,
    /// in order to transfer changes in value into TreeValue.
    /// </summary>
    /// <typeparam name="T">Data type to be edited</typeparam>
    public class EditViewModelBase<T> : BaseEditViewModelBase<T>
    {
        /// <summary>
        /// Each derived class provides the TreeValue
        /// in order to propagate changes in the view model back to
        /// the model
        /// </summary>
        public Tree3Value<T> TreeValue { get; protected set; }
        /// <summary>
        /// Override Value such that it propagates changes into
        /// TreeValue
        /// </summary>
        override public T Value
        {
            get
            {
                return base.Value;
            }
            // Writing the base value first raises the Value and DisplayValue changes, then the
            // same value is copied into the tree value.
            set
            {
                base.Value = value;
                TreeValue.Value = value;
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="treeValue"></param>
        public EditViewModelBase(Tree3Value<T> treeValue)
            : base()
        {
            // TreeValue is set before Value so the overridden Value setter has a tree value to
            // write into.
            this.TreeValueInternal = treeValue;
            this.TreeValue = treeValue;
            Label = treeValue != null ? treeValue.Label : "";
            // A null tree value leaves Value at its default and the label empty.
            if (treeValue != null)
                Value = treeValue.Value;
        }

    }

    /// <summary>
    /// Base view model class for Entry
    /// </summary>
    /// <typeparam name="T">Data type to be edited</typeparam>
    public class BaseEditViewModelBase<T> : EditViewModelBase
    {
        private T _Value;
        /// <summary>
        /// Value is kept in private _Value.
        /// Notifies NotifyOfPropertyChange
        /// </summary>
        virtual public T Value
        {
            get
            {
                return _Value;
            }
            set
            {
                _Value = value;
                ValueInternal = value;
                NotifyOfPropertyChange(() => Value);
                NotifyOfPropertyChange(() => DisplayValue);
            }
        }
        /// <summary>
        /// By convention this property provides
        /// the representation of Value as string
        /// </summary>
        public string DisplayValue
        {
            get
            {
                // A null value shows as null rather than an empty string.
                return Value == null ? null : Value.ToString();
            }
        }
        string _Label;
        /// <summary>
        /// The description of the field being edited
        /// </summary>
        public String Label
        {
            get
            {
                return _Label;
            }
            set
            {
                _Label = value;
                NotifyOfPropertyChange(() => Label);
            }
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public BaseEditViewModelBase()
        {

        }
        /// <summary>
        /// Constructor setting property value and 
        /// base class property ValueInternal.
        /// If Label is null, set Label to '&lt;no label&gt;'
        /// </summary>
        /// <param name="value">The value of the field,type T</param>
        /// <param name="label">The lbel of the field, type String</param>
        public BaseEditViewModelBase(T value, String label)
            : base(value)
        {
            // A null label becomes "<no label>".
            Label = label != null ? label : "<no label>";
            Value = value;
        }
    }

    public class ImageEditViewModel : EditViewModelBase<ImageInfo>
    {
        #region fields
        private AppContext Context;
        private IFragmentNavigationService FragmentNavigation;
        private Visibility _ImageVisibility;
        private Visibility _SquareVisibility;
        private Uri _ImageUri;
        private bool SnagIsLocalOnly = false;

        #endregion

        #region getters
        public Visibility ImageVisibility { get => _ImageVisibility;
            set
            {
                _ImageVisibility = value;NotifyOfPropertyChange(() => ImageVisibility);
            }
        }
    
        public Visibility SquareVisibility { get => _SquareVisibility;
            set
            {
                _SquareVisibility = value; NotifyOfPropertyChange(() => SquareVisibility);
            }
        }
     
        public Uri ImageUri {
            get => _ImageUri;
            set
            {
                _ImageUri = value;
                
                // The square shows when there is no URI or no file exists at its original string,
                // and the image shows otherwise, so exactly one of the two is visible.
                if ((value != null) && (File.Exists(value.OriginalString)))
                {
                    SquareVisibility = Visibility.Collapsed;
                }
                else
                {
                    SquareVisibility = Visibility.Visible;
                }
                
                ImageVisibility = (SquareVisibility == Visibility.Collapsed) ? Visibility.Visible : Visibility.Collapsed;
                NotifyOfPropertyChange(() => ImageUri);

            }
        }
        public bool IsEnabled { get; protected set; }
        #endregion

        #region constructor
        public ImageEditViewModel(IFragmentNavigationService fragmentNavigation,
                               Tree3Value<ImageInfo>
                                   treeValue,
                               AppContext context,
                               bool snagIsLocalOnly,
                               bool isenabled)
            : base(treeValue)
        {
            
            Context = context;
            FragmentNavigation = fragmentNavigation;
            SnagIsLocalOnly = snagIsLocalOnly;
            // The preview is worked out once here, as the base constructor set Value before
            // Context was assigned.
            SetImageUri();

            IsEnabled = isenabled;

            // Subscribing after the fields are set keeps the base constructor's Value change from
            // reaching SetImageUri while Context was still null.
            PropertyChanged += ImageEditViewModel_PropertyChanged;
        }

        private void ImageEditViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every new Value recomputes the preview URI, so a new image shows without further
            // calls.
            if (e.PropertyName == "Value")
                SetImageUri();
        }

        #endregion

        private void SetImageUri()
        {
            // A null value clears the URI, which shows the square; otherwise the preview at size
            // 215 is resolved in the current space.
            ImageUri = Value != null ? Context.CurrentSpace.GetLocalUri(Value.GetPreviewRelativePath(215)) : null;
           
        }

        public void Tap()
        {

            if (IsEnabled)
            {
                // An enabled field opens the image page, telling it whether an image already
                // exists.
                var vm = new ImageViewModel(Context, FragmentNavigation, this, Value != null);
                FragmentNavigation.Go(vm);
                if (Value == null)
                {
                    // With no image yet, the camera opens straight away on the new page.
                    vm.openCamera();
                }
            }
            else
            {
                // A disabled field only opens an existing image, with the flag false; a disabled
                // field without an image does nothing.
                if (Value != null)
                {
                    FragmentNavigation.Go(new ImageViewModel(Context, FragmentNavigation, this, false));
                }
            }

        }

        public ICommand TapCommand
        {
            get { return new MvxCommand(Tap); }
        }
    }
}
