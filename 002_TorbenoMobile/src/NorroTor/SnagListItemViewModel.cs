/*
 * Wraps one SnagRecord as a bindable list row. Its properties turn record fields into display
 * text, returning empty strings where a field's access is notavailable, and derive the status
 * color, deadline and thumbnail URIs. The constructor stores the services and callbacks handed in
 * by the parent list and subscribes to the record's ModifiedAsync event. That handler raises a
 * change notification, refreshes SiteViewName and recomputes both thumbnails; Dispose removes the
 * subscription. Edit loads users and value collections before building a SnagEditViewModel and
 * navigating to it, while Delete and Duplicate forward to the callbacks given at construction.
 */
using Android.Graphics;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Xamarin.Essentials;
using XColor = Android.Graphics.Color;

namespace Torbeno.Mobile.NorroTor
{
    public class SnagListItemViewModel : PropertyChangedBase, IDisposable, ISwitchableView
    {
        /// <summary>
        /// Replaced by a fresh editor on every successful Edit call; the row keeps only the latest
        /// one.
        /// </summary>
        SnagEditViewModel EditViewModel;
        SnagListViewModel _Parent;

        AppContext Context;
        IFragmentNavigationService FragmentNavigation;
        IComposedNavigationService Navigation;
        RoomInfo RoomInfo;
        RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;
        string _RowColor;
        Uri _ThumbUri;
        Uri _FeedbackThumbUri;
        /// <summary>
        /// Record operations supplied by the creator. Delete and Duplicate call delete and
        /// duplicate directly, and Edit hands all five on to the editor.
        /// </summary>
        readonly Func<SnagRecord, Task> reset;
        readonly Func<SnagRecord, Task> delete;
        readonly Func<SnagRecord, AppState, Task> duplicate;
        readonly Func<SnagRecord, Task> applyMostRecentValues;
        readonly Func<SnagRecord, PresetItem, Task> applyPresetValues;
        /// <summary>
        /// Called by Edit with field names such as "Name" or "Location" and also passed to the
        /// editor; getMarks is only passed through.
        /// </summary>
        readonly Func<string, Task<List<string>>> getCollection;
        readonly Func<string, Task<List<RenderingInfoExt>>> getMarks;
        Tree3Info tree3Info;
        HomePageInfo HPI;
        Func<string> GetViewName;

        public SnagListViewModel Parent { get { return _Parent; } set { _Parent = value; NotifyOfPropertyChange(() => Parent); } }
        public SnagRecord Snag { get; protected set; }
        public string SiteViewName { get; set; }
        public string LiableContractor
        {
            get
            {
                // The user lookup runs before the access check, and SingleOrDefault throws if two
                // users share the id.
                var contractor = UserInfo.Users.SingleOrDefault(u => u.Id == Snag.LiableMemberId.Value);

                if (contractor == null || Snag.LiableMemberId.FieldInfo.Access == Tree3Info.Field.AccEnum.notavailable) return "";

                return contractor.Name;
            }
        }

        public string ChangedText
        {
            // "!" flags a record whose changes are not yet synced.
            get { if (Snag.Synced) return ""; else return "!"; }
        }

        public string RowColor { get { return _RowColor; } set { _RowColor = value; NotifyOfPropertyChange(() => RowColor); } }

        public string RoomId
        {
            get
            {
                if (Snag.RoomId.FieldInfo.Access == Tree3Info.Field.AccEnum.notavailable) return "";

                return Snag.RoomId.Value;
            }
        }

        public string DisplayDeadline
        {
            get
            {

                // The current deadline wins when it has a value and is not earlier than the
                // initial one. For example, initial day 10 and current day 20 give day 20, while
                // current day 5 gives day 10. With no initial deadline the lifted comparison is
                // false, so the current one is used.
                var deadline = Snag.CurrentDeadline.Value.HasValue && !(Snag.CurrentDeadline.Value < Snag.InitialDeadline.Value) ? Snag.CurrentDeadline.Value : Snag.InitialDeadline.Value;

                // Visibility is decided by the initial deadline's field access, even when the
                // current deadline was picked.
                if (!deadline.HasValue || Snag.InitialDeadline.FieldInfo.Access == Tree3Info.Field.AccEnum.notavailable) return "";

                return deadline.Value.ToShortDateString();
            }
        }

        public string InternalId
        {
            get
            {
                if (!string.IsNullOrEmpty(Snag.InternalId.Value))
                {
                    return Snag.InternalId.Value;
                }
                else
                {
                    // Shown when InternalId is null or empty.
                    return "Neu";
                }
            }
        }

        public Uri ThumbUri { get { return _ThumbUri; } set { _ThumbUri = value; NotifyOfPropertyChange(() => ThumbUri); } }

        /// <summary>
        /// Works on the passed view model rather than on this; SnagModifiedAsync passes this. The
        /// first of Image1 to Image4 with a positive Id becomes the thumbnail. Its preview size is
        /// 40 for the "Default" view and 100 for any other view name.
        /// </summary>
        public async Task SetThumbUri(SnagListItemViewModel vm, string viewName)
        {
            var image = new ImageInfo[]
            {
                vm.Snag.Image1.Value,
                vm.Snag.Image2.Value,
                vm.Snag.Image3.Value,
                vm.Snag.Image4.Value
            }.FirstOrDefault(i => i != null && i.Id > 0);

            if (image != null)
            {
                var uri = Context.CurrentSpace.GetLocalUri(image.GetPreviewRelativePath(viewName == "Default" ? 40 : 100));

                // Reassigning only when the path differs keeps the setter from raising a
                // notification for an unchanged image. A null URI leaves the previous thumbnail in
                // place.
                if (uri != null && (vm.ThumbUri == null || uri.AbsolutePath != vm.ThumbUri.AbsolutePath))
                {
                    vm.ThumbUri = uri;
                }
            }
            else
            {
                vm.ThumbUri = null;
            }

            // The feedback thumbnail is cleared unless field Char027 exists, the feedback type is
            // available and the data source reports feedback as enabled. Because ||
            // short-circuits, the async check is awaited only when the first two tests pass.
            if (!vm.Snag.FieldExists("Char027") || vm.Snag.FeedbackTyp?.FieldInfo?.Access == Tree3Info.Field.AccEnum.notavailable || !await Context.DataSource.IsSnagFeedbackEnabledAsync())
            {
                vm.FeedbackThumbUri = null;
            }
            else
            {
                var feedbackImage = new ImageInfo[]
                {
                    vm.Snag.FeedbackImage1.Value,
                    vm.Snag.FeedbackImage2.Value
                }.FirstOrDefault(i => i != null && i.Id > 0);

                if (feedbackImage != null)
                {
                    // Feedback previews use size 40 regardless of the view name.
                    var uri = Context.CurrentSpace.GetLocalUri(feedbackImage.GetPreviewRelativePath(40));

                    if (uri != null && (vm.FeedbackThumbUri == null || uri.AbsolutePath != vm.FeedbackThumbUri.AbsolutePath))
                    {
                        vm.FeedbackThumbUri = uri;
                    }
                }
                else
                {
                    vm.FeedbackThumbUri = null;
                }
            }
        }

        public Uri FeedbackThumbUri { get { return _FeedbackThumbUri; } set { _FeedbackThumbUri = value; NotifyOfPropertyChange(() => FeedbackThumbUri); } }
        public string NameShort
        {
            get
            {
                if (Snag.NameShort.FieldInfo.Access == Tree3Info.Field.AccEnum.notavailable) return "";

                return Snag.NameShort.Value;
            }
        }
        public string NameLong
        {
            get
            {
                if (Snag.Name.FieldInfo.Access == Tree3Info.Field.AccEnum.notavailable) return "";

                return Snag.Name.Value;
            }
        }

        public string FeedbackText { get
            {
                // Unlike the other text properties, this one checks no field access. It is empty
                // when the field is missing or no feedback type is chosen; otherwise it shows the
                // option text for the chosen id.
                if (!Snag.FieldExists("Char027") || !Snag.FeedbackTyp.Value.HasValue) return "";

                return Snag.FeedbackTyp.FieldInfo.GetOptionByIdAsStrign(Snag.FeedbackTyp.Value.Value);
            } }

        /// <summary>
        /// Returns null for text that is not an integer, so option rows with a non-numeric first
        /// column never match a status id.
        /// </summary>
        public static int? ToInt(string s)
        {
            if (int.TryParse(s, out var i)) return i;
            return null;
        }

        public string StatusColor
        {
            get
            {
                var color = "White";

                try
                {
                    var snagStatusId = Snag.Status.Value;

                    // Each option row holds the id at index 0 and a style text at index 2. More
                    // than one row with the same id, a row shorter than three entries or a color
                    // text that cannot be parsed throws, and the catch below keeps "White".
                    var colorString = Snag.Status.FieldInfo.OptionValues.SingleOrDefault(o => ToInt(o[0]) == snagStatusId);

                    if (colorString != null)
                    {
                        var colorStr = colorString[2];

                        if (colorStr.Equals("color:red", StringComparison.InvariantCultureIgnoreCase))
                        {
                            color = "Red";
                        }
                        else if (colorStr.Equals("color:green", StringComparison.InvariantCultureIgnoreCase))
                        {
                            color = "Green";
                        }
                        else
                        {
                            // Any other value has its "color:" prefix stripped and is parsed. For
                            // example, "color: #3366cc" becomes "#3366cc" and then "#3366CC"
                            // through HexConverter.
                            colorStr = colorStr.Replace("color:", "").Trim();
                            var hexColor = XColor.ParseColor(colorStr);

                            color = HexConverter(hexColor);
                        }
                    }
                    else
                    {
                        color = "White";
                    }
                }
                catch (Exception)
                {

                }

                return color;
            }
        }

        /// <summary>
        /// Writes R, G and B as two uppercase hex digits each and drops alpha, so a
        /// half-transparent color comes out fully opaque.
        /// </summary>
        private static string HexConverter(XColor c)
        {
            var colorHexCode = string.Empty;

            try
            {
                colorHexCode = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            }
            catch (Exception)
            {
            }

            return colorHexCode;
        }

        /// <summary>
        /// Used only by LiableContractor; Edit loads its own user list from the data source.
        /// </summary>
        protected UserInfo UserInfo { get; set; }

        public SnagListItemViewModel(AppContext context, IComposedNavigationService navigation, IFragmentNavigationService fragmentNavigation,
            SnagListViewModel parentViewModel,
            SnagRecord snag,
            RoomInfo roomInfo,
            UserInfo userInfo,
            Uri[] thumbUris,
            RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,
            TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel,
            Func<SnagRecord, Task> delete,
            Func<SnagRecord, Task> reset,
            Func<SnagRecord, AppState, Task> duplicate,
            Func<SnagRecord, Task> applyMostRecentValues,
            Func<SnagRecord, PresetItem, Task> applyPresetValues,
            Func<string> getViewName,
            Tree3Info ti,
            HomePageInfo hpi,
            Func<string, Task<List<string>>> getCollection,
            Func<string, Task<List<RenderingInfoExt>>> getMarks)
        {
            Context = context;
            FragmentNavigation = fragmentNavigation;
            Navigation = navigation;
            Snag = snag;
            RoomInfo = roomInfo;
            UserInfo = userInfo;
            GetPickerViewModel = getPickerViewModel;
            GetMemberPickerViewModel = getMemberPickerViewModel;
            // Assigned through the property, so a change notification is already raised during
            // construction.
            Parent = parentViewModel;
            this.reset = reset;
            this.delete = delete;
            this.duplicate = duplicate;
            this.applyMostRecentValues = applyMostRecentValues;
            this.applyPresetValues = applyPresetValues;
            tree3Info = ti;
            this.getCollection = getCollection;
            this.getMarks = getMarks;
            HPI = hpi;
            this.GetViewName = getViewName;
            RowColor = Context.PhoneBackgroundColor;
            // Captured once here and refreshed each time the record reports a modification.
            SiteViewName = getViewName();

            // The record now holds a reference to this row until Dispose unsubscribes.
            Snag.ModifiedAsync += SnagModifiedAsync;
        }


#pragma warning disable 1998 //async Task lacks 'await' operators and will run synchronously
        private async Task SnagModifiedAsync(object sender, EventArgs e)
        {
            // The notification is raised before SiteViewName and the thumbnails are updated, and
            // again through their setters afterwards.
            NotifyOfPropertyChange("");

            SiteViewName = GetViewName();

            await SetThumbUri(this, GetViewName.Invoke());
        }

        /// <summary>
        /// The method is async void. Navigating blocks a second tap while the awaits below are
        /// still pending, and any exception during loading is swallowed so no editor opens.
        /// </summary>
        public async void Edit()
        {
            if (Navigating) return;
            Parent.SelectedItem = this;

            Navigating = true;

            try
            {
                // Users are fetched fresh here instead of reusing the UserInfo given to the
                // constructor.
                var users = (await Context.DataSource.GetUsersInfo()).Users;
                var nameCollection = await getCollection("Name");
                var nameShortCollection = await getCollection("NameShort");
                var remarksCollection = await getCollection("Remarks");
                var locationCollection = await getCollection("Location");

                // FlashRow is passed to the editor as a callback, and both data-source flags are
                // awaited in argument order before the constructor runs.
                EditViewModel = new SnagEditViewModel(
                    Context,
                    FragmentNavigation,
                    Snag,
                    RoomInfo,
                    GetPickerViewModel,
                    GetMemberPickerViewModel,
                    async () => await FlashRow(),
                    delete,
                    reset,
                    duplicate,
                    applyMostRecentValues,
                    applyPresetValues,
                    tree3Info,
                    HPI,
                    await Context.DataSource.IsSnagFeedbackEnabledAsync(),
                    await Context.DataSource.IsSnagUserRolleAsync(),
                    users,
                    getCollection,
                    nameCollection,
                    nameShortCollection,
                    remarksCollection,
                    locationCollection,
                    getMarks);

                // If any await above throws, the editor is not opened and Navigating is still
                // reset below.
                FragmentNavigation.Go(EditViewModel);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Resetting in finally keeps a failed load from locking the row against further
                // edits.
                Navigating = false;
            }
        }

        bool Navigating;


        /// <summary>
        /// Only waits one second; unlike the tree-base row, it leaves RowColor unchanged.
        /// </summary>
        public async Task FlashRow()
        {
            await Task.Delay(1000);
        }

        public async void Delete()
        {
            // Only records that exist solely on the device can be deleted, and only after the user
            // confirms with OK.
            if (Snag.IsLocalOnly)
            {
                if (await MessageBox.ShowAsync("Bitte bestätigen Sie das löschen mit OK", "", "OK", "", true) == MessageBoxResult.OK)
                {
                    // A null delete callback turns a confirmed delete into no action.
                    if (delete != null) await delete(Snag);
                }
            }
            else
            {
                MessageBox.Show("Synchronisierte Mängel können nicht gelöscht werden.");
            }
        }

        public async void Duplicate()
        {
            // Passes the current application state with the record. Unlike delete, this callback
            // is not null-checked.
            await duplicate(Snag, Context.State);
        }

#pragma warning restore 1998 //async Task lacks 'await' operators and will run synchronously

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Thumbnails are cleared on every call, which raises their change notifications. The event
        /// is unhooked only when disposing is true, which is the case from Dispose().
        /// </summary>
        private void Dispose(bool disposing)
        {
            this.ThumbUri = null;
            this.FeedbackThumbUri = null;

            if (disposing)
            {
                Snag.ModifiedAsync -= SnagModifiedAsync;

                GC.SuppressFinalize(this);
            }
        }
        public ICommand EditCommand
        {
            get
            {
                // A new MvxCommand wrapping Edit is created on every read of this property.
                return new MvxCommand(Edit);
            }
        }
    }
}
